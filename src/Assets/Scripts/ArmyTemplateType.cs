/// <summary>
/// Nine army composition presets, from balanced and elite to militia, raiding and siege forces.
/// </summary>
public enum ArmyTemplateType
{
    Balanced = 0,
    CavalryHeavy = 1,
    InfantryHeavy = 2,
    ArcherHeavy = 3,
    Elite = 4,
    Militia = 5,
    Mercenary = 6,
    Raiding = 7,
    Siege = 8
}
