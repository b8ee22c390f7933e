/*
 * Lets the player click an enemy army on the map and read its state in two panels: a small quick
 * panel that tracks the army on screen, and a larger detailed panel. Update turns left clicks into
 * a hit test, which sets selectedArmy, and ShowQuickInfo then fills and places the quick panel.
 * The detail button swaps the quick panel for the detailed one. CloseDetailedInfo swaps back while
 * an army is still selected. Both panels build rich-text summaries from averages over the army's
 * active troops.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ArmySystem;

public class EnemyArmyUI : MonoBehaviour
{
    [Header("UI Panels")]
    public GameObject quickInfoPanel;  // Small info panel that appears next to the enemy
    public GameObject detailedInfoPanel;  // Larger panel that shows when clicking details
    
    [Header("Quick Info Components")]
    public TextMeshProUGUI quickInfoText;
    public Button showDetailsButton;
    
    [Header("Detailed Info Components")]
    public TextMeshProUGUI detailedInfoText;
    public Button closeDetailsButton;
    
    [Header("Settings")]
    public Vector3 quickInfoOffset = new Vector3(0, 2f, 0);  // Offset above enemy
    
    /// <summary>
    /// Cached once in Start and used for every screen/world conversion, so the scene needs a camera
    /// that Camera.main finds when this starts.
    /// </summary>
    private Camera mainCamera;
    /// <summary>
    /// The one shared piece of state: null means nothing is selected, and the quick panel only
    /// follows, shows or refreshes while it is set.
    /// </summary>
    private EnemyArmyController selectedArmy;
    /// <summary>
    /// Only set true when detailedInfoPanel exists, so CloseDetailedInfo always clears it.
    /// </summary>
    private bool isDetailedPanelOpen = false;
    
    void Start()
    {
        mainCamera = Camera.main;
        
        // Hide panels initially
        if (quickInfoPanel) quickInfoPanel.SetActive(false);
        if (detailedInfoPanel) detailedInfoPanel.SetActive(false);
        
        // Set up button listeners
        if (showDetailsButton)
            showDetailsButton.onClick.AddListener(ShowDetailedInfo);
        
        if (closeDetailsButton)
            closeDetailsButton.onClick.AddListener(CloseDetailedInfo);
    }
    
    void Update()
    {
        // Check for clicks on enemy armies
        if (Input.GetMouseButtonDown(0))
        {
            // A click that hits no army leaves the current selection and panels unchanged.
            HandleEnemyArmyClick();
        }
        
        // Close detailed panel with Escape key
        if (Input.GetKeyDown(KeyCode.Escape) && isDetailedPanelOpen)
        {
            CloseDetailedInfo();
        }
        
        // Update quick info position to follow enemy
        if (selectedArmy != null && quickInfoPanel != null && quickInfoPanel.activeSelf)
        {
            // Runs every frame the quick panel is visible, so the panel keeps up with a moving
            // army or camera.
            UpdateQuickInfoPosition();
        }
    }
    
    void HandleEnemyArmyClick()
    {
        // Prevent inspection during battle
        if (BattleManager.Instance != null && !BattleManager.Instance.CanOpenUI())
        {
            Debug.Log("Cannot inspect enemy armies during battle!");
            // Checked before the pointer test, so during battle every click only logs and returns.
            return;
        }
        
        // Check if we're clicking on UI
        if (UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
            return;
        
        Vector3 mousePosition = mainCamera.ScreenToWorldPoint(Input.mousePosition);
        // The converted point otherwise keeps a depth taken from the camera; flattening it to z =
        // 0 puts it on the plane used for the bounds and distance tests below.
        mousePosition.z = 0;
        
        // Check for enemy army at click position
        EnemyArmyController enemyArmy = FindEnemyArmyAtPosition(mousePosition);
        
        if (enemyArmy != null)
        {
            // Clicking the selected army again deselects it; clicking a different army switches
            // straight to it.
            if (selectedArmy == enemyArmy)
            {
                // Clicking same enemy again - hide panel
                HideQuickInfo();
            }
            else
            {
                // Select this enemy
                SelectEnemyArmy(enemyArmy);
            }
        }
    }
    
    /// <summary>
    /// Scans every EnemyArmyController in the scene on each click. When sprites overlap, the army
    /// whose centre is nearest the click wins. For example, a click 0.3 from A's centre and 0.8
    /// from B's, inside both sprites, picks A.
    /// </summary>
    EnemyArmyController FindEnemyArmyAtPosition(Vector3 worldPosition)
    {
        EnemyArmyController[] allEnemyArmies = FindObjectsOfType<EnemyArmyController>();
        EnemyArmyController closest = null;
        float closestDistance = float.MaxValue;
        
        foreach (EnemyArmyController army in allEnemyArmies)
        {
            // Check if click is on the enemy army sprite
            SpriteRenderer renderer = army.GetComponent<SpriteRenderer>();
            if (renderer != null)
            {
                if (renderer.bounds.Contains(worldPosition))
                {
                    float distance = Vector3.Distance(army.transform.position, worldPosition);
                    if (distance < closestDistance)
                    {
                        closest = army;
                        closestDistance = distance;
                    }
                }
            }
            else
            {
                // Without a sprite, check proximity instead
                float distance = Vector3.Distance(army.transform.position, worldPosition);
                // Armies without a SpriteRenderer only count within 0.5 world units of their
                // position.
                if (distance < 0.5f && distance < closestDistance)
                {
                    closest = army;
                    closestDistance = distance;
                }
            }
        }
        
        // Null when no army was hit, which the caller treats as nothing to do.
        return closest;
    }
    
    void SelectEnemyArmy(EnemyArmyController army)
    {
        // Set before ShowQuickInfo, because that method and everything it calls read selectedArmy.
        selectedArmy = army;
        ShowQuickInfo();
    }
    
    void ShowQuickInfo()
    {
        if (selectedArmy == null) return;
        
        // Close detailed panel if open
        if (isDetailedPanelOpen)
        {
            // CloseDetailedInfo calls back into ShowQuickInfo. The flag is already cleared by
            // then, so the nested call runs once and does not recurse again, and this call then
            // carries on.
            CloseDetailedInfo();
        }
        
        UpdateQuickInfoContent();
        
        if (quickInfoPanel)
        {
            quickInfoPanel.SetActive(true);
            UpdateQuickInfoPosition();
        }
    }
    
    void UpdateQuickInfoPosition()
    {
        if (selectedArmy == null || quickInfoPanel == null) return;
        
        // Position panel above the enemy army
        Vector3 worldPosition = selectedArmy.transform.position + quickInfoOffset;
        // With the default offset, an army at (3, 1, 0) is anchored at (3, 3, 0) before projection
        // to screen pixels.
        Vector3 screenPosition = mainCamera.WorldToScreenPoint(worldPosition);
        
        // Update panel position
        if (quickInfoPanel.GetComponent<RectTransform>() != null)
        {
            RectTransform panelRect = quickInfoPanel.GetComponent<RectTransform>();
            // The screen-space point is written straight to the RectTransform's position.
            panelRect.position = screenPosition;
        }
    }
    
    void UpdateQuickInfoContent()
    {
        if (selectedArmy == null || quickInfoText == null) return;
        
        Army armyData = selectedArmy.GetArmy();
        if (armyData == null) return;
        
        string info = $"<b>{armyData.armyName}</b>\n";
        info += $"Troops: {armyData.GetTotalTroopCount()}\n";
        // Shows excessHorses, the same field the detailed panel labels "Excess Horses".
        info += $"Horses: {armyData.excessHorses}\n";
        
        info += GetArmyConditionDescription(armyData);
        
        quickInfoText.text = info;
    }
    
    void ShowDetailedInfo()
    {
        if (selectedArmy == null) return;
        
        // selectedArmy is kept while the quick panel is hidden, so closing the detailed panel can
        // bring the quick panel back.
        Debug.Log("ShowDetailedInfo called");
        
        // Hide quick info
        if (quickInfoPanel) quickInfoPanel.SetActive(false);
        
        UpdateDetailedInfoContent();
        
        if (detailedInfoPanel)
        {
            detailedInfoPanel.SetActive(true);
            isDetailedPanelOpen = true;
        }
    }
    
    void UpdateDetailedInfoContent()
    {
        if (selectedArmy == null || detailedInfoText == null) return;
        
        Army armyData = selectedArmy.GetArmy();
        if (armyData == null) return;
        
        string info = $"<b>{armyData.armyName}</b>\n\n";
        
        // Basic army info
        info += $"<b>Army Overview:</b>\n";
        info += $"Total Troops: {armyData.GetTotalTroopCount()}\n";
        info += $"Excess Horses: {armyData.excessHorses}\n";
        info += $"Supply Level: {armyData.currentSupplyLevel}\n";
        info += $"Movement State: {armyData.movementState}\n";
        // F1 formats food with one decimal place, so 12.345 becomes 12.3.
        info += $"Food: {armyData.totalFood:F1}\n\n";
        
        // Army condition
        info += $"<b>Army Condition:</b>\n";
        info += GetDetailedArmyConditionDescription(armyData) + "\n\n";
        
        // Unit breakdown
        info += $"<b>Unit Composition:</b>\n";
        foreach (var unit in armyData.units)
        {
            // Units with nobody alive are left out of the composition list.
            if (unit.GetAliveCount() > 0)
            {
                info += $"• {unit.unitName}: {unit.GetAliveCount()}\n";
                
                // Add condition info for significant issues
                int wounded = unit.GetWoundedCount();
                float morale = unit.GetAverageMorale();
                float fatigue = unit.GetAverageFatigue();
                float hunger = unit.GetAverageHunger();
                
                // The outer test matches the weakest inner thresholds, so a tag line is only
                // written when at least one tag follows. For example, 2 wounded, morale 40,
                // fatigue 75 and hunger 10 give "(2 wounded) (poor morale) (exhausted)".
                if (wounded > 0 || morale < 50 || fatigue > 50 || hunger > 30)
                {
                    info += $"  ";
                    if (wounded > 0) info += $"({wounded} wounded) ";
                    if (morale < 30) info += "(low morale) ";
                    else if (morale < 50) info += "(poor morale) ";
                    if (fatigue > 70) info += "(exhausted) ";
                    else if (fatigue > 50) info += "(tired) ";
                    if (hunger > 60) info += "(starving) ";
                    else if (hunger > 30) info += "(hungry) ";
                    info += "\n";
                }
            }
        }
        
        detailedInfoText.text = info;
    }
    
    string GetArmyConditionDescription(Army army)
    {
        // Only troops whose status is Active count. The query is deferred, so each Average and
        // Count below walks the units again.
        var activeTroops = army.units.SelectMany(u => u.troops).Where(t => t.status == TroopStatus.Active);
        
        if (!activeTroops.Any())
        {
            // Returned before the averages, because LINQ Average throws on an empty sequence.
            return "No active troops";
        }
        
        float avgHealth = activeTroops.Average(t => t.health);
        float avgMorale = activeTroops.Average(t => t.morale);
        float avgFatigue = activeTroops.Average(t => t.fatigue);
        float avgHunger = activeTroops.Average(t => t.hunger);
        int woundedCount = activeTroops.Count(t => t.isWounded);
        int totalActive = activeTroops.Count();
        
        string condition = "";
        
        // Overall health assessment
        if (avgHealth > 80 && woundedCount == 0)
        {
            condition += "healthy";
        }
        else if (avgHealth > 60 && woundedCount < totalActive * 0.2f)
        {
            // Wounded limits are fractions of active troops. With avgHealth 70, 10 active troops
            // and 1 wounded, the first tier fails because someone is wounded, and 1 < 2 passes
            // here.
            condition += "in good health";
        }
        else if (avgHealth > 40 && woundedCount < totalActive * 0.4f)
        {
            condition += "somewhat wounded";
        }
        else
        {
            condition += "badly wounded";
        }
        
        // Fatigue assessment
        if (avgFatigue > 70)
        {
            condition += " and exhausted";
        }
        else if (avgFatigue > 40)
        {
            condition += " but tired";
        }
        else
        {
            // A fatigue phrase is always added, so the result always has health and fatigue parts.
            // Hunger and morale are only appended when they pass their thresholds.
            condition += " and well-rested";
        }
        
        // Hunger assessment
        if (avgHunger > 60)
        {
            condition += ", starving";
        }
        else if (avgHunger > 30)
        {
            condition += ", hungry";
        }
        
        // Morale assessment
        if (avgMorale < 30)
        {
            condition += ", demoralized";
        }
        else if (avgMorale < 50)
        {
            condition += ", low morale";
        }
        
        // Every piece after the first starts with " and", " but" or ", ", so trimming commas and
        // spaces only cleans the ends. An example result is "Condition: in good health but tired,
        // hungry".
        return $"Condition: {condition.Trim(',', ' ')}";
    }
    
    string GetDetailedArmyConditionDescription(Army army)
    {
        var activeTroops = army.units.SelectMany(u => u.troops).Where(t => t.status == TroopStatus.Active);
        
        if (!activeTroops.Any())
        {
            return "This army has no active troops remaining.";
        }
        
        float avgHealth = activeTroops.Average(t => t.health);
        float avgMorale = activeTroops.Average(t => t.morale);
        float avgFatigue = activeTroops.Average(t => t.fatigue);
        float avgHunger = activeTroops.Average(t => t.hunger);
        int woundedCount = activeTroops.Count(t => t.isWounded);
        int totalActive = activeTroops.Count();
        
        string description = "The army ";
        
        // Health description
        if (avgHealth > 80 && avgMorale > 70 && avgFatigue < 30 && avgHunger < 20)
        {
            // Each tier needs all four averages inside its limits at once, so a single bad average
            // drops the army to a lower tier, down to "poor shape".
            description += "looks to be in excellent condition. ";
        }
        else if (avgHealth > 60 && avgMorale > 50 && avgFatigue < 50 && avgHunger < 40)
        {
            description += "appears to be in good shape overall. ";
        }
        else if (avgHealth > 40 && avgMorale > 30 && avgFatigue < 70 && avgHunger < 60)
        {
            description += "looks to be in fair condition. ";
        }
        else
        {
            description += "appears to be in poor shape. ";
        }
        
        // Wounded description
        if (woundedCount > totalActive * 0.3f)
        {
            // Above 30 percent of active troops wounded counts as many. For example, 4 of 10 is
            // many, while 3 of 10 falls to "some".
            description += "Many troops bear wounds from recent battles. ";
        }
        else if (woundedCount > 0)
        {
            description += "Some troops show signs of injury. ";
        }
        
        // Fatigue description
        if (avgFatigue > 70)
        {
            description += "The soldiers look exhausted and struggle to maintain formation. ";
        }
        else if (avgFatigue > 40)
        {
            description += "The troops appear somewhat fatigued but still capable. ";
        }
        
        // Hunger description
        if (avgHunger > 60)
        {
            description += "The men look gaunt and desperate for food. ";
        }
        else if (avgHunger > 30)
        {
            description += "The soldiers appear hungry and restless. ";
        }
        
        // Morale description
        if (avgMorale < 30)
        {
            description += "Morale seems very low - some troops look ready to desert.";
        }
        else if (avgMorale < 50)
        {
            description += "The troops' spirits appear dampened.";
        }
        else if (avgMorale > 70)
        {
            // Morale from 50 to 70 adds no sentence, which leaves a trailing space that the Trim
            // below removes.
            description += "The soldiers appear confident and ready for battle.";
        }
        
        return description.Trim();
    }
    
    void CloseDetailedInfo()
    {
        if (detailedInfoPanel)
        {
            detailedInfoPanel.SetActive(false);
            isDetailedPanelOpen = false;
        }
        
        // Show quick info again
        if (selectedArmy != null)
        {
            // Reopens the quick panel for the still-selected army. HideQuickInfo clears the
            // selection before calling here, so deselecting closes both panels.
            ShowQuickInfo();
        }
    }
    
    void HideQuickInfo()
    {
        // Cleared before CloseDetailedInfo runs, so that call does not reopen the quick panel.
        selectedArmy = null;
        if (quickInfoPanel)
        {
            quickInfoPanel.SetActive(false);
        }
        
        if (isDetailedPanelOpen)
        {
            CloseDetailedInfo();
        }
    }
    
    // Method to hide quick info when clicking elsewhere
    public void HideQuickInfoFromExternalClick()
    {
        // Public entry point that lets other scripts or UI events clear the selection and close
        // both panels.
        HideQuickInfo();
    }
}
