/*
 * Keeps banned players out of a hosted lobby and lets the host manage bans through chat commands.
 * Apply sets the two config file paths, loads the ban list and offence record, and installs
 * Harmony patches at several points of a join: the socket connect, connection approval, the join
 * RPC and the pause menu player list. Each join check tests a SteamID against the session set, the
 * saved bans and the built-in known list minus exemptions. Where it can, the SteamID is read
 * through reflection from the transport's own connection records rather than from the client's
 * claim, and each successful lookup is cached per client id. OnReport turns rule reports into
 * kicks, strikes and timed or permanent bans, while the chat commands edit the same shared static
 * collections, which Save and SaveStrikes write back to disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LethalGuardPlus.AntiGrief
{
    internal static class BanGuard
    {
        /// <summary>
        /// Given to a refused client as the approval reason here and as the disconnect reason in
        /// Disconnect.
        /// </summary>
        private const string BannedReason = "You are banned from this lobby (LethalGuard+).";

        /// <summary>
        /// Saved bans keyed by SteamID64. Load keeps only active entries and Save writes only
        /// active ones, so an expired ban drops out of the file at the next save.
        /// </summary>
        internal static readonly Dictionary<ulong, BanEntry> Bans = new Dictionary<ulong, BanEntry>();
        /// <summary>
        /// SteamIDs excused from the built-in known list, each with its note. They are saved as
        /// exempt lines and checked by IsBanned, RejectAtConnect and Unban; a saved ban on the same
        /// SteamID still applies.
        /// </summary>
        internal static readonly Dictionary<ulong, string> Exempt = new Dictionary<ulong, string>();
        /// <summary>
        /// SteamIDs refused for the current lobby only. The set is never written to disk and Reset
        /// empties it.
        /// </summary>
        internal static readonly HashSet<ulong> Session = new HashSet<ulong>();
        /// <summary>
        /// Offence records from automatic removals, keyed by SteamID64. OnReport hands the previous
        /// record to AutoBanPolicy.Decide, and the set is persisted in the strikes file.
        /// </summary>
        internal static readonly Dictionary<ulong, Strike> Strikes = new Dictionary<ulong, Strike>();
        /// <summary>
        /// Players seen joining and leaving, the source of SteamIDs and names for /ban, /unban and
        /// /recent on someone already gone.
        /// </summary>
        internal static readonly SeenPlayers Seen = new SeenPlayers();
        /// <summary>
        /// Stack of recent bans and removals that /unban last pops from.
        /// </summary>
        internal static readonly BanUndo Undo = new BanUndo();

        /// <summary>
        /// Client ids already removed by OnReport in this lobby, so a burst of reports against one
        /// client records one strike and one ban.
        /// </summary>
        private static readonly HashSet<ulong> AutoKicked = new HashSet<ulong>();
        /// <summary>
        /// Short tag passed to AutoBanPolicy.Decide and StrikeRules.Next with each offence. Apply
        /// and Reset give it a fresh value.
        /// </summary>
        internal static string _lobby = NewLobbyId();
        /// <summary>
        /// Reflection handles resolved once at class load. Any of them is null when the member is
        /// absent, and every user checks for that before reading through it.
        /// </summary>
        private static readonly FieldInfo ConnectionManagerField =
            AccessTools.Field(typeof(NetworkManager), "ConnectionManager");
        private static readonly PropertyInfo SocketsInternal =
            AccessTools.Property(typeof(SteamNetworkingSockets), "Internal");
        private static readonly FieldInfo InfoIdentity =
            AccessTools.Field(typeof(ConnectionInfo), "identity");
        /// <summary>
        /// Failure messages already logged by TryGetRealSteamId. The messages carry ids and counts,
        /// so the same step with different numbers is logged again. Reset clears it.
        /// </summary>
        private static readonly HashSet<string> LookupFailures = new HashSet<string>();

        /// <summary>
        /// Client id to verified SteamID64. Entries are dropped on disconnect, at approval and on
        /// rejection, because a client id can be handed to a later connection.
        /// </summary>
        private static readonly Dictionary<ulong, ulong> SteamIdCache = new Dictionary<ulong, ulong>();

        /// <summary>
        /// Set by Apply; Load and Save read and write this path.
        /// </summary>
        private static string _file;
        private static string _strikesFile;
        /// <summary>
        /// The fields below are looked up on first use from the runtime type of the object in hand
        /// and then reused for later lookups.
        /// </summary>
        private static FieldInfo _clientToTransport;
        private static FieldInfo _connectedClients;
        private static FieldInfo _clientSteamId;
        private static FieldInfo _clientConnection;
        private static MethodInfo _getConnectionInfo;

        /// <summary>
        /// Must run before any patched method fires, because the patches read the lists that Load
        /// fills.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            // Both paths have to be set before Load, which reads both files.
            _file = Path.Combine(Paths.ConfigPath, "LethalGuardPlus.bans.txt");
            _strikesFile = Path.Combine(Paths.ConfigPath, "LethalGuardPlus.strikes.txt");
            _lobby = NewLobbyId();
            Load();

            harmony.Patch(AccessTools.Method(typeof(GameNetworkManager), "ConnectionApproval"),
                postfix: new HarmonyMethod(typeof(BanGuard), nameof(ApprovalPostfix)));
            harmony.Patch(AccessTools.Method(typeof(HUDManager), "SubmitChat_performed"),
                prefix: new HarmonyMethod(typeof(BanGuard), nameof(SubmitChatPrefix)));
            // The join prefix is installed only when RpcGuard.PatchSender succeeds for the same
            // RPC, since the prefix asks RpcGuard who sent the call.
            if (RpcGuard.PatchSender(harmony, typeof(PlayerControllerB), "SendNewPlayerValuesServerRpc"))
            {
                harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "SendNewPlayerValuesServerRpc"),
                    prefix: new HarmonyMethod(typeof(BanGuard), nameof(NewPlayerValuesPrefix)));
            }
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "OnClientDisconnect"),
                prefix: new HarmonyMethod(typeof(BanGuard), nameof(ClientDisconnectPrefix)));
            // The two socket prefixes may each be skipped when the transport method cannot be
            // found; every other patch is installed regardless.
            PatchSocket(harmony, "ISocketManager.OnConnecting", nameof(SocketConnectingPrefix));
            PatchSocket(harmony, "ISocketManager.OnDisconnected", nameof(SocketDisconnectedPrefix));
            harmony.Patch(AccessTools.Method(typeof(QuickMenuManager), "AddUserToPlayerList"),
                prefix: new HarmonyMethod(typeof(BanGuard), nameof(PlayerListPrefix)));
        }

        /// <summary>
        /// Delegates the decision to BanRules, passing whether the SteamID is refused for this
        /// session and whether it is exempt.
        /// </summary>
        private static bool RejectAtConnect(ulong id)
        {
            return BanRules.RejectAtConnect(id, Session.Contains(id), Exempt.ContainsKey(id));
        }

        // Keeps refused players out of the player list.
        private static bool PlayerListPrefix(ulong steamId)
        {
            try
            {
                // Returning false skips the original AddUserToPlayerList, so a refused SteamID
                // never gets a row in the list.
                return !RejectAtConnect(steamId);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Player list check failed: " + e.Message);
                // On error the original runs, so a failed check never hides a player.
                return true;
            }
        }

        // Refuses banned players at the socket, before the handshake. When the transport is not
        // found, the connection level check is absent and the join checks still run.
        private static void PatchSocket(Harmony harmony, string methodSuffix, string prefix)
        {
            // Explicit interface implementations carry the interface's full name, so match by suffix.
            MethodInfo target = null;
            var transportType = AccessTools.TypeByName("Netcode.Transports.Facepunch.FacepunchTransport");
            if (transportType != null)
            {
                // When more than one declared method ends with the suffix, the last one enumerated
                // is patched.
                foreach (var method in AccessTools.GetDeclaredMethods(transportType))
                    if (method.Name.EndsWith(methodSuffix, StringComparison.Ordinal)) target = method;
            }
            if (target == null)
            {
                Plugin.Log.LogWarning("BanGuard: " + methodSuffix + " not found; connection level check is OFF.");
                return;
            }
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(BanGuard), prefix));
        }

        /// <summary>
        /// Reads the private identity field of the connection info. It returns 0 when that field
        /// was not found or when the identity is not a SteamID, and 0 is then checked like any
        /// other id.
        /// </summary>
        private static ulong IdentityOf(ConnectionInfo info)
        {
            if (InfoIdentity == null) return 0;
            var identity = (NetIdentity)InfoIdentity.GetValue(info);
            return identity.IsSteamId ? identity.SteamId.Value : 0;
        }

        /// <summary>
        /// Returning false skips the transport's own OnConnecting after the connection is closed,
        /// so a refused SteamID is dropped before any handshake. On an exception the connection
        /// proceeds as normal.
        /// </summary>
        private static bool SocketConnectingPrefix(Connection connection, ConnectionInfo info)
        {
            try
            {
                var id = IdentityOf(info);
                if (!RejectAtConnect(id)) return true;
                connection.Close(false, 0, "Closing Connection");
                Plugin.Log.LogWarning("[BAN] refused connection steamId=" + id);
                Offenders.Sample("CONNECT-REJECT", "steamId=" + id);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Connection check failed: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Logging only: it records who closed and why, and never changes how the disconnect is
        /// handled.
        /// </summary>
        private static void SocketDisconnectedPrefix(ConnectionInfo info)
        {
            try
            {
                Offenders.Sample("NET-CLOSED", "steamId=" + IdentityOf(info)
                    + " state=" + info.State + " end=" + info.EndReason);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Connection close log failed: " + e.Message); }
        }

        /// <summary>
        /// Clears per-lobby state only. Bans, Exempt and Strikes are kept, since they carry over
        /// between lobbies and live in the config files.
        /// </summary>
        internal static void Reset()
        {
            Session.Clear();
            AutoKicked.Clear();
            LookupFailures.Clear();
            SteamIdCache.Clear();
            Seen.Clear();
            _lobby = NewLobbyId();
        }

        // Eight characters, to tell lobbies apart in the log.
        private static string NewLobbyId()
        {
            // The "N" format gives 32 hex digits with no hyphens, and the first 8 are kept.
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// As a prefix, this runs before the game tears down the slot, so the player script still
        /// holds the username recorded for the recent list.
        /// </summary>
        private static void ClientDisconnectPrefix(StartOfRound __instance, ulong clientId)
        {
            try
            {
                if (__instance == null || !__instance.IsServer) return;
                // The cached SteamID is dropped so a later client given the same id does not
                // inherit it.
                SteamIdCache.Remove(clientId);
                int slot;
                // The slot from ClientPlayerList is range checked against allPlayerScripts before
                // use, because a bad index would throw and skip the Left call.
                if (__instance.ClientPlayerList != null && __instance.ClientPlayerList.TryGetValue(clientId, out slot)
                    && slot >= 0 && slot < __instance.allPlayerScripts.Length
                    && __instance.allPlayerScripts[slot] != null)
                {
                    Seen.Named(clientId, __instance.allPlayerScripts[slot].playerUsername);
                }
                // Recorded even when no name was found, so the leave time is always kept.
                Seen.Left(clientId, DateTime.UtcNow);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Seen players update failed: " + e.Message); }
        }

        /// <summary>
        /// Copies current usernames of connected players into Seen so a name lookup matches what
        /// the host sees in the lobby.
        /// </summary>
        internal static void RefreshNames()
        {
            foreach (var p in ConnectedPlayers())
                Seen.Named(p.actualClientId, p.playerUsername);
        }

        // The SteamID64 the client authenticated at the socket layer, which it cannot forge. When the
        // lookup fails, bans fall back to the SteamID the client reports. A failure is never cached.
        internal static bool TryGetRealSteamId(ulong clientId, out ulong steamId)
        {
            // A cache hit returns at once; only successes are ever stored there.
            if (SteamIdCache.TryGetValue(clientId, out steamId)) return true;
            string fail;
            // The three-argument overload does the work and says which step failed.
            if (TryGetRealSteamId(clientId, out steamId, out fail))
            {
                SteamIdCache[clientId] = steamId;
                return true;
            }
            // Each failing step is logged once, naming the step.
            if (fail != null && LookupFailures.Add(fail))
                Plugin.Log.LogWarning("Real SteamID lookup failed at step '" + fail + "' (clientId=" + clientId
                    + "). Bans fall back to the SteamID the client reports.");
            return false;
        }

        /// <summary>
        /// Walks NetworkManager to its ConnectionManager, the client-to-transport id map, the
        /// transport's connectedClients entry, and that entry's steamId, falling back to the
        /// entry's connection. Expected non-cases return false with fail left null, so nothing is
        /// logged: not the server, the host's own client id 0, or another transport.
        /// </summary>
        private static bool TryGetRealSteamId(ulong clientId, out ulong steamId, out string fail)
        {
            steamId = 0;
            fail = null;
            try
            {
                var manager = NetworkManager.Singleton;
                // Client id 0 is the server's own client, which is never looked up.
                if (manager == null || !manager.IsServer || clientId == 0) return false;
                var transport = manager.NetworkConfig?.NetworkTransport;
                // Matched by type name, so any other transport returns false with no message.
                if (transport == null || transport.GetType().Name != "FacepunchTransport") return false;
                if (ConnectionManagerField == null) { fail = "NetworkManager.ConnectionManager field missing"; return false; }

                var cm = ConnectionManagerField.GetValue(manager);
                if (cm == null) { fail = "ConnectionManager null"; return false; }
                // Cached from the runtime type of the first ConnectionManager seen.
                if (_clientToTransport == null)
                    _clientToTransport = AccessTools.Field(cm.GetType(), "ClientIdToTransportIdMap");
                // The pattern test also fails when the field was not found, because the
                // null-conditional then yields null.
                if (!(_clientToTransport?.GetValue(cm) is Dictionary<ulong, ulong> map))
                { fail = "ClientIdToTransportIdMap missing (" + (_clientToTransport?.FieldType.Name ?? "no field") + ")"; return false; }
                ulong transportId;
                if (!map.TryGetValue(clientId, out transportId))
                { fail = "clientId not in transport map (" + map.Count + " entries)"; return false; }

                if (_connectedClients == null)
                    _connectedClients = AccessTools.Field(transport.GetType(), "connectedClients");
                // Taken as a non-generic IDictionary so the code works whatever key and value
                // types the transport uses.
                var clients = _connectedClients?.GetValue(transport) as IDictionary;
                if (clients == null)
                { fail = "transport connectedClients missing (" + (_connectedClients?.GetValue(transport)?.GetType().Name ?? (_connectedClients == null ? "no field" : "null")) + ")"; return false; }

                var client = FindClient(clients, transportId);
                if (client == null)
                { fail = "transportId=" + transportId + " not in connectedClients (" + clients.Count + " entries, key type " + KeyTypeName(clients) + ")"; return false; }

                if (_clientSteamId == null)
                    _clientSteamId = AccessTools.Field(client.GetType(), "steamId");
                var sid = _clientSteamId?.GetValue(client);
                // Only a SteamId struct is accepted; any other value type or null ends the lookup
                // with its type name in the message.
                if (sid is SteamId s) steamId = s.Value;
                else { fail = "Client.steamId missing (" + (sid?.GetType().AssemblyQualifiedName ?? "null") + ")"; return false; }
                // A non-zero steamId is the answer; zero falls through to the connection's own
                // identity.
                if (steamId != 0) return true;

                // Client.steamId is 0: read the SteamID from the connection instead.
                if (_clientConnection == null)
                    _clientConnection = AccessTools.Field(client.GetType(), "connection");
                var conn = _clientConnection?.GetValue(client);
                if (!(conn is Connection c)) { fail = "Client.steamId is 0 and Client.connection missing"; return false; }
                return TryGetSteamIdFromConnection(c, out steamId, out fail);
            }
            catch (Exception e)
            {
                fail = "exception " + e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Calls the static Internal object of SteamNetworkingSockets through reflection, invoking
        /// GetConnectionInfo with the connection and an out ConnectionInfo. Only a non-zero SteamID
        /// identity counts as success.
        /// </summary>
        private static bool TryGetSteamIdFromConnection(Connection conn, out ulong steamId, out string fail)
        {
            steamId = 0;
            fail = null;
            try
            {
                var sockets = SocketsInternal?.GetValue(null);
                if (sockets == null || InfoIdentity == null)
                { fail = "SteamNetworkingSockets internals missing (sockets=" + (sockets != null)
                    + ", identity field=" + (InfoIdentity != null) + ")"; return false; }
                if (_getConnectionInfo == null)
                    _getConnectionInfo = AccessTools.Method(sockets.GetType(), "GetConnectionInfo");
                if (_getConnectionInfo == null) { fail = "GetConnectionInfo missing"; return false; }
                // Invoke writes the out parameter back into args[1], which is read after the call.
                var args = new object[] { conn, default(ConnectionInfo) };
                // A result that is not a bool, and a false result, both count as failure.
                if (!(_getConnectionInfo.Invoke(sockets, args) is bool ok && ok))
                { fail = "GetConnectionInfo failed for connection " + conn.Id; return false; }
                var identity = (NetIdentity)InfoIdentity.GetValue(args[1]);
                if (!identity.IsSteamId) { fail = "connection identity is not a SteamID"; return false; }
                var sid = identity.SteamId.Value;
                if (sid == 0) { fail = "connection identity SteamID is 0"; return false; }
                steamId = sid;
                return true;
            }
            catch (Exception e)
            {
                fail = "exception " + e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        // Looks the transport id up directly, then by converting each key, since the key type may differ.
        private static object FindClient(IDictionary clients, ulong transportId)
        {
            // The direct lookup boxes transportId as ulong, which only equals ulong keys. For
            // example, a uint key 7 misses here, but Convert.ToUInt64 in the loop turns it into 7
            // and it matches.
            if (clients.Contains(transportId)) return clients[transportId];
            foreach (DictionaryEntry e in clients)
            {
                // Convert throws for keys that are not numbers or are out of range, such as
                // negative values; those keys are passed over.
                try { if (e.Key != null && Convert.ToUInt64(e.Key) == transportId) return e.Value; }
                catch (Exception) { /* not a numeric key, skip it */ }
            }
            return null;
        }

        /// <summary>
        /// Looks at the first entry only; the result appears only in the failure message.
        /// </summary>
        private static string KeyTypeName(IDictionary clients)
        {
            foreach (DictionaryEntry e in clients) return e.Key?.GetType().Name ?? "null";
            return "empty";
        }

        /// <summary>
        /// Checks run in order: session refusal, then an active saved ban, then the built-in known
        /// list unless the SteamID is exempt. The first hit decides the reason text; within the
        /// known list the last matching entry wins.
        /// </summary>
        private static bool IsBanned(ulong steamId, out string why)
        {
            why = null;
            if (Session.Contains(steamId))
            {
                why = "session";
            }
            else if (Bans.TryGetValue(steamId, out var entry) && BanRules.IsActive(entry, DateTime.UtcNow))
            {
                // For example, a timed ban with note "spam" yields "until <formatted time>
                // (spam)", and a permanent ban without a note yields "permanent".
                why = (entry.UntilUtc.HasValue ? "until " + BanRules.FormatTime(entry.UntilUtc.Value) : "permanent")
                    + (entry.Note.Length > 0 ? " (" + entry.Note + ")" : "");
            }
            else if (!Exempt.ContainsKey(steamId))
            {
                foreach (var known in BanRules.KnownAttackers)
                    if (known.Key == steamId) why = "known attacker (" + known.Value + ")";
            }
            return why != null;
        }

        /// <summary>
        /// Runs after the game's own approval and only ever turns an approval into a refusal; a
        /// request the game already refused is left alone.
        /// </summary>
        private static void ApprovalPostfix(NetworkManager.ConnectionApprovalRequest request,
            NetworkManager.ConnectionApprovalResponse response)
        {
            try
            {
                if (response == null || !response.Approved) return;
                string why = null;
                string basis = null;
                // A client id can be reused, so a cached SteamID from an earlier connection is dropped.
                SteamIdCache.Remove(request.ClientNetworkId);
                // The SteamID the client authenticated at the socket layer is what gets checked; the
                // one it reports is checked too when it differs, or when the real one cannot be read.
                bool haveReal = TryGetRealSteamId(request.ClientNetworkId, out ulong realId);
                // The verified SteamID is tried first. The reported one is checked only when the
                // verified one is unknown or differs, since checking an equal value again would
                // repeat the same test.
                if (haveReal && IsBanned(realId, out why)) basis = "real";
                else if (BanRules.TryParseClaimedSteamId(PayloadText(request.Payload), out ulong claimed)
                    && (!haveReal || claimed != realId)
                    && IsBanned(claimed, out why)) { basis = "reported"; realId = claimed; }
                if (basis == null)
                {
                    Plugin.Log.LogInfo("[BAN] join check clientId=" + request.ClientNetworkId
                        + " real=" + (haveReal ? realId.ToString() : "unknown")
                        + " reported=" + (BanRules.TryParseClaimedSteamId(PayloadText(request.Payload), out var cid) ? cid.ToString() : "none")
                        + ": allowed");
                    return;
                }
                // The client is rejected, so its cached SteamID is discarded.
                SteamIdCache.Remove(request.ClientNetworkId);
                response.Approved = false;
                response.Reason = BannedReason;
                Plugin.Log.LogWarning("[BAN] rejected join steamId=" + realId + " (" + basis + "): " + why);
                Offenders.Sample("BAN-REJECT", "steamId=" + realId + " (" + basis + ") " + why);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ban check on join failed: " + e.Message);
            }
        }

        /// <summary>
        /// Decodes at most the first 128 bytes as ASCII, so a 300-byte payload yields 128
        /// characters. A null or empty payload gives null.
        /// </summary>
        private static string PayloadText(byte[] payload)
        {
            if (payload == null || payload.Length == 0) return null;
            return System.Text.Encoding.ASCII.GetString(payload, 0, Math.Min(payload.Length, 128));
        }

        // Second line when the transport does not carry the SteamID at that stage.
        private static bool NewPlayerValuesPrefix(PlayerControllerB __instance, ulong newPlayerSteamId)
        {
            try
            {
                // This is the RPC a client sends when it joins.
                if (!RpcGuard.IsRemoteExecute(__instance, out var sender)) return true;
                // A client may send join values only for its own slot; a sender index that differs
                // from this player's slot is reported and the call is dropped.
                if (RpcGuard.TryGetSenderIndex(sender, out var senderIndex) && senderIndex != (int)__instance.playerClientId)
                {
                    Offenders.Report(sender, "JOIN-IDENTITY", "sent for player slot " + __instance.playerClientId
                        + ", own slot " + senderIndex);
                    return false;
                }
                // With a verified SteamID, the claim must equal it, and only then is the ban list
                // consulted.
                if (TryGetRealSteamId(sender, out ulong real))
                {
                    // A mismatch between the socket layer identity and the claim is reported as an
                    // offence, banned or not, and the RPC is rejected.
                    if (newPlayerSteamId != real)
                    {
                        Offenders.Report(sender, "JOIN-IDENTITY",
                            "claimed steamId=" + newPlayerSteamId + ", real steamId=" + real);
                        return false;
                    }
                    if (IsBanned(real, out var why))
                    {
                        Plugin.Log.LogWarning("[BAN] removing joining player steamId=" + real + ": " + why);
                        Disconnect(sender);
                        return false;
                    }
                    // Only verified SteamIDs reach the recent list, which later /ban and /unban
                    // lookups rely on.
                    Seen.Joined(sender, real, DateTime.UtcNow);
                }
                else if (IsBanned(newPlayerSteamId, out var why2))
                {
                    Plugin.Log.LogWarning("[BAN] removing joining player steamId=" + newPlayerSteamId + " (reported): " + why2);
                    Disconnect(sender);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Join identity check failed: " + e.Message);
                // On error the RPC runs, so a failed check does not block joins.
                return true;
            }
        }

        // Returns true when the client is removed (or already was).
        internal static bool OnReport(ulong clientId, string rule, out bool trusted)
        {
            // trusted is set before any early return, so the caller sees it even when no kick
            // follows.
            trusted = false;
            try
            {
                var manager = NetworkManager.Singleton;
                // Only the server acts, and the host's own client is never removed.
                if (manager == null || !manager.IsServer || clientId == manager.LocalClientId) return false;
                bool haveReal = TryGetRealSteamId(clientId, out ulong real);
                trusted = haveReal && Settings.Trusted.Contains(real);
                // KickPolicy weighs the rule against the configured kick level, the trusted flag
                // and the Never and Always lists; when it says no, nothing is recorded.
                if (!KickPolicy.ShouldKick(new KickInput
                    {
                        Rule = rule,
                        Level = Plugin.KickLevel.Value,
                        Trusted = trusted,
                        Never = Settings.Never,
                        Always = Settings.Always,
                    })) return false;

                var now = DateTime.UtcNow;
                var duration = Plugin.AutoBanDuration.Value;
                Strike previous = null;
                if (haveReal) Strikes.TryGetValue(real, out previous);
                // The decision is made before the duplicate check below, from the previous strike,
                // the configured duration and the current lobby tag.
                var decision = AutoBanPolicy.Decide(rule, haveReal, duration, previous, _lobby, now);

                var who = haveReal ? real.ToString() : "?";
                // A second report for a client already removed returns true without another
                // strike, ban or kick.
                if (!AutoKicked.Add(clientId)) return true;
                var name = Name(clientId);
                if (haveReal)
                {
                    // Every removal with a verified SteamID refuses that SteamID for the rest of
                    // this lobby, whatever the ban length.
                    Session.Add(real);
                    if (decision.RecordStrike)
                    {
                        // The new strike is built from the previous one, and the file is rewritten
                        // at once.
                        Strikes[real] = StrikeRules.Next(previous, real, Offenders.Clean(name),
                            rule, _lobby, now);
                        SaveStrikes();
                    }
                    // An existing active ban's end time, and whether it is permanent, are combined
                    // by MergeUntil with the new decision's end before the entry is replaced.
                    if (decision.Length != BanLength.Session)
                    {
                        Bans.TryGetValue(real, out var previousBan);
                        var existingActive = BanRules.IsActive(previousBan, now);
                        Bans[real] = new BanEntry
                        {
                            Id = real,
                            UntilUtc = BanRules.MergeUntil(
                                existingActive ? previousBan.UntilUtc : null,
                                existingActive && !previousBan.UntilUtc.HasValue,
                                decision.UntilUtc),
                            Note = Offenders.Clean(name) + " | auto: " + rule + " | " + now.ToString("yyyy-MM-dd"),
                        };
                        Save();
                    }
                    Undo.Push(new UndoEntry { SteamId = real, Name = name, Auto = true,
                        Length = decision.Length });
                }
                var line = "[AUTO-BAN] " + Offenders.Describe(clientId) + " realSteamId=" + who + " rule=" + rule + " ";
                // Without a verified SteamID nothing is stored; the client is only kicked.
                if (!haveReal) line += "(this lobby)";
                else if (decision.SecondOffence)
                    line += "(" + AutoBanPolicy.Describe(duration) + ", second offence; first " + previous.FirstUtc.ToString("yyyy-MM-dd") + ")";
                else if (decision.RecordStrike) line += "(this lobby, first offence)";
                else line += "(this lobby)";
                Plugin.Log.LogWarning(line);
                Offenders.Sample("AUTO-BAN", line);
                if (Plugin.NoticeLevel.Value != NoticeLevel.Off)
                {
                    // A duration is shown only for a second offence whose ban is not permanent.
                    var dur = decision.SecondOffence && duration != AutoBanDuration.Permanent
                        ? AutoBanPolicy.Describe(duration) : null;
                    HostNotice.Write(NoticeFormat.Removed(HostNotice.Safe(name), rule,
                        decision.SecondOffence, dur, haveReal));
                }
                // The kick comes last, after the records are saved and the host is told.
                Kick(clientId);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Auto ban failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Host-only. While the local player is typing, a message that parses as a command is run
        /// instead of sent: the field is cleared, focus released, the typing indicator hidden, and
        /// false skips the original send. Text that is not a command goes through unchanged.
        /// </summary>
        private static bool SubmitChatPrefix(HUDManager __instance)
        {
            try
            {
                var local = GameNetworkManager.Instance?.localPlayerController;
                var field = __instance.chatTextField;
                if (local == null || !local.isTypingChat || field == null || !__instance.IsServer) return true;
                var cmd = BanRules.ParseCommand(field.text);
                // Not a command, so the original sends the text as chat.
                if (cmd == null) return true;
                // The inner try lets a failing command still clear the field, so the command text
                // never reaches chat.
                try
                {
                    Run(cmd);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Chat command /" + cmd.Name + " failed: " + e);
                    HostNotice.Local("/" + cmd.Name + " failed, see the log");
                }
                local.isTypingChat = false;
                field.text = "";
                EventSystem.current?.SetSelectedGameObject(null);
                __instance.typingIndicator.enabled = false;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Chat command failed: " + e);
                return true;
            }
        }

        /// <summary>
        /// A command name not listed here does nothing.
        /// </summary>
        private static void Run(ChatCommand cmd)
        {
            switch (cmd.Name)
            {
                case "kick":
                    // FindTarget has already told the host why no slot was found.
                    if (!FindTarget(cmd.Target, out var kickSlot)) return;
                    var victim = StartOfRound.Instance.allPlayerScripts[kickSlot];
                    // A kicked player with a verified SteamID is refused for the rest of this
                    // lobby through the session set.
                    if (TryGetRealSteamId(victim.actualClientId, out ulong victimSteam)) Session.Add(victimSteam);
                    HostNotice.Local("Kicked " + HostNotice.Safe(victim.playerUsername));
                    Plugin.Log.LogInfo("[KICK] /kick " + Offenders.Describe(victim.actualClientId));
                    StartOfRound.Instance.KickPlayer(kickSlot);
                    break;
                case "ban":
                    BanCommand(cmd);
                    break;
                case "unban":
                    UnbanCommand(cmd.Target);
                    break;
                case "bans":
                    BansCommand();
                    break;
                case "recent":
                    RecentCommand();
                    break;
            }
        }

        // A connected player with this SteamID is banned under it and kicked if still in the lobby.
        // Otherwise an offline player who left, from the recent players list, by name or whole SteamID.
        private static void BanCommand(ChatCommand cmd)
        {
            ulong id;
            string nameForNote;
            ulong? clientId = null;
            // A whole SteamID is banned even if no one with it is known; the note name comes from
            // the recent list and is replaced by the name of a connected player who verifies as
            // that SteamID.
            if (BanRules.TryParseSteamId(cmd.Target, out id))
            {
                nameForNote = Seen.Get(id)?.Name ?? "?";
                foreach (var p in ConnectedPlayers())
                {
                    if (TryGetRealSteamId(p.actualClientId, out ulong real) && real == id)
                    {
                        clientId = p.actualClientId;
                        nameForNote = p.playerUsername;
                    }
                }
            }
            else if (FindTarget(cmd.Target, out var slot, reportNotFound: false))
            {
                var player = StartOfRound.Instance.allPlayerScripts[slot];
                if (!TryGetRealSteamId(player.actualClientId, out id))
                {
                    HostNotice.Local("No Steam ID for this player (LAN?). Use /kick.");
                    return;
                }
                clientId = player.actualClientId;
                nameForNote = player.playerUsername;
            }
            else if (slot == BanRules.TargetAmbiguous)
            {
                return;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(cmd.Target))
                {
                    HostNotice.Local(BanRules.Usage);
                    return;
                }
                // Connected players are excluded here, since they were already searched above.
                if (Seen.Resolve(cmd.Target, false, out var seen) == BanRules.TargetAmbiguous)
                {
                    HostNotice.Local("More than one player who left matches \"" + HostNotice.Safe(cmd.Target) + "\"; type more of the name or use /recent");
                    return;
                }
                if (seen == null)
                {
                    HostNotice.Local("No player matches \"" + HostNotice.Safe(cmd.Target) + "\" (see /recent)");
                    return;
                }
                id = seen.SteamId;
                nameForNote = seen.Name;
            }

            // A manual ban is always permanent, with no end time, and replaces any earlier entry
            // for the SteamID.
            Bans[id] = new BanEntry
            {
                Id = id,
                Note = Offenders.Clean(nameForNote) + " | " + Offenders.Clean(cmd.Reason) + " | " + DateTime.UtcNow.ToString("yyyy-MM-dd"),
            };
            // Removing an exemption puts the SteamID back under the built-in known list as well.
            Exempt.Remove(id);
            Save();
            Undo.Push(new UndoEntry { SteamId = id, Name = nameForNote, Auto = false, Length = BanLength.Permanent });
            HostNotice.Local("Banned " + HostNotice.Safe(nameForNote) + " (" + id + "). /unban last to undo");
            Plugin.Log.LogInfo("[BAN] /ban steamId=" + id + " name=\"" + Offenders.Clean(nameForNote)
                + "\" left=" + (clientId.HasValue ? "false" : "true"));
            // The kick follows the save, so the ban is on disk before the player leaves.
            if (clientId.HasValue) Kick(clientId.Value);
        }

        // Accepts a name for someone seen recently, last (Undo), or a whole SteamID. A name that
        // matches no player is looked up in the ban notes instead.
        private static void UnbanCommand(string target)
        {
            // Trims the target and treats null as empty, which prints the usage text.
            target = (target ?? "").Trim();
            if (target.Length == 0)
            {
                HostNotice.Local(BanRules.Usage);
                return;
            }
            if (string.Equals(target, "last", StringComparison.OrdinalIgnoreCase))
            {
                // PopUndoable is given two checks: whether a SteamID is currently banned and
                // whether it has an offence record.
                var edit = Undo.PopUndoable(id => IsBanned(id, out _), Strikes.ContainsKey);
                if (edit == null)
                {
                    HostNotice.Local("Nothing to undo");
                    return;
                }
                Unban(edit.SteamId, edit.Name, "last");
                return;
            }
            if (BanRules.TryParseSteamId(target, out ulong wanted))
            {
                Unban(wanted, Seen.Get(wanted)?.Name, "steamid");
                return;
            }
            // Names of connected players are refreshed first so a lookup matches their current
            // names.
            RefreshNames();
            var match = Seen.Resolve(target, includeConnected: true, out var seen);
            BanEntry byNote = null;
            // Ban notes are searched only when no seen player matched.
            if (match == BanRules.TargetNotFound) match = BanRules.ResolveBanned(target, Bans.Values, DateTime.UtcNow, out byNote);
            if (match == BanRules.TargetAmbiguous)
            {
                HostNotice.Local("More than one player matches \"" + HostNotice.Safe(target) + "\"; type more of the name or use the SteamID");
                return;
            }
            // A matching player takes priority over a match found in a ban note.
            if (seen != null)
            {
                Unban(seen.SteamId, seen.Name, "name");
                return;
            }
            if (byNote != null)
            {
                Unban(byNote.Id, null, "ban note");
                return;
            }
            HostNotice.Local("No player matches \"" + HostNotice.Safe(target) + "\" (see /recent or /bans)");
        }

        // Clears the ban, any kick this session, and the offence record.
        private static void Unban(ulong steamId, string name, string how)
        {
            // The non-short-circuit | makes Session.Remove run even when Bans.Remove already
            // succeeded.
            bool removed = Bans.Remove(steamId) | Session.Remove(steamId);
            var round = StartOfRound.Instance;
            if (round != null && round.KickedClientIds != null && round.KickedClientIds.Remove(steamId))
                removed = true;
            foreach (var known in BanRules.KnownAttackers)
                if (known.Key == steamId && !Exempt.ContainsKey(steamId))
                {
                    Exempt[steamId] = "unbanned " + DateTime.UtcNow.ToString("yyyy-MM-dd");
                    removed = true;
                }
            // Any strike is removed as well, so a later offence counts as a first one again.
            bool earned = Strikes.Remove(steamId);
            if (earned) SaveStrikes();
            // The ban list is rewritten even when nothing changed.
            Save();
            // A missing name or the placeholder "?" shows the bare SteamID.
            string who = string.IsNullOrEmpty(name) || name == "?" ? steamId.ToString()
                : HostNotice.Safe(name) + " (" + steamId + ")";
            // The offence record note appears only for /unban last.
            if (removed || earned) HostNotice.Local("Unbanned " + who
                + (earned && how == "last" ? ", offence record cleared" : ""));
            else HostNotice.Local(who + " was not banned");
            Plugin.Log.LogInfo("[BAN] /unban " + how + " steamId=" + steamId + " removed=" + removed + " strike cleared=" + earned);
        }

        // Totals, then the first five active bans; the full list stays in the config file.
        private static void BansCommand()
        {
            // Counts active bans by kind and keeps them in dictionary order for the listing; with
            // 8 active bans, 5 lines are shown and then "+3 more in the file".
            var now = DateTime.UtcNow;
            var active = new List<BanEntry>();
            int permanent = 0, timed = 0;
            foreach (var entry in Bans.Values)
            {
                if (!BanRules.IsActive(entry, now)) continue;
                active.Add(entry);
                if (entry.UntilUtc.HasValue) timed++; else permanent++;
            }
            HostNotice.Local(permanent + " permanent, " + timed + " timed, " + Session.Count
                + " this lobby. File: BepInEx/config/LethalGuardPlus.bans.txt");
            for (int i = 0; i < active.Count; i++)
            {
                // At most five entries are printed, so the chat does not overflow.
                if (i >= 5)
                {
                    HostNotice.Local("+" + (active.Count - 5) + " more in the file");
                    break;
                }
                var entry = active[i];
                string until = entry.UntilUtc.HasValue
                    ? " (" + Remaining(entry.UntilUtc.Value - now) + " left)"
                    : "";
                HostNotice.Local(entry.Id + " " + HostNotice.Safe(Shorten(entry.Note)) + until);
            }
        }

        // The recent player list: the only SteamID source for players already gone.
        private static void RecentCommand()
        {
            var now = DateTime.UtcNow;
            // Seen.Recent(5) gives the list, and each line shows name, SteamID and how long ago
            // the player left.
            var list = Seen.Recent(5);
            if (list.Count == 0)
            {
                HostNotice.Local("No one has left this lobby");
                return;
            }
            foreach (var s in list)
                HostNotice.Local(HostNotice.Safe(s.Name) + " " + s.SteamId + " left " + SeenPlayers.Ago(now - s.LeftUtc.Value));
        }

        // Under an hour, whole hours under a day, then whole days.
        private static string Remaining(TimeSpan t)
        {
            // Values are truncated: 30 minutes shows "<1h", 5h30m shows "5h", 49 hours shows "2d".
            if (t < TimeSpan.FromHours(1)) return "<1h";
            if (t < TimeSpan.FromDays(1)) return ((int)t.TotalHours) + "h";
            return ((int)t.TotalDays) + "d";
        }

        /// <summary>
        /// Builds a name per slot, leaving empty, unused and host slots (actualClientId 0) as null
        /// so they cannot be chosen. ResolveTarget returns a slot index or a negative code, and
        /// only a real slot returns true.
        /// </summary>
        private static bool FindTarget(string target, out int slot, bool reportNotFound = true)
        {
            var round = StartOfRound.Instance;
            var names = new string[round.allPlayerScripts.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var p = round.allPlayerScripts[i];
                if (p != null && (p.isPlayerControlled || p.isPlayerDead) && p.actualClientId != 0)
                    names[i] = p.playerUsername;
            }
            slot = BanRules.ResolveTarget(target, names);
            if (slot == BanRules.TargetAmbiguous)
                HostNotice.Local("More than one player matches \"" + HostNotice.Safe(target) + "\"; type more of the name");
            else if (slot < 0 && reportNotFound)
                HostNotice.Local(string.IsNullOrWhiteSpace(target)
                    ? BanRules.Usage
                    : "No player matches \"" + HostNotice.Safe(target) + "\"");
            return slot >= 0;
        }

        /// <summary>
        /// Yields lazily players who are controlled or dead and are not the host, reading
        /// allPlayerScripts as enumeration goes.
        /// </summary>
        private static IEnumerable<PlayerControllerB> ConnectedPlayers()
        {
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) yield break;
            foreach (var p in players)
                if (p != null && (p.isPlayerControlled || p.isPlayerDead) && p.actualClientId != 0)
                    yield return p;
        }

        /// <summary>
        /// Uses the game's KickPlayer when the client holds a controlled or dead slot, so the
        /// game's own kick handling runs; otherwise it disconnects the client directly.
        /// </summary>
        private static void Kick(ulong clientId)
        {
            var round = StartOfRound.Instance;
            if (round != null)
            {
                for (int i = 0; i < round.allPlayerScripts.Length; i++)
                {
                    var p = round.allPlayerScripts[i];
                    if (p.actualClientId == clientId && (p.isPlayerControlled || p.isPlayerDead))
                    {
                        round.KickPlayer(i);
                        return;
                    }
                }
            }
            Disconnect(clientId);
        }

        /// <summary>
        /// Server only, and never client id 0, the server's own client.
        /// </summary>
        private static void Disconnect(ulong clientId)
        {
            var manager = NetworkManager.Singleton;
            if (manager != null && manager.IsServer && clientId != 0)
                manager.DisconnectClient(clientId, BannedReason);
        }

        /// <summary>
        /// Falls back to text like "clientId 7" when no connected player has the id.
        /// </summary>
        private static string Name(ulong clientId)
        {
            foreach (var p in ConnectedPlayers())
                if (p.actualClientId == clientId) return p.playerUsername;
            return "clientId " + clientId;
        }

        private static string Shorten(string s)
        {
            // Notes longer than 40 characters are cut to 40 and "..." is added.
            return s.Length <= 40 ? s : s.Substring(0, 40) + "...";
        }

        /// <summary>
        /// Clears all three persistent collections, then refills them from the two files. A read
        /// error is logged and whatever was parsed before it is kept.
        /// </summary>
        private static void Load()
        {
            Bans.Clear();
            Exempt.Clear();
            Strikes.Clear();
            var now = DateTime.UtcNow;
            try
            {
                if (File.Exists(_file))
                {
                    var lines = File.ReadAllLines(_file);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (!BanRules.TryParseLine(lines[i], out var entry))
                        {
                            // A line that is not understood is not kept, so it is gone after the next save.
                            var trimmed = lines[i].Trim();
                            if (trimmed.Length > 0 && !trimmed.StartsWith("#", StringComparison.Ordinal))
                                Plugin.Log.LogWarning("Ban list line " + (i + 1) + " ignored (not understood; it is removed when the list is next saved): " + BanRules.OneLine(trimmed));
                            continue;
                        }
                        // Exempt lines are kept whatever their end time; other lines only while
                        // active.
                        if (entry.Exempt) Exempt[entry.Id] = entry.Note;
                        // Expired lines are left out of memory; purged from the file on the
                        // next Save().
                        else if (BanRules.IsActive(entry, now)) Bans[entry.Id] = entry;
                    }
                }
                // Logged even when the file does not exist, reporting zero counts.
                Plugin.Log.LogInfo("Ban list: " + Bans.Count + " banned, " + Exempt.Count + " exempt from the known attacker list.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ban list could not be read: " + e.Message);
            }

            try
            {
                if (File.Exists(_strikesFile))
                {
                    bool expired = false;
                    foreach (var line in File.ReadAllLines(_strikesFile))
                        if (StrikeRules.TryParseLine(line, out var strike))
                        {
                            if (StrikeRules.IsExpired(strike, now)) expired = true;
                            else Strikes[strike.Id] = strike;
                        }
                    // Expired strikes were skipped above, so rewriting the file removes them from
                    // disk.
                    if (expired) SaveStrikes();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Offence record could not be read: " + e.Message); }
        }

        /// <summary>
        /// Rewrites the whole file each time: a fixed header, the active bans, then the exemptions.
        /// A write failure is only logged and the in-memory lists stay as they are.
        /// </summary>
        private static void Save()
        {
            try
            {
                var now = DateTime.UtcNow;
                var lines = new List<string>
                {
                    "# LethalGuard+ ban list. One SteamID64 per line, text after # is a note.",
                    "# Lines with until=... (UTC) end by themselves.",
                    "# A line starting with ! exempts that SteamID from the built-in known attacker list.",
                };
                foreach (var entry in Bans.Values)
                    if (BanRules.IsActive(entry, now)) lines.Add(BanRules.FormatLine(entry));
                foreach (var ex in Exempt)
                    lines.Add(BanRules.FormatLine(new BanEntry { Id = ex.Key, Exempt = true, Note = ex.Value }));
                File.WriteAllLines(_file, lines);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ban list could not be saved: " + e.Message);
            }
        }

        /// <summary>
        /// Rewrites the offence record, leaving out strikes that have expired.
        /// </summary>
        private static void SaveStrikes()
        {
            try
            {
                var now = DateTime.UtcNow;
                var lines = new List<string>
                {
                    "# LethalGuard+ offence record (automatic, 30 days). Delete a line to forget it.",
                };
                foreach (var s in Strikes.Values)
                    if (!StrikeRules.IsExpired(s, now)) lines.Add(StrikeRules.FormatLine(s));
                File.WriteAllLines(_strikesFile, lines);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Offence record could not be saved: " + e.Message); }
        }
    }
}
