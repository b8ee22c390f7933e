/*
 * Exercises single-troop rules on Troop and unit objects directly, without a running scene. Raise
 * seeds Unity's random generator with 7 and fixes traits, rank, experience and morale before
 * recalculating stats, so every test starts from the same numbers. Each test then sets fields by
 * hand, calls TakeDamage, ProcessDailyUpdate or UpdateMorale, and asserts exact results.
 */
using System.Linq;
using ArmySystem;
using UnityEngine;
using Xunit;

namespace BudgetWarfare.Tests
{
    // The rules of a single troop: damage and wounds, daily health, morale and rank.
    public class TroopRulesTests
    {
        private static Troop[] Raise(TroopType type, int count, out Army army)
        {
            // The fixed seed makes the unit's random rolls repeat on every run.
            Random.InitState(7);
            army = new Army();
            army.AddUnit(type, count);
            Troop[] troops = army.units[0].troops.ToArray();
            foreach (Troop troop in troops)
            {
                troop.personalTrait = null;
                troop.rank = 0;
                troop.experience = 0f;
                troop.baseMorale = 50f;
                troop.maxMorale = 100f;
                // Stats are recalculated after rank and experience are reset, so derived values
                // match a rank-0 troop.
                troop.RecalculateStats();
            }
            return troops;
        }

        [Fact]
        public void DamageWoundsAndThenKills()
        {
            Troop troop = Raise(TroopType.Pikemen, 1, out _)[0];
            float healthy = troop.CalculateCombatEffectiveness();

            // 60 damage leaves 40 health without a wound. 15 more wounds the troop, and
            // effectiveness then scales by 1 minus the severity. The last 25 kill it.
            troop.TakeDamage(60f);
            Assert.Equal((40f, false, TroopStatus.Active), (troop.health, troop.isWounded, troop.status));
            troop.TakeDamage(15f);
            Assert.True(troop.isWounded);
            Assert.Contains(troop.woundSeverity, new[] { 0.2f, 0.4f, 0.6f });
            Assert.Equal(healthy * (1f - troop.woundSeverity), troop.CalculateCombatEffectiveness(), 0.001f);
            troop.TakeDamage(25f);
            Assert.Equal(TroopStatus.Dead, troop.status);
        }

        [Fact]
        public void DailyUpdateHealsStarvesClosesWoundsFailsDeathSavesAndPromotes()
        {
            Troop[] troops = Raise(TroopType.Spearmen, 5, out Army army);
            Troop healing = troops[0], starving = troops[1], mending = troops[2], dying = troops[3], veteran = troops[4];
            healing.health = 50f;
            starving.hunger = 50f;
            mending.isWounded = true;
            mending.woundSeverity = 0.2f;
            mending.health = 35f;
            dying.isWounded = true;
            dying.woundSeverity = 0.6f;
            dying.hunger = 50f;
            dying.health = 20f;
            veteran.experience = 100f;

            // One daily update heals 50 to 60, sets starving at hunger 50 (health 95), closes the
            // 0.2 wound (35 to 43) and promotes at 100 experience to rank 1 with 105 max health
            // and 44 soft attack.
            army.units[0].ProcessDailyUpdate(army);

            Assert.Equal(60f, healing.health);
            Assert.Equal((true, 95f), (starving.isStarving, starving.health));
            Assert.Equal((false, 43f), (mending.isWounded, mending.health));
            Assert.Equal((1, 105f, 44f), (veteran.rank, veteran.maxHealth, veteran.softAttack));
            // The 0.6 wound costs 10 health, 20 to 10. Within two more days the troop dies and
            // leaves the unit's list.
            Assert.Equal(10f, dying.health);
            for (int day = 0; day < 2 && dying.status == TroopStatus.Active; day++)
                army.units[0].ProcessDailyUpdate(army);
            Assert.Equal(TroopStatus.Dead, dying.status);
            Assert.DoesNotContain(dying, army.units[0].troops);
        }

        [Fact]
        public void MoraleFollowsFoodCampHealthFatigueAndBattlesAndLowMoraleDeserts()
        {
            Troop troop = Raise(TroopType.Archers, 1, out Army army)[0];
            army.recentWins = 2;
            army.armyCampQuality = 1.2f;

            // With two recent wins and camp quality 1.2, morale rises from base 50 to 95.
            troop.UpdateMorale(army);
            Assert.Equal(95f, troop.morale, 0.001f);

            army.recentWins = 0;
            army.recentLosses = 3;
            army.armyCampQuality = 1f;
            troop.lastFoodReceived = 0f;
            troop.fatigue = 100f;
            troop.health = 10f;
            // With no food, full fatigue, 10 health and three losses, morale sits at 10 every
            // hour. The troop deserts within three hours, leaving the army empty.
            for (int hour = 0; hour < 3 && troop.status == TroopStatus.Active; hour++)
            {
                troop.UpdateMorale(army);
                Assert.Equal(10f, troop.morale);
            }
            Assert.Equal(TroopStatus.Deserted, troop.status);
            Assert.Equal(0, army.GetTotalTroopCount());
        }
    }
}
