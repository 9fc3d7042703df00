using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using WeaponAttributesMod;
using Xunit;

// The tests share the game's static state (the local player, the Harmony patches).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeaponAttributesMod.Tests
{
    /// <summary>
    /// Does the host's part once, as the game and BepInEx would: loads the game's content, loads
    /// the plug-in and announces the vanilla prefabs. Each test then gets a new local player, and
    /// what it places is destroyed after it.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private readonly List<GameObject> m_placed = new List<GameObject>();

        protected readonly Player m_player;

        static HostTest()
        {
            GameContent.Load();
            new GameObject("BepInEx_Manager").AddComponent<WeaponAttributesPlugin>();
            GameContent.AnnounceVanillaPrefabs();
        }

        protected HostTest()
        {
            m_player = new GameObject("Player").AddComponent<Player>();
        }

        protected static InventoryGui Gui { get { return InventoryGui.instance; } }

        protected GameObject Place(string prefabName, Vector3 position)
        {
            GameObject placed = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(prefabName), position, Quaternion.identity);
            m_placed.Add(placed);
            return placed;
        }

        protected ItemDrop.ItemData Give(string prefabName, int stack = 1, int quality = 1)
        {
            return m_player.GetInventory().AddItem(prefabName, stack, quality, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
        }

        protected int Count(string prefabName)
        {
            return WeaponAttributesPlugin.CountInventoryItem(m_player.GetInventory(), prefabName);
        }

        // One frame of the engine's loop: Time is set, then Update runs on every active behaviour.
        protected static void Frame(GameObject root, float time, float deltaTime = 0.1f)
        {
            Time.time = time;
            Time.deltaTime = deltaTime;
            root.BroadcastMessage("Update");
        }

        protected static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        protected static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public void Dispose()
        {
            foreach (GameObject placed in m_placed) UnityEngine.Object.Destroy(placed);
        }
    }
}
