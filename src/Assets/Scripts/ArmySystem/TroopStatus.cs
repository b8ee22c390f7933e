/*
 * Lasting troop status; Battle writes Dead or Deserted here when applying results.
 */
namespace ArmySystem
{
    public enum TroopStatus
    {
        Active = 0,
        Deserted = 1,
        Dead = 2
    }
}
