// ArmyManager.cs
using UnityEngine;
using ArmySystem;
using System.Collections.Generic;

/// <summary>
/// Manages army creation, templates, and battle integration
/// </summary>
public class ArmyManager : MonoBehaviour
{
    public static ArmyManager Instance { get; private set; }
    
    [Header("Army Templates")]
    public List<ArmyTemplate> armyTemplates = new List<ArmyTemplate>();
    
    [Header("Player Army")]
    public GameObject playerCharacter;
    public Army playerArmy;
    
    private void Awake()
    {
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
    
    /// <summary>
    /// Runs once after Awake has settled the singleton. The defaults are filled in before the
    /// player army is built, but the player army is built from its own local template and does not
    /// read armyTemplates.
    /// </summary>
    private void Start()
    {
        InitializeDefaultTemplates();
        InitializePlayerArmy();
    }
    
    private void InitializeDefaultTemplates()
    {
        // Initialize default templates if none exist
        if (armyTemplates.Count == 0)
        {
            // Replaces the inspector list only when it is empty. A non-empty list set in the
            // inspector is kept as it is, and the defaults are not merged into it.
            armyTemplates = ArmyTemplateGenerator.CreateDefaultTemplates();
        }
    }
    
    private void InitializePlayerArmy()
    {
        // Create starting army for player
        ArmyTemplate startingTemplate = new ArmyTemplate
        {
            templateName = "Player Warband",
            templateType = ArmyTemplateType.Balanced,
            minHorses = 10,
            maxHorses = 20,
            units = new List<UnitComposition>
            {
                new UnitComposition { troopType = TroopType.Knights, minCount = 15, maxCount = 20, weight = 1f },
                new UnitComposition { troopType = TroopType.MenAtArms, minCount = 15, maxCount = 20, weight = 1f },
                new UnitComposition { troopType = TroopType.Crossbowmen, minCount = 20, maxCount = 30, weight = 1f },
                new UnitComposition { troopType = TroopType.Pikemen, minCount = 20, maxCount = 30, weight = 1f },
                new UnitComposition { troopType = TroopType.LightCavalry, minCount = 20, maxCount = 30, weight = 1f }
            }
        };
        
        // Find player's starting position
        if (playerCharacter != null)
        {
            HexPathfindingController pathController = playerCharacter.GetComponent<HexPathfindingController>();
            if (pathController != null && pathController.hexGrid != null)
            {
                HexCell startCell = pathController.hexGrid.GetCellAtWorldPosition(playerCharacter.transform.position);
                // If the character is off the grid, the army falls back to the first cell in
                // allCells. If the grid has no cells, startCell stays null and the army is
                // initialised with a null location.
                if (startCell == null && pathController.hexGrid.allCells.Count > 0)
                {
                    startCell = pathController.hexGrid.allCells[0];
                }
                
                // playerArmy is only created on this path. It stays null when playerCharacter is
                // unset, has no HexPathfindingController, or that controller has no grid, so
                // GetPlayerArmy can return null.
                playerArmy = new Army();
                // The horse count is fixed at 20 here. The minHorses and maxHorses of
                // startingTemplate are not read.
                playerArmy.Initialize("Player's Warband", startCell, 20, 10000f, Faction.PlayerKingdom);
                
                // Add initial troops
                foreach (var composition in startingTemplate.units)
                {
                    // Random.value lies in the inclusive range 0 to 1, so a weight of 1 always
                    // passes. Every composition in this template is therefore added.
                    if (Random.value <= composition.weight)
                    {
                        // Random.Range with int arguments excludes its upper bound, so the +1
                        // makes maxCount reachable. For Knights, 15 to 20 yields any value from 15
                        // through 20.
                        int count = Random.Range(composition.minCount, composition.maxCount + 1);
                        if (count > 0)
                        {
                            playerArmy.AddUnit(composition.troopType, count);
                        }
                    }
                }
                
                Debug.Log($"Player army initialized with {playerArmy.GetTotalTroopCount()} troops");
            }
        }
    }
    
    /// <summary>
    /// Gets the player's army
    /// </summary>
    public Army GetPlayerArmy()
    {
        return playerArmy;
    }
    
    /// <summary>
    /// Updates player army location
    /// </summary>
    public void UpdatePlayerArmyLocation(HexCell newLocation)
    {
        if (playerArmy != null)
        {
            // This sets only the Army's own field. Unlike the enemy controller's arrival handling,
            // it does not register the new location with BattleManager.
            playerArmy.currentLocation = newLocation;
        }
    }
    
    /// <summary>
    /// Called when player moves to new cell
    /// </summary>
    public void OnPlayerMoved(HexCell newCell)
    {
        UpdatePlayerArmyLocation(newCell);
    }
}
