/*
 * Plugin entry point: Awake binds every config entry, prepares the offender log, then installs the
 * Harmony patches. The order matters because the patches and Offenders read the static Log and
 * config entries as soon as packets arrive, so both are assigned before any patching.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LethalGuardPlus
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lethalguardplus";
        public const string Name = "LethalGuard+";
        public const string Version = "1.0.2";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> KickOffender;
        internal static ConfigEntry<bool> HideModdedTag;
        internal static ConfigEntry<bool> BlockPackets;
        internal static ConfigEntry<int> MaxNameLength;
        internal static ConfigEntry<int> MaxRoomNameLength;
        internal static ConfigEntry<int> MaxRooms;
        internal static ConfigEntry<int> MaxRelayDestinations;
        internal static ConfigEntry<int> MaxPacketsPerSecond;
        internal static ConfigEntry<int> MaxVoiceFramesPerSecond;
        internal static ConfigEntry<int> MaxFrameSize;

        private void Awake()
        {
            // Stored statically so non-plugin classes such as Offenders and LobbyTag can log.
            Log = Logger;

            KickOffender = Config.Bind("General", "KickOffender", false,
                "Host only. true: a player who sends an attack packet is kicked (rate limit violations only drop packets). false: the player stays, their packets are dropped.");
            HideModdedTag = Config.Bind("General", "HideModdedTag", true,
                "Host only. true: your lobby is listed as a normal (vanilla) lobby, so players see it without ticking the modded filter. Set false if you also run mods that change gameplay and every player must have them.");
            // Read as BlockPackets.Value on every check, and the value decides both the server
            // prefix and the client prefixes.
            BlockPackets = Config.Bind("Voice", "BlockPackets", true,
                "true: Dissonance packets that break the rules are dropped and logged. false: ONLY logged, packets reach the game (the attack really works and the game can crash).");
            MaxNameLength = Config.Bind("Voice", "MaxNameLength", 64,
                "Max characters for a Dissonance player name (a normal name is a 36 character GUID).");
            MaxRoomNameLength = Config.Bind("Voice", "MaxRoomNameLength", 128,
                "Max characters for a room name.");
            MaxRooms = Config.Bind("Voice", "MaxRooms", 32,
                "Max rooms in one ClientState packet.");
            MaxRelayDestinations = Config.Bind("Voice", "MaxRelayDestinations", 64,
                "Max destinations in one relay packet.");
            MaxPacketsPerSecond = Config.Bind("Voice", "MaxPacketsPerSecond", 200,
                "Host: max Dissonance packets accepted per second from one connection (normal talking is ~50).");
            MaxVoiceFramesPerSecond = Config.Bind("Voice", "MaxVoiceFramesPerSecond", 150,
                "Client: max voice frames played per second from one player.");
            // 5760 is 120 ms of samples at 48 kHz: 0.120 × 48000 = 5760.
            MaxFrameSize = Config.Bind("Voice", "MaxFrameSize", 5760,
                "Codec FrameSize upper limit (Opus max is 120ms@48kHz = 5760).");

            // Runs before patching so the first report already has a file path to append to.
            Offenders.Init(Paths.BepInExRootPath);

            var harmony = new Harmony(Guid);
            // Applies every [HarmonyPatch] class in this assembly, including the nested client
            // patches and ServerGuard.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Patched separately because its target is looked up by name inside its own try, so a
            // missing method only logs a warning.
            LobbyTag.Apply(harmony);

            Log.LogInfo($"{Name} {Version} loaded. BlockPackets={BlockPackets.Value} KickOffender={KickOffender.Value}");
        }
    }
}
