/*
 * Unit tests that pin down the pure rule helpers behind the guards. They cover kick and notice
 * grading, auto-ban escalation, the ban and strike line formats, command and target lookup,
 * recent-player memory, the undo stack, notice batching, gameplay checks, counters, and log
 * trimming and budgeting. Each test builds inputs by hand and asserts exact outputs, so no game
 * runtime is needed. The stateful objects are driven through a sequence of calls, and each
 * assertion depends on the calls made before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LethalGuardPlus.Rules;
using Xunit;

namespace LethalGuardPlus.Tests
{
    // The plain rules the guards rest on.
    public class PolicyRulesTests
    {
        /// <summary>
        /// A fixed UTC instant that every expiry, window and offset below is measured from, so
        /// results never depend on the real clock.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Parses both override lists from comma text with a null bad list, so unknown names are
        /// dropped silently here, and an empty string gives an empty list.
        /// </summary>
        static bool Kick(string rule, KickLevel level, bool trusted = false, string never = "", string always = "") =>
            KickPolicy.ShouldKick(new KickInput
            {
                Rule = rule, Level = level, Trusted = trusted,
                Never = KickPolicy.ParseRules(never, null), Always = KickPolicy.ParseRules(always, null),
            });

        [Fact]
        public void KickPolicyLaddersGradesAndLetsTheListsOverride()
        {
            // Levels form a ladder: DEBUG-RPC already kicks at Recommended, CHAT-RATE only from
            // Risky, an unknown rule kicks at Unsafe, and Off stops all of them.
            Assert.True(Kick("DEBUG-RPC", KickLevel.Recommended));
            Assert.False(Kick("CHAT-RATE", KickLevel.Recommended));
            Assert.True(Kick("CHAT-RATE", KickLevel.Risky));
            Assert.True(Kick("NOT-A-RULE", KickLevel.Unsafe));
            Assert.False(Kick("DEBUG-RPC", KickLevel.Off));
            // The override order is trusted over Always, and Never over Always. SPOOFED-VOICE is
            // never kicked by level alone, yet a lowercase Always entry still forces it at Off, so
            // matching ignores case.
            Assert.False(Kick("DEBUG-RPC", KickLevel.Unsafe, trusted: true, always: "DEBUG-RPC"));
            Assert.False(Kick("DEBUG-RPC", KickLevel.Unsafe, never: "DEBUG-RPC", always: "DEBUG-RPC"));
            Assert.False(Kick("SPOOFED-VOICE", KickLevel.Unsafe));
            Assert.True(Kick("SPOOFED-VOICE", KickLevel.Off, always: "spoofed-voice"));
            Assert.True(Kick("FAKE-LENGTH", KickLevel.Risky));

            // Entries are trimmed and upper-cased and empty entries are skipped. An unknown name
            // goes into bad trimmed but with its case kept, and bad keeps growing across calls.
            var bad = new List<string>();
            Assert.Equal(new[] { "CHAT-RATE" }, KickPolicy.ParseRules(" chat-rate ,, Chat-Rat ", bad));
            Assert.Equal(new[] { "Chat-Rat" }, bad);
            // Only the full-length id survives; "123" and "x" are appended to the same bad list
            // after the earlier entry.
            Assert.Equal(new[] { 76561198000000001UL }, KickPolicy.ParseSteamIds("76561198000000001, 123, x", bad));
            Assert.Equal(new[] { "Chat-Rat", "123", "x" }, bad);
            Assert.True(KickPolicy.ShouldNotify(Grade.Likely, NoticeLevel.Likely));
            Assert.False(KickPolicy.ShouldNotify(Grade.Certain, NoticeLevel.Off));
        }

        [Fact]
        public void AutoBansEscalateOnlyOnACertainSecondOffenceInAnotherLobby()
        {
            // The prior strike was taken in lobby "a" and last renewed two days before Now. The
            // arguments are rule, a flag, the configured duration, the prior strike, the current
            // lobby and the time.
            var strike = new Strike { Id = 1, FirstUtc = Now.AddDays(-3), LastUtc = Now.AddDays(-2), Lobby = "a" };
            // With no prior strike, a first DEBUG-RPC offence records a strike but bans only for
            // the session, even though the configured duration is one day.
            var first = AutoBanPolicy.Decide("DEBUG-RPC", true, AutoBanDuration.OneDay, null, "b", Now);
            Assert.True(first.RecordStrike);
            Assert.Equal(BanLength.Session, first.Length);
            // Nothing is recorded when the flag is false or the rule is CHAT-RATE.
            Assert.False(AutoBanPolicy.Decide("DEBUG-RPC", false, AutoBanDuration.OneDay, strike, "b", Now).RecordStrike);
            Assert.False(AutoBanPolicy.Decide("CHAT-RATE", true, AutoBanDuration.OneDay, strike, "b", Now).RecordStrike);
            // A repeat in the strike's own lobby is not a second offence.
            Assert.False(AutoBanPolicy.Decide("DEBUG-RPC", true, AutoBanDuration.OneDay, strike, "a", Now).SecondOffence);
            // Now+29 is 31 days after the strike's LastUtc, past the 30-day life, so the old
            // strike no longer counts.
            Assert.False(AutoBanPolicy.Decide("DEBUG-RPC", true, AutoBanDuration.OneDay, strike, "b", Now.AddDays(29)).SecondOffence);

            // A real second offence turns OneDay into a timed ban ending exactly one day after
            // Now.
            var timed = AutoBanPolicy.Decide("DEBUG-RPC", true, AutoBanDuration.OneDay, strike, "b", Now);
            Assert.Equal((BanLength.Timed, Now.AddDays(1)), (timed.Length, timed.UntilUtc.Value));
            Assert.Equal(BanLength.Permanent, AutoBanPolicy.Decide("DEBUG-RPC", true, AutoBanDuration.Permanent, strike, "b", Now).Length);
            // With Session configured, the second offence is still flagged but the ban stays
            // session-long.
            var session = AutoBanPolicy.Decide("DEBUG-RPC", true, AutoBanDuration.Session, strike, "b", Now);
            Assert.Equal((BanLength.Session, true), (session.Length, session.SecondOffence));
        }

        [Fact]
        public void BanLinesParseFormatAndMergeWithoutShorteningABan()
        {
            // The line has leading "!", extra spaces, a zone-less until, and a note containing a
            // second "#". The note keeps everything after the first "#", and the exempt entry is
            // written back without an until field.
            Assert.True(BanRules.TryParseLine(" !76561198000000001 until=2027-01-02T03:04 # a # b ", out var exempt));
            Assert.Equal((true, "a # b"), (exempt.Exempt, exempt.Note));
            Assert.Equal("!76561198000000001 # a # b", BanRules.FormatLine(exempt));
            // A Z-suffixed until round-trips unchanged. IsActive holds before that moment and is
            // false at exactly UntilUtc, so the end is exclusive.
            Assert.True(BanRules.TryParseLine("76561198000000002 until=2027-01-02T03:04Z", out var timed));
            Assert.Equal("76561198000000002 until=2027-01-02T03:04Z", BanRules.FormatLine(timed));
            Assert.True(BanRules.IsActive(timed, Now));
            Assert.False(BanRules.IsActive(timed, timed.UntilUtc.Value));
            // Each rejected form is passed as the assertion message so a failure names it: empty,
            // comment only, short id, unknown token, unparsable until.
            foreach (var bad in new[] { "", "# note", "123 # short", "76561198000000002 forever", "76561198000000002 until=soon" })
                Assert.False(BanRules.TryParseLine(bad, out _), bad);

            // A set flag or a null incoming end gives null. Otherwise the later end wins (5 vs 3
            // keeps 5, 5 vs 7 gives 7), and a null current end takes the incoming one, so merging
            // never moves an end earlier.
            Assert.Null(BanRules.MergeUntil(Now, true, Now.AddDays(9)));
            Assert.Null(BanRules.MergeUntil(Now, false, null));
            Assert.Equal(Now.AddDays(5), BanRules.MergeUntil(Now.AddDays(5), false, Now.AddDays(3)));
            Assert.Equal(Now.AddDays(7), BanRules.MergeUntil(Now.AddDays(5), false, Now.AddDays(7)));
            Assert.Equal(Now.AddDays(7), BanRules.MergeUntil(null, false, Now.AddDays(7)));

            // The id is taken from the middle field of the comma-separated text; a bare id without
            // commas is rejected.
            Assert.True(BanRules.TryParseClaimedSteamId("73,76561198000000003,x", out var claimed));
            Assert.Equal(76561198000000003UL, claimed);
            Assert.False(BanRules.TryParseClaimedSteamId("76561198000000003", out _));
        }

        [Fact]
        public void CommandsAndTargetsResolveByIndexNameThenPrefixThenSubstring()
        {
            // Surrounding spaces, the slash and the name's case are removed. The target runs to
            // the first "|" and the reason keeps any later "|".
            var ban = BanRules.ParseCommand("  /BAN Bob Smith | spam | more ");
            Assert.Equal(("ban", "Bob Smith", "spam | more"), (ban.Name, ban.Target, ban.Reason));
            // For /recent the trailing word is not taken as a target.
            Assert.Equal("", BanRules.ParseCommand("/recent now").Target);
            // Unknown commands and text without a leading slash both give null.
            Assert.Null(BanRules.ParseCommand("/dance"));
            Assert.Null(BanRules.ParseCommand("kick bob"));

            // Slot 0 is empty on purpose. "bob" matches Bob exactly although Bobby shares the
            // prefix, "bobb" is a unique prefix, "bo" is ambiguous between two names, and "bbo"
            // falls through to the substring match in Abbot.
            var names = new[] { null, "Bob", "Bobby", "Abbot" };
            Assert.Equal(1, BanRules.ResolveTarget("bob", names));
            Assert.Equal(2, BanRules.ResolveTarget("bobb", names));
            Assert.Equal(BanRules.TargetAmbiguous, BanRules.ResolveTarget("bo", new[] { "Bobby", "Boris" }));
            Assert.Equal(3, BanRules.ResolveTarget("bbo", names));
            // "#n" selects by slot. #0 hits the null slot and #9 is past the end, so both report
            // not found.
            Assert.Equal(3, BanRules.ResolveTarget("#3", names));
            Assert.Equal(BanRules.TargetNotFound, BanRules.ResolveTarget("#0", names));
            Assert.Equal(BanRules.TargetNotFound, BanRules.ResolveTarget("#9", names));

            // All three notes begin with Zed; entry 2 has already expired and entry 3 is exempt.
            var bans = new[]
            {
                new BanEntry { Id = 1, Note = "Zed | spam | 2026-01-01" },
                new BanEntry { Id = 2, Note = "Zed2", UntilUtc = Now.AddDays(-1) },
                new BanEntry { Id = 3, Exempt = true, Note = "Zed3" },
            };
            // A return of 0 means found; "zed" resolves to entry 1, whose note names Zed before
            // the first "|".
            Assert.Equal(0, BanRules.ResolveBanned("zed", bans, Now, out var found));
            Assert.Equal(1UL, found.Id);
            Assert.Equal(BanRules.TargetNotFound, BanRules.ResolveBanned("#0", bans, Now, out _));
        }

        [Fact]
        public void StrikesRoundTripCarryTheirStartAndExpireAfterThirtyDays()
        {
            // The lobby contains a space and the name contains "#", to test how the line format
            // handles separators.
            var strike = new Strike { Id = 76561198000000004, FirstUtc = Now.AddDays(-1), LastUtc = Now, Lobby = "ab cd", Rule = "DEBUG-RPC", Name = "Eve #1" };
            var line = StrikeRules.FormatLine(strike);
            Assert.True(StrikeRules.TryParseLine(line, out var back));
            // The space in the lobby comes back as "_", while the name keeps its "#".
            Assert.Equal((strike.FirstUtc, strike.LastUtc, "ab_cd", "DEBUG-RPC", "Eve #1"), (back.FirstUtc, back.LastUtc, back.Lobby, back.Rule, back.Name));
            // A line without a first time takes FirstUtc from last, but the lobby field is
            // required and a bad timestamp is rejected.
            Assert.True(StrikeRules.TryParseLine("76561198000000004 last=2026-12-14T12:00Z lobby=x", out var old));
            Assert.Equal(old.LastUtc, old.FirstUtc);
            Assert.False(StrikeRules.TryParseLine("76561198000000004 last=2026-12-14T12:00Z", out _));
            Assert.False(StrikeRules.TryParseLine("76561198000000004 last=bad lobby=x", out _));

            // A strike lives 30 days from LastUtc; one tick before that it is still live, and at
            // exactly 30 days it has expired.
            Assert.False(StrikeRules.IsExpired(strike, Now.AddDays(30).AddTicks(-1)));
            Assert.True(StrikeRules.IsExpired(strike, Now.AddDays(30)));
            // Renewing inside the window keeps the original FirstUtc. At Now+31 the strike has
            // expired, so FirstUtc restarts at the new time.
            Assert.Equal(strike.FirstUtc, StrikeRules.Next(strike, strike.Id, "Eve", "X", "y", Now.AddDays(1)).FirstUtc);
            Assert.Equal(Now.AddDays(31), StrikeRules.Next(strike, strike.Id, "Eve", "X", "y", Now.AddDays(31)).FirstUtc);
        }

        [Fact]
        public void SeenPlayersRememberWhoLeftNewestFirst()
        {
            // Joined takes a slot and an id; Named and Left use the slot.
            var seen = new SeenPlayers();
            seen.Joined(1, 101, Now);
            // The name is trimmed, and naming an unknown slot (9) adds nobody.
            seen.Named(1, " Ann ");
            seen.Joined(2, 102, Now);
            seen.Named(2, "Annie");
            seen.Named(9, "Nobody");
            seen.Left(1, Now.AddMinutes(1));
            seen.Left(2, Now.AddMinutes(2));
            // Recent lists people who left, newest first, capped at the requested count.
            Assert.Equal(new[] { "Annie", "Ann" }, seen.Recent(5).Select(p => p.Name));
            Assert.Single(seen.Recent(1));
            // With the flag false, "ann" matches Ann exactly rather than Annie.
            Assert.Equal(0, seen.Resolve("ann", false, out var ann));
            Assert.Equal(101UL, ann.SteamId);

            // Rejoining under a new slot keeps the remembered name. Ann is now present again, so a
            // false-flag lookup of "ann" falls through to Annie, who is still gone.
            seen.Joined(3, 101, Now.AddMinutes(3));
            Assert.Equal("Ann", seen.Get(101).Name);
            Assert.Equal(0, seen.Resolve("ann", false, out var stillGone));
            Assert.Equal(102UL, stillGone.SteamId);
            // With the flag true both players are candidates, so "an" is ambiguous, and "#1"
            // returns -1.
            Assert.Equal(BanRules.TargetAmbiguous, seen.Resolve("an", true, out _));
            Assert.Equal(-1, seen.Resolve("#1", true, out _));

            // Filling Capacity with fresh ids evicts 102, who left earlier, while 101, who
            // rejoined, survives.
            for (ulong i = 0; i < SeenPlayers.Capacity; i++) seen.Joined(100 + i, 1000 + i, Now);
            Assert.Null(seen.Get(102));
            Assert.NotNull(seen.Get(101));

            // Every unit is floored: 59s is "<1m", 119s is 1m, 47.9h is 47h, and 50h is 2d.
            Assert.Equal("<1m ago", SeenPlayers.Ago(TimeSpan.FromSeconds(59)));
            Assert.Equal("1m ago", SeenPlayers.Ago(TimeSpan.FromSeconds(119)));
            Assert.Equal("47h ago", SeenPlayers.Ago(TimeSpan.FromHours(47.9)));
            Assert.Equal("2d ago", SeenPlayers.Ago(TimeSpan.FromHours(50)));
        }

        [Fact]
        public void UndoSkipsWhatWasAlreadyLiftedAndKeepsFifty()
        {
            // The stack holds 50, so pushing 52 entries drops ids 1 and 2. Only 51 is marked Auto.
            var undo = new BanUndo();
            for (ulong i = 1; i <= 52; i++) undo.Push(new UndoEntry { SteamId = i, Auto = i == 51 });
            Assert.Equal(BanUndo.Capacity, undo.Count);
            var lifted = new HashSet<ulong> { 52, 51 };
            // 52 fails both predicates and is discarded; 51 fails the first but passes the second,
            // so it is returned.
            Assert.Equal(51UL, undo.PopUndoable(id => !lifted.Contains(id), id => id == 51).SteamId);
            // PopActive with an always-false check discards the remaining 47 entries and returns
            // null, which empties the stack.
            Assert.Equal(50UL, undo.PopActive(id => true).SteamId);
            Assert.Null(undo.PopActive(id => false));
            Assert.Equal(0, undo.Count);
        }

        [Fact]
        public void NoticesCollapseRepeatsAndCapTheLinesPerWindow()
        {
            var notices = new NoticeAggregator();
            // The first notice for a key shows at once. A repeat within the window is held back
            // and reported by Flush after 5 seconds as "(1×)", with the trusted mark taken from
            // the repeat.
            Assert.Single(notices.Record("p1", "Ann", "CHAT-RATE", false, 0));
            Assert.Empty(notices.Record("p1", "Ann", "CHAT-RATE", true, 1));
            Assert.Empty(notices.Flush(4.9));
            var summary = notices.Flush(5);
            Assert.Contains("Ann — chat spam blocked (1×) (trusted)", Assert.Single(summary));
            // After the window closes nothing is pending, and the same key shows immediately
            // again.
            Assert.Empty(notices.Flush(11));
            Assert.Single(notices.Record("p1", "Ann", "CHAT-RATE", false, 11));

            // Eight new keys in one window exceed the line cap: the two beyond it are counted and
            // reported as hidden by the next flush.
            for (int i = 0; i < 8; i++) notices.Record("q" + i, "Q", "CHAT-RATE", false, 20);
            var next = notices.Flush(25);
            Assert.Contains("2 more notices hidden", next[0]);
            // Clear forgets the keys seen so far, so q0 shows at once again.
            notices.Clear();
            Assert.Single(notices.Record("q0", "Q", "CHAT-RATE", false, 26));
        }
    }

    public class GuardRulesTests
    {
        [Fact]
        public void LeverStatesAndTiltFollowTheShip()
        {
            // Orbit is a started game in the ship phase, landed is a started game on the ground. A
            // true lever is valid in orbit and a false one only once landed; leaving or an
            // unstarted game invalidates both.
            var orbit = new ShipState { GameHasStarted = true, InShipPhase = true };
            var landed = new ShipState { GameHasStarted = true, ShipHasLanded = true };
            Assert.True(AntiGriefRules.IsLeverEffectValid(true, orbit));
            Assert.False(AntiGriefRules.IsLeverEffectValid(false, orbit));
            Assert.True(AntiGriefRules.IsLeverEffectValid(false, landed));
            Assert.False(AntiGriefRules.IsLeverEffectValid(false, new ShipState { GameHasStarted = true, ShipHasLanded = true, ShipIsLeaving = true }));
            Assert.False(AntiGriefRules.IsLeverEffectValid(true, new ShipState { InShipPhase = true }));

            // TiltDegrees measures deviation from the reference's upright. Pure yaw gives 0, a
            // rotation matching its reference gives 0, and a 90° turn about X against identity
            // gives 90.
            var level = System.Numerics.Quaternion.CreateFromYawPitchRoll(1.2f, 0, 0);
            Assert.InRange(AntiGriefRules.TiltDegrees(level, System.Numerics.Quaternion.Identity), 0, 0.01f);
            var mesh = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitX, (float)(Math.PI / 2));
            Assert.InRange(AntiGriefRules.TiltDegrees(mesh, mesh), 0, 0.01f);
            Assert.InRange(AntiGriefRules.TiltDegrees(mesh, System.Numerics.Quaternion.Identity), 89.9f, 90.1f);
            // A NaN tilt is still reported as FURNITURE-ANGLE, so it cannot pass the limit by
            // failing a comparison.
            var nan = new PlacementInput { SenderIndex = 1, PlayerWhoMoved = 1, ShipIdle = true, TiltDegrees = float.NaN };
            Assert.Equal("FURNITURE-ANGLE", AntiGriefRules.CheckPlacement(nan, new PlacementLimits { MaxTiltDegrees = 2, MaxDistance = 6 }));
        }

        [Fact]
        public void ChatTextIsStrippedFlattenedAndNeutralised()
        {
            // A lone "<" survives. A nested tag is removed whole, so "a<b<c>d>e" becomes "ae".
            Assert.Equal("a<b", ChatRules.StripTags("a<b"));
            Assert.Equal("ae", ChatRules.StripTags("a<b<c>d>e"));
            // The line separator becomes a space, and a literal backslash-n is split by a space.
            Assert.Equal("a b\\ nc", ChatRules.FlattenControl("a\u2028b\\nc"));
            Assert.Equal("[player Num1]", ChatRules.NeutralizePlaceholders("[playerNum1]"));
            // Tags are stripped before placeholders are neutralised, so an empty tag cannot hide
            // "[playerNum1]".
            Assert.Equal("[player Num1]", ChatRules.CleanPlayerChat("[player<b></b>Num1]"));
            // Hidden zero-size text, a join line with an empty name, and a tab inside the name all
            // count as foreign system messages.
            Assert.Equal(ChatRules.SystemKind.Foreign, ChatRules.ClassifySystem("<size=0>a<b>c</b></size>", 1, false, false));
            Assert.Equal(ChatRules.SystemKind.Foreign, ChatRules.ClassifySystem(" joined the ship.", 1, false, false));
            Assert.Equal(ChatRules.SystemKind.Foreign, ChatRules.ClassifySystem("Bo\tb joined the ship.", 1, false, false));
            // Foreign system text gets a "[?]" prefix.
            Assert.Equal("[?] hi", ChatRules.RewriteSystem("hi", ChatRules.SystemKind.Foreign, "<b></b>"));
        }

        [Fact]
        public void PricesSlotsAndCountersHoldTheirBounds()
        {
            // A negative cost is CREDIT-FREE, zero is allowed, a cost equal to the balance passes,
            // and one credit more is CREDIT-OVERSPEND.
            Assert.Equal("CREDIT-FREE", CreditRules.CheckSpend(-50, 10, true));
            Assert.Null(CreditRules.CheckSpend(0, 10, true));
            Assert.Null(CreditRules.CheckSpend(10, 10, false));
            Assert.Equal("CREDIT-OVERSPEND", CreditRules.CheckSpend(11, 10, false));
            // A large index passes while -1 is flagged, and a first-gap search over used slots 0,
            // 1 and 3 returns 2.
            Assert.Null(ItemRules.CheckSlotIndex(50, 4));
            Assert.Equal("ITEM-SLOT-INDEX", ItemRules.CheckSlotIndex(-1, 4));
            Assert.Null(ItemRules.CheckGrab(10f));
            Assert.Equal(-1, SlotRules.FindFreeSlot(1, new int[0]));
            Assert.Equal(2, SlotRules.FindFreeSlot(4, new[] { 0, 1, 3 }));

            var flood = new FloodCounter();
            // The second call is 21 ticks after the first across the int wrap-around, so it is
            // still inside the window and over the limit; 4990 ticks later a new window starts.
            Assert.False(flood.IsOverWindow("k", int.MaxValue - 10, 1));
            Assert.True(flood.IsOverWindow("k", int.MinValue + 10, 1));
            Assert.False(flood.IsOverWindow("k", int.MinValue + 5000, 1));

            var window = new WindowCounter();
            // The window runs from 0 to 5 inclusive: a second event at 5 is over, and one at 10.5
            // starts fresh.
            Assert.False(window.Over("k", 0, 1, 5));
            Assert.True(window.Over("k", 5, 1, 5));
            Assert.False(window.Over("k", 10.5, 1, 5));

            // The first Arm sets the deadline 0+5 for sender 7. The second Arm does not replace
            // it, and once it fires nothing stays pending, so time 6 returns false.
            var dog = new LeverWatchdog();
            dog.Arm(7, 0, 5);
            dog.Arm(8, 1, 5);
            Assert.False(dog.Expired(4.9, out _));
            Assert.True(dog.Expired(5, out var sender));
            Assert.Equal(7UL, sender);
            Assert.False(dog.Expired(6, out _));

            // Twenty spawns in one 1000-unit window produce a single summary when the window
            // closes. It gives the window as seconds and lists only the first five names.
            var tally = new SpawnTally(1000, 2);
            for (int i = 0; i < 20; i++) tally.Record(1, 0, true, "n" + i);
            Assert.Equal("spawns=20 despawns=0 in 1s: n0 x1 n1 x1 n2 x1 n3 x1 n4 x1", tally.Record(1, 1000, false, null));
            // A window with nothing recorded reports null.
            Assert.Null(tally.Record(1, 2000, false, null));
        }
    }

    public class LogRulesTests
    {
        [Fact]
        public void OldLogsKeepTheNewestSessionsUnderTheCap()
        {
            // There is an orphan line before the first marker, then 12 sessions of two lines each.
            var lines = new List<string> { "orphan" };
            for (int s = 1; s <= 12; s++) lines.AddRange(new[] { LogRotation.SessionMarker + " " + s, "line " + s });
            // With a cap of 10, sessions 4 to 12 are kept: 9 sessions, 18 lines, and the orphan is
            // dropped.
            var kept = LogRotation.TrimSessions(lines, 10, long.MaxValue);
            Assert.Equal(LogRotation.SessionMarker + " 4", kept[0]);
            Assert.Equal(18, kept.Count);
            // A 60-byte limit leaves room only for the newest session, and a zero cap keeps
            // nothing.
            var small = LogRotation.TrimSessions(lines, 10, 60);
            Assert.Equal(new[] { LogRotation.SessionMarker + " 12", "line 12" }, small);
            Assert.Empty(LogRotation.TrimSessions(lines, 0, 100));

            var path = Path.Combine(Path.GetTempPath(), "lgp-rotation-" + Guid.NewGuid().ToString("N"));
            // When the writer throws, the error is swallowed: a missing file is not created and an
            // existing one keeps all its lines.
            LogRotation.TrimFile(path, p => throw new IOException());
            Assert.False(File.Exists(path));
            File.WriteAllLines(path, lines);
            LogRotation.TrimFile(path, p => throw new IOException());
            Assert.Equal(lines.Count, File.ReadAllLines(path).Length);
            File.Delete(path);
        }

        [Fact]
        public void TheBudgetKeepsImportantLinesPastTheSoftCapAndStopsAtTheHardCap()
        {
            // The first 5 characters fit under the soft cap of 10; the next 9 would pass it, so a
            // limit notice is returned instead.
            var budget = new SessionBudget(soft: 10, hard: 200);
            Assert.Equal("12345", budget.Take("12345", false, "t"));
            var noted = budget.Take("123456789", false, "t");
            Assert.StartsWith("[t] log limit reached", noted);
            // After the soft cap only important lines pass; once the hard cap is reached a notice
            // gives the dropped count, and everything after it is null.
            Assert.Null(budget.Take("1", false, "t"));
            Assert.Equal("k", budget.Take("k", true, "t"));
            Assert.Contains("log hard limit reached (3 lines dropped)", budget.Take(new string('x', 120), true, "t"));
            Assert.Null(budget.Take("k", true, "t"));
        }

        [Fact]
        public void SamplesAdvancedLinesMigrationAndDuplicatesFollowTheirSettings()
        {
            // AUTO-BAN samples are always written; other tags need the flag and stay below the
            // per-tag limit.
            Assert.True(LogPolicy.ShouldWriteSample("AUTO-BAN", false, 999));
            Assert.False(LogPolicy.ShouldWriteSample("X-SAMPLE", false, 0));
            Assert.True(LogPolicy.ShouldWriteSample("X-SAMPLE", true, LogPolicy.MaxSampleLinesPerTag - 1));
            Assert.False(LogPolicy.ShouldWriteSample("X-SAMPLE", true, LogPolicy.MaxSampleLinesPerTag));
            // TrustedPlayers is logged as a count of valid ids, so "x" is ignored and the ids are
            // not listed; other settings echo their value.
            Assert.Equal("TrustedPlayers=2 ids", LogPolicy.AdvancedLine("TrustedPlayers", "76561198000000001,76561198000000002,x"));
            Assert.Equal("LogSamples=true", LogPolicy.AdvancedLine("LogSamples", "true"));

            // Only the exact old section name counts, with the value trimmed and matched
            // case-insensitively; a null value does not count.
            Assert.True(ConfigMigration.LegacyHideModdedTagOff(new[] { ("General", "HideModdedTag", " FALSE ") }));
            Assert.False(ConfigMigration.LegacyHideModdedTagOff(new[] { ("1. General", "HideModdedTag", "false") }));
            Assert.False(ConfigMigration.LegacyHideModdedTagOff(new[] { ("General", "HideModdedTag", (string)null) }));

            // No other install gives None, an older one gives TakeOver, the same version gives
            // StandDown, and None has no notice.
            var target = new Version(1, 1, 0);
            Assert.Equal(DuplicateAction.None, DuplicateInstall.Decide(null, target));
            Assert.Equal(DuplicateAction.TakeOver, DuplicateInstall.Decide(new Version(1, 0, 9), target));
            Assert.Equal(DuplicateAction.StandDown, DuplicateInstall.Decide(new Version(1, 1, 0), target));
            Assert.Null(DuplicateInstall.Notice(DuplicateAction.None, null));
        }
    }
}
