using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WeaponAttributesMod
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    public static class Patch_InventoryGui_UpdateRecipeList
    {
        // Кеш для хранения динамически создаваемых рецептов зачарования.
        // Ключ: Имя предмета оружия + Динамическое имя рецепта (например, "SwordBronze__eikthyr__lvl2")
        public static Dictionary<string, Recipe> m_weaponEnchantRecipes = new Dictionary<string, Recipe>();

        /// <summary>
        /// Every generated recipe name starts with this prefix; IsOurRecipe and the three parsers
        /// reject any name without it, so the HaveRequirements prefix intercepts only these
        /// recipes.
        /// </summary>
        public const string RECIPE_PREFIX = "Recipe_Enchant_";

        /// <summary>
        /// Reflection handle for the instance method AddRecipeToList, looked up on the first
        /// Postfix call; while it stays null, Postfix adds nothing.
        /// </summary>
        private static MethodInfo m_addRecipeToListMethod;

        /// <summary>
        /// The Player.HaveRequirements prefix calls this to decide whether to take over from the
        /// game's own check.
        /// </summary>
        public static bool IsOurRecipe(Recipe recipe)
        {
            if (recipe == null) return false;
            return recipe.name != null && recipe.name.StartsWith(RECIPE_PREFIX);
        }

        public static int GetTargetLevelFromRecipe(Recipe recipe)
        {
            if (recipe == null || string.IsNullOrEmpty(recipe.name) || !recipe.name.StartsWith(RECIPE_PREFIX))
                return 1;

            // Ищем "__lvl" (например, Recipe_Enchant_SwordBronze__eikthyr__lvl2)
            int lvlIndex = recipe.name.LastIndexOf("__lvl");
            // Needs at least one character after "__lvl". "Recipe_Enchant_SwordBronze__eikthyr__lvl3"
            // gives 3; a missing or non-numeric suffix gives 1.
            if (lvlIndex >= 0 && lvlIndex + 5 < recipe.name.Length)
            {
                // TryParse takes the whole tail after "__lvl", so "__lvl10" gives 10 and "__lvl2x"
                // falls back to 1; nothing here clamps the result.
                if (int.TryParse(recipe.name.Substring(lvlIndex + 5), out int lvl))
                {
                    return lvl;
                }
            }
            return 1;
        }

        /// <summary>
        /// Takes the second "__"-separated field after the prefix, so
        /// "SwordBronze__TrophyEikthyr__lvl1" yields "TrophyEikthyr". That field goes through
        /// BossNameMap when it has an entry and is lowercased otherwise.
        /// </summary>
        public static string GetBossKeyFromRecipe(Recipe recipe)
        {
            if (recipe == null || string.IsNullOrEmpty(recipe.name) || !recipe.name.StartsWith(RECIPE_PREFIX))
                return null;

            string suffix = recipe.name.Substring(RECIPE_PREFIX.Length);
            // "__" is a string separator, so a single underscore inside a field does not split it.
            string[] parts = suffix.Split(new[] { "__" }, System.StringSplitOptions.None);
            if (parts.Length < 2) return null;

            string bossRecipeKeyOrPrefab = parts[1];
            if (WeaponAttributesPlugin.BossNameMap.TryGetValue(bossRecipeKeyOrPrefab, out string normalizedKey))
            {
                return normalizedKey;
            }

            // Upgrade recipes (stage II+) already name the boss key (e.g.
            // Recipe_Enchant_SwordBronze__eikthyr__lvl2).
            return bossRecipeKeyOrPrefab.ToLower();
        }

        public static string GetBossPrefabFromRecipe(Recipe recipe)
        {
            if (recipe == null || string.IsNullOrEmpty(recipe.name) || !recipe.name.StartsWith(RECIPE_PREFIX))
                return null;

            string suffix = recipe.name.Substring(RECIPE_PREFIX.Length);
            string[] parts = suffix.Split(new[] { "__" }, System.StringSplitOptions.None);
            if (parts.Length < 2) return null;

            string bossRecipeKeyOrPrefab = parts[1];

            // Stage I recipes name the boss trophy prefab (e.g.
            // Recipe_Enchant_SwordBronze__TrophyEikthyr__lvl1).
            if (WeaponAttributesPlugin.BossEnchantMap.ContainsKey(bossRecipeKeyOrPrefab))
            {
                return bossRecipeKeyOrPrefab;
            }

            // Upgrade recipes name the boss key, so its trophy prefab is looked up.
            if (WeaponAttributesPlugin.BossKeyToTrophyPrefab.TryGetValue(bossRecipeKeyOrPrefab, out string inferredBossPrefab))
            {
                return inferredBossPrefab;
            }

            return null;
        }

        /// <summary>
        /// Returns null for a missing weapon, drop prefab or boss key, or when the prefab has no
        /// ItemDrop. For prefab "SwordBronze", key "eikthyr" and level 3 the key is
        /// "SwordBronze__eikthyr__lvl3", and the recipe is named RECIPE_PREFIX plus that key.
        /// </summary>
        private static Recipe GetOrCreateEnchantRecipe(ItemDrop.ItemData weapon, string bossKey, string bossPrefab, int targetLevel, CraftingStation station)
        {
            if (weapon is null || weapon.m_dropPrefab == null || string.IsNullOrEmpty(bossKey)) return null;

            string weaponPrefabName = weapon.m_dropPrefab.name;
            // Для Stage I используем bossPrefab, для stages II-V - bossKey
            string bossRequirement = (targetLevel <= 1 && !string.IsNullOrEmpty(bossPrefab)) ? bossPrefab : bossKey;
            string recipeKey = $"{weaponPrefabName}__{bossRequirement}__lvl{targetLevel}";

            // A cached recipe is reused, but its station and minimum level are rewritten so it
            // points at the station in use now.
            if (m_weaponEnchantRecipes.TryGetValue(recipeKey, out Recipe existing) && existing != null)
            {
                existing.m_craftingStation = station;
                // Clamp keeps the station level requirement within 1..5; a target of 0 becomes 1
                // and 7 becomes 5.
                existing.m_minStationLevel = Mathf.Clamp(targetLevel, 1, 5);
                return existing;
            }

            ItemDrop itemDrop = weapon.m_dropPrefab.GetComponent<ItemDrop>();
            // This check comes before CreateInstance, so nothing is created or cached for prefabs
            // without an ItemDrop.
            if (itemDrop == null) return null;

            Recipe dynamicRecipe = ScriptableObject.CreateInstance<Recipe>();
            dynamicRecipe.name = RECIPE_PREFIX + recipeKey;
            dynamicRecipe.m_item = itemDrop;
            dynamicRecipe.m_amount = 1;
            dynamicRecipe.m_enabled = true;
            dynamicRecipe.m_craftingStation = station;
            dynamicRecipe.m_minStationLevel = Mathf.Clamp(targetLevel, 1, 5);
            
            // Требования рассчитываются динамически в нашем кастомном HaveRequirements
            dynamicRecipe.m_resources = new Piece.Requirement[0];

            // Cached under the unprefixed key; nothing in this class removes entries.
            m_weaponEnchantRecipes[recipeKey] = dynamicRecipe;
            return dynamicRecipe;
        }

        /// <summary>
        /// Runs after the game's own list is built and only appends to it through AddRecipeToList.
        /// </summary>
        public static void Postfix(InventoryGui __instance, List<Recipe> recipes)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null) return;

            // A null name becomes "", so a station with neither name set fails the check below and
            // gets no entries.
            string stationNameLower = station.name != null ? station.name.ToLower() : "";
            string stationDisplayNameLower = station.m_name != null ? Localization.instance.Localize(station.m_name).ToLower() : "";

            if (!stationNameLower.Contains("enchant") && !stationDisplayNameLower.Contains("enchant") && !stationDisplayNameLower.Contains("зачарован"))
                return;

            if (m_addRecipeToListMethod == null)
            {
                m_addRecipeToListMethod = typeof(InventoryGui).GetMethod("AddRecipeToList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            if (m_addRecipeToListMethod == null) return;

            bool isCraftTab = __instance.InCraftTab();
            bool isUpgradeTab = __instance.InUpradeTab();

            List<ItemDrop.ItemData> allItems = player.GetInventory().GetAllItems();
            List<ItemDrop.ItemData> baseWeapons = new List<ItemDrop.ItemData>();
            List<ItemDrop.ItemData> enchantedWeapons = new List<ItemDrop.ItemData>();
            // Keyed case-insensitively by prefab name, so several stacks of the same boss item
            // give one entry; the first item found is kept.
            Dictionary<string, ItemDrop.ItemData> sampleBosses = new Dictionary<string, ItemDrop.ItemData>(System.StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < allItems.Count; i++)
            {
                var item = allItems[i];
                if (WeaponAttributesPlugin.IsWeapon(item))
                {
                    int enchantLevel = WeaponAttributesPlugin.GetEnchantLevel(item);
                    // Level 0 goes to the craft list and levels below 5 to the upgrade list; level
                    // 5 or above is left out of both.
                    if (enchantLevel == 0)
                    {
                        baseWeapons.Add(item);
                    }
                    else if (enchantLevel < 5)
                    {
                        enchantedWeapons.Add(item);
                    }
                }

                // Every item, weapon or not, is checked for a boss key, so a weapon can also serve
                // as a boss source.
                string bossKey = WeaponAttributesPlugin.GetBossKeyFromItem(item);
                if (!string.IsNullOrEmpty(bossKey))
                {
                    string bossPrefab;
                    // Prefab name comes first, then the key's mapped trophy, then the key itself,
                    // so the name is never null.
                    if (item.m_dropPrefab != null)
                    {
                        bossPrefab = item.m_dropPrefab.name;
                    }
                    else if (!WeaponAttributesPlugin.BossKeyToTrophyPrefab.TryGetValue(bossKey, out bossPrefab))
                    {
                        bossPrefab = bossKey; // Для кастомных боссов трофеи не заданы
                    }
                    if (!sampleBosses.ContainsKey(bossPrefab))
                    {
                        sampleBosses[bossPrefab] = item;
                    }
                }
            }

            if (isCraftTab)
            {
                if (sampleBosses.Count > 0)
                {
                    for (int i = 0; i < baseWeapons.Count; i++)
                    {
                        var baseWeapon = baseWeapons[i];

                        // Every base weapon is paired with every distinct boss; 2 base weapons and
                        // 3 bosses add 6 entries.
                        foreach (var kvp in sampleBosses)
                        {
                            string bossPrefab = kvp.Key;
                            var bossSource = kvp.Value;

                            string bossKey = WeaponAttributesPlugin.GetBossKeyFromItem(bossSource);
                            Recipe dynamicRecipe = GetOrCreateEnchantRecipe(baseWeapon, bossKey, bossPrefab, 1, station);
                            if (dynamicRecipe != null)
                            {
                                // This call goes to the Player prefix, which reads the level and
                                // boss back from the recipe name.
                                bool hasRequirementsStage1 = player.HaveRequirements(dynamicRecipe, false, 1, 1);
                                // The array must match the parameter list of AddRecipeToList in
                                // count and order; a mismatch makes Invoke throw.
                                m_addRecipeToListMethod.Invoke(__instance, new object[] { player, dynamicRecipe, baseWeapon, hasRequirementsStage1 });
                            }
                        }
                    }
                }
            }

            if (isUpgradeTab)
            {
                for (int i = 0; i < enchantedWeapons.Count; i++)
                {
                    var weapon = enchantedWeapons[i];
                    // An upgrade uses the boss stored on the weapon, so no boss item is needed
                    // here and bossPrefab is passed as null; the recipe key then names the boss
                    // key.
                    string bossKey = WeaponAttributesPlugin.GetEnchantBossKey(weapon);
                    if (string.IsNullOrEmpty(bossKey)) continue;

                    int currentLevel = WeaponAttributesPlugin.GetEnchantLevel(weapon);
                    int nextLevel = currentLevel + 1;
                    // Level 4 gives next level 5, the highest offered; anything beyond is skipped.
                    if (nextLevel > 5) continue;

                    Recipe dynamicRecipe = GetOrCreateEnchantRecipe(weapon, bossKey, null, nextLevel, station);
                    if (dynamicRecipe != null)
                    {
                        // Checks the upgrade recipe's cost at the next level.
                        bool hasRequirementsUpgrade = player.HaveRequirements(dynamicRecipe, false, nextLevel, 1);
                        m_addRecipeToListMethod.Invoke(__instance, new object[] { player, dynamicRecipe, weapon, hasRequirementsUpgrade });
                    }
                }
            }
        }
    }
}
