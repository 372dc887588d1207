// Stand-in for Jotunn, the modding library the mod builds on: cloned and custom prefabs, piece
// categories and the pieces added to a piece table.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Configs
{
    public sealed class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool Enabled { get; set; }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            PieceConfig = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public bool FixReference { get; }
        public PieceConfig PieceConfig { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        private readonly Dictionary<string, GameObject> m_prefabs = new();
        private GameObject m_holder;

        public static PrefabManager Instance { get; private set; } = new();

        public static event Action OnVanillaPrefabsAvailable;

        internal static void Reset() => Instance = new PrefabManager();

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>Custom prefabs first, then the game's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
            {
                return prefab;
            }
            GameObject vanilla = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return vanilla != null || ObjectDB.instance == null ? vanilla : ObjectDB.instance.GetItemPrefab(name);
        }

        /// <summary>An inactive copy, so that none of its components wake.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (m_holder == null)
            {
                m_holder = new GameObject("_JotunnPrefabs");
                m_holder.SetActive(false);
            }
            GameObject clone = Object.Instantiate(baseObject, m_holder.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Makes the prefab known to ZNetScene, so that it can be placed.</summary>
        public void AddPrefab(GameObject prefab)
        {
            m_prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(prefab))
            {
                ZNetScene.instance.m_prefabs.Add(prefab);
            }
        }
    }

    public sealed class PieceManager
    {
        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new();
        private readonly List<CustomPiece> m_pieces = new();

        public static PieceManager Instance { get; private set; } = new();

        internal static void Reset() => Instance = new PieceManager();

        /// <summary>Each new name gets the next value after the game's own categories.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!m_categories.TryGetValue(name, out Piece.PieceCategory category))
            {
                category = m_categories[name] = Piece.PieceCategory.Max + 1 + m_categories.Count;
            }
            return category;
        }

        /// <summary>
        /// This always returns true and only stores the piece, whereas the real manager refuses
        /// invalid or already added pieces and returns false for them.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            m_pieces.Add(customPiece);
            return true;
        }

        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category)
        {
            PieceTable table = ObjectDB.instance.GetItemPrefab(pieceTable).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (!table.m_pieces.Contains(prefab))
            {
                table.m_pieces.Add(prefab);
            }
            prefab.GetComponent<Piece>().m_category = AddPieceCategory(category);
        }
    }
}
