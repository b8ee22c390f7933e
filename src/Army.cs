/*
 * Models a field army of units of troops that is driven by the game clock, handling rations,
 * fatigue, morale, horse allocation and a rolling record of battles. Army.Initialize registers the
 * army with GameTimeManager when one exists, and that manager then calls back each hour, each day
 * and on every time update. Hourly callbacks adjust fatigue and morale of active troops. Daily
 * callbacks feed troops, complete any supply-level change started by TryChangeSupplyLevel two days
 * earlier, and let each Unit update its troops and cohesion. Unit owns the Troop list, keeps
 * back-references to its Army, and provides the per-unit counts and averages that Army builds on.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;

namespace ArmySystem
{
    /// <summary>
    /// Army state is serialized except the location, the unit list and the battle history, which
    /// are marked NonSerialized.
    /// </summary>
    [System.Serializable]
    public class Army : ITimeDependent
    {
        public int armyID;
        public string armyName;
        [System.NonSerialized]
        public HexCell currentLocation;
        public Faction faction = Faction.NeutralKingdom;
        [System.NonSerialized]
        public List<Unit> units = new List<Unit>();
        public int excessHorses;
        public float armyMedicModifier = 1f;
        public float armyCampQuality = 1f;
        /// <summary>
        /// Amount of fatigue added per hour while marching and removed per hour otherwise.
        /// </summary>
        public float fatigueChange = 5f;
        public float totalFood = 1000f;
        public SupplyLevel currentSupplyLevel = SupplyLevel.normalRations;
        /// <summary>
        /// Stays equal to the last requested level after a change completes, and DistributeFood
        /// reads it instead of currentSupplyLevel.
        /// </summary>
        public SupplyLevel pendingSupplyLevel = SupplyLevel.normalRations;
        /// <summary>
        /// Planned completion time, two days after the request; OnDayUpdate subtracts two days to
        /// recover the request time.
        /// </summary>
        public DateTime supplyChangeDate;
        public bool isSupplyChangeInProgress = false;
        public int daysUntilSupplyChange = 0;
        public MovementState movementState = MovementState.Stationary;
        public int recentWins = 0;
        public int recentLosses = 0;
        [System.NonSerialized]
        private Queue<BattleResult> battleHistory = new Queue<BattleResult>();
        private const int BATTLE_HISTORY_DAYS = 30;

        // Event system for movement state changes
        public static event System.Action<Army> OnMovementStateChanged;

        /// <summary>
        /// Sets up a new army and registers it for clock callbacks; without a GameTimeManager
        /// instance, no hourly or daily updates reach it.
        /// </summary>
        public void Initialize(string name, HexCell startingLocation, int startingHorses, float startingFood, Faction initFaction)
        {
            armyName = name;
            currentLocation = startingLocation;
            // Unity's integer Range excludes the upper bound, so IDs fall in 1000–9998.
            armyID = UnityEngine.Random.Range(1000, 9999);
            excessHorses = startingHorses;
            totalFood = startingFood;
            faction = initFaction;

            if (GameTimeManager.Instance != null)
            {
                GameTimeManager.Instance.RegisterTimeDependent(this);
            }
        }

        /// <summary>
        /// Starts a two-day switch to newLevel and returns true, or returns false when a switch is
        /// already running or newLevel equals the current level. The switch completes in
        /// OnDayUpdate, not here.
        /// </summary>
        public bool TryChangeSupplyLevel(SupplyLevel newLevel)
        {
            if (isSupplyChangeInProgress)
            {
                Debug.Log($"Cannot change supply level - change already in progress. {daysUntilSupplyChange} days remaining.");
                return false;
            }
            if (newLevel == currentSupplyLevel)
            {
                Debug.Log("Supply level is already at the requested level.");
                return false;
            }
            pendingSupplyLevel = newLevel;
            isSupplyChangeInProgress = true;
            daysUntilSupplyChange = 2;
            if (GameTimeManager.Instance != null)
            {
                supplyChangeDate = GameTimeManager.Instance.CurrentGameTime.AddDays(2);
            }
            Debug.Log($"Supply level change initiated. Will change from {currentSupplyLevel} to {pendingSupplyLevel} in 2 days.");
            return true;
        }

        /// <summary>
        /// Applies the pending level once the countdown reaches zero, then has each active troop
        /// recompute its stats after the level changes.
        /// </summary>
        private void ProcessSupplyChange()
        {
            if (isSupplyChangeInProgress && daysUntilSupplyChange <= 0)
            {
                // Apply the supply level change
                currentSupplyLevel = pendingSupplyLevel;
                isSupplyChangeInProgress = false;
                daysUntilSupplyChange = 0;
                
                Debug.Log($"Supply level changed to {currentSupplyLevel}. Combat effectiveness will be updated.");
                
                // Update combat effectiveness for all troops
                foreach (Unit unit in units)
                {
                    foreach (Troop troop in unit.troops.Where(t => t.status == TroopStatus.Active))
                    {
                        troop.RecalculateStats();
                    }
                }
            }
        }

        /// <summary>
        /// Maps the current level to a multiplier: half 0.6, reduced 0.8, normal 1.0, extra 1.2;
        /// unknown levels count as 1.0.
        /// </summary>
        public float GetSupplyMultiplier()
        {
            switch (currentSupplyLevel)
            {
                case SupplyLevel.halfRations: return 0.6f;
                case SupplyLevel.reducedRations: return 0.8f;
                case SupplyLevel.normalRations: return 1.0f;
                case SupplyLevel.extraRations: return 1.2f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Same mapping as GetSupplyMultiplier but for the pending level, which DistributeFood uses
        /// to size rations.
        /// </summary>
        public float GetPendingSupplyMultiplier()
        {
            switch (pendingSupplyLevel)
            {
                case SupplyLevel.halfRations: return 0.6f;
                case SupplyLevel.reducedRations: return 0.8f;
                case SupplyLevel.normalRations: return 1.0f;
                case SupplyLevel.extraRations: return 1.2f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Feeds active troops once a day. When stock covers everyone, all are fully fed and hunger
        /// drops by 20 (floored at 0). Otherwise troops are served in priority order until food
        /// runs out, and the whole stock is used up.
        /// </summary>
        private void DistributeFood()
        {
            // Uses the pending level, so rations follow a requested level from the next day even
            // though the level itself switches later.
            float foodMultiplier = GetPendingSupplyMultiplier();
            // Higher type priority eats first; within a type, higher rank eats first.
            List<Troop> troopsByPriority = units
                .SelectMany(u => u.troops)
                .Where(t => t.status == TroopStatus.Active)
                .OrderByDescending(t => GetTroopPriority(t.troopType))
                .ThenByDescending(t => t.rank)
                .ToList();
            float totalFoodNeeded = 0;
            foreach (var troop in troopsByPriority)
            {
                totalFoodNeeded += troop.GetBaseFoodRequirement() * foodMultiplier;
            }
            if (totalFood >= totalFoodNeeded)
            {
                totalFood -= totalFoodNeeded;
                foreach (var troop in troopsByPriority)
                {
                    troop.lastFoodReceived = troop.GetBaseFoodRequirement() * foodMultiplier;
                    troop.hunger = Mathf.Max(0, troop.hunger - 20f);
                }
            }
            else
            {
                // Example with 100 food and three troops needing 40 each: the first two get 40,
                // the third gets the last 20, which is half its need, so its hunger drops by 10;
                // any later troop gets 0 and gains 20 hunger, capped at 100.
                float remainingFood = totalFood;
                totalFood = 0;
                foreach (var troop in troopsByPriority)
                {
                    float troopNeed = troop.GetBaseFoodRequirement() * foodMultiplier;
                    if (remainingFood >= troopNeed)
                    {
                        remainingFood -= troopNeed;
                        troop.lastFoodReceived = troopNeed;
                        troop.hunger = Mathf.Max(0, troop.hunger - 20f);
                    }
                    else if (remainingFood > 0)
                    {
                        troop.lastFoodReceived = remainingFood;
                        float fractionFed = remainingFood / troopNeed;
                        float hungerReduction = fractionFed * 20f;
                        troop.hunger = Mathf.Max(0, troop.hunger - hungerReduction);
                        remainingFood = 0;
                    }
                    else
                    {
                        troop.lastFoodReceived = 0;
                        troop.hunger = Mathf.Min(100, troop.hunger + 20f);
                    }
                }
                Debug.Log($"Army {armyName}: Insufficient food! Some troops are going hungry.");
            }
        }

        /// <summary>
        /// Feeding order for DistributeFood: knights highest at 100 and peasant levy lowest listed
        /// at 10; any other type gets 1 and is fed after all listed types.
        /// </summary>
        private int GetTroopPriority(TroopType type)
        {
            switch (type)
            {
                case TroopType.Knights: return 100;
                case TroopType.MenAtArms: return 90;
                case TroopType.LightCavalry: return 80;
                case TroopType.Mercenaries: return 75;
                case TroopType.Siege: return 70;
                case TroopType.Crossbowmen: return 60;
                case TroopType.Pikemen: return 50;
                case TroopType.Archers: return 45;
                case TroopType.Spearmen: return 40;
                case TroopType.PeasantLevy: return 10;
                default: return 1;
            }
        }

        /// <summary>
        /// Raises OnMovementStateChanged only when the state actually changes, so setting the same
        /// state twice gives no event.
        /// </summary>
        public void SetMovementState(MovementState newState)
        {
            if (movementState != newState)
            {
                movementState = newState;
                OnMovementStateChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Marching troops gain fatigueChange per hour through AddFatigue, while troops in any
        /// other state recover the same amount down to 0.
        /// </summary>
        private void ProcessHourlyFatigueUpdate()
        {
            if (GameTimeManager.Instance == null) return;

            foreach (Unit unit in units)
            {
                foreach (Troop troop in unit.troops.Where(t => t.status == TroopStatus.Active))
                {
                    if (movementState == MovementState.Marching)
                    {
                        troop.AddFatigue(fatigueChange);
                    }
                    else
                    {
                        troop.fatigue = Mathf.Max(0f, troop.fatigue - fatigueChange);
                    }
                }
            }
        }

        private void ProcessHourlyMoraleUpdate()
        {
            if (GameTimeManager.Instance == null) return;

            foreach (Unit unit in units)
            {
                foreach (Troop troop in unit.troops.Where(t => t.status == TroopStatus.Active))
                {
                    troop.UpdateMorale(this);
                }
            }
        }

        /// <summary>
        /// Horses are reassigned after each new unit so its troops join the allocation at once.
        /// </summary>
        public void AddUnit(TroopType type, int count)
        {
            Unit newUnit = new Unit();
            newUnit.Initialize(type, count, this);
            units.Add(newUnit);
            RedistributeHorses();
        }

        public void AddFood(float amount)
        {
            totalFood += amount;
        }

        public void AddHorses(int horseCount)
        {
            excessHorses += horseCount;
            RedistributeHorses();
        }

        /// <summary>
        /// Clamps the pool at 0 when asked to remove more horses than exist.
        /// </summary>
        public void RemoveHorses(int horseCount)
        {
            excessHorses = Mathf.Max(0, excessHorses - horseCount);
            RedistributeHorses();
        }

        /// <summary>
        /// Rebuilds horse assignment from scratch on every call: troops with requiredHorses of 0
        /// first lose any horse, then get horses from excessHorses one each. excessHorses itself is
        /// not reduced.
        /// </summary>
        public void RedistributeHorses()
        {
            units.SelectMany(unit => unit.troops)
                 .Where(troop => troop.requiredHorses == 0)
                 .ToList()
                 .ForEach(troop => troop.hasHorse = false);

            int availableHorses = excessHorses;
            // Sorted by ascending base movement speed, so the slowest eligible active troops get
            // horses first; with 3 horses and 5 eligible troops, the 3 slowest are mounted and the
            // rest stay on foot.
            var fasterTroopsWithoutHorse = units.SelectMany(u => u.troops)
                .Where(t => t.status == TroopStatus.Active && !t.hasHorse && t.requiredHorses == 0)
                .OrderBy(t => t.GetBaseMovementSpeed())
                .ToList();
            foreach (Troop troop in fasterTroopsWithoutHorse)
            {
                if (availableHorses > 0)
                {
                    troop.hasHorse = true;
                    availableHorses--;
                }
            }
        }

        public int GetTotalTroopCount()
        {
            return units.Sum(u => u.GetAliveCount());
        }

        /// <summary>
        /// Averages unit speeds weighted by alive count: 10 troops at 1.0 and 30 at 2.0 give (10 +
        /// 60) / 40 = 1.75. Returns 1 when there are no units or no active troops.
        /// </summary>
        public float GetAverageMovementSpeed()
        {
            if (units.Count == 0) return 1f;
            float totalSpeed = 0f;
            float totalCount = 0f;
            foreach (Unit unit in units)
            {
                int count = unit.GetAliveCount();
                totalCount += count;
                totalSpeed += unit.GetMovementSpeed() * count;
            }
            return totalCount > 0 ? totalSpeed / totalCount : 1f;
        }

        // ITimeDependent implementation
        public void OnTimeUpdate(DateTime newTime)
        {
            // Drops units without active troops before reassigning horses, so emptied units stop
            // counting.
            units.RemoveAll(u => u.GetAliveCount() == 0);
            RedistributeHorses();
        }

        public void OnHourUpdate(DateTime newTime)
        {
            ProcessHourlyFatigueUpdate();
            ProcessHourlyMoraleUpdate();
        }

        /// <summary>
        /// Order matters: food is distributed first, then the supply countdown is updated, then
        /// each unit runs its daily troop update.
        /// </summary>
        public void OnDayUpdate(DateTime newTime)
        {
            DistributeFood();
            if (isSupplyChangeInProgress)
            {
                // Recovers the request time and counts whole days elapsed, truncated. Requested at
                // 08:00 on day 0, the countdown reads 2 at midnight of day 1, 1 at midnight of day
                // 2 (1.67 days), and 0 at midnight of day 3, when the change is applied.
                var changeDate = supplyChangeDate.AddDays(-2);
                TimeSpan timeElapsed = newTime - changeDate;
                daysUntilSupplyChange = 2 - (int)timeElapsed.TotalDays;
                if (daysUntilSupplyChange <= 0)
                {
                    ProcessSupplyChange();
                }
            }
            foreach (var unit in units)
            {
                unit.ProcessDailyUpdate(this);
            }
        }

        public void OnPause() { }
        public void OnResume() { }

        // Battle tracking
        public void RecordBattleResult(bool victory, int friendlyCasualties = 0, int enemyCasualties = 0)
        {
            // Adds the battle and then drops entries more than 30 days old from the front. A
            // battle exactly 30 days old is kept, but one 31 days old is removed. The win and loss
            // tallies are then recounted from what remains.
            BattleResult result = new BattleResult
            {
                victory = victory,
                date = GameTimeManager.Instance.CurrentGameTime,
                friendlyCasualties = friendlyCasualties,
                enemyCasualties = enemyCasualties
            };
            battleHistory.Enqueue(result);
            while (battleHistory.Count > 0 && 
                  (GameTimeManager.Instance.CurrentGameTime - battleHistory.Peek().date).TotalDays > BATTLE_HISTORY_DAYS)
            {
                battleHistory.Dequeue();
            }
            recentWins = battleHistory.Count(b => b.victory);
            recentLosses = battleHistory.Count(b => !b.victory);
        }

        /// <summary>
        /// Holds one battle outcome; casualty counts are stored but only victory and date feed the
        /// tallies.
        /// </summary>
        private struct BattleResult
        {
            public bool victory;
            public DateTime date;
            public int friendlyCasualties;
            public int enemyCasualties;
        }
    }

    /// <summary>
    /// A group of troops of one type belonging to one army; only active troops count toward its
    /// counts and averages.
    /// </summary>
    [System.Serializable]
    public class Unit
    {
        public string unitName;
        public TroopType troopType;
        [System.NonSerialized]
        public List<Troop> troops = new List<Troop>();
        [System.NonSerialized]
        public Army parentArmy;
        public float unitCohesion = 0.8f;
        public bool hasVeteranLeader;
        /// <summary>
        /// Fallback speed returned when the unit has no troops or none are active.
        /// </summary>
        private float baseMovementSpeed = 1f;

        /// <summary>
        /// Creates count new troops of the given type, each linked back to this unit; a count of 0
        /// leaves the unit empty.
        /// </summary>
        public void Initialize(TroopType type, int count, Army parentArmy)
        {
            this.parentArmy = parentArmy;
            troopType = type;
            unitName = GetUnitName(type);
            for (int i = 0; i < count; i++)
            {
                Troop newTroop = new Troop();
                newTroop.Initialize(type);
                newTroop.parentUnit = this;
                troops.Add(newTroop);
            }
        }

        private string GetUnitName(TroopType type)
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
                default: return "Unknown Unit";
            }
        }

        /// <summary>
        /// Counts only troops whose status is Active.
        /// </summary>
        public int GetAliveCount()
        {
            return troops.Count(t => t.status == TroopStatus.Active);
        }

        /// <summary>
        /// Counts troops that are wounded and also still active.
        /// </summary>
        public int GetWoundedCount()
        {
            return troops.Count(t => t.isWounded && t.status == TroopStatus.Active);
        }

        public float GetMovementSpeed()
        {
            if (troops.Count == 0) return baseMovementSpeed;
            var activeTroops = troops.Where(t => t.status == TroopStatus.Active).ToList();
            if (activeTroops.Count == 0) return baseMovementSpeed;
            return activeTroops.Average(t => t.GetMovementSpeed());
        }

        /// <summary>
        /// Returns 0 when no troop is active, which is the same value as a real average of 0.
        /// </summary>
        public float GetAverageMorale()
        {
            var activeTroops = troops.Where(t => t.status == TroopStatus.Active).ToList();
            return activeTroops.Count > 0 ? activeTroops.Average(t => t.morale) : 0f;
        }

        public float GetAverageFatigue()
        {
            var activeTroops = troops.Where(t => t.status == TroopStatus.Active).ToList();
            return activeTroops.Count > 0 ? activeTroops.Average(t => t.fatigue) : 0f;
        }

        public float GetAverageHunger()
        {
            var activeTroops = troops.Where(t => t.status == TroopStatus.Active).ToList();
            return activeTroops.Count > 0 ? activeTroops.Average(t => t.hunger) : 0f;
        }

        /// <summary>
        /// Runs each active troop's daily update first and then removes dead troops, so troops that
        /// die during the update are gone the same day before cohesion is recomputed.
        /// </summary>
        public void ProcessDailyUpdate(Army parentArmy)
        {
            foreach (Troop troop in troops.Where(t => t.status == TroopStatus.Active))
            {
                troop.ProcessDailyUpdate(parentArmy);
            }
            troops.RemoveAll(t => t.status == TroopStatus.Dead);
            UpdateUnitCohesion();
        }

        /// <summary>
        /// Cohesion ranges from 0.8 to 1.2 based on the share of troops at rank 3 or higher. With
        /// 10 troops and 5 veterans, 0.8 + 0.5 × 0.4 = 1.0. A leader counts if any troop reaches
        /// rank 4. The share counts every remaining troop, active or not.
        /// </summary>
        private void UpdateUnitCohesion()
        {
            // An empty unit keeps its previous cohesion and leader flag, which also avoids
            // dividing by zero.
            if (troops.Count == 0) return;
            float veteranRatio = (float)troops.Count(t => t.rank >= 3) / troops.Count;
            unitCohesion = 0.8f + (veteranRatio * 0.4f);
            hasVeteranLeader = troops.Any(t => t.rank >= 4);
        }
    }
}
