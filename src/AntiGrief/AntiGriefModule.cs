/*
 * Installs the anti-grief Harmony patches and clears guard state when the session ends. Apply
 * hands each guard its own patch call through Try, so a guard whose patch throws is logged and
 * skipped while the others still install. Apply also adds postfixes to
 * GameNetworkManager.Disconnect and StartOfRound.OnClientDisconnect. The first postfix runs the
 * listed Clear and Reset calls when the local session ends. The second drops one departing client
 * from ServerGuard.
 */
using System;
using HarmonyLib;

namespace LethalGuardPlus.AntiGrief
{
    /// <summary>Wires the granular server cancels.</summary>
    internal static class AntiGriefModule
    {
        /// <summary>
        /// Each patch is wrapped on its own, so a failure in one guard never stops the later calls
        /// in this list.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            Try("FurnitureGuard", () => FurnitureGuard.Apply(harmony));
            Try("EndGameGuard", () => EndGameGuard.Apply(harmony));
            Try("LeverGuard", () => LeverGuard.Apply(harmony));
            Try("MessageGuard", () => MessageGuard.Apply(harmony));
            Try("SpawnGuard", () => SpawnGuard.Apply(harmony));
            Try("VoteGuard", () => VoteGuard.Apply(harmony));
            Try("ChatGuard", () => ChatGuard.Apply(harmony));
            Try("CreditGuard", () => CreditGuard.Apply(harmony));
            Try("BanGuard", () => BanGuard.Apply(harmony));
            Try("JoinSlotGuard", () => JoinSlotGuard.Apply(harmony));
            Try("TerminalGuard", () => TerminalGuard.Apply(harmony));
            Try("ShipControlGuard", () => ShipControlGuard.Apply(harmony));
            Try("MiscGuard", () => MiscGuard.Apply(harmony));
            Try("ItemGuard", () => ItemGuard.Apply(harmony));
            Try("HostNotice", () => HostNotice.Apply(harmony));
            // The Disconnect postfix runs after the game's own Disconnect, so the reset happens
            // once the session is already torn down.
            Try("Disconnect", () => harmony.Patch(
                AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect)),
                postfix: new HarmonyMethod(typeof(AntiGriefModule), nameof(DisconnectPostfix))));
            Try("ClientDisconnect", () => harmony.Patch(
                AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.OnClientDisconnect)),
                postfix: new HarmonyMethod(typeof(AntiGriefModule), nameof(ClientDisconnectPostfix))));
        }

        /// <summary>
        /// Harmony fills clientId by matching its name to the patched method's parameter, so
        /// renaming it breaks the binding.
        /// </summary>
        private static void ClientDisconnectPostfix(ulong clientId)
        {
            try { ServerGuard.Forget(clientId); }
            catch (Exception e) { Plugin.Log.LogWarning("ClientDisconnect cleanup failed: " + e.Message); }
        }

        /// <summary>
        /// A throwing apply is logged and swallowed; that guard then stays inactive until the next
        /// Apply.
        /// </summary>
        private static void Try(string name, Action apply)
        {
            try { apply(); }
            catch (Exception e) { Plugin.Log.LogWarning($"{name}: patch failed, rule disabled. {e}"); }
        }

        private static void DisconnectPostfix()
        {
            try
            {
                // The current sender is cleared before the guard resets, so no sender attribution
                // carries into the next session.
                RpcGuard.CurrentSender = null;
                HostNotice.Clear();
                FurnitureGuard.Reset();
                EndGameGuard.Reset();
                LeverGuard.Reset();
                MessageGuard.Reset();
                SpawnGuard.Reset();
                VoteGuard.Reset();
                ChatGuard.Reset();
                CreditGuard.Reset();
                BanGuard.Reset();
                TerminalGuard.Reset();
                ShipControlGuard.Reset();
            }
            catch (Exception e) { Plugin.Log.LogWarning($"AntiGrief reset failed: {e}"); }
        }
    }
}
