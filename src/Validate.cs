/*
 * Value checks shared by the host and client guards: each method returns null for an acceptable
 * value or a short reason used in the log line, and Short trims long values for those lines.
 */
using Dissonance.Audio.Codecs;

namespace LethalGuardPlus
{
    internal static class Validate
    {
        /// <summary>
        /// Exact matches only; 44100, for example, is rejected.
        /// </summary>
        private static readonly int[] SampleRates = { 8000, 12000, 16000, 24000, 48000 };

        public static string Codec(byte codec, uint frameSize, int sampleRate)
        {
            // Any codec byte above the Opus enum value is rejected.
            if (codec > (byte)Dissonance.Audio.Codecs.Codec.Opus)
            {
                return $"unknown codec={codec}";
            }
            if (frameSize == 0 || frameSize > Limits.MaxFrameSize)
            {
                // 0 is the one that actually breaks the game: Dissonance divides by zero
                return $"FrameSize={frameSize} (limit {Limits.MaxFrameSize})";
            }
            if (System.Array.IndexOf(SampleRates, sampleRate) < 0)
            {
                return $"SampleRate={sampleRate}";
            }
            return null;
        }

        public static string Name(string name)
        {
            if (name == null)
            {
                return "name is null";
            }
            if (name.Length > Limits.MaxNameLength)
            {
                return $"name is {name.Length} characters (limit {Limits.MaxNameLength}): {Short(name)}";
            }
            return null;
        }

        // trims long values for log lines
        public static string Short(string s)
        {
            if (s == null) { return "null"; }
            // Example: a 50-character name becomes its first 40 characters followed by "…(+10)".
            return s.Length <= 40 ? s : s.Substring(0, 40) + $"…(+{s.Length - 40})";
        }
    }
}
