// Stand-in for the game's own content and start-up, which can't be had here: the vanilla items,
// recipes and pieces that the mod clones, probes or lists, the crafting panel's widgets, the
// message display and the local player. The host calls Load, loads the plug-in, then calls
// AnnounceVanillaPrefabs as the game does once its prefabs are ready.
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GameContent
{
    private static readonly string[] s_materials =
    {
        "Wood", "RoundLog", "Stone", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "SurtlingCore", "AncientSeed", "GreydwarfEye",
        "ElderBark", "Ooze", "BoneFragments", "Crystal", "FreezeGland", "Obsidian", "GoblinTotem", "Tar"
    };

    private static readonly string[] s_trophies =
    {
        "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing",
        "TrophyDeer", "TrophyGreydwarfBrute", "TrophyFrostTroll", "TrophyDraugr", "TrophyWolf", "TrophyGoblin"
    };

    private static readonly string[,] s_words =
    {
        { "item_quality", "Quality" }, { "inventory_blunt", "Blunt" }, { "inventory_slash", "Slash" }, { "inventory_pierce", "Pierce" },
        { "inventory_fire", "Fire" }, { "inventory_frost", "Frost" }, { "inventory_lightning", "Lightning" },
        { "inventory_poison", "Poison" }, { "inventory_spirit", "Spirit" }, { "inventory_craftbutton", "Craft" },
        { "inventory_upgradebutton", "Upgrade" }, { "msg_missingrequirement", "Missing requirements" },
        { "msg_toofewstationlevel", "Station level too low" }, { "piece_workbench", "Workbench" },
        { "piece_artisanstation", "Artisan table" }, { "piece_groundtorch_wood", "Standing wood torch" }
    };

    public static void Load()
    {
        Localization.instance = new Localization();
        for (int i = 0; i < s_words.GetLength(0); i++) Localization.instance.AddWord(s_words[i, 0], s_words[i, 1]);

        // The game's prefabs are assets, loaded but not in the world.
        Transform prefabs = new GameObject("_Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        ZNetScene scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();

        foreach (string name in s_materials) AddItem(prefabs, name, ItemDrop.ItemData.ItemType.Material, 1);
        foreach (string name in s_trophies) AddItem(prefabs, name, ItemDrop.ItemData.ItemType.Trophy, 1);
        ItemDrop sword = AddItem(prefabs, "SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 4);
        sword.m_itemData.m_shared.m_damages.m_slash = 35f;
        sword.m_itemData.m_shared.m_damagesPerLevel.m_slash = 6f;
        ItemDrop bow = AddItem(prefabs, "Bow", ItemDrop.ItemData.ItemType.Bow, 4);
        bow.m_itemData.m_shared.m_damages.m_pierce = 22f;
        bow.m_itemData.m_shared.m_damagesPerLevel.m_pierce = 4f;

        Shader standard = Shader.Find("Standard");
        CraftingStation workbench = AddStation(scene, prefabs, "piece_workbench", "workbench_model", standard);
        AddStation(scene, prefabs, "piece_artisanstation", "artisan_model", standard);
        StationExtension ext = AddPiece(scene, prefabs, "piece_workbench_ext1", "ext1_model", standard).AddComponent<StationExtension>();
        ext.m_craftingStation = workbench;

        GameObject torch = AddPiece(scene, prefabs, "piece_groundtorch_wood", "base", standard);
        Transform lit = AddChild(torch.transform, "_enabled");
        // Unity's Shader has no public constructor, so a shader built this way, with its listed
        // properties, exists only in this stub.
        Shader flameShader = new Shader("Particles/Standard Unlit", "_Color", "_TintColor", "_MainTex", "_EmissionColor");
        AddChild(lit, "flames").gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(flameShader) { name = "flame" };
        AddChild(lit, "wood").gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(standard) { name = "wood" };

        GameObject hammerTable = AddChild(prefabs, "_HammerPieceTable").gameObject;
        hammerTable.AddComponent<PieceTable>();
        scene.m_prefabs.Add(hammerTable);

        Recipe swordRecipe = ScriptableObject.CreateInstance<Recipe>();
        swordRecipe.name = "Recipe_SwordBronze";
        swordRecipe.m_item = sword;
        swordRecipe.m_craftingStation = workbench;
        swordRecipe.m_resources = new[] { Requirement(db, "Bronze", 8, 4), Requirement(db, "Wood", 2, 1) };
        db.m_recipes.Add(swordRecipe);

        BuildGui();
        new GameObject("Player").AddComponent<Player>();
    }

    public static void AnnounceVanillaPrefabs()
    {
        Jotunn.Managers.PrefabManager.InvokeOnVanillaPrefabsAvailable();
    }

    private static ItemDrop AddItem(Transform prefabs, string prefabName, ItemDrop.ItemData.ItemType type, int maxQuality)
    {
        ItemDrop drop = AddChild(prefabs, prefabName).gameObject.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        drop.m_itemData.m_shared.m_name = "$item_" + prefabName.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_maxQuality = maxQuality;
        // "TrophyTheElder" reads "Trophy The Elder".
        Localization.instance.AddWord("item_" + prefabName.ToLowerInvariant(), Regex.Replace(prefabName, "(?<=[a-z])(?=[A-Z])", " "));
        ObjectDB.instance.m_items.Add(drop.gameObject);
        return drop;
    }

    // A piece with its solid model (collider and renderer) and its wear states.
    private static GameObject AddPiece(ZNetScene scene, Transform prefabs, string prefabName, string modelName, Shader shader)
    {
        GameObject go = AddChild(prefabs, prefabName).gameObject;
        go.AddComponent<Piece>().m_name = "$" + prefabName;
        Transform model = AddChild(go.transform, modelName);
        model.gameObject.layer = LayerMask.NameToLayer("piece");
        model.gameObject.AddComponent<BoxCollider>();
        model.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader);
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_new = wear.m_worn = wear.m_broken = model.gameObject;
        scene.m_prefabs.Add(go);
        return go;
    }

    // A crafting station: a piece with the station and its trigger area.
    private static CraftingStation AddStation(ZNetScene scene, Transform prefabs, string prefabName, string modelName, Shader shader)
    {
        GameObject go = AddPiece(scene, prefabs, prefabName, modelName, shader);
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = "$" + prefabName;
        Transform area = AddChild(go.transform, "PlayerBase");
        area.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        area.gameObject.AddComponent<EffectArea>();
        return station;
    }

    private static Piece.Requirement Requirement(ObjectDB db, string item, int amount, int amountPerLevel)
    {
        return new Piece.Requirement { m_resItem = db.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = amountPerLevel };
    }

    private static Transform AddChild(Transform parent, string name)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    // The crafting panel, the inventory grid and the message display, as laid out in the game's
    // scene before it wakes.
    private static void BuildGui()
    {
        GameObject gui = new GameObject("_GUI");
        gui.SetActive(false);
        InventoryGui panel = gui.AddComponent<InventoryGui>();
        panel.m_recipeName = InventoryGui.AddWidget<TMP_Text>(gui.transform, "RecipeName");
        panel.m_recipeDecription = InventoryGui.AddWidget<TMP_Text>(gui.transform, "RecipeDescription");
        panel.m_minStationLevelText = InventoryGui.AddWidget<TMP_Text>(gui.transform, "MinStationLevel");
        panel.m_minStationLevelText.color = new Color(1f, 0.8f, 0.35f, 1f);
        panel.m_minStationLevelIcon = InventoryGui.AddWidget<Image>(gui.transform, "MinStationLevelIcon");
        panel.m_itemCraftType = InventoryGui.AddWidget<TMP_Text>(gui.transform, "ItemCraftType");
        panel.m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < panel.m_recipeRequirementList.Length; i++)
        {
            Transform row = AddChild(gui.transform, "Requirement" + i);
            InventoryGui.AddWidget<TMP_Text>(row, "res_name");
            InventoryGui.AddWidget<TMP_Text>(row, "res_amount");
            panel.m_recipeRequirementList[i] = row.gameObject;
        }
        panel.m_craftButton = InventoryGui.AddWidget<Button>(gui.transform, "CraftButton");
        panel.m_craftButton.gameObject.AddComponent<UITooltip>();
        InventoryGui.AddWidget<TMP_Text>(panel.m_craftButton.transform, "Text");
        panel.m_recipeListRoot = AddChild(gui.transform, "RecipeList");
        panel.m_playerGrid = InventoryGui.AddWidget<InventoryGrid>(gui.transform, "PlayerGrid");
        gui.SetActive(true);

        GameObject hud = new GameObject("_Hud");
        hud.SetActive(false);
        MessageHud messages = hud.AddComponent<MessageHud>();
        messages.m_messageCenterText = InventoryGui.AddWidget<TMP_Text>(hud.transform, "CenterText");
        messages.m_messageTopLeftText = InventoryGui.AddWidget<TMP_Text>(hud.transform, "TopLeftText");
        hud.SetActive(true);
    }
}
