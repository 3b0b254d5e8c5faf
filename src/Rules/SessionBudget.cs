using System.Text;

namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Soft then hard cap on the log file size. Past the soft cap only important lines
    /// are still written; past the hard cap nothing at all.
    /// </summary>
    internal sealed class SessionBudget
    {
        /// <summary>
        /// Byte counts are UTF-8 sizes of the returned text, so a multi-byte name costs more than
        /// its character count.
        /// </summary>
        private readonly long _soft;
        private readonly long _hard;
        private long _used;
        private bool _softNoted;
        private bool _stopped;

        public SessionBudget(long soft, long hard)
        {
            _soft = soft;
            _hard = hard;
        }

        public long Dropped { get; private set; }

        /// <summary>
        /// Returns the text that should be written or null when nothing should be written.
        /// The returned text may carry one extra note line right after the soft limit is reached.
        /// </summary>
        public string Take(string text, bool important, string stamp)
        {
            if (_stopped)
            {
                Dropped++;
                return null;
            }

            long bytes = Encoding.UTF8.GetByteCount(text);
            // Under the soft cap every line is written, important or not.
            if (_used + bytes <= _soft)
            {
                _used += bytes;
                return text;
            }

            string note = null;
            // The note is written once. Its bytes are charged even when it is returned together
            // with a line.
            if (!_softNoted)
            {
                _softNoted = true;
                note = "[" + stamp + "] log limit reached: from now on only first, certain and ban lines are written\r\n";
                _used += Encoding.UTF8.GetByteCount(note);
            }

            // Past the soft cap an unimportant line is dropped, and only the one-time note, or
            // null, is returned.
            if (!important)
            {
                Dropped++;
                return note;
            }

            // The hard-limit message is returned but not charged, and after it every call returns
            // null.
            if (_used + bytes > _hard)
            {
                _stopped = true;
                Dropped++;
                return note + "[" + stamp + "] log hard limit reached (" + Dropped + " lines dropped)\r\n";
            }

            _used += bytes;
            return note + text;
        }
    }
}
