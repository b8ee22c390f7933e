using System.IO;
using System.Linq;
using ArmySystem;
using BudgetWarfare.Example;
using TMPro;
using UnityEngine;
using Xunit;

// The engine and the game's singletons are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BudgetWarfare.Tests
{
    // A fresh engine on the example's scenes, driven by the commands a player types.
    public sealed class Game
    {
        private readonly StringWriter output = new StringWriter();
        private readonly StringWriter log = new StringWriter();
        private readonly Host host;

        public Game(int seed = 1)
        {
            Random.InitState(seed);
            // Standard error is captured so tests can search the log for "Error:".
            System.Console.SetError(log);
            host = new Host(output);
            host.Start();
        }

        // What the game logged (Debug.Log goes to standard error).
        public string Log => log.ToString();

        // Runs the commands and returns what they printed.
        public string Do(params string[] commands)
        {
            // Cleared first, so the result holds only what these commands printed.
            output.GetStringBuilder().Clear();
            foreach (string command in commands)
                host.Execute(command);
            return output.ToString();
        }

        // The game scene, the clock running at the fastest speed, the enemies spawned.
        public static Game Started(int seed = 1)
        {
            Game game = new Game(seed);
            // Space lifts the pause the clock starts in and Alpha4 picks speed 4; 0.2 seconds let
            // the enemies spawn.
            game.Do("press Play", "press Start Game", "key Space", "key Alpha4", "wait 0.2");
            return game;
        }

        public static TextMeshProUGUI Text(string name)
        {
            return Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.gameObject.name == name);
        }

        public static bool Shown(string name)
        {
            // Any live object of that name counts; an inactive panel is not found.
            return Object.FindObjectsOfType<Transform>().Any(t => t.gameObject.name == name);
        }

        public static T Find<T>() where T : Object
        {
            return Object.FindObjectsOfType<T>().FirstOrDefault();
        }

        public static HexGrid Grid => Find<HexGrid>();

        public static Army Player => ArmyManager.Instance.GetPlayerArmy();

        public static HexCell Cell(int column, int row)
        {
            // Takes tilemap column and row, not hex coordinates: Cell(2, 3) has hex coordinates
            // (1, 3).
            return Grid.GetCellAtWorldPosition(Grid.baseTilemap.CellToWorld(new Vector3Int(column, row, 0)));
        }

        public static Vector3Int CellOf(Component component)
        {
            return Grid.baseTilemap.WorldToCell(component.transform.position);
        }

        public static EnemyArmyController[] Enemies => Object.FindObjectsOfType<EnemyArmyController>();

        // Halts the first enemy army and puts it on the player's cell through the game's own calls;
        // the battle opens at the next time step.
        public Army MeetEnemy()
        {
            Enemies[0].GetComponent<EnemyPathfindingController>().CancelAllMovement();
            Army enemy = Enemies[0].enemyArmy;
            enemy.currentLocation = Player.currentLocation;
            // Both armies are registered on the shared cell so the battle manager finds them
            // together.
            BattleManager.Instance.RegisterArmyLocation(enemy, Player.currentLocation);
            BattleManager.Instance.RegisterArmyLocation(Player, Player.currentLocation);
            Do("wait 0.5");
            return enemy;
        }
    }
}
