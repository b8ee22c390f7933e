using UnityEngine;
using UnityEngine.Tilemaps;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Single persistent manager that spawns a random number of enemy armies shortly after start. It
/// tracks each army as a GameObject and as an Army, in two lists.
/// </summary>
public class EnemyArmyManager : MonoBehaviour
{
    [Header("Enemy Army Configuration")]
    public GameObject enemyArmyPrefab;
    public Transform gridTransform; // Parent transform for enemy armies
    public HexGrid hexGrid; // Reference to the hex grid
    
    [Header("Spawn Configuration")]
    public TileBase spawnLocationTile; // The tile type where enemies can spawn (e.g., ruins, outposts)
    public int maxSpawnDistance = 2; // Maximum hex distance from spawn location
    public int minEnemyArmies = 3;
    public int maxEnemyArmies = 8;
    
    [Header("Enemy Names Pool")]
    public List<string> enemyArmyNames = new List<string>
    {
        "Marauding Warband", "Iron Wolves", "Black Banner Company", "Northern Reavers",
        "Bloody Deserters", "Mountain Bandits", "Robber Barons", "Tangiri Riders"
    };
    
    // Static instance for singleton pattern
    public static EnemyArmyManager Instance { get; private set; }
    
    // List to track spawned enemy armies
    private List<GameObject> enemyArmies = new List<GameObject>();
    /// <summary>
    /// Parallel to enemyArmies: index i in both lists refers to the same army. Lookups and removals
    /// rely on that pairing.
    /// </summary>
    private List<ArmySystem.Army> enemyArmyComponents = new List<ArmySystem.Army>();
    
    /// <summary>
    /// The first instance survives scene loads. Any later instance destroys its own GameObject,
    /// including anything else attached to it.
    /// </summary>
    void Awake()
    {
        // Set up singleton
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
    
    void Start()
    {
        // Wait briefly to ensure HexGrid is initialized
        Invoke(nameof(SpawnEnemyArmies), 0.1f);
    }
    
    public void SpawnEnemyArmies()
    {
        if (enemyArmyPrefab == null)
        {
            Debug.LogError("Enemy Army Prefab not assigned!");
            return;
        }
        
        if (hexGrid == null)
        {
            Debug.LogError("HexGrid reference not assigned!");
            return;
        }
        
        if (gridTransform == null)
        {
            Debug.LogError("Grid Transform reference not assigned!");
            return;
        }
        
        // Find valid spawn locations
        List<HexCell> spawnCells = FindSpawnLocations();
        
        if (spawnCells.Count == 0)
        {
            Debug.LogWarning("No valid spawn locations found for enemy armies!");
            return;
        }
        
        // Spawn enemy armies
        int armiesToSpawn = Mathf.Min(Random.Range(minEnemyArmies, maxEnemyArmies + 1), spawnCells.Count);
        
        for (int i = 0; i < armiesToSpawn; i++)
        {
            // Select a random spawn cell
            HexCell spawnCell = spawnCells[Random.Range(0, spawnCells.Count)];
            // Removing the picked cell keeps two armies from starting on the same hex.
            spawnCells.Remove(spawnCell); // Remove to avoid duplicate spawns
            
            SpawnEnemyArmy(spawnCell);
        }
        
        Debug.Log($"Spawned {armiesToSpawn} enemy armies");
    }
    
    /// <summary>
    /// With no spawn tile set, every walkable cell qualifies. Otherwise it is every walkable cell
    /// within maxSpawnDistance steps of a matching tile, with each cell listed once even where
    /// areas overlap.
    /// </summary>
    private List<HexCell> FindSpawnLocations()
    {
        List<HexCell> validSpawnCells = new List<HexCell>();
        
        if (spawnLocationTile == null)
        {
            // If no specific tile set, use any walkable cells
            Debug.LogWarning("Spawn location tile not set, using random walkable cells");
            validSpawnCells = hexGrid.allCells
                .Where(cell => cell.isWalkable)
                .ToList();
            return validSpawnCells;
        }
        
        // Find all cells with the spawn location tile
        List<HexCell> potentialSpawnPoints = new List<HexCell>();
        
        foreach (HexCell cell in hexGrid.allCells)
        {
            Tilemap tilemap = cell.GetTilemap();
            if (tilemap != null)
            {
                var tile = tilemap.GetTile(cell.tilemapPosition);
                if (tile == spawnLocationTile)
                {
                    potentialSpawnPoints.Add(cell);
                }
            }
        }
        
        // For each spawn point, find cells within spawn distance
        foreach (HexCell spawnPoint in potentialSpawnPoints)
        {
            // Distance 0 is the spawn tile's own cell, so it counts too when walkable.
            for (int distance = 0; distance <= maxSpawnDistance; distance++)
            {
                List<HexCell> nearbyCells = GetCellsAtDistance(spawnPoint, distance);
                foreach (HexCell cell in nearbyCells)
                {
                    if (cell.isWalkable && !validSpawnCells.Contains(cell))
                    {
                        validSpawnCells.Add(cell);
                    }
                }
            }
        }
        
        return validSpawnCells;
    }
    
    /// <summary>
    /// Breadth-first walk over all neighbours, walkable or not. Each cell is visited once, so it is
    /// returned only at its shortest step count. Cells at the target distance are not expanded
    /// further.
    /// </summary>
    private List<HexCell> GetCellsAtDistance(HexCell center, int distance)
    {
        List<HexCell> cellsAtDistance = new List<HexCell>();
        
        if (distance == 0)
        {
            cellsAtDistance.Add(center);
            return cellsAtDistance;
        }
        
        // Use a simple breadth-first search to find cells at exactly this distance
        Queue<(HexCell cell, int dist)> toCheck = new Queue<(HexCell, int)>();
        HashSet<HexCell> visited = new HashSet<HexCell>();
        
        toCheck.Enqueue((center, 0));
        visited.Add(center);
        
        while (toCheck.Count > 0)
        {
            var (currentCell, currentDist) = toCheck.Dequeue();
            
            if (currentDist == distance)
            {
                cellsAtDistance.Add(currentCell);
            }
            else if (currentDist < distance)
            {
                // Add neighbors to check
                var neighbors = currentCell.GetAllNeighbors();
                foreach (HexCell neighbor in neighbors)
                {
                    if (neighbor != null && !visited.Contains(neighbor))
                    {
                        visited.Add(neighbor);
                        toCheck.Enqueue((neighbor, currentDist + 1));
                    }
                }
            }
        }
        
        return cellsAtDistance;
    }
    
    private void SpawnEnemyArmy(HexCell spawnLocation)
    {
        // Instantiate the enemy army prefab
        GameObject newEnemyArmy = Instantiate(enemyArmyPrefab, gridTransform);
        
        // Position it on the correct hex
        Vector3 cellWorldPos = spawnLocation.GetTilemap().CellToWorld(spawnLocation.tilemapPosition);
        // Keeps the prefab's own z so its depth ordering is unchanged by the move.
        cellWorldPos.z = newEnemyArmy.transform.position.z;
        newEnemyArmy.transform.position = cellWorldPos;
        
        // Get the components
        EnemyPathfindingController pathfindingController = newEnemyArmy.GetComponent<EnemyPathfindingController>();
        EnemyArmyController armyController = newEnemyArmy.GetComponent<EnemyArmyController>();
        
        // Both components are checked before any Army is created, so a bad prefab leaves nothing
        // tracked.
        if (pathfindingController == null)
        {
            Debug.LogError("Enemy army prefab missing EnemyPathfindingController!");
            Destroy(newEnemyArmy);
            return;
        }
        
        if (armyController == null)
        {
            Debug.LogError("Enemy army prefab missing EnemyArmyController!");
            Destroy(newEnemyArmy);
            return;
        }
        
        // Set the hex grid reference on the pathfinding controller
        pathfindingController.hexGrid = hexGrid;
        
        // Create the enemy army using the same template system as player
        ArmySystem.Army enemyArmy = ArmyTemplateGenerator.CreateArmyFromTemplate(
            GetRandomTemplate(), 
            spawnLocation
        );
        
        // Set a name for the enemy army
        string armyName = GetRandomArmyName();
        enemyArmy.armyName = armyName;
        newEnemyArmy.name = $"EnemyArmy_{armyName}";
        
        // Set faction to enemy
        enemyArmy.faction = ArmySystem.Faction.EnemyKingdom;
        
        // Initialize the enemy army controller
        armyController.Initialize(enemyArmy, spawnLocation);
        
        // Track this enemy army
        enemyArmies.Add(newEnemyArmy);
        enemyArmyComponents.Add(enemyArmy);
        
        Debug.Log($"Spawned enemy army '{armyName}' at {spawnLocation.coordinates} with {enemyArmy.GetTotalTroopCount()} troops");
    }
    
    private ArmyTemplate GetRandomTemplate()
    {
        // Use different templates than player starting army
        var templates = ArmyTemplateGenerator.CreateDefaultTemplates();
        
        // Remove the balanced warband (reserved for player) and use others for enemies
        templates.RemoveAll(template => template.templateName == "Balanced Warband");
        
        return templates[Random.Range(0, templates.Count)];
    }
    
    private string GetRandomArmyName()
    {
        if (enemyArmyNames.Count == 0)
        {
            // The int Random.Range excludes 9999, so the numbers run from 1000 to 9998.
            return $"Enemy Army {Random.Range(1000, 9999)}";
        }
        
        // Names are drawn with replacement, so two armies can share a name.
        return enemyArmyNames[Random.Range(0, enemyArmyNames.Count)];
    }
    
    // Method to find enemy army GameObject by Army component
    public GameObject GetEnemyArmyGameObject(ArmySystem.Army army)
    {
        int index = enemyArmyComponents.IndexOf(army);
        if (index >= 0 && index < enemyArmies.Count)
        {
            return enemyArmies[index];
        }
        return null;
    }
    
    // Method to count all active enemy armies
    public int GetActiveEnemyArmyCount()
    {
        return enemyArmyComponents.Count(army => army != null);
    }
    
    // Method to remove an enemy army (e.g., when defeated)
    public void RemoveEnemyArmy(ArmySystem.Army army)
    {
        int index = enemyArmyComponents.IndexOf(army);
        if (index >= 0)
        {
            // Destroy the GameObject
            if (index < enemyArmies.Count)
            {
                // Destroy takes effect at the end of the frame. The controller's OnDestroy then
                // unregisters the army from time updates.
                Destroy(enemyArmies[index]);
                enemyArmies.RemoveAt(index);
            }
            
            // Remove from tracking lists
            enemyArmyComponents.RemoveAt(index);

        }
        // Trigger enemy destruction event
        GameStateManager.Instance?.OnEnemyArmyDefeated();
    }
}
