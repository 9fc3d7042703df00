/*
 * Harmony postfixes add a weapon-enchantment layer on top of the game's item code, with each patch
 * handing its work to WeaponAttributesPlugin. The damage patch passes the computed damage to the
 * plugin to adjust. The tooltip patch appends one line per enchant attribute. The inventory-grid
 * patch runs after each GUI refresh, maps grid slots to items and rewrites the quality label of
 * enchanted weapons.
 */
using HarmonyLib;
using UnityEngine;
using System.Text;
using System.Collections;
using TMPro;

namespace WeaponAttributesMod
{
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) })]
    public static class Patch_ItemData_GetDamage
    {
        // __result is passed by reference, so ApplyEnchantDamage can change the damage the caller
        // receives.
        public static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            WeaponAttributesPlugin.ApplyEnchantDamage(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class Patch_ItemData_GetTooltip
    {
        public static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null) return;

            string[] attributes = WeaponAttributesPlugin.GetEnchantAttributes(item);
            // Items with no attributes keep the game's tooltip unchanged.
            if (attributes.Length == 0) return;

            int enchantLevel = WeaponAttributesPlugin.GetEnchantLevel(item);
            // One per-attribute value is computed once and shown for every attribute line.
            float perAttrDmg = WeaponAttributesPlugin.GetAttributeDamage(enchantLevel, attributes.Length);

            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("\n<color=#A020F0>◆ Enchantment (Lv.{0}/5):</color>", enchantLevel));
            for (int i = 0; i < attributes.Length; i++)
            {
                string attrName = WeaponAttributesPlugin.GetAttributeNameLocalized(attributes[i]);
                // The {1:0} format rounds to a whole number, so 12.6 shows as +13.
                sb.Append(string.Format("\n  {0}: <color=#00FFFF>+{1:0}</color>", attrName, perAttrDmg));
            }

            __result += sb.ToString();
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    public static class Patch_InventoryGrid_UpdateGui
    {
        /// <summary>
        /// These reflection lookups run once, in the static initializer. If m_elements or m_quality
        /// is not found, the postfix does nothing. A missing m_icon only skips the badge cleanup.
        /// </summary>
        private static System.Reflection.FieldInfo m_elementsField = typeof(InventoryGrid).GetField("m_elements", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private static System.Reflection.FieldInfo m_qualityField = typeof(InventoryElement).GetField("m_quality", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        private static System.Reflection.FieldInfo m_iconField = typeof(InventoryElement).GetField("m_icon", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        private const string OLD_BADGE_NAME = "WeaponAttributes_BossBadge";

        public static void Postfix(InventoryGrid __instance, Player player, ItemDrop.ItemData dragItem)
        {
            if (__instance == null || m_elementsField == null || m_qualityField == null) return;

            Inventory inventory = __instance.GetInventory();
            if (inventory == null) return;

            IList elements = m_elementsField.GetValue(__instance) as IList;
            if (elements == null) return;

            int gridWidth = inventory.GetWidth();
            if (gridWidth <= 0) return;

            for (int i = 0; i < elements.Count; i++)
            {
                object elObj = elements[i];
                if (elObj == null) continue;

                TMP_Text qualityText = m_qualityField.GetValue(elObj) as TMP_Text;

                // The badge check runs for every slot, whether or not it holds an item. Any badge
                // child left on an icon is destroyed on each refresh.
                if (m_iconField != null)
                {
                    UnityEngine.UI.Image iconImg = m_iconField.GetValue(elObj) as UnityEngine.UI.Image;
                    if (iconImg != null)
                    {
                        Transform oldBadge = iconImg.transform.Find(OLD_BADGE_NAME);
                        if (oldBadge != null)
                        {
                            UnityEngine.Object.Destroy(oldBadge.gameObject);
                        }
                    }
                }

                // Elements are read as row-major against the inventory width. With width 8, index
                // 10 maps to x=2, y=1.
                int x = i % gridWidth;
                int y = i / gridWidth;
                ItemDrop.ItemData item = inventory.GetItemAt(x, y);

                if (item != null && WeaponAttributesPlugin.IsWeapon(item))
                {
                    string attrStr = WeaponAttributesPlugin.GetAttributeEnchantString(item);
                    if (!string.IsNullOrEmpty(attrStr) && qualityText != null)
                    {
                        string bossKey = WeaponAttributesPlugin.GetEnchantBossKey(item);
                        // An empty color means no label change, even when the weapon has an
                        // enchant string.
                        string hexColor = WeaponAttributesPlugin.GetBossEnchantColor(bossKey, attrStr);

                        if (!string.IsNullOrEmpty(hexColor))
                        {
                            int baseQuality = item.m_quality;
                            int enchantLevel = WeaponAttributesPlugin.GetEnchantLevel(item);
                            
                            // The label is forced on even if it was inactive or disabled before
                            // this postfix ran.
                            qualityText.gameObject.SetActive(true);
                            qualityText.enabled = true;
                            
                            // Wrapping is turned off and overflow is allowed so the longer label
                            // is not wrapped or cut off inside the slot.
                            qualityText.enableWordWrapping = false;
                            qualityText.overflowMode = TextOverflowModes.Overflow;
                            
                            // For quality 3 at enchant level 2 this gives "3" followed by a
                            // colored "+2".
                            qualityText.text = string.Format("{0}<color={1}>+{2}</color>", baseQuality, hexColor, enchantLevel);
                        }
                    }
                }
            }
        }
    }
}
