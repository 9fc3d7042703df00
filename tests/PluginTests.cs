/*
 * Checks the plugin as a whole after start: its setting defaults and the damage they give, that
 * announcing the game's prefabs again neither remakes the table nor adds hammer pieces, the trophy
 * count per level, the inventory helpers, the level clamp in damage, and the boss lookups.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace WeaponAttributesMod.Tests
{
    public class PluginTests : HostTest
    {
        private static List<GameObject> HammerPieces()
        {
            return PrefabManager.Instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>().m_pieces;
        }

        [Fact]
        public void J1_StartBindsSettingsPatchesTheGameAndRegistersTheTableOnce()
        {
            Assert.Equal(10f, WeaponAttributesPlugin.BaseAttributeDamage.Value);
            Assert.True(WeaponAttributesPlugin.DualAttributeSplit.Value);

            ItemDrop.ItemData sword = Give("SwordBronze");
            WeaponAttributesPlugin.SetAttributeEnchant(sword, "moder", new[] { "Frost" }, 2);
            // With BaseAttributeDamage at 10, level 2 gives 20 frost; a single attribute has
            // nothing to split with, unlike the pair in J11.
            Assert.Equal(20f, sword.GetDamage(1, 0f).m_frost);

            GameObject table = CustomEnchantingTable.m_enchantingTablePrefab;
            int pieces = HammerPieces().Count;
            // A second announcement must keep the same table prefab and the same number of hammer
            // pieces, five of which are enchanting pieces.
            GameContent.AnnounceVanillaPrefabs();
            Assert.Same(table, CustomEnchantingTable.m_enchantingTablePrefab);
            Assert.Equal(pieces, HammerPieces().Count);
            Assert.Equal(5, HammerPieces().FindAll(p => p.name.StartsWith("piece_enchant")).Count);
        }

        [Fact]
        public void TrophyCountIsOneAtLevelOneAndRisesWithTheLevel()
        {
            Assert.Equal(1, WeaponAttributesPlugin.GetMobTrophyCountForLevel(1));
            Assert.True(WeaponAttributesPlugin.GetMobTrophyCountForLevel(3) > WeaponAttributesPlugin.GetMobTrophyCountForLevel(2));
            Assert.True(WeaponAttributesPlugin.GetMobTrophyCountForLevel(2) > 1);
        }

        [Fact]
        public void InventoryHelpersCountAndRemoveAcrossStacks()
        {
            Give("TrophyDeer", 2);
            Give("TrophyWolf", 4);
            Give("TrophyDeer", 3);
            Inventory inventory = m_player.GetInventory();

            // The two TrophyDeer given separately count together as 5, and an empty name or a null
            // inventory counts 0.
            Assert.Equal(5, Count("TrophyDeer"));
            Assert.Equal(0, WeaponAttributesPlugin.CountInventoryItem(inventory, ""));
            Assert.Equal(0, WeaponAttributesPlugin.CountInventoryItem(null, "TrophyDeer"));
            Assert.Equal("TrophyWolf", WeaponAttributesPlugin.FindInventoryItem(inventory, "TrophyWolf").m_dropPrefab.name);
            Assert.Null(WeaponAttributesPlugin.FindInventoryItem(inventory, "TrophyGoblin"));

            // Removal returns how many items it took: 4 of the 5, then only the 1 left when 3 are
            // asked for.
            Assert.Equal(4, WeaponAttributesPlugin.RemoveInventoryItem(inventory, "TrophyDeer", 4));
            Assert.Equal(1, Count("TrophyDeer"));
            Assert.Equal(1, WeaponAttributesPlugin.RemoveInventoryItem(inventory, "TrophyDeer", 3));
            Assert.Equal(4, Count("TrophyWolf"));
            // No TrophyDeer is left, so only the wolf item remains.
            Assert.Single(inventory.GetAllItems());
        }

        [Fact]
        public void EnchantLevelIsClampedToOneToFiveForDamage()
        {
            ItemDrop.ItemData bow = Give("Bow");
            WeaponAttributesPlugin.SetAttributeEnchant(bow, "yagluth", new[] { "Fire", "Lightning" }, 9);
            // Level 9 counts as 5: the resulting 50 split over Fire and Lightning gives 25 each.
            Assert.Equal(25f, bow.GetDamage(1, 0f).m_fire);
            bow.m_customData.Remove("WeaponAttributes_Level");
            // With the level key removed, the enchant counts as level 1, giving 5 lightning after
            // the split, and the bow's own pierce stays 22.
            Assert.Equal(5f, bow.GetDamage(1, 0f).m_lightning);
            Assert.Equal(22f, bow.GetDamage(1, 0f).m_pierce);
        }

        [Fact]
        public void BossDataAnswersForBossItemsOnly()
        {
            ItemDrop.ItemData trophy = Give("TrophyDragonQueen");
            ItemDrop.ItemData deer = Give("TrophyDeer");
            Assert.Equal("moder", WeaponAttributesPlugin.GetBossKeyFromItem(trophy));
            Assert.Null(WeaponAttributesPlugin.GetBossKeyFromItem(deer));
            Assert.False(WeaponAttributesPlugin.IsWeapon(trophy));
            Assert.True(WeaponAttributesPlugin.IsWeapon(Give("Bow")));
            Assert.Equal("#F22E9E", WeaponAttributesPlugin.GetBossEnchantColor("yagluth", "Fire,Lightning"));
            // With no boss, the colour comes from the attribute; troll with Blunt has no colour
            // and gives null.
            Assert.Equal("#6BFF1F", WeaponAttributesPlugin.GetBossEnchantColor(null, "Poison"));
            Assert.Null(WeaponAttributesPlugin.GetBossEnchantColor("troll", "Blunt"));
        }
    }
}
