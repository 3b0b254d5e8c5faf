/*
 * Tracks players by Steam id across connections. Joined maps a per-connection client id to a Steam
 * id and creates or revives that player's record. Named and Left then find the record through that
 * mapping. After Left removes the mapping, later Named or Left calls for that client id do
 * nothing, while the Steam record stays for Recent and Resolve. When the book is full, eviction
 * removes only players who have left, so connected players are never dropped.
 */
using System;
using System.Collections.Generic;

namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Low-level id book: ClientId to SteamId, SteamId to name plus last seen. Names come late,
    /// so Joined records the id alone and Named fills it in later.
    /// Capped, least recently seen departed players drop first.
    /// </summary>
    internal sealed class SeenPlayers
    {
        /// <summary>
        /// The cap applies to Steam records only. If no record has a leave time, nothing is evicted
        /// and the count can pass it.
        /// </summary>
        public const int Capacity = 200;

        private readonly Dictionary<ulong, SeenPlayer> _bySteam = new Dictionary<ulong, SeenPlayer>();
        private readonly Dictionary<ulong, ulong> _clientToSteam = new Dictionary<ulong, ulong>();

        public void Joined(ulong clientId, ulong steamId, DateTime nowUtc)
        {
            // The mapping is always rewritten, so a reused client id points at the newest Steam
            // id.
            _clientToSteam[clientId] = steamId;
            // A returning player keeps the old record and name. Clearing LeftUtc makes them count
            // as connected again, which excludes them from Recent and, by default, from Resolve.
            if (_bySteam.TryGetValue(steamId, out var p))
            {
                p.JoinedUtc = nowUtc;
                p.LeftUtc = null;
                return;
            }
            // Eviction runs only when a new Steam id is added, never for a returning one.
            if (_bySteam.Count >= Capacity)
                DropOldestLeft();
            // The name stays "?" until a later Named call finds this record through the client
            // mapping.
            _bySteam[steamId] = new SeenPlayer { SteamId = steamId, Name = "?", JoinedUtc = nowUtc };
        }

        public void Named(ulong clientId, string name)
        {
            // Blank names are ignored, as are names for client ids with no current mapping, such
            // as ones that already left.
            if (string.IsNullOrWhiteSpace(name) || !TryGet(clientId, out var p))
                return;
            p.Name = name.Trim();
        }

        public void Left(ulong clientId, DateTime nowUtc)
        {
            if (!TryGet(clientId, out var p))
                return;
            p.LeftUtc = nowUtc;
            // Only the connection mapping goes; the record stays so the player can still be listed
            // or resolved.
            _clientToSteam.Remove(clientId);
        }

        public SeenPlayer Get(ulong steamId)
            => _bySteam.TryGetValue(steamId, out var p) ? p : null;

        /// <summary>
        /// Returns departed players only, newest leave first, cut to count. For example, five
        /// departed players with count 3 gives the three most recent leavers.
        /// </summary>
        public IList<SeenPlayer> Recent(int count)
        {
            var all = new List<SeenPlayer>();
            foreach (var p in _bySteam.Values)
                if (p.LeftUtc != null)
                    all.Add(p);
            all.Sort((a, b) => b.LeftUtc.Value.CompareTo(a.LeftUtc.Value));
            if (all.Count > count)
                all.RemoveRange(count, all.Count - count);
            return all;
        }

        /// <summary>
        /// Resolves a target through BanRules.ResolveTarget over the remembered names.
        /// By default only players who already left are eligible.
        /// </summary>
        public int Resolve(string target, bool includeConnected, out SeenPlayer found)
        {
            found = null;
            // Targets starting with '#' are rejected here before any name lookup.
            if (string.IsNullOrWhiteSpace(target) || target.Trim().StartsWith("#", StringComparison.Ordinal))
                return BanRules.TargetNotFound;
            // Pool and names are filled in the same order, so the index from ResolveTarget picks
            // the matching record. Negative results pass through unchanged.
            var pool = new List<SeenPlayer>();
            var names = new List<string>();
            foreach (var p in _bySteam.Values)
            {
                if (p.LeftUtc == null && !includeConnected)
                    continue;
                pool.Add(p);
                names.Add(p.Name);
            }
            int i = BanRules.ResolveTarget(target, names);
            if (i < 0)
                return i;
            found = pool[i];
            return 0;
        }

        public void Clear()
        {
            _bySteam.Clear();
            _clientToSteam.Clear();
        }

        /// <summary>Short relative age: 5m ago, 3h ago, 12d ago.</summary>
        public static string Ago(TimeSpan t)
        {
            // The value is truncated at each step: 90 minutes gives "1h ago", 47 hours stays "47h
            // ago", and 50 hours gives "2d ago".
            if (t < TimeSpan.FromMinutes(1)) return "<1m ago";
            if (t < TimeSpan.FromHours(1)) return (int)t.TotalMinutes + "m ago";
            if (t < TimeSpan.FromHours(48)) return (int)t.TotalHours + "h ago";
            return (int)t.TotalDays + "d ago";
        }

        private bool TryGet(ulong clientId, out SeenPlayer p)
        {
            p = null;
            // Returns false when either the client mapping or the Steam record is missing.
            return _clientToSteam.TryGetValue(clientId, out var steam)
                   && _bySteam.TryGetValue(steam, out p);
        }

        /// <summary>
        /// Picks the record with the earliest LeftUtc; records still connected are skipped.
        /// </summary>
        private void DropOldestLeft()
        {
            SeenPlayer oldest = null;
            foreach (var p in _bySteam.Values)
                if (p.LeftUtc != null && (oldest == null || p.LeftUtc.Value < oldest.LeftUtc.Value))
                    oldest = p;
            if (oldest != null)
                _bySteam.Remove(oldest.SteamId);
        }
    }
}
