/*
 * Tests Battle in two ways: by building armies and calling ProcessBattlePhase directly, and by
 * running the whole game through Game and reading the UI and the player army. Raise and Fight keep
 * the direct tests short. Raise makes armies that differ only in name, troop type and count, and
 * Fight forces both tactics before every phase until the battle ends.
 */
using System.Linq;
using ArmySystem;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BudgetWarfare.Tests
{
    // The rules of battle: the tactics offered, a phase's exchanges, and how a battle ends.
    public class BattleRulesTests
    {
        private static Army Raise(string name, TroopType type, int count)
        {
            Army army = new Army();
            // Every raised army gets the same null, 0, 1000 and neutral faction, so battles
            // between them differ only by troops.
            army.Initialize(name, null, 0, 1000f, Faction.NeutralKingdom);
            army.AddUnit(type, count);
            return army;
        }

        private static void Fight(Battle battle, BattleTactic initiatorTactic, BattleTactic defenderTactic)
        {
            // Tactics are set again before each phase because a phase can reset them, as the Hold
            // check below shows; the 30-phase cap turns a battle that never ends into a failed
            // assertion instead of an endless loop.
            for (int phase = 0; phase < 30 && battle.isActive; phase++)
            {
                battle.initiator.currentTactic = initiatorTactic;
                battle.defender.currentTactic = defenderTactic;
                battle.ProcessBattlePhase();
            }
            Assert.False(battle.isActive);
        }

        [Fact]
        public void PhasesExchangeBlowsAndEndInVictoryDefeatOrBothRetreating()
        {
            Engine.Reset();
            Random.InitState(5);
            // A clock and an ArmyManager exist on GameManagers before any battle runs.
            GameObject managers = new GameObject("GameManagers");
            managers.AddComponent<GameTimeManager>();
            managers.AddComponent<ArmyManager>();

            Army knights = Raise("Knights", TroopType.Knights, 10);
            Army levy = Raise("Levy", TroopType.PeasantLevy, 4);
            Battle battle = new Battle(knights, levy, null);
            battle.initiator.currentTactic = BattleTactic.AllOutAttack;
            battle.ProcessBattlePhase();
            Assert.Contains(levy.units[0].troops, t => t.health < 100f);
            Assert.Equal(BattleTactic.Hold, battle.initiator.currentTactic);
            Fight(battle, BattleTactic.AllOutAttack, BattleTactic.Hold);
            // Each log line is compared without its first 8 characters.
            Assert.Contains("\nKnights is victorious!", battle.battleLog.Select(l => l.Substring(8)));
            Assert.Equal((1, 0, 0, 1), (knights.recentWins, knights.recentLosses, levy.recentWins, levy.recentLosses));
            // No levy troop is left both active and unwounded.
            Assert.DoesNotContain(levy.units[0].troops, t => t.status == TroopStatus.Active && !t.isWounded);
            Assert.All(knights.units[0].troops.Where(t => t.status == TroopStatus.Active), t => Assert.True(t.experience >= 40f));

            Army weak = Raise("Weak", TroopType.PeasantLevy, 3);
            Army strong = Raise("Strong", TroopType.MenAtArms, 10);
            Fight(new Battle(weak, strong, null), BattleTactic.AllOutAttack, BattleTactic.AllOutAttack);
            Assert.Equal((0, 1, 1, 0), (weak.recentWins, weak.recentLosses, strong.recentWins, strong.recentLosses));

            Army left = Raise("Left", TroopType.Spearmen, 5);
            Army right = Raise("Right", TroopType.Spearmen, 5);
            Battle retreat = new Battle(left, right, null);
            Fight(retreat, BattleTactic.FullRetreat, BattleTactic.FullRetreat);
            // Two full retreats end the battle at phase 2 with the both-retreat line, and each
            // side is charged a loss.
            Assert.Equal(2, retreat.currentPhase);
            Assert.Contains("\nBoth armies retreat from the battlefield!", retreat.battleLog.Select(l => l.Substring(8)));
            Assert.Equal((1, 1), (left.recentLosses, right.recentLosses));

            // A troop killed by a blow strikes no counter-blow.
            Army lone = Raise("Lone", TroopType.Knights, 1);
            Army doomed = Raise("Doomed", TroopType.PeasantLevy, 1);
            doomed.units[0].troops[0].health = 1f;
            Battle lastStand = new Battle(lone, doomed, null);
            lastStand.initiator.currentTactic = BattleTactic.AllOutAttack;
            lastStand.ProcessBattlePhase();
            // The levy at 1 health dies from the knight's blow, and the knight stays at 100, so no
            // counter-blow landed.
            Assert.Equal((TroopStatus.Dead, 100f), (doomed.units[0].troops[0].status, lone.units[0].troops[0].health));

            // Skirmishing infantry deals more damage to an army whose cavalry charges.
            Army spear = Raise("Spear", TroopType.Spearmen, 1);
            Army horse = Raise("Horse", TroopType.Knights, 1);
            float[] lost = new[] { BattleTactic.CavalryCharge, BattleTactic.HammerAndAnvil }.Select(charge =>
            {
                // Both troops are reset to 1000 health each round so neither dies and the health
                // lost compares cleanly; lost[0] is with Cavalry Charge, lost[1] with Hammer &
                // Anvil.
                spear.units[0].troops[0].health = horse.units[0].troops[0].health = 1000f;
                Battle skirmish = new Battle(spear, horse, null);
                skirmish.initiator.currentTactic = BattleTactic.FeintedRetreat;
                skirmish.defender.currentTactic = charge;
                skirmish.ProcessBattlePhase();
                return 1000f - horse.units[0].troops[0].health;
            }).ToArray();
            Assert.True(lost[0] > lost[1]);
        }

        [Fact]
        public void TacticsOfferedFollowTheTroopMix()
        {
            Game game = Game.Started();
            // The player's skirmisher units are removed before the battle opens.
            Game.Player.units.RemoveAll(u => u.troopType.GetCategory() == TroopCategory.Skirmisher);
            game.MeetEnemy();

            // The offered tactics are read from the spawned tactic button copies and compared in
            // the order found.
            string[] offered = Object.FindObjectsOfType<Button>().Where(b => b.gameObject.name == "TacticButton(Clone)")
                .Select(b => b.gameObject.GetComponentInChildren<TMPro.TextMeshProUGUI>().text).ToArray();
            Assert.Equal(new[] { "Hold Position", "All-Out Attack", "Defensive Line", "Full Retreat", "Infantry Assault", "Shield Wall",
                "Cavalry Charge", "Hammer & Anvil", "Feinted Retreat" }, offered);
        }

        [Fact]
        public void ABeatenPlayerArmyRetreatsTwoCells()
        {
            Game game = Game.Started();
            HexCell battlefield = Game.Player.currentLocation;
            game.MeetEnemy();

            // Chooses Full Retreat and confirms for up to 10 rounds, stopping once BattlePanel is
            // gone.
            for (int phase = 0; phase < 10 && Game.Shown("BattlePanel"); phase++)
                game.Do("press Full Retreat", "press Confirm", "wait 0.6");
            Assert.False(Game.Shown("BattlePanel"));
            // Six more seconds let the retreat finish before the position is read.
            game.Do("wait 6");

            HexCell refuge = Game.Player.currentLocation;
            Vector3Int shown = Game.CellOf(Game.Find<HexPathfindingController>());
            // The player army's cell must match the cell under the player object.
            Assert.Same(Game.Cell(shown.x, shown.y), refuge);
            int dq = refuge.coordinates.Q - battlefield.coordinates.Q;
            int dr = refuge.coordinates.R - battlefield.coordinates.R;
            // This is hex distance in axial coordinates: for dq = 2, dr = 0 it is (2 + 2 + 0) / 2
            // = 2, and for dq = 1, dr = 1 it is (1 + 2 + 1) / 2 = 2.
            Assert.Equal(2, (System.Math.Abs(dq) + System.Math.Abs(dq + dr) + System.Math.Abs(dr)) / 2);
            Assert.Equal(1, Game.Player.recentLosses);
            // All three enemy armies remain after the player's loss.
            Assert.Equal(3, EnemyArmyManager.Instance.GetActiveEnemyArmyCount());
        }
    }
}
