/*
 * Shows the in-game clock, date and speed from the GameTimeManager singleton, and lets the player
 * change speed through optional buttons and keyboard keys. Start subscribes to the manager's time,
 * pause and speed events and draws the current state once; OnDestroy removes the same three
 * handlers. Pause and speed events both go through UpdateSpeedDisplay, which recolours the speed
 * label and highlights the matching button. Awake fixes the thread culture first, so every date
 * and time string later follows en-GB rules.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TimeUIController : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private TextMeshProUGUI timeDisplayText;
    [SerializeField] private TextMeshProUGUI dateDisplayText;
    [SerializeField] private TextMeshProUGUI speedDisplayText;
    
    [Header("Speed Control Buttons (Optional)")]
    [SerializeField] private Button pauseButton;
    [SerializeField] private Button speed1xButton;
    [SerializeField] private Button speed2xButton;
    [SerializeField] private Button speed3xButton;
    [SerializeField] private Button speed4xButton;
    [SerializeField] private Button nextSpeedButton;
    [SerializeField] private Button prevSpeedButton;
    
    /// <summary>
    /// Awake runs before any Start, so the culture is set before Start formats the first date.
    /// Setting the Default* properties as well covers threads created later. The full month name
    /// written by the date format comes from this culture.
    /// </summary>
    private void Awake()
    {
        // Force culture for whole thread
        var culture = new System.Globalization.CultureInfo("en-GB");
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
    }
    
    void Start()
    {
        // If the manager is missing here, no events are subscribed and the labels keep their
        // authored text. Buttons are still wired, because each listener looks up Instance only
        // when clicked.
        if (GameTimeManager.Instance != null)
        {
            // Subscribe to time changes
            GameTimeManager.Instance.OnTimeChanged += UpdateTimeDisplay;
            GameTimeManager.Instance.OnPauseStateChanged += OnPauseStateChanged;
            GameTimeManager.Instance.OnSpeedChanged += OnSpeedChanged;
            
            // Initial display update
            UpdateTimeDisplay(GameTimeManager.Instance.CurrentGameTime);
            UpdateSpeedDisplay();
        }
        else
        {
            Debug.LogError("GameTimeManager not found! Make sure it exists in the scene.");
        }
        
        // Setup button listeners
        SetupButtons();
    }
    
    void OnDestroy()
    {
        // Removing the handlers means the manager's events no longer hold delegates pointing at
        // this destroyed component.
        if (GameTimeManager.Instance != null)
        {
            GameTimeManager.Instance.OnTimeChanged -= UpdateTimeDisplay;
            GameTimeManager.Instance.OnPauseStateChanged -= OnPauseStateChanged;
            GameTimeManager.Instance.OnSpeedChanged -= OnSpeedChanged;
        }
    }
    
    /// <summary>
    /// Unassigned buttons are skipped. Each lambda resolves GameTimeManager.Instance at click time,
    /// so a click with no manager does nothing. This runs once from Start; a second call would add
    /// a duplicate listener to every button.
    /// </summary>
    private void SetupButtons()
    {
        if (pauseButton)
            pauseButton.onClick.AddListener(() => GameTimeManager.Instance?.TogglePause());
        
        if (speed1xButton)
            speed1xButton.onClick.AddListener(() => GameTimeManager.Instance?.SetSpeedLevel(1));
        
        if (speed2xButton)
            speed2xButton.onClick.AddListener(() => GameTimeManager.Instance?.SetSpeedLevel(2));
        
        if (speed3xButton)
            speed3xButton.onClick.AddListener(() => GameTimeManager.Instance?.SetSpeedLevel(3));
        
        if (speed4xButton)
            speed4xButton.onClick.AddListener(() => GameTimeManager.Instance?.SetSpeedLevel(4));
        
        if (nextSpeedButton)
            nextSpeedButton.onClick.AddListener(() => GameTimeManager.Instance?.NextSpeed());
        
        if (prevSpeedButton)
            prevSpeedButton.onClick.AddListener(() => GameTimeManager.Instance?.PreviousSpeed());
    }
    
    void Update()
    {
        // Keyboard shortcuts for speed control
        if (Input.GetKeyDown(KeyCode.Space))
        {
            // In this method only the Space toggle checks IsInPlayerBattle; the number, plus,
            // minus and backquote keys call the manager directly.
            if (GameTimeManager.Instance != null && !GameTimeManager.Instance.IsInPlayerBattle)
            {
                GameTimeManager.Instance.TogglePause();
            }
        }
        
        // Number keys for speed control
        if (Input.GetKeyDown(KeyCode.Alpha1)) GameTimeManager.Instance?.SetSpeedLevel(1);
        if (Input.GetKeyDown(KeyCode.Alpha2)) GameTimeManager.Instance?.SetSpeedLevel(2);
        if (Input.GetKeyDown(KeyCode.Alpha3)) GameTimeManager.Instance?.SetSpeedLevel(3);
        if (Input.GetKeyDown(KeyCode.Alpha4)) GameTimeManager.Instance?.SetSpeedLevel(4);
        
        // Plus and minus keys for speed control
        if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.Plus) || Input.GetKeyDown(KeyCode.KeypadPlus))
            GameTimeManager.Instance?.NextSpeed();
        
        if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
            GameTimeManager.Instance?.PreviousSpeed();
        
        // Tilde key for speed toggle
        if (Input.GetKeyDown(KeyCode.BackQuote))
            GameTimeManager.Instance?.ToggleSpeed();
    }
    
    /// <summary>
    /// HH is the 24-hour clock, so 5:07 pm shows as "Time: 17:07". The date shows a two-digit day,
    /// the full month name and a four-digit year.
    /// </summary>
    private void UpdateTimeDisplay(DateTime gameTime)
    {
        if (timeDisplayText)
        {
            timeDisplayText.text = $"Time: {gameTime:HH:mm}";
        }
        
        if (dateDisplayText)
        {
            dateDisplayText.text = $"Date: {gameTime:dd MMMM yyyy}";
        }
    }
    
    /// <summary>
    /// The label and its colour are updated only when both the label and the manager exist. Button
    /// highlighting still runs without the label.
    /// </summary>
    private void UpdateSpeedDisplay()
    {
        if (speedDisplayText && GameTimeManager.Instance != null)
        {
            var speedString = GameTimeManager.Instance.GetSpeedDisplayString();
            speedDisplayText.text = "Speed: " + speedString;
            
            // Color coding based on speed
            if (!GameTimeManager.Instance.IsPaused)
            {
                switch (GameTimeManager.Instance.CurrentSpeedLevel)
                {
                    case 1:
                        speedDisplayText.color = Color.white;
                        break;
                    case 2:
                        speedDisplayText.color = Color.yellow;
                        break;
                    case 3:
                        speedDisplayText.color = Color.cyan;
                        break;
                    case 4:
                        speedDisplayText.color = Color.red;
                        break;
                }
            }
            else
            {
                speedDisplayText.color = Color.gray;
            }
        }
        
        // Update button states if using buttons
        UpdateButtonStates();
       
    }
    
    private void UpdateButtonStates()
    {
        // Reads speed and pause once, so every button is judged against the same state.
        if (GameTimeManager.Instance == null) return;
        
        int currentSpeed = GameTimeManager.Instance.CurrentSpeedLevel;
        bool isPaused = GameTimeManager.Instance.IsPaused;

        // Update button highlight states
        if (speed1xButton)
            UpdateButtonAppearance(speed1xButton, currentSpeed == 1 && !isPaused);
        
        if (speed2xButton)
            UpdateButtonAppearance(speed2xButton, currentSpeed == 2 && !isPaused);
        
        if (speed3xButton)
            UpdateButtonAppearance(speed3xButton, currentSpeed == 3 && !isPaused);
        
        if (speed4xButton)
            UpdateButtonAppearance(speed4xButton, currentSpeed == 4 && !isPaused);

        if (pauseButton)
            UpdateButtonAppearance(pauseButton, isPaused);
    }
    
    private void UpdateButtonAppearance(Button button, bool isActive)
    {
        if (button == null) return;
        
        // ColorBlock is a struct, so this is a copy. The edited copy must be assigned back to
        // button.colors for the change to show. Only the normal and selected colours change; the
        // highlighted and pressed colours keep their authored values.
        var colors = button.colors;
        if (isActive)
        {
            colors.normalColor = Color.green;
            colors.selectedColor = Color.green;
        }
        else
        {
            colors.normalColor = Color.white;
            colors.selectedColor = Color.white;
        }
        button.colors = colors;
    }
    
    private void OnPauseStateChanged(bool isPaused)
    {
        UpdateSpeedDisplay();
    }
    
    private void OnSpeedChanged(int newSpeedLevel)
    {
        UpdateSpeedDisplay();
        
        Debug.Log($"Speed changed to {newSpeedLevel}x");

        
        // Optional: Flash the speed display
        ShowSpeedChangeNotification(newSpeedLevel);
    }
    
    private void ShowSpeedChangeNotification(int speedLevel)
    {
        if (speedDisplayText)
        {
            // Each speed change starts its own coroutine. With rapid changes, the flashes overlap,
            // but each one ends by redrawing the current state.
            StartCoroutine(FlashSpeedDisplay());
        }
    }
    
    private System.Collections.IEnumerator FlashSpeedDisplay()
    {
        if (speedDisplayText == null) yield break;
        
        // Cyan shows for 0.2 seconds. UpdateSpeedDisplay then restores the colour for the current
        // level or the grey for paused.
        speedDisplayText.color = Color.cyan;
        yield return new WaitForSeconds(0.2f);
        UpdateSpeedDisplay();
    }
}
