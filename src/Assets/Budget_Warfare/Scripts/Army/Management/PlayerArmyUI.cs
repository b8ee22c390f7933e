/*
 * Shows the player army's food, fatigue, movement, morale, health, wounds and troop makeup in a
 * toggleable Unity panel, and lets the player pick a ration level. Start hides both panels, wires
 * the buttons, starts a once-per-second refresh and subscribes to the static movement-state event.
 * Update toggles the panel on a key and keeps retrying to fetch the player army from ArmyManager.
 * UpdateDisplay does nothing until that reference exists and the main panel is active. The main
 * panel and the all-troops panel replace each other, and the list rows are destroyed and
 * re-instantiated on each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ArmySystem;

public class PlayerArmyUI : MonoBehaviour
{
    [Header("Main UI Panel")]
    public GameObject mainPanel;

    [Header("Food Management")]
    public TextMeshProUGUI currentFoodText;
    public TextMeshProUGUI dailyConsumptionText;
    public TextMeshProUGUI averageHungerText;
    public Button extraRationsButton;
    public Button normalRationsButton;
    public Button reducedRationsButton;
    public Button halfRationsButton;

    [Header("Fatigue & Movement")]
    public TextMeshProUGUI averageFatigueText;
    public TextMeshProUGUI fatigueGrowthText;
    public TextMeshProUGUI movementSpeedText;
    public TextMeshProUGUI movementStateText;

    [Header("Army Stats")]
    public TextMeshProUGUI averageMoraleText;
    public TextMeshProUGUI averageHealthText;
    public TextMeshProUGUI woundedTroopsText;
    public TextMeshProUGUI excessHorsesText;

    [Header("Troop Composition")]
    public Transform troopCompositionParent;
    public GameObject troopDisplayPrefab;
    public Button showAllTroopsButton;

    [Header("Unit Stats")]
    public Transform unitStatsParent;
    public GameObject unitStatsPrefab;

    [Header("Individual Troops Panel")]
    public GameObject allTroopsPanel; // The new panel showing all individual troops
    public Transform troopsListParent; // Parent for individual troop buttons
    public GameObject individualTroopButtonPrefab;
    public Button closeAllTroopsButton;
    public TextMeshProUGUI troopDetailText; // Shows detailed info of selected troop

    [Header("Controls")]
    public KeyCode togglePanelKey = KeyCode.Tab;

    /// <summary>
    /// Null until Update gets it from ArmyManager; each display method checks it before reading
    /// army data.
    /// </summary>
    private Army playerArmy;
    /// <summary>
    /// These three lists hold the rows instantiated under their parents so the next rebuild can
    /// destroy them; without them, old rows would pile up on every refresh.
    /// </summary>
    private List<GameObject> troopDisplays = new List<GameObject>();
    private List<GameObject> unitStatsDisplays = new List<GameObject>();
    private List<GameObject> individualTroopButtons = new List<GameObject>();

    void Start()
    {
        SetupButtons();
        if (mainPanel)
            mainPanel.SetActive(false);

        if (allTroopsPanel)
            allTroopsPanel.SetActive(false);

        // The method is found by its string name, so renaming UpdateDisplay breaks the refresh
        // without a compile error. The first call comes after one second, then one call every
        // second; while the panel is hidden each call returns at once.
        InvokeRepeating("UpdateDisplay", 1f, 1f);
        // The event is static, so it holds a delegate to this component until OnDestroy removes
        // it.
        Army.OnMovementStateChanged += OnArmyMovementStateChanged;
    }

    void OnDestroy()
    {
        // Unsubscribe from the event
        Army.OnMovementStateChanged -= OnArmyMovementStateChanged;
    }

    /// <summary>
    /// Each lambda passes a fixed SupplyLevel, so each button maps to one ration level. Start calls
    /// this once; calling it again would add a second listener to each button.
    /// </summary>
    void SetupButtons()
    {
        if (extraRationsButton)
            extraRationsButton.onClick.AddListener(() =>
                ChangeSupplyLevel(SupplyLevel.extraRations));

        if (normalRationsButton)
            normalRationsButton.onClick.AddListener(() =>
                ChangeSupplyLevel(SupplyLevel.normalRations));

        if (reducedRationsButton)
            reducedRationsButton.onClick.AddListener(() =>
                ChangeSupplyLevel(SupplyLevel.reducedRations));

        if (halfRationsButton)
            halfRationsButton.onClick.AddListener(() =>
                ChangeSupplyLevel(SupplyLevel.halfRations));

        if (showAllTroopsButton)
            showAllTroopsButton.onClick.AddListener(ShowAllTroopsPanel);

        if (closeAllTroopsButton)
            closeAllTroopsButton.onClick.AddListener(CloseAllTroopsPanel);
    }

    void Update()
    {
        // Toggle main panel with Tab key only when not in battle
        if (Input.GetKeyDown(togglePanelKey))
        {
            // With no BattleManager in the scene the toggle is always allowed; TogglePanel repeats
            // the same check for callers that don't come through here.
            if (BattleManager.Instance == null || BattleManager.Instance.CanOpenUI())
            {
                TogglePanel();
            }
            else
            {
                Debug.Log("Cannot toggle army panel during battle!");
            }
        }

        // Also update player army reference if needed
        if (playerArmy == null && ArmyManager.Instance != null)
        {
            // Retried every frame while the reference is null, so the UI still connects if
            // ArmyManager has no player army yet when Start runs.
            playerArmy = ArmyManager.Instance.GetPlayerArmy();
        }
    }

    /// <summary>
    /// Refreshes only the movement fields, and only for the player army while the main panel is
    /// shown; events from other armies are ignored.
    /// </summary>
    void OnArmyMovementStateChanged(Army army)
    {
        if (army == playerArmy && mainPanel != null && mainPanel.activeSelf)
        {
            UpdateMovementDisplay();
        }
    }

    /// <summary>
    /// Order matters: first the battle check, then, if the all-troops list is open, the key acts as
    /// "back" to the main panel; only otherwise is the main panel flipped.
    /// </summary>
    public void TogglePanel()
    {
        // Check if panel can be opened (not in battle)
        if (BattleManager.Instance != null && !BattleManager.Instance.CanOpenUI())
        {
            Debug.Log("Cannot open army panel during battle!");
            return;
        }

        // If showing all troops panel, go back to main panel
        if (allTroopsPanel != null && allTroopsPanel.activeSelf)
        {
            CloseAllTroopsPanel();
            return;
        }

        if (mainPanel != null)
        {
            bool currentState = mainPanel.activeSelf;
            mainPanel.SetActive(!currentState);

            if (!currentState)
            {
                // This call must come after SetActive(true), because UpdateDisplay returns early
                // when the panel is inactive; it fills the panel at once instead of waiting for
                // the next one-second tick.
                UpdateDisplay();
                if (allTroopsPanel)
                    allTroopsPanel.SetActive(false);
            }
            else
            {
                if (allTroopsPanel)
                    allTroopsPanel.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Hands the request to Army.TryChangeSupplyLevel. On success it redraws the ration buttons so
    /// they reflect the new level and any change in progress; on failure the buttons are left as
    /// they were.
    /// </summary>
    void ChangeSupplyLevel(SupplyLevel newLevel)
    {
        if (playerArmy == null)
        {
            Debug.LogWarning("No player army found!");
            return;
        }

        if (playerArmy.TryChangeSupplyLevel(newLevel))
        {
            Debug.Log($"Supply level change initiated to {newLevel}");
            UpdateSupplyDisplay();
        }
        else
        {
            Debug.Log("Supply level change failed - check if another change is in progress");
        }
    }

    /// <summary>
    /// Both conditions must hold, so a hidden panel costs nothing per tick. The sections are
    /// independent; each reads the army again.
    /// </summary>
    void UpdateDisplay()
    {
        if (playerArmy == null || !mainPanel.activeSelf)
            return;

        UpdateFoodDisplay();
        UpdateFatigueDisplay();
        UpdateMovementDisplay();
        UpdateArmyStatsDisplay();
        UpdateTroopComposition();
        UpdateUnitStats();
        UpdateSupplyDisplay();
    }

    void UpdateFoodDisplay()
    {
        if (playerArmy == null)
            return;

        if (currentFoodText)
            currentFoodText.text = $"Food: {playerArmy.totalFood:F1} units";

        if (dailyConsumptionText)
        {
            // Summed from each active troop's base requirement times the army's supply multiplier;
            // see CalculateDailyFoodConsumption.
            float dailyConsumption = CalculateDailyFoodConsumption();
            dailyConsumptionText.text = $"Daily Consumption: {dailyConsumption:F1} units";
        }

        if (averageHungerText)
        {
            // The query is lazy, so Any and Average each walk all units again; it counts only
            // troops whose status is Active.
            var activeTroops = playerArmy.units
                .SelectMany(u => u.troops)
                .Where(t => t.status == TroopStatus.Active);

            if (activeTroops.Any())
            {
                float avgHunger = activeTroops.Average(t => t.hunger);
                averageHungerText.text = $"Avg Hunger: {avgHunger:F1}/100";

                // Higher hunger is worse: above 60 shows red, above 30 yellow, else white. For
                // example, an average of 45.0 shows yellow.
                if (avgHunger > 60)
                    averageHungerText.color = Color.red;
                else if (avgHunger > 30)
                    averageHungerText.color = Color.yellow;
                else
                    averageHungerText.color = Color.white;
            }
            else
            {
                averageHungerText.text = "Avg Hunger: N/A";
                averageHungerText.color = Color.white;
            }
        }
    }

    void UpdateFatigueDisplay()
    {
        if (playerArmy == null)
            return;

        var activeTroops = playerArmy.units
            .SelectMany(u => u.troops)
            .Where(t => t.status == TroopStatus.Active);

        // With no active troops, the method returns and leaves the fatigue texts showing their
        // last values.
        if (!activeTroops.Any())
            return;

        if (averageFatigueText)
        {
            float avgFatigue = activeTroops.Average(t => t.fatigue);
            averageFatigueText.text = $"Avg Fatigue: {avgFatigue:F1}/100";

            // Above 70 shows red, above 40 yellow, else white; an average of 70.0 is still yellow
            // because the test is strict.
            if (avgFatigue > 70)
                averageFatigueText.color = Color.red;
            else if (avgFatigue > 40)
                averageFatigueText.color = Color.yellow;
            else
                averageFatigueText.color = Color.white;
        }

        if (fatigueGrowthText)
        {
            float fatigueRate = playerArmy.fatigueChange;
            float totalFatigueRate = 0f;
            int troopCount = 0;

            // While marching, each troop's rate starts at the army's fatigueChange, and troops
            // with a horse scale it by (1 - horseFatigueReduction). For example, with a rate of 4
            // and two troops, one mounted with a reduction of 0.5, the rates are 4 and 2, shown as
            // "+3.0/hour".
            if (playerArmy.movementState == MovementState.Marching)
            {
                // Calculate average fatigue growth including horse reduction effects
                foreach (var troop in activeTroops)
                {
                    float troopFatigueRate = playerArmy.fatigueChange;

                    if (troop.hasHorse)
                    {
                        troopFatigueRate *= (1f - troop.horseFatigueReduction);
                    }

                    totalFatigueRate += troopFatigueRate;
                    troopCount++;
                }

                float effectiveFatigueRate = troopCount > 0 ?
                    totalFatigueRate / troopCount : playerArmy.fatigueChange;

                fatigueGrowthText.text = $"Fatigue Growth: +{effectiveFatigueRate:F1}/hour";
                fatigueGrowthText.color = Color.red;
            }
            else
            {
                // Any state other than Marching is treated as recovery. The minus sign is part of
                // the label, and fatigueChange is printed without the horse adjustment.
                fatigueGrowthText.text = $"Fatigue Recovery: -{fatigueRate:F1}/hour";
                fatigueGrowthText.color = Color.green;
            }
        }
    }

    /// <summary>
    /// Called by both the periodic refresh and the movement-state event handler.
    /// </summary>
    void UpdateMovementDisplay()
    {
        if (playerArmy == null)
            return;

        if (movementSpeedText)
        {
            float speed = playerArmy.GetAverageMovementSpeed();
            movementSpeedText.text = $"Movement Speed: {speed:F2}";
        }

        if (movementStateText)
        {
            movementStateText.text = $"State: {playerArmy.movementState}";

            // Marching shows yellow; every other movement state shows green.
            if (playerArmy.movementState == MovementState.Marching)
                movementStateText.color = Color.yellow;
            else
                movementStateText.color = Color.green;
        }
    }

    void UpdateArmyStatsDisplay()
    {
        if (playerArmy == null)
            return;

        var activeTroops = playerArmy.units
            .SelectMany(u => u.troops)
            .Where(t => t.status == TroopStatus.Active);

        if (!activeTroops.Any())
            return;

        if (averageMoraleText)
        {
            float avgMorale = activeTroops.Average(t => t.morale);
            averageMoraleText.text = $"Avg Morale: {avgMorale:F1}/100";

            // Lower is worse for morale and health, so these colour tests run the other way from
            // hunger and fatigue. A morale of 45 shows yellow, and a health of 35 shows red.
            if (avgMorale < 30)
                averageMoraleText.color = Color.red;
            else if (avgMorale < 50)
                averageMoraleText.color = Color.yellow;
            else
                averageMoraleText.color = Color.white;
        }

        if (averageHealthText)
        {
            float avgHealth = activeTroops.Average(t => t.health);
            averageHealthText.text = $"Avg Health: {avgHealth:F1}/100";

            if (avgHealth < 40)
                averageHealthText.color = Color.red;
            else if (avgHealth < 70)
                averageHealthText.color = Color.yellow;
            else
                averageHealthText.color = Color.white;
        }

        if (woundedTroopsText)
        {
            var woundedTroops = activeTroops.Where(t => t.isWounded).ToList();
            int woundedCount = woundedTroops.Count;

            if (woundedCount == 0)
            {
                woundedTroopsText.text = "Wounded: None";
                woundedTroopsText.color = Color.white;
            }
            else
            {
                // Each wounded troop falls into one bucket by severity: up to 0.2 mild, above 0.2
                // up to 0.4 moderate, above 0.4 grievous. For example, 0.3 counts as moderate.
                int mildWounds = woundedTroops.Count(t => t.woundSeverity <= 0.2f);
                int moderateWounds = woundedTroops.Count(t => t.woundSeverity > 0.2f && t.woundSeverity <= 0.4f);
                int grievousWounds = woundedTroops.Count(t => t.woundSeverity > 0.4f);

                // Empty buckets are left out. For example, two mild wounds and one grievous give
                // "Wounded: 3" on one line, then "Mild: 2 Grievous: 1"; Trim drops the trailing
                // space, and the colour follows the worst bucket present.
                string woundDetails = $"Wounded: {woundedCount}\n";
                if (mildWounds > 0) woundDetails += $"Mild: {mildWounds} ";
                if (moderateWounds > 0) woundDetails += $"Moderate: {moderateWounds} ";
                if (grievousWounds > 0) woundDetails += $"Grievous: {grievousWounds}";

                woundedTroopsText.text = woundDetails.Trim();
                woundedTroopsText.color = grievousWounds > 0 ? Color.red :
                                       moderateWounds > 0 ? Color.yellow : Color.white;
            }
        }

        if (excessHorsesText)
        {
            excessHorsesText.text = $"Excess Horses: {playerArmy.excessHorses}";
        }
    }

    /// <summary>
    /// Rebuilt from scratch on every refresh: the previous rows are destroyed, then one row is made
    /// per troop type among the active troops.
    /// </summary>
    void UpdateTroopComposition()
    {
        if (playerArmy == null || troopCompositionParent == null || troopDisplayPrefab == null)
            return;

        // Clear existing displays
        foreach (var display in troopDisplays)
        {
            if (display != null)
                Destroy(display);
        }
        troopDisplays.Clear();

        // Group troops by type
        Dictionary<TroopType, List<Troop>> troopsByType = new Dictionary<TroopType, List<Troop>>();

        foreach (var unit in playerArmy.units)
        {
            var activeTroops = unit.troops.Where(t => t.status == TroopStatus.Active).ToList();
            if (activeTroops.Count > 0)
            {
                // The type comes from the unit's first active troop, and all of that unit's active
                // troops are counted under it, so a unit with mixed types is counted whole under
                // one type.
                var type = activeTroops[0].troopType;

                if (!troopsByType.ContainsKey(type))
                    troopsByType[type] = new List<Troop>();

                troopsByType[type].AddRange(activeTroops);
            }
        }

        // Create displays for each troop type
        foreach (var kvp in troopsByType)
        {
            var type = kvp.Key;
            var troops = kvp.Value;

            GameObject display = Instantiate(troopDisplayPrefab, troopCompositionParent);
            troopDisplays.Add(display);

            // Looks for the text on the prefab's root object only; if the root has no
            // TextMeshProUGUI, the row is created but stays blank.
            var textComponent = display.GetComponent<TextMeshProUGUI>();
            if (textComponent)
            {
                textComponent.text = $"{GetTroopTypeName(type)}: {troops.Count}";
            }
        }
    }

    /// <summary>
    /// Like the composition list, destroyed and rebuilt each tick: one row per unit whose
    /// GetAliveCount is above zero, with text taken from the unit's own averaging methods.
    /// </summary>
    void UpdateUnitStats()
    {
        if (playerArmy == null || unitStatsParent == null || unitStatsPrefab == null)
            return;

        // Clear existing displays
        foreach (var display in unitStatsDisplays)
        {
            if (display != null)
                Destroy(display);
        }
        unitStatsDisplays.Clear();

        // Create displays for each unit
        foreach (var unit in playerArmy.units)
        {
            if (unit.GetAliveCount() > 0)
            {
                GameObject unitDisplay = Instantiate(unitStatsPrefab, unitStatsParent);
                unitStatsDisplays.Add(unitDisplay);

                var statsText = unitDisplay.GetComponentInChildren<TextMeshProUGUI>();
                if (statsText)
                {
                    // The bold tags depend on TextMesh Pro rich text being enabled on the prefab's
                    // text component.
                    string stats = $"<b>{unit.unitName}</b> ({unit.GetAliveCount()})\n";
                    stats += $"Morale: {unit.GetAverageMorale():F1} ";
                    stats += $"Fatigue: {unit.GetAverageFatigue():F1} ";
                    stats += $"Hunger: {unit.GetAverageHunger():F1}\n";
                    stats += $"Speed: {unit.GetMovementSpeed():F2} ";

                    if (unit.GetWoundedCount() > 0)
                    {
                        stats += $"Wounded: {unit.GetWoundedCount()}";
                    }

                    statsText.text = stats;
                }
            }
        }
    }

    /// <summary>
    /// The list is built once, when the panel opens, and the timer does not rebuild it, so it shows
    /// the troops that were active at that moment.
    /// </summary>
    void ShowAllTroopsPanel()
    {
        if (playerArmy == null || allTroopsPanel == null || troopsListParent == null || individualTroopButtonPrefab == null)
            return;

        // Clear detail text
        if (troopDetailText)
        {
            troopDetailText.text = "Select a troop to view details";
        }

        // Clear existing troop buttons
        foreach (var button in individualTroopButtons)
        {
            if (button != null)
                Destroy(button);
        }
        individualTroopButtons.Clear();

        // Get all active troops from all units
        var allTroops = playerArmy.units
            .SelectMany(unit => unit.troops)
            .Where(troop => troop.status == TroopStatus.Active)
            .ToList();

        // Create a button for each troop
        foreach (var troop in allTroops)
        {
            GameObject troopButton = Instantiate(individualTroopButtonPrefab, troopsListParent);
            individualTroopButtons.Add(troopButton);

            var buttonText = troopButton.GetComponentInChildren<TextMeshProUGUI>();
            if (buttonText)
            {
                buttonText.text = $"{GetTroopTypeName(troop.troopType)} - {troop.troopName}";
            }

            var button = troopButton.GetComponent<Button>();
            if (button != null)
            {
                // In C# 5 and later each foreach pass gets its own copy of troop, so each button's
                // lambda opens the details of its own troop.
                button.onClick.AddListener(() => ShowIndividualTroopDetails(troop));
            }
        }

        // Show the panel
        if (mainPanel)
            mainPanel.SetActive(false);

        allTroopsPanel.SetActive(true);
    }

    /// <summary>
    /// The main panel is turned on before UpdateDisplay because that method returns early while the
    /// panel is inactive.
    /// </summary>
    void CloseAllTroopsPanel()
    {
        if (allTroopsPanel)
            allTroopsPanel.SetActive(false);

        if (mainPanel)
            mainPanel.SetActive(true);

        UpdateDisplay();
    }

    /// <summary>
    /// Builds one rich-text block from the troop's fields and methods at the moment of the click;
    /// it is not refreshed while it stays on screen.
    /// </summary>
    void ShowIndividualTroopDetails(Troop troop)
    {
        string details = $"<b>{troop.troopName}</b>\n\n";

        // Basic Information
        details += "<b>Basic Information:</b>\n";
        details += $"Type: {GetTroopTypeName(troop.troopType)}\n";
        details += $"Status: {troop.status}\n";
        details += $"Rank: {troop.rank}\n";
        details += $"Experience: {troop.experience:F1}\n";
        details += $"Battles Participated: {troop.battlesParticipated}\n";
        details += $"Enemies Killed: {troop.enemiesKilled}\n";

        // The trait line appears only for troops with a non-empty personalTrait.
        if (!string.IsNullOrEmpty(troop.personalTrait))
        {
            details += $"Trait: {troop.personalTrait}\n";
        }
        details += "\n";

        // Health Stats
        details += "<b>Health:</b>\n";
        details += $"Health: {troop.health:F1}/{troop.maxHealth:F1}\n";
        details += $"Wounded: {(troop.isWounded ? "Yes" : "No")}\n";
        if (troop.isWounded)
        {
            // Severity is printed to two decimals only for wounded troops; unwounded troops show
            // just "Wounded: No".
            details += $"Wound Severity: {troop.woundSeverity:F2}\n";
        }
        details += $"Death Save Failures: {troop.deathSavesFailures}\n";
        details += $"Daily Health Regen: {troop.dailyHealthRegen:F1}\n";
        details += $"Disease Modifier: {troop.diseaseModifier:F2}\n";
        details += "\n";

        // Morale Stats
        details += "<b>Morale:</b>\n";
        details += $"Morale: {troop.morale:F1}/{troop.maxMorale:F1}\n";
        details += $"Base Morale: {troop.baseMorale:F1}\n";
        details += $"Food Modifier: {troop.moraleFoodModifier:F1}\n";
        details += $"Battle Modifier: {troop.moraleBattleModifier:F1}\n";
        details += $"Camp Modifier: {troop.moraleCampModifier:F1}\n";
        details += $"Health Modifier: {troop.moraleHealthModifier:F1}\n";
        details += $"Fatigue Modifier: {troop.moraleFatigueModifier:F1}\n";
        details += $"Desertion Save Failures: {troop.desertionSavesFailures}\n";
        details += "\n";

        // Physical Stats
        details += "<b>Physical Stats:</b>\n";
        details += $"Fatigue: {troop.fatigue:F1}/{troop.maxFatigue:F1}\n";
        details += $"Fatigue Modifier: {troop.fatigueModifier:F2}\n";
        details += $"Fatigue Regen: {troop.fatigueRegen:F1}\n";
        details += $"Hunger: {troop.hunger:F1}/{troop.maxHunger:F1}\n";
        details += $"Starving: {(troop.isStarving ? "Yes" : "No")}\n";
        details += $"Last Food Received: {troop.lastFoodReceived:F1}\n";
        details += "\n";

        // Combat Stats
        details += "<b>Combat Stats:</b>\n";
        details += $"Armor: {troop.armor:F1}\n";
        details += $"Defense: {troop.defense:F1}\n";
        details += $"Soft Attack: {troop.softAttack:F1}\n";
        details += $"Hard Attack: {troop.hardAttack:F1}\n";
        // Computed by the troop at the time of the call, not read from a stored field.
        details += $"Combat Effectiveness: {troop.CalculateCombatEffectiveness():F2}\n";
        details += "\n";

        // Horse & Movement
        details += "<b>Horse & Movement:</b>\n";
        details += $"Has Horse: {(troop.hasHorse ? "Yes" : "No")}\n";
        details += $"Required Horses: {troop.requiredHorses}\n";
        details += $"Base Movement Speed: {troop.GetBaseMovementSpeed():F2}\n";
        details += $"Current Movement Speed: {troop.GetMovementSpeed():F2}\n";
        details += $"Base Food Requirement: {troop.GetBaseFoodRequirement():F1}\n";

        if (troopDetailText)
        {
            troopDetailText.text = details;
        }
    }


    /// <summary>
    /// A button is clickable only when no supply change is in progress and its level is not the
    /// current one. For example, on reduced rations with no change pending, the reduced button is
    /// disabled and yellow while the other three are enabled and white.
    /// </summary>
    void UpdateSupplyDisplay()
    {
        if (playerArmy == null)
            return;

        bool canChangeSupply = !playerArmy.isSupplyChangeInProgress;

        if (extraRationsButton)
        {
            extraRationsButton.interactable = canChangeSupply &&
                playerArmy.currentSupplyLevel != SupplyLevel.extraRations;

            // The highlight marks the current level: extra and normal rations green, reduced
            // yellow, half red; buttons for the other levels are reset to white.
            Image btnImage = extraRationsButton.GetComponent<Image>();
            btnImage.color = playerArmy.currentSupplyLevel == SupplyLevel.extraRations ? Color.green : Color.white;
        }

        if (normalRationsButton)
        {
            normalRationsButton.interactable = canChangeSupply &&
                playerArmy.currentSupplyLevel != SupplyLevel.normalRations;

            Image btnImage = normalRationsButton.GetComponent<Image>();
            btnImage.color = playerArmy.currentSupplyLevel == SupplyLevel.normalRations ? Color.green : Color.white;
        }

        if (reducedRationsButton)
        {
            reducedRationsButton.interactable = canChangeSupply &&
                playerArmy.currentSupplyLevel != SupplyLevel.reducedRations;

            Image btnImage = reducedRationsButton.GetComponent<Image>();
            btnImage.color = playerArmy.currentSupplyLevel == SupplyLevel.reducedRations ? Color.yellow : Color.white;
        }

        if (halfRationsButton)
        {
            halfRationsButton.interactable = canChangeSupply &&
                playerArmy.currentSupplyLevel != SupplyLevel.halfRations;

            Image btnImage = halfRationsButton.GetComponent<Image>();
            btnImage.color = playerArmy.currentSupplyLevel == SupplyLevel.halfRations ? Color.red : Color.white;
        }
    }


    /// <summary>
    /// Returns the sum of each active troop's base food requirement times the army's supply
    /// multiplier, which is read once. For example, ten troops at 2.0 each with a multiplier of 0.5
    /// give 10.0; with no army it returns 0.
    /// </summary>
    float CalculateDailyFoodConsumption()
    {
        if (playerArmy == null)
            return 0f;

        float consumption = 0f;
        float supplyMultiplier = playerArmy.GetSupplyMultiplier();  // Apply supply level

        var activeTroops = playerArmy.units.SelectMany(u => u.troops).Where(t => t.status == TroopStatus.Active);
        foreach (var troop in activeTroops)
        {
            // Apply supply level multiplier to each troop's food requirement
            consumption += troop.GetBaseFoodRequirement() * supplyMultiplier;
        }
        return consumption;
    }


    /// <summary>
    /// Maps troop types to display names; any TroopType value not listed here shows as "Unknown".
    /// </summary>
    string GetTroopTypeName(TroopType type)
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
}
