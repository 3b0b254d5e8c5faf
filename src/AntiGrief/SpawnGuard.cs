/*
 * Screens forged client RPCs on the host and meters network spawns. Apply installs a Harmony
 * prefix on each target RPC, but only after RpcGuard.PatchSender succeeds for it. When one of
 * these RPCs arrives, its prefix lets non-remote calls and a disabled guard through. Otherwise it
 * asks a SpawnRules check for a fault code. On a fault it reports the sender to Offenders and
 * returns false, which skips the original RPC. Accepted one-shot uses and kill times stay in
 * static collections until Reset. Spawns and despawns that run while MessageGuard.RemoteSender is
 * set are tallied, and the tally's samples go to Offenders.Sample.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;

namespace LethalGuardPlus.AntiGrief
{
    /// <summary>
    /// Spawn and action forgeries: one-shot item uses, enemy despawns,
    /// enemy attack identity, kills, and the rate meter.
    /// </summary>
    internal static class SpawnGuard
    {
        /// <summary>
        /// Unity instance IDs of gift boxes and masks whose one-shot RPC already passed. An ID is
        /// added only after a use is accepted, so a rejected attempt doesn't mark the item used.
        /// </summary>
        static readonly HashSet<int> UsedOneShots = new HashSet<int>();
        /// <summary>
        /// Maps a player's own playerClientId to the realtimeSinceStartup of its last accepted
        /// kill. A player has no entry until a first kill passes.
        /// </summary>
        static readonly Dictionary<int, float> LastKill = new Dictionary<int, float>();
        /// <summary>
        /// Built from the constants below, which are compile-time constants, so their later
        /// declaration doesn't matter. The window is in milliseconds to match the
        /// Environment.TickCount stamps given to Record.
        /// </summary>
        static readonly SpawnTally Tally = new SpawnTally(TallyWindowMs, TallyThreshold);
        /// <summary>
        /// Reads HauntedMaskItem's non-public previousPlayerHeldBy field. It is set in Apply before
        /// any mask prefix is patched.
        /// </summary>
        static AccessTools.FieldRef<HauntedMaskItem, PlayerControllerB> MaskPreviousHolder;

        const int TallyWindowMs = 10000;
        const int TallyThreshold = 10;

        /// <summary>
        /// Each Guard call catches its own failure, so an RPC whose patch fails loses only its own
        /// rule. The two meter patches share one try: if SpawnInternal throws, Despawn is never
        /// patched.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            MaskPreviousHolder = AccessTools.FieldRefAccess<HauntedMaskItem, PlayerControllerB>("previousPlayerHeldBy");
            Guard(harmony, typeof(GiftBoxItem), "OpenGiftBoxServerRpc", nameof(GiftPrefix));
            Guard(harmony, typeof(HauntedMaskItem), "CreateMimicServerRpc", nameof(MaskPrefix));
            Guard(harmony, typeof(RoundManager), "DespawnEnemyServerRpc", nameof(DespawnEnemyPrefix));
            Guard(harmony, typeof(PlayerControllerB), "KillPlayerServerRpc", nameof(KillPrefix));

            foreach (var rpc in EnemyAttackRpcs)
                Guard(harmony, rpc.Type, rpc.Name, nameof(EnemyAttackPrefix));

            try
            {
                harmony.Patch(
                    AccessTools.Method(typeof(NetworkObject), "SpawnInternal"),
                    prefix: new HarmonyMethod(typeof(SpawnGuard), nameof(SpawnPrefix)));
                harmony.Patch(
                    AccessTools.Method(typeof(NetworkObject), nameof(NetworkObject.Despawn)),
                    prefix: new HarmonyMethod(typeof(SpawnGuard), nameof(DespawnPrefix)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("SpawnGuard meter: patch failed, sampling disabled. " + ex.Message);
            }
        }

        /// <summary>
        /// The prefix is patched only when RpcGuard.PatchSender returns true. The prefix argument
        /// names a method on this class, which HarmonyMethod resolves.
        /// </summary>
        static void Guard(Harmony harmony, Type type, string rpcName, string prefix)
        {
            try
            {
                if (!RpcGuard.PatchSender(harmony, type, rpcName)) return;
                harmony.Patch(
                    AccessTools.Method(type, rpcName),
                    prefix: new HarmonyMethod(typeof(SpawnGuard), prefix));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(rpcName + ": patch failed, rule disabled. " + ex.Message);
            }
        }

        /// <summary>
        /// Empties the used items, the kill times and the tally, so later use of the same instance
        /// IDs or player IDs starts fresh.
        /// </summary>
        internal static void Reset()
        {
            UsedOneShots.Clear();
            LastKill.Clear();
            Tally.Clear();
        }

        /// <summary>A wrapped gift can be opened once, and only by its holder.</summary>
        static bool GiftPrefix(GiftBoxItem __instance)
        {
            return OneShot(__instance, SpawnRules.Gift, __instance?.playerHeldBy,
                "OpenGiftBoxServerRpc");
        }

        /// <summary>Putting on a haunted mask converts to a mimic.</summary>
        static bool MaskPrefix(HauntedMaskItem __instance)
        {
            // previousPlayerHeldBy is preferred, and the current holder is used only when that
            // field is null.
            var holder = __instance == null
                ? null
                : MaskPreviousHolder.Invoke(__instance) ?? __instance.playerHeldBy;
            return OneShot(__instance, SpawnRules.Mask, holder, "CreateMimicServerRpc");
        }

        /// <summary>
        /// guarding turns true only once the guard is on and the call is a remote execution. An
        /// exception before that lets the RPC run. An exception after it blocks the RPC, because
        /// the catch returns !guarding.
        /// </summary>
        static bool OneShot(GrabbableObject item, int kind, PlayerControllerB holder, string rpcName)
        {
            bool guarding = false;
            try
            {
                if (!Plugin.SpawnGuard.Value || !RpcGuard.IsRemoteExecute(item, out var sender))
                    return true;
                guarding = true;
                int instanceId = item.GetInstanceID();
                // Example: holder actualClientId 3 and sender 5 gives true; holder 5 and sender 5
                // gives false; with no holder it is false, so only the repeat check remains.
                bool heldByOtherClient = holder != null && holder.actualClientId != sender;
                string fault = SpawnRules.CheckOneShot(
                    kind, UsedOneShots.Contains(instanceId), heldByOtherClient);
                if (fault != null)
                {
                    Offenders.Report(sender, fault, $"{rpcName} item={Offenders.Clean(item.name)} " +
                        $"holder={(holder == null ? "none" : holder.actualClientId.ToString())}");
                    return false;
                }
                UsedOneShots.Add(instanceId);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("SpawnGuard " + rpcName + " failed: " + ex.Message);
                return !guarding;
            }
        }

        /// <summary>
        /// A despawn order that resolves to a network object must name an enemy
        /// that is not yet dead. Host-issued despawns pass because their sender is host.
        /// </summary>
        static bool DespawnEnemyPrefix(RoundManager __instance, NetworkObjectReference enemyNetworkObject)
        {
            try
            {
                if (!Plugin.SpawnGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                // An unresolvable reference or a null object is let through unchecked. Any
                // exception in this prefix also lets the RPC run.
                if (!enemyNetworkObject.TryGet(out NetworkObject obj) || obj == null)
                    return true;
                // An object without EnemyAI reaches the rule as not an enemy, with its dead flag
                // forced to false.
                var enemy = obj.GetComponent<EnemyAI>();
                string fault = SpawnRules.CheckDespawnEnemy(
                    enemy != null, enemy != null && enemy.isEnemyDead);
                if (fault == null) return true;
                Offenders.Report(sender, fault,
                    $"enemy={Offenders.Clean(obj.name)} id={obj.NetworkObjectId}");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("SpawnGuard DespawnEnemyServerRpc failed: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// A remote client's kill is checked against its own player, whether the
        /// host sees it dead, and the time since its last kill.
        /// </summary>
        static bool KillPrefix(PlayerControllerB __instance, int playerId)
        {
            bool guarding = false;
            try
            {
                if (!Plugin.SpawnGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                // Kill timing is tracked per the instance's own playerClientId, not per network
                // sender.
                int own = (int)__instance.playerClientId;
                float now = UnityEngine.Time.realtimeSinceStartup;
                // Example: a last accepted kill at 100.0 s and now at 100.3 s gives 0.3. With no
                // earlier kill the value is positive infinity. The subtraction is done in float
                // and then widened.
                double sinceLast = LastKill.TryGetValue(own, out float last)
                    ? now - last
                    : double.PositiveInfinity;
                string fault = SpawnRules.CheckKill(own, playerId, __instance.isPlayerDead, sinceLast);
                if (fault != null)
                {
                    Offenders.Report(sender, fault,
                        $"own={own} playerId={playerId} hostSeesDead={__instance.isPlayerDead} " +
                        $"sinceLast={sinceLast:0.00}s");
                    return false;
                }
                LastKill[own] = now;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("SpawnGuard KillPlayerServerRpc failed: " + ex.Message);
                return !guarding;
            }
        }

        /// <summary>
        /// Pairs of declaring type and RPC method name, which Apply patches in this order. Each
        /// listed RPC must take the target player ID as its first argument, because
        /// EnemyAttackPrefix reads __args[0].
        /// </summary>
        static readonly (Type Type, string Name)[] EnemyAttackRpcs =
        {
            (typeof(JesterAI), "KillPlayerServerRpc"),
            (typeof(MouthDogAI), "KillPlayerServerRpc"),
            (typeof(FlowermanAI), "KillPlayerAnimationServerRpc"),
            (typeof(MaskedPlayerEnemy), "KillPlayerAnimationServerRpc"),
            (typeof(CaveDwellerAI), "KillPlayerAnimationServerRpc"),
            (typeof(ForestGiantAI), "GrabPlayerServerRpc"),
            (typeof(RadMechAI), "GrabPlayerServerRpc"),
            (typeof(BaboonBirdAI), "StabPlayerDeathAnimServerRpc"),
            (typeof(ButlerEnemyAI), "StabPlayerServerRpc"),
            (typeof(BlobAI), "SlimeKillPlayerEffectServerRpc"),
            (typeof(RedLocustBees), "BeeKillPlayerServerRpc"),
            (typeof(NutcrackerEnemyAI), "LegKickPlayerServerRpc"),
            (typeof(CrawlerAI), "HitPlayerServerRpc"),
            (typeof(SandSpiderAI), "HitPlayerServerRpc"),
            (typeof(FlowerSnakeEnemy), "FSHitPlayerServerRpc"),
        };

        /// <summary>
        /// An attack RPC's target player is checked against the sender's own player.
        /// </summary>
        static bool EnemyAttackPrefix(NetworkBehaviour __instance, object[] __args,
            System.Reflection.MethodBase __originalMethod)
        {
            bool guarding = false;
            // Built before the try so the catch can still name the RPC. With a null method the
            // name collapses to a single dot.
            string rpcName = __originalMethod?.DeclaringType?.Name + "." + __originalMethod?.Name;
            try
            {
                if (!Plugin.SpawnGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                // A sender with no player slot is rejected before the target is read.
                if (!RpcGuard.TryGetSenderIndex(sender, out int own))
                {
                    Offenders.Report(sender, RuleNames.RpcUnknownSender, rpcName);
                    return false;
                }
                // Convert.ToInt32 accepts whichever integer type the RPC declares. A value too
                // large for int throws, and with guarding set the call is blocked.
                int target = Convert.ToInt32(__args[0]);
                string fault = SpawnRules.CheckEnemyAttack(own, target);
                if (fault == null) return true;
                Offenders.Report(sender, fault, $"{rpcName} playerId={target} own={own}");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("SpawnGuard " + rpcName + " failed: " + ex.Message);
                return !guarding;
            }
        }

        /// <summary>
        /// Both meter prefixes return void, so they never stop a spawn or despawn; they only feed
        /// the tally.
        /// </summary>
        static void SpawnPrefix(NetworkObject __instance) => Meter(__instance, spawn: true);
        static void DespawnPrefix(NetworkObject __instance) => Meter(__instance, spawn: false);

        static void Meter(NetworkObject obj, bool spawn)
        {
            // Any exception is swallowed without logging, so metering cannot affect the spawn
            // itself.
            try
            {
                var sender = MessageGuard.RemoteSender;
                if (sender == null) return;
                // Record returns null when no sample is due. A non-null result is prefixed with
                // the sender's description and sampled as SPAWN-RATE-SAMPLE.
                string sample = Tally.Record(sender.Value, Environment.TickCount, spawn,
                    obj == null ? null : Offenders.Clean(obj.name));
                if (sample != null)
                    Offenders.Sample(RuleNames.SpawnRateSample,
                        Offenders.Describe(sender.Value) + " " + sample);
            }
            catch { }
        }
    }
}
