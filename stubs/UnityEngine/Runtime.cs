// A stand-in for the Unity engine, which cannot run here: attributes, logging, time, input, camera,
// renderers and the other small components that the game touches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// Unlike Unity's HeaderAttribute, which keeps the text in a public header field, this stub
        /// ignores the argument.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    // Logs go to standard error, so that standard output stays the host's.
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        Tab,
        Escape,
        Space,
        Alpha1,
        Alpha2,
        Alpha3,
        Alpha4,
        Equals,
        Plus,
        Minus,
        KeypadPlus,
        KeypadMinus,
        BackQuote
    }

    // A key or mouse button that the host presses counts as down for exactly the next frame.
    public static class Input
    {
        private static readonly HashSet<KeyCode> pressedKeys = new HashSet<KeyCode>();
        private static readonly HashSet<int> pressedButtons = new HashSet<int>();
        private static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        private static readonly HashSet<int> buttonsDown = new HashSet<int>();

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKeyDown(KeyCode key)
        {
            return keysDown.Contains(key);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return buttonsDown.Contains(button);
        }

        public static void PressKey(KeyCode key)
        {
            pressedKeys.Add(key);
        }

        public static void PressMouseButton(int button, Vector3 screenPosition)
        {
            mousePosition = screenPosition;
            pressedButtons.Add(button);
        }

        internal static void BeginFrame()
        {
            keysDown.UnionWith(pressedKeys);
            buttonsDown.UnionWith(pressedButtons);
            pressedKeys.Clear();
            pressedButtons.Clear();
        }

        internal static void EndFrame()
        {
            keysDown.Clear();
            buttonsDown.Clear();
        }
    }

    public static class Application
    {
        public static bool quitRequested { get; internal set; }

        public static void Quit()
        {
            quitRequested = true;
        }
    }

    // An orthographic camera on a 1920 x 1080 screen, ten world units high.
    public class Camera : Behaviour
    {
        private const float ScreenWidth = 1920f;
        private const float ScreenHeight = 1080f;
        private const float PixelsPerUnit = ScreenHeight / 10f;

        /// <summary>
        /// Unlike Unity, where Camera.main needs an enabled camera tagged MainCamera, this stub
        /// takes the first Camera it finds and checks no tag.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 eye = transform.position;
            return new Vector3(eye.x + (position.x - ScreenWidth / 2f) / PixelsPerUnit,
                eye.y + (position.y - ScreenHeight / 2f) / PixelsPerUnit, eye.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 eye = transform.position;
            return new Vector3((position.x - eye.x) * PixelsPerUnit + ScreenWidth / 2f,
                (position.y - eye.y) * PixelsPerUnit + ScreenHeight / 2f, position.z - eye.z);
        }
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// This stub does nothing here, while Unity brings every canvas's layout up to date.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public class Material
    {
        public Color color = Color.white;
    }

    public class Renderer : Component
    {
        public Material material = new Material();

        /// <summary>
        /// Unlike Unity, which takes the bounds from the drawn mesh or sprite, this stub gives a
        /// one-unit box at the object's position and ignores scale and shape.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }

    public class SpriteRenderer : Renderer
    {
    }

    public enum PrimitiveType
    {
        Sphere
    }

    public enum TextAlignment
    {
        Center
    }

    public enum TextAnchor
    {
        MiddleCenter
    }

    public class TextMesh : Component
    {
        public string text;
        public int fontSize;
        public TextAlignment alignment;
        public TextAnchor anchor;
        public Color color = Color.white;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool stopped;
        internal int resumeFrame;
        internal double resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
