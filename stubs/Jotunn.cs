// Small working replacement for the Jotunn modding library, which no registry serves: prefabs by
// name, the vanilla-prefabs event, CustomPiece cloning a base prefab, and PieceManager putting
// pieces into their piece tables.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EverybodyMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness versionStrictness)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal string PieceTable { get; }

        /// <summary>Copies the base prefab under the new name (the base stays as it was) and gives its Piece the config.</summary>
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = UnityEngine.Object.Instantiate(Managers.PrefabManager.Instance.GetPrefab(baseName));
            PiecePrefab.name = name;
            PieceTable = pieceConfig.PieceTable;
            Piece = PiecePrefab.GetComponent<Piece>();
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            Piece.m_resources = pieceConfig.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = Managers.PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover,
            }).ToArray();
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised each time the game has loaded its prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>What the library's hook on the game's scene load does.</summary>
        public static void InvokeOnVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name)
        {
            return ZNetScene.instance?.GetPrefab(name);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly Dictionary<string, PieceTable> _tables = new Dictionary<string, PieceTable>();

        public PieceTable GetPieceTable(string name)
        {
            if (!_tables.TryGetValue(name, out PieceTable table))
                _tables[name] = table = new GameObject(name).AddComponent<PieceTable>();
            return table;
        }

        public void AddPiece(CustomPiece customPiece)
        {
            GetPieceTable(customPiece.PieceTable).m_pieces.Add(customPiece.PiecePrefab);
        }
    }
}
