using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WeaponAttributesMod
{
    /// <summary>
    /// The plug-in that BepInEx loads. It binds the settings, applies every Harmony patch in this
    /// assembly and registers the enchanting table once the game's prefabs are ready. Its static
    /// members hold the boss data and read and write an item's enchant for the patches.
    /// </summary>
    [BepInPlugin(PluginGuid, "WeaponAttributes", "1.0.0")]
    public class WeaponAttributesPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "weaponattributes.mod";

        // The keys under which an item's enchant is kept in its custom data.
        public const string ENCHANT_KEY = "WeaponAttributes_Enchant";
        public const string BOSS_KEY = "WeaponAttributes_Boss";
        public const string LEVEL_KEY = "WeaponAttributes_Level";

        public static ConfigEntry<float> BaseAttributeDamage;
        public static ConfigEntry<bool> DualAttributeSplit;

        // The enchant of a weapon being upgraded by a normal recipe, set by the DoCrafting prefix
        // until the new item has it.
        public static string m_upgradingEnchant;
        public static string m_upgradingBoss;
        public static string m_upgradingLevel;

        public static readonly Dictionary<string, string> BossKeyToTrophyPrefab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "eikthyr", "TrophyEikthyr" },
            { "elder", "TrophyTheElder" },
            { "bonemass", "TrophyBonemass" },
            { "moder", "TrophyDragonQueen" },
            { "yagluth", "TrophyGoblinKing" }
        };

        public static readonly Dictionary<string, string[]> BossKeyAttributesMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "eikthyr", new[] { "Lightning" } },
            { "elder", new[] { "Spirit" } },
            { "bonemass", new[] { "Poison" } },
            { "moder", new[] { "Frost" } },
            { "yagluth", new[] { "Fire", "Lightning" } }
        };

        private static readonly Dictionary<string, string> m_bossKeyToMobTrophy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "eikthyr", "TrophyDeer" },
            { "elder", "TrophyGreydwarfBrute" },
            { "bonemass", "TrophyDraugr" },
            { "moder", "TrophyWolf" },
            { "yagluth", "TrophyGoblin" }
        };

        private static readonly Dictionary<string, string> m_bossKeyToColor = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "eikthyr", "#FFD84A" },
            { "elder", "#2EF285" },
            { "bonemass", "#6BFF1F" },
            { "moder", "#38D9FF" },
            { "yagluth", "#F22E9E" }
        };

        // The boss items are the bosses' trophies, so both maps are keyed by the trophy prefab.
        public static readonly Dictionary<string, string> BossNameMap = BossKeyToTrophyPrefab.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, string[]> BossEnchantMap = BossKeyToTrophyPrefab.ToDictionary(kv => kv.Value, kv => BossKeyAttributesMap[kv.Key], StringComparer.OrdinalIgnoreCase);

        private void Awake()
        {
            BaseAttributeDamage = Config.Bind("General", "BaseAttributeDamage", 10f, "Damage an enchant adds per level (1 to 5), in each attribute's damage type.");
            DualAttributeSplit = Config.Bind("General", "DualAttributeSplit", true, "Share the enchant damage between the attributes of a boss that has more than one.");

            new Harmony(PluginGuid).PatchAll(typeof(WeaponAttributesPlugin).Assembly);

            PrefabManager.OnVanillaPrefabsAvailable += CustomEnchantingTable.RegisterCustomTable;
        }

        private static string GetCustomData(ItemDrop.ItemData item, string key)
        {
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(key, out string value) ? value : null;
        }

        public static string GetAttributeEnchantString(ItemDrop.ItemData item)
        {
            return GetCustomData(item, ENCHANT_KEY);
        }

        public static string GetEnchantBossKey(ItemDrop.ItemData item)
        {
            return GetCustomData(item, BOSS_KEY);
        }

        public static int GetEnchantLevel(ItemDrop.ItemData item)
        {
            return int.TryParse(GetCustomData(item, LEVEL_KEY), out int level) ? level : 0;
        }

        public static void SetAttributeEnchant(ItemDrop.ItemData item, string bossKey, string[] attributes, int level)
        {
            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }
            item.m_customData[ENCHANT_KEY] = attributes != null ? string.Join(",", attributes) : "";
            item.m_customData[BOSS_KEY] = bossKey;
            item.m_customData[LEVEL_KEY] = level.ToString();
        }

        /// <summary>
        /// The attributes of an item's enchant; empty when it has none.
        /// </summary>
        public static string[] GetEnchantAttributes(ItemDrop.ItemData item)
        {
            string attrStr = GetAttributeEnchantString(item);
            return string.IsNullOrEmpty(attrStr) ? new string[0] : attrStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Damage each attribute adds: base times the level (clamped to 1..5), divided between the
        /// attributes when DualAttributeSplit is on. The damage, the tooltip and the recipe panel
        /// all use it, so they show what a hit deals.
        /// </summary>
        public static float GetAttributeDamage(int level, int attributeCount)
        {
            float totalAttrDmg = BaseAttributeDamage.Value * Mathf.Clamp(level, 1, 5);
            return DualAttributeSplit.Value ? totalAttrDmg / attributeCount : totalAttrDmg;
        }

        /// <summary>
        /// Adds each attribute's share to its damage type.
        /// </summary>
        public static void ApplyEnchantDamage(ItemDrop.ItemData item, ref HitData.DamageTypes damage)
        {
            string[] attributes = GetEnchantAttributes(item);
            if (attributes.Length == 0) return;

            float perAttrDmg = GetAttributeDamage(GetEnchantLevel(item), attributes.Length);
            for (int i = 0; i < attributes.Length; i++)
            {
                switch (attributes[i].Trim())
                {
                    case "Fire": damage.m_fire += perAttrDmg; break;
                    case "Frost": damage.m_frost += perAttrDmg; break;
                    case "Lightning": damage.m_lightning += perAttrDmg; break;
                    case "Poison": damage.m_poison += perAttrDmg; break;
                    case "Spirit": damage.m_spirit += perAttrDmg; break;
                }
            }
        }

        public static string GetAttributeNameLocalized(string attribute)
        {
            return Localization.instance.Localize("$inventory_" + attribute.Trim().ToLowerInvariant());
        }

        public static bool IsWeapon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.Bow;
        }

        public static string GetBossKeyFromItem(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && BossNameMap.TryGetValue(item.m_dropPrefab.name, out string bossKey) ? bossKey : null;
        }

        public static string[] GetBossAttributesFromItem(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && BossEnchantMap.TryGetValue(item.m_dropPrefab.name, out string[] attributes) ? attributes : null;
        }

        public static string GetMobTrophyPrefab(string bossKey)
        {
            return bossKey != null && m_bossKeyToMobTrophy.TryGetValue(bossKey, out string trophy) ? trophy : null;
        }

        /// <summary>
        /// Mob trophies needed to reach an enchant level: one at level 1, one more for each level
        /// above.
        /// </summary>
        public static int GetMobTrophyCountForLevel(int level)
        {
            return Math.Max(1, level);
        }

        /// <summary>
        /// The boss's colour; for an enchant without a known boss, the colour of the boss whose
        /// attributes it carries. Null when neither is known.
        /// </summary>
        public static string GetBossEnchantColor(string bossKey, string attributes)
        {
            if (bossKey != null && m_bossKeyToColor.TryGetValue(bossKey, out string color)) return color;
            foreach (KeyValuePair<string, string[]> boss in BossKeyAttributesMap)
            {
                if (string.Join(",", boss.Value) == attributes) return m_bossKeyToColor[boss.Key];
            }
            return null;
        }

        private static bool IsOfPrefab(ItemDrop.ItemData item, string prefab)
        {
            return item.m_dropPrefab != null && item.m_dropPrefab.name == prefab;
        }

        public static ItemDrop.ItemData FindInventoryItem(Inventory inventory, string prefab)
        {
            if (inventory == null || string.IsNullOrEmpty(prefab)) return null;
            return inventory.GetAllItems().FirstOrDefault(item => IsOfPrefab(item, prefab));
        }

        public static int CountInventoryItem(Inventory inventory, string prefab)
        {
            if (inventory == null || string.IsNullOrEmpty(prefab)) return 0;
            return inventory.GetAllItems().Where(item => IsOfPrefab(item, prefab)).Sum(item => item.m_stack);
        }

        /// <summary>
        /// Removes up to count items of the prefab, stack after stack, and returns how many it
        /// removed.
        /// </summary>
        public static int RemoveInventoryItem(Inventory inventory, string prefab, int count)
        {
            int removed = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (removed >= count) break;
                if (!IsOfPrefab(item, prefab)) continue;
                int take = Math.Min(item.m_stack, count - removed);
                inventory.RemoveItem(item, take);
                removed += take;
            }
            return removed;
        }
    }
}
