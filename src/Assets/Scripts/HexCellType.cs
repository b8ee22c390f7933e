/// <summary>
/// Terrain kinds for a hex cell, including water, two mountain grades and Custom.
/// </summary>
public enum HexCellType
{
    Grass = 0,
    Water = 1,
    Hill = 2,
    Mountain = 3,
    ImpassableMountain = 4,
    Desert = 5,
    Forest = 6,
    Custom = 7
}
