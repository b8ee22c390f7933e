using UnityEngine;
using UnityEngine.Tilemaps;
using System.Collections.Generic;
using UnityEngine.UI;

/// <summary>
/// Builds one HexCell for each tile across the five layers. Cells are indexed by tile position and
/// by axial coordinates, then linked to their neighbors.
/// </summary>
public class HexGrid : MonoBehaviour
{
    // References to the five tilemaps
    public Tilemap waterTilemap;
    public Tilemap hillTilemap;
    public Tilemap mountainTilemap;
    public Tilemap impassableMountainTilemap;
    public Tilemap baseTilemap;

    // References to impassable tile sprites
    [Header("Impassable Tile Sprites")]
    public List<TileBase> impassableTiles = new List<TileBase>();

    // Debug options
    public bool showDebugLabels = true;
    public Transform debugLabelsParent;
    public Transform HexCellParent;
    
    // Dictionary to store cells by their tilemap position
    private Dictionary<Vector3Int, HexCell> cellsByPosition = new Dictionary<Vector3Int, HexCell>();
    
    // Dictionary to store cells by their hex coordinates
    private Dictionary<HexCoordinates, HexCell> cellsByCoordinates = new Dictionary<HexCoordinates, HexCell>();
    
    // All cells in the grid
    public List<HexCell> allCells = new List<HexCell>();
    
    // Cells by type for easier access
    public List<HexCell> waterCells = new List<HexCell>();
    public List<HexCell> hillCells = new List<HexCell>();
    public List<HexCell> mountainCells = new List<HexCell>();
    public List<HexCell> impassableMountainCells = new List<HexCell>();
    public List<HexCell> baseCells = new List<HexCell>();
    
    void Awake()
    {
        // Create parent for debug labels if needed
        if (debugLabelsParent == null)
        {
            debugLabelsParent = new GameObject("DebugLabels").transform;
            debugLabelsParent.SetParent(transform);
        }
        
        // create parent for hex cells
        if (HexCellParent == null)
        {
            HexCellParent = new GameObject("HexCells").transform;
            HexCellParent.SetParent(transform);
        }
        
        // Initialize grid if tilemaps are assigned
        if (waterTilemap && hillTilemap && mountainTilemap && impassableMountainTilemap && baseTilemap)
        {
            // The grid is built in Awake so that other components can query it from their Start.
            InitializeGrid();
        }
        else
        {
            Debug.LogError("Missing tilemap references in HexGrid!");
        }
    }
    
    private void InitializeGrid()
    {
        // Clear existing data if any
        cellsByPosition.Clear();
        cellsByCoordinates.Clear();
        allCells.Clear();
        
        waterCells.Clear();
        hillCells.Clear();
        mountainCells.Clear();
        impassableMountainCells.Clear();
        baseCells.Clear();
        
        // Process each tilemap
        ProcessTilemap(waterTilemap, TilemapType.Water, waterCells);
        // If two non-base layers share a position, the later layer's cell replaces the earlier one
        // in both dictionaries. Both cells stay in allCells and in their own lists.
        ProcessTilemap(hillTilemap, TilemapType.Hill, hillCells);
        ProcessTilemap(mountainTilemap, TilemapType.Mountain, mountainCells);
        ProcessTilemap(impassableMountainTilemap, TilemapType.ImpassableMountain, impassableMountainCells);
        // Base must run last. Its skip check relies on cellsByPosition already holding every other
        // layer's cells.
        ProcessTilemap(baseTilemap, TilemapType.Base, baseCells);
        
        // Connect neighbors
        ConnectNeighbors();
        
        Debug.Log($"Initialized hex grid with {allCells.Count} cells");
    }
    
    private void ProcessTilemap(Tilemap tilemap, TilemapType type, List<HexCell> cellList)
    {
        // Get all tiles in the tilemap
        tilemap.CompressBounds();
        // CompressBounds trims cellBounds to the tiles actually present, so the scan skips empty
        // area. The max bounds are exclusive.
        BoundsInt bounds = tilemap.cellBounds;
        
        for (int x = bounds.min.x; x < bounds.max.x; x++)
        {
            for (int y = bounds.min.y; y < bounds.max.y; y++)
            {
                // Only the z = 0 layer of each tilemap is scanned.
                Vector3Int pos = new Vector3Int(x, y, 0);
                
                // Check if there's a tile at this position (a base tile under another layer's tile adds no cell)
                if (tilemap.HasTile(pos) && !(type == TilemapType.Base && cellsByPosition.ContainsKey(pos)))
                {
                    // Get the tile
                    TileBase tile = tilemap.GetTile(pos);
                    
                    // Convert tile position to hex coordinates
                    HexCoordinates coords = ConvertToHexCoordinates(pos);
                    
                    // Create hex cell
                    GameObject cellObj = new GameObject($"HexCell_{type}_{x}_{y}");
                    cellObj.transform.SetParent(HexCellParent);
                    
                    HexCell cell = cellObj.AddComponent<HexCell>();
                    cell.Initialize(type, pos, coords);
                    cell.SetTilemap(tilemap); // Set the tilemap reference
                    
                    // Check if this is an impassable tile based on its sprite
                    if (IsImpassableTile(tile))
                    {
                        // Applied after Initialize, which would otherwise reset isWalkable and
                        // movementCost to the layer defaults.
                        cell.isWalkable = false;
                        cell.movementCost = 0f;
                        Debug.Log($"Marked cell at {coords} as impassable due to specific tile sprite");
                    }
                    
                    // Store in dictionaries
                    cellsByPosition[pos] = cell;
                    cellsByCoordinates[coords] = cell;
                    
                    // Add to lists
                    allCells.Add(cell);
                    cellList.Add(cell);
                    
                    // Create debug label if enabled
                    if (showDebugLabels)
                    {
                        cell.CreateDebugLabel(debugLabelsParent);
                    }
                }
            }
        }
    }
    
    private bool IsImpassableTile(TileBase tile)
    {
        // A null or empty list means no tile is impassable by sprite alone.
        if (tile == null || impassableTiles == null || impassableTiles.Count == 0)
            return false;
            
        // Check if the tile is in our list of impassable tiles
        return impassableTiles.Contains(tile);
    }
    
    private HexCoordinates ConvertToHexCoordinates(Vector3Int tilePos)
    {
        // Offset coordinates (odd rows shifted) to axial coordinates
        
        // Axial coordinates q,r from coordinates
        int q = tilePos.x - (tilePos.y - (tilePos.y & 1)) / 2;
        int r = tilePos.y;
        
        return new HexCoordinates(q, r);
    }
    
    private void ConnectNeighbors()
    {
        // Define the six neighbors in axial coordinates for pointy-top hex grid
        Vector2Int[] neighborOffsets = new Vector2Int[]
        {
            new Vector2Int(1, 0),  // E
            new Vector2Int(0, 1),   // NE
            new Vector2Int(-1, 1),   // NW
            new Vector2Int(-1, 0),    // W
            new Vector2Int(0, -1),  // SW
            new Vector2Int(1, -1)   // SE
        };
        
        // For each cell, find its neighbors
        foreach (HexCell cell in allCells)
        {
            // Offset i is stored as direction i, so the offset order must match HexCell's 0–5
            // direction numbering. For example, the east neighbor of (2,2) is (3,2).
            for (int i = 0; i < 6; i++)
            {
                // Calculate neighbor coordinates
                int neighborQ = cell.coordinates.Q + neighborOffsets[i].x;
                int neighborR = cell.coordinates.R + neighborOffsets[i].y;
                
                HexCoordinates neighborCoords = new HexCoordinates(neighborQ, neighborR);
                
                // Check if a cell exists at these coordinates
                if (cellsByCoordinates.TryGetValue(neighborCoords, out HexCell neighbor))
                {
                    // A neighbor with no cell leaves its slot null, as at the map edge.
                    cell.AddNeighbor(i, neighbor);
                }
            }
        }
    }
    
    public HexCell GetCellAtWorldPosition(Vector3 worldPosition)
    {
        // We'll check all tilemaps to find a matching cell
        Tilemap[] tilemaps = { waterTilemap, hillTilemap, mountainTilemap, impassableMountainTilemap, baseTilemap };
        
        // Try exact match in each tilemap
        foreach (Tilemap tilemap in tilemaps)
        {
            // Layers are tried in the array order. The first layer with a tile at that position,
            // and a recorded cell for it, wins. If none matches, the result is null.
            Vector3Int tilemapPos = tilemap.WorldToCell(worldPosition);
            
            if (tilemap.HasTile(tilemapPos) && cellsByPosition.TryGetValue(tilemapPos, out HexCell cell))
            {
                return cell;
            }
        }

        return null;
    }

    // Method to find a cell by its hex coordinates
    public HexCell GetCellByCoordinates(HexCoordinates coordinates)
    {
        if (cellsByCoordinates.TryGetValue(coordinates, out HexCell cell))
        {
            return cell;
        }
        return null;
    }
}
