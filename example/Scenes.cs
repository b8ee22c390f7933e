/*
 * Builds the two scenes entirely in code. Register ties scene indexes to two builder methods, and
 * each builder creates its objects, then hands every component the objects and assets it reads.
 * The game map comes from the Map rows: each character picks a tilemap layer and, through Glyphs,
 * the tile asset to place, and every cell also gets a fog tile. Small helpers make named
 * RectTransform objects, labels, scroll views and buttons, and Set writes fields by name through
 * reflection. Glyphs is static state shared with the code that prints the map, and it is rebuilt
 * on each game-scene build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

namespace BudgetWarfare.Example
{
    // The two scenes, built in code the way Unity loads them: every object made, every field the
    // game reads wired (private serialized ones by reflection, as Unity's loader does), buttons
    // wired to the methods the inspector would name.
    public static class Scenes
    {
        // One character a cell, row 0 first: ~ water, ^ hill, M mountain, X impassable mountain,
        // # impassable rocks, . grass, @ grass where the player starts, R ruins (enemy spawns),
        // F food cache, C camp followers or medics, T scout tower, S reinforcements.
        public static readonly string[] Map =
        {
            "~~~~~~~~~~~~",
            "~..^^...R..~",
            "~.@.F..M...~",
            "~..C..#..X.~",
            "~.T....^...~",
            "~..S..MM...~",
            "~.^.....R..~",
            "~....X.....~",
            "~~~~~~~~~~~~"
        };

        // The terrain character of each tile asset, for the host's map.
        public static readonly Dictionary<TileBase, char> Glyphs = new Dictionary<TileBase, char>();

        /// <summary>
        /// Only registers the builders, index 0 for the menu and 1 for the game; nothing is built
        /// until SceneManager calls one of them.
        /// </summary>
        public static void Register()
        {
            SceneManager.RegisterScene(0, BuildMainMenu);
            SceneManager.RegisterScene(1, BuildGame);
        }

        /// <summary>
        /// The MainMenu component is created before any button so its Play, Quit, StartGame and
        /// BackToMainMenu methods can be bound as click listeners; its two canvas fields are
        /// assigned last, once both canvases exist.
        /// </summary>
        private static void BuildMainMenu()
        {
            // The camera sits 10 units back along z, looking at the z = 0 plane where the scene
            // lies.
            new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 0f, -10f);
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            MainMenu menu = new GameObject("MainMenu").AddComponent<MainMenu>();

            // A null parent leaves each canvas at the scene root; the title, Play and Quit go on
            // the first canvas, and the objectives text with its two buttons goes on the second.
            Canvas menuCanvas = Panel("MainMenuCanvas", null).AddComponent<Canvas>();
            Text("Title", menuCanvas.transform, "Budget Warfare");
            MakeButton("Play", menuCanvas.transform, menu.Play);
            MakeButton("Quit", menuCanvas.transform, menu.Quit);

            Canvas objectivesCanvas = Panel("ObjectivesCanvas", null).AddComponent<Canvas>();
            Text("Objectives", objectivesCanvas.transform,
                "Objectives: march your warband across the fogged land, keep it fed and rested, and destroy every enemy army.");
            MakeButton("Start Game", objectivesCanvas.transform, menu.StartGame);
            MakeButton("Back", objectivesCanvas.transform, menu.BackToMainMenu);

            menu.mainMenuCanvas = menuCanvas;
            menu.objectivesCanvas = objectivesCanvas;
        }

        /// <summary>
        /// The build order follows the wiring: tiles exist before the map is filled, the grid
        /// exists before the player and the enemy manager point at it, and every UI piece exists
        /// before the managers receive references to it.
        /// </summary>
        private static void BuildGame()
        {
            new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(5.75f, 3f, -10f);
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();

            // Tiles and tilemaps
            Glyphs.Clear();
            // Glyphs is cleared just before this because every build makes new tile objects;
            // entries from an earlier build would stay in the static dictionary, and the value
            // lookup in the loop below could return one of those old tiles.
            TileBase grass = Tile("Grass", '.');
            TileBase water = Tile("Water", '~');
            TileBase hill = Tile("Hill", '^');
            TileBase mountain = Tile("Mountain", 'M');
            TileBase impassableMountain = Tile("ImpassableMountain", 'X');
            TileBase rocks = Tile("Rocks", '#');
            TileBase ruins = Tile("Ruins", 'R');
            TileBase food = Tile("FoodCache", 'F');
            TileBase camp = Tile("Camp", 'C');
            TileBase tower = Tile("ScoutTower", 'T');
            TileBase reinforcements = Tile("Reinforcements", 'S');
            // Fog uses '?', a character absent from Map, so it never lands on a terrain layer and
            // only fills the FogOfWar tilemap.
            TileBase fog = Tile("Fog", '?');

            GameObject gridObject = new GameObject("Grid");
            Tilemap waterMap = MakeTilemap("Water", gridObject);
            Tilemap hillMap = MakeTilemap("Hill", gridObject);
            Tilemap mountainMap = MakeTilemap("Mountain", gridObject);
            Tilemap impassableMap = MakeTilemap("ImpassableMountain", gridObject);
            Tilemap baseMap = MakeTilemap("Base", gridObject);
            Tilemap fogMap = MakeTilemap("FogOfWar", gridObject);
            // If Map had no @, start stays at (0, 0, 0); with several, the last one scanned wins.
            Vector3Int start = new Vector3Int();
            for (int row = 0; row < Map.Length; row++)
            {
                for (int column = 0; column < Map[row].Length; column++)
                {
                    // Column is x and row is y, so the @ at Map[2][2] becomes cell (2, 2, 0).
                    Vector3Int cell = new Vector3Int(column, row, 0);
                    char glyph = Map[row][column];
                    if (glyph == '@')
                        start = cell;
                    // Water, hill, mountain and impassable mountain each get a layer of their own;
                    // grass, rocks, ruins, the four event tiles and the start cell all share the
                    // base layer.
                    Tilemap target = glyph == '~' ? waterMap : glyph == '^' ? hillMap : glyph == 'M' ? mountainMap : glyph == 'X' ? impassableMap : baseMap;
                    // @ has no tile of its own and is laid as grass; any other character is found
                    // by value in Glyphs, and First throws if no tile has it, so a new map
                    // character needs a Tile call above.
                    target.SetTile(cell, glyph == '@' ? grass : Glyphs.First(pair => pair.Value == glyph).Key);
                    // Every cell, water included, starts under fog.
                    fogMap.SetTile(cell, fog);
                }
            }

            HexGrid hexGrid = gridObject.AddComponent<HexGrid>();
            hexGrid.waterTilemap = waterMap;
            hexGrid.hillTilemap = hillMap;
            hexGrid.mountainTilemap = mountainMap;
            hexGrid.impassableMountainTilemap = impassableMap;
            hexGrid.baseTilemap = baseMap;
            // Only the rocks are listed as impassable tiles; X mountains are marked by their own
            // impassableMountainTilemap layer instead.
            hexGrid.impassableTiles = new List<TileBase> { rocks };

            // The player
            GameObject player = new GameObject("Player");
            player.AddComponent<SpriteRenderer>();
            // The player is placed at the world position of the @ cell on the base layer, the same
            // tilemap the tests use to convert cells.
            player.transform.position = baseMap.CellToWorld(start);
            HexPathfindingController pathfinding = player.AddComponent<HexPathfindingController>();
            pathfinding.hexGrid = hexGrid;
            pathfinding.fogOfWar = fogMap;

            // The enemy army prefab, outside the scene
            GameObject enemyPrefab = new GameObject("EnemyArmy");
            // The prefab is made an asset before its components are added; EnemyArmyManager
            // receives it below as enemyArmyPrefab.
            Engine.MakeAsset(enemyPrefab);
            EnemyArmyController enemyController = enemyPrefab.AddComponent<EnemyArmyController>();
            enemyController.spriteRenderer = enemyPrefab.AddComponent<SpriteRenderer>();
            enemyPrefab.AddComponent<EnemyPathfindingController>();

            // The user interface
            Transform canvas = Panel("Canvas", null).AddComponent<Canvas>().transform;

            // The HUD object holds the clock texts and buttons, while the TimeUIController sits on
            // a separate TimeUI panel and reaches them through the fields set below.
            GameObject hud = Panel("HUD", canvas);
            TextMeshProUGUI timeText = Text("TimeText", hud.transform);
            TextMeshProUGUI dateText = Text("DateText", hud.transform);
            TextMeshProUGUI speedText = Text("SpeedText", hud.transform);
            TimeUIController timeUI = Panel("TimeUI", canvas).AddComponent<TimeUIController>();
            // Set writes these private fields by name; a name that matches no field makes GetField
            // return null, and the build then fails with a NullReferenceException.
            Set(timeUI, "timeDisplayText", timeText);
            Set(timeUI, "dateDisplayText", dateText);
            Set(timeUI, "speedDisplayText", speedText);
            // MakeButton without an action adds no listener, so nothing here connects these
            // buttons to a method.
            Set(timeUI, "pauseButton", MakeButton("Pause", hud.transform));
            Set(timeUI, "speed1xButton", MakeButton("1x", hud.transform));
            Set(timeUI, "speed2xButton", MakeButton("2x", hud.transform));
            Set(timeUI, "speed3xButton", MakeButton("3x", hud.transform));
            Set(timeUI, "speed4xButton", MakeButton("4x", hud.transform));
            Set(timeUI, "nextSpeedButton", MakeButton("Faster", hud.transform));
            Set(timeUI, "prevSpeedButton", MakeButton("Slower", hud.transform));

            // The inspector component and its CellInfoPanel are separate objects; the Set Grass
            // button calls SetCellTypeGrass on this same interaction instance.
            HexGridInteraction interaction = Panel("CellInspector", canvas).AddComponent<HexGridInteraction>();
            interaction.hexGrid = hexGrid;
            interaction.cellInfoPanel = Panel("CellInfoPanel", canvas);
            interaction.cellInfoText = Text("CellInfoText", interaction.cellInfoPanel.transform);
            MakeButton("Set Grass", interaction.cellInfoPanel.transform, interaction.SetCellTypeGrass);

            BattleUI battleUI = BuildBattleUI(canvas);
            PlayerArmyUI armyUI = BuildArmyUI(canvas);

            // As with the battle and army panels, the EnemyArmyUI component sits on one object and
            // the panels it fills are separate children of the canvas.
            EnemyArmyUI enemyUI = Panel("EnemyUI", canvas).AddComponent<EnemyArmyUI>();
            enemyUI.quickInfoPanel = Panel("EnemyQuickInfo", canvas);
            enemyUI.quickInfoText = Text("EnemyQuickInfoText", enemyUI.quickInfoPanel.transform);
            enemyUI.showDetailsButton = MakeButton("Details", enemyUI.quickInfoPanel.transform);
            enemyUI.detailedInfoPanel = Panel("EnemyDetails", canvas);
            enemyUI.detailedInfoText = Text("EnemyDetailsText", enemyUI.detailedInfoPanel.transform);
            enemyUI.closeDetailsButton = MakeButton("Close Details", enemyUI.detailedInfoPanel.transform);

            GameObject eventPanel = Panel("EventPanel", canvas);
            GameObject victoryPanel = Panel("VictoryPanel", canvas);
            Text("VictoryText", victoryPanel.transform, "Victory! No enemy army is left.");
            GameObject defeatPanel = Panel("DefeatPanel", canvas);
            Text("DefeatText", defeatPanel.transform, "Defeat! Your army has fallen.");

            // The managers, on one object
            GameObject managers = new GameObject("GameManagers");
            // All managers share one object named GameManagers, the same name the tests use when
            // they create a clock by hand.
            managers.AddComponent<GameTimeManager>();
            managers.AddComponent<ArmyManager>().playerCharacter = player;

            BattleManager battleManager = managers.AddComponent<BattleManager>();
            battleManager.battleUI = battleUI;
            battleManager.playerArmyUI = armyUI;
            battleManager.enemyArmyUI = enemyUI;
            battleManager.hexGridInteraction = interaction;

            EnemyArmyManager enemyManager = managers.AddComponent<EnemyArmyManager>();
            enemyManager.enemyArmyPrefab = enemyPrefab;
            enemyManager.gridTransform = gridObject.transform;
            enemyManager.hexGrid = hexGrid;
            enemyManager.spawnLocationTile = ruins;
            // Enemy spawns are tied to the ruins tile, which Map places at two cells, and the
            // number of enemy armies is capped at 3.
            enemyManager.maxEnemyArmies = 3;

            EventTileManager events = managers.AddComponent<EventTileManager>();
            // The four event tiles are the F, C, T and S tiles from the map.
            Set(events, "foodEventTile", food);
            Set(events, "campQualityEventTile", camp);
            Set(events, "fogOfWarEventTile", tower);
            Set(events, "troopReinforcementEventTile", reinforcements);
            Set(events, "eventPanel", eventPanel);
            Set(events, "eventTitleText", Text("EventTitle", eventPanel.transform));
            Set(events, "eventDescriptionText", Text("EventDescription", eventPanel.transform));
            Set(events, "acknowledgeButton", MakeButton("Acknowledge", eventPanel.transform));

            GameStateManager gameState = managers.AddComponent<GameStateManager>();
            gameState.victoryPanel = victoryPanel;
            gameState.defeatPanel = defeatPanel;
            // Only the HUD is listed to hide; the battle, army and other panels are not.
            gameState.uiElementsToHide = new[] { hud };
            // Both end panels get a Quit and a Main Menu button bound to the same
            // GameStateManager, so the two panels hold objects with identical names.
            foreach (GameObject panel in new[] { victoryPanel, defeatPanel })
            {
                MakeButton("Quit", panel.transform, gameState.QuitGame);
                MakeButton("Main Menu", panel.transform, gameState.ReturnToMainMenuFromGame);
            }
        }

        /// <summary>
        /// The BattleUI component and the BattlePanel it controls are separate objects; BattlePanel
        /// holds the texts, scroll views and the confirmation panel.
        /// </summary>
        private static BattleUI BuildBattleUI(Transform canvas)
        {
            BattleUI battleUI = Panel("BattleUI", canvas).AddComponent<BattleUI>();
            GameObject panel = Panel("BattlePanel", canvas);
            battleUI.battlePanel = panel;
            battleUI.battleTitleText = Text("BattleTitle", panel.transform);
            // ScrollView returns the scroll rect and fills the matching text field through out, so
            // each of these lines wires two BattleUI fields.
            battleUI.playerArmySummaryScrollView = ScrollView("PlayerSummary", panel.transform, out battleUI.playerArmySummaryText);
            battleUI.enemyArmySummaryScrollView = ScrollView("EnemySummary", panel.transform, out battleUI.enemyArmySummaryText);
            battleUI.battleLogScrollView = ScrollView("BattleLog", panel.transform, out battleUI.battleLogText);
            battleUI.playerTacticsHistoryScrollView = ScrollView("PlayerTactics", panel.transform, out battleUI.playerTacticsHistoryText);
            battleUI.enemyTacticsHistoryScrollView = ScrollView("EnemyTactics", panel.transform, out battleUI.enemyTacticsHistoryText);
            GameObject nextTactics = Panel("NextTactics", panel.transform);
            // The next-tactics area is a ScrollRect whose Content child is given as the parent for
            // tactic buttons; it has no text of its own.
            battleUI.playerNextTacticsScrollView = nextTactics.AddComponent<ScrollRect>();
            battleUI.playerNextTacticsContent = Panel("Content", nextTactics.transform).transform;

            // The tactic button prefab has no parent and is made an asset; its Label is the text
            // BattleRulesTests reads from each copy named TacticButton(Clone).
            GameObject prefab = Panel("TacticButton", null);
            Engine.MakeAsset(prefab);
            prefab.AddComponent<Button>();
            prefab.AddComponent<Image>();
            Text("Label", prefab.transform);
            TacticTooltip tooltip = prefab.AddComponent<TacticTooltip>();
            tooltip.tooltipPanel = Panel("Tooltip", prefab.transform);
            tooltip.tooltipText = Text("TooltipText", tooltip.tooltipPanel.transform);
            // The tooltip panel is deactivated on the prefab, so each copy starts with its tooltip
            // hidden.
            tooltip.tooltipPanel.SetActive(false);
            battleUI.tacticButtonPrefab = prefab;

            battleUI.tacticConfirmationPanel = Panel("TacticConfirmation", panel.transform);
            battleUI.tacticNameText = Text("TacticName", battleUI.tacticConfirmationPanel.transform);
            battleUI.tacticDescriptionText = Text("TacticDescription", battleUI.tacticConfirmationPanel.transform);
            battleUI.confirmTacticButton = MakeButton("Confirm", battleUI.tacticConfirmationPanel.transform);
            return battleUI;
        }

        /// <summary>
        /// Uses the same split as the battle UI: the component sits on ArmyUI, the texts, ration
        /// buttons and list parents sit on ArmyPanel, and the troop list is on a separate
        /// AllTroopsPanel.
        /// </summary>
        private static PlayerArmyUI BuildArmyUI(Transform canvas)
        {
            PlayerArmyUI armyUI = Panel("ArmyUI", canvas).AddComponent<PlayerArmyUI>();
            GameObject panel = Panel("ArmyPanel", canvas);
            Transform main = panel.transform;
            armyUI.mainPanel = panel;
            armyUI.currentFoodText = Text("Food", main);
            armyUI.dailyConsumptionText = Text("DailyConsumption", main);
            armyUI.averageHungerText = Text("AverageHunger", main);
            armyUI.extraRationsButton = MakeButton("Extra Rations", main);
            armyUI.normalRationsButton = MakeButton("Normal Rations", main);
            armyUI.reducedRationsButton = MakeButton("Reduced Rations", main);
            armyUI.halfRationsButton = MakeButton("Half Rations", main);
            armyUI.averageFatigueText = Text("AverageFatigue", main);
            armyUI.fatigueGrowthText = Text("FatigueGrowth", main);
            armyUI.movementSpeedText = Text("MovementSpeed", main);
            armyUI.movementStateText = Text("MovementState", main);
            armyUI.averageMoraleText = Text("AverageMorale", main);
            armyUI.averageHealthText = Text("AverageHealth", main);
            armyUI.woundedTroopsText = Text("Wounded", main);
            armyUI.excessHorsesText = Text("ExcessHorses", main);
            armyUI.troopCompositionParent = Panel("Composition", main).transform;
            armyUI.unitStatsParent = Panel("UnitStats", main).transform;
            armyUI.showAllTroopsButton = MakeButton("Show All Troops", main);

            // Three prefabs, each made an asset before its parts are added: a bare text, a panel
            // with a Stats text, and a button with a Label.
            armyUI.troopDisplayPrefab = Panel("TroopDisplay", null);
            Engine.MakeAsset(armyUI.troopDisplayPrefab);
            armyUI.troopDisplayPrefab.AddComponent<TextMeshProUGUI>();
            armyUI.unitStatsPrefab = Panel("UnitStatsDisplay", null);
            Engine.MakeAsset(armyUI.unitStatsPrefab);
            Text("Stats", armyUI.unitStatsPrefab.transform);
            armyUI.individualTroopButtonPrefab = Panel("TroopButton", null);
            Engine.MakeAsset(armyUI.individualTroopButtonPrefab);
            armyUI.individualTroopButtonPrefab.AddComponent<Button>();
            Text("Label", armyUI.individualTroopButtonPrefab.transform);

            armyUI.allTroopsPanel = Panel("AllTroopsPanel", canvas);
            armyUI.troopsListParent = Panel("TroopsList", armyUI.allTroopsPanel.transform).transform;
            armyUI.closeAllTroopsButton = MakeButton("Close Troops", armyUI.allTroopsPanel.transform);
            armyUI.troopDetailText = Text("TroopDetail", armyUI.allTroopsPanel.transform);
            return armyUI;
        }

        /// <summary>
        /// Every call makes a new TileBase and records its glyph, so Glyphs gains one entry per
        /// call.
        /// </summary>
        private static TileBase Tile(string name, char glyph)
        {
            TileBase tile = new TileBase { name = name };
            Glyphs[tile] = glyph;
            return tile;
        }

        private static Tilemap MakeTilemap(string name, GameObject grid)
        {
            GameObject tilemap = new GameObject(name);
            tilemap.transform.SetParent(grid.transform);
            return tilemap.AddComponent<Tilemap>();
        }

        /// <summary>
        /// Every UI object is built here with a RectTransform; a null parent leaves it at the scene
        /// root.
        /// </summary>
        private static GameObject Panel(string name, Transform parent)
        {
            GameObject panel = new GameObject(name, typeof(RectTransform));
            panel.transform.SetParent(parent);
            return panel;
        }

        /// <summary>
        /// The label goes on its own child object under parent, not on parent itself.
        /// </summary>
        private static TextMeshProUGUI Text(string name, Transform parent, string text = "")
        {
            TextMeshProUGUI label = Panel(name, parent).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        /// <summary>
        /// The text child is named after the view with Text appended, and the ScrollRect goes on
        /// the view object itself.
        /// </summary>
        private static ScrollRect ScrollView(string name, Transform parent, out TextMeshProUGUI text)
        {
            GameObject view = Panel(name, parent);
            text = Text(name + "Text", view.transform);
            return view.AddComponent<ScrollRect>();
        }

        /// <summary>
        /// The label serves as both the object's name and its visible text; onClick is added only
        /// when one is given.
        /// </summary>
        private static Button MakeButton(string label, Transform parent, UnityAction onClick = null)
        {
            GameObject buttonObject = Panel(label, parent);
            Button button = buttonObject.AddComponent<Button>();
            buttonObject.AddComponent<Image>();
            Text("Label", buttonObject.transform, label);
            if (onClick != null)
                button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>
        /// Looks up public and non-public instance fields on the component's runtime type; private
        /// fields declared on a base class are not found this way.
        /// </summary>
        private static void Set(object component, string field, object value)
        {
            component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(component, value);
        }
    }
}
