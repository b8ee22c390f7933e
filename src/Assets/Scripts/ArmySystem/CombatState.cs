/*
 * Per-troop battle states; only InCombat troops attack, lose morale or earn phase experience.
 */
namespace ArmySystem
{
    public enum CombatState
    {
        None = 0,
        InCombat = 1,
        Retreating = 2,
        Fled = 3,
        Defeated = 4,
        Wounded = 5
    }
}
