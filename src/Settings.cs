/*
 * Reload rebuilds three sets from config strings through KickPolicy and logs each distinct invalid
 * entry once. Each set is swapped for a new one instead of being edited in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Steamworks;
using Steamworks.Data;

namespace LethalGuardPlus
{
    // Lists read from the BepInEx config. Reload parses and validates the strings.
    internal static class Settings
    {
	public static HashSet<ulong> Trusted = new HashSet<ulong>();
	public static HashSet<string> Never = new HashSet<string>();
	public static HashSet<string> Always = new HashSet<string>();

	internal static void Reload()
	{
		try
		{
		    var badIds   = new List<string>();
		    // One list gathers the bad rule names from both rule settings, so a name that is wrong
		    // in both is logged once.
		    var badRules = new List<string>();
		    Trusted = KickPolicy.ParseSteamIds(Plugin.TrustedPlayers.Value, badIds);
		    Never   = KickPolicy.ParseRules(Plugin.NeverKickRules.Value, badRules);
		    Always  = KickPolicy.ParseRules(Plugin.AlwaysKickRules.Value, badRules);
		    foreach (var s in badIds.Distinct()) { Plugin.Log.LogWarning("Config: invalid SteamID ignored: " + Offenders.Clean(s)); }
		    foreach (var s in badRules.Distinct()) { Plugin.Log.LogWarning("Config: unknown rule name ignored: " + Offenders.Clean(s)); }
		}
		catch (Exception e)
		{
		    // If an exception is thrown partway, sets already reassigned keep their new values and
		    // the rest keep their old ones.
		    Plugin.Log.LogWarning("Config: lists could not be read. " + e.Message);
		}
	}
    }
}
