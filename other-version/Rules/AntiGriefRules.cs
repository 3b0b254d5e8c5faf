namespace LethalGuardPlus.Rules
{
    using System;
    using System.Numerics;

    /// <summary>
    /// Pure anti-grief decisions, no Unity types in signatures.
    /// </summary>
    internal static class AntiGriefRules
    {
        /// <summary>Placement checks in order. Null when legal, else a diagnostic code.</summary>
        public static string CheckPlacement(in PlacementInput p, in PlacementLimits l)
        {
            // Placement packets carry no sender: identity is taken from the RPC's own sender.
            if (p.PlayerWhoMoved != p.SenderIndex) return "FURNITURE-IDENTITY";

            // The identity check comes first, so a forged packet is reported as an identity fault
            // whatever else is wrong with it.
            if (p.SenderDead) return "FURNITURE-DEAD";
            if (!p.ShipIdle) return "FURNITURE-NOT-IDLE";

            // Written as a negated "<=" so a NaN tilt or distance fails the check, because every
            // comparison with NaN is false.
            if (!(p.TiltDegrees <= l.MaxTiltDegrees)) return "FURNITURE-ANGLE";
            if (!(p.Distance <= l.MaxDistance)) return "FURNITURE-DISTANCE";
            if (p.IsTerminal && !p.TerminalInsideRoom) return "FURNITURE-TERMINAL-ROOM";
            if (p.TooSoon) return "FURNITURE-RATE";

            return null;
        }

        /// <summary>
        /// Tilt of the final rotation's up axis in degrees, between 0 and 180, with the mesh rotation
        /// undone first.
        /// </summary>
        public static float TiltDegrees(Quaternion newRotation, Quaternion meshRotation)
        {
            // Undo the mesh rotation, then rotate the up axis.
            Quaternion upright = newRotation * Quaternion.Inverse(meshRotation);
            Vector3 up = Vector3.Transform(Vector3.UnitY, upright);
            // atan2 of the horizontal length against the vertical component.
            return (float)(Math.Atan2(Math.Sqrt((double)up.X * up.X + (double)up.Z * up.Z), up.Y)
                           * 180.0 / Math.PI);
        }

        /// <summary>
        /// Lever gate for a client start request.
        /// </summary>
        public static bool CanClientStartGame(bool gameHasStarted) => gameHasStarted;

        /// <summary>
        /// Host gate at the lever toggle: only once the game has started; a pull only while in orbit
        /// and not travelling or loading, a release only once landed and not leaving.
        /// </summary>
        public static bool IsLeverEffectValid(bool leverPulled, in ShipState s)
        {
            // Both directions are refused before the game starts.
            if (!s.GameHasStarted) return false; // whole handler requires a started game
            // Pulled means a departure; released means a return, which needs the ship to be on the
            // ground.
            if (leverPulled) {
                return s.InShipPhase && !s.TravellingToNewLevel && !s.BeganLoadingNewLevel;
            }
            return s.ShipHasLanded && !s.ShipIsLeaving;
        }

        /// <summary>Whether the lever is reset: in orbit, not loading, and pulled.</summary>
        public static bool ShouldResetLever(bool inShipPhase, bool beganLoadingNewLevel,
                                            bool leverHasBeenPulled)
            => inShipPhase && !beganLoadingNewLevel && leverHasBeenPulled;

        // ---- EndGameServerRpc ----

        /// <summary>EndGameServerRpc sender-identity gate.</summary>
        public static string CheckEndGame(int senderIndex, int playerClientId)
            => senderIndex == playerClientId ? null : "ENDGAME-IDENTITY";
    }
}
