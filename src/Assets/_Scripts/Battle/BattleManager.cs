/*
 * Detects hostile armies sharing a hex cell, runs the battles between them and ends those battles.
 * RegisterArmyLocation and RemoveArmyFromLocation keep two per-cell lists: one of the armies
 * present and one of their arrival order. CheckForBattles queues the first hostile pair on a cell
 * in armiesWaitingForBattle. On each time tick, OnTimeUpdate starts the queued battles and
 * advances active ones in 30-minute phases. EndBattle pulls defeated or retreating sides off the
 * cell and checks the cell again. Battles involving the player open the battle UI and pause game
 * time until tactics are chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmySystem;
using UnityEngine;

public class BattleManager : MonoBehaviour, ITimeDependent
{
    /// <summary>
    /// Set by the first instance to wake; any later copy destroys itself in Awake.
    /// </summary>
    public static BattleManager Instance { get; private set; }

    [Header("UI Reference")]
    public BattleUI battleUI;

    [Header("UI Management")]
    public PlayerArmyUI playerArmyUI;
    public EnemyArmyUI enemyArmyUI;
    public HexGridInteraction hexGridInteraction;
    /// <summary>
    /// Set by StartBattle when the player army is on either side. Cleared in EndBattle only when
    /// the ending battle is the one on screen, and it gates CanOpenUI.
    /// </summary>
    private bool isPlayerInBattle = false;
    public bool IsPlayerInBattle => isPlayerInBattle;

    [Header("Battle Management")]
    private List<Battle> activeBattles = new List<Battle>();
    /// <summary>
    /// The battle shown in battleUI. Only ShowBattleUI sets it, and only for battles involving the
    /// player.
    /// </summary>
    private Battle currentViewedBattle;
    /// <summary>
    /// Armies paired by CheckForBattles whose battle has not started yet. They are left out of
    /// further pairing until StartPendingBattles consumes them on the next tick.
    /// </summary>
    private List<Army> armiesWaitingForBattle = new List<Army>();


    /// <summary>
    /// Armies currently standing on each cell. A key is removed once its list empties, so a missing
    /// key means the cell is empty.
    /// </summary>
    private Dictionary<HexCell, List<Army>> armiesByLocation = new Dictionary<HexCell, List<Army>>();
    /// <summary>
    /// The same membership as armiesByLocation, kept in registration order. StartBattle uses it to
    /// pick the initiator.
    /// </summary>
    private Dictionary<HexCell, List<Army>> arrivalOrderByLocation = new Dictionary<HexCell, List<Army>>();

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            Debug.Log("BattleManager initialized and ready");
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        // Registering here is what makes OnTimeUpdate run. OnDestroy unregisters so the time
        // manager does not keep calling a destroyed object.
        if (GameTimeManager.Instance != null)
        {
            GameTimeManager.Instance.RegisterTimeDependent(this);
        }
    }

    private void OnDestroy()
    {
        if (GameTimeManager.Instance != null)
        {
            GameTimeManager.Instance.UnregisterTimeDependent(this);
        }
    }

    /// <summary>
    /// Example: an army with average morale exactly 20 counts as retreating, as does one with no
    /// active troops, even if its flag is unset.
    /// </summary>
    private bool ShouldArmyRetreat(BattleArmy battleArmy)
    {
        return battleArmy.isRetreating ||
               battleArmy.GetAverageBattleMorale() <= 20f ||
               battleArmy.GetActiveTroopCount() == 0;
    }

    /// <summary>
    /// The army is first removed from whatever cell it was on, so it is listed on at most one cell.
    /// It is then appended last in the arrival order, which makes re-registering on the same cell
    /// move it to the back.
    /// </summary>
    public void RegisterArmyLocation(Army army, HexCell location)
    {
        RemoveArmyFromLocation(army);

        if (!armiesByLocation.ContainsKey(location))
        {
            armiesByLocation[location] = new List<Army>();
        }
        armiesByLocation[location].Add(army);

        if (!arrivalOrderByLocation.ContainsKey(location))
        {
            arrivalOrderByLocation[location] = new List<Army>();
        }
        arrivalOrderByLocation[location].Add(army);
        CheckForBattles(location);
    }

    public void RemoveArmyFromLocation(Army army)
    {
        // A copy is iterated because emptied cells are removed from the dictionary inside the
        // loop.
        foreach (var kvp in armiesByLocation.ToList())
        {
            if (kvp.Value.Contains(army))
            {
                kvp.Value.Remove(army);
                // Whoever waited to fight here is paired again with those still here
                armiesWaitingForBattle.Remove(army);
                // This also clears the waiting mark of every army still on the cell, so the
                // CheckForBattles call below can consider them again.
                armiesWaitingForBattle.RemoveAll(kvp.Value.Contains);
                if (kvp.Value.Count == 0)
                {
                    armiesByLocation.Remove(kvp.Key);
                }
                CheckForBattles(kvp.Key);
            }
        }
        // The arrival order is pruned separately and triggers no battle check.
        foreach (var kvp in arrivalOrderByLocation.ToList())
        {
            if (kvp.Value.Contains(army))
            {
                kvp.Value.Remove(army);
                if (kvp.Value.Count == 0)
                {
                    arrivalOrderByLocation.Remove(kvp.Key);
                }
            }
        }
    }

    /// <summary>
    /// Queues at most one hostile pair per call. Example: on a cell holding A and B (allies) and C
    /// (at war with A), the pair (A,B) is skipped, then A and C are queued and B is left free.
    /// </summary>
    private void CheckForBattles(HexCell location)
    {
        if (!armiesByLocation.ContainsKey(location) || armiesByLocation[location].Count < 2)
        {
            return;
        }

        var armiesAtLocation = armiesByLocation[location];
  
        // An army already fighting, or already queued for a fight, cannot be paired again.
        var availableArmies = armiesAtLocation.Where(a =>
            !IsArmyInBattle(a) &&
            !armiesWaitingForBattle.Contains(a)).ToList();

        if (armiesAtLocation.Count > 1)
        {
            Debug.Log($"[BATTLE MANAGER] {armiesAtLocation.Count} armies on tile {location.coordinates}:");
            foreach (var army in armiesAtLocation)
            {
                Debug.Log($"  - {army.armyName} ({army.faction}) - In Battle: {IsArmyInBattle(army)}, Waiting: {armiesWaitingForBattle.Contains(army)}");
            }
        }

        if (availableArmies.Count < 2)
        {
            if (armiesAtLocation.Count >= 2)
            {
                Debug.Log($"[BATTLE MANAGER] Not enough available armies for battle at {location.coordinates} (some may be in battle or waiting)");
            }
            return;
        }

        // Pairs are tried in the list's order, and the method returns after the first pair whose
        // factions are at war.
        for (int i = 0; i < availableArmies.Count; i++)
        {
            for (int j = i + 1; j < availableArmies.Count; j++)
            {
                Army army1 = availableArmies[i];
                Army army2 = availableArmies[j];

                if (FactionRelations.AreFactionsAtWar(army1.faction, army2.faction))
                {
                    if (!armiesWaitingForBattle.Contains(army1))
                        armiesWaitingForBattle.Add(army1);
                    if (!armiesWaitingForBattle.Contains(army2))
                        armiesWaitingForBattle.Add(army2);
              Debug.Log($"Battle will commence between {army1.armyName} ({army1.faction}) and {army2.armyName} ({army2.faction}) at {location.coordinates}");
                    return;
                }
            }
        }
    }

    private bool IsArmyInBattle(Army army)
    {
        return activeBattles.Any(b => b.initiator.originalArmy == army || b.defender.originalArmy == army);
    }

    /// <summary>
    /// Queued battles start before phases are processed. The list is copied because EndBattle
    /// removes battles during the loop.
    /// </summary>
    public void OnTimeUpdate(DateTime newTime)
    {
        StartPendingBattles();

        foreach (var battle in activeBattles.ToList())
        {
            if (battle.isActive)
            {
                var timeElapsedMinutes = (newTime - battle.battleStartTime).TotalMinutes;

                // Phase n runs once at least n×30 minutes have passed since the start. For
                // example, currentPhase 3 runs when 90 or more minutes have elapsed, and at most
                // one phase runs per battle per tick.
                if (timeElapsedMinutes >= (battle.currentPhase * 30))
                {
                    battle.ProcessBattlePhase();

                    if (battle == currentViewedBattle && battleUI != null)
                    {
                        battleUI.UpdateBattleDisplay();

                        // Pausing after each phase of the viewed, still-running battle lets the
                        // player pick a tactic. SelectTacticForCurrentBattle resumes time once
                        // both sides have chosen.
                        if (GameTimeManager.Instance != null && battle.isActive)
                        {
                            GameTimeManager.Instance.Pause();
                        }
                    }

                    if (!battle.isActive)
                    {
                        EndBattle(battle);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Waiting armies are regrouped by their own currentLocation rather than by the cell
    /// dictionaries. An army with no location is skipped and stays queued.
    /// </summary>
    private void StartPendingBattles()
    {
        if (armiesWaitingForBattle.Count < 2) return;

        var armiesByPosition = new Dictionary<HexCell, List<Army>>();

        foreach (var army in armiesWaitingForBattle)
        {
            if (army.currentLocation != null)
            {
                if (!armiesByPosition.ContainsKey(army.currentLocation))
                    armiesByPosition[army.currentLocation] = new List<Army>();
                armiesByPosition[army.currentLocation].Add(army);
            }
        }

        foreach (var locationGroup in armiesByPosition)
        {
            HexCell position = locationGroup.Key;
            List<Army> armiesAtPosition = locationGroup.Value;

            if (armiesAtPosition.Count >= 2)
            {
                bool battleStarted = false;
                // Only one battle starts per cell per tick; any other waiting armies there stay
                // queued for a later tick. Removing from armiesWaitingForBattle here is possible
                // because the loops run over the separate armiesByPosition lists.
                for (int i = 0; i < armiesAtPosition.Count && !battleStarted; i++)
                {
                    for (int j = i + 1; j < armiesAtPosition.Count; j++)
                    {
                        if (FactionRelations.AreFactionsAtWar(armiesAtPosition[i].faction, armiesAtPosition[j].faction))
                        {
                            StartBattle(armiesAtPosition[i], armiesAtPosition[j], position);

                            armiesWaitingForBattle.Remove(armiesAtPosition[i]);
                            armiesWaitingForBattle.Remove(armiesAtPosition[j]);
                            battleStarted = true;
                            break;
                        }
                    }
                }
            }
        }
    }

    
    private void StartBattle(Army army1, Army army2, HexCell location)
    {

        // The player army is halted through the player character's controller, and any other army
        // through the game object EnemyArmyManager maps to it. A missing object or controller is
        // skipped.
        if (army1 == ArmyManager.Instance.GetPlayerArmy())
        {
            var playerPathfinding = ArmyManager.Instance.playerCharacter?.GetComponent<HexPathfindingController>();
            if (playerPathfinding != null)
            {
                playerPathfinding.StopMovementForBattle();
            }
        }
        else
        {
            var enemyArmyObj = EnemyArmyManager.Instance?.GetEnemyArmyGameObject(army1);
            if (enemyArmyObj != null)
            {
                var enemyPathfinding = enemyArmyObj.GetComponent<EnemyPathfindingController>();
                if (enemyPathfinding != null)
                {
                    enemyPathfinding.StopMovementForBattle();
                }
            }
        }

        if (army2 == ArmyManager.Instance.GetPlayerArmy())
        {
            var playerPathfinding = ArmyManager.Instance.playerCharacter?.GetComponent<HexPathfindingController>();
            if (playerPathfinding != null)
            {
                playerPathfinding.StopMovementForBattle();
            }
        }
        else
        {
            var enemyArmyObj = EnemyArmyManager.Instance?.GetEnemyArmyGameObject(army2);
            if (enemyArmyObj != null)
            {
                var enemyPathfinding = enemyArmyObj.GetComponent<EnemyPathfindingController>();
                if (enemyPathfinding != null)
                {
                    enemyPathfinding.StopMovementForBattle();
                }
            }
        }
        
        // army1 initiates unless the arrival list for this cell says otherwise.
        Army attacker = army1;
        Army defender = army2;
        
        if (arrivalOrderByLocation.ContainsKey(location))
        {
            var armiesAtLocation = arrivalOrderByLocation[location];
            int arrivalIndex1 = armiesAtLocation.IndexOf(army1);
            int arrivalIndex2 = armiesAtLocation.IndexOf(army2);
            // A higher index means the army registered later. Example: with arrival order [A,B],
            // army1=A (index 0) and army2=B (index 1), so B initiates. If army2's index is not
            // greater, including when it is absent (-1), army1 initiates.
            if (arrivalIndex2 > arrivalIndex1)
            {
                attacker = army2;
                defender = army1;
                Debug.Log($"{army2.armyName} arrived second and initiates the battle against {army1.armyName}");
            }
            else
            {
                attacker = army1;
                defender = army2;
                Debug.Log($"{army1.armyName} arrived second and initiates the battle against {army2.armyName}");
            }
        }

        Battle newBattle = new Battle(attacker, defender, location);
        activeBattles.Add(newBattle);

        Debug.Log($"Battle started! {attacker.armyName} (initiator) vs {defender.armyName} (defender) at {location.coordinates}!");

        // In a player battle, the other panels are closed before the battle panel opens, and time
        // stops until the player acts.
        if (army1 == ArmyManager.Instance.GetPlayerArmy() || army2 == ArmyManager.Instance.GetPlayerArmy())
        {
            isPlayerInBattle = true;
            CloseUIForBattle();
            ShowBattleUI(newBattle);

            if (GameTimeManager.Instance != null)
            {
                GameTimeManager.Instance.SetPlayerBattleState(true);
                GameTimeManager.Instance.Pause();
            }
        }

    }

    
    private void EndBattle(Battle battle)
    {
        activeBattles.Remove(battle);
        
        HexCell battleLocation = battle.battleLocation;
        Army initiator = battle.initiator.originalArmy;
        Army defender = battle.defender.originalArmy;

        // A side counts as defeated if its battle copy has no active troops or its original army
        // has no troops at all.
        bool initiatorDefeated =
            battle.initiator.GetActiveTroopCount() == 0 ||
            initiator.GetTotalTroopCount() == 0;

        bool defenderDefeated =
            battle.defender.GetActiveTroopCount() == 0 ||
            defender.GetTotalTroopCount() == 0;
        
        // A defeated or retreating side leaves the cell. The removal itself rechecks that cell,
        // and a defeated side is also taken out of play.
        if (initiatorDefeated || ShouldArmyRetreat(battle.initiator))
        {
            RemoveArmyFromLocation(initiator);

            if (initiatorDefeated)
            {
                RemoveDefeatedArmy(initiator);
            }
        }

        if (defenderDefeated || ShouldArmyRetreat(battle.defender))
        {
            RemoveArmyFromLocation(defender);

            if (defenderDefeated)
            {
                RemoveDefeatedArmy(defender);
            }
        }
        
        // Rechecking lets a surviving army fight any other hostile army still on the cell.
        CheckForBattles(battleLocation);

        // The panel, the player flag and the time state are reset only for the battle currently on
        // screen.
        if (battle == currentViewedBattle)
        {
            if (battleUI != null)
            {
                battleUI.HideBattlePanel();
            }
            currentViewedBattle = null;

            Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
            if (initiator == playerArmy || defender == playerArmy)
            {
                isPlayerInBattle = false;
            }

            if (GameTimeManager.Instance != null)
            {
                GameTimeManager.Instance.SetPlayerBattleState(false);
                GameTimeManager.Instance.Resume();
            }
        }
    }
    
    /// <summary>
    /// Each panel is hidden only if its reference is assigned, so missing UI pieces are skipped.
    /// </summary>
    private void CloseUIForBattle()
    {
        if (playerArmyUI != null)
        {
            if (playerArmyUI.mainPanel != null)
            {
                playerArmyUI.mainPanel.SetActive(false);
            }
            
            if (playerArmyUI.allTroopsPanel != null)
            {
                playerArmyUI.allTroopsPanel.SetActive(false);
            }
        }
        
        if (enemyArmyUI != null)
        {
            if (enemyArmyUI.quickInfoPanel != null)
            {
                enemyArmyUI.quickInfoPanel.SetActive(false);
            }
            
            if (enemyArmyUI.detailedInfoPanel != null)
            {
                enemyArmyUI.detailedInfoPanel.SetActive(false);
            }

            enemyArmyUI.HideQuickInfoFromExternalClick();
        }

        if (hexGridInteraction != null && hexGridInteraction.cellInfoPanel != null)
        {
            hexGridInteraction.cellInfoPanel.SetActive(false);
        }
    }
    
    public bool CanOpenUI()
    {
        return !isPlayerInBattle;
    }

    
    /// <summary>
    /// The player army is never removed. An enemy army is handed to EnemyArmyManager and also stops
    /// receiving time updates.
    /// </summary>
    private void RemoveDefeatedArmy(Army defeatedArmy)
    {
        if (defeatedArmy == ArmyManager.Instance.GetPlayerArmy())
        {
            Debug.Log("Player army defeated but not removed from game");
            return;
        }

        if (EnemyArmyManager.Instance != null)
        {
            EnemyArmyManager.Instance.RemoveEnemyArmy(defeatedArmy);
            Debug.Log($"Enemy army {defeatedArmy.armyName} has been completely defeated and removed from the game!");
        }

        if (GameTimeManager.Instance != null)
        {
            GameTimeManager.Instance.UnregisterTimeDependent(defeatedArmy);
        }
    }
    
    /// <summary>
    /// currentViewedBattle is set even without a battleUI, so phase pausing and the end-of-battle
    /// reset still apply.
    /// </summary>
    private void ShowBattleUI(Battle battle)
    {
        currentViewedBattle = battle;
        
        if (battleUI != null)
        {
            battleUI.ShowBattle(battle);
        }
    }

    /// <summary>
    /// Required by ITimeDependent; battles react only to OnTimeUpdate.
    /// </summary>
    public void OnHourUpdate(DateTime newTime) { }
    public void OnDayUpdate(DateTime newTime) { }
    public void OnPause() { }
    public void OnResume() { }

    /// <summary>
    /// This is ignored unless the viewed battle is still active. Time resumes only once both sides
    /// of that battle have a tactic selected.
    /// </summary>
    public void SelectTacticForCurrentBattle(BattleArmy army, BattleTactic tactic)
    {
        if (currentViewedBattle != null && currentViewedBattle.isActive)
        {
            army.currentTactic = tactic;
            army.hasSelectedTactic = true;
            Debug.Log($"{army.originalArmy.armyName} selected tactic: {tactic}");

            if (currentViewedBattle.initiator.hasSelectedTactic && currentViewedBattle.defender.hasSelectedTactic)
            {
                if (GameTimeManager.Instance != null)
                {
                    GameTimeManager.Instance.Resume();
                }
            }
        }
    }

    public Battle GetCurrentBattle()
    {
        return currentViewedBattle;
    }

    /// <summary>
    /// A copy is returned, so callers cannot add or remove battles directly.
    /// </summary>
    public List<Battle> GetAllBattles()
    {
        return new List<Battle>(activeBattles);
    }
}
