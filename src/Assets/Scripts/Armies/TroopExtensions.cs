/*
 * Maps each TroopType to the TroopCategory used for battle grouping. Siege is the only type mapped
 * to NonCombat, which is what BattleArmy uses to leave units out of battle.
 */
using UnityEngine;

namespace ArmySystem
{
    public static class TroopTypeExtensions
    {
        public static TroopCategory GetCategory(this TroopType troopType)
        {
            switch (troopType)
            {
                case TroopType.PeasantLevy:
                case TroopType.Spearmen:
                case TroopType.Pikemen:
                case TroopType.MenAtArms:
                case TroopType.Mercenaries:
                    return TroopCategory.Infantry;

                case TroopType.LightCavalry:
                case TroopType.Knights:
                    return TroopCategory.Cavalry;

                case TroopType.Archers:
                case TroopType.Crossbowmen:
                    return TroopCategory.Skirmisher;

                case TroopType.Siege:
                    return TroopCategory.NonCombat;

                // Any type without a case here counts as Infantry, so it is kept in battle and
                // treated as infantry.
                default:
                    return TroopCategory.Infantry;
            }
        }
    }
}
