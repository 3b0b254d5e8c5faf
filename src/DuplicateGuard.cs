using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LethalGuardPlus.Rules;
using UnityEngine;

namespace LethalGuardPlus
{
    // A player can install both releases into BepInEx/plugins. Two copies of
    // the same guard would both patch the same methods. Which one steps
    // aside is decided by DuplicateInstall.
    internal static class DuplicateGuard
    {
        internal const string MainGuid = "lethalguardplus";
        // The main release this build is matched against.
        internal static readonly Version BetaTarget = new Version(1, 1, 0);

        static string _pending;
        static float _firstSeen = -1f;

        // True: this copy keeps running the guards. False: this copy steps
        // aside and every guard stays off.
        internal static bool Resolve(Harmony own)
        {
            try
            {
                Version main = null;
                // The main release is absent when its GUID is not loaded; Decide then receives
                // null.
                if (Chainloader.PluginInfos.TryGetValue(MainGuid, out var info))
                    main = info.Metadata.Version;

                var action = DuplicateInstall.Decide(main, BetaTarget);
                if (action == DuplicateAction.None) return true;

                var notice = DuplicateInstall.Notice(action, main);
                Plugin.Log.LogWarning(notice);
                // StandDown returns before anything is unpatched, so the main copy keeps its
                // patches.
                if (action == DuplicateAction.StandDown) return false;

                // Removes every patch made under the main release's Harmony id, so only this
                // copy's guards stay active.
                new Harmony(MainGuid).UnpatchSelf();
                _pending = notice;
                // Give the notice to the host once the game has started. The
                // chat line needs HUDManager, which does not exist while the
                // plugins are loading.
                own.Patch(AccessTools.Method(typeof(StartOfRound), "Update"),
                    postfix: new HarmonyMethod(typeof(DuplicateGuard), nameof(NoticePostfix)));
                return true;
            }
            catch (Exception e)
            {
                // A failed check keeps this copy running.
                Plugin.Log.LogWarning("Duplicate install check failed: " + e.Message);
                // Any failure here is treated as no duplicate, so this copy still binds and
                // patches.
                return true;
            }
        }

        // Shown in the local chat once the HUD exists, 3 seconds after it
        // is first seen.
        static void NoticePostfix()
        {
            try
            {
                if (_pending == null || HUDManager.Instance == null) return;
                var now = Time.realtimeSinceStartup;
                // _firstSeen starts at -1 and is set on the first frame where HUDManager exists,
                // so the 3-second wait counts from that frame.
                if (_firstSeen < 0f) _firstSeen = now;
                if (now - _firstSeen < 3f) return;
                AntiGrief.HostNotice.Local(_pending);
                _pending = null;
            }
            catch (Exception e)
            {
                // Cleared on failure too, so a throwing notice is not retried on every frame.
                _pending = null;
                Plugin.Log.LogWarning("Duplicate install notice failed: " + e.Message);
            }
        }
    }

    // Runs after the game's lobby creation handler and writes "dmods"="f",
    // so the lobby is listed as a normal (vanilla) lobby.
    //
    // If the method cannot be found after a game update, the lobby just
    // stays in the modded list.
    internal static class LobbyTag
    {
        internal static void Apply(Harmony harmony)
        {
            try
            {
                var target = AccessTools.Method(typeof(GameNetworkManager), "SteamMatchmaking_OnLobbyCreated");
                if (target == null)
                {
                    Plugin.Log.LogWarning("HideModdedTag: lobby creation method not found, lobby stays in the modded list.");
                    return;
                }
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(LobbyTag), nameof(Postfix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"HideModdedTag: patch failed, lobby stays in the modded list. {e}");
            }
        }

        static void Postfix(Steamworks.Result result, Steamworks.Data.Lobby lobby)
        {
            // Only a lobby that was actually created.
            if (result != Steamworks.Result.OK || !Plugin.HideModdedTag.Value) return;

            lobby.SetData("dmods", "f");
            Plugin.Log.LogInfo("HideModdedTag: lobby listed as vanilla.");
        }
    }
}
