// Stand-in for the game's item classes (ItemDrop and its ItemData, HitData's damage types,
// Inventory, ObjectDB, Recipe), which can't be had here. They do the plain work that the mod
// passes through: damage by quality, a plain tooltip, an inventory grid of stacks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        internal void Add(DamageTypes other, int times)
        {
            m_blunt += other.m_blunt * times;
            m_slash += other.m_slash * times;
            m_pierce += other.m_pierce * times;
            m_fire += other.m_fire * times;
            m_frost += other.m_frost * times;
            m_lightning += other.m_lightning * times;
            m_poison += other.m_poison * times;
            m_spirit += other.m_spirit * times;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class SharedData
    {
        public string m_name = "";
        public ItemData.ItemType m_itemType = ItemData.ItemType.Material;
        public int m_maxQuality = 1;
        public HitData.DamageTypes m_damages;
        public HitData.DamageTypes m_damagesPerLevel;
    }

    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Bow, TwoHandedWeapon, Trophy, Tool }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // A new item of the same kind: the shared data stays shared, the custom data is its own.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        // Base damage plus the per-level damage for each quality above 1. World levels raise
        // nothing in the stand-in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damages = m_shared.m_damages;
            damages.Add(m_shared.m_damagesPerLevel, Math.Max(0, quality - 1));
            return damages;
        }

        // The plain tooltip: optionally the name, then the quality and each damage type the item
        // deals at that quality, in the game's words that Localize turns into text.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showName)
        {
            StringBuilder sb = new StringBuilder();
            if (showName) sb.Append(item.m_shared.m_name + "\n");
            sb.AppendFormat("$item_quality: <color=orange>{0}</color>", qualityLevel);
            HitData.DamageTypes d = item.GetDamage(qualityLevel, worldLevel);
            var lines = new[]
            {
                ("blunt", d.m_blunt), ("slash", d.m_slash), ("pierce", d.m_pierce), ("fire", d.m_fire),
                ("frost", d.m_frost), ("lightning", d.m_lightning), ("poison", d.m_poison), ("spirit", d.m_spirit)
            };
            foreach (var (word, value) in lines)
            {
                if (value != 0f) sb.AppendFormat("\n$inventory_{0}: <color=orange>{1:0}</color>", word, value);
            }
            return sb.ToString();
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    }

    // Sums the stacks of the items with that name.
    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) count += item.m_stack;
        }
        return count;
    }

    // Takes amount from the item's stack; an emptied stack leaves the inventory.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    // Takes amount of the items with that name, stack after stack.
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) return;
            if (item.m_shared.m_name != name) continue;
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }

    // Makes a new item from its ObjectDB prefab and puts it at position when that slot is free,
    // else in the first free slot, row by row. Null when the prefab is unknown or the grid is
    // full. The stand-in has no pick-up, equipment or notice state, so the last three flags
    // change nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool equipped, bool silent)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        bool inGrid = position.x >= 0 && position.y >= 0 && position.x < m_width && position.y < m_height;
        if (!inGrid || GetItemAt(position.x, position.y) != null)
        {
            position = new Vector2i(-1, -1);
            for (int i = 0; i < m_width * m_height && position.x < 0; i++)
            {
                if (GetItemAt(i % m_width, i / m_width) == null) position = new Vector2i(i % m_width, i / m_width);
            }
            if (position.x < 0) return null;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_gridPos = position;
        m_inventory.Add(item);
        return item;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(i => i.name == name);
    }
}
