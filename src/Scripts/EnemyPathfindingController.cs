/*
 * Drives an enemy army's movement across the hex grid, one cell at a time along an A* path
 * restricted to cells the army has seen. Each step has two phases: StartMovementTo sets a
 * game-time deadline, OnTimeUpdate from GameTimeManager switches to animation once game time
 * reaches it, and Update lerps the transform over visualMovementDuration real seconds. On arrival
 * the current cell advances, and the new location goes to EnemyArmyController and BattleManager.
 * Fatigue is then added, vision widens, and the next queued cell starts. Orders are refused during
 * battle, while exhausted, or while a step is pending. The set of revealed cells only ever grows.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using ArmySystem;
using System;

public class EnemyPathfindingController : MonoBehaviour, ITimeDependent
{
    public HexGrid hexGrid;
    /// <summary>
    /// Set in Start and changed only when an animation finishes, so during a step it still holds
    /// the cell being left.
    /// </summary>
    private HexCell currentCell;
    /// <summary>
    /// The two flags encode three phases: both false is idle, isWaitingForMovementTime alone is
    /// waiting on game time, and isMoving alone is animating. No code path sets both to true.
    /// </summary>
    private bool isMoving = false;
    private HexCell currentTargetCell;
    /// <summary>
    /// Game-time bounds of the current step; GetMovementProgress and GetRemainingMovementTime read
    /// them.
    /// </summary>
    private DateTime movementStartTime;
    private DateTime movementEndTime;
    private bool isWaitingForMovementTime = false; // True when waiting for game time to pass
    private float visualMovementTimer = 0f;
    [Header("Movement Settings")]
    [SerializeField] private float visualMovementDuration = 0.5f;
    /// <summary>
    /// Game minutes for one step onto a cell with movementCost 1, when the army speed modifier is
    /// 1.
    /// </summary>
    [SerializeField] private int baseMovementMinutes = 60;
    private Vector3 movementStartPos;
    private Vector3 movementEndPos;

    // Army stuff
    private Army controlledArmy;

    // Path queue for army movement
    private Queue<HexCell> movementPath = new Queue<HexCell>();

    [Header("Fog of War")]
    public int visionRange = 3;
    /// <summary>
    /// Cells are only ever added, never removed, so the army's knowledge of the map accumulates
    /// over its lifetime.
    /// </summary>
    private HashSet<HexCell> revealedCells = new HashSet<HexCell>();

    /// <summary>
    /// When hexGrid is missing, Start returns before registering with GameTimeManager, so
    /// OnTimeUpdate is never called and no step can ever finish. controlledArmy is read from
    /// EnemyArmyController here and read again on every arrival, so an army assigned later is
    /// picked up after the first step.
    /// </summary>
    void Start()
    {
        if (hexGrid == null)
        {
            Debug.LogError("HexGrid reference missing on EnemyPathfindingController!");
            return;
        }
        
        // Register with GameTimeManager for time updates
        if (GameTimeManager.Instance != null)
        {
            GameTimeManager.Instance.RegisterTimeDependent(this);
        }

        FindInitialArmyCell();
        RevealCellsAroundPosition(currentCell);
        
        // Initialize army tracking
        EnemyArmyController armyController = GetComponent<EnemyArmyController>();
        if (armyController != null)
        {
            controlledArmy = armyController.enemyArmy;
            // Notify the army controller that we're at the starting cell
            armyController.OnMovedToNewCell(currentCell);
        }
        
        // Update army location in BattleManager
        if (controlledArmy != null)
        {
            controlledArmy.currentLocation = currentCell;
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.RegisterArmyLocation(controlledArmy, currentCell);
            }
        }
    }
    
    void OnDestroy()
    {
        // Unregister from GameTimeManager when destroyed
        if (GameTimeManager.Instance != null)
        {
            GameTimeManager.Instance.UnregisterTimeDependent(this);
        }
    }

    /// <summary>
    /// Animation runs on real frame time. The game-time wait is handled separately in OnTimeUpdate.
    /// </summary>
    void Update()
    {
        // Only do visual movement here; timing is driven by game time updates
        if (isMoving && !isWaitingForMovementTime)
        {
            UpdateVisualMovement();
        }
    }

    /// <summary>
    /// Uses the grid's position lookup first, then falls back to the cell nearest in world distance
    /// and snaps onto it. Only the cell position's z is zeroed, so distances include the
    /// transform's own z. With an empty grid, currentCell ends up null.
    /// </summary>
    private void FindInitialArmyCell()
    {
        HexCell startCell = hexGrid.GetCellAtWorldPosition(transform.position);

        if (startCell == null)
        {
            float nearestDistance = float.MaxValue;
            foreach (var cell in hexGrid.allCells)
            {
                Vector3 cellWorldPos = cell.GetTilemap().CellToWorld(cell.tilemapPosition);
                cellWorldPos.z = 0;

                float distance = Vector3.Distance(transform.position, cellWorldPos);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    startCell = cell;
                }
            }

            if (startCell != null)
            {
                SnapToCell(startCell);
            }
        }

        currentCell = startCell;
    }
    
    private void SnapToCell(HexCell cell)
    {
        Vector3 cellCenter = cell.GetTilemap().CellToWorld(cell.tilemapPosition);
        cellCenter.z = transform.position.z;
        transform.position = cellCenter;
    }
    
    // Public method to move to a specific cell (army movement)
    public bool MoveToCell(HexCell targetCell)
    {
        if (targetCell == null || !targetCell.isWalkable)
        {
            Debug.Log($"Invalid target cell for {gameObject.name}");
            return false;
        }
        
        // Check if army is on any battlefield
        if (BattleManager.Instance != null && controlledArmy != null)
        {
            var battles = BattleManager.Instance.GetAllBattles();
            bool isInBattle = false;
            
            foreach (var battle in battles)
            {
                // The army counts as in battle if it is the original army on either side of any
                // battle BattleManager currently lists.
                if (battle.initiator.originalArmy == controlledArmy || 
                    battle.defender.originalArmy == controlledArmy)
                {
                    isInBattle = true;
                    break;
                }
            }
            
            if (isInBattle)
            {
                Debug.Log($"Army {gameObject.name} cannot move while in battle!");
                return false;
            }
        }
        
        // Check if army can move (fatigue)
        if (!CanArmyMove())
        {
            Debug.Log($"Army {gameObject.name} cannot move right now");
            return false;
        }
        
        // A new order is refused while any step is waiting or animating. CancelAllMovement or
        // StopMovementForBattle clears that state so a new order can be accepted.
        if (isMoving || isWaitingForMovementTime)
        {
            Debug.Log($"Army {gameObject.name} is already moving");
            return false;
        }
        
        if (targetCell == currentCell)
        {
            Debug.Log($"Army {gameObject.name} is already at target cell");
            return false;
        }
        
        // Check if target is revealed (fog of war)
        if (!revealedCells.Contains(targetCell))
        {
            Debug.Log($"Army {gameObject.name} cannot see target cell {targetCell.coordinates}");
            return false;
        }
        
        List<HexCell> path = FindPath(currentCell, targetCell);
        if (path != null && path.Count > 0)
        {
            float totalTime = 0f;
            foreach (HexCell cell in path)
            {
                totalTime += CalculateAdjustedMovementTime(cell);
            }
            Debug.Log($"Army {gameObject.name} moving to {targetCell.coordinates}. " +
                     $"Path: {path.Count} steps, Time: {totalTime:F1} minutes");
            
            // Set up movement path
            movementPath.Clear();
            foreach (HexCell cell in path)
            {
                movementPath.Enqueue(cell);
            }
            
            // Start moving to first cell in path
            StartMovementTo(movementPath.Dequeue());
            return true;
        }
        else
        {
            Debug.Log($"No path found for {gameObject.name} to {targetCell.coordinates}");
            return false;
        }
    }
    
    // Public method to stop all movement (for battle)
    public void StopMovementForBattle()
    {
        // Returns early when already idle, so the army is not set to Stationary and nothing is
        // logged a second time.
        if (!isMoving && !isWaitingForMovementTime && movementPath.Count == 0)
        {
            return; // Already stopped
        }
        
        Debug.Log($"Army {gameObject.name} stopping all movement due to battle");
        
        // Clear all movement state
        movementPath.Clear();
        isMoving = false;
        isWaitingForMovementTime = false;
        visualMovementTimer = 0f;
        // Unlike CancelAllMovement, this also clears currentTargetCell. In both methods
        // currentCell keeps the last cell actually reached.
        currentTargetCell = null;
        
        // Reset army state
        OnMovementPathCompleted();
        
        Debug.Log($"Army {gameObject.name} stopped at {currentCell?.coordinates}");
    }
    
    // Public method to cancel all movement
    public void CancelAllMovement()
    {
        movementPath.Clear();
        isMoving = false;
        isWaitingForMovementTime = false;
        visualMovementTimer = 0f;
        
        // Reset army state
        OnMovementPathCompleted();
        
        Debug.Log($"Army {gameObject.name} movement cancelled");
    }
    
    /// <summary>
    /// Called at the end of each animation. It either schedules the next queued cell or, when the
    /// queue is empty, marks the army Stationary.
    /// </summary>
    private void MoveToNextCellInPath()
    {
        if (movementPath.Count > 0)
        {
            HexCell nextCell = movementPath.Dequeue();
            StartMovementTo(nextCell);
        }
        else
        {
            // Reached end of path - stop marching
            OnMovementPathCompleted();
            Debug.Log($"Army {gameObject.name} movement path completed!");
        }
    }
    
    /// <summary>
    /// An army with no active troops cannot move, and neither can one whose average fatigue over
    /// its active troops exceeds 90. For example, active troops at 95, 95 and 80 average exactly 90
    /// and may still move. Without a controlled army this returns true.
    /// </summary>
    public bool CanArmyMove()
    {
        if (controlledArmy == null)
        {
            return true; // No army assigned, always can move
        }
        
        // Check if any troops are active and not too tired
        var activeTroops = controlledArmy.units
            .SelectMany(u => u.troops)
            .Where(t => t.status == TroopStatus.Active);
        
        if (!activeTroops.Any())
        {
            return false; // No active troops
        }
        
        // Check average fatigue
        float avgFatigue = activeTroops.Average(t => t.fatigue);
        if (avgFatigue > 90f)
        {
            Debug.Log($"Army {gameObject.name} is too exhausted to move! They need rest.");
            return false; // Too exhausted
        }
        
        return true;
    }
    
    /// <summary>
    /// The end time is now plus the adjusted minutes for the entered cell. The animation starts
    /// from wherever the transform currently is. If GameTimeManager is missing it returns with no
    /// state changed, and the target cell is not re-queued.
    /// </summary>
    private void StartMovementTo(HexCell targetCell)
    {
        if (GameTimeManager.Instance == null)
        {
            Debug.LogError("GameTimeManager not found!");
            return;
        }
        
        currentTargetCell = targetCell;
        
        // Set army to marching state
        if (controlledArmy != null)
        {
            controlledArmy.SetMovementState(MovementState.Marching);
        }
        
        // Calculate movement time
        float movementTimeMinutes = CalculateAdjustedMovementTime(targetCell);
        
        movementStartTime = GameTimeManager.Instance.CurrentGameTime;
        movementEndTime = movementStartTime.AddMinutes(movementTimeMinutes);
        
        // Set up visual animation
        movementStartPos = transform.position;
        movementEndPos = targetCell.GetTilemap().CellToWorld(targetCell.tilemapPosition);
        movementEndPos.z = transform.position.z;
        
        visualMovementTimer = 0f;
        isWaitingForMovementTime = true;
        isMoving = false;
    }
    
    /// <summary>
    /// The base minutes are scaled by the entered cell's terrain cost and divided by the army's
    /// average speed. For example, 60 minutes × cost 2 ÷ speed 1.5 gives 80 game minutes.
    /// </summary>
    private float CalculateAdjustedMovementTime(HexCell targetCell)
    {
        // Base time * terrain cost
        float baseTime = baseMovementMinutes * targetCell.movementCost;
        
        // Apply army speed modifier if we have an army
        if (controlledArmy != null)
        {
            float speedModifier = controlledArmy.GetAverageMovementSpeed();
            baseTime /= speedModifier;
        }
        
        return baseTime;
    }
    
    // Called when we finish a movement path (reach destination)
    private void OnMovementPathCompleted()
    {
        if (controlledArmy != null)
        {
            controlledArmy.SetMovementState(MovementState.Stationary);
            Debug.Log($"Army {gameObject.name} has stopped marching and is now stationary");
        }
    }
    
    /// <summary>
    /// Progress is elapsed real seconds divided by the duration. With the default 0.5 s, 0.25 s
    /// gives 0.5, placing the army halfway. On arrival, currentCell is updated before notifying
    /// others and revealing, so the next step starts from the new cell. The next step's game clock
    /// starts only after the animation, so game time passing during the animation is not counted
    /// toward it.
    /// </summary>
    private void UpdateVisualMovement()
    {
        // This just handles the smooth visual animation once the movement
        // time has elapsed in game time
        
        visualMovementTimer += Time.deltaTime;
        float visualProgress = visualMovementTimer / visualMovementDuration;
        
        if (visualProgress >= 1.0f)
        {
            // Visual movement complete
            transform.position = movementEndPos;
            isMoving = false;
            visualMovementTimer = 0f;
            
            currentCell = currentTargetCell;
            
            OnMovedToNewCell(currentCell);
            RevealCellsAroundPosition(currentCell);
            
            Debug.Log($"Army {gameObject.name} arrived at {currentCell.coordinates}");
            
            // Check if there are more cells in the path
            MoveToNextCellInPath();
        }
        else
        {
            // Smooth visual animation
            transform.position = Vector3.Lerp(movementStartPos, movementEndPos, visualProgress);
        }
    }
    
    // ITimeDependent implementation
    public void OnHourUpdate(DateTime newTime)
    {
        // Army movement doesn't need hourly updates
    }
    
    public void OnDayUpdate(DateTime newTime)
    {
    }
    
    /// <summary>
    /// The check is &gt;= rather than an equality test, so a time update that jumps past the
    /// deadline still starts the animation. It does so only once per step, because
    /// isWaitingForMovementTime is cleared here.
    /// </summary>
    public void OnTimeUpdate(DateTime newTime)
    {
        // Check if movement is complete
        if (isWaitingForMovementTime && newTime >= movementEndTime)
        {
            // Game time has caught up, start visual movement
            isWaitingForMovementTime = false;
            isMoving = true;
            visualMovementTimer = 0f;
            
            Debug.Log($"Army {gameObject.name} time elapsed at {newTime:HH:mm}. Starting visual movement.");
        }
    }
    
    public void OnPause()
    {
    }
    
    public void OnResume()
    {
    }
    
    /// <summary>
    /// A* over hex cells. The cost of a move is the movementCost of the cell entered, and the open
    /// set is scanned linearly for the lowest f. Only revealed neighbours are considered, though
    /// the start cell itself need not be revealed. When start equals goal the result is an empty
    /// list; when the goal is unreachable through revealed cells, it is null.
    /// </summary>
    private List<HexCell> FindPath(HexCell start, HexCell goal)
    {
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
            float lowestF = float.MaxValue;

            foreach (HexCell cell in openSet)
            {
                if (fScore.ContainsKey(cell) && fScore[cell] < lowestF)
                {
                    lowestF = fScore[cell];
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
                // ENEMY FOG OF WAR: Army can only path through cells they can see
                if (!revealedCells.Contains(neighbor))
                    continue;
                
                if (closedSet.Contains(neighbor))
                    continue;
                
                float tentativeG = gScore[current] + neighbor.movementCost;

                if (!openSet.Contains(neighbor))
                {
                    openSet.Add(neighbor);
                }
                else if (gScore.ContainsKey(neighbor) && tentativeG >= gScore[neighbor])
                {
                    continue;
                }

                cameFrom[neighbor] = current;
                gScore[neighbor] = tentativeG;
                fScore[neighbor] = gScore[neighbor] + HeuristicDistance(neighbor, goal);
            }
        }

        return null;
    }

    /// <summary>
    /// Hex distance in axial coordinates: half the sum of the three cube-axis differences. For
    /// example, from (0,0) to (2,-1) that is (2 + 1 + 1) / 2 = 2 steps.
    /// </summary>
    private float HeuristicDistance(HexCell a, HexCell b)
    {
        return (Mathf.Abs(a.coordinates.Q - b.coordinates.Q) +
                Mathf.Abs((a.coordinates.Q + a.coordinates.R) - (b.coordinates.Q + b.coordinates.R)) +
                Mathf.Abs(a.coordinates.R - b.coordinates.R)) / 2.0f;
    }

    /// <summary>
    /// Walks parent links back from the goal. The start cell has no parent entry and is left out,
    /// and the reversed list runs from the first step to the goal.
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
    
    // Army Fog of War Methods
    private void RevealCellsAroundPosition(HexCell centerCell)
    {
        if (centerCell == null)
        {
            return;
        }
        revealedCells.Add(centerCell);
        Queue<(HexCell cell, int dist)> toVisit = new Queue<(HexCell, int)>();
        HashSet<HexCell> visited = new HashSet<HexCell>();

        toVisit.Enqueue((centerCell, 0));
        visited.Add(centerCell);

        while (toVisit.Count > 0)
        {
            var (current, dist) = toVisit.Dequeue();

            if (dist < visionRange)
            {
                foreach (HexCell neighbor in current.GetAllNeighbors())
                {
                    if (neighbor != null && !visited.Contains(neighbor))
                    {
                        visited.Add(neighbor);
                        revealedCells.Add(neighbor);
                        toVisit.Enqueue((neighbor, dist + 1));
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Reads enemyArmy again on every arrival, so an army assigned after Start is picked up. The
    /// location is pushed to the Army and to BattleManager before fatigue is applied.
    /// </summary>
    private void OnMovedToNewCell(HexCell newCell)
    {
        // Notify army controller if we have one
        EnemyArmyController armyController = GetComponent<EnemyArmyController>();
        if (armyController != null)
        {
            controlledArmy = armyController.enemyArmy;
            armyController.OnMovedToNewCell(newCell);
        }
        
        // Update army location in BattleManager
        if (controlledArmy != null)
        {
            controlledArmy.currentLocation = newCell;
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.RegisterArmyLocation(controlledArmy, newCell);
            }
        }
        
        // Calculate movement effects
        AddMovementEffectsToArmy(newCell);
    }
    
    private void AddMovementEffectsToArmy(HexCell destination)
    {
        if (controlledArmy == null) return;
        
        // Base fatigue cost for marching one hex
        float baseFatigue = 5f;
        
        // Terrain modifier - harder terrain = more fatigue
        // movementCost is 1 for plains, 2 for mountains, etc.
        float terrainMultiplier = destination.movementCost - 1f; // 0 for plains, 1 for mountains
        
        // For example, movementCost 3 gives 5 × 2 = 10 fatigue per active troop. Cost 1 gives 0,
        // so marching across such cells adds no fatigue.
        float totalFatigue = baseFatigue * terrainMultiplier;
        
        // Apply to all active troops
        foreach (var unit in controlledArmy.units)
        {
            foreach (var troop in unit.troops.Where(t => t.status == TroopStatus.Active))
            {
                troop.AddFatigue(totalFatigue);
            }
        }
    }
    
    // Public methods for other scripts to use
    public HexCell GetCurrentCell()
    {
        return currentCell;
    }
    
    public bool IsMoving()
    {
        // Covers both the game-time wait and the animation, so it stays true for the whole of a
        // step.
        return isMoving || isWaitingForMovementTime;
    }
    
    /// <summary>
    /// Reports only the game-time wait phase; while animating or idle it returns 0. A zero-length
    /// step gives 1. For example, 20 minutes into an 80-minute step gives 0.25.
    /// </summary>
    public float GetMovementProgress()
    {
        if (!isWaitingForMovementTime || GameTimeManager.Instance == null)
        {
            return 0f;
        }
        
        TimeSpan totalTime = movementEndTime - movementStartTime;
        TimeSpan elapsedTime = GameTimeManager.Instance.CurrentGameTime - movementStartTime;
        
        if (totalTime.TotalMinutes <= 0)
        {
            return 1f;
        }
        
        return Mathf.Clamp01((float)(elapsedTime.TotalMinutes / totalTime.TotalMinutes));
    }
    
    public float GetRemainingMovementTime()
    {
        if (!isWaitingForMovementTime || GameTimeManager.Instance == null)
        {
            return 0f;
        }
        
        // The remaining game minutes are clamped at 0 for the window after the deadline passes but
        // before OnTimeUpdate has run.
        TimeSpan remainingTime = movementEndTime - GameTimeManager.Instance.CurrentGameTime;
        return Mathf.Max(0f, (float)remainingTime.TotalMinutes);
    }

    // Army Fog of War Public Methods
    public HashSet<HexCell> GetRevealedCells()
    {
        // Returns a copy, so callers cannot add cells to this controller's vision.
        return new HashSet<HexCell>(revealedCells);
    }
    
    public bool CanSeeCell(HexCell cell)
    {
        return revealedCells.Contains(cell);
    }
    
    // Allow us to check if we can move somewhere (for UI to show valid options)
    public List<HexCell> GetWalkableNeighborsFromCurrentPosition()
    {
        if (currentCell == null)
        {
            return new List<HexCell>();
        }
        
        return currentCell.GetWalkableNeighbors()
            .Where(cell => revealedCells.Contains(cell))
            .ToList();
    }
    
    // For AI or cancellation logic - check if a destination is reachable
    public bool CanReachCell(HexCell targetCell)
    {
        if (targetCell == null || !targetCell.isWalkable || !revealedCells.Contains(targetCell))
        {
            return false;
        }

        // Applies the same target checks as MoveToCell but ignores battle, fatigue and any step in
        // progress. A target equal to the current cell gives an empty path and returns false.
        List<HexCell> path = FindPath(currentCell, targetCell);
        return path != null && path.Count > 0;
    }
    
    // For UI showing path preview
    public List<HexCell> GetPathToCell(HexCell targetCell)
    {
        if (targetCell == null || !targetCell.isWalkable)
        {
            return null;
        }
        
        // The target's revealed state is not checked here, but FindPath never enters an unrevealed
        // cell, so such a goal yields null.
        return FindPath(currentCell, targetCell);
    }
    
    // For showing estimated travel time
    public float EstimateMovementTimeToCell(HexCell targetCell)
    {
        // Returns -1 when there is no path. Otherwise it sums per-cell times using the army's
        // average speed at the moment of the call.
        List<HexCell> path = GetPathToCell(targetCell);
        if (path == null || path.Count == 0)
        {
            return -1f; // Invalid path
        }
        
        float totalTimeMinutes = 0f;
        foreach (HexCell cell in path)
        {
            totalTimeMinutes += CalculateAdjustedMovementTime(cell);
        }
        
        return totalTimeMinutes;
    }
}
