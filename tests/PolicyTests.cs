/*
 * Checks who the plugin kicks, bans, refuses or notifies, and the host's chat commands for doing
 * so by hand. PolicyTest gives each test a fresh plugin and lobby plus helpers: Offend sends a
 * client-side game start, FloodChat sends one message more than the chat limit, and Notices picks
 * the plugin's own lines out of the host's chat. Tests change settings inside Setting.Of blocks
 * and then check connection state, log lines, chat notices and the ban and strikes files in the
 * config folder. BanListTests instead starts the plugin with a prepared ban file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LethalGuardPlus.AntiGrief;
using LethalGuardPlus.Rules;
using StandIn;
using Xunit;

namespace LethalGuardPlus.Tests
{
    public abstract class PolicyTest : LobbyTest
    {
        /// <summary>
        /// A fixed Steam id that the tests expect to be refused on join, unless the ban file holds
        /// it with a leading !.
        /// </summary>
        protected const ulong KnownAttacker = 76561199295933088;

        // Each with a fresh start of the plugin: an empty ban list and offence record.
        protected PolicyTest(int slots = 6) : base(slots, fresh: true) { }

        /// <summary>
        /// Both files sit in the config folder under TestHost.Root, next to the plugin's config
        /// file.
        /// </summary>
        protected static string BansFile => Path.Combine(TestHost.Root, "config", "LethalGuardPlus.bans.txt");
        protected static string StrikesFile => Path.Combine(TestHost.Root, "config", "LethalGuardPlus.strikes.txt");

        // The plugin's own lines in the host's chat.
        protected List<string> Notices => Host.Chat.Where(l => l.Contains("[LG+]")).ToList();

        protected bool Noticed(string text) => Notices.Any(l => l.Contains(text));

        /// <summary>
        /// A StartGameServerRpc sent by a client. The tests expect it to be reported as
        /// LEVER-START-EARLY and kicked at the default level.
        /// </summary>
        protected static void Offend(RemoteClient client, Host host) => client.Send(host.Round, "StartGameServerRpc");

        /// <summary>
        /// The loop runs from 0 up to the limit inclusive, so it sends one message past the limit.
        /// For example, a limit of 9 sends 10 messages.
        /// </summary>
        protected void FloodChat(RemoteClient client)
        {
            for (int i = 0; i <= Plugin.MaxChatMessagesPer5Seconds.Value; i++)
                client.Send(Host.Hud, "AddPlayerChatMessageServerRpc", "spam", (int)client.Player.playerClientId);
        }
    }

    public class KickPolicyTests : PolicyTest
    {
        [Fact]
        public void KickLevelTrustAndTheRuleListsDecideWhoIsKicked()
        {
            // At the default kick level a chat flood is only reported. Under Risky the same flood
            // is expected to kick.
            var chatty = Join();
            FloodChat(chatty);
            Assert.True(chatty.Connected);
            using (Setting.Of(Plugin.KickLevel, KickLevel.Risky))
            {
                var flooder = Join();
                FloodChat(flooder);
                Assert.False(flooder.Connected);
            }

            var trusted = Join("Trusted");
            // A Steam id listed as trusted spares the sender, and the notice is tagged
            // "(trusted)".
            using (Setting.Of(Plugin.TrustedPlayers, trusted.SteamId.ToString()))
                Offend(trusted, Host);
            Assert.True(trusted.Connected);
            Assert.True(Noticed("Trusted — forced game start blocked (trusted)"));

            var spared = Join();
            // The lower-case rule name still matches in NeverKickRules and spares a forced start.
            using (Setting.Of(Plugin.NeverKickRules, "lever-start-early"))
                Offend(spared, Host);
            Assert.True(spared.Connected);

            var voter = Join();
            // Listing VOTE-ALIVE in AlwaysKickRules is expected to make a vote while alive kick
            // the sender.
            using (Setting.Of(Plugin.AlwaysKickRules, "VOTE-ALIVE"))
                voter.Send(Host.TimeOfDay, "SetShipLeaveEarlyServerRpc");
            Assert.False(voter.Connected);

            // A report against client id 0, the host, is expected to be logged with kicked=no. The
            // trailing space in "clientId=0 " keeps the match from hitting a longer id that begins
            // with 0.
            Offenders.Report(0, "DEBUG-RPC", "the host itself");
            Assert.Contains(Log, l => l.Contains("[HOST] DEBUG-RPC") && l.Contains("clientId=0 ") && l.Contains("kicked=no"));
        }

        [Fact]
        public void VoiceRulesAreKickedOnlyWhenListedExceptTheCrashPacket()
        {
            // A uint of 100 followed by only ten bytes. Sent as a named DissonanceToServer
            // message, it is expected to kick even though voice rules otherwise don't.
            var fake = ClientWire.Concat(ClientWire.Values(100u), new byte[10]);
            var spoof = Voice.Relay(Voice.VoiceData(7)).Bytes;
            // Joins and sends a voice handshake under its own name before the test's packet.
            RemoteClient Speaker(string name)
            {
                var client = Join(name);
                client.SendVoice(Voice.Handshake(name).Bytes);
                return client;
            }
            // Even at KickLevel Unsafe a spoofed voice packet keeps its sender connected, while
            // the crash packet removes its sender.
            using (Setting.Of(Plugin.KickLevel, KickLevel.Unsafe))
            {
                var spoofer = Speaker("Spoofer");
                spoofer.SendVoice(spoof);
                Assert.True(spoofer.Connected);
                var crasher = Speaker("Crasher");
                crasher.SendBatch(ClientWire.Batch((ClientWire.Named, ClientWire.NamedBody("DissonanceToServer", fake))));
                Assert.False(crasher.Connected);
            }
            // Listing SPOOFED-VOICE in AlwaysKickRules makes the same spoofed packet kick.
            using (Setting.Of(Plugin.AlwaysKickRules, "SPOOFED-VOICE"))
            {
                var listed = Speaker("Listed");
                listed.SendVoice(spoof);
                Assert.False(listed.Connected);
            }
        }

        [Fact]
        public void AKickedPlayerStaysOutOfTheLobbyAndARepeatOffenceInAnotherIsBanned()
        {
            ulong id = NewSteamId();
            Offend(Host.Join(id, "Repeat"), Host);
            // A kicked id can't rejoin the same lobby: Join returns null.
            Assert.Null(Host.Join(id, "Repeat"));
            Assert.Contains(Log, l => l.Contains("[HOST] LEVER-START-EARLY") && l.Contains($"steamId={id} name=\"Repeat\"")
                && l.Contains("kicked=yes"));
            Assert.True(Noticed("<color=#ff4a4a><b>[LG+]</b></color> <color=#f2f2f2>Repeat removed — forced game start"));
            // The strike is kept in the strikes file as a line beginning with the id, a space and
            // the rule.
            Assert.Contains(File.ReadAllLines(StrikesFile), l => l.StartsWith(id + " ") && l.Contains("rule=LEVER-START-EARLY"));

            // A second offence in a new lobby with OneWeek set becomes a ban. Its expiry falls
            // between 6.9 and 7 days from now, and the notice marks it as the 2nd offence.
            using (Setting.Of(Plugin.AutoBanDuration, AutoBanDuration.OneWeek))
            {
                GameNetworkManager.Instance.Disconnect();
                var second = Host.StartLobby();
                Offend(second.Join(id, "Repeat"), second);
                var line = File.ReadAllLines(BansFile).Single(l => l.StartsWith(id + " "));
                Assert.True(BanRules.TryParseLine(line, out var ban));
                Assert.InRange(ban.UntilUtc.Value, DateTime.UtcNow.AddDays(6.9), DateTime.UtcNow.AddDays(7));
                Assert.Contains(second.Chat, l => l.Contains("Repeat banned 1 week — forced game start (2nd)"));

                GameNetworkManager.Instance.Disconnect();
                var third = Host.StartLobby();
                var refused = third.Join(id, "Repeat");
                Assert.False(refused.Connected);
                // In a third lobby the id is refused at join, with the ban given as the disconnect
                // reason.
                Assert.Equal("You are banned from this lobby (LethalGuard+).", third.Network.DisconnectReasons[refused.ClientId]);
            }
        }
    }

    public class JoinCheckTests : PolicyTest
    {
        [Fact]
        public void BannedAndKnownAttackerSteamIdsAreRefusedAtEachStep()
        {
            // The fixed id is refused both as a joining client and when added to the menu's player
            // list.
            Assert.Null(Host.Join(KnownAttacker, "o"));
            Host.Menu.AddUserToPlayerList(KnownAttacker, "o", 1);
            Assert.DoesNotContain(Host.Menu.playerList, p => p.SteamId == KnownAttacker);

            ulong banned = NewSteamId();
            // /ban takes a Steam id, then an optional reason after |.
            Host.TypeChat("/ban " + banned + " | cheater");
            var refused = Host.Join(banned, "Banned");
            Assert.False(refused.Connected);
            // The claimer connects with a fresh id but names the banned id in its connection data.
            // It is refused anyway, and the log marks the match as "(reported)".
            var claimer = Host.Join(NewSteamId(), "Claimer", "73," + banned);
            Assert.False(claimer.Connected);
            Assert.Contains(Log, l => l.Contains("[BAN] rejected join steamId=" + banned + " (reported)"));

            var honest = Join("Honest");
            var impostor = Join("Impostor");
            // Sending player values on another player's object is reported as JOIN-IDENTITY.
            // Claiming another player's id on your own object leaves that player's id unchanged,
            // and the log shows the claimed id next to the real one.
            impostor.Send(honest.Player, "SendNewPlayerValuesServerRpc", impostor.SteamId);
            Assert.True(Reported(impostor, "JOIN-IDENTITY"));
            var liar = Join("Liar");
            liar.Send(liar.Player, "SendNewPlayerValuesServerRpc", honest.SteamId);
            Assert.Equal(honest.SteamId, honest.Player.playerSteamId);
            Assert.Contains(Log, l => l.Contains("claimed steamId=" + honest.SteamId + ", real steamId=" + liar.SteamId));
        }

        [Fact]
        public void TheRealSteamIdComesFromTheSocketWhenTheTransportHasNone()
        {
            var pending = Host.Connect(NewSteamId(), "Quiet");
            // Clears the steamId of every connection in the transport's private connectedClients
            // map. The log is still expected to name the pending client's real id, and to show the
            // reported id 1 as none.
            var clients = (System.Collections.IDictionary)Host.Network.NetworkConfig.NetworkTransport.GetType()
                .GetField("connectedClients", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Host.Network.NetworkConfig.NetworkTransport);
            foreach (var client in clients.Values) client.GetType().GetField("steamId").SetValue(client, (Steamworks.SteamId)0UL);
            pending.SendBatch(ClientWire.Batch((ClientWire.ConnectionRequest, ClientWire.ConnectionRequestBody("73,1"))));
            Assert.Contains(Log, l => l.Contains($"real={pending.SteamId} reported=none: allowed"));
        }

        [Fact]
        public void OverLanTheReportedSteamIdStandsIn()
        {
            // Over LAN, /ban by name is refused with advice to use /kick. A ban by Steam id still
            // refuses joins, and a joiner whose connection data reports a different id is still
            // removed, while the player already in the lobby stays.
            GameNetworkManager.Instance.Disconnect();
            var lan = Host.StartLobby(lan: true);
            var player = lan.Join(NewSteamId(), "Lan");
            lan.TypeChat("/ban Lan");
            Assert.Contains(lan.Chat, l => l.Contains("No Steam ID for this player (LAN?). Use /kick."));

            ulong banned = NewSteamId();
            lan.TypeChat("/ban " + banned);
            Assert.False(lan.Join(banned, "Banned").Connected);
            var sneaky = lan.Join(banned, "Sneaky", "73," + NewSteamId());
            Assert.False(sneaky.Connected);
            Assert.Contains(Log, l => l.Contains("[BAN] removing joining player steamId=" + banned + " (reported)"));
            Assert.True(player.Connected);
        }
    }

    public class BanListTests
    {
        [Fact]
        public void TheBanListIsReadAtStartAndRewrittenOnChange()
        {
            // The file mixes a header comment, a ! line for the fixed id, a line that doesn't
            // parse, an expired timed ban and a permanent ban with a name and reason.
            TestHost.Start(new Dictionary<string, string>
            {
                ["config/LethalGuardPlus.bans.txt"] = string.Join("\n",
                    "# header", "!" + KnownAttacker + " # forgiven", "not a ban line",
                    "76561198100099998 until=2020-01-01T00:00Z # long gone", "76561198100099999 # Perm | spam | 2026-01-01"),
            });
            try
            {
                var host = Host.StartLobby();
                Assert.True(host.Join(KnownAttacker, "o").Connected);
                Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("Ban list line 3 ignored"));
                Assert.False(host.Join(76561198100099999, "Perm").Connected);

                // /unban matches the name in the ban's comment. The rewritten file keeps the !
                // line and drops the bad line, the expired ban and the lifted one.
                host.TypeChat("/unban Perm");
                var file = File.ReadAllLines(Path.Combine(TestHost.Root, "config", "LethalGuardPlus.bans.txt"));
                Assert.Contains("!" + KnownAttacker + " # forgiven", file);
                Assert.DoesNotContain(file, l => l.Contains("not a ban line") || l.Contains("long gone") || l.Contains("Perm"));
            }
            finally
            {
                GameNetworkManager.Instance.Disconnect();
            }
        }

        /// <summary>
        /// Declared again here because this class doesn't derive from PolicyTest.
        /// </summary>
        const ulong KnownAttacker = 76561199295933088;
    }

    public class ChatCommandTests : PolicyTest
    {
        [Fact]
        public void TheHostKicksBansAndUnbansByNameSlotAndSteamId()
        {
            Host.TypeChat("hello");
            var bob = Join("Bob");
            // A client typing a command is expected to have it treated as ordinary chat; only the
            // host's typed commands run.
            bob.Send(Host.Hud, "AddPlayerChatMessageServerRpc", "/kick Host", (int)bob.Player.playerClientId);
            Assert.Equal(new[] { "Host: hello", "Bob: /kick Host" }, Said);

            // The name matches without regard to case. The chat field is then cleared, typing
            // ends, and the kicked player can't rejoin this lobby.
            Host.TypeChat("/kick bob");
            Assert.False(bob.Connected);
            Assert.True(Noticed("Kicked Bob"));
            Assert.Equal("", Host.Hud.chatTextField.text);
            Assert.False(GameNetworkManager.Instance.localPlayerController.isTypingChat);
            Assert.Null(Host.Join(bob.SteamId, "Bob"));

            var carol = Join("Carol");
            // #n picks the player by client id. The ban line starts with the id, then a comment
            // holding the name and the reason after |.
            Host.TypeChat("/ban #" + carol.Player.playerClientId + " | griefing");
            Assert.False(carol.Connected);
            Assert.Contains(File.ReadAllLines(BansFile), l => l.StartsWith(carol.SteamId + " # Carol | griefing | "));

            var dave = Join("Dave");
            dave.Leave();
            // A player who has already left can still be banned by name, and /unban last is
            // expected to lift that ban.
            Host.TypeChat("/ban dave");
            Assert.True(Noticed($"Banned Dave ({dave.SteamId})"));
            Host.TypeChat("/unban last");
            Assert.True(Noticed($"Unbanned Dave ({dave.SteamId})"));
            Host.TypeChat("/unban carol");
            Assert.True(Noticed($"Unbanned Carol ({carol.SteamId})"));
            Assert.True(Host.Join(carol.SteamId, "Carol").Connected);

            // Unbanning the fixed id writes a ! line carrying the current UTC day as yyyy-MM-dd.
            Host.TypeChat("/unban " + KnownAttacker);
            Assert.Contains("!" + KnownAttacker + " # unbanned " + DateTime.UtcNow.ToString("yyyy-MM-dd"), File.ReadAllLines(BansFile));
        }

        [Fact]
        public void UnbanningLastClearsTheOffenceRecord()
        {
            var offender = Join("Offender");
            // The offence kicks without a ban. /unban last is still expected to clear the strike
            // line, so the player can rejoin.
            Offend(offender, Host);
            Host.TypeChat("/unban last");
            Assert.True(Noticed($"Unbanned Offender ({offender.SteamId}), offence record cleared"));
            Assert.DoesNotContain(File.ReadAllLines(StrikesFile), l => l.StartsWith(offender.SteamId + " "));
            Assert.True(Host.Join(offender.SteamId, "Offender").Connected);
        }

        [Fact]
        public void BansAndRecentListTheNewestFirst()
        {
            Host.TypeChat("/recent");
            Assert.True(Noticed("No one has left this lobby"));
            // Seven bans, then six players join and leave, with short sleeps so their leave times
            // differ. /bans shows five bans and points to the file for the other two. /recent also
            // shows five, newest first, so the first player to leave is left out.
            for (int i = 0; i < 7; i++) Host.TypeChat("/ban " + NewSteamId() + " | r" + i);
            var names = new[] { "Ann", "Ben", "Cid", "Dot", "Eve", "Fay" };
            foreach (var name in names)
            {
                Join(name).Leave();
                System.Threading.Thread.Sleep(2);
            }

            Host.TypeChat("/bans");
            Host.TypeChat("/recent");
            Assert.True(Noticed("7 permanent, 0 timed, 0 this lobby. File: BepInEx/config/LethalGuardPlus.bans.txt"));
            Assert.Equal(5, Notices.Count(l => l.Contains("| r")));
            Assert.True(Noticed("+2 more in the file"));
            var recent = Notices.Where(l => l.Contains(" ago")).ToList();
            Assert.Equal(5, recent.Count);
            Assert.Contains("Fay ", recent[0]);
            Assert.DoesNotContain(recent, l => l.Contains("Ann "));
        }

        [Fact]
        public void BadTargetsGetHelpAndTheHostCannotTargetItself()
        {
            Join("Sam");
            Join("Sandy");
            Host.TypeChat("/kick");
            Host.TypeChat("/unban");
            Host.TypeChat("/kick Zed");
            Host.TypeChat("/kick Sa");
            Host.TypeChat("/kick Host");
            // The two commands with no target each get the usage text. An unknown name, a prefix
            // matching two players and the host's own name each get their own notice. No one is
            // removed: three connected clients remain, the host and the two players.
            Assert.Equal(2, Notices.Count(l => l.Contains(BanRules.Usage)));
            Assert.True(Noticed("No player matches \"Zed\""));
            Assert.True(Noticed("More than one player matches \"Sa\""));
            Assert.True(Noticed("No player matches \"Host\""));
            Assert.Equal(3, Host.Network.ConnectedClients.Count);
        }
    }

    public class NoticeTests : PolicyTest
    {
        public NoticeTests() : base(slots: 10) { }

        /// <summary>
        /// Index 9 is expected to be reported as an invalid item slot.
        /// </summary>
        void BadSlot(RemoteClient client) => client.Send(client.Player, "DestroyItemInSlotServerRpc", 9);

        [Fact]
        public void NoticesAreGroupedCappedAndFilteredByLevel()
        {
            // Seven players trip the same rule, the first one three times, and then frames pass
            // before the notices are read. The asserts expect the first player's repeats grouped
            // into one line marked 2×, one notice counted as hidden past the cap, and the alive
            // vote shown only under NoticeLevel All.
            var first = Join("First");
            BadSlot(first);
            BadSlot(first);
            BadSlot(first);
            for (int i = 0; i < 6; i++) BadSlot(Join("P" + i));
            Join("Alive").Send(Host.TimeOfDay, "SetShipLeaveEarlyServerRpc");
            Engine.Frames(6, 1f);

            Assert.Equal(6, Notices.Count(l => l.Contains("invalid item slot blocked</color>")));
            Assert.True(Noticed("First — invalid item slot blocked (2×)"));
            Assert.True(Noticed("1 more notices hidden"));
            Assert.False(Noticed("vote while alive"));
            using (Setting.Of(Plugin.NoticeLevel, NoticeLevel.All))
            {
                Join("Voter").Send(Host.TimeOfDay, "SetShipLeaveEarlyServerRpc");
                Assert.True(Noticed("Voter — vote while alive blocked"));
            }
        }

        [Fact]
        public void TheProtectionLineShowsOnceThreeSecondsIntoTheFirstLobby()
        {
            // As on a new launch of the game: nothing shown yet.
            var notice = typeof(HostNotice).GetField("Protected", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            notice.GetType().GetField("_shown", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(notice, false);
            notice.GetType().GetField("_firstSeen", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(notice, -1f);

            // With NoticeLevel Off nothing appears, even after five seconds and a report.
            using (Setting.Of(Plugin.NoticeLevel, NoticeLevel.Off))
            {
                Engine.Frames(5, 1f);
                BadSlot(Join());
                Assert.Empty(Notices);
            }
            // The line is expected after five further seconds of frames, but not after three.
            Engine.Frames(3, 1f);
            Assert.Empty(Notices);
            Engine.Frames(2, 1f);
            Assert.Equal(new[] { "You're protected by LethalGuard+ Beta 0.1.4. Only you can see this." },
                Notices.Select(l => l.Substring(l.IndexOf("You")).Replace("</color>", "")));
            // A new lobby in the same run doesn't show the line again.
            GameNetworkManager.Instance.Disconnect();
            var next = Host.StartLobby();
            Engine.Frames(5, 1f);
            Assert.DoesNotContain(next.Chat, l => l.Contains("You're protected"));
        }
    }

    public class LeaveTests : PolicyTest
    {
        [Fact]
        public void TheHostLeavingStartsAFreshLobby()
        {
            var kicked = Join("Kicked");
            Offend(kicked, Host);
            var joiner = Join("Joiner");
            joiner.Send(Host.Hud, "AddTextMessageServerRpc", "Joiner joined the ship.");
            joiner.Leave();

            // After the host leaves and opens a new lobby, the earlier kick no longer keeps that
            // player out, a returning player's join line shows in chat, and /recent is empty
            // again.
            GameNetworkManager.Instance.Disconnect();
            var next = Host.StartLobby();
            Assert.True(next.Join(kicked.SteamId, "Kicked").Connected);
            var back = next.Join(joiner.SteamId, "Joiner");
            back.Send(next.Hud, "AddTextMessageServerRpc", "Joiner joined the ship.");
            next.TypeChat("/recent");
            Assert.Contains("Joiner joined the ship.", next.Chat);
            Assert.Contains(next.Chat, l => l.Contains("No one has left this lobby"));
        }
    }
}
