/*
 * Pure checks for ship interactions, each deciding from values the caller passes in.
 * CheckPlacement runs its rules in a fixed order and returns the name of the first one broken, and
 * TiltDegrees supplies the angle that one of those rules compares. The lever, game-start and
 * end-game checks are single boolean or identity tests. No state is kept, so calls may come in any
 * order.
 */
using System;
using System.Numerics;

namespace LethalGuardPlus.Rules
{
    // Plain checks on ship interactions; every input is passed in, so nothing here needs a running game.
    internal static class AntiGriefRules
    {
        // Returns null when the placement is acceptable, otherwise the rule it broke.
        public static string CheckPlacement(in PlacementInput p, in PlacementLimits l)
        {
            // The first failing test decides the reported rule name, so a placement that breaks
            // several rules is reported by the earliest one in this list.
            if (p.PlayerWhoMoved != p.SenderIndex) return "FURNITURE-IDENTITY";
            if (p.SenderDead) return "FURNITURE-DEAD";
            if (!p.ShipIdle) return "FURNITURE-NOT-IDLE";
            // Written as !(x <= limit) so that a NaN tilt fails the check, since every comparison
            // with NaN is false; the distance test below works the same way.
            if (!(p.TiltDegrees <= l.MaxTiltDegrees)) return "FURNITURE-ANGLE";
            if (!(p.Distance <= l.MaxDistance)) return "FURNITURE-DISTANCE";
            if (p.IsTerminal && !p.TerminalInsideRoom) return "FURNITURE-TERMINAL-ROOM";
            if (p.TooSoon) return "FURNITURE-RATE";
            return null;
        }

        // Angle in degrees between the placed object's up axis and world up.
        public static float TiltDegrees(Quaternion newRotation, Quaternion meshRotation)
        {
            // Removing the mesh's own rotation leaves only the rotation the placement applied, so
            // a mesh that is modelled sideways is not counted as tilted.
            Quaternion rotation = newRotation * Quaternion.Inverse(meshRotation);
            Vector3 up = Vector3.Transform(Vector3.UnitY, rotation);
            double horizontal = Math.Sqrt((double)up.X * up.X + (double)up.Z * up.Z);
            // Atan2 of the horizontal length against Y gives 0 for up (0,1,0), 90 for up (1,0,0)
            // and 180 for up (0,-1,0), whatever the direction of the lean.
            return (float)(Math.Atan2(horizontal, up.Y) * 180.0 / Math.PI);
        }

        public static bool CanClientStartGame(bool gameHasStarted)
        {
            // Returns the flag unchanged, so a start request from a client is accepted only once
            // the game is already marked as started.
            return gameHasStarted;
        }

        public static bool IsLeverEffectValid(bool leverPulled, in ShipState s)
        {
            // Before the game has started, neither pulling nor releasing the lever is accepted.
            if (!s.GameHasStarted) return false;
            if (leverPulled)
                return s.InShipPhase && !s.TravellingToNewLevel && !s.BeganLoadingNewLevel;
            // A release is accepted only while landed and not already leaving; a pull is accepted
            // only in ship phase with no level travel or loading under way.
            return s.ShipHasLanded && !s.ShipIsLeaving;
        }

        public static bool ShouldResetLever(bool inShipPhase, bool beganLoadingNewLevel, bool leverHasBeenPulled)
        {
            return inShipPhase && !beganLoadingNewLevel && leverHasBeenPulled;
        }

        public static string CheckEndGame(int senderIndex, int playerClientId)
        {
            // Returns null when the requester is the player whose game is ending, and otherwise
            // the rule name.
            if (senderIndex == playerClientId) return null;
            return "ENDGAME-IDENTITY";
        }
    }
}
