using UnityEngine;
using UnityEngine.SceneManagement;
using System.Linq;

/// <summary>
/// Singleton that survives scene loads. It checks for the end of the game on a 5-second timer, and
/// right away when OnEnemyArmyDefeated is called.
/// </summary>
public class GameStateManager : MonoBehaviour
{
    public static GameStateManager Instance { get; private set; }

    [Header("End Game UI Panels")]
    public GameObject victoryPanel; // Panel shown when player wins
    public GameObject defeatPanel;  // Panel shown when player loses
    
    [Header("UI Elements to Hide on Game End")]
    public GameObject[] uiElementsToHide; // Array of UI elements to hide when game ends
    
    /// <summary>
    /// Not serialized, so every instance starts with false whatever the scene holds.
    /// </summary>
    [System.NonSerialized] public bool gameEnded = false;

    private void Awake()
    {
        // The first instance wins. Any later copy, such as one in a reloaded game scene, destroys
        // itself so only one timer runs.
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
        // Ensure panels are hidden at start
        if (victoryPanel) victoryPanel.SetActive(false);
        if (defeatPanel) defeatPanel.SetActive(false);
        
        // Check game ending conditions every 5 seconds
        InvokeRepeating("CheckGameEndConditions", 5f, 5f);
    }

    private void CheckGameEndConditions()
    {
        // After the game ends the repeating invoke keeps firing, but it does nothing.
        if (gameEnded) return;

        // Check for defeat first (player army all dead)
        if (CheckDefeatCondition())
        {
            // If both conditions hold on the same tick, defeat wins and victory is never checked.
            TriggerDefeat();
            return;
        }

        // Then check victory (all enemy armies dead)
        if (CheckVictoryCondition())
        {
            TriggerVictory();
            return;
        }
    }

    private bool CheckDefeatCondition()
    {
        var playerArmy = ArmyManager.Instance?.GetPlayerArmy();
        // A missing manager or army counts as not defeated. An army with no units, or with no
        // Active troops, counts as defeated.
        if (playerArmy == null) return false;

        // Check if all player troops are dead
        return !playerArmy.units
            .SelectMany(u => u.troops)
            .Where(t => t.status == ArmySystem.TroopStatus.Active)
            .Any();
    }

    private bool CheckVictoryCondition()
    {
        // Without an enemy manager, victory can never trigger.
        if (EnemyArmyManager.Instance == null) return false;

        // Check if all enemy armies are defeated
        return EnemyArmyManager.Instance.GetActiveEnemyArmyCount() == 0;
    }

    public void TriggerVictory()
    {
        if (gameEnded) return;

        if (GameTimeManager.Instance != null)
            GameTimeManager.Instance.Pause();
        // Set before the UI changes, so any later call stops at the guard above.
        gameEnded = true;

        Debug.Log("Victory achieved! All enemy armies defeated!");

        // Pause the game
        if (GameTimeManager.Instance != null)
        {
            GameTimeManager.Instance.Pause();
        }

        // Hide HUD and other UI elements
        HideGameUI();

        // Show victory panel
        if (victoryPanel) victoryPanel.SetActive(true);
    }

    public void TriggerDefeat()
    {
        if (gameEnded) return;
        if (GameTimeManager.Instance != null)
            GameTimeManager.Instance.Pause();

        gameEnded = true;

        Debug.Log("Defeat! All player troops are dead!");

        // Pause the game
        if (GameTimeManager.Instance != null)
        {
            GameTimeManager.Instance.Pause();
        }

        // Hide HUD and other UI elements
        HideGameUI();

        // Show defeat panel
        if (defeatPanel) defeatPanel.SetActive(true);
    }

    private void HideGameUI()
    {
        // Hide all UI elements specified in the inspector
        foreach (GameObject uiElement in uiElementsToHide)
        {
            if (uiElement != null)
            {
                uiElement.SetActive(false);
            }
        }
    }

    public void QuitGame()
    {
        Application.Quit();
        Debug.Log("Game is quitting");
    }

    /// <summary>
    /// Lets the end of the game show up at once instead of waiting up to 5 seconds for the timer.
    /// </summary>
    public void OnEnemyArmyDefeated()
    {
        if (!gameEnded)
        {
            CheckGameEndConditions();
        }
    }

    /// <summary>
    /// This object survives scene loads, so it is destroyed here too. That lets the next game
    /// scene's copy become Instance instead of destroying itself in Awake.
    /// </summary>
    public void ReturnToMainMenuFromGame()
    {
        // Destroy singleton instances before loading main menu
        // to prevent errors when accessing other game objects in the new scene
        if (GameTimeManager.Instance != null)
            Destroy(GameTimeManager.Instance.gameObject);
            
        if (ArmyManager.Instance != null)
            Destroy(ArmyManager.Instance.gameObject);
            
        if (BattleManager.Instance != null)
            Destroy(BattleManager.Instance.gameObject);
            
        if (EnemyArmyManager.Instance != null)
            Destroy(EnemyArmyManager.Instance.gameObject);
            
        // Destroy this game state manager
        Destroy(gameObject);
        
        // Load the main menu scene (assuming it has build index 0)
        SceneManager.LoadScene(0);
    }
}
