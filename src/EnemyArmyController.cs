using UnityEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Drives one enemy army on the hex map. Every aiDecisionIntervalMinutes of game time it picks a
/// random action, and it only wanders within maxDistanceFromSpawn hexes of the cell it was
/// initialized on.
/// </summary>
public class EnemyArmyController : MonoBehaviour
{
    [Header("Enemy Army Data")]
    public ArmySystem.Army enemyArmy;
    private HexCell currentLocation;
    
    [Header("Basic AI Settings")]
    public bool enableAI = true;
    public float aiDecisionIntervalMinutes = 180f; // Make a decision every 3 hours
    public int maxDistanceFromSpawn = 3; // How far they can wander
    /// <summary>
    /// movementChance and restChance are cumulative thresholds on one Random.value roll. Any part
    /// of [0,1] above their sum falls to the "other actions" branch.
    /// </summary>
    public float movementChance = 0.8f; // 80% chance to move per decision
    public float restChance = 0.2f; // 20% chance to rest in place
    
    [Header("Visual Settings")]
    public SpriteRenderer spriteRenderer;
    private HexCell spawnLocation;
    private float lastAIDecisionTimeMinutes;
    private EnemyPathfindingController pathfindingController;
    
    /// <summary>
    /// Sets both the current and spawn cell to startingLocation. The spawn cell stays fixed for the
    /// life of this controller and anchors the wander range.
    /// </summary>
    public void Initialize(ArmySystem.Army army, HexCell startingLocation)
    {
        pathfindingController = GetComponent<EnemyPathfindingController>();
        
        // Ensure we have the sprite renderer
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();
        
        enemyArmy = army;
        currentLocation = startingLocation;
        spawnLocation = startingLocation;
        
        // Set the HexGrid reference in the pathfinding controller
        if (pathfindingController != null && EnemyArmyManager.Instance != null)
        {
            pathfindingController.hexGrid = EnemyArmyManager.Instance.hexGrid;
        }
        
        // Ensure we stay registered for time events for AI decisions
        if (GameTimeManager.Instance != null)
        {
            // Paired with the unregister in OnDestroy, so the army stops receiving time updates
            // when this object is destroyed.
            GameTimeManager.Instance.RegisterTimeDependent(enemyArmy);
        }
        
        // Forces the AI on regardless of the inspector value.
        enableAI = true;
        Debug.Log($"Enemy army '{enemyArmy.armyName}' initialized at {startingLocation.coordinates}");
    }
    
    void Update()
    {
        if (enableAI && GameTimeManager.Instance != null && !GameTimeManager.Instance.IsPaused)
        {
            // Simple time-based AI decision making
            float currentTimeMinutes = (float)GameTimeManager.Instance.CurrentGameTime.TimeOfDay.TotalMinutes;
            // Uses only the time of day, so a gap of a full day or more is seen modulo 24 hours.
            // lastAIDecisionTimeMinutes starts at 0, so the first decision comes as soon as the
            // clock reads at least the interval.
            float timeSinceLastDecision = currentTimeMinutes - lastAIDecisionTimeMinutes;
            
            // Handle day rollover
            if (timeSinceLastDecision < 0)
                timeSinceLastDecision += 24f * 60f;
            
            if (timeSinceLastDecision >= aiDecisionIntervalMinutes)
            {
                MakeBasicAIDecision();
                lastAIDecisionTimeMinutes = currentTimeMinutes;
            }
        }
    }
    
    void OnDestroy()
    {
        if (GameTimeManager.Instance != null && enemyArmy != null)
        {
            GameTimeManager.Instance.UnregisterTimeDependent(enemyArmy);
        }
    }
    
    /// <summary>
    /// Keeps the Army's location and this controller's copy in step. Nothing is updated while
    /// enemyArmy is null.
    /// </summary>
    public void OnMovedToNewCell(HexCell newCell)
    {
        if (enemyArmy != null)
        {
            enemyArmy.currentLocation = newCell;
            currentLocation = newCell;
        }
    }
    
    /// <summary>
    /// Order matters: an army in motion or too worn out makes no roll at all, and a missing
    /// position aborts before any distance is computed.
    /// </summary>
    private void MakeBasicAIDecision()
    {
        // Check if currently moving - if so, don't make new decisions
        if (pathfindingController.IsMoving())
        {
            Debug.Log($"{enemyArmy?.armyName}: Still moving, skipping AI decision");
            return;
        }
        
        // Check if army can move (fatigue levels)
        if (!CanArmyMove())
        {
            Debug.Log($"{enemyArmy?.armyName}: Too exhausted to move, resting");
            return;
        }
        
        // Get current position from the pathfinding controller (most up-to-date)
        HexCell currentPosition = pathfindingController?.GetCurrentCell();
        if (currentPosition == null)
        {
            Debug.LogWarning($"{enemyArmy?.armyName}: No current position found");
            return;
        }
        
        // Calculate distance from spawn location
        int distanceFromSpawn = CalculateDistance(currentPosition, spawnLocation);
        
        // Basic decision making with some randomness
        float decision = Random.value;
        
        // With the defaults, a roll below 0.8 moves and a roll from 0.8 up to 1.0 rests.
        if (decision < this.movementChance)
        {
            // Attempt movement
            AttemptMovement(currentPosition, distanceFromSpawn);
            Debug.Log($"{enemyArmy?.armyName}: Attempted Movement");
        }
        else if (decision < this.movementChance + this.restChance)
        {
            // Stay and rest
            Debug.Log($"{enemyArmy?.armyName}: Decided to rest at {currentPosition.coordinates}");
        }
        else
        {
            // Other basic actions (just log for now)
            Debug.Log($"{enemyArmy?.armyName}: Contemplating other actions...");
        }
    }
    
    /// <summary>
    /// Takes a single step to a random walkable neighbour. Neighbours farther than
    /// maxDistanceFromSpawn from spawn are dropped. Once the army is at or beyond the limit, steps
    /// that reduce that distance are preferred; otherwise every in-range neighbour is equally
    /// likely.
    /// </summary>
    private void AttemptMovement(HexCell currentPos, int distanceFromSpawn)
    {
        // Get walkable neighbors from current position
        List<HexCell> possibleMoves = pathfindingController.GetWalkableNeighborsFromCurrentPosition();
        
        if (possibleMoves.Count == 0)
        {
            Debug.Log($"{enemyArmy?.armyName}: No possible moves from {currentPos.coordinates}");
            return;
        }
        
        // Filter moves based on distance constraints
        List<HexCell> validMoves = new List<HexCell>();
        List<HexCell> towardHomeMoves = new List<HexCell>();
        
        foreach (HexCell candidate in possibleMoves)
        {
            int candidateDistanceFromSpawn = CalculateDistance(candidate, spawnLocation);
            
            // Only consider moves that stay within range
            if (candidateDistanceFromSpawn <= maxDistanceFromSpawn)
            {
                validMoves.Add(candidate);
                
                // If we're too far out, track moves that go toward home
                if (distanceFromSpawn >= maxDistanceFromSpawn && candidateDistanceFromSpawn < distanceFromSpawn)
                {
                    towardHomeMoves.Add(candidate);
                }
            }
        }
        
        HexCell chosenMove = null;
        
        // If we're at max distance, prefer moves toward home
        if (distanceFromSpawn >= maxDistanceFromSpawn && towardHomeMoves.Count > 0)
        {
            // Random.Range with ints excludes the upper bound, so every index in the list can be
            // picked.
            chosenMove = towardHomeMoves[Random.Range(0, towardHomeMoves.Count)];
            Debug.Log($"{enemyArmy?.armyName}: Too far from spawn, moving toward home to {chosenMove.coordinates}");
        }
        else if (validMoves.Count > 0)
        {
            // Otherwise, choose any valid move
            chosenMove = validMoves[Random.Range(0, validMoves.Count)];
        }
        
        if (chosenMove != null)
        {
            // Use the pathfinding controller to move
            pathfindingController.MoveToCell(chosenMove);
        }
        else
        {
            Debug.Log($"{enemyArmy?.armyName}: No valid moves available");
        }
    }
    
    /// <summary>
    /// A null army counts as able to move, while an army with no active troops cannot. The limits
    /// are strict: average fatigue of exactly 60 or morale of exactly 20 still allows movement.
    /// </summary>
    private bool CanArmyMove()
    {
        if (enemyArmy == null) return true;
        
        // Check average fatigue and morale across the army
        var allActiveTroops = enemyArmy.units
            .SelectMany(u => u.troops)
            .Where(t => t.status == ArmySystem.TroopStatus.Active);
            
        if (!allActiveTroops.Any()) return false;
        
        float averageFatigue = allActiveTroops.Average(t => t.fatigue);
        float averageMorale = allActiveTroops.Average(t => t.morale);
        
        // Army won't move if too exhausted or demoralized
        if (averageFatigue > 60f)
        {
            Debug.Log($"{enemyArmy?.armyName}: Army too exhausted (fatigue: {averageFatigue:F1})");
            return false;
        }
        
        if (averageMorale < 20f)
        {
            Debug.Log($"{enemyArmy?.armyName}: Army morale too low (morale: {averageMorale:F1})");
            return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Axial hex distance. Example: (0,0) to (2,-1) gives (2 + 1 + 1) / 2 = 2. A null cell yields
    /// 999, so with a null spawn every candidate falls outside maxDistanceFromSpawn and no move is
    /// valid.
    /// </summary>
    private int CalculateDistance(HexCell from, HexCell to)
    {
        // Simple hex distance calculation
        // For hex grids, distance = (|q1 - q2| + |q1 + r1 - q2 - r2| + |r1 - r2|) / 2
        if (from == null || to == null) return 999;
        
        return (Mathf.Abs(from.coordinates.Q - to.coordinates.Q) + 
                Mathf.Abs(from.coordinates.Q + from.coordinates.R - to.coordinates.Q - to.coordinates.R) + 
                Mathf.Abs(from.coordinates.R - to.coordinates.R)) / 2;
    }
    
    // Method to get formatted army info for UI display
    public string GetArmyInfoText()
    {
        if (enemyArmy == null) return "No army data available";
        
        string info = $"<b>{enemyArmy.armyName}</b>\n\n";
        info += $"Total Troops: {enemyArmy.GetTotalTroopCount()}\n";
        info += $"Location: {currentLocation?.coordinates}\n";
        info += $"Supply Level: {enemyArmy.currentSupplyLevel}\n";
        info += $"Movement State: {enemyArmy.movementState}\n";
        info += $"Food: {enemyArmy.totalFood:F1}\n";
        info += $"Horses: {enemyArmy.excessHorses}\n\n";
        
        info += "<b>Unit Composition:</b>\n";
        foreach (var unit in enemyArmy.units)
        {
            if (unit.GetAliveCount() > 0)
            {
                info += $"• {unit.unitName}: {unit.GetAliveCount()}\n";
                
                // Show average stats for the unit
                float avgMorale = unit.GetAverageMorale();
                float avgFatigue = unit.GetAverageFatigue();
                float avgHunger = unit.GetAverageHunger();
                int woundedCount = unit.GetWoundedCount();
                
                // These display thresholds (morale 30, fatigue 70, hunger 40) are independent of
                // the 60/20 limits CanArmyMove uses.
                if (woundedCount > 0 || avgMorale < 30f || avgFatigue > 70f || avgHunger > 40f)
                {
                    info += "  ";
                    if (woundedCount > 0) info += $"({woundedCount} wounded) ";
                    if (avgMorale < 30f) info += "(low morale) ";
                    if (avgFatigue > 70f) info += "(exhausted) ";
                    if (avgHunger > 40f) info += "(hungry) ";
                    info += "\n";
                }
            }
        }
        
        return info;
    }
    
    public ArmySystem.Army GetArmy() => enemyArmy;
    public HexCell GetCurrentLocation() => currentLocation;
}
