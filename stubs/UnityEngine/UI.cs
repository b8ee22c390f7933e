// A stand-in for the Unity engine, which cannot run here: events, the UI components, the event
// system and TextMesh Pro's text, with no layout and no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToList())
                listener();
        }
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
    }

    public class Button : Behaviour
    {
        /// <summary>
        /// Clicks reach Unity's Button through the event system, which this stub lacks, so onClick
        /// fires only when code calls Invoke.
        /// </summary>
        public UnityEvent onClick { get; } = new UnityEvent();
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; }
    }

    public class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class ScrollRect : Behaviour
    {
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// This stub does nothing, while Unity recomputes the layout under this transform at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}

namespace UnityEngine.EventSystems
{
    // Pointer clicks given by the host land on the world, never on UI.
    public class EventSystem : Behaviour
    {
        /// <summary>
        /// Unity gives the event system set as current, but this stub gives the first EventSystem
        /// it finds.
        /// </summary>
        public static EventSystem current => Object.FindObjectsOfType<EventSystem>().FirstOrDefault();

        public bool IsPointerOverGameObject()
        {
            return false;
        }
    }
}

namespace TMPro
{
    // Rich-text tags such as <b> are kept as they are.
    public class TextMeshProUGUI : Behaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }
}

namespace UnityEngine.Tilemaps
{
    public class TileBase : Object
    {
    }

    public enum TileFlags
    {
        None = 0
    }

    // Pointy-top hexagons one unit wide, rows 0.75 apart, odd rows shifted half a cell to the right.
    public class Tilemap : Behaviour
    {
        private const float RowHeight = 0.75f;
        private readonly Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();
        private readonly Dictionary<Vector3Int, Color> colors = new Dictionary<Vector3Int, Color>();
        private BoundsInt bounds;

        public BoundsInt cellBounds => bounds;

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null)
            {
                tiles.Remove(position);
                return;
            }
            tiles[position] = tile;
            bounds = tiles.Count == 1 ? Grow(new BoundsInt { min = position, max = position }, position) : Grow(bounds, position);
        }

        public TileBase GetTile(Vector3Int position)
        {
            return tiles.TryGetValue(position, out TileBase tile) ? tile : null;
        }

        public bool HasTile(Vector3Int position)
        {
            return tiles.ContainsKey(position);
        }

        public void CompressBounds()
        {
            Vector3Int first = tiles.Keys.FirstOrDefault();
            bounds = tiles.Keys.Aggregate(new BoundsInt { min = first, max = first }, Grow);
        }

        private static BoundsInt Grow(BoundsInt b, Vector3Int p)
        {
            return new BoundsInt
            {
                min = new Vector3Int(Math.Min(b.min.x, p.x), Math.Min(b.min.y, p.y), Math.Min(b.min.z, p.z)),
                max = new Vector3Int(Math.Max(b.max.x, p.x + 1), Math.Max(b.max.y, p.y + 1), Math.Max(b.max.z, p.z + 1))
            };
        }

        public Vector3 CellToWorld(Vector3Int position)
        {
            return transform.position + new Vector3(position.x + ((position.y & 1) == 1 ? 0.5f : 0f), position.y * RowHeight, 0f);
        }

        public Vector3Int WorldToCell(Vector3 worldPosition)
        {
            Vector3 origin = transform.position;
            float x = worldPosition.x - origin.x;
            float y = worldPosition.y - origin.y;
            int row = (int)Math.Round(y / RowHeight);
            Vector3Int nearest = new Vector3Int(0, row, 0);
            float nearestDistance = float.MaxValue;
            for (int r = row - 1; r <= row + 1; r++)
            {
                int column = (int)Math.Round(x - ((r & 1) == 1 ? 0.5f : 0f));
                for (int c = column - 1; c <= column + 1; c++)
                {
                    Vector3 centre = CellToWorld(new Vector3Int(c, r, 0));
                    float distance = Vector3.Distance(new Vector3(centre.x, centre.y, 0f), new Vector3(worldPosition.x, worldPosition.y, 0f));
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = new Vector3Int(c, r, 0);
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// This stub ignores tile flags, so SetColor always takes effect. In Unity, SetColor does
        /// nothing while the tile's LockColor flag is set, which is why callers clear it here
        /// first.
        /// </summary>
        public void SetTileFlags(Vector3Int position, TileFlags flags)
        {
        }

        public void SetColor(Vector3Int position, Color color)
        {
            colors[position] = color;
        }

        public Color GetColor(Vector3Int position)
        {
            // A cell with no color set reads as white, whether or not it holds a tile.
            return colors.TryGetValue(position, out Color color) ? color : Color.white;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        private static readonly Dictionary<int, Action> scenes = new Dictionary<int, Action>();
        private static int activeIndex = -1;

        // The host's part: the code that builds and wires the scene at this build index.
        public static void RegisterScene(int buildIndex, Action build)
        {
            scenes[buildIndex] = build;
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            if (!scenes.ContainsKey(sceneBuildIndex))
            {
                Debug.LogError($"Scene with build index {sceneBuildIndex} couldn't be loaded because it has not been added to the build settings");
                return;
            }
            Engine.LoadScene(sceneBuildIndex);
        }

        public static Scene GetActiveScene()
        {
            return new Scene { buildIndex = activeIndex };
        }

        internal static void Build(int buildIndex)
        {
            activeIndex = buildIndex;
            scenes[buildIndex]();
        }

        internal static void Reset()
        {
            scenes.Clear();
            activeIndex = -1;
        }
    }
}
