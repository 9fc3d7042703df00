/*
 * Intercepts InventoryGui.DoCrafting in two cases. For an enchant recipe (IsOurRecipe), the prefix
 * reads the recipe and target weapon that the OnCraftPressed patch left in the GUI's private craft
 * fields. It then checks the weapon's enchant level, consumes the boss item and trophies, writes
 * the enchant with SetAttributeEnchant and skips the original. For any other recipe that upgrades
 * a weapon, the prefix stores the weapon's enchant string, boss key and level in static fields on
 * WeaponAttributesPlugin and lets the game run, so the AddItem patch can copy them onto the new
 * item. The postfix is a fallback for that hand-off and then clears the static fields, so no
 * pending enchant outlives one DoCrafting call.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WeaponAttributesMod
{
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    public static class Patch_InventoryGui_DoCrafting
    {
        /// <summary>
        /// Reflection handles for the craft recipe and upgrade item, the values OnCraftPressed
        /// stored.
        /// </summary>
        private static FieldInfo m_craftRecipeField = typeof(InventoryGui).GetField("m_craftRecipe", BindingFlags.Instance | BindingFlags.NonPublic);
        private static FieldInfo m_craftUpgradeItemField = typeof(InventoryGui).GetField("m_craftUpgradeItem", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// UpdateCraftingPanel is invoked after an enchant so the panel redraws with the new state;
        /// if it was not found, the panel is left as it is.
        /// </summary>
        private static MethodInfo m_updateCraftingPanelMethod = typeof(InventoryGui).GetMethod("UpdateCraftingPanel", BindingFlags.Instance | BindingFlags.NonPublic);

        public static bool Prefix(InventoryGui __instance, Player player)
        {
            // Pending state is cleared first so a value left from an earlier craft cannot reach
            // the item this call creates.
            WeaponAttributesPlugin.m_upgradingEnchant = null;
            WeaponAttributesPlugin.m_upgradingBoss = null;
            WeaponAttributesPlugin.m_upgradingLevel = null;

            Recipe recipe = m_craftRecipeField != null ? (Recipe)m_craftRecipeField.GetValue(__instance) : null;
            
            if (recipe != null && Patch_InventoryGui_UpdateRecipeList.IsOurRecipe(recipe))
            {
                ItemDrop.ItemData itemData = m_craftUpgradeItemField != null ? (ItemDrop.ItemData)m_craftUpgradeItemField.GetValue(__instance) : null;
                // With no target weapon, the craft is dropped silently and the original is still
                // skipped.
                if (itemData == null) return false;

                int targetLevel = Patch_InventoryGui_UpdateRecipeList.GetTargetLevelFromRecipe(recipe);
                string bossKey = Patch_InventoryGui_UpdateRecipeList.GetBossKeyFromRecipe(recipe);
                string bossPrefab = Patch_InventoryGui_UpdateRecipeList.GetBossPrefabFromRecipe(recipe);
                string mobTrophyPrefab = WeaponAttributesPlugin.GetMobTrophyPrefab(bossKey);

                // Level gate: a first enchant needs a weapon whose level is 0 or below. An upgrade
                // needs exactly one level below the target, e.g. target 3 requires level 2, so
                // levels can be neither skipped nor repeated.
                int currentLevel = WeaponAttributesPlugin.GetEnchantLevel(itemData);
                
                if (targetLevel <= 1 && currentLevel > 0)
                {
                    player.Message(MessageHud.MessageType.Center, "Weapon is already enchanted!", 0, null);
                    return false;
                }
                if (targetLevel > 1 && currentLevel != (targetLevel - 1))
                {
                    player.Message(MessageHud.MessageType.Center, "Weapon is not ready for this upgrade level!", 0, null);
                    return false;
                }

                Inventory inventory = player.GetInventory();
                // Used only on the upgrade branch, because a first enchant always takes one
                // trophy.
                int requiredCount = WeaponAttributesPlugin.GetMobTrophyCountForLevel(targetLevel);

                if (targetLevel <= 1)
                {
                    // Remove Boss Item
                    ItemDrop.ItemData bossItem = null;
                    if (!string.IsNullOrEmpty(bossPrefab))
                    {
                        bossItem = WeaponAttributesPlugin.FindInventoryItem(inventory, bossPrefab);
                    }

                    int mobTrophyOwned = !string.IsNullOrEmpty(mobTrophyPrefab) ? WeaponAttributesPlugin.CountInventoryItem(inventory, mobTrophyPrefab) : 0;
                    if (string.Equals(bossKey, "elder", StringComparison.OrdinalIgnoreCase))
                    {
                        mobTrophyOwned += WeaponAttributesPlugin.CountInventoryItem(inventory, "TrophyFrostTroll");
                    }

                    // Rechecked here because the inventory can change after the button press.
                    if (bossItem == null || mobTrophyOwned < 1)
                    {
                        player.Message(MessageHud.MessageType.Center, "Missing required trophies to enchant weapon!", 0, null);
                        return false;
                    }

                    // The boss item is taken before the trophy. The trophy then comes from the
                    // boss's own mob trophy when one is carried, else from frost troll trophies
                    // for the elder key.
                    inventory.RemoveItem(bossItem, 1);

                    // Consume trophy
                    if (!string.IsNullOrEmpty(mobTrophyPrefab) && WeaponAttributesPlugin.CountInventoryItem(inventory, mobTrophyPrefab) >= 1)
                    {
                        WeaponAttributesPlugin.RemoveInventoryItem(inventory, mobTrophyPrefab, 1);
                    }
                    else if (string.Equals(bossKey, "elder", StringComparison.OrdinalIgnoreCase))
                    {
                        WeaponAttributesPlugin.RemoveInventoryItem(inventory, "TrophyFrostTroll", 1);
                    }

                    // Attributes are read from the boss item reference taken above, falling back
                    // to the boss key map, and SetAttributeEnchant writes them at level 1.
                    string[] attributes = WeaponAttributesPlugin.GetBossAttributesFromItem(bossItem);
                    if (attributes == null && !string.IsNullOrEmpty(bossKey))
                    {
                        WeaponAttributesPlugin.BossKeyAttributesMap.TryGetValue(bossKey, out attributes);
                    }

                    WeaponAttributesPlugin.SetAttributeEnchant(itemData, bossKey, attributes, 1);
                }
                else
                {
                    // Consume additional mob trophies for upgrade
                    int mobTrophyOwned = !string.IsNullOrEmpty(mobTrophyPrefab) ? WeaponAttributesPlugin.CountInventoryItem(inventory, mobTrophyPrefab) : 0;
                    if (string.Equals(bossKey, "elder", StringComparison.OrdinalIgnoreCase))
                    {
                        mobTrophyOwned += WeaponAttributesPlugin.CountInventoryItem(inventory, "TrophyFrostTroll");
                    }

                    if (mobTrophyOwned < requiredCount)
                    {
                        player.Message(MessageHud.MessageType.Center, "Missing required trophies to upgrade enchant!", 0, null);
                        return false;
                    }

                    // Removal takes the boss's own trophy first and subtracts the count
                    // RemoveInventoryItem returns; the rest comes from frost troll trophies for
                    // elder. E.g. with 5 needed, 3 own and 4 frost troll trophies: 3 are removed,
                    // then 2 frost troll.
                    int toRemove = requiredCount;
                    if (!string.IsNullOrEmpty(mobTrophyPrefab))
                    {
                        int removed = WeaponAttributesPlugin.RemoveInventoryItem(inventory, mobTrophyPrefab, toRemove);
                        toRemove -= removed;
                    }
                    if (toRemove > 0 && string.Equals(bossKey, "elder", StringComparison.OrdinalIgnoreCase))
                    {
                        WeaponAttributesPlugin.RemoveInventoryItem(inventory, "TrophyFrostTroll", toRemove);
                    }

                    string[] attributes = null;
                    // Upgrades take attributes only from the boss key map, never from an item, and
                    // pass the target level to SetAttributeEnchant.
                    WeaponAttributesPlugin.BossKeyAttributesMap.TryGetValue(bossKey, out attributes);

                    WeaponAttributesPlugin.SetAttributeEnchant(itemData, bossKey, attributes, targetLevel);
                }

                CraftingStation currentStation = player.GetCurrentCraftingStation();
                // The done effect comes only from the station; without one, no effect plays.
                if (currentStation != null && currentStation.m_craftItemDoneEffects != null)
                {
                    currentStation.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
                }

                string weaponName = Localization.instance.Localize(itemData.m_shared.m_name);
                if (targetLevel <= 1)
                {
                    player.Message(MessageHud.MessageType.Center, $"Weapon {weaponName} enchanted!");
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center, $"Weapon {weaponName} enchant upgraded to Lv.{targetLevel}!");
                }

                if (m_updateCraftingPanelMethod != null)
                {
                    m_updateCraftingPanelMethod.Invoke(__instance, new object[] { false });
                }

                // Returning false skips the game's own DoCrafting on every enchant path, including
                // each failed check above.
                return false;
            }
            else
            {
                // Remember the enchant of the item being upgraded so it carries over
                ItemDrop.ItemData upgradeItem = m_craftUpgradeItemField != null ? (ItemDrop.ItemData)m_craftUpgradeItemField.GetValue(__instance) : null;
                // Only weapons carry over. Their enchant string, boss key and level are read
                // before the original runs, and they are copied onto the new item by the AddItem
                // postfix or, failing that, by this class's postfix.
                if (upgradeItem != null && WeaponAttributesPlugin.IsWeapon(upgradeItem))
                {
                    WeaponAttributesPlugin.m_upgradingEnchant = WeaponAttributesPlugin.GetAttributeEnchantString(upgradeItem);
                    WeaponAttributesPlugin.m_upgradingBoss = WeaponAttributesPlugin.GetEnchantBossKey(upgradeItem);
                    int level = WeaponAttributesPlugin.GetEnchantLevel(upgradeItem);
                    // A level of 0 or below leaves m_upgradingLevel null, so no level key is
                    // written to the new item.
                    if (level > 0)
                    {
                        WeaponAttributesPlugin.m_upgradingLevel = level.ToString();
                    }
                }
                // True lets the game perform the ordinary craft or upgrade.
                return true;
            }
        }

        /// <summary>
        /// Fallback for when the AddItem postfix did not consume the pending enchant. It goes to
        /// the first inventory item with the recipe's prefab and no enchant, or to any item with no
        /// enchant if the prefab is unknown. Only one item is changed, and none while the upgraded
        /// item is still carried: then the game made no new item and the enchant stays on it.
        /// </summary>
        public static void Postfix(InventoryGui __instance, Player player)
        {
            // Same field the prefix read. The fallback runs only when a pending enchant is still
            // set and that item is no longer in the player's inventory.
            ItemDrop.ItemData upgradeItem = m_craftUpgradeItemField != null ? (ItemDrop.ItemData)m_craftUpgradeItemField.GetValue(__instance) : null;
            if (!string.IsNullOrEmpty(WeaponAttributesPlugin.m_upgradingEnchant) && player != null && !player.GetInventory().GetAllItems().Contains(upgradeItem))
            {
                Recipe recipe = m_craftRecipeField != null ? (Recipe)m_craftRecipeField.GetValue(__instance) : null;
                // Prefab name of the recipe's result, or null when any link in the chain is
                // absent; null widens the search to every item.
                string recipePrefab = (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData != null && recipe.m_item.m_itemData.m_dropPrefab != null) ? recipe.m_item.m_itemData.m_dropPrefab.name : null;

                List<ItemDrop.ItemData> inventoryItems = player.GetInventory().GetAllItems();
                for (int i = 0; i < inventoryItems.Count; i++)
                {
                    ItemDrop.ItemData item = inventoryItems[i];
                    if (item != null && item.m_dropPrefab != null)
                    {
                        // Prefab names are compared without regard to case.
                        if (recipePrefab == null || item.m_dropPrefab.name.Equals(recipePrefab, StringComparison.OrdinalIgnoreCase))
                        {
                            string existingEnchant = WeaponAttributesPlugin.GetAttributeEnchantString(item);
                            // Items that already have an enchant string are passed over, so an
                            // existing enchant is never overwritten here.
                            if (string.IsNullOrEmpty(existingEnchant))
                            {
                                if (item.m_customData == null)
                                {
                                    item.m_customData = new Dictionary<string, string>();
                                }
                                item.m_customData[WeaponAttributesPlugin.ENCHANT_KEY] = WeaponAttributesPlugin.m_upgradingEnchant;
                                if (!string.IsNullOrEmpty(WeaponAttributesPlugin.m_upgradingBoss))
                                {
                                    item.m_customData[WeaponAttributesPlugin.BOSS_KEY] = WeaponAttributesPlugin.m_upgradingBoss;
                                }
                                if (!string.IsNullOrEmpty(WeaponAttributesPlugin.m_upgradingLevel))
                                {
                                    item.m_customData[WeaponAttributesPlugin.LEVEL_KEY] = WeaponAttributesPlugin.m_upgradingLevel;
                                }
                                // Stops at the first match so only one item receives the enchant.
                                break;
                            }
                        }
                    }
                }
            }

            // Cleared on every call, including after an enchant recipe whose prefix skipped the
            // original (Harmony still runs postfixes then), so nothing carries into the next
            // craft.
            WeaponAttributesPlugin.m_upgradingEnchant = null;
            WeaponAttributesPlugin.m_upgradingBoss = null;
            WeaponAttributesPlugin.m_upgradingLevel = null;
        }
    }
}
