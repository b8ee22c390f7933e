/*
 * Checks map rules on a started game: the routes and refusals of the player's FindPath, and the
 * one-shot event tiles of EventTileManager. The event test sets the horse chance to 1 through
 * reflection so that event is not left to chance. It then steps cells by calling CheckForEventTile
 * directly, acknowledging between steps.
 */
using System.Collections.Generic;
using System.Linq;
using ArmySystem;
using UnityEngine;
using Xunit;

namespace BudgetWarfare.Tests
{
    // The rules of the map: paths over what the player has seen, and event tiles.
    public class MapRulesTests
    {
        [Fact]
        public void PathsGoOverRevealedWalkableCellsTheCheaperWay()
        {
            Game.Started();
            HexPathfindingController player = Game.Find<HexPathfindingController>();

            // The path leaves out the start cell: (2,1) to (4,2) runs through (3,2). Refused
            // targets give null rather than an empty path.
            Assert.Equal(new[] { Game.Cell(3, 2), Game.Cell(4, 2) }, player.FindPath(Game.Cell(2, 1), Game.Cell(4, 2)));
            Assert.Null(player.FindPath(Game.Cell(2, 2), Game.Cell(1, 0)));
            Assert.Null(player.FindPath(Game.Cell(2, 2), Game.Cell(6, 2)));
        }

        [Fact]
        public void EachEventTileFiresOnceAndWildHorsesWaitForTheirCooldown()
        {
            Game game = Game.Started();
            Army army = Game.Player;
            EventTileManager events = EventTileManager.Instance;
            HexPathfindingController player = Game.Find<HexPathfindingController>();
            // The private field is reached by name, so renaming it breaks this test.
            typeof(EventTileManager).GetField("horseEventChance", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(events, 1f);

            List<string> titles = new List<string>();
            // Eight visits repeat three cells and try (1,1) and (1,2). Only four of them may open
            // an event, in the order checked below.
            foreach (HexCell cell in new[] { Game.Cell(3, 3), Game.Cell(2, 4), Game.Cell(3, 5), Game.Cell(1, 1), Game.Cell(3, 3), Game.Cell(2, 4), Game.Cell(3, 5), Game.Cell(1, 2) })
            {
                events.CheckForEventTile(cell);
                if (Game.Shown("EventPanel"))
                    titles.Add(Game.Text("EventTitle").text);
                // Acknowledge is pressed even when no panel opened.
                game.Do("press Acknowledge");
            }

            Assert.Equal(4, titles.Count);
            Assert.Contains(titles[0], new[] { "Expert Camp Followers Join!", "Field Medics Join!" });
            Assert.Equal(new[] { "Scout Tower Discovered!", "Reinforcements Arrive!", "Wild Horses Found!" }, titles.Skip(1));
            // The events together raise camp quality plus medic modifier to 2.1, vision to 5, add
            // 5–10 spearmen and take spare horses from 20 to 30.
            Assert.Equal(2.1f, army.armyCampQuality + army.armyMedicModifier, 0.001f);
            Assert.Equal(5, player.visionRange);
            Assert.InRange(army.units.Single(u => u.troopType == TroopType.Spearmen).troops.Count, 5, 10);
            Assert.Equal(30, army.excessHorses);
        }
    }
}
