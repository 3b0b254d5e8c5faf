/*
 * Checks how the plugin starts up and looks after itself. It covers the example program's console
 * output, how the config file is written and how an older one is migrated, and live edits to the
 * player and rule lists. It also covers yielding to, or taking over from, another release under
 * the same plugin id, the session log header and trimming, throttled report lines, the lobby's
 * modded tag and the version message sent to joining clients. Most tests call TestHost.Start,
 * sometimes with files to place under TestHost.Root first, and then read back the config file, the
 * shared log lines or the host's chat. Tests that open a lobby disconnect in a finally block, so a
 * failed assert never leaves a lobby open for the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalGuardPlus.Rules;
using StandIn;
using Steamworks;
using Xunit;

namespace LethalGuardPlus.Tests
{
    // A main release of the plugin installed beside this one, which blocks the terminal.
    [BepInPlugin("lethalguardplus", "LethalGuard+", "1.0.5")]
    public class OlderMainRelease : BaseUnityPlugin
    {
        /// <summary>
        /// Adds a Harmony prefix that returns false on the terminal's in-use server RPC, so the
        /// original method is skipped. The takeover test expects this patch to be gone and the
        /// terminal to be usable again.
        /// </summary>
        void Awake() => new Harmony("lethalguardplus").Patch(AccessTools.Method(typeof(Terminal), "SetTerminalInUseServerRpc"),
            prefix: new HarmonyMethod(typeof(OlderMainRelease), nameof(Block)));

        static bool Block() => false;
    }

    /// <summary>
    /// Has the same plugin id as OlderMainRelease but a higher version, so loading it beside the
    /// plugin is expected to switch the plugin off.
    /// </summary>
    [BepInPlugin("lethalguardplus", "LethalGuard+", "1.1.0")]
    public class NewerMainRelease : BaseUnityPlugin { }

    public class HousekeepingTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this count of shared log lines marks where
        /// the current test began, and Log sees only the lines written since then.
        /// </summary>
        readonly int _mark = ManualLogSource.Lines.Count;

        List<string> Log => ManualLogSource.Lines.Skip(_mark).ToList();

        /// <summary>
        /// Read from disk on every use, so asserts made after a restart see the file as rewritten.
        /// </summary>
        static string Cfg => File.ReadAllText(TestHost.ConfigFile);

        /// <summary>
        /// One-entry file map for TestHost.Start, keyed by a path relative to TestHost.Root, as the
        /// log and ban paths elsewhere show.
        /// </summary>
        static Dictionary<string, string> Files(string path, string text) => new Dictionary<string, string> { [path] = text };

        [Fact]
        public void TheExampleStartsThePluginAndItRefusesTheClient()
        {
            // Runs the built example as its own dotnet process. Output redirection needs
            // UseShellExecute set to false.
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using var example = Process.Start(start);
            // Output is read to the end before waiting, because waiting first can block once the
            // output pipe fills.
            var output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            Assert.Contains("LethalGuard+ Beta 0.1.4 loaded.", output);
            Assert.Contains("[HOST] LEVER-START-EARLY (certain) | clientId=1", output);
            Assert.Contains("You're protected by LethalGuard+ Beta 0.1.4. Only you can see this.", output);
            // Carriage returns are removed, so the multi-line expectation matches whatever line
            // endings the platform writes.
            Assert.Contains("Game version: 73\nPlugins (1):\n  lethalguardplus.beta 0.1.4", output.Replace("\r", ""));
        }

        [Fact]
        public void EverySettingIsWrittenAndTheFileWinsOnTheNextStart()
        {
            TestHost.Start();
            foreach (var section in new[] { "[1. General]", "[2. Modules]", "[3. Advanced]" }) Assert.Contains(section, Cfg);
            Assert.Contains("## Host only. Every level blocks the same cheats", Cfg);
            Assert.Contains("# Default value: Recommended\nKickLevel = Recommended", Cfg);
            // Counts setting lines, meaning lines that don't start with # and contain " = ". All
            // sections together are expected to hold 24 settings.
            Assert.Equal(24, Cfg.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));

            // Restarts with the file just written, changing only KickLevel. The value from the
            // file is expected to replace the default and to appear in the load line.
            TestHost.Start(Files("config/lethalguardplus.beta.cfg", Cfg.Replace("KickLevel = Recommended", "KickLevel = Risky")));
            Assert.Equal(KickLevel.Risky, Plugin.KickLevel.Value);
            Assert.Contains(Log, l => l.Contains("loaded. KickLevel=Risky"));
        }

        [Fact]
        public void AnOlderConfigKeepsItsHiddenTagChoiceAndLosesItsOldEntries()
        {
            // Older layout: an unnumbered [General] section holding HideModdedTag and an entry
            // that is no longer read.
            TestHost.Start(Files("config/lethalguardplus.beta.cfg", "[General]\nHideModdedTag = false\nBlockPackets = true\n"));
            Assert.False(Plugin.HideModdedTag.Value);
            Assert.Contains(Log, l => l.Contains("Config: kept HideModdedTag=false from the old config."));
            // After migration the old section and the dropped entry are gone, and the kept value
            // is written back in the new layout with the bool capitalised.
            Assert.DoesNotContain("[General]", Cfg);
            Assert.DoesNotContain("BlockPackets", Cfg);
            Assert.Contains("HideModdedTag = False", Cfg);
        }

        [Fact]
        public void ListsEditedWhileRunningApplyAtOnceAndEachBadEntryIsWarnedOnce()
        {
            TestHost.Start();
            // The invalid id appears twice. Single on the warning shows that a repeated bad entry
            // is warned only once, while the valid id is still taken.
            Plugin.TrustedPlayers.Value = "123, 76561198000000001, 123";
            Assert.Contains(76561198000000001UL, Settings.Trusted);
            Assert.Single(Log, l => l.Contains("Config: invalid SteamID ignored: 123"));
            // The unknown name is dropped and the lower-case name is expected in Settings.Never as
            // CHAT-RATE.
            Plugin.NeverKickRules.Value = "nope, chat-rate";
            Assert.Contains("CHAT-RATE", Settings.Never);

            // Takes a fresh mark so only warnings from this edit are counted. The two names differ
            // only in case and each is expected to warn once, so the warn-once check compares
            // names exactly.
            int mark = ManualLogSource.Lines.Count;
            Plugin.AlwaysKickRules.Value = "nope, Nope";
            var warned = ManualLogSource.Lines.Skip(mark).ToList();
            Assert.Single(warned, l => l.Contains("Config: unknown rule name ignored: nope"));
            Assert.Single(warned, l => l.Contains("Config: unknown rule name ignored: Nope"));
        }

        [Fact]
        public void AnOlderMainReleaseIsTakenOverAndANewerOneTakesOver()
        {
            // With the older release loaded beside it, the plugin is expected to remove that
            // release's terminal patch, so its id no longer appears among the method's patch
            // owners.
            TestHost.Start(null, typeof(OlderMainRelease));
            var inUse = AccessTools.Method(typeof(Terminal), "SetTerminalInUseServerRpc");
            Assert.DoesNotContain("lethalguardplus", Harmony.GetPatchInfo(inUse).Owners);
            try
            {
                var host = Host.StartLobby();
                // The blocking prefix is gone, so the RPC now runs and sets the flag.
                host.Terminal.SetTerminalInUseServerRpc(true);
                Assert.True(host.Terminal.terminalInUse);
                // The takeover notice is expected only after the second Engine.Frames(2, 1f) call,
                // not after the first.
                Engine.Frames(2, 1f);
                Assert.DoesNotContain(host.Chat, l => l.Contains("running in place of"));
                Engine.Frames(2, 1f);
                Assert.Contains(host.Chat, l => l.Contains("LethalGuard+ Beta is running in place of LethalGuard+ 1.0.5."));
            }
            finally
            {
                GameNetworkManager.Instance.Disconnect();
            }

            // With a newer release present, the plugin is expected to log that it is off, leave no
            // Harmony patches under its Guid and write no settings.
            TestHost.Start(null, typeof(NewerMainRelease));
            Assert.Contains(Log, l => l.Contains("LethalGuard+ 1.1.0 is installed, so the Beta is turned off."));
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
            Assert.DoesNotContain("KickLevel", Cfg);
        }

        [Fact]
        public void TheSessionHeaderListsWhatDiffersAndOldSessionsAreTrimmed()
        {
            // Twelve old sessions of two lines each. The first line kept is expected to be session
            // 4's marker, so sessions 1–3 are dropped and 9 old sessions remain beside the new
            // one.
            var old = Enumerable.Range(1, 12).SelectMany(i => new[] { LogRotation.SessionMarker + " old " + i + " =====", "line " + i });
            // The sections appear out of order and only some values are set. The expected header
            // still shows NoticeLevel and AutoBanDuration, which this file never sets, and it
            // lists ItemTeleportGuard as disabled even though the file doesn't mention it. It
            // shows TrustedPlayers as a count of ids.
            var cfg = "[2. Modules]\nVoiceGuard = false\n[3. Advanced]\nMaxChatMessagesPer5Seconds = 9\n"
                + "TrustedPlayers = 76561198000000001,76561198000000002\n[1. General]\nKickLevel = Risky\n";
            TestHost.Start(new Dictionary<string, string>
            {
                ["LethalGuardPlus.log"] = string.Join("\n", old),
                ["config/lethalguardplus.beta.cfg"] = cfg,
            });
            var log = File.ReadAllLines(Path.Combine(TestHost.Root, "LethalGuardPlus.log"));
            Assert.Equal(LogRotation.SessionMarker + " old 4 =====", log[0]);
            // The new session's header is the last marker line, and every line after it is
            // compared exactly.
            int header = Array.FindLastIndex(log, l => l.StartsWith(LogRotation.SessionMarker));
            Assert.Equal(new[]
            {
                "LethalGuard+ Beta 0.1.4",
                "KickLevel=Risky NoticeLevel=Likely AutoBanDuration=Session",
                "Disabled modules: ItemTeleportGuard, VoiceGuard",
                "Advanced: MaxChatMessagesPer5Seconds=9 TrustedPlayers=2 ids",
            }, log.Skip(header + 1));
        }

        [Fact]
        public void ReportLinesAreThrottledCleanedAndSamplesWaitForTheirSetting()
        {
            TestHost.Start();
            var host = Host.StartLobby();
            try
            {
                // The newline in the name is expected to appear as ? in the report, which keeps
                // each report on one line.
                var client = host.Join(76561198100500001, "Bad\nName");
                // Three identical reports in quick succession: only the first is written at once,
                // and the other two are folded into a repeat count.
                for (int i = 0; i < 3; i++) client.Send(client.Player, "DestroyItemInSlotServerRpc", 9);
                // A terminal use from the client. The asserts expect no TERMINAL-USE-SAMPLE line
                // with the settings at their defaults.
                client.Send(host.Terminal, "SetTerminalInUseServerRpc", true);
                // Sleeping past five seconds lets the next identical report be written, carrying
                // "+2 repeats" for the two that were held back.
                Thread.Sleep(5100);
                client.Send(client.Player, "DestroyItemInSlotServerRpc", 9);

                var lines = File.ReadAllLines(Path.Combine(TestHost.Root, "LethalGuardPlus.log"))
                    .Where(l => l.Contains("ITEM-SLOT-INDEX")).ToList();
                Assert.Equal(2, lines.Count);
                Assert.Contains("name=\"Bad?Name\"", lines[0]);
                Assert.EndsWith("kicked=no (+2 repeats in last 5s)", lines[1]);
                Assert.DoesNotContain("TERMINAL-USE-SAMPLE", File.ReadAllText(Path.Combine(TestHost.Root, "LethalGuardPlus.log")));
            }
            finally
            {
                GameNetworkManager.Instance.Disconnect();
            }
        }

        [Fact]
        public void TheLobbyIsListedAsVanillaOnlyWhenCreatedAndAsked()
        {
            TestHost.Start();
            try
            {
                var host = Host.StartLobby();
                // After a successful lobby creation, the dmods lobby data is expected to read "f".
                Assert.Equal("f", GameNetworkManager.Instance.currentLobby.Value.GetData("dmods"));
                var failed = new Steamworks.Data.Lobby(76561190000009999);
                // A creation result of Fail leaves the lobby's data unset.
                GameNetworkManager.Instance.SteamMatchmaking_OnLobbyCreated(Result.Fail, failed);
                Assert.Equal("", failed.GetData("dmods"));
                GameNetworkManager.Instance.Disconnect();
                // Inside this block HideModdedTag is false, and a successful creation is expected
                // to leave dmods unset as well.
                using (Setting.Of(Plugin.HideModdedTag, false))
                {
                    var listed = new Steamworks.Data.Lobby(76561190000009998);
                    GameNetworkManager.Instance.SteamMatchmaking_OnLobbyCreated(Result.OK, listed);
                    Assert.Equal("", listed.GetData("dmods"));
                }
            }
            finally
            {
                GameNetworkManager.Instance.Disconnect();
            }
        }
    }

    public class VersionMessageTests : LobbyTest
    {
        /// <summary>
        /// Uses two slots, so the test joins exactly two clients.
        /// </summary>
        public VersionMessageTests() : base(slots: 2) { }

        [Fact]
        public void TheVersionGoesToEachJoiningClientOnly()
        {
            var client = Join();
            var late = Join("Late");
            var sent = Host.Network.CustomMessagingManager.Sent;
            // Two clients join, yet exactly one custom message is expected, addressed to the first
            // client, while the second still ends up connected.
            var (name, to, bytes) = Assert.Single(sent);
            Assert.Equal(("LethalGuardPlus.Version", client.ClientId), (name, to));
            // Message body: a 4-byte Int32, then the text as UTF-16. The 23 is the length in
            // characters of "LethalGuard+ Beta 0.1.4".
            Assert.Equal("LethalGuard+ Beta 0.1.4", Encoding.Unicode.GetString(bytes, 4, bytes.Length - 4));
            Assert.Equal(23, BitConverter.ToInt32(bytes, 0));
            Assert.True(late.Connected);
        }
    }
}
