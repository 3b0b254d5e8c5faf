/*
 * Guards the ship lever on the host. It patches the lever-pull effect RPC, the lever's Update,
 * StartOfRound.StartGame, StartGameServerRpc and the effect-cancel routine. A remote pull is
 * checked against a snapshot of ship flags. An accepted pull arms a watchdog and records a
 * timestamp. A StartGame that begins loading a level disarms the watchdog and samples the delay
 * since the effect. If the watchdog expires first, the Update postfix cancels the start and makes
 * the lever interactable again, so _effectTime and the watchdog are static state shared by these
 * patches and cleared by Reset.
 */
using System;
using System.Linq;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGuardPlus.AntiGrief {
    /// <summary>StartMatchLever is "RequireOwnership = false", so a client who
    /// merely sees the ship lever can pull it and end the round. Only apply the
    /// effect when the game is in a state where a real pull can be.</summary>
    internal static class LeverGuard {
        /// <summary>
        /// Real-time seconds an accepted client pull has to reach a loading StartGame before
        /// UpdatePostfix may reset the lever; also printed in the watchdog report.
        /// </summary>
        private const float WatchdogSeconds = 5f;
        /// <summary>
        /// Time of the last pull effect seen on the server; null means nothing pending.
        /// EffectPrefix sets it, and StartGamePostfix, a rejected pull, the watchdog path and Reset
        /// clear it.
        /// </summary>
        private static float? _effectTime;
        /// <summary>
        /// Armed by EffectPrefix, disarmed by StartGamePostfix and Reset, and polled for expiry by
        /// UpdatePostfix.
        /// </summary>
        private static readonly LeverWatchdog Watchdog = new LeverWatchdog();

        internal static void Apply(Harmony harmony) {
            // The effect prefix and Update postfix are installed only when the sender patch
            // succeeds, since IsRemoteExecute needs RpcGuard.CurrentSender to see who pulled.
            if (RpcGuard.PatchSender(harmony, typeof(StartMatchLever), "PlayLeverPullEffectsServerRpc")) {
                harmony.Patch(
                    AccessTools.Method(typeof(StartMatchLever), "PlayLeverPullEffectsServerRpc"),
                    prefix: new HarmonyMethod(typeof(LeverGuard), nameof(EffectPrefix)));
                harmony.Patch(
                    AccessTools.Method(typeof(StartMatchLever), "Update"),
                    postfix: new HarmonyMethod(typeof(LeverGuard), nameof(UpdatePostfix)));
            }
            // StartGame is not an RPC, so it needs no sender patch.
            harmony.Patch(
                AccessTools.Method(typeof(StartOfRound), "StartGame"),
                postfix: new HarmonyMethod(typeof(LeverGuard), nameof(StartGamePostfix)));
            // The start check is likewise tied to a working sender patch for StartGameServerRpc.
            if (RpcGuard.PatchSender(harmony, typeof(StartOfRound), "StartGameServerRpc")) {
                harmony.Patch(
                    AccessTools.Method(typeof(StartOfRound), "StartGameServerRpc"),
                    prefix: new HarmonyMethod(typeof(LeverGuard), nameof(StartRpcPrefix)));
            }
            // Stops the scrap-landing audio when the starting effects are cancelled.
            harmony.Patch(
                AccessTools.Method(typeof(StartMatchLever), nameof(StartMatchLever.CancelStartingShipEffects)),
                postfix: new HarmonyMethod(typeof(LeverGuard), nameof(CancelEffectsPostfix)));
        }

        /// <summary>Stops any scrap-landing audio still playing when the
        /// lever's starting effects are cancelled.</summary>
        private static void CancelEffectsPostfix() {
            // Any failure while stopping the audio is only logged, so it does not escape from
            // CancelStartingShipEffects.
            try {
                StartOfRound round = StartOfRound.Instance;
                if (round != null && round.shipLandingScrapAudio != null) {
                    round.shipLandingScrapAudio.Stop();
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning($"LeverGuard scrap audio stop failed: {e}");
            }
        }

        /// <summary>Clears per-session state. Run on a fresh host/client setup.</summary>
        internal static void Reset() {
            _effectTime = null;
            Watchdog.Disarm();
        }

        /// <summary>Drops a client's StartGameServerRpc when the rules say a
        /// client may not start the game in the current state.</summary>
        private static bool StartRpcPrefix(StartOfRound __instance) {
            // With the guard turned off, the original RPC body always runs.
            if (!Plugin.FurnitureGuard.Value) {
                return true;
            }
            // handled becomes true once the call is confirmed as a remote client's. An exception
            // before that point lets the call through; an exception after it drops the call
            // (return !handled).
            bool handled = false;
            try {
                if (!RpcGuard.IsRemoteExecute(__instance, out ulong sender)) {
                    return true;
                }
                handled = true;
                GameNetworkManager gnm = GameNetworkManager.Instance;
                // If GameNetworkManager is missing, the call passes; otherwise the rule decides
                // from gameHasStarted alone.
                if (gnm == null || AntiGriefRules.CanClientStartGame(gnm.gameHasStarted)) {
                    return true;
                }
                Offenders.Report(sender, "LEVER-START-EARLY", "started the game from the lobby");
                return false;
            } catch (Exception e) {
                Plugin.Log.LogWarning($"LeverGuard start check failed: {e}");
                return !handled;
            }
        }

        private static bool EffectPrefix(StartMatchLever __instance, bool leverPulled) {
            if (!Plugin.FurnitureGuard.Value) {
                return true;
            }
            bool handled = false;
            try {
                // The timestamp is taken before the remote check, for any pulled effect that runs
                // on the server with a sender set. A rejected pull clears it again below.
                if (leverPulled && RpcGuard.CurrentSender.HasValue && __instance.IsServer) {
                    _effectTime = Time.realtimeSinceStartup;
                }
                if (!RpcGuard.IsRemoteExecute(__instance, out ulong sender)) {
                    return true;
                }
                handled = true;
                StartOfRound round = StartOfRound.Instance;
                GameNetworkManager gnm = GameNetworkManager.Instance;
                // Missing singletons mean no state can be judged, so the call passes.
                if (round == null || gnm == null) {
                    return true;
                }
                // The same six flags feed the rule and are written into the LEVER-STATE report.
                var state = new ShipState {
                    GameHasStarted = gnm.gameHasStarted,
                    InShipPhase = round.inShipPhase,
                    TravellingToNewLevel = round.travellingToNewLevel,
                    BeganLoadingNewLevel = round.beganLoadingNewLevel,
                    ShipHasLanded = round.shipHasLanded,
                    ShipIsLeaving = round.shipIsLeaving
                };
                if (!AntiGriefRules.IsLeverEffectValid(leverPulled, state)) {
                    // Only a rejected pull clears the pending time. A rejected effect with
                    // leverPulled false leaves an earlier accepted pull's timing in place.
                    if (leverPulled) {
                        _effectTime = null;
                    }
                    Offenders.Report(sender, "LEVER-STATE",
                        $"leverPulled={leverPulled} state=started:{state.GameHasStarted} shipPhase:{state.InShipPhase} " +
                        $"travelling:{state.TravellingToNewLevel} loading:{state.BeganLoadingNewLevel} " +
                        $"landed:{state.ShipHasLanded} leaving:{state.ShipIsLeaving}");
                    return false;
                }
                if (leverPulled) {
                    // The watchdog remembers the sender, so an expired window can be reported
                    // against the client who pulled.
                    Watchdog.Arm(sender, Time.realtimeSinceStartup, WatchdogSeconds);
                }
                return true;
            } catch (Exception e) {
                Plugin.Log.LogWarning($"LeverGuard failed: {e}");
                return !handled;
            }
        }

        /// <summary>Samples the time from a client's lever effect to the real
        /// game start and disarms the watchdog.</summary>
        private static void StartGamePostfix(StartOfRound __instance) {
            try {
                // StartGame calls that did not begin loading a level leave the pending time and
                // the armed watchdog untouched.
                if (!Plugin.FurnitureGuard.Value || !__instance.beganLoadingNewLevel) {
                    return;
                }
                if (_effectTime.HasValue) {
                    // Example: an effect at 100.00 s and a StartGame at 101.25 s give
                    // "effect->StartGame 1.25s".
                    Offenders.Sample("LEVER-TIMING-SAMPLE",
                        $"effect->StartGame {Time.realtimeSinceStartup - _effectTime.Value:0.00}s");
                }
                // Cleared and disarmed even when no time was pending, so a real start always
                // cancels a pending lever reset.
                _effectTime = null;
                Watchdog.Disarm();
            } catch (Exception e) {
                Plugin.Log.LogWarning($"LeverGuard timing failed: {e}");
            }
        }

        /// <summary>When a client's lever pull is not followed by a game start
        /// within the watchdog window, resets the lever and reports the
        /// client.</summary>
        private static void UpdatePostfix(StartMatchLever __instance) {
            try {
                // The cheap checks come first. Expired is consulted only on the server with an
                // armed watchdog, and it yields the client that armed it.
                if (!Plugin.FurnitureGuard.Value || !Watchdog.Armed || !__instance.IsServer
                    || !Watchdog.Expired(Time.realtimeSinceStartup, out ulong sender)) {
                    return;
                }
                // Once the window has passed, the timing sample is dropped even if the reset rule
                // then declines.
                _effectTime = null;
                StartOfRound round = StartOfRound.Instance;
                // The lever is reset only when the rule agrees, given the ship phase, whether
                // loading began and the lever's pulled flag.
                if (round == null || !AntiGriefRules.ShouldResetLever(round.inShipPhase, round.beganLoadingNewLevel, __instance.leverHasBeenPulled)) {
                    return;
                }
                // Cancels the start on clients, then re-enables the lever trigger so a later real
                // pull is possible.
                __instance.CancelStartGameClientRpc();
                __instance.triggerScript.interactable = true;
                Offenders.Report(sender, "LEVER-WATCHDOG",
                    $"no StartGame within {WatchdogSeconds:0.#}s, lever reset");
            } catch (Exception e) {
                // Update runs every frame, so the watchdog is disarmed here to keep a failing
                // check from throwing again on each frame.
                Watchdog.Disarm();
                Plugin.Log.LogWarning($"LeverGuard watchdog failed: {e}");
            }
        }
    }
}
