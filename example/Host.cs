/*
 * Drives the game from typed commands. Start resets the engine, registers the scenes and loads
 * scene 0. Execute splits each line into a command word and the rest, then turns it into a
 * simulated mouse click, key press, button call or pointer message, and runs one Frame after it. A
 * click names a hex cell by column and row, which the first HexGrid's base tilemap and the main
 * camera turn into a screen point. Buttons are found by their child text or their object name.
 * Show prints a character map, the free-standing texts and the buttons, so a session alternates
 * commands with printed state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

namespace BudgetWarfare.Example
{
    // The host's part of Unity: loads the scenes, runs the frames, and passes a player's typed
    // commands on to the game as mouse clicks, keys and button presses.
    public class Host
    {
        /// <summary>
        /// Seconds of game time that each frame advances; wait S runs S / FrameStep frames,
        /// rounded, so wait 1 is 10 frames and wait 0.04 is none.
        /// </summary>
        public const float FrameStep = 0.1f;
        private readonly TextWriter output;

        public Host(TextWriter output)
        {
            this.output = output;
        }

        // A fresh engine on the main menu.
        public void Start()
        {
            Engine.Reset();
            Scenes.Register();
            SceneManager.LoadScene(0);
            Frame();
        }

        public void Execute(string line)
        {
            // At most two parts, the command word and everything after it, so a label with spaces
            // stays whole; a blank line gives no words and is ignored.
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            string argument = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "click":
                case "rclick":
                    // click uses mouse button 0 and rclick uses button 1; a bad cell or a scene
                    // without a map has already printed a message, so no frame runs.
                    if (!Click(words[0] == "click" ? 0 : 1, argument))
                        return;
                    break;
                case "key":
                    // The int check rejects a bare number, which Enum.TryParse would otherwise
                    // accept as a KeyCode even when no key has that value.
                    if (!Enum.TryParse(argument, true, out KeyCode key) || int.TryParse(argument, out _))
                    {
                        output.WriteLine($"Unknown key: {argument}");
                        return;
                    }
                    Input.PressKey(key);
                    break;
                case "press":
                    Button button = FindButton(argument, true);
                    if (button == null)
                        return;
                    // Only an interactable button can be pressed; its handlers run inside
                    // Engine.Guard, so an exception is logged and the session goes on.
                    Engine.Guard(button.onClick.Invoke);
                    break;
                case "hover":
                case "leave":
                    // Hover and leave also accept a button that is not interactable; the message
                    // goes to every behaviour on the button's own object.
                    Button target = FindButton(argument, false);
                    if (target == null)
                        return;
                    target.gameObject.SendMessage(words[0] == "hover" ? "OnPointerEnter" : "OnPointerExit");
                    break;
                case "wait":
                    if (!float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0f)
                    {
                        output.WriteLine($"Bad number of seconds: {argument}");
                        return;
                    }
                    // The loop stops early once the game asks to quit, and wait returns without
                    // the extra Frame; wait 2.5 steps 25 frames.
                    for (int frame = 0; frame < (int)Math.Round(seconds / FrameStep) && !Application.quitRequested; frame++)
                        Engine.Step(FrameStep);
                    return;
                case "show":
                    Show();
                    break;
                default:
                    output.WriteLine($"Unknown command: {words[0]} (click C R, rclick C R, key NAME, press LABEL, hover LABEL, leave LABEL, wait S, show)");
                    return;
            }
            // Each other command that succeeds is followed by one frame, so its effect is
            // processed before the next command is read.
            Frame();
        }

        // One frame; a scene it loads is first drawn after its Start calls and first Update.
        private static void Frame()
        {
            // Engine.Step reports a scene load, and that step only awakes the new scene, so the
            // second step is what runs its Start and Update.
            if (Engine.Step(FrameStep))
                Engine.Step(FrameStep);
        }

        private bool Click(int mouseButton, string argument)
        {
            string[] numbers = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (numbers.Length != 2 || !int.TryParse(numbers[0], out int column) || !int.TryParse(numbers[1], out int row))
            {
                output.WriteLine($"Bad cell: {argument} (give a column and a row, such as 3 2)");
                return false;
            }
            // The first HexGrid found is taken as the map; cells are looked up on its base tilemap
            // with z fixed at 0.
            HexGrid grid = UnityEngine.Object.FindObjectsOfType<HexGrid>().FirstOrDefault();
            if (grid == null)
            {
                output.WriteLine("There is no map in this scene.");
                return false;
            }
            Vector3 world = grid.baseTilemap.CellToWorld(new Vector3Int(column, row, 0));
            Input.PressMouseButton(mouseButton, Camera.main.WorldToScreenPoint(world));
            return true;
        }

        private Button FindButton(string label, bool mustBeInteractable)
        {
            // The first match wins, by child text or by object name. The same message is printed
            // whether nothing matches or only disabled buttons do.
            Button button = UnityEngine.Object.FindObjectsOfType<Button>()
                .FirstOrDefault(b => (!mustBeInteractable || b.interactable) && (Label(b) == label || b.gameObject.name == label));
            if (button == null)
                output.WriteLine($"No active button: {label}");
            return button;
        }

        private static string Label(Button button)
        {
            // Null when neither the button nor an active child has a TextMeshProUGUI; such a
            // button can only be matched by its object name.
            return button.gameObject.GetComponentInChildren<TextMeshProUGUI>()?.text;
        }

        // The map, one character a cell (? fog, P player, E enemy army, else the terrain), then every
        // text on screen and the label of every button.
        private void Show()
        {
            HexGrid grid = UnityEngine.Object.FindObjectsOfType<HexGrid>().FirstOrDefault();
            if (grid != null)
                ShowMap(grid);
            Button[] buttons = UnityEngine.Object.FindObjectsOfType<Button>();
            // Button labels are collected first, so the loop prints only the other texts; labels
            // appear on the Buttons line, with (off) for disabled buttons.
            TextMeshProUGUI[] labels = buttons.Select(b => b.gameObject.GetComponentInChildren<TextMeshProUGUI>()).ToArray();
            foreach (TextMeshProUGUI text in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
            {
                if (!labels.Contains(text) && !string.IsNullOrEmpty(text.text))
                    output.WriteLine(text.text.TrimEnd());
            }
            output.WriteLine("Buttons: " + string.Join(" ", buttons.Select(b => $"[{Label(b)}]" + (b.interactable ? "" : "(off)"))));
        }

        private void ShowMap(HexGrid grid)
        {
            // When a cell has tiles on several layers, the first tilemap in this order wins, so
            // water beats hill and the base tilemap comes last.
            Tilemap[] tilemaps = { grid.waterTilemap, grid.hillTilemap, grid.mountainTilemap, grid.impassableMountainTilemap, grid.baseTilemap };
            HexPathfindingController player = UnityEngine.Object.FindObjectsOfType<HexPathfindingController>().FirstOrDefault();
            // Positions are turned back into cells through the base tilemap; with no pathfinding
            // controller there is no P and no fog.
            Vector3Int? playerCell = player == null ? null : grid.baseTilemap.WorldToCell(player.transform.position);
            Vector3Int[] enemyCells = UnityEngine.Object.FindObjectsOfType<EnemyArmyController>()
                .Select(e => grid.baseTilemap.WorldToCell(e.transform.position)).ToArray();
            // Size comes from the largest cell coordinates, so a grid reaching column 12 prints 13
            // columns; negative coordinates are not drawn.
            int columns = grid.allCells.Max(c => c.tilemapPosition.x) + 1;
            int rows = grid.allCells.Max(c => c.tilemapPosition.y) + 1;
            // The header shows the last digit of each column number, so column 12 shows 2.
            output.WriteLine("    " + string.Join(" ", Enumerable.Range(0, columns).Select(c => c % 10)));
            for (int row = 0; row < rows; row++)
            {
                char[] cells = new char[columns];
                for (int column = 0; column < columns; column++)
                {
                    Vector3Int position = new Vector3Int(column, row, 0);
                    bool fogged = player?.fogOfWar != null && player.fogOfWar.HasTile(position);
                    Tilemap terrain = tilemaps.FirstOrDefault(t => t.HasTile(position));
                    // The player's cell shows P even under fog, and fog hides enemies and terrain;
                    // then comes E, then the terrain glyph, or a space for a tile without one.
                    if (position == playerCell)
                        cells[column] = 'P';
                    else if (fogged)
                        cells[column] = '?';
                    else if (enemyCells.Contains(position))
                        cells[column] = 'E';
                    else
                        cells[column] = terrain != null && Scenes.Glyphs.TryGetValue(terrain.GetTile(position), out char glyph) ? glyph : ' ';
                }
                // Odd rows start one extra space to the right to show the hex offset, so row 3
                // begins " 3  " before its cells.
                output.WriteLine($"{row,2} " + (row % 2 == 1 ? " " : "") + string.Join(" ", cells));
            }
        }
    }
}
