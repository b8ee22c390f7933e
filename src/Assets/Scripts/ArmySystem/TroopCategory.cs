/*
 * Broad troop roles; Battle runs tactic behaviour only for infantry, cavalry and skirmishers.
 */
namespace ArmySystem
{
    public enum TroopCategory
    {
        Infantry = 0,
        Cavalry = 1,
        Skirmisher = 2,
        NonCombat = 3
    }
}
