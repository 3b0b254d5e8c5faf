using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using LethalGuardPlus.Rules;

namespace LethalGuardPlus.AntiGrief
{
    /// <summary>
    /// Host-side checks on the start lever. A remote pull must fit the ship state, a remote game
    /// start must be allowed by the rules, and a pull that is never followed by a game start gets
    /// reset by the watchdog.
    /// </summary>
    internal static class LeverGuard
    {
        /// <summary>
        /// Seconds allowed between an accepted remote pull and StartGame before the watchdog resets
        /// the lever.
        /// </summary>
        private const float LeverTimeout = 5f;

        private static readonly LeverWatchdog Watchdog = new LeverWatchdog();

        internal static void Apply(Harmony harmony)
        {
            // remote lever pull effects are checked against the ship state;
            // a pull with no game start after it is reset by the watchdog
            // in Update. Game starts requested over RPC are checked
            // separately.
            if (RpcGuard.PatchSender(harmony, typeof(StartMatchLever), "PlayLeverPullEffectsServerRpc"))
            {
                // The prefix and the Update postfix are installed only when the sender hook
                // succeeded. Without a recorded sender, IsRemoteExecute is always false and the
                // prefix would never arm the watchdog.
                harmony.Patch(
                    AccessTools.Method(typeof(StartMatchLever), "PlayLeverPullEffectsServerRpc"),
                    prefix: new HarmonyMethod(typeof(LeverGuard), nameof(EffectPrefix)));

                harmony.Patch(
                    AccessTools.Method(typeof(StartMatchLever), "Update"),
                    postfix: new HarmonyMethod(typeof(LeverGuard), nameof(UpdatePostfix))
                );
            }

            // StartGame disarms the watchdog whether or not the RPC sender hooks could be
            // installed.
            harmony.Patch(
                AccessTools.Method(typeof(StartOfRound), "StartGame"),
                postfix: new HarmonyMethod(typeof(LeverGuard), nameof(StartGamePostfix)));

            if (RpcGuard.PatchSender(harmony, typeof(StartOfRound), "StartGameServerRpc"))
                harmony.Patch(
                    AccessTools.Method(typeof(StartOfRound), "StartGameServerRpc"),
                    prefix: new HarmonyMethod(typeof(LeverGuard), nameof(StartRpcPrefix)));

            harmony.Patch(
                AccessTools.Method(typeof(StartMatchLever), "CancelStartingShipEffects"),
                postfix: new HarmonyMethod(typeof(LeverGuard), nameof(CancelEffectsPostfix)));
        }

        // cancelling the start effects also stops the scrap-landing audio,
        // so a cancelled pull does not keep playing it
        private static void CancelEffectsPostfix()
        {
            try
            {
                var sr = StartOfRound.Instance;
                if (sr != null && sr.shipLandingScrapAudio != null)
                    sr.shipLandingScrapAudio.Stop();
            }
            catch (Exception e) { Plugin.Log.LogWarning($"LeverGuard scrap audio stop failed: {e}"); }
        }

        // clears the pull timestamp and the watchdog
        internal static void Reset()
        {
            _effectTime = null;
            Watchdog.Disarm();
        }

        // a remote client may only start the game when the rules allow it
        private static bool StartRpcPrefix(StartOfRound __instance)
        {
            if (!Plugin.FurnitureGuard.Value) return true;
            // Exceptions thrown before the remote check let the call through. Exceptions thrown
            // after it block the call.
            bool checking = false;
            try
            {
                if (!RpcGuard.IsRemoteExecute(__instance, out var sender)) return true;
                checking = true;
                var netManager = GameNetworkManager.Instance;
                // If there is no network manager, the call is let through rather than blocked.
                if (netManager == null || AntiGriefRules.CanClientStartGame(netManager.gameHasStarted)) return true;
                Offenders.Report(sender, "LEVER-START-EARLY", "started the game from the lobby");
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"LeverGuard start check failed: {e}");
                // Blocks only when the failure happened inside the remote check.
                return !checking;
            }
        }

        /// <summary>
        /// Time of the last pull received through an RPC with a recorded sender. It is only used
        /// for the timing sample in StartGamePostfix.
        /// </summary>
        private static float? _effectTime;

        // a remote lever effect must fit the current ship state; a valid
        // pull arms the watchdog until the game starts
        private static bool EffectPrefix(StartMatchLever __instance, bool leverPulled)
        {
            if (!Plugin.FurnitureGuard.Value) return true;
            bool checking = false;
            try
            {
                // This runs before the remote check, so pulls that are host-executed but carry a
                // recorded sender are timed as well.
                if (leverPulled && RpcGuard.CurrentSender.HasValue && __instance.IsServer)
                    _effectTime = Time.realtimeSinceStartup;

                if (!RpcGuard.IsRemoteExecute(__instance, out var sender)) return true;
                checking = true;

                var sr = StartOfRound.Instance;
                var netManager = GameNetworkManager.Instance;
                if (sr == null || netManager == null) return true;
                var state = new ShipState
                {
                    GameHasStarted = netManager.gameHasStarted,
                    InShipPhase = sr.inShipPhase,
                    TravellingToNewLevel = sr.travellingToNewLevel,
                    BeganLoadingNewLevel = sr.beganLoadingNewLevel,
                    ShipHasLanded = sr.shipHasLanded,
                    ShipIsLeaving = sr.shipIsLeaving
                };

                if (!AntiGriefRules.IsLeverEffectValid(leverPulled, in state))
                {
                    // Clearing the timestamp keeps a rejected pull from showing up in the next
                    // timing sample.
                    if (leverPulled) _effectTime = null; // no game start follows
                    Offenders.Report(sender, "LEVER-STATE",
                        $"leverPulled={leverPulled} state=started:{state.GameHasStarted} shipPhase:{state.InShipPhase} " +
                        $"travelling:{state.TravellingToNewLevel} loading:{state.BeganLoadingNewLevel} " +
                        $"landed:{state.ShipHasLanded} leaving:{state.ShipIsLeaving}");
                    return false;
                }

                // Only an accepted remote pull arms the watchdog. A release (leverPulled false)
                // leaves it as it is.
                if (leverPulled)
                    Watchdog.Arm(sender, Time.realtimeSinceStartup, LeverTimeout);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"LeverGuard failed: {e}");
                return !checking;
            }
        }

        // effect -> StartGame gap, for tuning the lever timeout; the game
        // start also disarms the watchdog
        private static void StartGamePostfix(StartOfRound __instance)
        {
            try
            {
                // Only a StartGame that actually began loading a level counts. Otherwise the
                // watchdog stays armed.
                if (!Plugin.FurnitureGuard.Value || !__instance.beganLoadingNewLevel) return;
                if (_effectTime.HasValue)
                    Offenders.Sample("LEVER-TIMING-SAMPLE",
                        $"effect->StartGame {Time.realtimeSinceStartup - _effectTime.Value:0.00}s");
                _effectTime = null;
                Watchdog.Disarm();
            }
            catch (Exception e) { Plugin.Log.LogWarning($"LeverGuard timing failed: {e}"); }
        }

        // a pull with no game start after it leaves the lever unusable;
        // once the watchdog expires the host cancels the start and
        // re-enables the lever trigger
        private static void UpdatePostfix(StartMatchLever __instance)
        {
            try
            {
                if (!Plugin.FurnitureGuard.Value || !Watchdog.Armed || !__instance.IsServer) return;
                // Expired returns the sender that armed the watchdog, so the report blames the
                // client who pulled.
                if (!Watchdog.Expired(Time.realtimeSinceStartup, out var sender)) return;

                _effectTime = null;
                var sr = StartOfRound.Instance;
                if (sr == null) return;
                // The lever is reset only when the rules say the start is still stuck. Either way
                // the watchdog has already fired at this point.
                if (!AntiGriefRules.ShouldResetLever(sr.inShipPhase, sr.beganLoadingNewLevel,
                        __instance.leverHasBeenPulled)) return;

                // The cancel goes to every client. The trigger is re-enabled on the host so the
                // lever can be pulled again.
                __instance.CancelStartGameClientRpc();
                __instance.triggerScript.interactable = true;
                Offenders.Report(sender, "LEVER-WATCHDOG",
                    $"no StartGame within {LeverTimeout:0.#}s, lever reset");
            }
            catch (Exception e)
            {
                // disarm so one failure does not repeat every frame
                Watchdog.Disarm();
                Plugin.Log.LogWarning($"LeverGuard watchdog failed: {e}");
            }
        }
    }
}
