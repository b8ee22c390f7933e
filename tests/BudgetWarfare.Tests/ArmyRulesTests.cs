/*
 * Drives Army and FactionRelations through their public calls and checks the fields they leave
 * behind. Each test builds its objects directly rather than through a scene.
 */
using System.Linq;
using ArmySystem;
using UnityEngine;
using Xunit;

namespace BudgetWarfare.Tests
{
    // The rules of an army: food, rations, horses and the factions' wars.
    public class ArmyRulesTests
    {
        [Fact]
        public void ShortFoodFeedsByPriorityAndTheRestGoHungry()
        {
            // Seeds Unity's random generator so any random choices in this run repeat.
            Random.InitState(3);
            Army army = new Army();
            army.AddUnit(TroopType.PeasantLevy, 2);
            army.AddUnit(TroopType.Knights, 2);
            Troop[] troops = army.units.SelectMany(u => u.troops).ToArray();
            foreach (Troop troop in troops)
                troop.hunger = 30f;
            army.totalFood = 30f;

            // There are thirty food for four troops: all of it goes to the knights, 20 and 10,
            // cutting their hunger from 30 to 10 and 20, while the levy get nothing, rise to 50
            // and are marked starving.
            army.OnDayUpdate(new System.DateTime(1066, 1, 2));

            Assert.Equal(0f, army.totalFood);
            // The values are sorted, so the test holds whichever knight gets the larger share.
            Assert.Equal(new[] { 10f, 20f }, army.units[1].troops.Select(t => t.hunger).OrderBy(h => h));
            Assert.Equal(new[] { 20f, 10f }, army.units[1].troops.Select(t => t.lastFoodReceived).OrderByDescending(f => f));
            Assert.All(army.units[0].troops, t => Assert.Equal((50f, 0f, true), (t.hunger, t.lastFoodReceived, t.isStarving)));

            army.totalFood = 1000f;
            // With 1000 food, 50 is used and the levy fall back from 50 to 30.
            army.OnDayUpdate(new System.DateTime(1066, 1, 3));
            Assert.Equal(950f, army.totalFood);
            Assert.All(army.units[0].troops, t => Assert.Equal(30f, t.hunger));
        }

        [Fact]
        public void RationChangeIsRefusedWhenPendingOrUnchangedAndThenRescalesTheStats()
        {
            Engine.Reset();
            // The clock provides GameTimeManager.Instance, whose current time marks the day the
            // change is asked for.
            new GameObject("GameManagers").AddComponent<GameTimeManager>();
            Army army = new Army();
            army.AddUnit(TroopType.Spearmen, 1);
            Troop troop = army.units[0].troops[0];
            troop.rank = 0;

            // Asking for the level already in use is refused; a second change while one is pending
            // is refused too, and the pending level stays at half rations.
            Assert.False(army.TryChangeSupplyLevel(SupplyLevel.normalRations));
            Assert.True(army.TryChangeSupplyLevel(SupplyLevel.halfRations));
            Assert.False(army.TryChangeSupplyLevel(SupplyLevel.extraRations));
            Assert.Equal(SupplyLevel.halfRations, army.pendingSupplyLevel);

            System.DateTime asked = GameTimeManager.Instance.CurrentGameTime;
            army.OnDayUpdate(asked.AddDays(1));
            // One day later the old level still holds with one day to go; after the second day the
            // new level applies and soft attack is rescaled to 40 × 0.6 = 24.
            Assert.Equal((SupplyLevel.normalRations, 1), (army.currentSupplyLevel, army.daysUntilSupplyChange));
            army.OnDayUpdate(asked.AddDays(2));
            Assert.Equal((SupplyLevel.halfRations, false), (army.currentSupplyLevel, army.isSupplyChangeInProgress));
            Assert.Equal(40f * 0.6f, troop.softAttack, 0.001f);
        }

        [Fact]
        public void HorsesGoToTheSlowestFootTroopsAndAreTakenBackFromTheFastest()
        {
            Army army = new Army();
            army.AddUnit(TroopType.Archers, 2);
            army.AddUnit(TroopType.Pikemen, 2);
            army.AddUnit(TroopType.LightCavalry, 1);

            // Of three horses, two go to the pikemen and one to the archers, while the light
            // cavalry's count stays at 1; a mounted pikeman then moves at 0.7 × 1.5 = 1.05.
            army.AddHorses(3);
            Assert.Equal(new[] { 1, 2, 1 }, army.units.Select(u => u.troops.Count(t => t.hasHorse)));
            Assert.Equal(0.7f * 1.5f, army.units[1].troops[0].GetMovementSpeed(), 0.001f);

            army.RemoveHorses(2);
            // Taking two horses back removes the archer's horse and one pikeman's, and the cavalry
            // is untouched.
            Assert.Equal(new[] { 0, 1, 1 }, army.units.Select(u => u.troops.Count(t => t.hasHorse)));
        }

        [Fact]
        public void FactionsAreAtWarOrPeaceBothWays()
        {
            // War holds in both argument orders; neutral and same-faction pairs are at peace.
            Assert.True(FactionRelations.AreFactionsAtWar(Faction.PlayerKingdom, Faction.EnemyKingdom));
            Assert.True(FactionRelations.AreFactionsAtWar(Faction.EnemyKingdom, Faction.PlayerKingdom));
            Assert.False(FactionRelations.AreFactionsAtWar(Faction.PlayerKingdom, Faction.NeutralKingdom));
            Assert.False(FactionRelations.AreFactionsAtWar(Faction.EnemyKingdom, Faction.EnemyKingdom));
            try
            {
                // The status is set in one order and read in the other; the finally block restores
                // peace because FactionRelations is static and the change would carry into later
                // tests.
                FactionRelations.SetWarStatus(Faction.NeutralKingdom, Faction.EnemyKingdom, true);
                Assert.True(FactionRelations.AreFactionsAtWar(Faction.EnemyKingdom, Faction.NeutralKingdom));
            }
            finally
            {
                FactionRelations.SetWarStatus(Faction.NeutralKingdom, Faction.EnemyKingdom, false);
            }
        }
    }
}
