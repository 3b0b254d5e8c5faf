/*
 * Runs xUnit scenarios against a hosted lobby. Each test joins remote clients, has them send the
 * game's server RPCs by method name to the host's objects, and then checks three things: the
 * host's state, what went out to clients (SentToClients), and what appeared in chat (Said) and in
 * the log. Reported(client, rule) asserts that a named rule was reported against that client. Most
 * tests also send the honest form of the same request and show that it goes through. Time moves
 * forward with Engine.Frame and Engine.Frames, and plugin options are switched for a scope with
 * Setting.Of.
 */
using System;
using System.Linq;
using System.Threading;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalGuardPlus.Tests
{
    // A client's item that no game class defines, as another mod would add it.
    public class ModdedItem : GrabbableObject { }

    /// <summary>
    /// Covers the start lever and the end of a round: who may start or end the game, and the
    /// watchdog that undoes a lever pull the host never follows with a start.
    /// </summary>
    public class LeverAndEndGameTests : LobbyTest
    {
        /// <summary>
        /// Puts the host in the state where a lever start is accepted: the game counts as started
        /// and the ship is in its orbit phase.
        /// </summary>
        void ShipInOrbit()
        {
            GameNetworkManager.Instance.gameHasStarted = true;
            Host.Round.inShipPhase = true;
        }

        [Fact]
        public void AClientCannotStartTheGameFromTheLobby()
        {
            var client = Join();
            // The game has not started yet, so this start request from a client is refused and
            // gameHasStarted stays false.
            client.Send(Host.Round, "StartGameServerRpc");
            Assert.False(GameNetworkManager.Instance.gameHasStarted);
            Assert.True(Reported(client, "LEVER-START-EARLY"));

            ShipInOrbit();
            // Cleared first, so the assertion below can only pass if this later request itself
            // began loading a level.
            Host.Round.beganLoadingNewLevel = false;
            Join().Send(Host.Round, "StartGameServerRpc");
            Assert.True(Host.Round.beganLoadingNewLevel);
        }

        [Fact]
        public void ALeverPullWithoutAStartIsResetByTheWatchdog()
        {
            var client = Join();
            // The ship has not landed and is not in the ship phase while the game counts as
            // started; a pull in this state is refused and the lever stays unpulled.
            Host.Round.shipHasLanded = false;
            GameNetworkManager.Instance.gameHasStarted = true;
            Host.Round.inShipPhase = false;
            client.Send(Host.Lever, "PlayLeverPullEffectsServerRpc", true);
            Assert.False(Host.Lever.leverHasBeenPulled);
            Assert.True(Reported(client, "LEVER-STATE"));

            Host.Round.inShipPhase = true;
            // In the ship phase the pull is taken, and the lever's trigger turns non-interactable
            // while a start is awaited.
            client.Send(Host.Lever, "PlayLeverPullEffectsServerRpc", true);
            Assert.False(Host.Lever.triggerScript.interactable);
            // 200 frames of 0.02 s is 4 s, and nothing has gone to clients yet. 60 more frames
            // bring it to 5.2 s, by which time the watchdog has sent the cancel to every client
            // and made the lever usable again.
            Engine.Frames(200, 0.02f);
            Assert.Empty(SentToClients);
            Engine.Frames(60, 0.02f);
            Assert.Contains("StartMatchLever.CancelStartGameClientRpc()", SentToClients);
            Assert.True(Host.Lever.triggerScript.interactable);
            Assert.True(Reported(client, "LEVER-WATCHDOG"));

            // A pull the host follows with the game's start disarms the watchdog.
            var other = Join();
            other.Send(Host.Lever, "PlayLeverPullEffectsServerRpc", true);
            Host.Round.StartGame();
            // Six seconds is past the 5.2 s at which the first pull was cancelled, so the missing
            // report shows that the start disarmed this watchdog, not that it simply had not fired
            // yet.
            Engine.Frames(300, 0.02f);
            Assert.False(Reported(other, "LEVER-WATCHDOG"));
        }

        [Fact]
        public void CancellingTheStartStopsTheScrapLandingAudio()
        {
            // The audio is started first, so the assertion shows that the cancel stopped it rather
            // than it never playing.
            Host.Round.shipLandingScrapAudio.Play();
            Host.Lever.CancelStartingShipEffects();
            Assert.False(Host.Round.shipLandingScrapAudio.isPlaying);
        }

        [Fact]
        public void EndingTheGameForAnotherPlayerIsRefusedAndTheStarterIsHonouredInChat()
        {
            var starter = Join("Starter");
            var other = Join("Other");
            // Starter names slot 2 instead of its own, so the end of the game is refused and the
            // ship does not leave.
            starter.Send(Host.Round, "EndGameServerRpc", 2);
            Assert.False(Host.Round.shipIsLeaving);
            Assert.True(Reported(starter, "ENDGAME-IDENTITY"));

            var honest = Join("Honest");
            int slot = (int)honest.Player.playerClientId;
            // The honest form: the sender's own slot ends the game, and the host relays
            // EndGameClientRpc with that slot.
            honest.Send(Host.Round, "EndGameServerRpc", slot);
            Assert.True(Host.Round.shipIsLeaving);
            Assert.Contains($"StartOfRound.EndGameClientRpc({slot})", SentToClients);

            var line = $"[playerNum{slot}] started the ship.";
            // A line in the game's own shape that names the player who just ended the game is
            // relayed unchanged, even from another player. Sent again 31 s later, it no longer
            // counts, so it goes out as Other's own text: prefixed with the sender's name and with
            // the tag split as [player Num…].
            other.Send(Host.Hud, "AddTextMessageServerRpc", line);
            Engine.Frame(31f);
            other.Send(Host.Hud, "AddTextMessageServerRpc", line);
            Assert.Equal(new[] { line, $"[Other] [player Num{slot}] started the ship." }, Said);
        }
    }

    public class FurnitureTests : LobbyTest
    {
        /// <summary>
        /// The lamp as a network object reference, the form in which the placement and store RPCs
        /// take it.
        /// </summary>
        NetworkObjectReference Lamp => Host.Furniture.GetComponent<NetworkObject>();

        [Fact]
        public void PlacementsAreCheckedForMoverStateTiltDistanceRoomAndRate()
        {
            var client = Join();
            var slot = (int)client.Player.playerClientId;
            var near = client.Player.transform.position + new Vector3(1, 0, 0);
            // Every placement goes out under the client's own slot; only the final request of the
            // test changes that.
            void Place(Vector3 position, Vector3 rotation, NetworkObjectReference piece) =>
                client.Send(Host.BuildMode, "PlaceShipObjectServerRpc", position, rotation, piece, slot);

            // Accepted: a 90 degree turn about the vertical axis at a spot 1 unit from the player,
            // and the x check proves the lamp moved.
            Place(near, new Vector3(0, 90, 0), Lamp);
            Assert.Equal(near.x, Host.Furniture.transform.position.x);

            var moved = near + new Vector3(0, 0, 1);
            // Sent straight after the accepted placement, this is the attempt expected to trip the
            // rate rule; the 1 s frame after it spaces out the attempts that follow.
            Place(moved, Vector3.zero, Lamp);
            Engine.Frame(1f);
            // A 3 degree tilt about x is refused where the 90 degree turn about y was not. Next, a
            // spot 7 units from the player is too far, and moving the terminal 5 units along z is
            // refused under the terminal-room rule.
            Place(moved, new Vector3(3, 0, 0), Lamp);
            Place(client.Player.transform.position + new Vector3(7, 0, 0), Vector3.zero, Lamp);
            Place(client.Player.transform.position + new Vector3(0, 0, 5), Vector3.zero, Host.Terminal.NetworkObject);
            // The same zero-tilt placement near the player is refused twice: first while the ship
            // animator plays ShipLeaving instead of ShipIdle, then while the mover is dead.
            Host.Round.shipAnimator.Play("ShipLeaving");
            Place(moved, Vector3.zero, Lamp);
            Host.Round.shipAnimator.Play("ShipIdle");
            client.Player.isPlayerDead = true;
            Place(moved, Vector3.zero, Lamp);
            // z still equals the accepted spot's, so none of the six refused attempts moved the
            // lamp; each rule is asserted with its own name as the failure message.
            Assert.Equal(near.z, Host.Furniture.transform.position.z);
            foreach (var rule in new[] { "FURNITURE-RATE", "FURNITURE-ANGLE", "FURNITURE-DISTANCE", "FURNITURE-TERMINAL-ROOM",
                "FURNITURE-NOT-IDLE", "FURNITURE-DEAD" })
                Assert.True(Reported(client, rule), rule);

            client.Player.isPlayerDead = false;
            // Alive again, but claiming the next slot instead of its own, so the request is
            // refused on identity.
            client.Send(Host.BuildMode, "PlaceShipObjectServerRpc", moved, Vector3.zero, Lamp, slot + 1);
            Assert.True(Reported(client, "FURNITURE-IDENTITY"));
        }

        [Fact]
        public void StoringIsOnlyForTheSendersOwnName()
        {
            var client = Join();
            // Slot 0 is the host's player, not this client's, so the store is refused and the
            // entry at index 1, which the assertions watch, stays out of storage.
            client.Send(Host.BuildMode, "StoreObjectServerRpc", Lamp, 0);
            Assert.False(Host.Round.unlockablesList.unlockables[1].inStorage);
            Assert.True(Reported(client, "FURNITURE-STORE-IDENTITY"));
            var honest = Join();
            honest.Send(Host.BuildMode, "StoreObjectServerRpc", Lamp, (int)honest.Player.playerClientId);
            Assert.True(Host.Round.unlockablesList.unlockables[1].inStorage);
        }
    }

    public class SpawnTests : LobbyTest
    {
        /// <summary>
        /// Spawns an item of type T named after the type at the holder's position, and marks the
        /// holder's player as holding it so that holder checks see a real holder.
        /// </summary>
        T Held<T>(RemoteClient holder) where T : GrabbableObject, new()
        {
            var item = Scene.Spawn<T>(typeof(T).Name, holder.Player.transform.position);
            item.playerHeldBy = holder.Player;
            return item;
        }

        /// <summary>
        /// Counts the host's spawned network objects by name; the gift and mask counts are read
        /// from here.
        /// </summary>
        int Spawned(string name) => Host.Network.SpawnManager.SpawnedObjects.Values.Count(o => o.name == name);

        [Fact]
        public void GiftsAndMasksWorkOnceAndOnlyForTheirHolder()
        {
            var client = Join();
            var holder = Join();
            var gift = Held<GiftBoxItem>(client);
            // The first opening spawns one gift item. The repeat on the same box is refused, and
            // so is the second client's request on a box that the first client holds, so the count
            // stays at 1.
            client.Send(gift, "OpenGiftBoxServerRpc");
            client.Send(gift, "OpenGiftBoxServerRpc");
            holder.Send(Held<GiftBoxItem>(client), "OpenGiftBoxServerRpc");
            Assert.Equal(1, Spawned("Gift item"));

            var mask = Held<HauntedMaskItem>(client);
            // Masks follow the same rule: one object named Masked, with the repeat and the other
            // client's request refused.
            client.Send(mask, "CreateMimicServerRpc");
            client.Send(mask, "CreateMimicServerRpc");
            holder.Send(Held<HauntedMaskItem>(client), "CreateMimicServerRpc");
            Assert.Equal(1, Spawned("Masked"));

            Assert.True(Reported(client, "GIFT-REPEAT"));
            Assert.True(Reported(holder, "GIFT-NOT-HOLDER"));
            Assert.True(Reported(client, "MASK-REPEAT"));
            Assert.True(Reported(holder, "MASK-NOT-HOLDER"));
        }

        [Fact]
        public void LivingEnemiesStayAndKillsAreForTheSendersOwnPlayerOnce()
        {
            var client = Join();
            var jester = Scene.Spawn<JesterAI>("Jester");
            // Refused while the jester is alive, so it stays spawned; once isEnemyDead is set, the
            // same request despawns it.
            client.Send(Host.RoundManager, "DespawnEnemyServerRpc", (NetworkObjectReference)jester.NetworkObject);
            Assert.True(jester.NetworkObject.IsSpawned);
            jester.isEnemyDead = true;
            client.Send(Host.RoundManager, "DespawnEnemyServerRpc", (NetworkObjectReference)jester.NetworkObject);
            Assert.False(jester.NetworkObject.IsSpawned);
            Assert.True(Reported(client, "ENEMY-DESPAWN"));

            int own = (int)client.Player.playerClientId;
            // Killing one's own player works once. A second request right after, with the player
            // revived, is refused as a repeat. After 2.5 s of frames the same request goes through
            // again.
            client.Send(client.Player, "KillPlayerServerRpc", own);
            Assert.True(client.Player.isPlayerDead);
            client.Player.isPlayerDead = false;
            client.Send(client.Player, "KillPlayerServerRpc", own);
            Assert.False(client.Player.isPlayerDead);
            Assert.True(Reported(client, "KILL-REPEAT"));
            Engine.Frame(2.5f);
            client.Send(client.Player, "KillPlayerServerRpc", own);
            Assert.True(client.Player.isPlayerDead);

            var victim = Join();
            var killer = Join();
            // The killer sends on its own player object but names the victim's slot, so nobody
            // dies and the identity rule is reported.
            killer.Send(killer.Player, "KillPlayerServerRpc", (int)victim.Player.playerClientId);
            Assert.False(victim.Player.isPlayerDead);
            Assert.True(Reported(killer, "KILL-IDENTITY"));
        }

        [Fact]
        public void EnemyAttacksMustNameTheSender()
        {
            var victim = Join();
            var client = Join();
            var dog = Scene.Spawn<MouthDogAI>("Dog");
            // An enemy attack that names the sender's own player is carried out.
            client.Send(dog, "KillPlayerServerRpc", (int)client.Player.playerClientId);
            Assert.True(client.Player.isPlayerDead);
            // A third client makes a crawler hit the victim. The hit is refused, health stays at
            // 100, and the log line carries the rule after [HOST] together with the RPC's class
            // and method.
            Join().Send(Scene.Spawn<CrawlerAI>("Crawler"), "HitPlayerServerRpc", (int)victim.Player.playerClientId);
            Assert.Equal(100, victim.Player.health);
            Assert.Contains(Log, l => l.Contains("[HOST] ENEMY-ATTACK-IDENTITY") && l.Contains("CrawlerAI.HitPlayerServerRpc"));
        }

        [Fact]
        public void TheSpawnMeterSamplesAFloodMadeWhileOneClientIsHandled()
        {
            // LogSamples is switched on for this block so that the spawn meter writes its sample
            // to the session log.
            using (Setting.Of(Plugin.LogSamples, true))
            {
                var client = Join("Spawner");
                // Eleven openings, each on a freshly spawned box so that none counts as a repeat;
                // the host's own item spawned next does not appear in the sample.
                for (int i = 0; i < 11; i++) client.Send(Held<GiftBoxItem>(client), "OpenGiftBoxServerRpc");
                Scene.Spawn<GrabbableObject>("Host item");
                // The wait is real time rather than engine frames: 10.1 s, just past the 10 s
                // window the sample reports.
                Thread.Sleep(10_100);
                // This next request is followed by the sample, which lists exactly 11 gift items:
                // neither this twelfth opening nor the host's item is counted.
                client.Send(Held<GiftBoxItem>(client), "OpenGiftBoxServerRpc");
                Assert.Contains("SPAWN-RATE-SAMPLE | clientId=" + client.ClientId, SessionLog);
                Assert.Contains("spawns=11 despawns=0 in 10s: Gift item x11", SessionLog);
            }
        }
    }

    public class VoteAndChatTests : LobbyTest
    {
        [Fact]
        public void OnlyDeadPlayersVoteAndOnlyOncePerRound()
        {
            var client = Join();
            client.Send(Host.TimeOfDay, "SetShipLeaveEarlyServerRpc");
            Assert.Equal(0, Host.TimeOfDay.votesForShipToLeaveEarly);
            Assert.True(Reported(client, "VOTE-ALIVE"));

            client.Player.isPlayerDead = true;
            client.Send(Host.TimeOfDay, "SetShipLeaveEarlyServerRpc");
            // Now dead, the player's first vote counts and the second in the same round is
            // refused, leaving one vote.
            client.Send(Host.TimeOfDay, "SetShipLeaveEarlyServerRpc");
            Assert.Equal(1, Host.TimeOfDay.votesForShipToLeaveEarly);
            Assert.True(Reported(client, "VOTE-REPEAT"));

            // Zeroing the counter lets the same player vote again, so the once-only check follows
            // the counter and not the earlier vote alone.
            Host.TimeOfDay.votesForShipToLeaveEarly = 0;
            client.Send(Host.TimeOfDay, "SetShipLeaveEarlyServerRpc");
            Assert.Equal(1, Host.TimeOfDay.votesForShipToLeaveEarly);
        }

        [Fact]
        public void PlayerChatIsCleanedRateLimitedAndOnlyInTheSendersName()
        {
            var client = Join("Mallory");
            int own = (int)client.Player.playerClientId;
            // Rich-text tags are stripped, the newline becomes a space and the tag is split,
            // giving "Mallory: big line [player Num0]".
            client.Send(Host.Hud, "AddPlayerChatMessageServerRpc", "<size=99>big</size>\nline [playerNum0]", own);
            // Sends MaxChatMessagesPer5Seconds + 1 spam lines. The expected lines take the limit
            // as five: the cleaned line and four spams fill it, and the other two of the six spams
            // are dropped.
            for (int i = 1; i < Plugin.MaxChatMessagesPer5Seconds.Value + 2; i++)
                client.Send(Host.Hud, "AddPlayerChatMessageServerRpc", "spam", own);
            Assert.Equal(new[] { "Mallory: big line [player Num0]" }.Concat(Enumerable.Repeat("Mallory: spam", 4)), Said);
            Assert.True(Reported(client, "CHAT-RATE"));

            var liar = Join("Liar");
            // Slot 0 is the host's player, so a line sent in its name is dropped.
            liar.Send(Host.Hud, "AddPlayerChatMessageServerRpc", "I am the host", 0);
            Assert.DoesNotContain(Said, l => l.Contains("I am the host"));
            Assert.True(Reported(liar, "CHAT-IDENTITY"));
        }

        [Fact]
        public void SystemLinesAreRelayedOnlyInTheirGameShape()
        {
            // The limit is raised to 50, so no line below is dropped for rate, only for its shape.
            using var rate = Setting.Of(Plugin.MaxChatMessagesPer5Seconds, 50);
            var client = Join("Niaj");
            int own = (int)client.Player.playerClientId;
            void Text(string line) => client.Send(Host.Hud, "AddTextMessageServerRpc", line);
            // The first join line with the sender's own name passes unchanged, its repeat gets the
            // [Niaj] prefix, and a left-behind line from a living player is prefixed too.
            Text("Niaj joined the ship.");
            Text("Niaj joined the ship.");
            Text("Olivia was left behind.");
            // "Started the ship" with the sender's own slot passes as it is; with the host's slot
            // 0 it is prefixed and the tag is split.
            Text($"[playerNum{own}] started the ship.");
            Text("[playerNum0] started the ship.");
            // Lines hidden at size 0 are not relayed. The two Minimap version replies are not
            // relayed either, but together they give one log line.
            Text("<size=0>secret</size>");
            Text("<size=0>Tyzeron.Minimap/1/VersionResp/3.1.0</size>");
            Text("<size=0>Tyzeron.Minimap/1/VersionResp/3.1.0</size>");
            client.Player.isPlayerDead = true;
            // Once the sender is dead, the left-behind line passes unchanged.
            Text("Olivia was left behind.");
            // The 130 characters are cut to 120 and, since the line is not in a game shape,
            // prefixed with [Niaj].
            Text(new string('x', 130));

            Assert.Equal(new[]
            {
                "Niaj joined the ship.", "[Niaj] Niaj joined the ship.", "[Niaj] Olivia was left behind.",
                $"[playerNum{own}] started the ship.", "[Niaj] [player Num0] started the ship.", "Olivia was left behind.",
                "[Niaj] " + new string('x', 120),
            }, Said);
            Assert.Single(Log, l => l.Contains("uses Minimap 3.1.0"));
        }
    }

    public class CreditTests : LobbyTest
    {
        [Fact]
        public void PurchasesMustPayAKnownPrice()
        {
            var client = Join();
            var credits = Host.Terminal.groupCredits;
            // Claiming the full total for moon 2 pays nothing, and credits - 600 pays more than
            // its price, so both are refused and level 0 remains.
            client.Send(Host.Round, "ChangeLevelServerRpc", 2, credits);
            client.Send(Host.Round, "ChangeLevelServerRpc", 2, credits - 600);
            Assert.Equal(0, Host.Round.currentLevelID);
            // Moon 1 is taken at the unchanged total, so it is free. Moon 2 is taken at 550 less,
            // and the credits drop by exactly that amount.
            client.Send(Host.Round, "ChangeLevelServerRpc", 1, credits);
            Assert.Equal(1, Host.Round.currentLevelID);
            client.Send(Host.Round, "ChangeLevelServerRpc", 2, credits - 550);
            Assert.Equal(2, Host.Round.currentLevelID);
            Assert.Equal(credits - 550, Host.Terminal.groupCredits);
            // The total from before these requests went out to clients through
            // SyncGroupCreditsClientRpc, so they hold the host's figure rather than a claimed one.
            Assert.Contains($"Terminal.SyncGroupCreditsClientRpc({credits}, -1)", SentToClients);

            credits = Host.Terminal.groupCredits;
            // Three refused claims: an unlockable and the vehicle at the unchanged total, which
            // would make them free, and items 0 and 2 at 43 less when they cost 27, an overspend.
            client.Send(Host.Round, "BuyShipUnlockableServerRpc", 1, credits);
            client.Send(Host.Terminal, "BuyItemsServerRpc", new[] { 0, 2 }, credits - 43, 2);
            client.Send(Host.Terminal, "BuyVehicleServerRpc", 0, credits, false);
            Assert.Equal(credits, Host.Terminal.groupCredits);
            // Items 0 and 2 at 27 less is their exact price, so the purchase goes through.
            client.Send(Host.Terminal, "BuyItemsServerRpc", new[] { 0, 2 }, credits - 27, 2);
            Assert.Equal(credits - 27, Host.Terminal.groupCredits);
            Host.Terminal.hasWarrantyTicket = true;
            // With the warranty ticket held, the vehicle is ordered at the unchanged total, and
            // orderedVehicleFromTerminal reads vehicle 0.
            client.Send(Host.Terminal, "BuyVehicleServerRpc", 0, credits - 27, true);
            Assert.Equal(0, Host.Terminal.orderedVehicleFromTerminal);
            Assert.True(Reported(client, "CREDIT-FREE"));
            Assert.True(Reported(client, "CREDIT-OVERSPEND"));

            var thief = Join();
            // Index 9 is past the shop's item list, so the request is refused without touching the
            // credits.
            thief.Send(Host.Terminal, "BuyItemsServerRpc", new[] { 9 }, 0, 1);
            Assert.Equal(credits - 27, Host.Terminal.groupCredits);
            Assert.True(Reported(thief, "SHOP-INDEX"));

            // A claimed total above the host's, for a piece with no price or a free moon, would raise the credits.
            client.Send(Host.Round, "BuyShipUnlockableServerRpc", 0, credits + 1000);
            client.Send(Host.Round, "ChangeLevelServerRpc", 1, credits + 1000);
            Assert.Equal(credits - 27, Host.Terminal.groupCredits);
        }
    }

    public class JoinSlotTests : LobbyTest
    {
        /// <summary>
        /// Two slots, so the host and one client fill the lobby.
        /// </summary>
        public JoinSlotTests() : base(slots: 2) { }

        [Fact]
        public void AClientJoiningAFullLobbyGetsNoPlayerAndIsDisconnected()
        {
            Join();
            var late = Join("Late");
            // The late client is still connected at first but has no player. Its RPCs are refused
            // as coming from an unknown sender, and one frame later it is disconnected with the
            // lobby-full reason.
            Assert.Null(late.Player);
            Assert.True(late.Connected);
            late.Send(Host.Round, "SetDoorsClosedServerRpc", true);
            Assert.False(Host.Round.hangarDoorsClosed);
            Assert.True(Reported(late, "RPC-UNKNOWN-SENDER"));
            Engine.Frame();
            Assert.False(late.Connected);
            Assert.Equal("Lobby is full!", Host.Network.DisconnectReasons[late.ClientId]);

            // Without the guard the game hands the late client the host's own player.
            using (Setting.Of(Plugin.JoinSlotGuard, false))
                Assert.Same(Host.Round.allPlayerScripts[0], Join("Later").Player);
        }
    }

    public class TerminalAndShipControlTests : LobbyTest
    {
        [Fact]
        public void TheTerminalIsTakenOnlyByALivingPlayerAtItAndNotTooOften()
        {
            var client = Join();
            // 20 units along x is too far from the terminal; at (6, 0, -5) the same request takes
            // it.
            client.Player.transform.position = new Vector3(20, 0, 0);
            client.Send(Host.Terminal, "SetTerminalInUseServerRpc", true);
            client.Player.transform.position = new Vector3(6, 0, -5);
            client.Send(Host.Terminal, "SetTerminalInUseServerRpc", true);
            Assert.True(Host.Terminal.terminalInUse);
            // The terminal is released first, so the dead player's request is judged on its own.
            client.Send(Host.Terminal, "SetTerminalInUseServerRpc", false);
            client.Player.isPlayerDead = true;
            client.Send(Host.Terminal, "SetTerminalInUseServerRpc", true);
            Assert.False(Host.Terminal.terminalInUse);
            Assert.True(Reported(client, "TERMINAL-FAR"));
            Assert.True(Reported(client, "TERMINAL-DEAD"));

            client.Player.isPlayerDead = false;
            // A burst of eight requests. terminalInUse is then cleared by hand, so the false value
            // after the ninth request shows that it was refused for rate.
            for (int i = 0; i < 8; i++) client.Send(Host.Terminal, "SetTerminalInUseServerRpc", true);
            Host.Terminal.terminalInUse = false;
            client.Send(Host.Terminal, "SetTerminalInUseServerRpc", true);
            Assert.False(Host.Terminal.terminalInUse);
            Assert.True(Reported(client, "TERMINAL-RATE"));
        }

        [Fact]
        public void TerminalSoundsMustExistAndNotBeSpammed()
        {
            var client = Join();
            // Clip index 3 does not exist, so nothing plays; 1 and 2 are the indexes used as
            // valid.
            client.Send(Host.Terminal, "PlayTerminalAudioServerRpc", 3);
            Assert.Null(Host.Terminal.lastPlayedClip);
            Assert.True(Reported(client, "TERMINAL-AUDIO-INDEX"));
            // Twenty plays of clip 1 trip the rate rule, which has the same TERMINAL-RATE name as
            // taking the terminal. lastPlayedClip is cleared afterwards, so a null after clip 2
            // shows that request was refused.
            for (int i = 0; i < 20; i++) client.Send(Host.Terminal, "PlayTerminalAudioServerRpc", 1);
            Host.Terminal.lastPlayedClip = null;
            client.Send(Host.Terminal, "PlayTerminalAudioServerRpc", 2);
            Assert.Null(Host.Terminal.lastPlayedClip);
            Assert.True(Reported(client, "TERMINAL-RATE"));
        }

        [Fact]
        public void ShipControlsRefuseTheDeadAndSpam()
        {
            var client = Join();
            // Six toggles alternate on and off and end on off. The seventh asks for on and is
            // refused for rate, so the magnet stays off.
            for (int i = 0; i < 6; i++) client.Send(Host.Round, "SetMagnetOnServerRpc", i % 2 == 0);
            client.Send(Host.Round, "SetMagnetOnServerRpc", true);
            Assert.False(Host.Round.magnetOn);
            Assert.True(Reported(client, "SHIP-CONTROL-RATE"));
            // The doors still close right after, so the magnet spam did not block this control.
            client.Send(Host.Round, "SetDoorsClosedServerRpc", true);
            Assert.True(Host.Round.hangarDoorsClosed);

            client.Player.isPlayerDead = true;
            // Dead players may not switch the lights, press the teleporter or sound the horn, and
            // all three keep their starting values.
            client.Send(Host.Lights, "SetShipLightsServerRpc", false);
            client.Send(Host.Teleporter, "PressTeleportButtonServerRpc");
            client.Send(Host.Hud, "AlarmHornServerRpc");
            Assert.True(Host.Lights.areLightsOn);
            Assert.Equal(0, Host.Teleporter.timesPressed);
            Assert.Equal(0, Host.Hud.alarmHornsSounded);
            Assert.True(Reported(client, "SHIP-CONTROL-DEAD"));
        }
    }

    public class MiscAndItemTests : LobbyTest
    {
        [Fact]
        public void DebugRequestsAndBadStorageIdsComeOnlyFromTheHost()
        {
            var client = Join();
            Host.Round.allowLocalPlayerDeath = true;
            // From a client, the debug toggle is refused and allowLocalPlayerDeath stays true;
            // when the host calls it directly, it flips to false.
            client.Send(Host.Round, "Debug_ToggleAllowDeathServerRpc");
            Assert.True(Host.Round.allowLocalPlayerDeath);
            Assert.True(Reported(client, "DEBUG-RPC"));
            Host.Round.Debug_ToggleAllowDeathServerRpc();
            Assert.False(Host.Round.allowLocalPlayerDeath);

            Host.Round.unlockablesList.unlockables[1].inStorage = true;
            var other = Join();
            // Index 1 is a stored unlockable and comes out of storage; index 7 is reported as a
            // bad storage index.
            other.Send(Host.Round, "ReturnUnlockableFromStorageServerRpc", 1);
            Assert.False(Host.Round.unlockablesList.unlockables[1].inStorage);
            other.Send(Host.Round, "ReturnUnlockableFromStorageServerRpc", 7);
            Assert.True(Reported(other, "STORAGE-INDEX"));
        }

        [Fact]
        public void GameItemsCannotBeDeletedButKeysAmmoAndModdedItemsCan()
        {
            var client = Join();
            var player = client.Player;
            player.currentlyHeldObjectServer = Scene.Spawn<GrabbableObject>("Shovel");
            // A game item such as the shovel stays held, while a key and an item of a type no game
            // class defines are despawned.
            client.Send(player, "DespawnHeldObjectServerRpc");
            Assert.NotNull(player.currentlyHeldObjectServer);
            foreach (var spare in new GrabbableObject[] { Scene.Spawn<KeyItem>("Key"), Scene.Spawn<ModdedItem>("Modded") })
            {
                player.currentlyHeldObjectServer = spare;
                client.Send(player, "DespawnHeldObjectServerRpc");
                Assert.False(spare.NetworkObject.IsSpawned);
            }

            player.ItemSlots[1] = Scene.Spawn<GrabbableObject>("Flashlight");
            player.ItemSlots[2] = Scene.Spawn<GunAmmo>("Shells");
            player.ItemOnlySlot = Scene.Spawn<GrabbableObject>("Belt bag");
            // Slot 1 holds a game item and is kept, slot 2 holds ammo and is cleared, slot 50 is
            // out of range, and slot 7 leaves the belt bag in ItemOnlySlot.
            client.Send(player, "DestroyItemInSlotServerRpc", 1);
            client.Send(player, "DestroyItemInSlotServerRpc", 2);
            client.Send(player, "DestroyItemInSlotServerRpc", 50);
            client.Send(player, "DestroyItemInSlotServerRpc", 7);
            Assert.NotNull(player.ItemSlots[1]);
            Assert.Null(player.ItemSlots[2]);
            Assert.NotNull(player.ItemOnlySlot);
            Assert.True(Reported(client, "ITEM-DELETE-HELD"));
            Assert.True(Reported(client, "ITEM-DELETE-SLOT"));
            Assert.True(Reported(client, "ITEM-SLOT-INDEX"));
        }

        [Fact]
        public void WithItemTeleportGuardItemsMoveOnlyWithinReach()
        {
            using (Setting.Of(Plugin.ItemTeleportGuard, true))
            {
                var client = Join();
                var player = client.Player;
                var far = Scene.Spawn<GrabbableObject>("Far", player.transform.position + new Vector3(11, 0, 0));
                // 11 units away is out of reach: the grab is refused and the client is told it
                // failed, with that object's id.
                client.Send(player, "GrabObjectServerRpc", (NetworkObjectReference)far.NetworkObject);
                Assert.Null(far.playerHeldBy);
                Assert.Contains($"PlayerControllerB.GrabObjectClientRpc(False, object {far.NetworkObject.NetworkObjectId})", SentToClients);

                var near = Scene.Spawn<GrabbableObject>("Near", player.transform.position + new Vector3(2, 0, 0));
                client.Send(player, "GrabObjectServerRpc", (NetworkObjectReference)near.NetworkObject);
                Assert.Same(player, near.playerHeldBy);
                // A throw to 60 units is refused and the item stays in hand; throwing or placing
                // the far item fails because the player never held it.
                client.Send(player, "ThrowObjectServerRpc", (NetworkObjectReference)near.NetworkObject, true, new Vector3(60, 0, 0));
                client.Send(player, "ThrowObjectServerRpc", (NetworkObjectReference)far.NetworkObject, true, new Vector3(3, 0, 0));
                client.Send(player, "PlaceObjectServerRpc", (NetworkObjectReference)far.NetworkObject,
                    (NetworkObjectReference)Host.Terminal.NetworkObject, Vector3.zero);
                Assert.Same(player, near.playerHeldBy);
                // A throw to 3 units goes through: the item leaves the hand and ends at x 3.
                client.Send(player, "ThrowObjectServerRpc", (NetworkObjectReference)near.NetworkObject, true, new Vector3(3, 0, 0));
                Assert.Null(near.playerHeldBy);
                Assert.Equal(3, near.transform.position.x);
                // Outside the elevator the point is in the props container's frame.
                client.Send(player, "GrabObjectServerRpc", (NetworkObjectReference)near.NetworkObject);
                client.Send(player, "ThrowObjectServerRpc", (NetworkObjectReference)near.NetworkObject, false, new Vector3(3, 100, 0));
                Assert.Null(near.playerHeldBy);
                // The requested height of 100 is not kept, and the item ends at y 0.
                Assert.Equal(0, near.transform.position.y);

                var bag = Scene.Spawn<BeltBagItem>("Belt bag", player.transform.position);
                // The bag cannot take the far item: it stays empty, and the client gets the cancel
                // with its own player id.
                client.Send(bag, "TryAddObjectToBagServerRpc", (NetworkObjectReference)far.NetworkObject);
                Assert.Empty(bag.objectsInBag);
                Assert.Contains($"BeltBagItem.CancelAddObjectToBagClientRpc({player.playerClientId})", SentToClients);
                foreach (var rule in new[] { "ITEM-REMOTE-GRAB", "ITEM-THROW-FAR", "ITEM-NOT-HELD", "BAG-REMOTE-ADD" })
                    Assert.True(Reported(client, rule), rule);
            }
        }
    }

    public class ModuleSwitchTests : LobbyTest
    {
        [Fact]
        public void SwitchedOffModulesLetTheirRequestsThrough()
        {
            // Eight guard modules are switched off together, and each request below is one that
            // the other tests show being refused.
            var modules = new[]
            {
                Plugin.FurnitureGuard, Plugin.SpawnGuard, Plugin.VoteGuard, Plugin.ChatGuard, Plugin.CreditGuard,
                Plugin.TerminalGuard, Plugin.ShipControlGuard, Plugin.ItemDeleteGuard,
            };
            var switches = modules.Select(m => Setting.Of(m, false)).ToList();
            try
            {
                var client = Join("Free");
                var player = client.Player;
                client.Send(Host.Round, "StartGameServerRpc");
                client.Send(Host.Round, "EndGameServerRpc", 0);
                var jester = Scene.Spawn<JesterAI>("Jester");
                client.Send(Host.RoundManager, "DespawnEnemyServerRpc", (NetworkObjectReference)jester.NetworkObject);
                client.Send(Host.TimeOfDay, "SetShipLeaveEarlyServerRpc");
                client.Send(Host.Hud, "AddPlayerChatMessageServerRpc", "as the host", 0);
                client.Send(Host.Round, "ChangeLevelServerRpc", 2, Host.Terminal.groupCredits);
                client.Send(Host.Terminal, "PlayTerminalAudioServerRpc", 1);
                player.isPlayerDead = true;
                client.Send(Host.Round, "SetDoorsClosedServerRpc", true);
                player.currentlyHeldObjectServer = Scene.Spawn<GrabbableObject>("Shovel");
                client.Send(player, "DespawnHeldObjectServerRpc");

                Assert.True(GameNetworkManager.Instance.gameHasStarted);
                Assert.True(Host.Round.shipIsLeaving);
                Assert.False(jester.NetworkObject.IsSpawned);
                Assert.Equal(1, Host.TimeOfDay.votesForShipToLeaveEarly);
                Assert.Contains("Host: as the host", Said);
                Assert.Equal(2, Host.Round.currentLevelID);
                Assert.NotNull(Host.Terminal.lastPlayedClip);
                Assert.True(Host.Round.hangarDoorsClosed);
                Assert.Null(player.currentlyHeldObjectServer);
                // No log line with [HOST] means none of the requests was reported.
                Assert.DoesNotContain(Log, l => l.Contains("[HOST]"));
            }
            finally
            {
                // Runs even when an assertion throws, so every switch is disposed, just as the
                // using blocks elsewhere dispose theirs.
                switches.ForEach(s => s.Dispose());
            }
        }
    }
}
