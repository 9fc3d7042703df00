using HarmonyLib;

namespace WeaponAttributesMod
{
    // Патч Harmony для метода Player.HaveRequirements
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
    public static class Patch_Player_HaveRequirements
    {
        // Для наших рецептов префикс сработает ВМЕСТО оригинального метода HaveRequirements в Player.cs
        public static bool Prefix(Recipe recipe, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            // Если рецепт не из нашего мода - пропускаем оригинальный метод
            if (!Patch_InventoryGui_UpdateRecipeList.IsOurRecipe(recipe))
            {
                return true; // true = вызывать оригинальный метод
            }

            // Если это наш рецепт, смотрим на своего игрока
            Player player = Player.m_localPlayer;
            // For enchant recipes discover, qualityLevel and amount are ignored; everything is
            // read from the recipe name and the local player.
            if (player == null)
            {
                __result = false;
                return false; // false = оригинальный метод вызываться НЕ БУДЕТ
            }

            int targetLevel = Patch_InventoryGui_UpdateRecipeList.GetTargetLevelFromRecipe(recipe);
            string bossKey = Patch_InventoryGui_UpdateRecipeList.GetBossKeyFromRecipe(recipe);

            if (string.IsNullOrEmpty(bossKey))
            {
                __result = false;
                return false;
            }

            // Проверка уровня наковальни
            CraftingStation station = player.GetCurrentCraftingStation();
            // No station counts as level 0, so any target level of 1 or more fails.
            int currentStationLevel = station != null ? station.GetLevel(true) : 0;
            
            if (currentStationLevel < targetLevel)
            {
                __result = false; // Накавальня не того уровня
                return false;
            }

            Inventory inventory = player.GetInventory();

            // Levels at or below 1, including malformed names that parse to 1, need one boss item
            // plus one trophy. This only reports availability and removes nothing.
            if (targetLevel <= 1)
            {
                // Этап I (первое зачарование)
                // Стоимость: трофей босса + трофей моба этого босса
                string bossPrefab = Patch_InventoryGui_UpdateRecipeList.GetBossPrefabFromRecipe(recipe);
                // A boss prefab that can't be resolved from the name fails the check outright.
                if (string.IsNullOrEmpty(bossPrefab) || WeaponAttributesPlugin.CountInventoryItem(inventory, bossPrefab) < 1)
                {
                    __result = false;
                    return false;
                }

                string trophyPrefab = WeaponAttributesPlugin.GetMobTrophyPrefab(bossKey);
                int trophyCount = WeaponAttributesPlugin.CountInventoryItem(inventory, trophyPrefab);

                // Поддержка TrophyFrostTroll как замены TrophyGreydwarfBrute
                if (string.Equals(bossKey, "elder", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Both trophy kinds are summed, e.g. 1 + 1 = 2 meets a requirement of 2.
                    trophyCount += WeaponAttributesPlugin.CountInventoryItem(inventory, "TrophyFrostTroll");
                }

                __result = trophyCount >= 1;
                return false;
            }
            else
            {
                // Этапы II-V
                // Стоимость: Только трофеи убитых боссов
                int requiredTrophyCount = WeaponAttributesPlugin.GetMobTrophyCountForLevel(targetLevel);
                string trophyPrefab = WeaponAttributesPlugin.GetMobTrophyPrefab(bossKey);
                
                int trophyCount = WeaponAttributesPlugin.CountInventoryItem(inventory, trophyPrefab);
                
                // Поддержка TrophyFrostTroll как замены TrophyGreydwarfBrute
                if (string.Equals(bossKey, "elder", System.StringComparison.OrdinalIgnoreCase))
                {
                    trophyCount += WeaponAttributesPlugin.CountInventoryItem(inventory, "TrophyFrostTroll");
                }

                __result = trophyCount >= requiredTrophyCount;
                return false;
            }
        }
    }
}
