/*
 * Keeps one static, process-wide table of which faction pairs are at war, stored in both orders,
 * and answers queries against it. A faction is never at war with itself, and a pair missing from
 * the table counts as peace.
 */
using System.Collections.Generic;

namespace ArmySystem
{
    public static class FactionRelations
    {
        // Store war states between factions
        private static Dictionary<(Faction, Faction), bool> warRelations = new Dictionary<(Faction, Faction), bool>()
        {
            { (Faction.PlayerKingdom, Faction.EnemyKingdom), true },
            { (Faction.EnemyKingdom, Faction.PlayerKingdom), true },
            { (Faction.PlayerKingdom, Faction.NeutralKingdom), false },
            { (Faction.NeutralKingdom, Faction.PlayerKingdom), false },
            { (Faction.EnemyKingdom, Faction.NeutralKingdom), false },
            { (Faction.NeutralKingdom, Faction.EnemyKingdom), false }
        };

        public static bool AreFactionsAtWar(Faction faction1, Faction faction2)
        {
            if (faction1 == faction2) return false;
            
            var key = (faction1, faction2);
            // The ordered key is tried first; its stored value wins even if the reverse entry
            // differs.
            if (warRelations.ContainsKey(key))
                return warRelations[key];
                
            // If not explicitly set, be at peace
            key = (faction2, faction1);
            // Covers pairs stored in one direction only; if neither order is present the result is
            // false.
            return warRelations.ContainsKey(key) && warRelations[key];
        }

        // Method to declare war
        public static void SetWarStatus(Faction faction1, Faction faction2, bool atWar)
        {
            // Both orders are written so lookups agree whichever faction is passed first.
            warRelations[(faction1, faction2)] = atWar;
            warRelations[(faction2, faction1)] = atWar;
        }
    }
}
