// Stand-in for Jotunn, the modding library, which can't be had here: it clones and keeps prefabs,
// applies a PieceConfig to a piece and adds the piece to its piece table. The game's stand-in
// raises OnVanillaPrefabsAvailable once its own prefabs are loaded.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public Sprite Icon;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirementConfig) { Requirements.Add(requirementConfig); }
    }
}

namespace Jotunn.Utils
{
    // Prefabs are kept under an inactive object, so they are loaded but not in the world.
    public static class PrefabContainer
    {
        private static GameObject s_root;

        public static Transform Root
        {
            get
            {
                if (s_root == null)
                {
                    s_root = new GameObject("PrefabContainer");
                    s_root.SetActive(false);
                }
                return s_root.transform;
            }
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        // Names in the config are looked up among the game's prefabs: the station by its prefab
        // name, each requirement by its item prefab name.
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig piececonfig)
        {
            PiecePrefab = piecePrefab;
            PieceTable = piececonfig.PieceTable;
            Piece = piecePrefab.GetComponent<Piece>() ?? piecePrefab.AddComponent<Piece>();
            Piece.m_name = piececonfig.Name ?? Piece.m_name;
            Piece.m_description = piececonfig.Description ?? Piece.m_description;
            if (piececonfig.Icon != null) Piece.m_icon = piececonfig.Icon;
            if (Enum.TryParse(piececonfig.Category, out Piece.PieceCategory category)) Piece.m_category = category;
            if (!string.IsNullOrEmpty(piececonfig.CraftingStation))
            {
                GameObject station = Managers.PrefabManager.Instance.GetPrefab(piececonfig.CraftingStation);
                Piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            }
            Piece.m_resources = piececonfig.Requirements.ConvertAll(r =>
            {
                GameObject item = Managers.PrefabManager.Instance.GetPrefab(r.Item);
                return new Piece.Requirement
                {
                    m_resItem = item != null ? item.GetComponent<ItemDrop>() : null,
                    m_amount = r.Amount,
                    m_amountPerLevel = r.AmountPerLevel,
                    m_recover = r.Recover
                };
            }).ToArray();
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        internal static void InvokeOnVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        // Null when the game has no prefab of that base name. A later clone under the same name
        // takes the place of the earlier one.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Debug.LogWarning("Could not clone " + baseName + ": no such prefab");
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, PrefabContainer.Root);
            clone.name = name;
            m_prefabs[name] = clone;
            return clone;
        }

        // The mod's prefabs first, then the game's pieces and items.
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null) return prefab;
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly Dictionary<string, CustomPiece> m_pieces = new Dictionary<string, CustomPiece>();

        // Adds the piece to its table (a name such as "Hammer" is the game's "_HammerPieceTable")
        // and to the game's prefabs, so that it can be chosen and built. A piece added again under
        // the same name takes the place of the earlier one.
        public bool AddPiece(CustomPiece customPiece)
        {
            GameObject tablePrefab = PrefabManager.Instance.GetPrefab("_" + customPiece.PieceTable + "PieceTable");
            PieceTable table = tablePrefab != null ? tablePrefab.GetComponent<PieceTable>() : null;
            if (table == null)
            {
                Debug.LogWarning("No piece table " + customPiece.PieceTable + " for " + customPiece.PiecePrefab.name);
                return false;
            }
            string name = customPiece.PiecePrefab.name;
            if (m_pieces.TryGetValue(name, out CustomPiece earlier))
            {
                table.m_pieces.Remove(earlier.PiecePrefab);
                ZNetScene.instance.m_prefabs.Remove(earlier.PiecePrefab);
            }
            table.m_pieces.Add(customPiece.PiecePrefab);
            ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
            m_pieces[name] = customPiece;
            return true;
        }
    }
}
