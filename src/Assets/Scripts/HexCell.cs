/*
 * Represents one tile of the hex map as a component. HexGrid creates one per occupied tile, calls
 * Initialize to stamp terrain defaults from the tilemap layer, then calls SetTilemap, and later
 * fills the six-slot neighbor array through AddNeighbor. Terrain fields are public and can be
 * overwritten after Initialize, as HexGrid does for impassable sprites. Highlighting, labels and
 * the info panel read the stored tilemap and tilemapPosition, so SetTilemap must run before them.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using System.Collections.Generic;

public class HexCell : MonoBehaviour
{
    // Properties
    public HexCoordinates coordinates;
    public bool isWalkable = true;
    public float movementCost = 1f;
    public TilemapType tilemapType;
    public Vector3Int tilemapPosition;
    public int elevation;
    public HexCellType cellType;
    public bool isRevealed;
    public int defenseBonus;
    
    // Neighbors array (used for grid connections)
    public HexCell[] neighbors = new HexCell[6];
    
    // Reference to the tilemap this cell belongs to
    private Tilemap associatedTilemap;
    
    // Initialize the cell with basic properties
    public void Initialize(TilemapType type, Vector3Int tilePos, HexCoordinates coords)
    {
        // Position data is set before the terrain defaults. Any change a caller makes to
        // isWalkable or movementCost has to come after this call, or it is overwritten.
        tilemapType = type;
        tilemapPosition = tilePos;
        coordinates = coords;

        // Set default properties based on tile type
        SetDefaultPropertiesForType(type);
    }
    
    /// <summary>
    /// Maps the layer to terrain stats. TilemapType.Base and any type not listed share the default
    /// branch and become walkable Grass with cost 1, elevation 0 and no defense bonus.
    /// </summary>
    private void SetDefaultPropertiesForType(TilemapType type)
    {
        switch (type)
        {
            case TilemapType.Water:
                cellType = HexCellType.Water;
                isWalkable = false;
                movementCost = 2f;
                elevation = 0;
                break;
                
            case TilemapType.Hill:
                cellType = HexCellType.Hill;
                isWalkable = true;
                movementCost = 1.5f;
                defenseBonus = 1;
                elevation = 1;
                break;
                
            case TilemapType.Mountain:
                cellType = HexCellType.Mountain;
                isWalkable = true;
                movementCost = 2f;
                defenseBonus = 2;
                elevation = 2;
                break;

            // Blocked terrain gets cost 0 with isWalkable false. GetWalkableNeighbors filters on
            // walkability, not on cost.
            case TilemapType.ImpassableMountain:
                cellType = HexCellType.ImpassableMountain;
                isWalkable = false;
                movementCost = 0f;
                defenseBonus = 0;
                elevation = 3;
                break;
                
            case TilemapType.Base:
            default:
                cellType = HexCellType.Grass;
                isWalkable = true;
                movementCost = 1f;
                defenseBonus = 0;
                elevation = 0;
                break;
        }
    }
    
    public void SetTilemap(Tilemap tilemap)
    {
        associatedTilemap = tilemap;
    }
    
    public Tilemap GetTilemap()
    {
        return associatedTilemap;
    }
    
    // Add neighbor in a specific direction (0-5)
    // 0 = East, 1 = Northeast, 2 = Northwest, 3 = West, 4 = Southwest, 5 = Southeast
    public void AddNeighbor(int direction, HexCell neighbor)
    {
        // Direction indexes match the offset order in HexGrid.ConnectNeighbors, so slot i holds
        // the neighbor at offset i. An out-of-range direction is logged and ignored rather than
        // thrown.
        if (direction >= 0 && direction < 6)
        {
            neighbors[direction] = neighbor;
        }
        else
        {
            Debug.LogError($"Invalid neighbor direction: {direction}");
        }
    }
    
    // Get neighbor in a specific direction
    public HexCell GetNeighbor(int direction)
    {
        if (direction >= 0 && direction < 6)
        {
            return neighbors[direction];
        }
        // An out-of-range direction yields null, just like a direction with no neighbor.
        return null;
    }
    
    // Get all neighbors (entries may be null)
    public HexCell[] GetAllNeighbors()
    {
        // Returns the array itself, so a caller writing into it changes this cell's links.
        return neighbors;
    }
    
    // Get all walkable neighbors
    public List<HexCell> GetWalkableNeighbors()
    {
        List<HexCell> walkableNeighbors = new List<HexCell>();
        
        for (int i = 0; i < 6; i++)
        {
            // Null slots at the map edge and cells with isWalkable false are skipped. The result
            // keeps direction order and is a new list on each call, empty if no neighbor
            // qualifies.
            if (neighbors[i] != null && neighbors[i].isWalkable)
            {
                walkableNeighbors.Add(neighbors[i]);
            }
        }
        
        return walkableNeighbors;
    }
    
    // Visualize this cell (could be used for highlighting)
    public void HighlightCell(bool highlight)
    {
        if (associatedTilemap != null)
        {
            // Tiles normally carry a color-lock flag that makes SetColor do nothing, so the flags
            // are cleared first. With no tilemap set, the method does nothing.
            associatedTilemap.SetTileFlags(tilemapPosition, TileFlags.None);
            
            // Simple highlight by changing color
            if (highlight)
            {
                associatedTilemap.SetColor(tilemapPosition, new Color(1f, 1f, 0.5f, 1f));
            }
            else
            {
                associatedTilemap.SetColor(tilemapPosition, Color.white);
            }
        }
    }
    
    // Debug function to create text display of coordinates
    public void CreateDebugLabel(Transform parent)
    {
        GameObject labelObj = new GameObject("CellLabel");
        labelObj.transform.SetParent(parent);
        
        // Position above the cell
        Vector3 worldPos = associatedTilemap.CellToWorld(tilemapPosition);
        // Places the label half a unit along x and y from the point CellToWorld returns. This
        // needs SetTilemap to have run, since associatedTilemap is used without a check.
        labelObj.transform.position = worldPos + new Vector3(0.5f, 0.5f, 0);
        
        // Add text component
        TextMesh textMesh = labelObj.AddComponent<TextMesh>();
        textMesh.text = coordinates.ToString();
        textMesh.fontSize = 4;
        textMesh.alignment = TextAlignment.Center;
        textMesh.anchor = TextAnchor.MiddleCenter;
        textMesh.color = Color.black;
        
        // Scale the text to be appropriate size
        labelObj.transform.localScale = new Vector3(0.1f, 0.1f, 1f);
    }
}
