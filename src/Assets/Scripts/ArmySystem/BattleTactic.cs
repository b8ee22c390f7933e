/*
 * Lists the twelve tactics a side can order for a phase; Battle resets both sides to Hold after
 * every phase.
 */
namespace ArmySystem
{
    public enum BattleTactic
    {
        SkirmishFocus = 0,
        InfantryAssault = 1,
        CavalryCharge = 2,
        AllOutAttack = 3,
        DefensiveLine = 4,
        SkirmishAndRetreat = 5,
        ShieldWall = 6,
        HammerAndAnvil = 7,
        FeintedRetreat = 8,
        OrderedRetreat = 9,
        FullRetreat = 10,
        Hold = 11
    }
}
