using System;

namespace LethalGuardPlus.Rules
{
    // Pure decisions for the log file's shape and bound.
    internal static class LogPolicy
    {
        // Sample lines are the only ones carrying a payload copy: caps the
        // log's size and how much packet content a recorded session keeps,
        // whatever the traffic volume.
        public const int MaxSampleLinesPerTag = 200;

        // Sample lines only exist when sampling is on, and are capped per tag.
        public static bool ShouldWriteSample(string tag, bool logSamples, int writtenForTag)
        {
            // Only lines tagged "-SAMPLE" are gated; every other tag, and a null tag, is always
            // written.
            if (tag == null || !tag.EndsWith("-SAMPLE")) return true;
            return logSamples && writtenForTag < MaxSampleLinesPerTag;
        }

        // "Key=Value" line for the advanced logging, with the one
        // transformation: TrustedPlayers is log-safe as a count only.
        public static string AdvancedLine(string key, string value)
        {
            if (key == "TrustedPlayers")
                return $"TrustedPlayers={KickPolicy.ParseSteamIds(value, null).Count} ids";
            return key + "=" + value;
        }
    }
}
