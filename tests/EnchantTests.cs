/*
 * Drives the enchanting table through the game's crafting panel: which enchant rows appear on each
 * tab, what their requirements check, what the panel and craft button show, and what crafting does
 * to the weapon and the trophies. Craft-tab rows are named Recipe_Enchant_<weapon>__<boss
 * trophy>__lvl1 and upgrade-tab rows Recipe_Enchant_<weapon>__<boss key>__lvl<next level>, and the
 * helpers find rows by those names. The DoCrafting helper calls the game's private method
 * directly, so tests that use it skip the button and the craft timer, while J8 and J10 go through
 * the button instead.
 */
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

namespace WeaponAttributesMod.Tests
{
    public class EnchantTests : HostTest
    {
        // Places the table with the given extensions beside it and opens its crafting panel.
        private CraftingStation UseTable(params string[] extensions)
        {
            CraftingStation table = Place("piece_enchanting_table", Vector3.zero).GetComponent<CraftingStation>();
            // Extensions go along x at 2, 3, 4 and so on, beside the table at the origin; J6 shows
            // that a table placed far from them does not reach the upgrade's station level.
            for (int i = 0; i < extensions.Length; i++) Place(extensions[i], new Vector3(2f + i, 0f, 0f));
            Assert.True(table.Interact(m_player));
            return table;
        }

        private static string[] RowNames()
        {
            return Gui.m_availableRecipes.Select(r => r.Recipe.name).ToArray();
        }

        private static Recipe Row(string name)
        {
            // Single throws when no row, or more than one row, has the name, so a missing row
            // fails the test here.
            return Gui.m_availableRecipes.Single(r => r.Recipe.name == name).Recipe;
        }

        private static string Text(string path)
        {
            return Gui.transform.Find(path).GetComponent<TMP_Text>().text;
        }

        private static string CenterMessage()
        {
            return MessageHud.instance.m_messageCenterText.text;
        }

        // The game's DoCrafting for a recipe already started on a weapon.
        private void DoCrafting(Recipe recipe, ItemDrop.ItemData weapon)
        {
            // DoCrafting is invoked with only the player, so the recipe and the weapon it acts on
            // are put in these two private fields first.
            SetField(Gui, "m_craftRecipe", recipe);
            SetField(Gui, "m_craftUpgradeItem", weapon);
            typeof(InventoryGui).GetMethod("DoCrafting", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Gui, new object[] { m_player });
        }

        private static ItemDrop.ItemData Enchanted(ItemDrop.ItemData weapon, string bossKey, int level)
        {
            // The attributes come from BossKeyAttributesMap, so each boss gives its own, such as
            // yagluth's Fire and Lightning.
            WeaponAttributesPlugin.SetAttributeEnchant(weapon, bossKey, WeaponAttributesPlugin.BossKeyAttributesMap[bossKey], level);
            return weapon;
        }

        [Fact]
        public void J5_TableListsEnchantRowsOnItsTabsAndOtherStationsNone()
        {
            Give("SwordBronze");
            Give("Bow");
            Give("TrophyTheElder");
            Give("TrophyGoblinKing", 2);
            Enchanted(Give("SwordBronze"), "elder", 2);
            Enchanted(Give("Bow"), "moder", 5);
            UseTable();

            // Craft-tab rows pair each unenchanted weapon with each boss trophy carried: the plain
            // sword and the plain bow each get an Elder row and a Goblin King row, with the sword
            // first. The enchanted weapons add none here.
            Assert.Equal(new[]
            {
                "Recipe_Enchant_SwordBronze__TrophyTheElder__lvl1", "Recipe_Enchant_SwordBronze__TrophyGoblinKing__lvl1",
                "Recipe_Enchant_Bow__TrophyTheElder__lvl1", "Recipe_Enchant_Bow__TrophyGoblinKing__lvl1"
            }, RowNames());
            Gui.OnTabUpgradePressed();
            // Upgrade rows name the next level: the sword at elder 2 gives lvl3, while the bow at
            // moder 5 gives no row, 5 being the top level.
            Assert.Equal(new[] { "Recipe_Enchant_SwordBronze__elder__lvl3" }, RowNames());

            // A workbench one unit away lists no enchant rows on either tab, so the rows belong to
            // the enchanting table alone.
            Assert.True(Place("piece_workbench", new Vector3(0f, 0f, 1f)).GetComponent<CraftingStation>().Interact(m_player));
            Assert.DoesNotContain(RowNames(), n => n.StartsWith("Recipe_Enchant_"));
            Gui.OnTabUpgradePressed();
            Assert.DoesNotContain(RowNames(), n => n.StartsWith("Recipe_Enchant_"));
        }

        [Fact]
        public void J6_RequirementsNeedTheStationLevelTheBossItemAndTheMobTrophies()
        {
            Give("SwordBronze");
            Enchanted(Give("Bow"), "elder", 1);
            ItemDrop.ItemData boss = Give("TrophyTheElder");
            UseTable("piece_enchant_ext_elder");
            Recipe enchant = Row("Recipe_Enchant_SwordBronze__TrophyTheElder__lvl1");
            Gui.OnTabUpgradePressed();
            Recipe upgrade = Row("Recipe_Enchant_Bow__elder__lvl2");

            // The first enchant needs a mob trophy as well as the boss trophy: with only
            // TrophyTheElder it fails, and one TrophyFrostTroll makes it pass.
            Assert.False(m_player.HaveRequirements(enchant, false, 1, 1));
            Give("TrophyFrostTroll");
            Assert.True(m_player.HaveRequirements(enchant, false, 1, 1));
            // The upgrade to level 2 still fails with one mob trophy and passes once a
            // TrophyGreydwarfBrute makes two, since the trophy count rises above one after level
            // 1.
            Assert.False(m_player.HaveRequirements(upgrade, false, 2, 1));
            Give("TrophyGreydwarfBrute");
            Assert.True(m_player.HaveRequirements(upgrade, false, 2, 1));
            // Removing TrophyTheElder makes the first enchant fail again, because the boss trophy
            // is part of its requirements.
            m_player.GetInventory().RemoveItem(boss, 1);
            Assert.False(m_player.HaveRequirements(enchant, false, 1, 1));

            // This second table, 50 units away, has no extension beside it, so at that station the
            // level 2 upgrade fails on station level even though its trophies are held.
            m_player.SetCraftingStation(Place("piece_enchanting_table", new Vector3(50f, 0f, 0f)).GetComponent<CraftingStation>());
            Assert.False(m_player.HaveRequirements(upgrade, false, 2, 1));

            // A vanilla recipe still fails at the enchanting table with its Bronze and Wood held,
            // and passes at a workbench, so the enchanting table does not count as the station for
            // other recipes.
            Recipe vanilla = ObjectDB.instance.m_recipes[0];
            Give("Bronze", 8);
            Give("Wood", 2);
            Assert.False(m_player.HaveRequirements(vanilla, false, 1, 1));
            m_player.SetCraftingStation(Place("piece_workbench", new Vector3(-50f, 0f, 0f)).GetComponent<CraftingStation>());
            Assert.True(m_player.HaveRequirements(vanilla, false, 1, 1));
        }

        [Fact]
        public void J7_PanelShowsTheEnchantItsStatsRowsAndButtonState()
        {
            Give("SwordBronze");
            Give("TrophyTheElder");
            Give("TrophyGreydwarfBrute");
            Enchanted(Give("Bow"), "yagluth", 1);
            UseTable();
            Gui.SelectRecipe(0);
            Frame(Gui.gameObject, 1f);

            // Row 0 on the craft tab is the sword with TrophyTheElder; the description gives the
            // sword's own stats first and then what level 1 would add, which is Spirit +10 for
            // elder.
            Assert.Equal("Enchant: Sword Bronze (Trophy The Elder)", Gui.m_recipeName.text);
            Assert.StartsWith("Quality: <color=orange>1</color>\nSlash: <color=orange>35</color>", Gui.m_recipeDecription.text);
            Assert.Contains("Enchant stats (Level 1/5):</color>\n  Spirit: <color=#00FFFF>+10</color>", Gui.m_recipeDecription.text);
            Assert.Equal("1", Gui.m_minStationLevelText.text);
            // This is the colour when the table's level is met; the upgrade panel below, where it
            // is not met, shows a different one.
            Assert.Equal(new Color(1f, 0.8f, 0.35f, 1f), Gui.m_minStationLevelText.color);
            Assert.Equal("Enchantment", Gui.m_itemCraftType.text);
            Assert.Equal("Trophy The Elder", Text("Requirement0/res_name"));
            Assert.Equal("Trophy Greydwarf Brute", Text("Requirement1/res_name"));
            Assert.Equal("1", Text("Requirement1/res_amount"));
            // Only two requirement rows are filled, the boss trophy and one mob trophy, so the
            // third is hidden.
            Assert.False(Gui.m_recipeRequirementList[2].activeSelf);
            Assert.True(Gui.m_craftButton.interactable);
            Assert.Equal("Craft", Text("CraftButton/Text"));

            Gui.OnTabUpgradePressed();
            Gui.SelectRecipe(0);
            Frame(Gui.gameObject, 1f);
            // Upgrade tab row 0 is the bow at yagluth 1 going to level 2: Fire and Lightning show
            // +10 each, and level 2 needs station level 2, which this table, with no extension,
            // does not have.
            Assert.Equal("Upgrade Enchant: Bow (+2)", Gui.m_recipeName.text);
            Assert.Contains("Fire: <color=#00FFFF>+10</color>\n  Lightning: <color=#00FFFF>+10</color>", Gui.m_recipeDecription.text);
            Assert.Equal("2", Gui.m_minStationLevelText.text);
            Assert.NotEqual(new Color(1f, 0.8f, 0.35f, 1f), Gui.m_minStationLevelText.color);
            // An upgrade lists only the mob trophies, two Trophy Goblin for level 2, and no boss
            // trophy, so the second row is hidden.
            Assert.Equal("Trophy Goblin", Text("Requirement0/res_name"));
            Assert.Equal("2", Text("Requirement0/res_amount"));
            Assert.False(Gui.m_recipeRequirementList[1].activeSelf);
            // The level shortfall disables the button and puts the reason in its tooltip.
            Assert.False(Gui.m_craftButton.interactable);
            Assert.Equal("Upgrade", Text("CraftButton/Text"));
            Assert.Equal("Station level too low", Gui.m_craftButton.GetComponent<UITooltip>().m_text);
        }

        [Fact]
        public void J8_CraftButtonRefusesWithAMessageOrStartsTheTimedEnchant()
        {
            ItemDrop.ItemData bow = Enchanted(Give("Bow"), "eikthyr", 1);
            ItemDrop.ItemData sword = Give("SwordBronze");
            Give("TrophyEikthyr");
            UseTable();
            Gui.OnTabUpgradePressed();
            Gui.SelectRecipe(0);
            // The upgrade tab's row is the bow going to level 2, which needs station level 2; the
            // press is refused with a message and m_craftTimer stays -1, so no craft starts.
            Gui.OnCraftPressed();
            Assert.Equal("Station level too low", CenterMessage());
            Assert.Equal(-1f, (float)Field(Gui, "m_craftTimer"));

            Gui.OnTabCraftPressed();
            Gui.SelectRecipe(0);
            // The craft tab's row is the sword with TrophyEikthyr; without a mob trophy this press
            // is refused too.
            Gui.OnCraftPressed();
            Assert.Equal("Missing requirements", CenterMessage());
            Assert.Equal(-1f, (float)Field(Gui, "m_craftTimer"));

            Give("TrophyDeer");
            // With TrophyDeer held, the press starts the craft: m_craftTimer becomes 0 and the
            // enchant waits on it.
            Gui.OnCraftPressed();
            Assert.Equal(0f, (float)Field(Gui, "m_craftTimer"));
            // The first advance leaves the level at 0 and the second sets it to 1, so the enchant
            // lands only when the craft finishes; the bow keeps its own level 1.
            Frame(Gui.gameObject, 1f, 1f);
            Assert.Equal(0, WeaponAttributesPlugin.GetEnchantLevel(sword));
            Frame(Gui.gameObject, 2.5f, 1.5f);
            Assert.Equal(1, WeaponAttributesPlugin.GetEnchantLevel(sword));
            Assert.Equal("Weapon Sword Bronze enchanted!", CenterMessage());
            Assert.Equal(1, WeaponAttributesPlugin.GetEnchantLevel(bow));
        }

        [Fact]
        public void J9_EnchantAndUpgradeTakeTheirTrophiesAndStampTheWeapon()
        {
            ItemDrop.ItemData sword = Give("SwordBronze");
            ItemDrop.ItemData bow = Give("Bow");
            Give("TrophyTheElder", 2);
            Give("TrophyGreydwarfBrute", 2);
            Give("TrophyFrostTroll", 2);
            UseTable("piece_enchant_ext_elder");
            Recipe enchant = Row("Recipe_Enchant_SwordBronze__TrophyTheElder__lvl1");
            int items = m_player.GetInventory().GetAllItems().Count;

            // The enchant takes one TrophyTheElder and one TrophyGreydwarfBrute, each stack going
            // from 2 to 1, and stamps elder's Spirit at level 1.
            DoCrafting(enchant, sword);
            Assert.Equal("Spirit", WeaponAttributesPlugin.GetAttributeEnchantString(sword));
            Assert.Equal("elder", WeaponAttributesPlugin.GetEnchantBossKey(sword));
            Assert.Equal(1, WeaponAttributesPlugin.GetEnchantLevel(sword));
            Assert.Equal(1, Count("TrophyTheElder"));
            Assert.Equal(1, Count("TrophyGreydwarfBrute"));
            Assert.Equal("Weapon Sword Bronze enchanted!", CenterMessage());

            // A second enchant on the same sword is refused with a message and takes no trophies.
            DoCrafting(enchant, sword);
            Assert.Equal("Weapon is already enchanted!", CenterMessage());
            Assert.Equal(1, Count("TrophyTheElder"));

            Gui.OnTabUpgradePressed();
            Recipe upgrade = Row("Recipe_Enchant_SwordBronze__elder__lvl2");
            // The level 2 upgrade refuses the bow, which has no enchant at level 1, and leaves it
            // at 0.
            DoCrafting(upgrade, bow);
            Assert.Equal("Weapon is not ready for this upgrade level!", CenterMessage());
            Assert.Equal(0, WeaponAttributesPlugin.GetEnchantLevel(bow));

            // On the sword, the upgrade takes two mob trophies: the last TrophyGreydwarfBrute and
            // one TrophyFrostTroll. The emptied Brute stack accounts for the one item fewer than
            // before the enchant, and the other stacks keep one each.
            DoCrafting(upgrade, sword);
            Assert.Equal(2, WeaponAttributesPlugin.GetEnchantLevel(sword));
            Assert.Equal(0, Count("TrophyGreydwarfBrute"));
            Assert.Equal(1, Count("TrophyFrostTroll"));
            Assert.Equal("Weapon Sword Bronze enchant upgraded to Lv.2!", CenterMessage());
            Assert.Equal(items - 1, m_player.GetInventory().GetAllItems().Count);
        }

        [Fact]
        public void J10_NormalUpgradeKeepsTheEnchantOnTheNewItem()
        {
            ItemDrop.ItemData sword = Enchanted(Give("SwordBronze"), "bonemass", 3);
            Give("Bronze", 4);
            Give("Wood");
            Assert.True(Place("piece_workbench", Vector3.zero).GetComponent<CraftingStation>().Interact(m_player));
            Gui.OnTabUpgradePressed();
            Gui.SelectRecipe(0);
            // Row 0 on the workbench's upgrade tab is the sword's ordinary quality upgrade; the
            // press starts the timed craft and Frame lets it finish.
            Gui.OnCraftPressed();
            Frame(Gui.gameObject, 3f, 3f);

            // The game replaces the weapon with a new item and uses up the Bronze and Wood, so the
            // enchant has to be carried over to the new item; the pending m_upgradingEnchant is
            // cleared afterwards.
            ItemDrop.ItemData upgraded = m_player.GetInventory().GetAllItems().Single();
            Assert.NotSame(sword, upgraded);
            Assert.Equal(2, upgraded.m_quality);
            Assert.Equal("Poison", WeaponAttributesPlugin.GetAttributeEnchantString(upgraded));
            Assert.Equal("bonemass", WeaponAttributesPlugin.GetEnchantBossKey(upgraded));
            Assert.Equal(3, WeaponAttributesPlugin.GetEnchantLevel(upgraded));
            Assert.Null(WeaponAttributesPlugin.m_upgradingEnchant);
        }

        [Fact]
        public void RecipeNamesGiveLevelBossKeyAndBossPrefab()
        {
            // These recipes are built from a name alone, to show that the helpers read only the
            // name.
            Recipe Named(string name)
            {
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = name;
                return recipe;
            }

            Recipe first = Named("Recipe_Enchant_Bow__TrophyDragonQueen__lvl1");
            Recipe upgrade = Named("Recipe_Enchant_Bow__moder__lvl4");
            Recipe custom = Named("Recipe_Enchant_Bow__Troll__lvlX");
            // A level that does not parse, as in lvlX, or a name without the enchant parts, gives
            // 1.
            Assert.Equal(4, Patch_InventoryGui_UpdateRecipeList.GetTargetLevelFromRecipe(upgrade));
            Assert.Equal(1, Patch_InventoryGui_UpdateRecipeList.GetTargetLevelFromRecipe(custom));
            Assert.Equal(1, Patch_InventoryGui_UpdateRecipeList.GetTargetLevelFromRecipe(Named("Recipe_Bow")));
            // The boss part may be a trophy prefab, which is turned into its key
            // (TrophyDragonQueen gives moder), or a key itself, which is lowercased (Troll gives
            // troll); a name with no boss part gives null.
            Assert.Equal("moder", Patch_InventoryGui_UpdateRecipeList.GetBossKeyFromRecipe(first));
            Assert.Equal("moder", Patch_InventoryGui_UpdateRecipeList.GetBossKeyFromRecipe(upgrade));
            Assert.Equal("troll", Patch_InventoryGui_UpdateRecipeList.GetBossKeyFromRecipe(custom));
            Assert.Null(Patch_InventoryGui_UpdateRecipeList.GetBossKeyFromRecipe(Named("Recipe_Enchant_Bow")));
            // The prefab is found from either form, and troll gives null.
            Assert.Equal("TrophyDragonQueen", Patch_InventoryGui_UpdateRecipeList.GetBossPrefabFromRecipe(first));
            Assert.Equal("TrophyDragonQueen", Patch_InventoryGui_UpdateRecipeList.GetBossPrefabFromRecipe(upgrade));
            Assert.Null(Patch_InventoryGui_UpdateRecipeList.GetBossPrefabFromRecipe(custom));
            Assert.False(Patch_InventoryGui_UpdateRecipeList.IsOurRecipe(Named("Recipe_Bow")));
        }

        [Fact]
        public void DoCraftingPostfixGivesAPendingEnchantToOneUnenchantedItemOfTheRecipe()
        {
            ItemDrop.ItemData bow = Give("Bow");
            ItemDrop.ItemData enchanted = Enchanted(Give("SwordBronze"), "moder", 2);
            ItemDrop.ItemData plain = Give("SwordBronze");
            ItemDrop.ItemData other = Give("SwordBronze");
            // m_recipes[0] is taken as the craft just done; the pending enchant sits in the
            // plugin's static m_upgrading fields, with the level held as a string.
            SetField(Gui, "m_craftRecipe", ObjectDB.instance.m_recipes[0]);
            WeaponAttributesPlugin.m_upgradingEnchant = "Frost";
            WeaponAttributesPlugin.m_upgradingBoss = "moder";
            WeaponAttributesPlugin.m_upgradingLevel = "2";

            Patch_InventoryGui_DoCrafting.Postfix(Gui, m_player);
            // Of the swords, enchanted already has an enchant and plain is the first one without,
            // so only plain gets moder level 2; other and the bow get nothing.
            Assert.Equal(2, WeaponAttributesPlugin.GetEnchantLevel(plain));
            Assert.Equal("moder", WeaponAttributesPlugin.GetEnchantBossKey(plain));
            Assert.Null(WeaponAttributesPlugin.GetAttributeEnchantString(other));
            Assert.Null(WeaponAttributesPlugin.GetAttributeEnchantString(bow));
            Assert.Null(WeaponAttributesPlugin.m_upgradingEnchant);

            // The first call cleared the pending enchant, so a second call stamps nothing even
            // though other is still unenchanted.
            Patch_InventoryGui_DoCrafting.Postfix(Gui, m_player);
            Assert.Null(WeaponAttributesPlugin.GetAttributeEnchantString(other));
        }
    }
}
