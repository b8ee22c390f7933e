/*
 * Moves the player marker across a hex grid in response to right-clicks, charging game time for
 * each step and revealing fog of war as it goes. A click first passes battle, event and fatigue
 * checks. Then A* over revealed walkable cells gives a path whose cells are queued. Each step has
 * two phases: StartMovementTo sets an end time from terrain cost and army speed, and OnTimeUpdate,
 * driven by GameTimeManager ticks, switches to moving once that time is reached.
 * UpdateVisualMovement then lerps the transform, applies arrival effects and starts the next
 * queued cell; the flags isWaitingForMovementTime and isMoving plus movementPath hold that state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using System;
using ArmySystem;
using System.Linq;
using UnityEngine.UI;
using TMPro;

public class HexPathfindingController : MonoBehaviour, ITimeDependent
{
    [Header("Input Settings")]
    public bool respondToMouseInput = true;
    
    [Header("Movement Settings")]
    [SerializeField] private float visualMovementDuration = 0.5f; // Visual movement animation
    /// <summary>
    /// Game minutes to enter a cell of movement cost 1 at army speed 1;
    /// CalculateAdjustedMovementTime scales it.
    /// </summary>
    [SerializeField] private int baseMovementMinutes = 60;

    /// <summary>
    /// Cells still to enter after the current step; the cell being entered has already been
    /// dequeued into currentTargetCell.
    /// </summary>
    public Queue<HexCell> movementPath = new Queue<HexCell>();
    public int visionRange = 2; // How far the player can see
    /// <summary>
    /// Only ever grows; click handling and FindPath refuse any cell that is not in it.
    /// </summary>
    private HashSet<HexCell> revealedCells = new HashSet<HexCell>(); // Cells the player has seen
    [Header("Fog of War")]
    public Tilemap fogOfWar; // Reference to the fog tilemap
    
    [Header("Pathfinding Visualization")]
    public bool showPath = true;
    public Color pathColor = new Color(0.5f, 1f, 0.5f, 0.5f);
    private List<GameObject> pathMarkers = new List<GameObject>();

    [Header("UI Feedback")]
    public bool showMovementTimer = true;

    // Components
    public HexGrid hexGrid;
    private Camera mainCamera;
    /// <summary>
    /// Updated only when a lerp finishes, so during the waiting and lerp phases it still holds the
    /// cell being left.
    /// </summary>
    private HexCell currentCell;
    
    // State
    private bool isMoving = false;
    /// <summary>
    /// The cell the current step heads to; it is copied into currentCell on arrival.
    /// </summary>
    private HexCell currentTargetCell;
    
    // Time-based movement
    private DateTime movementStartTime;
    private DateTime movementEndTime;
    /// <summary>
    /// True from StartMovementTo until the game clock reaches movementEndTime, and after that
    /// isMoving is true for the lerp; both false means no step is in progress.
    /// </summary>
    private bool isWaitingForMovementTime = false;
    private float visualMovementTimer = 0f;
    private Vector3 movementStartPos;
    private Vector3 movementEndPos;
    
    /// <summary>
    /// Game minutes left in the waiting phase, refreshed each frame by UpdateMovementTimerDisplay.
    /// </summary>
    private float remainingMovementTime;


    /// <summary>
    /// Registration, the starting cell lookup and the first reveal all happen here, and all are
    /// skipped if hexGrid is not set.
    /// </summary>
    void Start()
    {
        mainCamera = Camera.main;

        if (hexGrid == null)
        {
            Debug.LogError("HexGrid reference missing!");
            return;
        }

        // Register with GameTimeManager if it exists
        if (GameTimeManager.Instance != null)
        {
            // Registration makes OnTimeUpdate receive clock ticks, and those ticks are the only
            // thing that ends a step's waiting phase.
            GameTimeManager.Instance.RegisterTimeDependent(this);
        }

        // Revealing the starting area at once gives the first click revealed targets and gives
        // FindPath revealed neighbours to expand.
        FindInitialPlayerCell();
        RevealCellsAroundPosition(currentCell);
        UpdateFogOfWar();
    }

    /// <summary>
    /// Path markers are separate scene objects, so they are destroyed here, and unregistering stops
    /// the clock from calling this destroyed component.
    /// </summary>
    void OnDestroy()
    {
        ClearPathVisualization();
        
        // Unregister from GameTimeManager
        if (GameTimeManager.Instance != null)
        {
            GameTimeManager.Instance.UnregisterTimeDependent(this);
        }
    }

    /// <summary>
    /// Input, the lerp and the timer readout run on real frame time; the game clock only decides
    /// when a waiting phase ends.
    /// </summary>
    void Update()
    {
        // Handle mouseclick for movement target
        if (respondToMouseInput && Input.GetMouseButtonDown(1)) // Right-click
        {
            HandleMovementSelection();
        }

            // Update visual movement if traveling
        if (isMoving && !isWaitingForMovementTime)
        {
            // The lerp uses Time.deltaTime, so it keeps running even while the game clock is
            // paused.
            UpdateVisualMovement();
        }

        // Update timer display if showing
        if (showMovementTimer && isWaitingForMovementTime)
        {
            UpdateMovementTimerDisplay();
        }
    }
    
    /// <summary>
    /// When the position is not on a cell, it scans every cell for the smallest world distance and
    /// snaps there; if hexGrid holds no cells, currentCell stays null.
    /// </summary>
    void FindInitialPlayerCell()
    {
        // Get current world position
        currentCell = hexGrid.GetCellAtWorldPosition(transform.position);
        
        // If player is not on a cell, snap to nearest
        if (currentCell == null)
        {
            float closestDistance = float.MaxValue;
            
            foreach (var cell in hexGrid.allCells)
            {
                Vector3 cellWorldPos = cell.GetTilemap().CellToWorld(cell.tilemapPosition);
                cellWorldPos.z = 0f;
                
                float distance = Vector3.Distance(transform.position, cellWorldPos);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    currentCell = cell;
                }
            }
            
            // Snap to exact cell position
            if (currentCell != null)
            {
                SnapToCell(currentCell);
            }
        }
    }
    
    void SnapToCell(HexCell cell)
    {
        Vector3 cellPos = cell.GetTilemap().CellToWorld(cell.tilemapPosition);
        cellPos.z = transform.position.z; // Keep player z-position
        transform.position = cellPos;
    }
    
    /// <summary>
    /// The checks run in order (player army exists, army not in any battle, no event active,
    /// fatigue allows) and only then is the click turned into a cell.
    /// </summary>
    void HandleMovementSelection()
    {
        Army playerArmy = ArmyManager.Instance.GetPlayerArmy();

        if (playerArmy == null)
        {
            Debug.LogError("Player army not found! Can't move");
            return;
        }

        if (BattleManager.Instance != null && playerArmy != null)
        {
            var battles = BattleManager.Instance.GetAllBattles();
            // Matches the player army against the original army on either side of every battle.
            bool inBattle = battles.Any(b => 
                b.initiator.originalArmy == playerArmy || 
                b.defender.originalArmy == playerArmy);

            if (inBattle)
            {
                Debug.Log("Cannot move while in battle!");
                return; // Block movement
            }
        }

        // Block movement during events
        if (EventTileManager.Instance != null && EventTileManager.Instance.IsEventActive())
        {
            Debug.Log("Cannot move while event is active!");
            return;
        }

        // Refuses when no troops are active or when their average fatigue is above 90.
        if (!CanArmyMove())
        {
            return;
        }    
   
        // Get mouse position in world space
        Vector3 mouseWorldPos = mainCamera.ScreenToWorldPoint(Input.mousePosition);
        // z is forced to 0 so the grid lookup uses only the planar click position.
        mouseWorldPos.z = 0f;

        // Find target cell
        HexCell targetCell = hexGrid.GetCellAtWorldPosition(mouseWorldPos);
        
        // A click outside the grid gives a null cell and is ignored, leaving any current movement
        // running.
        if (targetCell != null && targetCell.isWalkable)
        {
            // Cancel movement if clicking on current position
            if (targetCell == currentCell)
            {
                CancelAllMovement();
                Debug.Log("Movement cancelled - clicked on current position");
                return;
            }

            // Check if target cell is revealed
            if (!revealedCells.Contains(targetCell))
            {
                // A click on an unrevealed cell cancels any journey in progress rather than only
                // being ignored.
                Debug.Log("Target cell is not revealed yet!");
                CancelAllMovement();
                return;
            }

            // Find path
            List<HexCell> path = FindPath(currentCell, targetCell);
            
            // FindPath returns null when no route exists through revealed walkable cells.
            if (path != null && path.Count > 0)
            {
                // CANCEL EXISTING PATH BEFORE STARTING NEW ONE
                CancelCurrentMovement();

                // Calculate total time
                float totalMinutes = 0;
                // The total is only logged; each step works out its own time in StartMovementTo,
                // so a change in army speed during a journey affects the later steps.
                foreach (HexCell cell in path)
                {
                    totalMinutes += CalculateAdjustedMovementTime(cell);
                }
                
                Debug.Log($"Path found with {path.Count} steps. Estimated time: {totalMinutes:F1} game minutes");
                
                // Store path
                movementPath.Clear();
                foreach (HexCell cell in path)
                {
                    movementPath.Enqueue(cell);
                }
                
                // Visualize path
                if (showPath)
                {
                    // Markers cover every path cell up to the goal, but not the start, and stay
                    // until the path completes or is cancelled.
                    VisualizePath(path);
                }
                
                // Start movement to first cell
                HexCell firstCell = movementPath.Dequeue();
                // The first step starts at once; later steps are chained from UpdateVisualMovement
                // through MoveToNextCellInPath.
                StartMovementTo(firstCell);
            }
            else
            {
                Debug.Log("No path found to target cell!");
                CancelAllMovement();
            }
        }
        else if (targetCell != null && !targetCell.isWalkable)
        {
            Debug.Log("Target cell is not walkable!");
            CancelAllMovement();
        }
    }

    /// <summary>
    /// Unlike CancelCurrentMovement, this also sets the army to Stationary; currentTargetCell is
    /// left set, but it is only read after a new StartMovementTo.
    /// </summary>
    void CancelAllMovement()
    {
        movementPath.Clear();
        isMoving = false;
        isWaitingForMovementTime = false;
        visualMovementTimer = 0f;
        ClearPathVisualization();
        OnMovementPathCompleted(); // Set to stationary
        
        Debug.Log("All movement cancelled");
    }
    
    /// <summary>
    /// Skips the Stationary change because it runs just before a new path starts, where
    /// StartMovementTo sets Marching.
    /// </summary>
    void CancelCurrentMovement()
    {
        movementPath.Clear();
        isMoving = false;
        isWaitingForMovementTime = false;
        visualMovementTimer = 0f;
        ClearPathVisualization();
    }

    // Call this from BattleManager to stop movement when battle starts
    public void StopMovementForBattle()
    {
        // Check if we're actually moving
        if (!isMoving && !isWaitingForMovementTime && movementPath.Count == 0) 
            return;
        
        // Reached only when a step or queued path exists; besides the usual reset it clears
        // currentTargetCell, and the army stays on currentCell, the last cell it fully reached.
        Debug.Log("Stopping all movement due to battle");
        
        movementPath.Clear();
        isMoving = false;
        isWaitingForMovementTime = false;
        visualMovementTimer = 0f;
        currentTargetCell = null;
        ClearPathVisualization();
        OnMovementPathCompleted();
        
        Debug.Log($"Army stopped at {currentCell?.coordinates}");
    }
    
    /// <summary>
    /// Called after each arrival; an empty queue means the goal was just reached.
    /// </summary>
    void MoveToNextCellInPath()
    {
        if (movementPath.Count > 0)
        {
            HexCell nextCell = movementPath.Dequeue();
            StartMovementTo(nextCell);
        }
        else
        {
            // Movement complete
            ClearPathVisualization();
            OnMovementPathCompleted();
            Debug.Log("Movement path completed!");
        }
    }
    
    /// <summary>
    /// Returns true when there is no player army. For example, active fatigues of 95 and 88 average
    /// 91.5, which is above 90, so the move is refused; troops that are not Active are left out of
    /// the average.
    /// </summary>
    public bool CanArmyMove()
    {
        // Get player army
        Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
        if (playerArmy == null)
        {
            return true;
        }


        // Get active troops (alive troops only)
        var activeTroops = playerArmy.units
            .SelectMany(u => u.troops)
            .Where(t => t.status == TroopStatus.Active)
            .ToList();

        if (!activeTroops.Any())
        {
            return false; // No active troops at all
        }

        // Calculate average fatigue (active troops only)
        float averageFatigue = activeTroops.Average(t => t.fatigue);

        // Cannot move if average is above 90
        if (averageFatigue > 90f)
        {
            Debug.Log("Army is too exhausted to move! They need rest.");
            return false;
        }

        return true; // Army can move
    }

    /// <summary>
    /// Begins one step by fixing the game time at which the waiting phase ends and the two lerp
    /// endpoints, with the start taken from the transform's current position.
    /// </summary>
    public void StartMovementTo(HexCell targetCell)
    {
        // Don't require player army for basic movement
        if (GameTimeManager.Instance == null) 
        {
            Debug.LogError("GameTimeManager not found!");
            return;
        }
        
        currentTargetCell = targetCell;
        
        // Set army to marching state if player army exists
        if (ArmyManager.Instance != null)
        {
            Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
            if (playerArmy != null)
            {
                // Marching is set on every step, while Stationary is set only when the path ends
                // or is cancelled.
                playerArmy.SetMovementState(MovementState.Marching);
            }
        }
        
        // For example, cost 2 at army speed 1.5 gives 60 × 2 / 1.5 = 80 game minutes.
        float travelMinutes = CalculateAdjustedMovementTime(targetCell);
        
        // Set up time-based movement
        movementStartTime = GameTimeManager.Instance.CurrentGameTime;
        // The end time is only checked on 15-minute ticks, so an 80-minute step that starts on a
        // tick finishes waiting at the sixth tick, 90 minutes later.
        movementEndTime = movementStartTime.AddMinutes(travelMinutes);
        movementStartPos = transform.position;
        movementEndPos = targetCell.GetTilemap().CellToWorld(targetCell.tilemapPosition);
        // Keeps the transform's z so the lerp stays on its current plane.
        movementEndPos.z = transform.position.z;
        
        // Start visual movement AFTER time passes
        visualMovementTimer = 0f;
        isWaitingForMovementTime = true;
        isMoving = false; // Not moving yet, just waiting for time
    }
    
    /// <summary>
    /// Minutes = baseMovementMinutes × cell movementCost ÷ average army speed; without a player
    /// army the speed division is skipped.
    /// </summary>
    float CalculateAdjustedMovementTime(HexCell targetCell)
    {
        float baseMinutes = baseMovementMinutes * targetCell.movementCost;
        
        // Speed Adjust
        if (ArmyManager.Instance != null)
        {
            Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
            if (playerArmy != null)
            {
                float averageSpeed = playerArmy.GetAverageMovementSpeed();
                baseMinutes /= averageSpeed;
            }
        }
        
        return baseMinutes;
    }

    /// <summary>
    /// Called when a path ends and from CancelAllMovement and StopMovementForBattle.
    /// </summary>
    void OnMovementPathCompleted()
    {
        // Set army to stationary when fully stopped
        if (ArmyManager.Instance != null)
        {
            Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
            if (playerArmy != null)
            {
                playerArmy.SetMovementState(MovementState.Stationary);
            }
        }
    }

    /// <summary>
    /// Runs only in the moving phase. Progress is real seconds divided by visualMovementDuration,
    /// so 0.25 s into a 0.5 s duration puts the marker halfway.
    /// </summary>
    void UpdateVisualMovement()
    {
        visualMovementTimer += Time.deltaTime;
        float moveProgress = visualMovementTimer / visualMovementDuration;
        
        if (moveProgress >= 1f)
        {
            // Visual movement complete
            transform.position = movementEndPos;
            // Clearing isMoving here stops Update from stepping this lerp again, and
            // MoveToNextCellInPath below may then start a waiting phase for the next cell.
            isMoving = false;
            visualMovementTimer = 0f;
            
            // Update current cell
            currentCell = currentTargetCell;
            
            // Trigger movement cost effects
            OnMovedToNewCell(currentCell);
            
            // Reveal new cells around player
            RevealCellsAroundPosition(currentCell);
            // Revealing on arrival lets the next click and later paths use cells that have just
            // come into vision range.
            UpdateFogOfWar();


            Debug.Log($"Arrived at {currentCell.coordinates}");
            
            // Automatically move to next cell in path
            MoveToNextCellInPath();
        }
        else
        {
            // Lerp position for smooth visual movement
            transform.position = Vector3.Lerp(movementStartPos, movementEndPos, moveProgress);
        }
    }
    
    /// <summary>
    /// Runs only while waiting; for example, an end time of 10:00 with the clock at 09:15 stores
    /// 45.
    /// </summary>
    void UpdateMovementTimerDisplay()
    {
        if (GameTimeManager.Instance != null && isWaitingForMovementTime)
        {
            TimeSpan timeLeft = movementEndTime - GameTimeManager.Instance.CurrentGameTime;
            remainingMovementTime = (float)timeLeft.TotalMinutes;
        }
    }

    #region ITimeDependent Implementation
    
    /// <summary>
    /// The hour, day, pause and resume callbacks do nothing here; only the per-tick callback drives
    /// movement.
    /// </summary>
    public void OnHourUpdate(DateTime newTime) { }
    public void OnDayUpdate(DateTime newTime) { }
    
    /// <summary>
    /// Runs once per 15-minute tick, and several ticks can arrive in one frame; the &gt;= test ends
    /// waiting on the first tick at or past the end time.
    /// </summary>
    public void OnTimeUpdate(DateTime newTime)
    {
        // Check if we're waiting for movement time to pass
        if (isWaitingForMovementTime && newTime >= movementEndTime)
        {
            // Time has passed, now start visual movement
            isWaitingForMovementTime = false;
            // Switching to isMoving hands the step to UpdateVisualMovement from the next Update
            // on.
            isMoving = true;
            visualMovementTimer = 0f;
            
            Debug.Log($"Time elapsed at {newTime:HH:mm}. Starting visual movement.");
        }
    }
    
    public void OnPause() { }
    public void OnResume() { }
    
    #endregion

    #region Pathfinding Algorithm

    /// <summary>
    /// A* in which moving costs the movementCost of the cell entered and the heuristic is hex step
    /// distance. Each iteration scans the open set for the lowest fScore. Only revealed neighbours
    /// are expanded, while the start need not be revealed. Returns null once the open set empties
    /// without reaching goal.
    /// </summary>
    public List<HexCell> FindPath(HexCell start, HexCell goal)
    {
        // A* algorithm implementation
        Dictionary<HexCell, float> gScore = new Dictionary<HexCell, float>();
        Dictionary<HexCell, float> fScore = new Dictionary<HexCell, float>();
        Dictionary<HexCell, HexCell> cameFrom = new Dictionary<HexCell, HexCell>();
        HashSet<HexCell> openSet = new HashSet<HexCell>();
        HashSet<HexCell> closedSet = new HashSet<HexCell>();
        
        openSet.Add(start);
        gScore[start] = 0;
        fScore[start] = HeuristicDistance(start, goal);
        
        while (openSet.Count > 0)
        {
            HexCell current = null;
            float lowestFScore = float.MaxValue;
            
            foreach (var cell in openSet)
            {
                if (fScore.ContainsKey(cell) && fScore[cell] < lowestFScore)
                {
                    lowestFScore = fScore[cell];
                    current = cell;
                }
            }
            
            if (current == goal)
            {
                return ReconstructPath(cameFrom, current);
            }

            openSet.Remove(current);
            closedSet.Add(current);
            
            foreach (HexCell neighbor in current.GetWalkableNeighbors())
            {
                // Only consider revealed cells for pathfinding
                if (!revealedCells.Contains(neighbor)) continue;
                
                if (closedSet.Contains(neighbor)) continue;
                
                // Adds the cost of entering the neighbour, so the cost of a path leaves out the
                // start cell.
                float tentativeGScore = gScore[current] + neighbor.movementCost;
                
                // A newly found neighbour always gets its scores; one already open is updated only
                // if this route is cheaper.
                if (!openSet.Contains(neighbor))
                {
                    openSet.Add(neighbor);
                }
                else if (gScore.ContainsKey(neighbor) && tentativeGScore >= gScore[neighbor])
                {
                    continue;
                }
                
                cameFrom[neighbor] = current;
                gScore[neighbor] = tentativeGScore;
                fScore[neighbor] = gScore[neighbor] + HeuristicDistance(neighbor, goal);
            }
        }

        return null;
    }
    
    /// <summary>
    /// Hex distance from axial Q and R, using Q+R as the third cube axis. For example, (0,0) to
    /// (2,-1) gives (2 + 1 + 1) / 2 = 2 steps.
    /// </summary>
    private float HeuristicDistance(HexCell a, HexCell b)
    {
        return (Mathf.Abs(a.coordinates.Q - b.coordinates.Q) + 
               Mathf.Abs((a.coordinates.Q + a.coordinates.R) - (b.coordinates.Q + b.coordinates.R)) +
               Mathf.Abs(a.coordinates.R - b.coordinates.R)) / 2f;
    }
    
    /// <summary>
    /// Walks cameFrom back from the goal; the start has no entry, so it is left out. For example,
    /// links G→A and A→S build [G, A], which is reversed to [A, G].
    /// </summary>
    private List<HexCell> ReconstructPath(Dictionary<HexCell, HexCell> cameFrom, HexCell current)
    {
        List<HexCell> path = new List<HexCell>();
        
        while (cameFrom.ContainsKey(current))
        {
            path.Add(current);
            current = cameFrom[current];
        }

        path.Reverse();
        return path;
    }

    #endregion

    #region Visualization

    /// <summary>
    /// Creates one small sphere per path cell at the cell's world position; reading .material gives
    /// each marker its own material instance, so the colour is set per marker.
    /// </summary>
    void VisualizePath(List<HexCell> path)
    {
        foreach (HexCell cell in path)
        {
            // Create a simple marker
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            marker.transform.position = cell.GetTilemap().CellToWorld(cell.tilemapPosition);
            marker.transform.localScale = Vector3.one * 0.3f;
            marker.GetComponent<Renderer>().material.color = pathColor;
            
            pathMarkers.Add(marker);
        }
    }
    
    /// <summary>
    /// Destroys every marker and empties the list so the next path starts with none.
    /// </summary>
    void ClearPathVisualization()
    {
        foreach (var marker in pathMarkers)
        {
            Destroy(marker);
        }
        pathMarkers.Clear();
    }

    #endregion

    #region Fog of War

    /// <summary>
    /// Breadth-first by neighbour steps, so with visionRange 2 it reveals the centre, its ring of
    /// neighbours and the ring beyond that. visited is local, so each call walks the area afresh,
    /// while revealedCells only accumulates.
    /// </summary>
    void RevealCellsAroundPosition(HexCell centerCell)
    {
        if (centerCell == null) return;
        
        // Reveal cells in range using BFS
        Queue<(HexCell cell, int distance)> queue = new Queue<(HexCell, int)>();
        HashSet<HexCell> visited = new HashSet<HexCell>();
        
        queue.Enqueue((centerCell, 0));
        visited.Add(centerCell);
        revealedCells.Add(centerCell);
        
        while (queue.Count > 0)
        {
            var (cell, distance) = queue.Dequeue();
            
            // If we're within vision range, reveal neighbors
            if (distance < visionRange)
            {
                // Cells at distance visionRange are revealed but not expanded, which caps the
                // radius.
                foreach (HexCell neighbor in cell.GetAllNeighbors())
                {
                    if (neighbor != null && !visited.Contains(neighbor))
                    {
                        visited.Add(neighbor);
                        revealedCells.Add(neighbor);
                        queue.Enqueue((neighbor, distance + 1));
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Clears fog over every revealed cell on each call, not just new ones; going through world
    /// space lets the fog tilemap use its own cell layout.
    /// </summary>
    void UpdateFogOfWar()
    {
        // Check if fogOfWar tilemap exists
        if (fogOfWar == null) return;
        
        // Remove fog from revealed cells
        foreach (var cell in revealedCells)
        {
            Vector3 worldPos = cell.GetTilemap().CellToWorld(cell.tilemapPosition);
            Vector3Int fogPos = fogOfWar.WorldToCell(worldPos);
            // Setting a null tile removes the fog tile at that position.
            fogOfWar.SetTile(fogPos, null);
        }
    }
    #endregion

    // Called when player moves to a new cell
    void OnMovedToNewCell(HexCell newCell)
    {
        // Update ArmyManager's position
        if (ArmyManager.Instance != null)
        {
            // ArmyManager gets the new position before BattleManager registers the location;
            // fatigue and the event-tile check follow.
            ArmyManager.Instance.OnPlayerMoved(newCell);
            
            // Register movement with BattleManager
            Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
            if (playerArmy != null && BattleManager.Instance != null)
            {
                // This will check for opposing armies and may trigger battles
                BattleManager.Instance.RegisterArmyLocation(playerArmy, newCell);
            }
        }
        
        // Apply movement effects
        AddMovementEffectsToArmy(newCell);
        
        // Check for event tiles at the new location
        if (EventTileManager.Instance != null)
        {
            EventTileManager.Instance.CheckForEventTile(newCell);
        }
    }

    /// <summary>
    /// Each active troop gains 5 × (movementCost − 1) fatigue, so a cost-1 cell adds nothing and a
    /// cost-3 cell adds 10.
    /// </summary>
    void AddMovementEffectsToArmy(HexCell destination)
    {
        Army playerArmy = ArmyManager.Instance?.GetPlayerArmy();
        if (playerArmy == null) return;
        
        // Calculate fatigue to add
        float baseFatigue = 5f;
        float terrainExtra = (destination.movementCost - 1f);
        float fatigueToAdd = baseFatigue * terrainExtra;
        
        // Add to all active troops
        foreach (var unit in playerArmy.units)
        {
            // Troops that are not Active gain no fatigue, the same set CanArmyMove averages.
            foreach (var troop in unit.troops.Where(t => t.status == TroopStatus.Active))
            {
                troop.AddFatigue(fatigueToAdd);
            }
        }
    }
}
