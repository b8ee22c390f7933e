/*
 * Drives the game end to end by sending typed commands to a Game helper, with one test per job,
 * and checks the scene, UI texts, clock and army state that result. Each test builds its own Game,
 * either by walking the menus or through Game.Started. It then alternates Do calls (press, key,
 * click, rclick, wait, hover, leave) with assertions, so the order of commands is the order of
 * play and every assertion depends on all earlier steps. State the screens don't show is read
 * directly from the shared singletons GameTimeManager.Instance, BattleManager.Instance and
 * EnemyArmyManager.Instance. The private Distance helper counts hex steps between two cells for
 * the enemy spawn and wander checks.
 */
using System.Linq;
using ArmySystem;
using BudgetWarfare.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using Xunit;

namespace BudgetWarfare.Tests
{
    // One test a job of ../shared/JOBS.md, played through the commands a player types.
    public class JobTests
    {
        [Fact]
        public void J01_MainMenuShowsObjectivesGoesBackStartsTheGameAndQuits()
        {
            Game game = new Game();
            // The menu starts with Play and Quit. Play swaps in the objectives with Start Game and
            // Back, and Back restores the first pair.
            Assert.Contains("Buttons: [Play] [Quit]", game.Do("show"));
            string objectives = game.Do("press Play", "show");
            Assert.Contains("Objectives:", objectives);
            Assert.Contains("Buttons: [Start Game] [Back]", objectives);
            Assert.Contains("Buttons: [Play] [Quit]", game.Do("press Back", "show"));

            // Do runs its commands in order, and the text it returns includes what show printed,
            // so the HUD checks below read from it.
            string started = game.Do("press Play", "press Start Game", "show");

            // Starting a game loads build index 1 with the clock at 06:00 and neither end text on
            // screen.
            Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
            Assert.Contains("Time: 06:00", started);
            Assert.DoesNotContain("Victory!", started);
            Assert.DoesNotContain("Defeat!", started);
            Assert.NotNull(Game.Grid);
            // Quit is pressed on a fresh Game, since the one above has already left the menu.
            new Game().Do("press Quit");
            Assert.True(Application.quitRequested);
        }

        [Fact]
        public void J02_ClockStartsPausedAdvancesFifteenMinutesAStepAndFollowsTheSpeedControls()
        {
            Game game = new Game();
            // The clock still reads 06:00 after a wait, which shows it starts paused. The speed
            // label is gray while paused.
            game.Do("press Play", "press Start Game", "wait 1");
            Assert.Equal("Time: 06:00", Game.Text("TimeText").text);
            Assert.Equal("Date: 01 January 1066", Game.Text("DateText").text);
            Assert.Equal("Speed: PAUSED", Game.Text("SpeedText").text);
            Assert.Equal(Color.gray, Game.Text("SpeedText").color);

            // Space unpauses at 1x, and two wait units at that speed give exactly one 15-minute
            // step, 06:00 to 06:15.
            game.Do("key Space", "wait 2");
            Assert.Equal("Time: 06:15", Game.Text("TimeText").text);
            Assert.Equal("Speed: 1x", Game.Text("SpeedText").text);

            // Each pair is a control and the speed it must leave behind. The steps are cumulative:
            // from 3x, press 2x gives 2x, Equals and Faster step up to 3x, Minus and Slower step
            // back to 2x, BackQuote sets 1x, and Alpha4 or the 4x button set 4x directly.
            string[][] controls =
            {
                new[] { "key Alpha3", "3x" }, new[] { "press 2x", "2x" }, new[] { "key Equals", "3x" },
                new[] { "key Minus", "2x" }, new[] { "press Faster", "3x" }, new[] { "press Slower", "2x" },
                new[] { "press 4x", "4x" }, new[] { "key BackQuote", "1x" }, new[] { "key Alpha4", "4x" }
            };
            foreach (string[] control in controls)
            {
                game.Do(control[0]);
                Assert.Equal("Speed: " + control[1], Game.Text("SpeedText").text);
            }
            // At 4x the speed label turns red after a short wait.
            game.Do("wait 0.3");
            Assert.Equal(Color.red, Game.Text("SpeedText").color);
            // At 4x one wait unit advances the clock by exactly one hour, four 15-minute steps,
            // and the HH:mm label matches.
            System.DateTime before = GameTimeManager.Instance.CurrentGameTime;
            game.Do("wait 1");
            Assert.Equal(before.AddHours(1), GameTimeManager.Instance.CurrentGameTime);
            string time = $"Time: {before.AddHours(1):HH:mm}";
            Assert.Equal(time, Game.Text("TimeText").text);

            // Pause stops the clock, so the label keeps the time from before the pause.
            game.Do("press Pause", "wait 2");
            Assert.Equal("Speed: PAUSED", Game.Text("SpeedText").text);
            Assert.Equal(time, Game.Text("TimeText").text);

            // Once the player is in a battle state, the game is still paused after Space and
            // Pause, and nothing logs an error.
            GameTimeManager.Instance.SetPlayerBattleState(true);
            game.Do("key Space", "press Pause");
            Assert.True(GameTimeManager.Instance.IsPaused);
            Assert.DoesNotContain("Error:", game.Log);
        }

        [Fact]
        public void J03_MapHasOneCellPerTileWithItsTypeAndSixNeighbours()
        {
            new Game().Do("press Play", "press Start Game");
            HexGrid grid = Game.Grid;

            // The rows of Scenes.Map joined together give one character per tile. The counts of
            // '~', '^', 'M' and 'X' must equal the water, hill, mountain and impassable cell
            // lists.
            string map = string.Concat(Scenes.Map);
            Assert.Equal(map.Length, grid.allCells.Count);
            Assert.Equal(map.Count(c => c == '~'), grid.waterCells.Count);
            Assert.Equal(map.Count(c => c == '^'), grid.hillCells.Count);
            Assert.Equal(map.Count(c => c == 'M'), grid.mountainCells.Count);
            Assert.Equal(map.Count(c => c == 'X'), grid.impassableMountainCells.Count);
            Assert.All(grid.waterCells, c => Assert.False(c.isWalkable));
            // Terrain stats: impassable mountains are unwalkable at elevation 3, hills cost 1.5
            // with defense 1 and elevation 1, and mountains cost 2 with defense 2 and elevation 2.
            Assert.All(grid.impassableMountainCells, c => Assert.Equal((false, 3), (c.isWalkable, c.elevation)));
            Assert.All(grid.hillCells, c => Assert.Equal((true, 1.5f, 1, 1), (c.isWalkable, c.movementCost, c.defenseBonus, c.elevation)));
            Assert.All(grid.mountainCells, c => Assert.Equal((true, 2f, 2, 2), (c.isWalkable, c.movementCost, c.defenseBonus, c.elevation)));
            // Cell (6,3) is Grass yet unwalkable with cost 0, unlike the ordinary grass at (5,4),
            // which is walkable at cost 1.
            HexCell rocks = Game.Cell(6, 3);
            Assert.Equal((HexCellType.Grass, false, 0f), (rocks.cellType, rocks.isWalkable, rocks.movementCost));
            Assert.Equal((HexCellType.Grass, true, 1f), (Game.Cell(5, 4).cellType, Game.Cell(5, 4).isWalkable, Game.Cell(5, 4).movementCost));

            HexCell cell = Game.Cell(2, 3);
            // Neighbours come in a fixed order. For (2,3) they are east (3,3), then (3,4), (2,4),
            // west (1,3), (2,2) and (3,2), so index 3 is west. That is why (0,0) has no neighbour
            // 3. Tilemap (2,3) carries hex coordinates (1,3), and a TextMesh label shows them.
            HexCell[] expected = { Game.Cell(3, 3), Game.Cell(3, 4), Game.Cell(2, 4), Game.Cell(1, 3), Game.Cell(2, 2), Game.Cell(3, 2) };
            Assert.Equal(expected, cell.GetAllNeighbors());
            Assert.Equal(new HexCoordinates(1, 3), cell.coordinates);
            Assert.Null(Game.Cell(0, 0).GetNeighbor(3));
            Assert.Contains(Object.FindObjectsOfType<TextMesh>(), label => label.text == "(1,3)");

            // A grass base layer under a hill: the hill's cell stands there, linked to its neighbour.
            GameObject layers = new GameObject("Layers");
            // The object stays inactive until all five tilemaps and their tiles are set, so the
            // grid reads the finished layers when Unity wakes the component on activation.
            layers.SetActive(false);
            HexGrid layered = layers.AddComponent<HexGrid>();
            layered.waterTilemap = new GameObject("Water").AddComponent<Tilemap>();
            layered.hillTilemap = new GameObject("Hill").AddComponent<Tilemap>();
            layered.mountainTilemap = new GameObject("Mountain").AddComponent<Tilemap>();
            layered.impassableMountainTilemap = new GameObject("ImpassableMountain").AddComponent<Tilemap>();
            layered.baseTilemap = new GameObject("Base").AddComponent<Tilemap>();
            layered.hillTilemap.SetTile(new Vector3Int(0, 0, 0), new TileBase());
            layered.baseTilemap.SetTile(new Vector3Int(0, 0, 0), new TileBase());
            layered.baseTilemap.SetTile(new Vector3Int(1, 0, 0), new TileBase());
            layers.SetActive(true);
            // Position (0,0) holds both a hill and a base tile but yields one Hill cell, so two
            // positions give two cells. The west neighbour (3) of (1,0) is that same hill object.
            HexCell hill = layered.GetCellAtWorldPosition(layered.baseTilemap.CellToWorld(new Vector3Int(0, 0, 0)));
            Assert.Equal((HexCellType.Hill, 2), (hill.cellType, layered.allCells.Count));
            Assert.Same(hill, layered.GetCellAtWorldPosition(layered.baseTilemap.CellToWorld(new Vector3Int(1, 0, 0))).GetNeighbor(3));
        }

        [Fact]
        public void J04_LeftClickInspectsACellAndTheTestButtonMakesItGrass()
        {
            Game game = Game.Started();
            game.Do("click 3 1");

            Assert.True(Game.Shown("CellInfoPanel"));
            string info = Game.Text("CellInfoText").text;
            // Clicking hill (3,1) opens the info panel with its coordinates, positions, terrain
            // stats and neighbour list, and tints the tile (1, 1, 0.5).
            Assert.Contains("Hex Coordinates: 3, 1\nTilemap Position: (3, 1, 0)\nWorld Position: (3.50, 0.75, 0.00)\nType: Hill\nCell Type: Hill\n", info);
            Assert.Contains("Elevation: 1\nWalkable: True\nMovement Cost: 1.5\nDefense: 1\n", info);
            Assert.Contains("Neighbor 0: (4,1)\n", info);
            Assert.Equal(new Color(1f, 1f, 0.5f, 1f), Game.Grid.hillTilemap.GetColor(new Vector3Int(3, 1, 0)));

            // Set Grass changes the selected cell's type, and the open panel refreshes to show it.
            game.Do("press Set Grass");
            Assert.Contains("Cell Type: Grass", Game.Text("CellInfoText").text);

            // Clicking the same cell again closes the panel and restores the white tint.
            game.Do("click 3 1");
            Assert.False(Game.Shown("CellInfoPanel"));
            Assert.Equal(Color.white, Game.Grid.hillTilemap.GetColor(new Vector3Int(3, 1, 0)));

            // While an enemy has been met, left-clicks no longer open the cell panel.
            game.MeetEnemy();
            game.Do("click 3 1");
            Assert.False(Game.Shown("CellInfoPanel"));
        }

        [Fact]
        public void J05_PlayerArmyIsRaisedFromTheWarbandOnTheStartCell()
        {
            // A short wait lets the player's army be raised. It has 10000 food and 20 spare horses
            // and stands on (2,2).
            new Game().Do("press Play", "press Start Game", "wait 0.1");
            Army army = Game.Player;

            Assert.Equal(("Player's Warband", Faction.PlayerKingdom, 10000f, 20), (army.armyName, army.faction, army.totalFood, army.excessHorses));
            Assert.Same(Game.Cell(2, 2), army.currentLocation);
            TroopType[] warband = { TroopType.Knights, TroopType.MenAtArms, TroopType.Crossbowmen, TroopType.Pikemen, TroopType.LightCavalry };
            Assert.Equal(warband, army.units.Select(u => u.troopType));
            // Unit sizes are random within ranges: 15–20 knights and 20–30 light cavalry.
            Assert.InRange(army.units[0].troops.Count, 15, 20);
            Assert.InRange(army.units[4].troops.Count, 20, 30);
            Troop knight = army.units[0].troops[0];
            Assert.Equal((60f, 1, true, TroopStatus.Active), (knight.armor, knight.requiredHorses, knight.hasHorse, knight.status));
            Assert.Matches("^[A-Z][a-z]+ [A-Z][a-z]+$", knight.troopName);
            Assert.Contains(army.units.SelectMany(u => u.troops), t => t.personalTrait != null);
            // Exactly 20 troops hold a horse they don't need, all of them pikemen, which matches
            // the 20 excess horses.
            Troop[] lent = army.units.SelectMany(u => u.troops).Where(t => t.requiredHorses == 0 && t.hasHorse).ToArray();
            Assert.Equal(20, lent.Length);
            Assert.All(lent, t => Assert.Equal(TroopType.Pikemen, t.troopType));
        }

        [Fact]
        public void J06_RightClickMarchesOverRevealedCellsLiftsTheFogAndIsRefusedWhenItShould()
        {
            Game game = Game.Started();
            HexPathfindingController player = Game.Find<HexPathfindingController>();
            Army army = Game.Player;

            // Orders to (6,2) and (1,0) are refused, and the army stays stationary on (2,2).
            // MapRulesTests shows FindPath returns null for both.
            game.Do("rclick 6 2", "rclick 1 0", "wait 1");
            Assert.Equal(new Vector3Int(2, 2, 0), Game.CellOf(player));
            Assert.Equal(MovementState.Stationary, army.movementState);

            // Speed is read before the march. The log estimate is 60/speed game minutes for the
            // one-cell move, so a speed of 2 would print 30.0.
            float speed = army.GetAverageMovementSpeed();
            game.Do("rclick 3 2", "wait 0.5");
            Assert.Equal(MovementState.Marching, army.movementState);
            Assert.Contains($"Estimated time: {60f / speed:F1} game minutes", game.Log);
            Assert.Equal(new Vector3Int(2, 2, 0), Game.CellOf(player));
            // Half a unit into the march the army is still on (2,2), and exactly one Sphere marker
            // is shown.
            Assert.Single(Object.FindObjectsOfType<Renderer>(), r => r.gameObject.name == "Sphere");
            Assert.True(player.fogOfWar.HasTile(new Vector3Int(5, 2, 0)));

            game.Do("wait 2");
            Assert.Equal(new Vector3Int(3, 2, 0), Game.CellOf(player));
            Assert.Same(Game.Cell(3, 2), army.currentLocation);
            Assert.Equal(MovementState.Stationary, army.movementState);
            Assert.DoesNotContain(Object.FindObjectsOfType<Renderer>(), r => r.gameObject.name == "Sphere");
            // On arrival at (3,2) the marker is gone and the fog lifts on (5,2), two cells east,
            // while (6,2), three cells east, stays fogged.
            Assert.False(player.fogOfWar.HasTile(new Vector3Int(5, 2, 0)));
            Assert.True(player.fogOfWar.HasTile(new Vector3Int(6, 2, 0)));

            // Ordering (1,2) and then the army's own cell (3,2) leaves it stationary on (3,2)
            // after three units.
            game.Do("rclick 1 2", "rclick 3 2", "wait 3");
            Assert.Equal(new Vector3Int(3, 2, 0), Game.CellOf(player));
            Assert.Equal(MovementState.Stationary, army.movementState);

            // With every troop at fatigue 95, a march order is refused.
            foreach (Troop troop in army.units.SelectMany(u => u.troops))
                troop.fatigue = 95f;
            game.Do("rclick 2 2", "wait 0.5");
            Assert.Equal(MovementState.Stationary, army.movementState);
        }

        [Fact]
        public void J07_ArmyRestsHourlyEatsDailyAndChangesRationsTwoDaysLater()
        {
            Game game = Game.Started();
            Army army = Game.Player;
            Troop troop = army.units[1].troops[0];
            // After one hour, fatigue falls by 5, from 50 to 45, which is the -5.0/hour rate the
            // army panel shows. The morale modifiers for food 5, camp 0, health 10 and fatigue 1
            // add 16 to base morale.
            troop.fatigue = 50f;
            troop.hunger = 61f;
            game.Do("wait 1");
            Assert.Equal(45f, troop.fatigue);
            Assert.Equal((5f, 0f, 10f), (troop.moraleFoodModifier, troop.moraleCampModifier, troop.moraleHealthModifier));
            Assert.Equal(1f, troop.moraleFatigueModifier, 0.001f);
            Assert.Equal(troop.baseMorale + 16f, troop.morale, 0.001f);

            // 1 + 18 hours from 06:00 crosses midnight into day 2, and food falls by exactly one
            // day of the troops' base needs. Hunger drops from 61 to 41, yet the troop is flagged
            // starving.
            float dailyNeed = army.units.SelectMany(u => u.troops).Sum(t => t.GetBaseFoodRequirement());
            game.Do("wait 18");
            Assert.Equal(2, GameTimeManager.Instance.CurrentDay);
            Assert.Equal(10000f - dailyNeed, army.totalFood);
            Assert.Equal((41f, true), (troop.hunger, troop.isStarving));

            // The ration button only sets the pending level. After 59 more hours (day 4, 12:00)
            // rations are still normal. After 24 more (day 5) reduced rations apply and no change
            // is in progress.
            game.Do("key Tab", "press Reduced Rations", "key Tab");
            Assert.Equal(SupplyLevel.reducedRations, army.pendingSupplyLevel);
            game.Do("wait 59");
            Assert.Equal(4, GameTimeManager.Instance.CurrentDay);
            Assert.False(troop.isStarving);
            Assert.Equal(SupplyLevel.normalRations, army.currentSupplyLevel);
            game.Do("wait 24");
            Assert.Equal(SupplyLevel.reducedRations, army.currentSupplyLevel);
            Assert.False(army.isSupplyChangeInProgress);
        }

        [Fact]
        public void J08_TabShowsTheArmyPanelWithRationsAndEveryTroopsDetails()
        {
            Game game = Game.Started();
            Army army = Game.Player;
            game.Do("key Tab");

            Assert.True(Game.Shown("ArmyPanel"));
            // Food is shown to one decimal. The composition shows one TroopDisplay line per unit,
            // in unit order.
            Assert.Equal("Food: 10000.0 units", Game.Text("Food").text);
            float daily = army.units.SelectMany(u => u.troops).Sum(t => t.GetBaseFoodRequirement());
            Assert.Equal($"Daily Consumption: {daily:F1} units", Game.Text("DailyConsumption").text);
            Assert.Equal("State: Stationary", Game.Text("MovementState").text);
            Assert.Equal("Fatigue Recovery: -5.0/hour", Game.Text("FatigueGrowth").text);
            Assert.Equal("Excess Horses: 20", Game.Text("ExcessHorses").text);
            string[] composition = Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Where(t => t.gameObject.name == "TroopDisplay(Clone)").Select(t => t.text).ToArray();
            Assert.Equal(army.units.Select(u => $"{u.unitName}: {u.troops.Count}"), composition);

            // While a change is pending, every button whose name ends in Rations is disabled.
            game.Do("press Half Rations");
            Assert.Equal(SupplyLevel.halfRations, army.pendingSupplyLevel);
            Assert.DoesNotContain(Object.FindObjectsOfType<Button>(), b => b.gameObject.name.EndsWith("Rations") && b.interactable);

            // Show All Troops hides the army panel and makes one button per troop. Each button is
            // labelled with the type and the troop's name.
            game.Do("press Show All Troops");
            Assert.False(Game.Shown("ArmyPanel"));
            Assert.Equal(army.GetTotalTroopCount(), Object.FindObjectsOfType<Button>().Count(b => b.gameObject.name == "TroopButton(Clone)"));
            Troop knight = army.units[0].troops[0];
            game.Do($"press Knights - {knight.troopName}");
            Assert.Contains($"<b>{knight.troopName}</b>\n\n<b>Basic Information:</b>\nType: Knights\n", Game.Text("TroopDetail").text);

            // Close Troops returns to the army panel, and Tab toggles it shut.
            game.Do("press Close Troops");
            Assert.True(Game.Shown("ArmyPanel"));
            game.Do("key Tab");
            Assert.False(Game.Shown("ArmyPanel"));

            // Once an enemy has been met, Tab no longer opens the panel.
            game.MeetEnemy();
            game.Do("key Tab");
            Assert.False(Game.Shown("ArmyPanel"));
        }

        [Fact]
        public void J09_ThreeEnemyArmiesSpawnNearTheRuinsAndWanderWithinRange()
        {
            Game game = Game.Started();
            EnemyArmyManager manager = EnemyArmyManager.Instance;
            // Ruins are the base cells whose tile is the manager's spawn tile.
            HexCell[] ruins = Game.Grid.baseCells.Where(c => c.GetTilemap().GetTile(c.tilemapPosition) == manager.spawnLocationTile).ToArray();
            EnemyArmyController[] enemies = Game.Enemies;

            Assert.Equal(3, enemies.Length);
            HexCell[] spawns = enemies.Select(e => e.enemyArmy.currentLocation).ToArray();
            foreach (EnemyArmyController enemy in enemies)
            {
                Army army = enemy.enemyArmy;
                Assert.Equal(Faction.EnemyKingdom, army.faction);
                Assert.Contains(army.armyName, manager.enemyArmyNames);
                Assert.DoesNotContain(army.units, u => u.troopType == TroopType.Knights);
                Assert.True(army.currentLocation.isWalkable);
                // Each of the three enemies belongs to the enemy faction, takes a name from the
                // list, has no knights and stands on a walkable cell within two steps of some
                // ruin.
                Assert.Contains(ruins, r => Distance(r, army.currentLocation) <= 2);
            }

            bool moved = false;
            // Over 16 rounds of three waits each, every enemy stays within 3 steps of its spawn
            // cell, and at least one must leave it.
            for (int step = 0; step < 16; step++)
            {
                game.Do("wait 3");
                for (int i = 0; i < enemies.Length; i++)
                {
                    Assert.InRange(Distance(spawns[i], enemies[i].enemyArmy.currentLocation), 0, 3);
                    moved |= enemies[i].enemyArmy.currentLocation != spawns[i];
                }
            }
            Assert.True(moved);

            // With both limits set to 1, one more spawn call adds exactly one army to the three
            // already active.
            manager.minEnemyArmies = manager.maxEnemyArmies = 1;
            manager.SpawnEnemyArmies();
            Assert.Equal(4, manager.GetActiveEnemyArmyCount());
        }

        [Fact]
        public void J10_LeftClickOnAnEnemyArmyShowsItsQuickInfoAndDetails()
        {
            Game game = Game.Started();
            // Space unpauses the clock before the enemy is clicked.
            game.Do("key Space");
            EnemyArmyController enemy = Game.Enemies[0];
            Vector3Int cell = Game.CellOf(enemy);

            game.Do($"click {cell.x} {cell.y}");
            Assert.True(Game.Shown("EnemyQuickInfo"));
            string quick = Game.Text("EnemyQuickInfoText").text;
            // The quick info opens with the name in bold, then the troop count, horses and a
            // condition line.
            Assert.StartsWith($"<b>{enemy.enemyArmy.armyName}</b>\nTroops: {enemy.enemyArmy.GetTotalTroopCount()}\nHorses: {enemy.enemyArmy.excessHorses}\nCondition: ", quick);

            game.Do("press Details");
            Assert.False(Game.Shown("EnemyQuickInfo"));
            Assert.Contains("<b>Army Overview:</b>", Game.Text("EnemyDetailsText").text);
            // Escape and Close Details both close the details panel and bring the quick info back.
            // Clicking the enemy's cell again hides the quick info.
            game.Do("key Escape");
            Assert.False(Game.Shown("EnemyDetails"));
            Assert.True(Game.Shown("EnemyQuickInfo"));
            game.Do("press Details", "press Close Details");
            Assert.Equal((false, true), (Game.Shown("EnemyDetails"), Game.Shown("EnemyQuickInfo")));
            game.Do($"click {cell.x} {cell.y}");
            Assert.False(Game.Shown("EnemyQuickInfo"));

            // Space pauses again, and after meeting an enemy, clicking another enemy opens
            // nothing.
            game.Do("key Space");
            game.MeetEnemy();
            cell = Game.CellOf(Game.Enemies[1]);
            game.Do($"click {cell.x} {cell.y}");
            Assert.False(Game.Shown("EnemyQuickInfo"));
        }

        [Fact]
        public void J11_HostileArmiesOnOneCellFightPhaseByPhaseUntilTheEnemyIsRemoved()
        {
            Game game = Game.Started();
            game.Do("key Tab");
            // An enemy army meets the player and marches on before the next step: the player fights
            // the one that came after it.
            Game.Enemies[0].GetComponent<EnemyPathfindingController>().CancelAllMovement();
            Army enemy = Game.Enemies[0].enemyArmy, passing = Game.Enemies[1].enemyArmy;
            HexCell here = enemy.currentLocation = Game.Player.currentLocation;
            // The passing army is registered on the cell first and then moved off, so by the check
            // only the enemy and the player share it.
            BattleManager.Instance.RegisterArmyLocation(passing, here);
            BattleManager.Instance.RegisterArmyLocation(enemy, here);
            BattleManager.Instance.RegisterArmyLocation(Game.Player, here);
            BattleManager.Instance.RegisterArmyLocation(passing, passing.currentLocation);
            game.Do("wait 0.5");

            Assert.True(Game.Shown("BattlePanel"));
            Assert.False(Game.Shown("ArmyPanel"));
            Assert.True(GameTimeManager.Instance.IsPaused);
            Assert.Contains($"Battle initiated between Player's Warband and {enemy.armyName}!", Game.Text("BattleLogText").text);
            // The battle pauses the clock, replaces the army panel and offers 12 tactic buttons.
            Assert.Equal(12, Object.FindObjectsOfType<Button>().Count(b => b.gameObject.name == "TacticButton(Clone)"));

            game.Do("press All-Out Attack");
            Assert.True(Game.Shown("TacticConfirmation"));
            Assert.Equal("All-Out Attack", Game.Text("TacticName").text);
            // Confirming a tactic resumes time. After 0.6 units phase 2 begins, and the battle
            // log's last line ends the shown log text.
            game.Do("press Confirm");
            Assert.False(GameTimeManager.Instance.IsPaused);
            game.Do("wait 0.6");
            Assert.Contains("Phase 2: All-Out Attack", Game.Text("PlayerTacticsText").text);
            Assert.StartsWith("Phase 2: ", Game.Text("EnemyTacticsText").text);
            Assert.Contains(BattleManager.Instance.GetCurrentBattle().battleLog, line => line.EndsWith("--- Battle Phase 2 ---"));
            Assert.EndsWith(BattleManager.Instance.GetCurrentBattle().battleLog.Last(), Game.Text("BattleLogText").text);

            // Phases repeat with the same tactic, capped at 30 so a battle that never ends fails
            // the test instead of hanging.
            for (int phase = 0; phase < 30 && Game.Shown("BattlePanel"); phase++)
                game.Do("press All-Out Attack", "press Confirm", "wait 0.6");

            Assert.False(Game.Shown("BattlePanel"));
            Assert.Empty(BattleManager.Instance.GetAllBattles());
            // Afterwards no battles remain, only the two other enemies are left, the player has
            // one recent win and the clock runs.
            Assert.Equal(2, EnemyArmyManager.Instance.GetActiveEnemyArmyCount());
            Assert.DoesNotContain(Game.Enemies, e => e.enemyArmy == enemy);
            Assert.Equal(1, Game.Player.recentWins);
            Assert.False(GameTimeManager.Instance.IsPaused);
            Assert.DoesNotContain("Error:", game.Log);
        }

        [Fact]
        public void J12_RestingOnATacticButtonShowsItsDescriptionAfterADelay()
        {
            Game game = Game.Started();
            game.MeetEnemy();

            // The tooltip is still hidden after 0.3 units but shown by 0.5. Leaving the button
            // hides it.
            game.Do("hover All-Out Attack", "wait 0.3");
            Assert.False(Game.Shown("Tooltip"));
            game.Do("wait 0.2");
            Assert.True(Game.Shown("Tooltip"));
            Assert.StartsWith("All your forces will attack aggressively", Game.Text("TooltipText").text);

            game.Do("leave All-Out Attack");
            Assert.False(Game.Shown("Tooltip"));
        }

        [Fact]
        public void J13_SteppingOnAFoodCacheOpensTheEventOnce()
        {
            Game game = Game.Started();
            Army army = Game.Player;

            // Marching onto (4,2) adds 5000 food, 10000 to 15000, and opens a paused event panel.
            // A march order given while it is open is refused.
            game.Do("rclick 4 2", "wait 4");
            Assert.Equal(15000f, army.totalFood);
            Assert.True(Game.Shown("EventPanel"));
            Assert.Equal("Supply Cache Found!", Game.Text("EventTitle").text);
            Assert.True(GameTimeManager.Instance.IsPaused);
            game.Do("rclick 3 2", "wait 1");
            Assert.Equal(MovementState.Stationary, army.movementState);

            game.Do("press Acknowledge");
            Assert.False(Game.Shown("EventPanel"));
            Assert.False(GameTimeManager.Instance.IsPaused);

            // Leaving (4,2) and returning changes neither the food nor the panel, so the cache
            // fires only once.
            game.Do("rclick 3 2", "wait 4", "rclick 4 2", "wait 4");
            Assert.Same(Game.Cell(4, 2), army.currentLocation);
            Assert.Equal(15000f, army.totalFood);
            Assert.False(Game.Shown("EventPanel"));
        }

        [Fact]
        public void J14_GameEndsInVictoryOrDefeatAndReturnsToANewGame()
        {
            Game game = Game.Started();
            // Removing every enemy brings the victory panel after 0.2 units. It hides the HUD and
            // pauses the clock.
            foreach (EnemyArmyController enemy in Game.Enemies)
                EnemyArmyManager.Instance.RemoveEnemyArmy(enemy.enemyArmy);
            game.Do("wait 0.2");

            Assert.True(Game.Shown("VictoryPanel"));
            Assert.False(Game.Shown("HUD"));
            Assert.True(GameTimeManager.Instance.IsPaused);

            // Main Menu returns to scene 0, and a new game starts fresh with three enemies, 06:15
            // after one step and no victory panel.
            game.Do("press Main Menu");
            Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
            Assert.Contains("[Play] [Quit]", game.Do("show"));
            game.Do("press Play", "press Start Game", "key Space", "wait 2");
            Assert.Equal(3, EnemyArmyManager.Instance.GetActiveEnemyArmyCount());
            Assert.False(Game.Shown("VictoryPanel"));
            Assert.Equal("Time: 06:15", Game.Text("TimeText").text);

            // With every troop dead, the defeat panel appears within 5 units and hides the HUD.
            foreach (Troop troop in Game.Player.units.SelectMany(u => u.troops))
                troop.status = TroopStatus.Dead;
            game.Do("wait 5");
            Assert.True(Game.Shown("DefeatPanel"));
            Assert.False(Game.Shown("HUD"));
            game.Do("press Quit");
            Assert.True(Application.quitRequested);
            Assert.DoesNotContain("Error:", game.Log);
        }

        private static int Distance(HexCell a, HexCell b)
        {
            // Hex distance on Q and R: (|dq| + |dq+dr| + |dr|) / 2. For dq = -2 and dr = 1 that is
            // (2 + 1 + 1) / 2 = 2. The sum is twice the largest term, so the division is exact.
            int dq = a.coordinates.Q - b.coordinates.Q;
            int dr = a.coordinates.R - b.coordinates.R;
            return (System.Math.Abs(dq) + System.Math.Abs(dq + dr) + System.Math.Abs(dr)) / 2;
        }
    }
}
