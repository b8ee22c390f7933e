/*
 * Two movement states for an army: standing still or marching.
 */
namespace ArmySystem
{
    public enum MovementState
    {
        Stationary = 0,
        Marching = 1
    }
}
