namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Server validation for spawn-flow rpcs. The one-shot kinds are the ones SpawnGuard passes.
    /// </summary>
    internal static class SpawnRules
    {
        /// <summary>
        /// The one-shot kinds: a gift box opened, a haunted mask put on.
        /// </summary>
        public const int Gift = 0;
        public const int Mask = 1;
        public const double KillCooldownSeconds = 2.0;

        /// <summary>Reason non-null when a one shot ServerSpawn with that kind must not spawn anything.</summary>
        public static string CheckOneShot(int kind, bool alreadyUsed, bool heldByOther)
        {
            // Any kind that is not Gift is reported as a mask.
            if (alreadyUsed) return kind != Gift ? "MASK-REPEAT" : "GIFT-REPEAT";
            if (heldByOther) return kind != Gift ? "MASK-NOT-HOLDER" : "GIFT-NOT-HOLDER";
            return null;
        }

        /// <summary>Reason non-null when a DespawnEnemyOnServer for a living enemy must be dropped.</summary>
        public static string CheckDespawnEnemy(bool isEnemy, bool enemyDead)
        {
            // A despawn for something that is not an enemy, or for an enemy that is already dead,
            // is allowed through.
            if (!isEnemy || enemyDead) return null;
            return "ENEMY-DESPAWN";
        }

        /// <summary>Reason non-null when a ServerKill replay must not spawn a body.</summary>
        public static string CheckKill(int ownIndex, int playerId, bool hostSeesDead, double secondsSinceLastKill)
        {
            // Identity is checked before repeat, so a kill sent for another player is always
            // reported as identity.
            if (playerId != ownIndex) return "KILL-IDENTITY";
            // A kill counts as a repeat when it comes within 2 seconds of the last one, even if
            // the host does not yet see the player as dead.
            if (hostSeesDead || secondsSinceLastKill < KillCooldownSeconds) return "KILL-REPEAT";
            return null;
        }

        /// <summary>Reason non-null when an enemy hit RPC is replayed with somebody else's player id.</summary>
        public static string CheckEnemyAttack(int senderIndex, int playerId)
            => playerId == senderIndex ? null : "ENEMY-ATTACK-IDENTITY";
    }
}
