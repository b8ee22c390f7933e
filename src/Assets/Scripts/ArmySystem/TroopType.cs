/*
 * Ten kinds of troop, ranging from peasant levies and archers to knights and siege.
 */
namespace ArmySystem
{
    public enum TroopType
    {
        PeasantLevy = 0,
        Spearmen = 1,
        Pikemen = 2,
        Archers = 3,
        Crossbowmen = 4,
        LightCavalry = 5,
        MenAtArms = 6,
        Knights = 7,
        Mercenaries = 8,
        Siege = 9
    }
}
