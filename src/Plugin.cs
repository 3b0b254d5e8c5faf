/*
 * Entry point of the BepInEx plugin. Awake sets the shared Log and Cfg, then runs the
 * duplicate-install check. If this copy is to keep running, Awake binds every config entry, moves
 * over or drops old settings, loads the rule settings, opens the session log, and applies all
 * Harmony patches, in an order where each step depends on the one before it. The static
 * ConfigEntry fields are read directly by the guard classes, so those classes expect Awake to have
 * completed binding. When the duplicate check tells this copy to step aside, Awake binds nothing
 * and patches nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LethalGuardPlus.AntiGrief;
using LethalGuardPlus.Rules;

namespace LethalGuardPlus
{
    /// <summary>
    /// The soft dependency makes BepInEx load the main release first when it is installed, without
    /// requiring it to be present.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("lethalguardplus", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the id of the Harmony instance that Awake creates.
        /// </summary>
        public const string Guid = "lethalguardplus.beta";
        public const string Name = "LethalGuard+ Beta";
        /// <summary>
        /// Appears in the session header of LethalGuardPlus.log and in the load line.
        /// </summary>
        public const string Version = "0.1.4";

        internal const string GeneralSection = "1. General";
        /// <summary>
        /// Offenders.SessionHeader compares entry sections against ModulesSection and
        /// AdvancedSection, so renaming either changes what the log header lists.
        /// </summary>
        internal const string ModulesSection = "2. Modules";
        internal const string AdvancedSection = "3. Advanced";
        const string AdvancedWarning = " Do not change unless you know what it does.";

        /// <summary>
        /// Null until Awake runs. Other classes log through it, so Awake sets it before anything
        /// else.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Offenders.SessionHeader enumerates this to list disabled modules and changed advanced
        /// entries.
        /// </summary>
        internal static ConfigFile Cfg;

        /// <summary>
        /// These three values are written into the session header and the load line.
        /// </summary>
        internal static ConfigEntry<KickLevel> KickLevel;
        internal static ConfigEntry<NoticeLevel> NoticeLevel;
        internal static ConfigEntry<AutoBanDuration> AutoBanDuration;
        internal static ConfigEntry<bool> HideModdedTag;

        /// <summary>
        /// VoiceGuard is read by the ClientGuard prefixes on each call. When it is false, findings
        /// are still reported, but frames and codec settings are left as they are.
        /// </summary>
        internal static ConfigEntry<bool> VoiceGuard;
        internal static ConfigEntry<bool> MessageGuard;
        internal static ConfigEntry<bool> SpawnGuard;
        internal static ConfigEntry<bool> VoteGuard;
        internal static ConfigEntry<bool> ChatGuard;
        internal static ConfigEntry<bool> CreditGuard;
        internal static ConfigEntry<bool> JoinSlotGuard;
        internal static ConfigEntry<bool> TerminalGuard;
        internal static ConfigEntry<bool> ShipControlGuard;
        internal static ConfigEntry<bool> FurnitureGuard;
        internal static ConfigEntry<bool> ItemDeleteGuard;
        internal static ConfigEntry<bool> ItemTeleportGuard;

        /// <summary>
        /// These three strings are turned into rule settings by Settings.Reload, which runs at
        /// startup and again whenever any of them changes.
        /// </summary>
        internal static ConfigEntry<string> TrustedPlayers;
        internal static ConfigEntry<string> NeverKickRules;
        internal static ConfigEntry<string> AlwaysKickRules;
        internal static ConfigEntry<int> MaxVoicePacketsPerSecond;
        /// <summary>
        /// ClientGuard reads this Value on every frame, so a change takes effect with the next
        /// frame and needs no reload.
        /// </summary>
        internal static ConfigEntry<int> MaxVoiceFramesPerSecond;
        internal static ConfigEntry<int> MaxNetMessagesPerSecond;
        internal static ConfigEntry<int> MaxChatMessagesPer5Seconds;
        /// <summary>
        /// Passed to LogPolicy.ShouldWriteSample together with the per-tag count.
        /// </summary>
        internal static ConfigEntry<bool> LogSamples;

        void Awake()
        {
            // Set before DuplicateGuard.Resolve, which writes its warnings through Log.
            Log = Logger;
            Cfg = Config;

            var harmony = new Harmony(Guid);
            // When this returns false, no entry is bound and no patch is applied, so every static
            // ConfigEntry field stays null.
            if (!DuplicateGuard.Resolve(harmony)) return;
            BindGeneral();
            BindModules();
            BindAdvanced();
            // Runs after all Bind calls. At that point HideModdedTag exists, and the orphan list
            // holds only keys that this release does not bind.
            MigrateOldConfig();
            // The first reload runs before the handlers are added; later edits of these three
            // entries reload through the handlers.
            Settings.Reload();
            TrustedPlayers.SettingChanged += (s, e) => Settings.Reload();
            NeverKickRules.SettingChanged += (s, e) => Settings.Reload();
            AlwaysKickRules.SettingChanged += (s, e) => Settings.Reload();
            // Runs after binding, because the session header reads KickLevel, NoticeLevel,
            // AutoBanDuration and the bound Cfg entries.
            Offenders.Init(Paths.BepInExRootPath);
            // Applies every [HarmonyPatch] class in this assembly, including the nested
            // ClientGuard patches.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // This and the following Apply calls share the one Harmony instance, so the patches
            // are all registered under Guid.
            LobbyTag.Apply(harmony);
            AntiGriefModule.Apply(harmony);
            BatchGuard.Apply(harmony);
            SessionLog.Apply(harmony);
            VersionBeacon.Apply(harmony);
            Log.LogInfo($"{Name} {Version} loaded. KickLevel={KickLevel.Value} NoticeLevel={NoticeLevel.Value} AutoBanDuration={AutoBanDuration.Value} VoiceGuard={VoiceGuard.Value}");
        }

        void BindGeneral()
        {
            // Defaults to Recommended; the levels are described in the text below.
            KickLevel = Config.Bind(GeneralSection, "KickLevel", LethalGuardPlus.Rules.KickLevel.Recommended,
                "Host only. Every level blocks the same cheats; this only decides who is ALSO kicked automatically " +
                "(kicked players cannot rejoin this lobby). Recommended: only requests no normal game can send. Risky: " +
                "also floods and spam. VeryRisky: also state conflicts that lag, desync or other mods can cause. Unsafe: " +
                "everything. Higher levels can kick innocent players; that is your responsibility. Off: nobody is kicked. " +
                "Voice rules never kick (except the crash attack).");
            // Defaults to Likely.
            NoticeLevel = Config.Bind(GeneralSection, "NoticeLevel", LethalGuardPlus.Rules.NoticeLevel.Likely,
                "Host only. Which blocked requests are shown in your local chat (only you see it). " +
                "Certain / Likely / Possible / All. Likely shows a bit more than Recommended kicks, so you can see false alarms. " +
                "Off: no chat lines at all (kick lines included).");
            // Defaults to Session.
            AutoBanDuration = Config.Bind(GeneralSection, "AutoBanDuration", LethalGuardPlus.Rules.AutoBanDuration.Session,
                "Host only. A player kicked automatically for a certain cheat can never rejoin this lobby. " +
                "If the same Steam account is caught again in another lobby within 30 days, it is banned for this long: " +
                "Session (only that lobby again), OneDay, OneWeek or Permanent. A first offence is never more than a lobby ban. " +
                "Bans are stored in BepInEx/config/LethalGuardPlus.bans.txt. " +
                "Commands: /kick <name>, /ban <name or SteamID> [| reason], /unban <name, SteamID or last>, /bans, /recent.");
            // Defaults to true. LobbyTag.Postfix reads the value each time a lobby is created, so
            // a change applies to the next lobby.
            HideModdedTag = Config.Bind(GeneralSection, "HideModdedTag", true,
                "Host only. true: your lobby is listed as a normal (vanilla) lobby, so players see it without ticking the modded filter. " +
                "Set false if you also run mods that change gameplay and every player must have them.");
        }

        void BindModules()
        {
            // Defaults to true.
            VoiceGuard = Config.Bind(ModulesSection, "VoiceGuard", true,
                "true: broken or fake voice packets are dropped. false: they are only logged (the crash fix for unreadable packets always stays on).");
            MessageGuard = Config.Bind(ModulesSection, "MessageGuard", true,
                "Host only. true: network messages from each player are limited (message floods, oversized RPCs, RPCs to objects that do not exist) so one player cannot freeze or crash the lobby. false: off.");
            SpawnGuard = Config.Bind(ModulesSection, "SpawnGuard", true,
                "Host only. true: a player cannot make the host spawn or delete things in bulk " +
                "(opening one gift box or mask many times, deleting living enemies, faking deaths for other players, making monsters kill other players). false: off.");
            VoteGuard = Config.Bind(ModulesSection, "VoteGuard", true,
                "Host only. true: only dead players can vote for the ship to leave early, once per round (a cheater could make the ship leave instantly while everyone is alive). false: off.");
            ChatGuard = Config.Bind(ModulesSection, "ChatGuard", true,
                "Host only. true: players cannot chat as someone else, text formatting tags (huge text, colors) are removed, chat lines that are not from the game are marked with the sender's name so nobody can pose as the server, and chat spam is limited. false: off.");
            CreditGuard = Config.Bind(ModulesSection, "CreditGuard", true,
                "Host only. true: a player cannot buy items, furniture, vehicles or routes for free, or wipe the group's credits with a fake purchase. Prices changed by other mods are only logged, not blocked. false: off.");
            JoinSlotGuard = Config.Bind(ModulesSection, "JoinSlotGuard", true,
                "Host only. true: when the lobby is already full, a player joining at the same moment is turned away instead of being given the host's character (which breaks the lobby). false: off.");
            TerminalGuard = Config.Bind(ModulesSection, "TerminalGuard", true,
                "Host only. true: only a living player standing at the terminal can start using it, so nobody can lock the terminal from across the map; terminal sound spam and broken terminal sounds are dropped. Leaving the terminal is never blocked. false: off.");
            ShipControlGuard = Config.Bind(ModulesSection, "ShipControlGuard", true,
                "Host only. true: spamming the ship doors, lights, magnet, teleporter button or alarm horn is limited, and dead players cannot use them. Normal use is never affected. false: off.");
            FurnitureGuard = Config.Bind(ModulesSection, "FurnitureGuard", true,
                "Host only. true: furniture placement, ship lever and end-of-round requests are checked. false: off.");
            ItemDeleteGuard = Config.Bind(ModulesSection, "ItemDeleteGuard", true,
                "Host only. true: a player cannot delete a game item from their hands or inventory for everyone. Keys (opening doors) and shotgun shells (reloading) still work, and items added by other mods are never touched. false: off.");
            // Defaults to false, so by default it is listed under "Disabled modules" in the
            // session header.
            ItemTeleportGuard = Config.Bind(ModulesSection, "ItemTeleportGuard", false,
                "Host only. true: a player cannot pick up an item from across the map, drop or place an item they are not holding, or put a far away item into a belt bag. " +
                "WARNING: can break item/sell/belt bag mods that move items in their own way, so it is off by default. false: off.");
        }

        void BindAdvanced()
        {
            // All three lists default to empty, which leaves Settings.Reload with no per-player or
            // per-rule overrides.
            TrustedPlayers = Config.Bind(AdvancedSection, "TrustedPlayers", "",
                "Comma separated SteamIDs that are never kicked automatically (requests are still blocked and logged). Do not change unless you know what it does.");
            NeverKickRules = Config.Bind(AdvancedSection, "NeverKickRules", "",
                "Comma separated rule names (see LethalGuardPlus.log) that are never kicked, whatever KickLevel is. Do not change unless you know what it does.");
            AlwaysKickRules = Config.Bind(AdvancedSection, "AlwaysKickRules", "",
                "Comma separated rule names (see LethalGuardPlus.log) that are always kicked, whatever KickLevel is. Do not change unless you know what it does.");
            // Defaults to 200. It is listed under Advanced in the session header only when changed
            // from the default.
            MaxVoicePacketsPerSecond = Config.Bind(AdvancedSection, "MaxVoicePacketsPerSecond", 200,
                "Host: max voice packets per second from one player, averaged over 5 seconds (normal talking is ~50). Do not change unless you know what it does.");
            // Defaults to 150.
            MaxVoiceFramesPerSecond = Config.Bind(AdvancedSection, "MaxVoiceFramesPerSecond", 150,
                "Client: max voice frames per second from one player, averaged over 5 seconds (normal talking is ~50). Do not change unless you know what it does.");
            // Defaults to 500.
            MaxNetMessagesPerSecond = Config.Bind(AdvancedSection, "MaxNetMessagesPerSecond", 500,
                "Host: max network messages per second from one player (all kinds, voice included), averaged over 5 seconds. Do not change unless you know what it does.");
            // Defaults to 5.
            MaxChatMessagesPer5Seconds = Config.Bind(AdvancedSection, "MaxChatMessagesPer5Seconds", 5,
                "Host: max chat messages from one player in 5 seconds. Do not change unless you know what it does.");
            // Defaults to false.
            LogSamples = Config.Bind(AdvancedSection, "LogSamples", false,
                "true: also write measurement lines (*-SAMPLE) to LethalGuardPlus.log. Do not change unless you know what it does.");
        }

        // BepInEx keeps entries it did not bind in an orphan list and rewrites
        // them on the next save, so settings of an older release would linger
        // in the cfg. The old HideModdedTag=false is carried over first.
        void MigrateOldConfig()
        {
            try
            {
                // Found by reflection. If the property is missing, prop is null, the pattern test
                // fails and the method returns without saving.
                var prop = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                // With nothing orphaned, the method returns early and the config file is not saved
                // again.
                if (!(prop?.GetValue(Config) is IDictionary orphans) || orphans.Count == 0) return;
                var entries = new List<(string section, string key, string value)>();
                foreach (DictionaryEntry de in orphans)
                    if (de.Key is ConfigDefinition d) entries.Add((d.Section, d.Key, de.Value as string));
                if (ConfigMigration.LegacyHideModdedTagOff(entries))
                {
                    HideModdedTag.Value = false;
                    Log.LogInfo("Config: kept HideModdedTag=false from the old config.");
                }
                // Clears the ConfigFile's own dictionary through the reference, so the Save that
                // follows writes the file without the old keys.
                orphans.Clear();
                Config.Save();
            }
            catch (Exception e) { Log.LogWarning("Config: old settings could not be migrated. " + e.Message); }
        }
    }
}
