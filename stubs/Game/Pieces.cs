// Stand-in for the game's building classes (Piece, PieceTable, CraftingStation, StationExtension,
// WearNTear, EffectArea, EffectList, ZNetScene), which can't be had here. A station's level is
// counted from the extensions placed near it; placing a piece is Object.Instantiate of its prefab.
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // The amount to craft at quality 1, or to upgrade to a higher quality.
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
}

public class EffectArea : MonoBehaviour
{
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    // Places one instance of each effect prefab at the given spot.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID ownerId = default(ZDOID))
    {
        GameObject[] made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < made.Length; i++)
        {
            made[i] = Object.Instantiate(m_effectPrefabs[i], basePos, baseRot);
            made[i].transform.localScale = Vector3.one * scale;
            if (baseParent != null) made[i].transform.SetParent(baseParent, true);
        }
        return made;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_useDistance = 2f;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();

    // 1, plus one for each kind of extension placed for a station of this name within the
    // extension's reach. A second extension of the same kind adds nothing.
    public int GetLevel(bool checkExtensions = true)
    {
        int level = 1;
        if (!checkExtensions) return level;
        HashSet<string> kinds = new HashSet<string>();
        foreach (StationExtension ext in StationExtension.GetPlaced())
        {
            if (ext.m_craftingStation == null || ext.m_craftingStation.m_name != m_name) continue;
            if (Vector3.Distance(ext.transform.position, transform.position) > ext.m_maxStationDistance) continue;
            if (kinds.Add(ext.name)) level++;
        }
        return level;
    }

    // The player uses the station: within reach, it becomes the player's station and the
    // crafting panel opens on it.
    public bool Interact(Player user)
    {
        if (Vector3.Distance(user.transform.position, transform.position) > m_useDistance) return false;
        user.SetCraftingStation(this);
        InventoryGui.instance.Show();
        return true;
    }
}

public class StationExtension : MonoBehaviour
{
    private static readonly List<StationExtension> s_placed = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    // Awake runs only once an extension is active in the world, so prefabs never count.
    private void Awake()
    {
        s_placed.Add(this);
    }

    internal static List<StationExtension> GetPlaced()
    {
        s_placed.RemoveAll(e => e == null);
        return s_placed.FindAll(e => e.gameObject.activeInHierarchy);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Find(p => p != null && p.name == name);
    }
}
