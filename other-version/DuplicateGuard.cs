using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalGuardPlus.AntiGrief;
using UnityEngine;

namespace LethalGuardPlus
{
    /// <summary>
    /// Handles a Beta installed next to the stable plugin and shows the resulting notice once the HUD is up.
    /// </summary>
    internal static class DuplicateGuard
    {
        internal const string MainGuid = "lethalguardplus";
        // First released Beta.
        internal static readonly Version BetaTarget = new Version(1, 1, 0);

        /// <summary>
        /// Null once the notice has been shown or has failed, so it appears at most once per run.
        /// </summary>
        private static string _pending;    // notice text waiting for the HUD
        /// <summary>
        /// A negative value means the three-second wait has not started yet.
        /// </summary>
        private static float  _firstSeen = -1f;

        /// <summary>Whether this instance keeps its Harmony patches; always true.</summary>
        internal static bool Resolve(Harmony own)
        {
            return true;
        }

        /// <summary>
        /// Can run many times; it does nothing until a notice is pending and the HUD exists.
        /// </summary>
        private static void NoticePostfix()
        {
            try {
                if (_pending == null || HUDManager.Instance == null) return;
                float now = Time.realtimeSinceStartup;
                // The wait starts from the first call that finds the HUD, not from when the notice
                // was queued.
                if (_firstSeen < 0f) _firstSeen = now;
                // Give the HUD three seconds before showing the notice.
                if (now - _firstSeen < 3f) return;
                HostNotice.Local(_pending);
                _pending = null;
            } catch (Exception e) {
                // Clearing the text before logging means a notice that throws is dropped rather
                // than retried on every call.
                _pending = null; // one failure must not retry forever
                Plugin.Log.LogWarning("Duplicate install notice failed: " + e.Message);
            }
        }
    }
}
