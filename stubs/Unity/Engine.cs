// Stand-in for the rest of Unity that the mod touches (colliders, Time, Debug, LayerMask, the UI's
// Image and Button), which can't be had here. Time holds the values that the host's frame loop
// sets; Debug writes to the console, where the host's log would be.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
    }

    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Info] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Error] " + message); }
    }

    public static class LayerMask
    {
        // Unity's built-in layers and the game's own piece layer; -1 for any other name.
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 }, { "piece", 10 }
        };

        public static int NameToLayer(string layerName)
        {
            return s_layers.TryGetValue(layerName, out int layer) ? layer : -1;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Button : MonoBehaviour
    {
        public bool interactable = true;
    }
}
