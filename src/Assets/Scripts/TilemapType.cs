/// <summary>
/// Tilemap layers for water, hills, mountains, structures and the base.
/// </summary>
public enum TilemapType
{
    Water = 0,
    Hill = 1,
    Mountain = 2,
    ImpassableMountain = 3,
    Structure = 4,
    Base = 5
}
