/*
 * Runs a turn-based battle between two armies on one hex cell by wrapping each Army in a
 * BattleArmy and advancing it through repeated ProcessBattlePhase calls. Each phase records the
 * chosen tactics, advances retreat countdowns and tests for an end. It then runs three rounds in
 * which each side applies its tactic per troop category, followed by morale loss, routing and
 * removal of wounded or dead troops. Experience is written straight onto the original Troop
 * objects as kills and phases happen, while participatingTroops, filled once in the constructor,
 * decides who gets the survival award. When the battle ends, EndBattle picks a winner, writes Dead
 * or Deserted back to troops and may start the player army moving two hexes away, with every
 * message kept in battleLog.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using ArmySystem;

namespace ArmySystem
{



public class Battle
{
    /// <summary>
    /// Stays at default(DateTime) when no GameTimeManager exists at construction.
    /// </summary>
    public DateTime battleStartTime;
    /// <summary>
    /// Incremented at the start of each phase, so the first phase is 1; stored with each tactic
    /// history entry.
    /// </summary>
    public int currentPhase;
    public BattleArmy initiator;
    public BattleArmy defender;
    public HexCell battleLocation;
    /// <summary>
    /// Reset to 0 each phase and counted 1 to 3 through the rounds; ExecuteTactic logs a tactic
    /// only when it is 1, so each side's tactic is announced once per phase instead of three times.
    /// </summary>
    public int logCounter;
    /// <summary>
    /// Cleared by EndBattle; nothing in this class sets it back to true.
    /// </summary>
    public bool isActive = true;
    public List<string> battleLog = new List<string>();

    /// <summary>
    /// Per-army list of (phase, tactic) pairs; phases in which a side made no selection leave no
    /// entry.
    /// </summary>
    private Dictionary<BattleArmy, List<(int, BattleTactic)>> tacticHistory = new Dictionary<BattleArmy, List<(int, BattleTactic)>>();
    /// <summary>
    /// Filled once at construction with troops that were Active and not wounded; troops outside
    /// this set get no end-of-battle survival experience even if they survive.
    /// </summary>
    private HashSet<Troop> participatingTroops = new HashSet<Troop>(); // Track troops that participated in battle

    // Experience bonuses
    private const float KILL_EXPERIENCE_BONUS = 50.0f; // XP per enemy killed
    /// <summary>
    /// Worked example: a winning survivor with 2 kills who is in combat at the end of 3 phases
    /// gains 2×50 for kills, 3×5 for phases and 25+15+2×5=50 at the end, 165 in all.
    /// </summary>
    private const float PHASE_SURVIVAL_EXPERIENCE = 5.0f; // Per phase of combat
    private const float BATTLE_SURVIVAL_EXPERIENCE = 25.0f; // Base for surviving
    private const float VICTORY_EXPERIENCE_BONUS = 15.0f;// Bonus for winning
    
    public Battle(Army initiatingArmy, Army defendingArmy, HexCell location)
    {
        initiator = new BattleArmy(initiatingArmy);
        defender = new BattleArmy(defendingArmy);
        battleLocation = location;

        // Both keys must exist before the first phase, or the Add calls in ProcessBattlePhase
        // would throw a missing-key exception.
        tacticHistory[initiator] = new List<(int, BattleTactic)>();
        tacticHistory[defender] = new List<(int, BattleTactic)>();
        // Track which troops are participating (not wounded)
        TrackParticipatingTroops(initiator);
        TrackParticipatingTroops(defender);
        
        // Capture battle start time
        if (GameTimeManager.Instance != null)
        {
            battleStartTime = GameTimeManager.Instance.CurrentGameTime;
        }

        AddToLog($"Battle initiated between {initiatingArmy.armyName} and {defendingArmy.armyName}!");
        
        // Track wounded troops
        int initiatorWounded = initiatingArmy.units.Sum(u => u.GetWoundedCount());
        int defenderWounded = defendingArmy.units.Sum(u => u.GetWoundedCount());
        
        // The wounded counts are only reported; wounded troops were already left out of
        // participatingTroops above.
        if (initiatorWounded > 0)
            AddToLog($"{initiatingArmy.armyName} has {initiatorWounded} wounded troops unable to fight.");
        if (defenderWounded > 0)
            AddToLog($"{defendingArmy.armyName} has {defenderWounded} wounded troops unable to fight.");
    }
    /// <summary>
    /// Adds one to battlesParticipated for each troop that qualifies at the start, so troops that
    /// later flee, are wounded or die still have the battle counted.
    /// </summary>
    private void TrackParticipatingTroops(BattleArmy army)
    {
        foreach (var battleUnit in army.battleUnits)
        {
            foreach (var battleTroop in battleUnit.battleTroops)
            {
                if (battleTroop.originalTroop.status == TroopStatus.Active && !battleTroop.originalTroop.isWounded)
                {
                    participatingTroops.Add(battleTroop.originalTroop);
                    battleTroop.originalTroop.battlesParticipated++;
                }
            }
        }
    }
    
    /// <summary>
    /// The end condition is tested only at the start of a call, so a rout during this phase's
    /// rounds ends the battle on the next call.
    /// </summary>
    public void ProcessBattlePhase()
    {
        currentPhase++;

        logCounter = 0;
        
        AddToLog($"\n--- Battle Phase {currentPhase} ---");

        // Only a selection made since the last reset is recorded; the Hold forced by the reset
        // below leaves no history entry.
        if (initiator.hasSelectedTactic)
        {
            tacticHistory[initiator].Add((currentPhase, initiator.currentTactic));
        }

        if (defender.hasSelectedTactic)
        {
            tacticHistory[defender].Add((currentPhase, defender.currentTactic));
        }

        // Handle retreating armies
        ProcessRetreats();

        // Check if battle should end
        if (CheckBattleEnd())
        {
            // Returns before any fighting, so the closing phase has no rounds, no phase experience
            // and no AI prompt.
            EndBattle();
            return;
        }

        // Execute 3 troop movements/engagements
        for (int i = 0; i < 3; i++)
        {
            // Incremented before the exchange, so the first round sees 1 in ExecuteTactic.
            logCounter++;
            ExecuteTacticExchange();
            // Morale falls after damage is dealt, routing then reads that morale, and only
            // afterwards are wounded and dead troops pulled from the lists, so the next round no
            // longer sees them.
            UpdateBattleMorale();
            CheckRoutingTroops();
            RemoveWoundedTroops();
        }
        // Award phase survival experience
        AwardPhaseExperience();
        
        // Reset tactic selection for next phase
        initiator.hasSelectedTactic = false;
        // Reset so that a side which picks nothing before the next call fights with Hold.
        defender.hasSelectedTactic = false;
        
        initiator.currentTactic = BattleTactic.Hold;
        defender.currentTactic = BattleTactic.Hold;

        //prompt AI to select tactic for next phase.
        Army playerArmy = ArmyManager.Instance.GetPlayerArmy();
        // The AI is asked to choose only when the initiator is not the player's army and a
        // BattleManager with a BattleUI exists.
        if ((initiator.originalArmy != playerArmy) && (BattleManager.Instance != null))
        {
            BattleUI ui = BattleManager.Instance.battleUI;
            if (ui != null)
                ui.SelectAITacticForNextPhase();
        }

        
    }

    /// <summary>
    /// The initiator acts first each round; a defender troop whose status stops being Active from
    /// that damage is refused as an attacker by DealDamage on the defender's turn.
    /// </summary>
    private void ExecuteTacticExchange()
    {
        // Execute both armies' tactics against each other
        ExecuteTactic(initiator, defender);
        ExecuteTactic(defender, initiator);
    }
    
    /// <summary>
    /// Categories act in a fixed order, skirmishers, then infantry, then cavalry, so skirmisher
    /// damage lands before the other categories of the same side strike.
    /// </summary>
    private void ExecuteTactic(BattleArmy attacker, BattleArmy defender)
    {
        var tacticData =
            TacticComposition.tacticCompositions[attacker.currentTactic];

        // Block spam: choose ONE message to show (collapse multiple troop types)
        if (logCounter == 1)
            AddToLog($"{attacker.originalArmy.armyName} executes {attacker.currentTactic}: {tacticData.description}");




        // Execute behavior for each troop type
        if (attacker.GetTroopsByCategory(TroopCategory.Skirmisher).Count > 0)
            ExecuteTroopBehavior(attacker, defender, TroopCategory.Skirmisher, tacticData.skirmisher);
        
        if (attacker.GetTroopsByCategory(TroopCategory.Infantry).Count > 0)
            ExecuteTroopBehavior(attacker, defender, TroopCategory.Infantry, tacticData.infantry);
        
        if (attacker.GetTroopsByCategory(TroopCategory.Cavalry).Count > 0)
            ExecuteTroopBehavior(attacker, defender, TroopCategory.Cavalry, tacticData.cavalry);
    }
    
    /// <summary>
    /// Applies one category's part of a tactic: it either marks those troops as retreating, or sets
    /// their modifiers and, when attackIntensity is above zero, sends a share of them at enemy
    /// targets with counter-attacks.
    /// </summary>
    private void ExecuteTroopBehavior(BattleArmy attacker, BattleArmy defender, TroopCategory category, 
        TacticComposition.TroopBehavior behavior)
    {
        var attackers = attacker.GetTroopsByCategory(category);
        if (attackers.Count == 0) 
            return;
        
        // Handle retreating
        if (behavior.isRetreating)
        {
            foreach (var troop in attackers)
            {
                troop.combatState = CombatState.Retreating;
                // ProcessArmyRetreats lowers this at the start of each later phase, so the troop
                // becomes Fled two phases on unless it is set again.
                troop.retreatTurnsRemaining = 2; // 2 turns to get out of melee
            }
            return;
        }
        
        // Apply modifiers
        foreach (var troop in attackers)
        {
            // A non-retreating order cancels any pending troop countdown and sets the modifiers
            // DealDamage reads, including currentDamageModifier, which scales the damage this
            // troop takes when it is struck.
            troop.retreatTurnsRemaining = 0;
            troop.currentDamageModifier = behavior.damageModifier;
            troop.currentAttackModifier = behavior.attackModifier;
            troop.isDefending = behavior.isDefending;
        }
        
        // Handle attacks
        if (behavior.attackIntensity > 0)
        {
            var targets = GetTargetsForCategory(defender, category, behavior.isSkirmishing);
            if (targets.Count > 0)
            {
                // The share of troops that attack is rounded up and taken from the front of the
                // list: 5 troops at intensity 0.5 give ceil(2.5)=3, and an intensity above 1 is
                // capped by the list size.
                int attackerCount = Mathf.CeilToInt(attackers.Count * behavior.attackIntensity);
                
                for (int i = 0; i < attackerCount && i < attackers.Count; i++)
                {
                    if (targets.Count == 0) break;
                    
                    var attackerTroop = attackers[i];
                    // Targets are drawn at random with replacement from a list built once before
                    // the loop; Unity's integer Random.Range excludes its upper bound.
                    var targetTroop = targets[UnityEngine.Random.Range(0, targets.Count)];

                    // Attack modifier from the tactic
                    float attackMod = behavior.attackModifier;
                    
                    // Bonus damage if infantry is skirmishing
                    if (category == TroopCategory.Infantry && behavior.isSkirmishing)
                    {
                        // Infantry skirmishing against a tactic whose cavalry intensity exceeds
                        // 0.8 gets a 1.5 multiplier, e.g. 1.2 becomes 1.8.
                        var defenderTactic = TacticComposition.tacticCompositions[defender.currentTactic];
                        // If the defender's cavalry is committed to the attack, bonus damage
                        if (defenderTactic.cavalry.attackIntensity > 0.8f)
                        {
                            attackMod *= 1.5f;
                        }
                    }

                    // A true result means this hit took the target from Active to dead, which
                    // earns kill experience.
                    if (DealDamage(attackerTroop, targetTroop, false, attackMod))
                    {
                        AwardKillExperience(attackerTroop);
                    }


                    // Counter-attack
                    if (behavior.isSkirmishing)
                    {
                        // Skirmishing attackers draw return fire only from skirmisher targets
                        // still in combat, while other attacks face a counter from any in-combat
                        // target; counters use the default multiplier of 1 and can also earn kill
                        // experience.
                        if (targetTroop.originalTroop.troopType.GetCategory() == TroopCategory.Skirmisher && 
                            targetTroop.combatState == CombatState.InCombat)
                        {
                            if (DealDamage(targetTroop, attackerTroop, true))
                            {
                                AwardKillExperience(targetTroop); 
                            }
                        }                    
                    }
                    else 
                    {
                        if (targetTroop.combatState == CombatState.InCombat)
                            if (DealDamage(targetTroop, attackerTroop, true))
                            {
                                AwardKillExperience(targetTroop); 
                            }
                    }

                                       
                }
            }
        }

    }

    /// <summary>
    /// Kill experience goes to the persistent troop at once, and killsThisBattle feeds the
    /// end-of-battle bonus and the summary line.
    /// </summary>
    private void AwardKillExperience(BattleTroop killer)
    {
        killer.originalTroop.experience += KILL_EXPERIENCE_BONUS;
        killer.originalTroop.enemiesKilled++;
        killer.killsThisBattle++;
        
        Debug.Log($"{killer.originalTroop.troopName} killed an enemy! Total kills: {killer.originalTroop.enemiesKilled}, XP gained: {KILL_EXPERIENCE_BONUS}");
    }
    
        
    /// <summary>
    /// Cavalry first picks from in-combat skirmishers plus retreating troops of any category, which
    /// no other category can target; if there are none it falls back to every in-combat enemy.
    /// </summary>
    private List<BattleTroop> GetTargetsForCategory(BattleArmy defender, TroopCategory attackerCategory, bool isSkirmishing)
    {
        var allEnemies = defender.battleUnits
            .SelectMany(u => u.battleTroops)
            .Where(t => t.combatState == CombatState.InCombat)
            .ToList();
        
        // If cavalry is charging, check for skirmishers and retreating troops first
        if (attackerCategory == TroopCategory.Cavalry)
        {
            var skirmishers = defender.battleUnits
                .SelectMany(u => u.battleTroops)
                .Where(t => (t.combatState == CombatState.InCombat && t.originalTroop.troopType.GetCategory() == TroopCategory.Skirmisher) || 
                            t.combatState == CombatState.Retreating)
                .ToList();
            
            if (skirmishers.Count > 0)
                return skirmishers;
        }

        return allEnemies;
    }

    /// <summary>
    /// Returns a copy so callers cannot change the stored history; an army not in this battle gets
    /// an empty list.
    /// </summary>
    public List<(int, BattleTactic)> GetTacticHistory(BattleArmy army)
    {
        if (tacticHistory.ContainsKey(army))
        {
            return new List<(int, BattleTactic)>(tacticHistory[army]);
        }
        return new List<(int, BattleTactic)>();
    }
    

    private void AwardPhaseExperience()
    {
        AwardPhaseExperienceToArmy(initiator);
        AwardPhaseExperienceToArmy(defender);
    }

    /// <summary>
    /// Runs after the three rounds, so only troops still listed, in combat and Active at phase end
    /// gain the 5 points; troops that fled or were removed earlier in the phase miss out.
    /// </summary>
    private void AwardPhaseExperienceToArmy(BattleArmy army)
    {
        foreach (var battleUnit in army.battleUnits)
        {
            foreach (var battleTroop in battleUnit.battleTroops)
            {
                if (battleTroop.combatState == CombatState.InCombat && 
                    battleTroop.originalTroop.status == TroopStatus.Active)
                {
                    battleTroop.originalTroop.experience += PHASE_SURVIVAL_EXPERIENCE;
                }
            }
        }
    }


    /// <summary>
    /// Returns true only when the defender was Active before the hit and is Dead or at health 0 or
    /// below afterwards. Attacks by troops not in combat or not Active, and attacks on fled troops,
    /// do nothing and return false.
    /// </summary>
    private bool DealDamage(BattleTroop attacker, BattleTroop defender, bool isCounter, 
    float additionalMultiplier = 1f)
    {
        if (attacker.combatState != CombatState.InCombat || 
            attacker.originalTroop.status != TroopStatus.Active ||
            defender.combatState == CombatState.Fled)
            return false;
        
        var attackerTroop = attacker.originalTroop;
        var defenderTroop = defender.originalTroop;
        
        bool wasAlive = defenderTroop.status == TroopStatus.Active;
        
        // Apply modifiers
        float totalMultiplier = additionalMultiplier * attacker.currentAttackModifier;
        if (attacker.combatState == CombatState.Retreating)
            totalMultiplier *= 0.5f;
        
        // Calculate damage
        float defenderArmorReduction = defenderTroop.armor / 100f;
        // Worked example: softAttack 20, hardAttack 10, effectiveness 1, multiplier 1, armor 20
        // and defense 5 give soft 20×0.8−5=11 and hard 10×0.9−5=4, raised to 5, so 16 damage
        // before the defender's damage modifier and 1.6 morale lost.
        float softDamage = attackerTroop.softAttack * attackerTroop.CalculateCombatEffectiveness() * totalMultiplier;
        float hardDamage = attackerTroop.hardAttack * attackerTroop.CalculateCombatEffectiveness() * totalMultiplier;
        
        // Apply defense
        softDamage *= (1f - defenderArmorReduction);
        // Armor counts only half against hard damage, and each part is floored at 5 after defense,
        // so any hit deals at least 10 before the damage modifier.
        hardDamage *= (1f - defenderArmorReduction * 0.5f);
        softDamage = Mathf.Max(5f, softDamage - defenderTroop.defense);
        hardDamage = Mathf.Max(5f, hardDamage - defenderTroop.defense);
        
        float totalDamage = softDamage + hardDamage;

        // Apply defense reduction
        totalDamage *= defender.currentDamageModifier;
        
        // Deal damage
        defenderTroop.TakeDamage(totalDamage, true);
        // Each point of damage costs the struck troop 0.1 morale; CheckArmyRouting sends it
        // fleeing at 20 or below.
        defender.battleMorale -= totalDamage * 0.1f;
                
        return wasAlive && (defenderTroop.status == TroopStatus.Dead || defenderTroop.health <= 0);
    }
    
    private void ProcessRetreats()
    {
        ProcessArmyRetreats(initiator);
        ProcessArmyRetreats(defender);
    }
    
    /// <summary>
    /// Two countdowns run here. While the whole army is retreating its turn count drops each phase
    /// and, on reaching zero, turns every Retreating troop to Fled; separately, each Retreating
    /// troop's own counter drops and it flees at zero, and troops already set Fled by the first
    /// loop are skipped by the second.
    /// </summary>
    private void ProcessArmyRetreats(BattleArmy army)
    {
        if (army.isRetreating)
        {
            // Keeps falling below zero on later phases; CheckBattleEnd tests it with <= 0.
            army.armyRetreatTurns--;
            
            if (army.armyRetreatTurns <= 0)
            {
                // Army has retreated successfully
                foreach (var battleUnit in army.battleUnits)
                {
                    foreach (var battleTroop in battleUnit.battleTroops)
                    {
                        if (battleTroop.combatState == CombatState.Retreating)
                        {
                            battleTroop.combatState = CombatState.Fled;
                        }
                    }
                }
            }
        }
        
        // Check individual troop retreats
        foreach (var battleUnit in army.battleUnits)
        {
            foreach (var battleTroop in battleUnit.battleTroops)
            {
                if (battleTroop.combatState == CombatState.Retreating)
                {
                    battleTroop.retreatTurnsRemaining--;
                    if (battleTroop.retreatTurnsRemaining <= 0)
                    {
                        battleTroop.combatState = CombatState.Fled;
                    }
                }
            }
        }
    }
    
    private void UpdateBattleMorale()
    {
        UpdateArmyMorale(initiator);
        UpdateArmyMorale(defender);
    }
    
    /// <summary>
    /// Worked example: 10 listed troops with 7 active give a casualty ratio of 0.3, so each
    /// in-combat troop loses 1.5 morale per round, plus 5 more while the army is retreating. With
    /// no listed troops the ratio is NaN, but the loop has nothing to apply it to.
    /// </summary>
    private void UpdateArmyMorale(BattleArmy army)
    {
        // Counts only troops still in the lists, which shrink as RemoveWoundedFromArmy takes out
        // wounded and dead troops.
        int totalTroops = army.battleUnits.Sum(u => u.battleTroops.Count);
        int activeTroops = army.GetActiveTroopCount();
        
        // Morale decreases based on casualties and exhaustion
        float casualtyRatio = 1f - ((float)activeTroops / totalTroops);
        
        foreach (var battleUnit in army.battleUnits)
        {
            foreach (var battleTroop in battleUnit.battleTroops)
            {
                if (battleTroop.combatState == CombatState.InCombat)
                {
                    // Morale loss based on casualties
                    battleTroop.battleMorale -= casualtyRatio * 5f;
                    
                    // Additional morale loss if army is retreating
                    if (army.isRetreating)
                    {
                        battleTroop.battleMorale -= 5f;
                    }
                }
            }
        }
    }

        // Helper method to remove wounded troops if needed
    private void RemoveWoundedTroops()
    {
        RemoveWoundedFromArmy(initiator);
        RemoveWoundedFromArmy(defender);
    }
    
    /// <summary>
    /// Wounded in-combat troops become Wounded and dead ones Defeated. Both are collected and
    /// removed after the loop, since removing from a List during foreach throws. Once removed, they
    /// are skipped by later morale, routing, experience and result write-back.
    /// </summary>
    private void RemoveWoundedFromArmy(BattleArmy army)
    {
        foreach (var battleUnit in army.battleUnits)
        {
            var woundedTroops = new List<BattleTroop>();
            
            foreach (var battleTroop in battleUnit.battleTroops)
            {
                var troop = battleTroop.originalTroop;
                
                if (troop.isWounded && battleTroop.combatState == CombatState.InCombat)
                {
                    // Wounded troops leave combat automatically
                    battleTroop.combatState = CombatState.Wounded;
                    woundedTroops.Add(battleTroop);
                    AddToLog($"{troop.troopName} from {battleUnit.originalUnit.unitName} is wounded and removed from combat!");
                }
                else if (troop.status == TroopStatus.Dead && battleTroop.combatState == CombatState.InCombat)
                {
                    // Dead troops also leave combat
                    battleTroop.combatState = CombatState.Defeated;
                    woundedTroops.Add(battleTroop);
                    AddToLog($"{troop.troopName} from {battleUnit.originalUnit.unitName} has fallen in battle!");
                }
            }
            
            // Remove wounded/dead troops from the battle unit
            foreach (var troop in woundedTroops)
            {
                battleUnit.battleTroops.Remove(troop);
            }
        }
    }
    
    private void CheckRoutingTroops()
    {
        CheckArmyRouting(initiator);
        CheckArmyRouting(defender);
    }
    
    /// <summary>
    /// A troop at 20 morale or below goes straight to Fled without passing through Retreating, and
    /// then drops out of morale updates and phase experience.
    /// </summary>
    private void CheckArmyRouting(BattleArmy army)
    {
        foreach (var battleUnit in army.battleUnits)
        {
            foreach (var battleTroop in battleUnit.battleTroops)
            {
                if (battleTroop.combatState == CombatState.InCombat && 
                    battleTroop.battleMorale <= 20f)
                {
                    battleTroop.combatState = CombatState.Fled;
                    AddToLog($"{battleTroop.originalTroop.troopName} flees in terror!");
                }
            }
        }
    }
    
    /// <summary>
    /// The battle also ends once the initiator's army retreat countdown is spent; the defender's
    /// countdown is not tested here.
    /// </summary>
    private bool CheckBattleEnd()
    {
        bool initiatorRouted = initiator.GetActiveTroopCount() == 0 || 
                              initiator.GetAverageBattleMorale() <= 20f;
        bool defenderRouted = defender.GetActiveTroopCount() == 0 || 
                             defender.GetAverageBattleMorale() <= 20f;
        
        // Battle ends when one army is routed or retreat is complete
        return initiatorRouted || defenderRouted || 
               (initiator.isRetreating && initiator.armyRetreatTurns <= 0);
    }
    
    /// <summary>
    /// A side wins only when it keeps active troops and average morale above 20 while the other
    /// does not; if both or neither qualify, both record a loss and there is no winner.
    /// </summary>
    private void EndBattle()
    {
        isActive = false;
        
        bool initiatorWon = initiator.GetActiveTroopCount() > 0 && 
                           initiator.GetAverageBattleMorale() > 20f;
        bool defenderWon = defender.GetActiveTroopCount() > 0 && 
                          defender.GetAverageBattleMorale() > 20f;
        
        BattleArmy winner = null;
        BattleArmy loser = null;

        if (initiatorWon && !defenderWon)
        {
            AddToLog($"\n{initiator.originalArmy.armyName} is victorious!");
            initiator.originalArmy.RecordBattleResult(true);
            defender.originalArmy.RecordBattleResult(false);
            winner = initiator;
            loser = defender;
        }
        else if (defenderWon && !initiatorWon)
        {
            AddToLog($"\n{defender.originalArmy.armyName} is victorious!");
            defender.originalArmy.RecordBattleResult(true);
            initiator.originalArmy.RecordBattleResult(false);
            winner = defender;
            loser = initiator;
        }
        else
        {
            AddToLog($"\nBoth armies retreat from the battlefield!");
            initiator.originalArmy.RecordBattleResult(false);
            defender.originalArmy.RecordBattleResult(false);
        }
        
        // Award survival experience
        AwardBattleSurvivalExperience(initiator, winner == initiator);
        AwardBattleSurvivalExperience(defender, winner == defender);
        
        // Apply results to armies
        ApplyBattleResults();

        // Any Active troop in any unit of the player army prevents defeat; otherwise
        // MonoBehaviour.Invoke calls TriggerDefeat by name after one second.
        var playerArmy = ArmyManager.Instance?.GetPlayerArmy();
        
        if (playerArmy != null)
        {
            bool hasActiveTroops = playerArmy.units.SelectMany(u => u.troops).Any(t => t.status == TroopStatus.Active);
            
            if (!hasActiveTroops)
            {
                // Player has been wiped out!
                GameStateManager.Instance?.Invoke("TriggerDefeat", 1.0f);
            }
        }
    }

    /// <summary>
    /// Worked example: a surviving participant on the winning side with 3 kills gains 25+15+3×5=55,
    /// and a loser with no kills gains 25. The summary counts Active troops and kills among troops
    /// still listed.
    /// </summary>
    private void AwardBattleSurvivalExperience(BattleArmy army, bool isWinner)
    {
        foreach (var battleUnit in army.battleUnits)
        {
            foreach (var battleTroop in battleUnit.battleTroops)
            {
                var troop = battleTroop.originalTroop;
                
                // Only award if troop survived and actually participated
                if (troop.status == TroopStatus.Active && participatingTroops.Contains(troop))
                {
                    // Base survival XP
                    float experienceGain = BATTLE_SURVIVAL_EXPERIENCE;
                    
                    // Victory bonus
                    if (isWinner)
                    {
                        experienceGain += VICTORY_EXPERIENCE_BONUS;
                    }
                    
                    // Extra bonus for kills (in case not all were tracked)
                    if (battleTroop.killsThisBattle > 0)
                    {
                        experienceGain += battleTroop.killsThisBattle * 5f; // Small bonus per kill
                    }
                    
                    troop.experience += experienceGain;
                    
                    // Log significant experience gains
                    if (battleTroop.killsThisBattle > 0)
                    {
                        Debug.Log($"{troop.troopName} survived battle with {battleTroop.killsThisBattle} kills, gained {experienceGain} XP (total: {troop.experience})");
                    }
                }
            }
        }
        
        // Log battle summary
        int survivors = army.battleUnits.SelectMany(bu => bu.battleTroops)
            .Count(bt => bt.originalTroop.status == TroopStatus.Active);
        int totalKills = army.battleUnits.SelectMany(bu => bu.battleTroops)
            .Sum(bt => bt.killsThisBattle);
        
        string outcome = isWinner ? "Victory!" : "Defeat";
        AddToLog($"{army.originalArmy.armyName} - {outcome} {survivors} survivors, {totalKills} enemy kills");
    }
    /// <summary>
    /// Writes statuses back for both sides, then moves only the player's army off the field when it
    /// retreated, routed or has no active troops; other armies are not moved here.
    /// </summary>
    private void ApplyBattleResults()
    {
        ApplyArmyResults(initiator);
        ApplyArmyResults(defender);
        
        // Check retreats
        Army playerArmy = ArmyManager.Instance?.GetPlayerArmy();
        bool initiatorIsPlayer = initiator.originalArmy == playerArmy;
        bool defenderIsPlayer = defender.originalArmy == playerArmy;
        
        if (ShouldArmyRetreat(initiator) && initiatorIsPlayer)
        {
            MoveArmyAfterRetreat(initiator.originalArmy);
        }
        
        if (ShouldArmyRetreat(defender) && defenderIsPlayer)
        {
            MoveArmyAfterRetreat(defender.originalArmy);
        }
    }
    
    private bool ShouldArmyRetreat(BattleArmy battleArmy)
    {
        return battleArmy.isRetreating || 
               battleArmy.GetAverageBattleMorale() <= 20f ||
               battleArmy.GetActiveTroopCount() == 0;
    }
    
    /// <summary>
    /// Fled enemy troops become Deserted while fled player troops keep their status; any other
    /// listed troop with health at or below 0 becomes Dead.
    /// </summary>
    private void ApplyArmyResults(BattleArmy battleArmy)
    {
        Army playerArmy = ArmyManager.Instance?.GetPlayerArmy();
        bool isPlayerArmy = battleArmy.originalArmy == playerArmy;
        
        foreach (var battleUnit in battleArmy.battleUnits)
        {
            foreach (var battleTroop in battleUnit.battleTroops)
            {
                var originalTroop = battleTroop.originalTroop;
                
                // Apply status changes
                if (battleTroop.combatState == CombatState.Fled)
                {
                    if (!isPlayerArmy)
                    {
                        originalTroop.status = TroopStatus.Deserted;
                    }
                    // Player troops keep their status unless dead
                }
                else if (originalTroop.health <= 0f)
                {
                    originalTroop.status = TroopStatus.Dead;
                }
            }
        }
    }
    
    /// <summary>
    /// Picks a random cell two steps away and asks the player character's HexPathfindingController
    /// for a path. It loads every step into the controller's queue and dequeues the first to start
    /// moving; the army argument is used only in log messages.
    /// </summary>
    private void MoveArmyAfterRetreat(Army army)
    {
        // Without a battle location there is no retreat and no log entry.
        if (battleLocation == null) return;
        
        var retreatLocations = GetRetreatLocations(battleLocation);
        if (retreatLocations.Count > 0)
        {
            var retreatTarget = retreatLocations[UnityEngine.Random.Range(0, retreatLocations.Count)];
            
            // startup player army retreat

            var pathfindingController = ArmyManager.Instance.playerCharacter?.GetComponent<HexPathfindingController>();
            if (pathfindingController != null)
            {
                // Calculate path to retreat location
                var retreatPath = pathfindingController.FindPath(battleLocation, retreatTarget);
                if (retreatPath != null && retreatPath.Count > 0)
                {
                    pathfindingController.movementPath.Clear();
                    foreach (var pathStep in retreatPath)
                    {
                        pathfindingController.movementPath.Enqueue(pathStep);
                    }
                    
                    // Start movement
                    pathfindingController.StartMovementTo(pathfindingController.movementPath.Dequeue());
                    
                    AddToLog($"{army.armyName} retreats to {retreatTarget.coordinates}");
                    Debug.Log($"Player army starting retreat movement to {retreatTarget.coordinates}");
                }
                else
                {
                    AddToLog($"{army.armyName} attempts to retreat but no path found");
                    Debug.LogWarning($"No retreat path found for player army to {retreatTarget.coordinates}");
                }
            }
        }
        else
        {
            AddToLog($"{army.armyName} attempts to retreat but no valid locations found");
            Debug.LogWarning($"No valid retreat locations found for {army.armyName}");
        }
    }
    
    /// <summary>
    /// Breadth-first search over walkable neighbours to depth 2; the visited set keeps each cell at
    /// its shortest distance, so only cells exactly two steps away are returned and the centre
    /// never is.
    /// </summary>
    private List<HexCell> GetRetreatLocations(HexCell center)
    {
        var locations = new List<HexCell>();
        var queue = new Queue<(HexCell cell, int dist)>();
        var visited = new HashSet<HexCell>();
        
        queue.Enqueue((center, 0));
        visited.Add(center);
        
        while (queue.Count > 0)
        {
            var (cell, dist) = queue.Dequeue();
            
            // Accept walkable cells at distance 2
            if (dist == 2 && cell.isWalkable)
            {
                locations.Add(cell);
            }
            
            if (dist < 2)
            {
                foreach (var neighbor in cell.GetWalkableNeighbors())
                {
                    if (!visited.Contains(neighbor))
                    {
                        visited.Add(neighbor);
                        queue.Enqueue((neighbor, dist + 1));
                    }
                }
            }
        }
        
        return locations;
    }

    
    private void AddToLog(string message)
    {
        // With no GameTimeManager the null time formats as empty text, giving a "[] " prefix.
        battleLog.Add($"[{GameTimeManager.Instance?.CurrentGameTime:HH:mm}] {message}");
        Debug.Log($"Battle: {message}");
    }
}
}
