// Stand-in for the game's crafting panel and inventory grid (InventoryGui, InventoryGrid,
// InventoryElement, UITooltip), which can't be had here. It keeps the game's flow: the panel lists
// the recipes of the station in use, the chosen row fills the recipe panel each frame, the craft
// button starts a timer and DoCrafting runs once it passes the craft duration.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UITooltip : MonoBehaviour
{
    public string m_text = "";

    // The stand-in draws no tooltip window, so there is none to hide.
    public static void HideTooltip()
    {
    }
}

public class InventoryElement
{
    public GameObject m_go;
    public Vector2i m_pos;
    public Image m_icon;
    public TMP_Text m_quality;
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() { return m_inventory; }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // One element per slot, row by row. Each shows its item's icon, and the quality of an item
    // whose quality can rise; the item being dragged is not shown in its slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements) Object.Destroy(old.m_go);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    InventoryElement e = new InventoryElement { m_go = new GameObject("slot"), m_pos = new Vector2i(x, y) };
                    e.m_go.transform.SetParent(transform, false);
                    e.m_icon = InventoryGui.AddWidget<Image>(e.m_go.transform, "icon");
                    e.m_quality = InventoryGui.AddWidget<TMP_Text>(e.m_go.transform, "quality");
                    m_elements.Add(e);
                }
            }
        }
        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            bool shown = item != null && item != dragItem;
            e.m_icon.enabled = shown;
            bool hasQuality = shown && item.m_shared.m_maxQuality > 1;
            e.m_quality.gameObject.SetActive(hasQuality);
            if (hasQuality) e.m_quality.text = item.m_quality.ToString();
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public class RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, GameObject interfaceElement)
        {
            Recipe = recipe;
            ItemData = itemData;
            InterfaceElement = interfaceElement;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
    }

    public static InventoryGui instance;

    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_minStationLevelText;
    public Image m_minStationLevelIcon;
    public TMP_Text m_itemCraftType;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public Button m_craftButton;
    public GameObject CraftingVibration;
    public EffectList m_craftItemEffects = new EffectList();
    public Transform m_recipeListRoot;
    public InventoryGrid m_playerGrid;
    public float m_craftDuration = 2f;
    public readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    private RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private int m_craftVariant;
    private bool m_multiCrafting;
    private bool m_touchMultiCrafting;
    private float m_craftTimer = -1f;
    private Color m_minStationLevelBasecolor;
    private bool m_upgradeTab;

    // The panel's widgets are set before it wakes, as in the game's scene.
    private void Awake()
    {
        instance = this;
        m_minStationLevelBasecolor = m_minStationLevelText.color;
    }

    // Each frame the game refreshes the recipe panel and the player's inventory grid.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        UpdateRecipe(player, Time.deltaTime);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
    }

    internal static T AddWidget<T>(Transform parent, string name) where T : Component, new()
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    public void Show() { m_upgradeTab = false; UpdateCraftingPanel(true); }
    public void OnTabCraftPressed() { m_upgradeTab = false; UpdateCraftingPanel(false); }
    public void OnTabUpgradePressed() { m_upgradeTab = true; UpdateCraftingPanel(false); }
    public bool InCraftTab() { return !m_upgradeTab; }
    public bool InUpradeTab() { return m_upgradeTab; }
    public void SelectRecipe(int index) { m_selectedRecipe = m_availableRecipes[index]; }

    // Lists the enabled recipes made at the station in use (or at none, without a station).
    private void UpdateCraftingPanel(bool focusView)
    {
        CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
        List<Recipe> recipes = ObjectDB.instance.m_recipes.FindAll(r => r.m_enabled && r.m_item != null &&
            (station == null ? r.m_craftingStation == null : r.m_craftingStation != null && r.m_craftingStation.m_name == station.m_name));
        UpdateRecipeList(recipes);
    }

    // Crafting tab: one row per recipe. Upgrade tab: one row per carried item that a recipe makes
    // and that can rise in quality. The chosen row stays chosen while it is listed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (RecipeDataPair row in m_availableRecipes) Object.Destroy(row.InterfaceElement);
        m_availableRecipes.Clear();
        if (InCraftTab())
        {
            foreach (Recipe recipe in recipes) AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1, 1));
        }
        else
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_quality >= item.m_shared.m_maxQuality) continue;
                Recipe recipe = recipes.Find(r => r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
                if (recipe != null) AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1, 1));
            }
        }
        RecipeDataPair selected = m_selectedRecipe;
        m_selectedRecipe = selected == null ? null : m_availableRecipes.Find(r => r.Recipe == selected.Recipe && r.ItemData == selected.ItemData);
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = new GameObject("RecipeElement");
        element.transform.SetParent(m_recipeListRoot, false);
        TMP_Text name = AddWidget<TMP_Text>(element.transform, "name");
        name.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        name.color = canCraft ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f);
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element));
    }

    // Advances a running craft, then fills the recipe panel for the chosen row.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += dt;
            if (m_craftTimer > m_craftDuration)
            {
                DoCrafting(player);
                m_craftTimer = m_multiCrafting || m_touchMultiCrafting ? 0f : -1f;
            }
        }
        if (m_selectedRecipe == null) return;

        Recipe recipe = m_selectedRecipe.Recipe;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        ItemDrop.ItemData shown = item ?? recipe.m_item.m_itemData;
        int quality = item != null ? item.m_quality + 1 : 1;
        m_recipeName.text = Localization.instance.Localize(shown.m_shared.m_name);
        m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(shown, quality, true, Game.m_worldLevel, -1, false));

        int minLevel = System.Math.Max(1, recipe.m_minStationLevel);
        CraftingStation station = player.GetCurrentCraftingStation();
        m_minStationLevelIcon.gameObject.SetActive(recipe.m_craftingStation != null);
        m_minStationLevelText.text = minLevel.ToString();
        m_minStationLevelText.color = station != null && station.GetLevel(true) >= minLevel ? m_minStationLevelBasecolor : Color.red;

        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Transform row = m_recipeRequirementList[i].transform;
            if (i < recipe.m_resources.Length) SetupRequirement(row, recipe.m_resources[i], player, true, quality, 1);
            else HideRequirement(row);
        }

        bool canCraft = player.HaveRequirements(recipe, false, quality, 1);
        m_craftButton.interactable = canCraft;
        m_craftButton.GetComponentInChildren<TMP_Text>().text = Localization.instance.Localize(item != null ? "$inventory_upgradebutton" : "$inventory_craftbutton");
        m_craftButton.GetComponent<UITooltip>().m_text = canCraft ? "" : Localization.instance.Localize("$msg_missingrequirement");
    }

    // Shows a requirement row: the item's name and the amount, red while the player has too few.
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (req.m_resItem == null)
        {
            HideRequirement(elementRoot);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        string itemName = req.m_resItem.m_itemData.m_shared.m_name;
        int amount = req.GetAmount(quality) * craftMultiplier;
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(itemName);
        TMP_Text amountText = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        amountText.text = amount.ToString();
        amountText.color = player.GetInventory().CountItems(itemName) < amount ? Color.red : Color.white;
        return true;
    }

    public static void HideRequirement(Transform elementRoot)
    {
        elementRoot.gameObject.SetActive(false);
    }

    // Starts the craft timer for the chosen row when the player has what it needs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        if (m_selectedRecipe == null) return;
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        if (!player.HaveRequirements(m_selectedRecipe.Recipe, false, item != null ? item.m_quality + 1 : 1, 1))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = item;
        m_craftVariant = 0;
        m_multiCrafting = false;
        m_touchMultiCrafting = false;
        m_craftTimer = 0f;
    }

    // Takes the recipe's resources and makes the item; an upgrade replaces the old item, in its
    // slot, by a new one a quality higher.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        Inventory inventory = player.GetInventory();
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, 1)) return;
        if (m_craftUpgradeItem != null && !inventory.GetAllItems().Contains(m_craftUpgradeItem)) return;

        Vector2i position = new Vector2i(-1, -1);
        if (m_craftUpgradeItem != null)
        {
            position = m_craftUpgradeItem.m_gridPos;
            inventory.RemoveItem(m_craftUpgradeItem, m_craftUpgradeItem.m_stack);
        }
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
        {
            if (req.m_resItem != null) inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality));
        }
        inventory.AddItem(m_craftRecipe.m_item.name, m_craftRecipe.m_amount, quality, m_craftVariant, 0L, "", position, false, false, false);
        UpdateCraftingPanel(false);
    }
}
