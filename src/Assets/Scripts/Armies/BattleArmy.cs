/*
 * Builds a battle-time snapshot of an army. BattleArmy wraps an Army and creates a BattleUnit for
 * each unit whose category is not NonCombat. Each BattleUnit creates a BattleTroop for every troop
 * that is Active and not wounded. Per-battle state such as morale, engagement flags, modifiers and
 * kills lives on these wrappers, while the original* fields point back to the source objects.
 * Every aggregate query counts only troops whose combatState is InCombat.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;

namespace ArmySystem
{
    public class BattleTroop
    {
        public Troop originalTroop;
        /// <summary>
        /// Starts as a copy of the troop's morale, so changes made during battle do not alter
        /// Troop.morale.
        /// </summary>
        public float battleMorale;
        public int retreatTurnsRemaining;
        public CombatState combatState = CombatState.InCombat;
        public bool isEngaged;
        public bool isSkirmishing;
        public bool isDefending;
        /// <summary>
        /// Both modifiers default to 1.0, a neutral multiplier, until something assigns a tactic's
        /// values.
        /// </summary>
        public float currentDamageModifier = 1.0f;
        public float currentAttackModifier = 1.0f;
        public int killsThisBattle;

        public BattleTroop(Troop troop)
        {
            originalTroop = troop;
            battleMorale = troop.morale;
            killsThisBattle = 0;
        }
    }

    public class BattleUnit
    {
        public Unit originalUnit;
        public List<BattleTroop> battleTroops = new List<BattleTroop>();
        public TroopCategory category;

        public BattleUnit(Unit unit)
        {
            originalUnit = unit;
            category = unit.troopType.GetCategory();
            // Wounded or non-Active troops are left out, so a unit may enter battle with an empty
            // battleTroops list.
            var activeTroops = unit.troops.Where(t => t.status == TroopStatus.Active && !t.isWounded);
            foreach (var troop in activeTroops)
            {
                battleTroops.Add(new BattleTroop(troop));
            }           
        }

        public int GetActiveTroopCount()
        {
            return battleTroops.Count(t => t.combatState == CombatState.InCombat);
        }
    }

    public class BattleArmy
    {
        public Army originalArmy;
        public bool hasSelectedTactic;
        public bool isRetreating;
        public int armyRetreatTurns;
        public List<BattleUnit> battleUnits = new List<BattleUnit>();
        /// <summary>
        /// Hold is the tactic whose behaviours are all zero-attack and neutral, so an army that
        /// never picks a tactic just stands.
        /// </summary>
        public BattleTactic currentTactic = BattleTactic.Hold;

        public BattleArmy(Army army)
        {
            originalArmy = army;
            foreach (var unit in army.units)
            {
                var category = unit.troopType.GetCategory();
                // Units whose type maps to NonCombat (Siege in GetCategory) get no BattleUnit and
                // take no part in the battle.
                if (category != TroopCategory.NonCombat)
                {
                    battleUnits.Add(new BattleUnit(unit));
                }
            }
        }

        public float GetAverageBattleMorale()
        {
            var activeTroops = battleUnits.SelectMany(u => u.battleTroops)
                                        .Where(t => t.combatState == CombatState.InCombat);
            // Returns 0 when no troop is InCombat, because Average throws on an empty sequence.
            if (!activeTroops.Any()) return 0;

            return activeTroops.Average(t => t.battleMorale);
        }

        public int GetActiveTroopCount()
        {
            return battleUnits.Sum(u => u.battleTroops.Count(t => t.combatState == CombatState.InCombat));
        }

        /// <summary>
        /// Filters on the unit's category rather than on each troop, then keeps only InCombat
        /// troops.
        /// </summary>
        public List<BattleTroop> GetTroopsByCategory(TroopCategory category)
        {
            return battleUnits
                .Where(u => u.category == category)
                .SelectMany(u => u.battleTroops)
                .Where(t => t.combatState == CombatState.InCombat)
                .ToList();
        }
    }
}
