/*
 * Fires one-off map events when the player reaches a hex cell. The cell's tile is compared with
 * four configured event tiles, and each position triggers its event only once. Otherwise, a rare
 * horse event can roll, limited by a cooldown in game days. Every event changes the player army or
 * vision and then opens a modal panel that pauses game time. Further checks are blocked until the
 * player presses the acknowledge button, which closes the panel and resumes time.
 */
using System;
using System.Collections.Generic;
using ArmySystem;
using UnityEngine;
using UnityEngine.Tilemaps;
using TMPro;

public class EventTileManager : MonoBehaviour
{
    public static EventTileManager Instance { get; private set; }

    [Header("Event Tile Configuration")]
    [SerializeField] private TileBase foodEventTile;
    [SerializeField] private TileBase campQualityEventTile;
    [SerializeField] private TileBase fogOfWarEventTile;
    [SerializeField] private TileBase troopReinforcementEventTile;

    [Header("Horse Event Configuration")]
    [SerializeField] private float horseEventChance = 0.05f;
    [SerializeField] private int horseEventCooldownDays = 7;
    private DateTime lastHorseEventTime;

    [Header("Troop Reinforcement Configuration")]
    [SerializeField] private TroopType reinforcementTroopType = TroopType.Spearmen;
    [SerializeField] private int reinforcementMinCount = 5;
    [SerializeField] private int reinforcementMaxCount = 10;
    /// <summary>
    /// Positions whose special event has already fired; they never fire again.
    /// </summary>
    private HashSet<Vector3Int> visitedEventTiles = new HashSet<Vector3Int>();
    /// <summary>
    /// Positions that have already produced horses. A failed roll does not add a position here.
    /// </summary>
    private HashSet<Vector3Int> visitedHorseTiles = new HashSet<Vector3Int>();
    /// <summary>
    /// Each of the camp and medic upgrades can be granted at most twice in total.
    /// </summary>
    private int campEventCount = 2;
    private int medicEventCount = 2;

    [Header("Event UI")]
    [SerializeField] private GameObject eventPanel;
    [SerializeField] private TextMeshProUGUI eventTitleText;
    [SerializeField] private TextMeshProUGUI eventDescriptionText;
    [SerializeField] private UnityEngine.UI.Button acknowledgeButton;

    /// <summary>
    /// While true, CheckForEventTile ignores every cell, so events cannot stack behind an open
    /// panel.
    /// </summary>
    private bool isEventActive = false;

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

    private void Start()
    {
        if (eventPanel != null)
        {
            eventPanel.SetActive(false);
        }

        if (acknowledgeButton != null)
        {
            // Wiring the button here is what lets AcknowledgeEvent close the panel and resume
            // time.
            acknowledgeButton.onClick.AddListener(AcknowledgeEvent);
        }

        if (GameTimeManager.Instance != null)
        {
            // Backdating by the cooldown length makes a horse event possible from the very first
            // check.
            lastHorseEventTime = GameTimeManager.Instance.CurrentGameTime.AddDays(-horseEventCooldownDays);
        }
    }


    public void CheckForEventTile(HexCell cell)
    {
        if (cell == null || isEventActive)
            return;

        Vector3Int tilePos = cell.tilemapPosition;
        TileBase tile = cell.GetTilemap().GetTile(tilePos);

        if (tile == null)
            return;

        // A special tile fires once. An already-visited special tile, or an ordinary tile, falls
        // through to the horse check.
        if (!visitedEventTiles.Contains(tilePos))
        {
            if (tile == foodEventTile)
            {
                TriggerFoodEvent(tilePos);
                return;
            }
            else if (tile == campQualityEventTile)
            {
                TriggerCampQualityEvent(tilePos);
                return;
            }
            else if (tile == fogOfWarEventTile)
            {
                TriggerFogOfWarEvent(tilePos);
                return;
            }
            else if (tile == troopReinforcementEventTile)
            {
                TriggerTroopReinforcementEvent(tilePos);
                return;
            }
        }

        CheckForHorseEvent(tilePos);
    }

    
    private void TriggerFoodEvent(Vector3Int tilePos)
    {
        // The position is consumed before the player-army check, so the event is spent even if no
        // army is found.
        visitedEventTiles.Add(tilePos);
        Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
        if (playerArmy == null)
            return;

        playerArmy.AddFood(5000f);
        ShowEventUI("Supply Cache Found!", "Your scouts have discovered a hidden supply cache containing preserved food.\n\n+5000 Food added to your supplies.");
    }
    
    private void TriggerCampQualityEvent(Vector3Int tilePos)
    {
        visitedEventTiles.Add(tilePos);
        Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
        if (playerArmy == null)
            return;

        // A 50% roll picks the camp upgrade while any remain. Otherwise the medic upgrade is given
        // if any remain. Once both are used up, nothing is shown but the tile is still consumed.
        if (UnityEngine.Random.value <= 0.5f && campEventCount > 0)
        {
            playerArmy.armyCampQuality += 0.1f;
            campEventCount--;
            ShowEventUI("Expert Camp Followers Join!",
                $"A group of experienced camp followers has joined your army, improving camp conditions.\n\nCamp Quality increased to {playerArmy.armyCampQuality:F1}");
        }
        else if (medicEventCount > 0)
        {
            playerArmy.armyMedicModifier += 0.1f;
            medicEventCount--;
            ShowEventUI("Field Medics Join!",
                $"Skilled field medics have joined your army, improving medical care.\n\nMedic Quality increased to {playerArmy.armyMedicModifier:F1}");
        }
    }
    
    private void TriggerFogOfWarEvent(Vector3Int tilePos)
    {
        visitedEventTiles.Add(tilePos);
        HexPathfindingController playerPath = ArmyManager.Instance.playerCharacter?.GetComponent<HexPathfindingController>();
        if (playerPath == null)
            return;

        // The increase is permanent, so visiting several scout-tower tiles adds 3 each time.
        playerPath.visionRange += 3;
        ShowEventUI("Scout Tower Discovered!", "You've found an abandoned scout tower with maps of the surrounding area.\n\nVision range permanently increased by 3!");
    }
        
    private void TriggerTroopReinforcementEvent(Vector3Int tilePos)
    {
        visitedEventTiles.Add(tilePos);
        Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
        if (playerArmy == null)
            return;

        // Random.Range with ints excludes the maximum, so the +1 gives an inclusive 5–10 with the
        // defaults.
        int reinforcementCount = UnityEngine.Random.Range(reinforcementMinCount, reinforcementMaxCount + 1);

        // If the army already has a unit of this type, new troops are added to it and linked back
        // to it. Otherwise a new unit is created through AddUnit.
        Unit existingUnit = playerArmy.units.Find(u => u.troopType == reinforcementTroopType);

        if (existingUnit != null)
        {
            for (int i = 0; i < reinforcementCount; i++)
            {
                Troop newTroop = new Troop();
                newTroop.Initialize(reinforcementTroopType);
                newTroop.parentUnit = existingUnit;
                existingUnit.troops.Add(newTroop);
            }
        }
        else
        {
            playerArmy.AddUnit(reinforcementTroopType, reinforcementCount);
        }

        string troopTypeName = GetTroopTypeName(reinforcementTroopType);
        ShowEventUI("Reinforcements Arrive!",
            $"Local troops have decided to join your cause!\n\n+{reinforcementCount} {troopTypeName} added to your army.");
    }
    
    private void CheckForHorseEvent(Vector3Int tilePos)
    {
        // Example: if the last horse event was on day 0, a check on day 6 is skipped (6 < 7), and
        // a check on day 7 may roll.
        if (visitedHorseTiles.Contains(tilePos))
            return;

        if (GameTimeManager.Instance != null)
        {
            TimeSpan timeSinceLastEvent = GameTimeManager.Instance.CurrentGameTime - lastHorseEventTime;
            if (timeSinceLastEvent.TotalDays < horseEventCooldownDays)
                return;
        }

        // On success, the tile and the time are recorded, which restarts the cooldown. On failure,
        // nothing is recorded and the tile can roll again on a later visit.
        if (UnityEngine.Random.value <= horseEventChance)
        {
            visitedHorseTiles.Add(tilePos);
            lastHorseEventTime = GameTimeManager.Instance.CurrentGameTime;

            Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
            if (playerArmy == null)
                return;

            playerArmy.AddHorses(10);
            ShowEventUI("Wild Horses Found!", "Your scouts have found and captured a small herd of wild horses!\n\n+10 Horses added to your army.");
        }
    }


    private void ShowEventUI(string title, string description)
    {
        // If any UI reference is missing, the method returns before setting the flag or pausing,
        // so time keeps running. The event's effect has already been applied by then.
        if (eventPanel == null || eventTitleText == null || eventDescriptionText == null)
        {
            Debug.LogError("Event UI components not properly assigned!");
            return;
        }

        isEventActive = true;

        if (GameTimeManager.Instance != null)
        {
            GameTimeManager.Instance.Pause();
        }

        eventTitleText.text = title;
        eventDescriptionText.text = description;
        eventPanel.SetActive(true);
    }

    /// <summary>
    /// Undoes ShowEventUI: hides the panel, re-enables tile checks and resumes game time.
    /// </summary>
    private void AcknowledgeEvent()
    {
        if (eventPanel != null)
        {
            eventPanel.SetActive(false);
        }

        isEventActive = false;

        if (GameTimeManager.Instance != null)
        {
            GameTimeManager.Instance.Resume();
        }
    }

    /// <summary>
    /// Display names for the event text; any type not listed shows as "Unknown".
    /// </summary>
    private string GetTroopTypeName(TroopType type)
    {
        switch (type)
        {
            case TroopType.PeasantLevy: return "Peasant Levy";
            case TroopType.Spearmen: return "Spearmen";
            case TroopType.Pikemen: return "Pikemen";
            case TroopType.Archers: return "Archers";
            case TroopType.Crossbowmen: return "Crossbowmen";
            case TroopType.LightCavalry: return "Light Cavalry";
            case TroopType.MenAtArms: return "Men-at-Arms";
            case TroopType.Knights: return "Knights";
            case TroopType.Mercenaries: return "Mercenaries";
            case TroopType.Siege: return "Siege Engineers";
            default: return "Unknown";
        }
    }

    public bool IsEventActive()
    {
        return isEventActive;
    }
}
