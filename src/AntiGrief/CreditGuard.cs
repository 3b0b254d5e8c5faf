/*
 * Prefixes four purchase RPCs on `StartOfRound` and `Terminal`, each active only with the
 * CreditGuard setting on and for a remote execution. Each computes spent as the host's
 * `groupCredits` minus the client's new total. Moon routes and ship unlockables are checked
 * through `Check` against costs learned by `Scan` from the terminal node graph. Items are summed
 * from `buyableItemsList`, and a vehicle uses its `creditsWorth` raised to its largest scanned
 * cost. Any rejection goes through `Reject`, which reports the sender, calls
 * `SyncGroupCreditsClientRpc` with the host's total and returns false, so the original RPC does
 * not run. The three cost maps are static, refilled together by one throttled `Scan` and cleared
 * by `Reset`.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LethalGuardPlus.Rules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalGuardPlus.AntiGrief
{
    /// <summary>
    /// These four purchase RPCs carry the new credit total chosen by the client. The amount spent is checked against
    /// the known prices; a rejected purchase is dropped and the host's credit total is sent back to every client.
    /// </summary>
    internal static class CreditGuard
    {
        internal static void Apply(Harmony harmony)
        {
            Patch(harmony, typeof(StartOfRound), "ChangeLevelServerRpc", nameof(ChangeLevelPrefix));
            Patch(harmony, typeof(StartOfRound), "BuyShipUnlockableServerRpc", nameof(UnlockablePrefix));
            Patch(harmony, typeof(Terminal), "BuyItemsServerRpc", nameof(BuyItemsPrefix));
            Patch(harmony, typeof(Terminal), "BuyVehicleServerRpc", nameof(VehiclePrefix));
        }

        private static void Patch(Harmony harmony, Type type, string rpc, string prefix)
        {
            if (!RpcGuard.PatchSender(harmony, type, rpc))
                return;
            harmony.Patch(AccessTools.Method(type, rpc), prefix: new HarmonyMethod(typeof(CreditGuard), prefix));
        }

        // Cost per terminalNode.buyRerouteToMoon, shipUnlockableID and buyVehicleIndex, found by one scan of the node
        // graph. Built lazily on the first purchase, cleared by Reset.
        private static readonly Dictionary<int, List<int>> RouteCosts = new Dictionary<int, List<int>>();
        /// <summary>
        /// Keyed by `shipUnlockableID`, filled only from nodes with `buyUnlockable` set. Several
        /// distinct costs can gather under one id when different nodes price it.
        /// </summary>
        private static readonly Dictionary<int, List<int>> UnlockableCosts = new Dictionary<int, List<int>>();
        /// <summary>
        /// Keyed by `buyVehicleIndex`.
        /// </summary>
        private static readonly Dictionary<int, List<int>> VehicleCosts = new Dictionary<int, List<int>>();

        /// <summary>
        /// Time of the last `Scan` in `realtimeSinceStartup` seconds; negative infinity makes the
        /// first lookup always scan.
        /// </summary>
        private static float _lastScan = float.NegativeInfinity;

        internal static void Reset()
        {
            RouteCosts.Clear();
            UnlockableCosts.Clear();
            VehicleCosts.Clear();
            _lastScan = float.NegativeInfinity;
        }

        private static bool ChangeLevelPrefix(StartOfRound __instance, int levelID, int newGroupCreditsAmount)
        {
            var guarding = false;
            try
            {
                if (!Plugin.CreditGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                // Without a Terminal there is no host credit total to compare against, so the
                // purchase is allowed.
                var terminal = Object.FindObjectOfType<Terminal>();
                if (terminal == null)
                    return true;
                // The index is checked before it is used for the name and cost lookups; a null
                // `levels` array is rejected the same way as a bad index.
                if (__instance.levels == null || !CreditRules.InRange(levelID, __instance.levels.Length))
                    return Reject(sender, "SHOP-INDEX", $"ChangeLevel levelID={levelID}", terminal);
                // Example: the host holds 1000 and the client sends 300, so spent is 700. A new
                // total above the host's gives a negative spend.
                var spent = terminal.groupCredits - newGroupCreditsAmount;
                // Null when the scan is throttled or no node prices this level; `Check` then
                // treats the price as unknown.
                var costs = Costs(RouteCosts, levelID, terminal);
                var detail = $"ChangeLevel level={Offenders.Clean(__instance.levels[levelID].PlanetName)} spent={spent} costs={Join(costs)}";
                return Check(sender, spent, costs, detail, terminal);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("CreditGuard (ChangeLevel) failed: " + e.Message);
                return !guarding;
            }
        }

        private static bool UnlockablePrefix(StartOfRound __instance, int unlockableID, int newGroupCreditsAmount)
        {
            var guarding = false;
            try
            {
                if (!Plugin.CreditGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                var terminal = Object.FindObjectOfType<Terminal>();
                if (terminal == null)
                    return true;
                // A missing list or unlockables collection falls through to the same index
                // rejection.
                var unlockables = __instance.unlockablesList?.unlockables;
                if (unlockables == null || !CreditRules.InRange(unlockableID, unlockables.Count))
                    return Reject(sender, "SHOP-INDEX", $"BuyShipUnlockable unlockableID={unlockableID}", terminal);
                var spent = terminal.groupCredits - newGroupCreditsAmount;
                var costs = Costs(UnlockableCosts, unlockableID, terminal);
                var detail = $"BuyShipUnlockable {Offenders.Clean(unlockables[unlockableID].unlockableName)} spent={spent} costs={Join(costs)}";
                return Check(sender, spent, costs, detail, terminal);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("CreditGuard (BuyShipUnlockable) failed: " + e.Message);
                return !guarding;
            }
        }

        private static bool BuyItemsPrefix(Terminal __instance, int[] boughtItems, int newGroupCredits, int numItemsInShip)
        {
            var guarding = false;
            try
            {
                if (!Plugin.CreditGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                var items = __instance.buyableItemsList;
                if (boughtItems == null || items == null)
                    return Reject(sender, "SHOP-INDEX", "BuyItems items=null", __instance);
                // `fullCost` sums list prices, while `saleCost` applies `itemSalesPercentages`,
                // defaulting to 100 where that array is missing or too short.
                var fullCost = 0;
                var saleCost = 0;
                foreach (var bought in boughtItems)
                {
                    if (!CreditRules.InRange(bought, items.Length) || items[bought] == null)
                        return Reject(sender, "SHOP-INDEX",
                            $"BuyItems index={bought} count={boughtItems.Length}", __instance);
                    var worth = items[bought].creditsWorth;
                    fullCost += worth;
                    var percent = __instance.itemSalesPercentages != null && bought < __instance.itemSalesPercentages.Length
                        ? __instance.itemSalesPercentages[bought] : 100;
                    // Example: worth 45 at 50 percent adds 22, because the cast truncates 22.5.
                    saleCost += (int)(worth * (percent / 100f));
                }
                var spent = __instance.groupCredits - newGroupCredits;
                var detail = $"BuyItems count={boughtItems.Length} spent={spent} full={fullCost} sale={saleCost} " +
                             $"dropship={numItemsInShip} hostDropship={__instance.numberOfItemsInDropship}";
                // A mismatch with the sale price, or with the expected dropship count, is only
                // sampled, not rejected. Example: the host has 2 in the dropship and 3 items are
                // bought, so 5 is expected.
                if (spent != saleCost || numItemsInShip != __instance.numberOfItemsInDropship + boughtItems.Length)
                    Offenders.Sample("CREDIT-PRICE-SAMPLE", $"{detail} sender={Offenders.Describe(sender)}");
                // The spend is bounded by the undiscounted total, and the third argument is true
                // only when that total is zero.
                var violation = CreditRules.CheckSpend(spent, fullCost, fullCost == 0);
                // `Reject` runs only for a non-null violation and always returns false.
                return violation == null || Reject(sender, violation, detail, __instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("CreditGuard (BuyItems) failed: " + e.Message);
                return !guarding;
            }
        }

        private static bool VehiclePrefix(Terminal __instance, int vehicleID, int newGroupCredits, bool useWarranty)
        {
            var guarding = false;
            try
            {
                if (!Plugin.CreditGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                var vehicles = __instance.buyableVehicles;
                if (vehicles == null || !CreditRules.InRange(vehicleID, vehicles.Length) || vehicles[vehicleID] == null)
                    return Reject(sender, "SHOP-INDEX", $"BuyVehicle vehicleID={vehicleID}", __instance);
                var spent = __instance.groupCredits - newGroupCredits;
                // Starts from the vehicle's own `creditsWorth` and raises it to the highest
                // scanned node cost. Example: worth 400 with node costs 370 and 450 gives 450.
                var fullCost = vehicles[vehicleID].creditsWorth;
                var costs = Costs(VehicleCosts, vehicleID, __instance);
                if (costs != null)
                    foreach (var cost in costs)
                        fullCost = Math.Max(fullCost, cost);
                // `&&` binds tighter than `||`. A zero spend is allowed when the client uses the
                // warranty and the host has a ticket, or when the price is zero.
                var mayBeFree = useWarranty && __instance.hasWarrantyTicket || fullCost == 0;
                var detail = $"BuyVehicle {Offenders.Clean(vehicles[vehicleID].vehicleDisplayName)} spent={spent} full={fullCost} " +
                             $"useWarranty={useWarranty} hostWarranty={__instance.hasWarrantyTicket}";
                var violation = CreditRules.CheckSpend(spent, fullCost, mayBeFree);
                return violation == null || Reject(sender, violation, detail, __instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("CreditGuard (BuyVehicle) failed: " + e.Message);
                return !guarding;
            }
        }

        /// <summary>
        /// Shared by the ChangeLevel and BuyShipUnlockable prefixes, whose prices come only from
        /// the scan.
        /// </summary>
        private static bool Check(ulong sender, int spent, List<int> costs, string detail, Terminal terminal)
        {
            // Unknown price, including a scan still throttled: the purchase is sampled, and the
            // spend is held to the host's credit total.
            if (costs == null || costs.Count == 0)
            {
                Offenders.Sample("CREDIT-PRICE-SAMPLE", detail + " (price unknown) sender=" + Offenders.Describe(sender));
                // With no known price, the host's whole credit total is the upper bound, and a
                // zero spend is allowed.
                var unpriced = CreditRules.CheckSpend(spent, terminal.groupCredits, true);
                return unpriced == null || Reject(sender, unpriced, detail, terminal);
            }
            // The largest known cost is the bound, and `min` of zero or below allows a free
            // purchase.
            var max = 0;
            var min = int.MaxValue;
            foreach (var cost in costs)
            {
                max = Math.Max(max, cost);
                min = Math.Min(min, cost);
            }
            // A spend matching a known cost passes without a sample; any other non-negative spend
            // is sampled before `CheckSpend` decides. Example: costs 0/700 and spent 600 are
            // sampled, then checked against 700 with free allowed.
            if (spent >= 0 && !costs.Contains(spent))
                Offenders.Sample("CREDIT-PRICE-SAMPLE", detail + " sender=" + Offenders.Describe(sender));
            var violation = CreditRules.CheckSpend(spent, max, min <= 0);
            return violation == null || Reject(sender, violation, detail, terminal);
        }

        private static bool Reject(ulong sender, string rule, string detail, Terminal terminal)
        {
            Offenders.Report(sender, rule, detail);
            if (terminal != null)
                RpcGuard.CallAsSend(terminal, () => terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, -1));
            return false;
        }

        /// <summary>
        /// A cached id is returned without rescanning. On a miss, a scan runs only if 5 seconds
        /// have passed since the last one, otherwise null is returned. Example: a miss at t=10
        /// scans, a miss at t=12 gets null, and one at t=16 scans again.
        /// </summary>
        private static List<int> Costs(Dictionary<int, List<int>> map, int id, Terminal terminal)
        {
            if (map.TryGetValue(id, out var costs))
                return costs;
            var now = Time.realtimeSinceStartup;
            if (now - _lastScan < 5f)
                return null;
            _lastScan = now;
            Scan(terminal);
            return map.TryGetValue(id, out costs) ? costs : null;
        }

        // Starts from every keyword result, every node in the terminal's node list and every unlockable's shop node,
        // then walks the node graph through the terminal options.
        private static void Scan(Terminal terminal)
        {
            // All three maps are rebuilt, so a scan triggered by one kind of purchase also
            // refreshes the other two.
            RouteCosts.Clear();
            UnlockableCosts.Clear();
            VehicleCosts.Clear();
            // `seen` makes each node processed once, so cycles through terminal options cannot
            // loop forever.
            var seen = new HashSet<TerminalNode>();
            var stack = new Stack<TerminalNode>();
            void Push(TerminalNode node)
            {
                if (node != null && seen.Add(node))
                    stack.Push(node);
            }
            var list = terminal.terminalNodes;
            if (list?.allKeywords != null)
            {
                foreach (var keyword in list.allKeywords)
                {
                    if (keyword == null)
                        continue;
                    Push(keyword.specialKeywordResult);
                    if (keyword.compatibleNouns != null)
                        foreach (var noun in keyword.compatibleNouns)
                            Push(noun?.result);
                }
            }
            if (list?.terminalNodes != null)
                foreach (var node in list.terminalNodes)
                    Push(node);
            var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (unlockables != null)
                foreach (var unlockable in unlockables)
                    Push(unlockable?.shopSelectionNode);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                // A negative id means the node does not buy that kind of thing, and one node may
                // add to more than one map.
                if (node.buyRerouteToMoon >= 0)
                    Add(RouteCosts, node.buyRerouteToMoon, node.itemCost);
                if (node.shipUnlockableID >= 0 && node.buyUnlockable)
                    Add(UnlockableCosts, node.shipUnlockableID, node.itemCost);
                if (node.buyVehicleIndex >= 0)
                    Add(VehicleCosts, node.buyVehicleIndex, node.itemCost);
                // Each option's result node is pushed too, so nodes reachable only through options
                // are priced as well.
                if (node.terminalOptions != null)
                    foreach (var option in node.terminalOptions)
                        Push(option?.result);
            }
        }

        private static void Add(Dictionary<int, List<int>> map, int id, int cost)
        {
            // Costs are deduplicated per id, so the lists hold distinct prices only.
            if (!map.TryGetValue(id, out var costs))
                map[id] = costs = new List<int>();
            if (!costs.Contains(cost))
                costs.Add(cost);
        }

        private static string Join(List<int> costs)
        {
            // Gives "?" for an unknown price, else the costs joined as in "700/0".
            return costs == null ? "?" : string.Join("/", costs);
        }
    }
}
