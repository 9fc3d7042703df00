/*
 * Checks how an enchant shows on a bronze sword: the extra elemental damage from GetDamage, the
 * enchant lines that close the item tooltip, and the boss-coloured level in the inventory slot.
 * The constructor gives an unenchanted sword first and then a sword enchanted with yagluth's Fire
 * and Lightning at level 3, so each test compares the two.
 */
using Xunit;

namespace WeaponAttributesMod.Tests
{
    public class DisplayTests : HostTest
    {
        private ItemDrop.ItemData m_sword;
        private ItemDrop.ItemData m_plain;

        public DisplayTests()
        {
            m_plain = Give("SwordBronze");
            m_sword = Give("SwordBronze");
            WeaponAttributesPlugin.SetAttributeEnchant(m_sword, "yagluth", new[] { "Fire", "Lightning" }, 3);
        }

        [Fact]
        public void J11_EnchantAddsDamageInEachAttributeType()
        {
            HitData.DamageTypes damage = m_sword.GetDamage(2, 0f);
            Assert.Equal(41f, damage.m_slash);
            Assert.Equal(15f, damage.m_fire);
            Assert.Equal(15f, damage.m_lightning);
            Assert.Equal(0f, damage.m_spirit);

            // With the split on, level 3 gives 15 to each of the two attributes; with it off, fire
            // alone reads 30. The setting is shared static state, so finally restores it even when
            // the assert fails, or later tests would see it off.
            WeaponAttributesPlugin.DualAttributeSplit.Value = false;
            try
            {
                Assert.Equal(30f, m_sword.GetDamage(2, 0f).m_fire);
            }
            finally
            {
                WeaponAttributesPlugin.DualAttributeSplit.Value = true;
            }

            HitData.DamageTypes plain = m_plain.GetDamage(2, 0f);
            Assert.Equal(41f, plain.m_slash);
            Assert.Equal(0f, plain.m_fire);
        }

        [Fact]
        public void J12_TooltipEndsWithTheEnchantLines()
        {
            string tooltip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(m_sword, 1, false, 0f, 1, true));
            Assert.StartsWith("Sword Bronze\nQuality: <color=orange>1</color>", tooltip);
            Assert.EndsWith("\n<color=#A020F0>◆ Enchantment (Lv.3/5):</color>\n  Fire: <color=#00FFFF>+15</color>\n  Lightning: <color=#00FFFF>+15</color>", tooltip);
            Assert.DoesNotContain("Enchantment", ItemDrop.ItemData.GetTooltip(m_plain, 1, false, 0f, 1, true));
        }

        [Fact]
        public void J13_InventorySlotShowsTheEnchantLevelInTheBossColour()
        {
            // m_sword was given second, so it sits in grid child 1 and shows quality 2 followed by
            // yagluth's colour and +3; the plain sword in child 0 shows only its quality.
            m_sword.m_quality = 2;
            Frame(Gui.gameObject, 1f);
            Assert.Equal("2<color=#F22E9E>+3</color>", Gui.transform.Find("PlayerGrid").GetChild(1).Find("quality").GetComponent<TMPro.TMP_Text>().text);
            Assert.Equal("1", Gui.transform.Find("PlayerGrid").GetChild(0).Find("quality").GetComponent<TMPro.TMP_Text>().text);
        }
    }
}
