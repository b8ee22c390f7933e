/*
 * Runs one persistent game clock that, while unpaused, moves a DateTime forward in fixed 15-minute
 * ticks paced by real frame time, and broadcasts each tick. Update feeds Time.deltaTime into an
 * accumulator, and each full step of the current speed level yields one tick. Each tick goes first
 * to registered ITimeDependent observers and then to C# events, with extra hour, day, month and
 * year notifications when those fields roll over. The clock starts paused, so nothing advances
 * until Resume or TogglePause is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameTimeManager : MonoBehaviour
{
    /// <summary>
    /// Null until the first instance's Awake runs; any later copy destroys its own GameObject in
    /// Awake and leaves this pointing at the first.
    /// </summary>
    public static GameTimeManager Instance { get; private set; }

    [Header("Time Configuration")]
    [SerializeField] private int startingYear = 1066;
    [SerializeField] private int startingMonth = 1;
    [SerializeField] private int startingDay = 1;
    [SerializeField] private int startingHour = 6;
    [SerializeField] private int startingMinute = 0;
    
    [Header("Speed Settings")]
    [SerializeField] private float speed1x = 2f; // 15 minutes per 2 seconds
    [SerializeField] private float speed2x = 1f; // 15 minutes per 1 second
    [SerializeField] private float speed3x = 0.5f; // 15 minutes per 0.5 seconds
    [SerializeField] private float speed4x = 0.25f; // 15 minutes per 0.25 seconds
    /// <summary>
    /// Expected range is 1 to 4: SetSpeedLevel clamps to it, and GetSpeedValue falls back to
    /// speed1x for any other serialized value.
    /// </summary>
    [SerializeField] private int currentSpeedLevel = 1;
    
    // State
    private bool isPaused = true;
    private bool isInPlayerBattle = false;
    private DateTime currentGameTime;
    /// <summary>
    /// Real seconds carried between frames that have not yet added up to a whole tick.
    /// </summary>
    private float timeAccumulator;
    
    // Observers
    private List<ITimeDependent> timeDependentSystems = new List<ITimeDependent>();
    
    // Events
    public event Action<DateTime> OnTimeChanged;
    public event Action<DateTime> OnDayChanged;
    public event Action<DateTime> OnMonthChanged;
    public event Action<DateTime> OnYearChanged;
    public event Action<bool> OnPauseStateChanged;
    public event Action<int> OnSpeedChanged;
    
    // Properties
    public DateTime CurrentGameTime => currentGameTime;
    public bool IsPaused => isPaused;
    public float CurrentSpeed => GetSpeedValue(currentSpeedLevel);
    public int CurrentSpeedLevel => currentSpeedLevel;
    public int CurrentYear => currentGameTime.Year;
    public int CurrentMonth => currentGameTime.Month;
    public int CurrentDay => currentGameTime.Day;
    public int CurrentHour => currentGameTime.Hour;
    public int CurrentMinute => currentGameTime.Minute;
    public bool IsInPlayerBattle => isInPlayerBattle;

    /// <summary>
    /// The DateTime constructor throws if the serialized starting fields form an invalid date, such
    /// as month 13 or day 30 in February.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // Keeps the clock, its speed and its observer list alive across scene loads.
        DontDestroyOnLoad(gameObject);
        
        // Initialize time
        currentGameTime = new DateTime(startingYear, startingMonth, startingDay, startingHour, startingMinute, 0);
    }

    void Update()
    {
        if (!isPaused)
        {
            UpdateTime();
        }
    }
    
    void UpdateTime()
    {
        // Elapsed real seconds add up here, so short frames are not lost: several frames can be
        // needed before a single tick fires.
        timeAccumulator += Time.deltaTime;
        // Read once per frame, so a speed change takes effect from the next frame.
        float currentTimeStep = GetSpeedValue(currentSpeedLevel);
        
        // Can fire several ticks in one frame: at level 4 (0.25 s) a 0.6 s frame gives two ticks
        // and leaves 0.1 s for the next frame.
        while (timeAccumulator >= currentTimeStep)
{
    timeAccumulator -= currentTimeStep;
    DateTime previousTime = currentGameTime;
    
    // Advance time by 15 minutes - simple fixed increment
    currentGameTime = currentGameTime.AddMinutes(15);
    
    // Notify time-dependent systems
    foreach (var system in timeDependentSystems.ToArray())
    {
        // Observers hear each tick in registration order before OnTimeChanged fires; looping over
        // an array snapshot lets an observer register or unregister during its callback.
        system.OnTimeUpdate(currentGameTime);
    }
    OnTimeChanged?.Invoke(currentGameTime);
    
    // Check for hour change
    if (currentGameTime.Hour != previousTime.Hour)
    {
        // Comparing the old and new hour fields catches the rollover, for example 09:45 to 10:00.
        foreach (var system in timeDependentSystems)
            system.OnHourUpdate(currentGameTime);
    }
    
    // Check for day change
    if (currentGameTime.Day != previousTime.Day)
    {
        // A day rollover, for example 23:45 to 00:00, reaches observers through OnDayUpdate and
        // listeners through OnDayChanged.
        foreach (var system in timeDependentSystems)
            system.OnDayUpdate(currentGameTime);
        OnDayChanged?.Invoke(currentGameTime);
    }
    
    // Month and year changes are raised only as events, not to ITimeDependent observers, and they
    // can only happen on a tick that also changed the day.
    if (currentGameTime.Month != previousTime.Month)
        OnMonthChanged?.Invoke(currentGameTime);
    
    if (currentGameTime.Year != previousTime.Year)
        OnYearChanged?.Invoke(currentGameTime);
}
    }
    
    /// <summary>
    /// Maps a speed level to the real seconds per 15-minute tick, so a smaller value means faster
    /// game time.
    /// </summary>
    float GetSpeedValue(int speedLevel)
    {
        switch (speedLevel)
        {
            case 1: return speed1x;
            case 2: return speed2x;
            case 3: return speed3x;
            case 4: return speed4x;
            default: return speed1x;
        }
    }
    
    #region Time Control Methods
    
    /// <summary>
    /// Guarded so repeat calls raise no duplicate events; listeners hear OnPauseStateChanged before
    /// observers get OnPause.
    /// </summary>
    public void Pause()
    {
        if (!isPaused)
        {
            isPaused = true;
            OnPauseStateChanged?.Invoke(true);
            
            foreach (var system in timeDependentSystems)
                system.OnPause();
        }
    }
    
    public void Resume()
    {
        if (isPaused)
        {
            isPaused = false;
            OnPauseStateChanged?.Invoke(false);
            
            foreach (var system in timeDependentSystems)
                system.OnResume();
        }
    }
    
    /// <summary>
    /// Only this method checks the battle flag; Pause and Resume still work during a battle when
    /// called directly.
    /// </summary>
    public void TogglePause()
    {
        // Don't allow manual pause/resume during battle
        if (isInPlayerBattle)
        {
            Debug.Log("Cannot manually pause/unpause during battle!");
            return;
        }
        
        if (isPaused)
            Resume();
        else
            Pause();
    }
    
    public void SetSpeedLevel(int speedLevel)
    {
        // For example, NextSpeed at level 4 asks for 5, which clamps to 4; that matches the
        // current level, so no event fires.
        int newLevel = Mathf.Clamp(speedLevel, 1, 4);
        if (newLevel != currentSpeedLevel)
        {
            currentSpeedLevel = newLevel;
            OnSpeedChanged?.Invoke(currentSpeedLevel);
        }
    }
    
    public void NextSpeed()
    {
        SetSpeedLevel(currentSpeedLevel + 1);
    }
    
    public void PreviousSpeed()
    {
        SetSpeedLevel(currentSpeedLevel - 1);
    }
    
    public void ToggleSpeed()
    {
        // Cycle through speeds: 1 -> 2 -> 3 -> 4 -> 1
        int newLevel = currentSpeedLevel >= 4 ? 1 : currentSpeedLevel + 1;
        // Wraps from 4 back to 1, unlike NextSpeed, which stops at 4.
        SetSpeedLevel(newLevel);
    }
    
    #endregion
    
    #region Observer Pattern Implementation
    
    public void RegisterTimeDependent(ITimeDependent system)
    {
        // The Contains check keeps an observer from being notified twice per tick.
        if (!timeDependentSystems.Contains(system))
            timeDependentSystems.Add(system);
    }
    
    public void UnregisterTimeDependent(ITimeDependent system)
    {
        // Removing an observer that was never registered changes nothing.
        timeDependentSystems.Remove(system);
    }
    
    #endregion
    
    #region Utility Methods
    
    public float GetGameHoursPassed(DateTime startTime)
    {
        // Negative if startTime is later than the current game time; for example, a start of 06:00
        // with the clock at 09:30 gives 3.5.
        return (float)(currentGameTime - startTime).TotalHours;
    }
    
    public float GetGameDaysPassed(DateTime startTime)
    {
        return (float)(currentGameTime - startTime).TotalDays;
    }
    
    public string GetFormattedTime()
    {
        // Month names follow the current culture, for example "01 January 1066 - 06:00" under
        // English.
        return $"{currentGameTime:dd MMMM yyyy} - {currentGameTime:HH:mm}";
    }
    
    public string GetFormattedDate()
    {
        return $"{currentGameTime:dd MMMM yyyy}";
    }
    
    public string GetFormattedTimeOnly()
    {
        return $"{currentGameTime:HH:mm}";
    }
    
    public string GetSpeedDisplayString()
    {
        if (isPaused)
            return "PAUSED";
        
        // Shows the level number, such as "3x", not the seconds per tick.
        return $"{currentSpeedLevel}x";
    }

    public void SetPlayerBattleState(bool inBattle)
    {
        // Stored only as the flag that TogglePause consults; it does not pause the clock by
        // itself.
        isInPlayerBattle = inBattle;
    
    }
    #endregion
}
