/*
 * Holds the fixed numeric limits as compile-time constants, which C# copies into each place that
 * reads them. The angle, distance and interval limits are floats, while sizes and counts are ints.
 */
namespace LethalGuardPlus
{
    /// <summary>
    /// One stop for every number these rules are built on.
    /// </summary>
    internal static class Limits
    {
        internal const int MaxNameLength = 64;
        internal const int MaxRoomNameLength = 128;
        internal const int MaxRooms = 32;
        internal const int MaxRelayDestinations = 64;

        internal const int MaxFrameSize = 5760;

        internal const float MaxTiltDegrees = 2f;
        internal const float MaxPlaceDistance = 6f;
        internal const float MinPlaceInterval = 0.5f;
        internal const float LeverWatchdogSeconds = 5f;

        internal const int MaxCustomMessageBytes = 65536;
    }
}
