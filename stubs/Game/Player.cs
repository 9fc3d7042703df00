// Stand-in for the game's player, message display, localization and world settings (Player,
// MessageHud, Localization, Game), which can't be had here. The player's own requirement check
// is the plain one: the recipe's station and level, and its resources in the inventory.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public class Localization
{
    public static Localization instance { get; internal set; }

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value)
    {
        m_words[key] = value;
    }

    // Replaces each $word that is known; unknown words stay as they are.
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageCenterText;
    public TMP_Text m_messageTopLeftText;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// The icon argument is ignored in this stub, and each top-left message simply replaces the
    /// text shown before it; the game's HUD queues top-left messages and shows the icon beside
    /// them.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (type == MessageType.Center) m_messageCenterText.text = text;
        else m_messageTopLeftText.text = amount > 0 ? text + " x" + amount : text;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly Inventory m_inventory = new Inventory(8, 4);
    private CraftingStation m_currentStation;

    private void Awake()
    {
        m_localPlayer = this;
    }

    public Inventory GetInventory() { return m_inventory; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount)
    {
        if (recipe.m_craftingStation != null)
        {
            CraftingStation station = m_currentStation;
            if (station == null || station.m_name != recipe.m_craftingStation.m_name) return false;
            if (station.GetLevel(true) < System.Math.Max(1, recipe.m_minStationLevel)) return false;
        }
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}
