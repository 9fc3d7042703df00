/*
 * Takes over three game steps for this plugin's enchant recipes, which are picked out by
 * IsOurRecipe: drawing the recipe panel in UpdateRecipe, pressing the craft button in
 * OnCraftPressed, and creating an item in Inventory.AddItem. The UpdateRecipe postfix repaints the
 * panel after the game has drawn it. It checks trophies and station level the same way
 * OnCraftPressed checks them on a press, so the button state and the press result agree. For an
 * enchant recipe, OnCraftPressed validates the craft, stores the recipe and target weapon in the
 * GUI's private craft fields and skips the original, and the DoCrafting patch reads those fields
 * back. The AddItem postfix moves a pending enchant, held in static fields on
 * WeaponAttributesPlugin, onto the newly added item and then clears it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WeaponAttributesMod
{
    /// <summary>
    /// Postfix on the UpdateRecipe(Player, float) overload, so it runs after the game has filled
    /// the recipe panel and overwrites only what an enchant recipe needs; other recipes pass
    /// through untouched.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", new Type[] { typeof(Player), typeof(float) })]
    public static class Patch_InventoryGui_UpdateRecipe
    {
        // Private field found once by reflection; if the lookup fails, the postfix returns at once
        // and changes nothing.
        private static FieldInfo m_selectedRecipeField = typeof(InventoryGui).GetField("m_selectedRecipe", BindingFlags.Instance | BindingFlags.NonPublic);
        // Base colour of the station level text, restored when the level is high enough; if this
        // lookup fails, white is used instead.
        private static FieldInfo m_minStationLevelBasecolorField = typeof(InventoryGui).GetField("m_minStationLevelBasecolor", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void Postfix(InventoryGui __instance, Player player, float dt)
        {
            if (m_selectedRecipeField == null || player == null) return;

            object selectedRecipeData = m_selectedRecipeField.GetValue(__instance); 
            if (selectedRecipeData == null) return;
            
            // Recipe and ItemData are read by property name on whatever type the selected entry
            // has; if Recipe cannot be read, the postfix ends without changes.
            PropertyInfo recipeProp = selectedRecipeData.GetType().GetProperty("Recipe");
            Recipe recipe = recipeProp != null ? (Recipe)recipeProp.GetValue(selectedRecipeData, null) : null;
            
            if (recipe != null && Patch_InventoryGui_UpdateRecipeList.IsOurRecipe(recipe))
            {
                PropertyInfo itemDataProp = selectedRecipeData.GetType().GetProperty("ItemData");
                // ItemData may be null; then the title, station text and description are left as
                // drawn, but the requirement rows and the craft button are still set below.
                ItemDrop.ItemData itemData = itemDataProp != null ? (ItemDrop.ItemData)itemDataProp.GetValue(selectedRecipeData, null) : null;
                
                // Target level, boss key and boss prefab all come from the recipe through helpers
                // on the recipe list patch; the mob trophy prefab is then looked up from the boss
                // key.
                int targetLevel = Patch_InventoryGui_UpdateRecipeList.GetTargetLevelFromRecipe(recipe);
                string bossKey = Patch_InventoryGui_UpdateRecipeList.GetBossKeyFromRecipe(recipe);
                string bossPrefab = Patch_InventoryGui_UpdateRecipeList.GetBossPrefabFromRecipe(recipe);
                string mobTrophyPrefab = WeaponAttributesPlugin.GetMobTrophyPrefab(bossKey);

                Inventory inventory = player.GetInventory();
                // The boss item is searched for only when the recipe names a boss prefab;
                // otherwise it stays null, which makes a level 1 enchant uncraftable.
                ItemDrop.ItemData bossItem = null;
                if (!string.IsNullOrEmpty(bossPrefab))
                {
                    bossItem = WeaponAttributesPlugin.FindInventoryItem(inventory, bossPrefab);
                }

                // mobTrophyDrop decides whether the trophy requirement row is shown, while
                // mobTrophyOwned is the count the craft checks use.
                GameObject mobTrophyObj = !string.IsNullOrEmpty(mobTrophyPrefab) ? ObjectDB.instance.GetItemPrefab(mobTrophyPrefab) : null;
                ItemDrop mobTrophyDrop = mobTrophyObj != null ? mobTrophyObj.GetComponent<ItemDrop>() : null;
                int mobTrophyOwned = !string.IsNullOrEmpty(mobTrophyPrefab) ? WeaponAttributesPlugin.CountInventoryItem(inventory, mobTrophyPrefab) : 0;
                // For the "elder" boss key, frost troll trophies count toward the same total, e.g.
                // 2 of the mob trophy plus 3 frost troll trophies gives 5; OnCraftPressed and
                // DoCrafting count and consume them the same way.
                if (string.Equals(bossKey, "elder", StringComparison.OrdinalIgnoreCase))
                {
                    mobTrophyOwned += WeaponAttributesPlugin.CountInventoryItem(inventory, "TrophyFrostTroll"); 
                }

                // Decides upgrades and is the amount shown in the trophy row.
                int requiredCount = WeaponAttributesPlugin.GetMobTrophyCountForLevel(targetLevel);

                // Check if craftable
                bool isCraftable = false;
                // A first enchant (level 1 or below) needs the boss item and at least one trophy,
                // whatever requiredCount is; an upgrade needs requiredCount trophies and no boss
                // item.
                if (targetLevel <= 1)
                {
                    isCraftable = bossItem != null && mobTrophyOwned >= 1;
                }
                else
                {
                    isCraftable = mobTrophyOwned >= requiredCount;
                }

                // The station level needed equals the target level held to 1..5: target 3 needs
                // level 3, target 0 still needs 1, and target 7 needs only 5. With no current
                // station the level counts as 0, so the check fails.
                int minStationLevel = Mathf.Clamp(targetLevel, 1, 5);
                CraftingStation currentStation = player.GetCurrentCraftingStation();
                int currentStationLevel = currentStation != null ? currentStation.GetLevel(true) : 0;
                bool stationLevelEnough = currentStationLevel >= minStationLevel;

                // Determine boss attributes
                string[] attributes = null;
                // Attributes come from the boss item if it is carried, else from
                // BossKeyAttributesMap by boss key; they may stay null, and then no enchant stats
                // are shown.
                if (bossItem != null)
                {
                    attributes = WeaponAttributesPlugin.GetBossAttributesFromItem(bossItem);
                }
                if (attributes == null && !string.IsNullOrEmpty(bossKey))
                {
                    WeaponAttributesPlugin.BossKeyAttributesMap.TryGetValue(bossKey, out attributes);
                }

                if (itemData != null)
                {
                    string weaponName = Localization.instance.Localize(itemData.m_shared.m_name);
                    // The title uses the localized boss item name when that item is carried,
                    // otherwise the raw boss key.
                    string nameSuffix = bossItem != null ? Localization.instance.Localize(bossItem.m_shared.m_name) : bossKey;

                    // A first enchant names the boss in the title, while an upgrade shows the
                    // target level, e.g. "Upgrade Enchant: <weapon> (+3)".
                    if (targetLevel <= 1)
                    {
                        __instance.m_recipeName.text = string.Format("Enchant: {0} ({1})",
                            weaponName,
                            nameSuffix);
                    }
                    else
                    {
                        __instance.m_recipeName.text = string.Format("Upgrade Enchant: {0} (+{1})",
                            weaponName,
                            targetLevel);
                    }

                    // Update station level requirement text
                    if (__instance.m_minStationLevelText != null)
                    {
                        // Shows the clamped level, not the raw target level.
                        __instance.m_minStationLevelText.text = minStationLevel.ToString();
                        // The colour swaps each time sin(Time.time * 10) changes sign, about every
                        // 0.31 seconds, so it flickers only while UpdateRecipe keeps being called.
                        if (!stationLevelEnough)
                        {
                            // Flash red/magenta if not enough
                            __instance.m_minStationLevelText.color = (Mathf.Sin(Time.time * 10f) > 0f) ? Color.red : Color.magenta;
                        }
                        else
                        {
                            if (m_minStationLevelBasecolorField != null)
                            {
                                // Restoring the base colour is needed because an earlier call may
                                // have left the text red or magenta.
                                __instance.m_minStationLevelText.color = (Color)m_minStationLevelBasecolorField.GetValue(__instance);
                            }
                            else
                            {
                                __instance.m_minStationLevelText.color = Color.white;
                            }
                        }
                    }
                    if (__instance.m_minStationLevelIcon != null)
                    {
                        // The icon and the craft type label are switched on whatever state the
                        // game drew them in.
                        __instance.m_minStationLevelIcon.gameObject.SetActive(true);
                    }
                    if (__instance.m_itemCraftType != null)
                    {
                        __instance.m_itemCraftType.gameObject.SetActive(true);
                        __instance.m_itemCraftType.text = targetLevel <= 1 ? "Enchantment" : string.Format("Enchantment Lv.{0}", targetLevel);
                    }

                    // Weapon & enchant stats breakdown
                    int quality = itemData.m_quality;
                    // Tooltip for the weapon at its own quality and the current world level,
                    // localized before the enchant lines are appended.
                    string weaponTooltip = ItemDrop.ItemData.GetTooltip(itemData, quality, true, Game.m_worldLevel, 0, false);
                    string locTooltip = Localization.instance.Localize(weaponTooltip);

                    if (attributes != null && attributes.Length > 0)
                    {
                        // Stats use the same 1..5 clamp as the station level. Every attribute gets
                        // the same value from GetAttributeDamage for this level and attribute
                        // count, and "{1:0}" prints it as a whole number, e.g. 12.6 shows as +13.
                        int clampedLevel = Mathf.Clamp(targetLevel, 1, 5);
                        float valPerAttr = WeaponAttributesPlugin.GetAttributeDamage(clampedLevel, attributes.Length);

                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        sb.Append(string.Format("\n<color=yellow>Enchant stats (Level {0}/5):</color>", clampedLevel));
                        for (int i = 0; i < attributes.Length; i++)
                        {
                            string attrName = WeaponAttributesPlugin.GetAttributeNameLocalized(attributes[i]);
                            sb.Append(string.Format("\n  {0}: <color=#00FFFF>+{1:0}</color>", attrName, valPerAttr));
                        }

                        // Enchant lines follow the weapon tooltip; with no attributes, only the
                        // tooltip is shown.
                        __instance.m_recipeDecription.text = locTooltip + "\n" + sb.ToString();
                    }
                    else
                    {
                        __instance.m_recipeDecription.text = locTooltip;
                    }
                }

                // Set up requirement slots using the game's requirement rows
                if (__instance.m_recipeRequirementList != null && __instance.m_recipeRequirementList.Length > 0)
                {
                    // reqIdx is the next free row; rows are filled in order, and every row from
                    // reqIdx on is hidden at the end.
                    int reqIdx = 0;

                    // 1. Boss Item requirement row (First request row)
                    if (targetLevel <= 1)
                    {
                        // A first enchant takes row 0 for the boss item with amount 1; the
                        // enclosing length check guarantees that this row exists.
                        GameObject row = __instance.m_recipeRequirementList[reqIdx++];
                        row.SetActive(true);

                        Piece.Requirement reqItem = new Piece.Requirement();
                        reqItem.m_amount = 1;

                        // The icon comes from the carried boss item's drop prefab, else from the
                        // prefab in ObjectDB; if both fail, m_resItem stays unset.
                        if (bossItem != null && bossItem.m_dropPrefab != null)
                        {
                            reqItem.m_resItem = bossItem.m_dropPrefab.GetComponent<ItemDrop>();
                        }
                        else if (!string.IsNullOrEmpty(bossPrefab))
                        {
                            GameObject bPrefab = ObjectDB.instance.GetItemPrefab(bossPrefab);
                            if (bPrefab != null) reqItem.m_resItem = bPrefab.GetComponent<ItemDrop>();
                        }

                        InventoryGui.SetupRequirement(row.transform, reqItem, player, false, 1, 1);
                    }

                    // 2. Mob Trophy requirement row (Second request row)
                    if (mobTrophyDrop != null && reqIdx < __instance.m_recipeRequirementList.Length)
                    {
                        // The trophy row is skipped when the trophy prefab is unknown or has no
                        // ItemDrop, or when no row is left.
                        GameObject row = __instance.m_recipeRequirementList[reqIdx++];
                        row.SetActive(true);

                        Piece.Requirement reqMob = new Piece.Requirement();
                        // A fixed amount with no per-level increase, so the row asks for exactly
                        // requiredCount.
                        reqMob.m_amount = requiredCount;
                        reqMob.m_amountPerLevel = 0;
                        reqMob.m_extraAmountOnlyOneIngredient = 0;
                        reqMob.m_resItem = mobTrophyDrop;

                        InventoryGui.SetupRequirement(row.transform, reqMob, player, false, 1, 1);

                        // Force-override the shown amount text so it displays our exact required count
                        Transform trans = row.transform.Find("res_amount");
                        // res_amount is found by child name; if it is absent or has no TMP_Text,
                        // the amount text set by SetupRequirement stays.
                        if (trans != null)
                        {
                            TMPro.TMP_Text amtText = trans.GetComponent<TMPro.TMP_Text>();
                            if (amtText != null)
                            {
                                amtText.text = requiredCount.ToString();
                            }
                        }
                    }

                    // Hide remaining slots
                    for (int i = reqIdx; i < __instance.m_recipeRequirementList.Length; i++)
                    {
                        // Rows not filled above are hidden, so only the enchant's one or two
                        // requirements show.
                        InventoryGui.HideRequirement(__instance.m_recipeRequirementList[i].transform);
                    }
                }

                // Update Craft button state
                if (__instance.m_craftButton != null)
                {
                    // The button needs both the trophy check and the station level, the same two
                    // checks OnCraftPressed enforces on a press.
                    bool canCraft = isCraftable && stationLevelEnough;
                    __instance.m_craftButton.interactable = canCraft;

                    var craftText = __instance.m_craftButton.GetComponentInChildren<TMPro.TMP_Text>();
                    if (craftText != null)
                    {
                        // The label uses the game's craft text for a first enchant and its upgrade
                        // text for higher levels.
                        if (targetLevel <= 1)
                        {
                            craftText.text = Localization.instance.Localize("$inventory_craftbutton");
                        }
                        else
                        {
                            craftText.text = Localization.instance.Localize("$inventory_upgradebutton");
                        }
                    }

                    UITooltip craftTooltip = __instance.m_craftButton.GetComponent<UITooltip>();
                    if (craftTooltip != null)
                    {
                        // When both checks fail, the tooltip reports the station level first,
                        // matching the order of the messages in OnCraftPressed.
                        if (canCraft)
                        {
                            // Clears, once, any tooltip still shown from an earlier failing state,
                            // so other tooltips can show while the recipe stays selected.
                            if (!string.IsNullOrEmpty(craftTooltip.m_text))
                            {
                                craftTooltip.m_text = "";
                                UITooltip.HideTooltip();
                            }
                        }
                        else if (!stationLevelEnough)
                        {
                            craftTooltip.m_text = Localization.instance.Localize("$msg_toofewstationlevel");
                        }
                        else
                        {
                            craftTooltip.m_text = Localization.instance.Localize("$msg_missingrequirement");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Postfix on the ten-parameter AddItem overload that takes the item name first; Harmony passes
    /// the created item as __result.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
    public static class Patch_Inventory_AddItem_10
    {
        public static void Postfix(ItemDrop.ItemData __result)
        {
            // The pending enchant is set by the DoCrafting prefix before an ordinary upgrade runs;
            // a null result means nothing was added, and the pending values are left for the
            // DoCrafting postfix.
            if (__result != null && !string.IsNullOrEmpty(WeaponAttributesPlugin.m_upgradingEnchant))
            {
                // An item with no custom data gets a new dictionary before the keys are written.
                if (__result.m_customData == null)
                {
                    __result.m_customData = new Dictionary<string, string>();
                }
                // The enchant string is required, while the boss key and level are written only
                // when present, so an item can carry an enchant without a level key.
                __result.m_customData[WeaponAttributesPlugin.ENCHANT_KEY] = WeaponAttributesPlugin.m_upgradingEnchant;
                if (!string.IsNullOrEmpty(WeaponAttributesPlugin.m_upgradingBoss))
                {
                    __result.m_customData[WeaponAttributesPlugin.BOSS_KEY] = WeaponAttributesPlugin.m_upgradingBoss;
                }
                if (!string.IsNullOrEmpty(WeaponAttributesPlugin.m_upgradingLevel))
                {
                    __result.m_customData[WeaponAttributesPlugin.LEVEL_KEY] = WeaponAttributesPlugin.m_upgradingLevel;
                }

                // Cleared right after use so only the first item added takes the enchant.
                WeaponAttributesPlugin.m_upgradingEnchant = null;
                WeaponAttributesPlugin.m_upgradingBoss = null;
                WeaponAttributesPlugin.m_upgradingLevel = null;
            }
        }
    }

    /// <summary>
    /// Prefix on OnCraftPressed; it lets the original run for every non-enchant recipe, and also
    /// when the item data or the local player cannot be found.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    public static class Patch_InventoryGui_OnCraftPressed
    {
        /// <summary>
        /// m_selectedRecipe is only read; the other six fields are written to hand the craft to the
        /// game's timer path. Each one is null-checked, so a field that was not found is simply not
        /// set.
        /// </summary>
        private static FieldInfo m_selectedRecipeField = typeof(InventoryGui).GetField("m_selectedRecipe", BindingFlags.Instance | BindingFlags.NonPublic);
        private static FieldInfo m_craftRecipeField = typeof(InventoryGui).GetField("m_craftRecipe", BindingFlags.Instance | BindingFlags.NonPublic);
        private static FieldInfo m_craftUpgradeItemField = typeof(InventoryGui).GetField("m_craftUpgradeItem", BindingFlags.Instance | BindingFlags.NonPublic);
        private static FieldInfo m_craftVariantField = typeof(InventoryGui).GetField("m_craftVariant", BindingFlags.Instance | BindingFlags.NonPublic);
        private static FieldInfo m_multiCraftingField = typeof(InventoryGui).GetField("m_multiCrafting", BindingFlags.Instance | BindingFlags.NonPublic);
        private static FieldInfo m_touchMultiCraftingField = typeof(InventoryGui).GetField("m_touchMultiCrafting", BindingFlags.Instance | BindingFlags.NonPublic);
        private static FieldInfo m_craftTimerField = typeof(InventoryGui).GetField("m_craftTimer", BindingFlags.Instance | BindingFlags.NonPublic);

        public static bool Prefix(InventoryGui __instance)
        {
            // Returning true lets the game handle the press itself.
            if (m_selectedRecipeField == null) return true;

            object selectedRecipeData = m_selectedRecipeField.GetValue(__instance);
            if (selectedRecipeData == null) return true;

            PropertyInfo recipeProp = selectedRecipeData.GetType().GetProperty("Recipe");
            Recipe recipe = recipeProp != null ? (Recipe)recipeProp.GetValue(selectedRecipeData, null) : null;

            if (recipe == null || !Patch_InventoryGui_UpdateRecipeList.IsOurRecipe(recipe)) return true;

            // Intercept craft action
            PropertyInfo itemDataProp = selectedRecipeData.GetType().GetProperty("ItemData");
            ItemDrop.ItemData itemData = itemDataProp != null ? (ItemDrop.ItemData)itemDataProp.GetValue(selectedRecipeData, null) : null;
            
            if (itemData == null) return true;

            Player player = Player.m_localPlayer;
            if (player == null) return true;

            // Same inputs as the UpdateRecipe postfix, recomputed at press time against the
            // current inventory.
            int targetLevel = Patch_InventoryGui_UpdateRecipeList.GetTargetLevelFromRecipe(recipe);
            string bossKey = Patch_InventoryGui_UpdateRecipeList.GetBossKeyFromRecipe(recipe);
            string bossPrefab = Patch_InventoryGui_UpdateRecipeList.GetBossPrefabFromRecipe(recipe);
            string mobTrophyPrefab = WeaponAttributesPlugin.GetMobTrophyPrefab(bossKey);

            Inventory inventory = player.GetInventory();
            int mobTrophyOwned = !string.IsNullOrEmpty(mobTrophyPrefab) ? WeaponAttributesPlugin.CountInventoryItem(inventory, mobTrophyPrefab) : 0;
            if (string.Equals(bossKey, "elder", StringComparison.OrdinalIgnoreCase))
            {
                mobTrophyOwned += WeaponAttributesPlugin.CountInventoryItem(inventory, "TrophyFrostTroll");
            }

            bool isCraftable = false;
            if (targetLevel <= 1)
            {
                // Here the boss item is counted by prefab instead of fetched, but the rule is the
                // same: a boss prefab, at least one of it, and at least one trophy.
                isCraftable = !string.IsNullOrEmpty(bossPrefab) && WeaponAttributesPlugin.CountInventoryItem(inventory, bossPrefab) >= 1 && mobTrophyOwned >= 1;
            }
            else
            {
                int requiredCount = WeaponAttributesPlugin.GetMobTrophyCountForLevel(targetLevel);
                isCraftable = mobTrophyOwned >= requiredCount;
            }

            // Same 1..5 clamp as in the panel; with no station the level is 0, so the press always
            // fails here.
            int minStationLevel = Mathf.Clamp(targetLevel, 1, 5);
            CraftingStation currentStation = player.GetCurrentCraftingStation();
            int currentStationLevel = currentStation != null ? currentStation.GetLevel(true) : 0;
            // The station level is checked before trophies, so a player short on both sees the
            // station message; returning false skips the original press handling.
            if (currentStationLevel < minStationLevel)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_toofewstationlevel"), 0, null);
                return false;
            }

            if (!isCraftable)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_missingrequirement"), 0, null);
                return false;
            }

            // Set up fields so the regular crafting timer runs
            if (m_craftRecipeField != null) m_craftRecipeField.SetValue(__instance, recipe);
            // The DoCrafting patch reads m_craftUpgradeItem and m_craftRecipe back, so both must
            // be set here. Variant 0, no multi crafting and a timer of 0 make it a single craft
            // timed from zero.
            if (m_craftUpgradeItemField != null) m_craftUpgradeItemField.SetValue(__instance, itemData);
            if (m_craftVariantField != null) m_craftVariantField.SetValue(__instance, 0);
            if (m_multiCraftingField != null) m_multiCraftingField.SetValue(__instance, false);
            if (m_touchMultiCraftingField != null) m_touchMultiCraftingField.SetValue(__instance, false);
            if (m_craftTimerField != null) m_craftTimerField.SetValue(__instance, 0f);

            // Vibration and start effects are played here because the original press handler is
            // skipped.
            if (__instance.CraftingVibration != null)
            {
                UnityEngine.Object.Instantiate(__instance.CraftingVibration);
            }

            // The station's craft effect is preferred; the GUI's own effect is used only when
            // there is no station or the station has none.
            if (currentStation != null && currentStation.m_craftItemEffects != null)
            {
                currentStation.m_craftItemEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            else if (__instance.m_craftItemEffects != null)
            {
                __instance.m_craftItemEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }

            return false; // Skip default OnCraftPressed execution
        }
    }
}
