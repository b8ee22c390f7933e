/*
 * Drives the battle screen for one battle at a time. ShowBattle works out which side is the
 * player's army. It then redraws the army summaries, the latest log lines, both sides' tactic
 * histories and a set of tactic buttons built from the troop types the player has. Clicking a
 * button opens a confirmation panel, and confirming passes the tactic to BattleManager; when the
 * player initiated, a simple morale and troop driven AI then picks the enemy's tactic. Turn order
 * rests on the hasSelectedTactic flags: the initiator picks first, and a defending player only
 * gets buttons after the enemy has chosen.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using ArmySystem;
using System.Collections.Generic;
using System.Linq;
using System;

public class BattleUI : MonoBehaviour
{
    [Header("Main Battle Panel")]
    public GameObject battlePanel;
    public TextMeshProUGUI battleTitleText;
    
    [Header("Army Summary Components")]
    public ScrollRect playerArmySummaryScrollView;
    public TextMeshProUGUI playerArmySummaryText;
    public ScrollRect enemyArmySummaryScrollView;
    public TextMeshProUGUI enemyArmySummaryText;
    
    [Header("Battle Log")]
    public ScrollRect battleLogScrollView;
    public TextMeshProUGUI battleLogText;
    
    [Header("Tactic History")]
    public ScrollRect playerTacticsHistoryScrollView;
    public TextMeshProUGUI playerTacticsHistoryText;
    public ScrollRect enemyTacticsHistoryScrollView;
    public TextMeshProUGUI enemyTacticsHistoryText;
    
    [Header("Player Tactic Selection")]
    public ScrollRect playerNextTacticsScrollView;
    public Transform playerNextTacticsContent;
    public GameObject tacticButtonPrefab;
    
    [Header("Tactic Button Customization")]
    public Color availableTacticColor = Color.white;
    public Color disabledTacticTextColor = Color.gray;
    public float buttonHeight = 40f;
    public float buttonSpacing = 5f;
    
    // Track available tactic buttons
    private List<GameObject> tacticButtons = new List<GameObject>();
    private List<BattleTactic> initialAvailableTactics = new List<BattleTactic>();
    
    [Header("Tactic Confirmation Panel")]
    public GameObject tacticConfirmationPanel;
    public TextMeshProUGUI tacticNameText;
    public TextMeshProUGUI tacticDescriptionText;
    public Button confirmTacticButton;
    
    /// <summary>
    /// Null means no battle is shown; UpdateBattleDisplay, UpdateBattleLog and UpdateTacticHistory
    /// return early on null.
    /// </summary>
    private Battle currentBattle;
    private BattleArmy playerBattleArmy;
    private BattleArmy enemyBattleArmy;
    /// <summary>
    /// Decides turn order: the initiator chooses a tactic first and the defender chooses second.
    /// </summary>
    private bool isPlayerInitiator;
    /// <summary>
    /// Holds the tactic awaiting confirmation. It is null until the first button click, and
    /// ConfirmTacticSelection leaves it set afterwards.
    /// </summary>
    private BattleTactic? pendingTactic;
    
    /// <summary>
    /// Hides the panel before any battle is shown. SetupConfirmationPanel must run only once per
    /// component, because each call adds another click listener and so another
    /// ConfirmTacticSelection per click.
    /// </summary>
    void Start()
    {
        HideBattlePanel();
        SetupConfirmationPanel();
    }
    
    private void SetupConfirmationPanel()
    {
        if (tacticConfirmationPanel != null)
            tacticConfirmationPanel.SetActive(false);
            
        if (confirmTacticButton != null)
            confirmTacticButton.onClick.AddListener(ConfirmTacticSelection);
    }
    
    /// <summary>
    /// Expects battlePanel, ArmyManager.Instance and both battle armies to be set. It must run
    /// before UpdateBattleDisplay, because it fills the army fields that every other method reads.
    /// </summary>
    public void ShowBattle(Battle battle)
    {
        currentBattle = battle;
        battlePanel.SetActive(true);
        
        // Determine which battle army belongs to player
        Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
        // Sides are matched by reference to the player's army; if the initiator is not that army,
        // the player is treated as the defender whatever the defender's army is.
        if (battle.initiator.originalArmy == playerArmy)
        {
            playerBattleArmy = battle.initiator;
            enemyBattleArmy = battle.defender;
            isPlayerInitiator = true;
        }
        else
        {
            playerBattleArmy = battle.defender;
            enemyBattleArmy = battle.initiator;
            isPlayerInitiator = false;
        }
        
        // Set battle title
        if (battleTitleText != null)
        {
            battleTitleText.text = $"Battle of {battle.battleLocation.coordinates}";
        }
        
        // Cache the initial tactics BEFORE any tactics are selected
        initialAvailableTactics = GetAvailableTactics(playerBattleArmy);

        // Auto-select AI tactic for next phase (who goes first)
        if (!isPlayerInitiator && !enemyBattleArmy.hasSelectedTactic)
        {
            // A defending player only sees buttons once the enemy has chosen, so the AI picks
            // here. Without this, CanPlayerSelectTactic would return false and no buttons would
            // appear. The flag check avoids a second pick when the battle already holds one.
            SelectAITactic();
        }
        
        // Force canvas update before initial display
        Canvas.ForceUpdateCanvases();
        
        // Initial display update
        UpdateBattleDisplay();
        UpdateBattleLog();
        UpdateTacticHistory();
        
        // Force one more canvas update after initial display
        Canvas.ForceUpdateCanvases();
    }
    
    /// <summary>
    /// Public redraw after any state change. The tactic buttons are destroyed and rebuilt on every
    /// call rather than updated in place.
    /// </summary>
    public void UpdateBattleDisplay()
    {
        if (currentBattle == null) return;
        
        // Update army summaries
        UpdateArmySummary(playerBattleArmy, playerArmySummaryText);
        UpdateArmySummary(enemyBattleArmy, enemyArmySummaryText);
        
        // Update tactic buttons if player hasn't selected yet
        if (CanPlayerSelectTactic())
        {
            UpdateTacticButtons();
        }
        else
        {
            ClearTacticButtons();
        }
        
        // Update logs
        UpdateBattleLog();
        UpdateTacticHistory();
    }
    
    /// <summary>
    /// For example, a defending player returns false until the enemy's flag is set and true after
    /// it. Either side returns false once its own flag is set.
    /// </summary>
    private bool CanPlayerSelectTactic()
    {
        // Player can select if they haven't selected yet
        if (playerBattleArmy.hasSelectedTactic) return false;
        
        // If player is initiator, they can always select
        if (isPlayerInitiator) return true;
        
        // If player is defender, they can only select after enemy has selected
        return enemyBattleArmy.hasSelectedTactic;
    }
    /// <summary>
    /// Only acts when the player defends and the enemy's flag is clear. When the player initiates,
    /// the AI picks in SelectTactic right after the player instead.
    /// </summary>
    public void SelectAITacticForNextPhase()
    {
        // If enemy hasn't selected tactic for next phase, AI picks one now (before player sees it)
        if (!isPlayerInitiator && !enemyBattleArmy.hasSelectedTactic)
        {
            Debug.Log("Auto-selecting AI tactic for next phase (enemy goes first)");
            SelectAITactic();
        }
    }
    
    
    
    /// <summary>
    /// Builds a TextMeshPro rich-text string; the b and i tags render as bold and italic.
    /// </summary>
    private void UpdateArmySummary(BattleArmy army, TextMeshProUGUI summaryText)
    {
        if (summaryText == null) return;
        
        string summary = $"<b>{army.originalArmy.armyName}</b>\n\n";
        
        // Show active troop count with qualitative estimates (excludes wounded)
        int activeCount = army.GetActiveTroopCount();
        int totalCount = army.originalArmy.GetTotalTroopCount();
        // Count all wounded troops across all units (even those not in battle)
        int woundedCount = army.originalArmy.units.Sum(u => u.GetWoundedCount()); 
        // The active count is shown only as a qualitative label, while the wounded count is shown
        // exactly.
        summary += $"<b>Force Size:</b> {GetTroopCountEstimate(activeCount)}";
        if (woundedCount > 0)
        {
            summary += $"\n<i>({woundedCount} wounded not fighting)</i>";
        }
        if (army.isRetreating)
        {
            summary += $"\n<i>(Retreating: {army.armyRetreatTurns} turns)</i>";
        }
        summary += "\n\n";
        
        // Show qualitative description based on battle state
        summary += GetArmyBattleDescription(army);
        
        summaryText.text = summary;
    }
    
    /// <summary>
    /// Thresholds are exclusive upper bounds: 9 gives a handful, 24 a small force, 25 a moderate
    /// force and 200 a massive host. A negative count would also fall into the handful case.
    /// </summary>
    private string GetTroopCountEstimate(int count)
    {
        if (count == 0) return "No troops remaining";
        if (count < 10) return "A handful of soldiers";
        if (count < 25) return "A small force";
        if (count < 50) return "A moderate force";
        if (count < 100) return "A sizeable force";
        if (count < 200) return "A large army";
        return "A massive host";
    }
    
    /// <summary>
    /// Builds at most four sentences: morale, retreat, wounds and a closing morale remark. Each
    /// group uses an if-else chain, so only the first matching threshold in a group adds text.
    /// </summary>
    private string GetArmyBattleDescription(BattleArmy army)
    {
        // Get only troops that actually participated in battle
        var battleTroops = army.battleUnits.SelectMany(u => u.battleTroops).Where(t => 
            t.combatState == CombatState.InCombat || 
            t.combatState == CombatState.Retreating
        ).ToList();
        
        // The early return also guards Average below, which throws on an empty sequence.
        if (!battleTroops.Any())
        {
            return "The army has fled the field.";
        }
        
        // Calculate average morale (using battle morale)
        float avgMorale = battleTroops.Average(t => t.battleMorale);
        int retreatingCount = battleTroops.Count(t => t.combatState == CombatState.Retreating);
        float retreatingPercent = battleTroops.Count > 0 ? (float)retreatingCount / battleTroops.Count : 0;
        
        // Check wounded percentage of troops that actually fought
        int woundedCount = battleTroops.Count(t => t.originalTroop.isWounded);
        float woundedPercent = battleTroops.Count > 0 ? (float)woundedCount / battleTroops.Count : 0;
        
        // Generate description based on combined factors
        string description = "";
        
        // Morale-based description
        if (avgMorale > 70 && woundedPercent < 0.2f)
        {
            description += "The troops stand firm with unwavering resolve. ";
        }
        else if (avgMorale > 50 && woundedPercent < 0.4f)
        {
            description += "The soldiers maintain their discipline despite the chaos. ";
        }
        else if (avgMorale > 30)
        {
            description += "The ranks begin to waver under pressure. ";
        }
        else
        {
            description += "Panic spreads through the ranks. ";
        }
        
        // Retreat-based description
        if (retreatingPercent > 0.5f)
        {
            description += "Many soldiers are fleeing the battlefield. ";
        }
        else if (retreatingPercent > 0.2f)
        {
            description += "Some units have begun to retreat. ";
        }
        
        // Wound-based description
        if (woundedPercent > 0.5f)
        {
            description += "The field is littered with wounded. ";
        }
        else if (woundedPercent > 0.3f)
        {
            description += "Many soldiers bear fresh wounds. ";
        }
        else if (woundedPercent > 0.1f)
        {
            description += "Blood stains the armor of several fighters. ";
        }
        
        // Combine morale and other factors
        if (avgMorale < 30)
        {
            description += "Terror grips the hearts of the soldiers.";
        }
        else if (avgMorale < 50)
        {
            description += "Fear is visible in the soldiers' eyes.";
        }
        
        // Trim removes the trailing space left by the earlier sentences when no closing sentence
        // is added.
        return description.Trim();
    }
    
    /// <summary>
    /// Needs the player army, the content parent and the prefab. Buttons appear in the order
    /// GetAvailableTactics returns.
    /// </summary>
    private void UpdateTacticButtons()
    {
        if (playerBattleArmy == null || playerNextTacticsContent == null || tacticButtonPrefab == null)
        {
            Debug.LogWarning("Missing references for tactic buttons");
            return;
        }
        
        // Clear existing buttons
        ClearTacticButtons();
        
        // Get available tactics
        var availableTactics = GetAvailableTactics(playerBattleArmy);
        
        // Always include Hold
        if (!availableTactics.Contains(BattleTactic.Hold))
            availableTactics.Add(BattleTactic.Hold);
        
        // Create buttons for ALL tactics
        foreach (var tactic in availableTactics)
        {
            CreateTacticButton(tactic);
        }
    }
    
    /// <summary>
    /// Destroy takes effect at the end of the frame. The null check skips entries Unity has already
    /// destroyed, and clearing the list drops the stale references.
    /// </summary>
    private void ClearTacticButtons()
    {
        foreach (var button in tacticButtons)
        {
            if (button != null)
                Destroy(button);
        }
        tacticButtons.Clear();
    }
    
    /// <summary>
    /// Returns a new list on each call, so callers may add or remove entries, as SelectAITactic
    /// does with Hold. Each tactic is added at most once. For example, infantry and skirmishers
    /// without cavalry give nine tactics: the four core ones, both skirmish ones, InfantryAssault,
    /// ShieldWall and OrderedRetreat.
    /// </summary>
    private List<BattleTactic> GetAvailableTactics(BattleArmy army)
    {
        var available = new List<BattleTactic>();

        // Always available tactics regardless of troop types
        available.Add(BattleTactic.Hold);
        available.Add(BattleTactic.AllOutAttack);
        available.Add(BattleTactic.DefensiveLine);
        available.Add(BattleTactic.FullRetreat);

        // Check what troop types we have
        var hasInfantry = army.GetTroopsByCategory(TroopCategory.Infantry).Count > 0;
        var hasCavalry = army.GetTroopsByCategory(TroopCategory.Cavalry).Count > 0;
        var hasSkirmishers = army.GetTroopsByCategory(TroopCategory.Skirmisher).Count > 0;

        // Add skirmish tactics if we have skirmishers
        if (hasSkirmishers)
        {
            available.Add(BattleTactic.SkirmishFocus);
            available.Add(BattleTactic.SkirmishAndRetreat);
        }

        // Add infantry tactics if we have infantry
        if (hasInfantry)
        {
            available.Add(BattleTactic.InfantryAssault);
            available.Add(BattleTactic.ShieldWall);
        }

        // Add cavalry tactics if we have cavalry
        if (hasCavalry)
        {
            available.Add(BattleTactic.CavalryCharge);
        }

        // Add combined tactics if we have multiple types
        if (hasInfantry && hasCavalry)
        {
            available.Add(BattleTactic.HammerAndAnvil);
            available.Add(BattleTactic.FeintedRetreat);
        }

        // Add ordered retreat if we have more than just skirmishers
        if (hasSkirmishers && (hasInfantry || hasCavalry))
        {
            available.Add(BattleTactic.OrderedRetreat);
        }

        return available;
    }
    
    /// <summary>
    /// The button is tracked right away so ClearTacticButtons removes it. The tooltip and the
    /// confirmation panel show the same long description.
    /// </summary>
    private void CreateTacticButton(BattleTactic tactic)
    {
        GameObject buttonObj = Instantiate(tacticButtonPrefab, playerNextTacticsContent);
        tacticButtons.Add(buttonObj);
        buttonObj.GetComponent<TacticTooltip>()?.SetTooltipText(GetTacticHighLevelDescription(tactic));
        
        // Set button text
        var buttonText = buttonObj.GetComponentInChildren<TextMeshProUGUI>();
        if (buttonText != null)
        {
            buttonText.text = GetTacticDisplayName(tactic);
            
            // Set default colors for all buttons since tactics are always available
            buttonText.color = Color.black; // Dark text on light background
        }
        
        // Set button click action
        var button = buttonObj.GetComponent<Button>();
        if (button != null)
        {
            // Drops runtime listeners left on the instance so that each click runs only this
            // tactic's handler.
            button.onClick.RemoveAllListeners();
                // The lambda captures this method's tactic parameter, so each button keeps its own
                // value.
                button.onClick.AddListener(() => ShowTacticConfirmation(tactic));
                button.interactable = true;
            
            // Configure button ColorBlock for custom colors
            ColorBlock colors = button.colors;
            colors.normalColor = availableTacticColor;
            colors.highlightedColor = Color.Lerp(availableTacticColor, Color.white, 0.1f);
            colors.pressedColor = Color.Lerp(availableTacticColor, Color.black, 0.1f);
            button.colors = colors;
        }
    }
    
    /// <summary>
    /// Clicking the tactic whose panel is already open closes the panel. Clicking a different
    /// tactic only swaps the shown name and description. If the panel is unassigned, the tactic is
    /// still stored as pending but nothing is shown.
    /// </summary>
    private void ShowTacticConfirmation(BattleTactic tactic)
    {
        if (pendingTactic == tactic && tacticConfirmationPanel != null && tacticConfirmationPanel.activeSelf)
        {
            HideTacticConfirmation();
            return;
        }
        
        pendingTactic = tactic;
        
        // Hide tactics history and show confirmation panel simultaneously
        if (tacticConfirmationPanel != null)
        {
            // Disable raycast blocking on tactics history BEFORE showing confirmation panel
            if (playerTacticsHistoryScrollView != null)
            {
                // A CanvasGroup is added on first use. Hiding through alpha and raycast blocking
                // keeps the history's layout slot instead of deactivating the object.
                CanvasGroup canvasGroup = playerTacticsHistoryScrollView.GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                    canvasGroup = playerTacticsHistoryScrollView.gameObject.AddComponent<CanvasGroup>();
                
                canvasGroup.alpha = 0f;
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
            }
            
            // Now show confirmation panel
            tacticConfirmationPanel.SetActive(true);
            
            // Set tactic name and description
            if (tacticNameText != null)
            {
                tacticNameText.text = GetTacticDisplayName(tactic);
            }
            
            if (tacticDescriptionText != null)
            {
                tacticDescriptionText.text = GetTacticHighLevelDescription(tactic);
            }
        }
    }
    
    /// <summary>
    /// Safe to call when nothing is open; HideBattlePanel calls it on every hide. The history is
    /// restored only through a CanvasGroup that ShowTacticConfirmation added or one that already
    /// existed.
    /// </summary>
    private void HideTacticConfirmation()
    {
        if (tacticConfirmationPanel != null)
        {
            tacticConfirmationPanel.SetActive(false);
        }
        
        // Restore tactics history visibility
        if (playerTacticsHistoryScrollView != null)
        {
            CanvasGroup canvasGroup = playerTacticsHistoryScrollView.GetComponent<CanvasGroup>();
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }
        }
        
        // Make sure the scroll view is active
        if (playerTacticsHistoryScrollView != null)
        {
            playerTacticsHistoryScrollView.gameObject.SetActive(true);
        }
    }
    
    /// <summary>
    /// Runs from the confirm button's listener. SelectTactic may rebuild the buttons and call the
    /// AI before the panel closes.
    /// </summary>
    private void ConfirmTacticSelection()
    {
        if (pendingTactic != null)
        {
            SelectTactic(pendingTactic.Value);
            HideTacticConfirmation();
        }
    }
    
    private void CancelTacticSelection()
    {
        HideTacticConfirmation();
    }
    
    /// <summary>
    /// Shared by the button tooltips and the confirmation panel. Enum values without a case get the
    /// generic text.
    /// </summary>
    private string GetTacticHighLevelDescription(BattleTactic tactic)
    {
        switch (tactic)
        {
            case BattleTactic.SkirmishFocus:
                return "Your skirmishers will engage the enemy with ranged attacks while your main forces hold position. Effective against enemy formations but vulnerable to cavalry charges.";
            case BattleTactic.InfantryAssault:
                return "Your infantry will lead a direct assault on enemy lines with cavalry and skirmisher support. High damage potential but exposes troops to enemy fire.";
            case BattleTactic.CavalryCharge:
                return "Your cavalry will charge enemy lines while infantry follows up and skirmishers provide support. Devastating against weak formations but costly if the charge fails.";
            case BattleTactic.AllOutAttack:
                return "All your forces will attack aggressively, maximizing damage but taking increased casualties. High risk, high reward - use when desperate or overwhelming the enemy.";
            case BattleTactic.DefensiveLine:
                return "Your troops will form defensive positions, reducing incoming damage while limiting offensive capability. Good for weathering enemy assaults and conserving strength.";
            case BattleTactic.SkirmishAndRetreat:
                return "Skirmishers will harass the enemy while your main forces prepare for organized withdrawal. Useful when outmatched or buying time.";
            case BattleTactic.ShieldWall:
                return "Infantry will form a strong defensive wall while other troops provide support from behind. Excellent defense against charges but limited mobility and offensive power.";
            case BattleTactic.HammerAndAnvil:
                return "Infantry will hold enemy attention while cavalry strikes from the flanks and skirmishers suppress. Classic combined arms tactic requiring good coordination.";
            case BattleTactic.FeintedRetreat:
                return "Your forces will fake a retreat to lure enemies into a disadvantageous position before counter-attacking. Risky but can devastate pursuing enemies.";
            case BattleTactic.OrderedRetreat:
                return "Your forces will conduct an organized withdrawal with skirmishers covering the retreat. Minimizes casualties when retreat is necessary.";
            case BattleTactic.FullRetreat:
                return "All forces will immediately withdraw from the battlefield. Saves lives but ensures defeat and potential pursuit by enemy forces.";
            case BattleTactic.Hold:
                return "Your troops will maintain their current positions without aggressive action. Neutral stance that conserves strength while waiting for opportunities.";
            default:
                return "A tactical maneuver with unknown effects.";
        }
    }
    
    /// <summary>
    /// Unlisted enum values fall back to their identifier name.
    /// </summary>
    private string GetTacticDisplayName(BattleTactic tactic)
    {
        switch (tactic)
        {
            case BattleTactic.SkirmishFocus: return "Skirmish Focus";
            case BattleTactic.InfantryAssault: return "Infantry Assault";
            case BattleTactic.CavalryCharge: return "Cavalry Charge";
            case BattleTactic.AllOutAttack: return "All-Out Attack";
            case BattleTactic.DefensiveLine: return "Defensive Line";
            case BattleTactic.SkirmishAndRetreat: return "Skirmish & Retreat";
            case BattleTactic.ShieldWall: return "Shield Wall";
            case BattleTactic.HammerAndAnvil: return "Hammer & Anvil";
            case BattleTactic.FeintedRetreat: return "Feinted Retreat";
            case BattleTactic.OrderedRetreat: return "Ordered Retreat";
            case BattleTactic.FullRetreat: return "Full Retreat";
            case BattleTactic.Hold: return "Hold Position";
            default: return tactic.ToString();
        }
    }
    
    private void UpdateBattleLog()
    {
        if (currentBattle == null || battleLogText == null) return;
        
        // Keeps the newest entries. For example, with 35 entries, entries 16 to 35 are shown.
        var recentLog = currentBattle.battleLog.TakeLast(20); // Show last 20 entries
        battleLogText.text = string.Join("\n", recentLog);
        
        // Force canvas update and scroll to bottom
        if (battleLogScrollView != null)
        {
            // The layout must be rebuilt first so the content height includes the new text.
            // Otherwise setting the position to 0, the bottom, would scroll against the old
            // height.
            Canvas.ForceUpdateCanvases();
            battleLogScrollView.verticalNormalizedPosition = 0f;
        }
    }

    /// <summary>
    /// Both sides use the same format, one "Phase N: Name" line per (phase, tactic) pair from the
    /// battle. An empty history shows a placeholder instead.
    /// </summary>
    private void UpdateTacticHistory()
    {
        if (currentBattle == null) return;
        
        // Update player tactics history
        if (playerTacticsHistoryText != null)
        {
            string playerHistory = "";
            var playerTacticHistory = currentBattle.GetTacticHistory(playerBattleArmy);
            
            foreach (var (phase, tactic) in playerTacticHistory)
            {
                playerHistory += $"Phase {phase}: {GetTacticDisplayName(tactic)}\n";
            }
            
            if (string.IsNullOrEmpty(playerHistory))
            {
                playerHistory = "No tactics selected yet";
            }
            
            playerTacticsHistoryText.text = playerHistory;
        }
        
        // Update enemy tactics history
        if (enemyTacticsHistoryText != null)
        {
            string enemyHistory = "";
            var enemyTacticHistory = currentBattle.GetTacticHistory(enemyBattleArmy);
            
            foreach (var (phase, tactic) in enemyTacticHistory)
            {
                enemyHistory += $"Phase {phase}: {GetTacticDisplayName(tactic)}\n";
            }
            
            if (string.IsNullOrEmpty(enemyHistory))
            {
                enemyHistory = "No tactics selected yet";
            }
            
            enemyTacticsHistoryText.text = enemyHistory;
        }
    }
    
    /// <summary>
    /// Ignores clicks once the battle is no longer active. The order matters: the player's choice
    /// is registered, the buttons are cleared, the AI answers if the player initiated, and then
    /// everything is redrawn.
    /// </summary>
    private void SelectTactic(BattleTactic tactic)
    {
        if (currentBattle == null || !currentBattle.isActive)
            return;
            
        // Have the player select their tactic
        BattleManager.Instance.SelectTacticForCurrentBattle(playerBattleArmy, tactic);
        
        // Clear current buttons
        ClearTacticButtons();
        
        // History will update after both tactics are selected and battle turn is executed
        UpdateTacticHistory();
        
        // If enemy hasn't selected, have AI select now
        if (isPlayerInitiator && !enemyBattleArmy.hasSelectedTactic)
        {
            SelectAITactic();
        }
        
        // Update display to show new state
        UpdateBattleDisplay();
    }
    
    /// <summary>
    /// Hold is removed from the candidates, and every branch below assigns a choice, so the AI
    /// never holds. DefensiveLine, FullRetreat and AllOutAttack are always available, which is why
    /// the fallbacks skip the Contains check.
    /// </summary>
    private void SelectAITactic()
    {
        var availableTactics = GetAvailableTactics(enemyBattleArmy);
        availableTactics.Remove(BattleTactic.Hold); // AI shouldn't just hold
        
        // Simple AI logic
        float avgMorale = enemyBattleArmy.GetAverageBattleMorale();
        var skirmishers = enemyBattleArmy.GetTroopsByCategory(TroopCategory.Skirmisher);
        var cavalry = enemyBattleArmy.GetTroopsByCategory(TroopCategory.Cavalry);
        
        BattleTactic aiChoice = BattleTactic.Hold;
        
        // If morale is low, consider retreating
        if (avgMorale < 30)
        {
            if (availableTactics.Contains(BattleTactic.OrderedRetreat))
                aiChoice = BattleTactic.OrderedRetreat;
            else
                aiChoice = BattleTactic.FullRetreat;
        }
        // If we have skirmishers, use them
        else if (skirmishers.Count > 0 && avgMorale > 50)
        {
            if (UnityEngine.Random.value < 0.6f && availableTactics.Contains(BattleTactic.SkirmishFocus))
                aiChoice = BattleTactic.SkirmishFocus;
            else if (availableTactics.Contains(BattleTactic.HammerAndAnvil))
                aiChoice = BattleTactic.HammerAndAnvil;
            else
                aiChoice = BattleTactic.DefensiveLine;
        }
        // If we have cavalry, consider using it
        else if (cavalry.Count > 0 && avgMorale > 60)
        {
            if (availableTactics.Contains(BattleTactic.CavalryCharge))
                aiChoice = BattleTactic.CavalryCharge;
            else if (availableTactics.Contains(BattleTactic.HammerAndAnvil))
                aiChoice = BattleTactic.HammerAndAnvil;
            else
                aiChoice = BattleTactic.AllOutAttack;
        }
        // Default to something reasonable
        else
        {
            // Give preference to passive tactics
            float roll = UnityEngine.Random.value;
            if (roll < 0.4f)
                aiChoice = BattleTactic.DefensiveLine;
            else if (roll < 0.7f && availableTactics.Contains(BattleTactic.InfantryAssault))
                aiChoice = BattleTactic.InfantryAssault;
            else
                aiChoice = BattleTactic.AllOutAttack;
        }
        
        BattleManager.Instance.SelectTacticForCurrentBattle(enemyBattleArmy, aiChoice);
    }
    
    /// <summary>
    /// Also runs from Start, so every step tolerates unassigned references. The bool test on
    /// battlePanel is false when it is unassigned or destroyed.
    /// </summary>
    public void HideBattlePanel()
    {
        if (battlePanel)
        {
            battlePanel.SetActive(false);
        }
        ClearTacticButtons();
        HideTacticConfirmation();
        currentBattle = null;
        initialAvailableTactics.Clear();
    }
    
    // Cleanup method for when the component is destroyed
    void OnDestroy()
    {
        // Clear all tactic buttons
        ClearTacticButtons();
    }
}
