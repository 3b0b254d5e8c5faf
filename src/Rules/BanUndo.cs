/*
 * Keeps a bounded stack of recent bans. Push adds at the top and drops the oldest entry past
 * Capacity, while both pops remove entries from the top until one passes a check the caller gives.
 * Entries that fail that check are removed for good, so stale bans are used up on the way to one
 * that can still be undone.
 */
using System;
using System.Collections.Generic;

namespace LethalGuardPlus.Rules
{
    internal sealed class UndoEntry
    {
        public ulong SteamId { get; set; }
        public string Name { get; set; }
        public BanLength Length { get; set; }
        public bool Auto { get; set; }
    }

    // The most recent bans, newest last, so they can be taken back in order.
    internal sealed class BanUndo
    {
        public const int Capacity = 50;

        readonly List<UndoEntry> _stack = new List<UndoEntry>();

        public int Count
        {
            get { return _stack.Count; }
        }

        public void Push(UndoEntry e)
        {
            _stack.Add(e);
            // The 51st push removes index 0, the oldest entry, leaving 50.
            if (_stack.Count > Capacity) _stack.RemoveAt(0);
        }

        public UndoEntry PopUndoable(Func<ulong, bool> isBanned, Func<ulong, bool> hasStrike)
        {
            // An entry can be undone while its ID is still banned, or, for an automatic ban, while
            // its strike still exists.
            return Pop(e => isBanned(e.SteamId) || (e.Auto && hasStrike(e.SteamId)));
        }

        public UndoEntry PopActive(Func<ulong, bool> isStillBanned)
        {
            return Pop(e => isStillBanned(e.SteamId));
        }

        // Discards entries from the top until one passes keep.
        UndoEntry Pop(Func<UndoEntry, bool> keep)
        {
            while (_stack.Count > 0)
            {
                UndoEntry top = _stack[_stack.Count - 1];
                _stack.RemoveAt(_stack.Count - 1);
                // Entries skipped here are already removed and will not be offered again; an
                // emptied stack gives null.
                if (keep(top)) return top;
            }
            return null;
        }
    }
}
