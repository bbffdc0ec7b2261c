// Stand-in for the modding library (Jotunn, Jotunn.Entities, Jotunn.Managers, Jotunn.Configs,
// Jotunn.Utils): its plug-in, custom pieces cloned from the game's prefabs, the hammer's piece list,
// localizations handed to the game, and the event raised once the game's prefabs exist.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx;
using Jotunn.Configs;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public sealed class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public sealed class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public string[] Usage;
        public bool AllowedInDungeons;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public sealed class RequirementConfig
    {
        public string Item; public int Amount, AmountPerLevel; public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }
}

namespace Jotunn.Entities
{
    /// <summary>A clone of a game prefab under a new name, with the config applied to its Piece.</summary>
    public sealed class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        public CustomPiece(string name, string basePrefab, PieceConfig config)
        {
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            Piece = PiecePrefab.GetComponent<Piece>();
            Config = config;
            // Only the name, description, category and requirements reach the Piece;
            // CraftingStation and AllowedInDungeons from the config are left unset here, while
            // Jotunn applies them to the prefab as well.
            Piece.m_name = config.Name; Piece.m_description = config.Description; Piece.m_category = config.Category;
            Piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover,
            }).ToArray();
        }
    }

    public sealed class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Words = new Dictionary<string, Dictionary<string, string>>();
        public CustomLocalization(BepInPlugin sourceMod = null) { }
        public void AddJsonFile(string language, string json)
        {
            if (!Words.TryGetValue(language, out var words)) Words[language] = words = new Dictionary<string, string>();
            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string>>(json)) words[pair.Key] = pair.Value;
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        public static void RaiseVanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }
        GameObject container;
        /// <summary>Clones live under an inactive parent, so that their components do not wake.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (!container) { container = new GameObject("Prefabs"); container.SetActive(false); }
            var clone = Object.Instantiate(ZNetScene.instance.GetPrefab(baseName), container.transform);
            clone.name = name;
            return clone;
        }
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        /// <summary>The hammer's build menu, in the order pieces were added.</summary>
        public readonly List<Entities.CustomPiece> Pieces = new List<Entities.CustomPiece>();
        public void AddPiece(Entities.CustomPiece piece)
        {
            // A piece whose prefab name is already listed replaces the earlier one here, while
            // Jotunn refuses the duplicate with a warning and keeps the first.
            Pieces.RemoveAll(p => p.PiecePrefab.name == piece.PiecePrefab.name);
            Pieces.Add(piece);
            ZNetScene.instance.AddPrefab(piece.PiecePrefab);
        }
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        public void AddLocalization(Entities.CustomLocalization localization)
        {
            foreach (var language in localization.Words)
            {
                if (!Localization.instance.m_words.TryGetValue(language.Key, out var words)) Localization.instance.m_words[language.Key] = words = new Dictionary<string, string>();
                foreach (var pair in language.Value) words[pair.Key] = pair.Value;
            }
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped, so no versions are compared between peers, while Jotunn
        /// keeps them and checks mod versions when a client connects.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness version) { }
    }
}
