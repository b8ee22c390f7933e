/*
 * Three allegiances: the player's kingdom, an enemy kingdom and a neutral one.
 */
namespace ArmySystem
{
    public enum Faction
    {
        PlayerKingdom = 0,
        EnemyKingdom = 1,
        NeutralKingdom = 2
    }
}
