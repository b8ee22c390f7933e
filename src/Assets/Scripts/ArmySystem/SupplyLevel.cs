/*
 * Ration levels ordered from half to extra, with normal at value 2.
 */
namespace ArmySystem
{
    public enum SupplyLevel
    {
        halfRations = 0,
        reducedRations = 1,
        normalRations = 2,
        extraRations = 3
    }
}
