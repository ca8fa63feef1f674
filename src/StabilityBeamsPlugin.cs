/*
 * Adds metal-tier variants of configured vanilla building pieces. Each variant is a clone of a
 * base prefab with a new recipe, scaled health, scaled support values and recolored textures.
 * Awake binds the config, patches WearNTear.GetMaterialProperties with a postfix, and waits for
 * vanilla prefabs; once they are available, each enabled tier is tried against each base name.
 * Every clone carries a TieredBeam component that registers its WearNTear in a static dictionary,
 * and the postfix looks instances up there to apply that tier's multipliers. TierVisuals keeps
 * recolored materials, textures, per-tier color ramps and optional override PNGs in static
 * dictionaries, so prefabs that share a source material reuse one result.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace StabilityBeams
{
    /// <summary>
    /// The Jotunn network attribute makes clients and server agree on the mod being present,
    /// matched down to the minor version.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EverybodyMustHaveMod, VersionStrictness.Minor)]
    public class StabilityBeamsPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "Mivalix.NewMetalBeams";
        public const string ModName = "New Metal Beams";
        public const string ModVersion = "0.3.0";

        /// <summary>
        /// Set in Awake; Patches, Tiers and TierVisuals all log through it, so they rely on Awake
        /// having run first.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Directory of the plugin assembly; LoadCustom looks for a Textures folder under it.
        /// </summary>
        internal static string PluginDir;

        // Config
        internal static ConfigEntry<string> BasePrefabs;
        /// <summary>
        /// Read only while pieces are being created, so a change affects pieces created after it.
        /// </summary>
        internal static ConfigEntry<bool> RecolorEnabled;
        /// <summary>
        /// Read by Recolor each time it builds a texture; pixels up to 0.08 above this saturation
        /// still get a partial blend.
        /// </summary>
        internal static ConfigEntry<float> MetalSaturationMax;
        /// <summary>
        /// Re-split on every IsMetalMaterial call, so commas and semicolons both separate words.
        /// </summary>
        internal static ConfigEntry<string> MetalMaterialKeywords;
        /// <summary>
        /// Only a case-insensitive "Reference" enables sampling; any other value keeps the
        /// configured colors. GetRef reads it once per tier, and the result is cached.
        /// </summary>
        internal static ConfigEntry<string> ColorSource;
        
        /// <summary>
        /// Order matters: config entries must exist before the patch or the creation handler can
        /// read them. The creation handler is only subscribed here because the vanilla prefabs do
        /// not exist yet.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);
            // BindConfig also fills the Tiers table through BindAll, which Tiers.Get depends on.
            BindConfig();
            ApplyPatches();
            // The handler unsubscribes itself, so variants are created once per session.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
        }

        // --------------------------------------------------------------------
        // Config
        // --------------------------------------------------------------------
        void BindConfig()
        {
            // Parsed in OnVanillaPrefabsAvailable. Each listed name becomes one variant per
            // enabled tier; admin-only so a server controls it.
            BasePrefabs = Config.Bind("General", "BasePrefabs",
                "woodiron_beam,woodiron_beam_26,woodiron_beam_45,woodiron_beam_67,woodiron_pole",
                new ConfigDescription(
                    "Comma-separated vanilla piece prefabs that get a variant for every metal tier (restart required). " +
                    "Names containing 'pole' / 'support' are labelled Pole / Support, everything else Beam.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            RecolorEnabled = Config.Bind("Visuals", "ReplaceMetalTexture", true,
                "Replace the iron parts of each variant with the look of the tier's metal (taken from that metal's item texture).");
            // AcceptableValueRange keeps the value between 0.02 and 0.6.
            MetalSaturationMax = Config.Bind("Visuals", "MetalSaturationMax", 0.22f,
                new ConfigDescription(
                    "For materials that mix wood and metal: pixels with saturation below this count as metal. " +
                    "Raise if straps are missed, lower if wood gets recolored.",
                    new AcceptableValueRange<float>(0.02f, 0.6f)));
            MetalMaterialKeywords = Config.Bind("Visuals", "MetalMaterialKeywords", "iron,metal,strap",
                "Materials (or textures) whose name contains one of these words are treated as entirely metal and fully replaced.");
            // The "Config" default builds the ramp purely from each tier's ShadowColor and
            // HighlightColor entries.
            ColorSource = Config.Bind("Visuals", "ColorSource", "Config",
                "Where the metal colors come from: 'Config' = the ShadowColor/HighlightColor entries of each tier (reliable), " +
                "'Reference' = sampled from the metal item's own texture.");
            // Must run during BindConfig: Tiers.Get returns null for every tier until Define has
            // filled the table.
            Tiers.BindAll(Config);
        }

        // --------------------------------------------------------------------
        // Harmony patches (gameplay behaviour of our custom pieces)
        // --------------------------------------------------------------------
        void ApplyPatches()
        {
            // The Harmony id is the plugin GUID, which keeps this mod's patches grouped under one
            // owner.
            Harmony harmony = new Harmony(ModGuid);

            // Support values and support loss.
            MethodInfo target = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
            // Without the patch, pieces are still created with their health and visuals, but their
            // support and loss stay at the base piece's values.
            if (target == null)
            {
                Log.LogError("WearNTear.GetMaterialProperties not found - stability scaling is DISABLED. " +
                             "The game was probably updated; check the method name/signature in the decompiled assembly.");
            }
            else
            {
                try
                {
                    // Harmony binds the postfix's ref parameters by name to the target's
                    // parameters, so a renamed or retyped parameter makes Patch throw, which the
                    // catch below logs.
                    harmony.Patch(target, postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.MaterialPropertiesPostfix)));
                }
                catch (Exception e)
                {
                    Log.LogError("Failed to patch GetMaterialProperties (parameter names/types changed?): " + e);
                }
            }
        }

        // --------------------------------------------------------------------
        // Piece creation
        // --------------------------------------------------------------------
        void OnVanillaPrefabsAvailable()
        {
            // Unsubscribing first means a repeated event cannot add the same pieces twice.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            Log.LogInfo("BasePrefabs read from config: " + BasePrefabs.Value);
            // Splits on comma or semicolon and drops blank entries, e.g. "woodiron_beam;
            // ,woodiron_pole" gives ["woodiron_beam", "woodiron_pole"].
            List<string> bases = BasePrefabs.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim()).Where(n => n.Length > 0).ToList();

            // Tiers run from 1 to Tiers.Count, the entries defined in BindAll.
            for (int tier = 1; tier <= Tiers.Count; tier++)
            {
                // Non-null for 1..Count because BindAll defines every index in that range.
                TierDef def = Tiers.Get(tier);
                // Enabled is only checked here, which is why toggling a tier needs a restart.
                if (!def.Enabled.Value)
                    continue;
                foreach (string b in bases)
                {
                    // Each base/tier pair is isolated, so one bad prefab name or failing clone
                    // does not stop the remaining variants.
                    try { CreateTierPiece(b, def); }
                    catch (Exception e) { Log.LogError($"Failed to create {def.Name} variant of '{b}': {e}"); }
                }
            }
        }

        /// <summary>
        /// Builds one variant: it validates the base, derives a display name and recipe, clones the
        /// prefab through Jotunn, scales health, tags the tier, recolors, then registers the piece
        /// with the Hammer table.
        /// </summary>
        void CreateTierPiece(string baseName, TierDef def)
        {
            GameObject baseObj = PrefabManager.Instance.GetPrefab(baseName);
            Piece basePiece = baseObj != null ? baseObj.GetComponent<Piece>() : null;
            // Both components are required: Piece supplies the recipe to copy, and WearNTear holds
            // the health and the stability values the postfix scales.
            if (basePiece == null || baseObj.GetComponent<WearNTear>() == null)
            {
                Log.LogWarning($"Base prefab '{baseName}' not found or is not a WearNTear piece - skipped.");
                return;
            }

            // Variant name from the base name (e.g. woodiron_beam_45 -> "… Beam 45°").
            string lower = baseName.ToLowerInvariant();
            // "pole" is tested before "support", so a name containing both is labelled Pole; any
            // other name is labelled Beam.
            string shape = lower.Contains("pole") ? "Pole" : (lower.Contains("support") ? "Support" : "Beam");
            // Only trailing digits count. "woodiron_beam_45" becomes "Beam 45°", while
            // "woodiron_beam" matches nothing and stays "Beam".
            Match angle = Regex.Match(lower, @"_(\d+)$");
            if (angle.Success)
                shape += " " + angle.Groups[1].Value + "°";

            List<RequirementConfig> reqs = new List<RequirementConfig>();
            int ironAmount = 0;
            // Iron entries are summed and dropped; every other material is copied with its amount
            // and made recoverable.
            foreach (Piece.Requirement r in basePiece.m_resources)
            {
                // Requirements without an item are ignored rather than copied as empty entries.
                if (r.m_resItem == null)
                    continue;
                string item = r.m_resItem.name;
                if (item == "Iron")
                    ironAmount += r.m_amount;
                else
                    reqs.Add(new RequirementConfig { Item = item, Amount = r.m_amount, Recover = true });
            }
            // A base with no Iron counts as 1, and the result is at least 1. Math.Round rounds
            // halves to even: 1 Iron × 1.5 = 1.5 gives 2, 5 Iron × 1.5 = 7.5 gives 8, and 1 Iron ×
            // 2.5 would give 2.
            int costAmount = Math.Max(1, (int)Math.Round(Math.Max(1, ironAmount) * def.CostMult.Value));
            // The tier's metal item replaces the Iron that was removed above.
            reqs.Add(new RequirementConfig { Item = def.ItemPrefab.Value, Amount = costAmount, Recover = true });

            // The prefab name combines tier key and base name, e.g.
            // "sb_flametal_woodiron_beam_45", so each tier/base pair is distinct.
            string pieceName = "sb_" + def.Key + "_" + baseName;
            PieceConfig pc = new PieceConfig();
            // Display name example: Flametal on woodiron_beam_45 gives "Flametal-strapped Beam
            // 45°".
            pc.Name = def.Name + "-strapped " + shape;
            pc.Description = "A wooden " + shape.ToLowerInvariant() + " strapped with " + def.Name +
                             ". More stable and sturdier than iron.";
            pc.PieceTable = "Hammer";
            pc.Requirements = reqs.ToArray();

            // Jotunn's CustomPiece clones the named base prefab; all later changes touch only the
            // clone.
            CustomPiece custom = new CustomPiece(pieceName, baseName, pc);
            GameObject prefab = custom.PiecePrefab;

            // Health
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            // Scaling the prefab's health means every placed instance inherits it, e.g. Silver
            // multiplies by 1.25. The TieredBeam tag added next is what the support postfix looks
            // for.
            wnt.m_health *= def.HealthMult.Value;

            // Tag for the support-value patch
            prefab.AddComponent<TieredBeam>().Tier = def.Index;

            // Visuals: remap the texture colors (and icon) to look like the tier's metal.
            if (RecolorEnabled.Value)
            {
                // Swaps the clone's shared materials for tier materials; textures from the same
                // source material are reused across bases.
                TierVisuals.ApplyToPrefab(prefab, def.Index);
                // The icon is recolored by saturation, never as all-metal. On failure the cloned
                // icon stays in place and only a debug line is logged.
                try { custom.Piece.m_icon = TierVisuals.RecolorSprite(custom.Piece.m_icon, def.Index); }
                catch (Exception e) { Log.LogDebug("Icon recolor failed: " + e.Message); }
            }

            PieceManager.Instance.AddPiece(custom);
            Log.LogInfo($"Added piece {pieceName} ({costAmount} x {def.ItemPrefab.Value})");
        }
    }

    // ========================================================================
    // Support-value patch
    // ========================================================================
    public static class Patches
    {
        /// <summary>
        /// Runs after the game computes a piece's material properties and edits its out values in
        /// place. minSupport is left alone. Example with Black Metal (support 1.5, loss 0.7): a
        /// maxSupport of 100 becomes 150, and a loss of 0.1 becomes 0.07.
        /// </summary>
        public static void MaterialPropertiesPostfix(
            WearNTear __instance,
            ref float maxSupport,
            ref float minSupport,
            ref float horizontalLoss,
            ref float verticalLoss)
        {
            // Pieces without a TieredBeam are not in the registry and return immediately, so
            // vanilla pieces keep their values.
            if (!TieredBeam.Registry.TryGetValue(__instance, out TieredBeam beam))
                return;
            TierDef def = Tiers.Get(beam.Tier);
            // A Tier outside 1..Count has no definition and leaves the values untouched.
            if (def == null)
                return;

            // The multipliers are read on every call, so changed multiplier entries apply the next
            // time these properties are computed.
            maxSupport *= def.SupportMult.Value;
            horizontalLoss *= def.LossMult.Value;
            verticalLoss *= def.LossMult.Value;
        }
    }

    /// <summary>Marker component: which tier a piece instance belongs to, so instances stay registered.</summary>
    public class TieredBeam : MonoBehaviour
    {
        /// <summary>
        /// Assigned on the prefab right after AddComponent; instances created from that prefab
        /// carry the value in this serialized public field.
        /// </summary>
        public int Tier;
        /// <summary>
        /// Maps each live WearNTear to its tag. Entries are added in Awake and removed in
        /// OnDestroy, so destroyed pieces do not stay reachable.
        /// </summary>
        internal static readonly Dictionary<WearNTear, TieredBeam> Registry = new Dictionary<WearNTear, TieredBeam>();

        private WearNTear _wnt;

        /// <summary>
        /// The dictionary stores the component itself rather than the Tier value, so the postfix
        /// always reads Tier as it is at lookup time.
        /// </summary>
        void Awake()
        {
            _wnt = GetComponent<WearNTear>();
            if (_wnt != null)
                Registry[_wnt] = this;
        }

        /// <summary>
        /// _wnt is the exact key added in Awake, so removal matches even if the GameObject's
        /// components change later.
        /// </summary>
        void OnDestroy()
        {
            if (_wnt != null)
                Registry.Remove(_wnt);
        }
    }

    /// <summary>
    /// Holds one tier's fixed identity, fallback colors and config entries; only Tiers.Define
    /// creates these.
    /// </summary>
    internal class TierDef
    {
        /// <summary>
        /// Equals the slot in Tiers.Defs and the value stored in TieredBeam.Tier.
        /// </summary>
        public int Index;
        /// <summary>
        /// Lower-case key used inside the generated prefab names.
        /// </summary>
        public string Key;
        public string Name;
        /// <summary>
        /// Default values for the color entries, and the result whenever their text cannot be
        /// parsed.
        /// </summary>
        public Color FallbackShadow;
        public Color FallbackHighlight;
        public ConfigEntry<string> ShadowColor;
        public ConfigEntry<string> HighlightColor;
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<float> SupportMult;
        public ConfigEntry<float> LossMult;
        public ConfigEntry<float> HealthMult;
        public ConfigEntry<string> ItemPrefab;
        public ConfigEntry<float> CostMult;

        /// <summary>Configured metal-shadow color (fallback if the hex can't be parsed).</summary>
        public Color Shadow => Parse(ShadowColor.Value, FallbackShadow);
        /// <summary>Configured metal-highlight color (fallback if the hex can't be parsed).</summary>
        public Color Highlight => Parse(HighlightColor.Value, FallbackHighlight);

        /// <summary>
        /// Unity's TryParseHtmlString accepts "#RRGGBB"-style strings and named colors. Anything
        /// else, including a blank value, yields the fallback.
        /// </summary>
        private static Color Parse(string hex, Color fallback)
        {
            return ColorUtility.TryParseHtmlString(hex.Trim(), out Color c) ? c : fallback;
        }
    }

    /// <summary>
    /// Static tier table filled once by BindAll and indexed 1..Count.
    /// </summary>
    internal static class Tiers
    {
        public const int Count = 4;
        /// <summary>
        /// Sized Count + 1 so a tier number indexes it directly; slot 0 stays null.
        /// </summary>
        private static readonly TierDef[] Defs = new TierDef[Count + 1];

        /// <summary>
        /// Out-of-range tiers give null, which the postfix checks before use.
        /// </summary>
        public static TierDef Get(int tier)
        {
            return (tier >= 1 && tier <= Count) ? Defs[tier] : null;
        }

        /// <summary>
        /// Binds an entry marked admin-only; the two color entries below bind directly without that
        /// attribute.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T def, string desc)
        {
            return cfg.Bind(section, key, def, new ConfigDescription(desc, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static void Define(ConfigFile cfg, int idx, string key, string name, string item,
            float support, float loss, float health, float cost, Color shadow, Color highlight)
        {
            // Each tier gets its own config section, e.g. "Tier 3 - Flametal".
            string section = $"Tier {idx} - {name}";
            // The passed-in defaults seed the entries only when the config file has no value yet;
            // existing values in the file win.
            Defs[idx] = new TierDef
            {
                Index = idx,
                Key = key,
                Name = name,
                FallbackShadow = shadow,
                FallbackHighlight = highlight,
                Enabled = Bind(cfg, section, "Enabled", true, "If false, this tier's pieces are not added (restart required)."),
                SupportMult = Bind(cfg, section, "SupportMultiplier", support, "Multiplier on max support (higher = taller / longer spans)."),
                LossMult = Bind(cfg, section, "LossMultiplier", loss, "Multiplier on horizontal and vertical support loss (lower = better)."),
                HealthMult = Bind(cfg, section, "HealthMultiplier", health, "Multiplier on piece health (restart required)."),
                ItemPrefab = Bind(cfg, section, "MetalItem", item, "Item prefab that replaces Iron in the recipe and supplies the texture (restart required)."),
                ShadowColor = cfg.Bind(section, "ShadowColor", "#" + ColorUtility.ToHtmlStringRGB(shadow),
                    "Hex color of the darkest parts of the metal (e.g. #5A0610)."),
                HighlightColor = cfg.Bind(section, "HighlightColor", "#" + ColorUtility.ToHtmlStringRGB(highlight),
                    "Hex color of the brightest parts of the metal (e.g. #FFC83A)."),
                CostMult = Bind(cfg, section, "CostMultiplier", cost, "Metal amount = base recipe's Iron amount x this (min 1) (restart required)."),
            };
        }

        /// <summary>Binds all tier-specific config entries (call once from Awake).</summary>
        public static void BindAll(ConfigFile cfg)
        {
            // Along tiers 1 to 4, support and health multipliers rise and loss multipliers fall,
            // e.g. support 1.25 → 2.2 and loss 0.85 → 0.40.
            Define(cfg, 1, "silver", "Silver", "Silver", 1.25f, 0.85f, 1.25f, 1f,
                shadow: new Color(0.35f, 0.38f, 0.44f), highlight: new Color(0.95f, 0.97f, 1.00f));

            Define(cfg, 2, "blackmetal", "Black Metal", "BlackMetal", 1.5f, 0.7f, 1.6f, 1f,
                shadow: new Color(0.03f, 0.03f, 0.06f), highlight: new Color(0.27f, 0.27f, 0.37f));

            Define(cfg, 3, "flametal", "Flametal", "FlametalNew", 1.8f, 0.55f, 2.0f, 1.5f,
                shadow: new Color(0.23f, 0.04f, 0.01f), highlight: new Color(1.00f, 0.48f, 0.13f));

            Define(cfg, 4, "bloodgold", "Bloodgold", "Gold", 2.2f, 0.40f, 2.6f, 2f,
                shadow: new Color(0.35f, 0.02f, 0.05f), highlight: new Color(1.00f, 0.78f, 0.23f));
        }
    }

    // ========================================================================
    // Visuals: remap the texture colors so the beam looks like the tier's metal.
    //
    // "Metal pixels" are classified by their saturation (wood is warm/orange,
    // steel is neutral), the wood stays unchanged, and the steel pixels are
    // painted according to their brightness with the metal color ramp of the
    // tier (dark shadow -> light highlight).
    // ========================================================================
    internal static class TierVisuals
    {
        /// <summary>
        /// Per-tier RefData, built lazily by GetRef on first use and never rebuilt in a session.
        /// </summary>
        private static readonly Dictionary<int, RefData> Refs = new Dictionary<int, RefData>();
        /// <summary>
        /// Tier materials keyed "sourceInstanceId:tier:allMetal", so every variant using the same
        /// source material shares one copy.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        /// <summary>
        /// Recolored textures under the same kind of key; sprite icons share these too.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Recolored = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Override PNGs by full path. A null value records a missing or undecodable file, so the
        /// disk is checked only once per path.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Files = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Per-tier look: a 256-step brightness-to-color ramp plus surface values taken from the
        /// metal item's material.
        /// </summary>
        private class RefData
        {
            public Color[] Ramp = new Color[256];
            public Color Emission = Color.black;
            /// <summary>
            /// -1 marks a value the item material did not provide; GetTierMaterial then keeps the
            /// source material's own value.
            /// </summary>
            public float Metallic = -1f;
            public float Glossiness = -1f;
        }

        // ------------------------------------------------------------------
        public static void ApplyToPrefab(GameObject prefab, int tier)
        {
            // Includes inactive children; only mesh and skinned renderers are recolored, so
            // particle or line renderers keep their materials.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer))
                    continue;
                // Unity returns a copy of the shared material array, so the edited array takes
                // effect only through the reassignment below.
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    if (src == null)
                        continue;
                    bool allMetal = IsMetalMaterial(src);
                    // Logging only on the tier-1 pass lists each material once per base prefab
                    // instead of once per tier.
                    if (tier == 1)
                        StabilityBeamsPlugin.Log.LogInfo($"[{prefab.name}] renderer '{r.name}': material '{src.name}', texture '{(src.mainTexture != null ? src.mainTexture.name : "none")}' -> {(allMetal ? "ALL metal" : "metal by saturation")}");
                    Material replacement = GetTierMaterial(src, tier, allMetal);
                    if (replacement != src)
                    {
                        mats[i] = replacement;
                        changed = true;
                    }
                }
                if (changed)
                    r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Recolors the sprite's whole source texture in saturation mode and builds a new sprite
        /// over the same rect; the pivot is set to the center.
        /// </summary>
        public static Sprite RecolorSprite(Sprite src, int tier)
        {
            if (src == null || src.texture == null)
                return src;
            // A null result, such as when no metal pixels are found, keeps the original icon.
            Texture2D nt = Recolor(src.texture, tier, false);
            if (nt == null)
                return src;
            return Sprite.Create(nt, src.rect, new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
        }

        // ------------------------------------------------------------------
        private static bool IsMetalMaterial(Material m)
        {
            // Matches keywords against material and texture names, case-insensitively. For
            // example, a texture named "beam_strap_d" contains "strap", so its whole material
            // counts as metal.
            var keywords = StabilityBeamsPlugin.MetalMaterialKeywords.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length > 0);
            string matName = (m.name ?? "").ToLowerInvariant();
            string texName = m.mainTexture != null ? (m.mainTexture.name ?? "").ToLowerInvariant() : "";
            return keywords.Any(w => matName.Contains(w) || texName.Contains(w));
        }

        /// <summary>
        /// Returns a cached or newly built tier copy of a material. Materials without a Texture2D
        /// main texture are returned unchanged, which ApplyToPrefab treats as no change.
        /// </summary>
        private static Material GetTierMaterial(Material src, int tier, bool allMetal)
        {
            if (src == null || !(src.mainTexture is Texture2D mainTex))
                return src;

            string key = src.GetInstanceID() + ":" + tier + ":" + allMetal;
            // The m != null check also rejects cached materials Unity has destroyed, so those are
            // rebuilt.
            if (Materials.TryGetValue(key, out Material m) && m != null)
                return m;

            // An override PNG takes precedence over the generated recolor. Source texture "beam_d"
            // at tier 2 looks for "Textures/beam_d_tier2.png".
            Texture2D nt = LoadCustom(mainTex.name, tier) ?? Recolor(mainTex, tier, allMetal);
            if (nt == null)
                return src;
            // Copies the shader and all properties, so only the texture and the metal values below
            // differ from the source.
            Material nm = new Material(src);
            nm.name = src.name + "_sb" + tier;
            nm.mainTexture = nt;

            if (allMetal)
            {
                // Metal material: glossy/metallic like the tier's item material,
                // with its emission color if it has one (e.g. Flametal).
                RefData rf = GetRef(tier);
                // Surface values are copied only for all-metal materials; mixed wood/metal
                // materials keep their own values.
                if (rf.Metallic >= 0 && nm.HasProperty("_Metallic"))
                    nm.SetFloat("_Metallic", rf.Metallic);
                if (rf.Glossiness >= 0 && nm.HasProperty("_Glossiness"))
                    nm.SetFloat("_Glossiness", rf.Glossiness);
                if (rf.Emission.maxColorComponent > 0.01f && nm.HasProperty("_EmissionColor"))
                {
                    // The emission keyword must be on for the shader to render the color set next.
                    nm.EnableKeyword("_EMISSION");
                    nm.SetColor("_EmissionColor", rf.Emission);
                }
            }

            // Cached only after a successful build; failed builds return src and are retried on
            // the next call.
            Materials[key] = nm;
            return nm;
        }

        // ------------------------------------------------------------------
        private static RefData GetRef(int tier)
        {
            // Built once per tier; later ColorSource or color-entry changes are not picked up in
            // the same session.
            if (Refs.TryGetValue(tier, out RefData rf))
                return rf;

            TierDef def = Tiers.Get(tier);
            // Ramp slot i is Lerp(Shadow, Highlight, i/255): slot 0 is the shadow color, 255 the
            // highlight, and 128 just past the midpoint.
            rf = new RefData();
            // Start from the configured metal colors. A real highlight color keeps
            // bright metal striations visibly above the dark wood.
            for (int i = 0; i < 256; i++)
                rf.Ramp[i] = Color.Lerp(def.Shadow, def.Highlight, i / 255f);

            bool sample = string.Equals(StabilityBeamsPlugin.ColorSource.Value.Trim(), "Reference", StringComparison.OrdinalIgnoreCase);
            // Metallic, glossiness and emission are read from the item whatever ColorSource says;
            // only the ramp depends on sampling.
            try
            {
                // The tier's MetalItem entry names the prefab; if it is missing, the warning below
                // fires and fallbacks are used.
                GameObject itemPrefab = PrefabManager.Instance.GetPrefab(def.ItemPrefab.Value);
                Material itemMat = null;
                Texture2D tex = null;
                if (itemPrefab != null)
                {
                    // The first renderer material with a Texture2D main texture supplies both the
                    // texture and the surface values; both loops stop there.
                    foreach (Renderer r in itemPrefab.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (Material m in r.sharedMaterials)
                        {
                            if (m != null && m.mainTexture is Texture2D t2d)
                            {
                                itemMat = m;
                                tex = t2d;
                                break;
                            }
                        }
                        if (tex != null)
                            break;
                    }
                }

                if (tex == null)
                {
                    StabilityBeamsPlugin.Log.LogWarning($"No reference texture found for item '{def.ItemPrefab.Value}' - using fallback colors for {def.Name}.");
                }
                else
                {
                    if (sample)
                        BuildRamp(tex, rf.Ramp);

                    if (itemMat.HasProperty("_Metallic"))
                        rf.Metallic = itemMat.GetFloat("_Metallic");
                    if (itemMat.HasProperty("_Glossiness"))
                        rf.Glossiness = itemMat.GetFloat("_Glossiness");
                    if (itemMat.HasProperty("_EmissionColor"))
                    {
                        Color e = itemMat.GetColor("_EmissionColor");
                        // Near-black emission is ignored, so Emission stays black and
                        // GetTierMaterial does not enable emission.
                        if (e.maxColorComponent > 0.01f)
                            rf.Emission = e; // keep its intensity
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception leaves whatever was filled so far, with the config ramp as the
                // base.
                StabilityBeamsPlugin.Log.LogWarning($"Reference sampling for {def.Name} failed, using fallback colors: {e.Message}");
            }

            StabilityBeamsPlugin.Log.LogInfo($"{def.Name}: color source {(sample ? "reference texture" : "config")}, ramp dark={ColorUtility.ToHtmlStringRGB(rf.Ramp[0])} mid={ColorUtility.ToHtmlStringRGB(rf.Ramp[128])} light={ColorUtility.ToHtmlStringRGB(rf.Ramp[255])}");

            // Cached even after a failure or warning, so sampling is not retried.
            Refs[tier] = rf;
            return rf;
        }

        // Build a 256-step gradient from the metal item's texture (grayscale-sorted pixels).
        private static void BuildRamp(Texture2D refTex, Color[] ramp)
        {
            // Downscaled to at most 256 pixels on a side, which bounds the pixel count that is
            // sorted.
            Texture2D t = ReadableCopy(refTex, 256, false);
            if (t == null)
                return;
            Color32[] pixels = t.GetPixels32();
            // The temporary copy is destroyed as soon as its pixels are read.
            UnityEngine.Object.Destroy(t);

            var lums = new List<float>(pixels.Length);
            var cols = new List<Color>(pixels.Length);
            foreach (Color32 c in pixels)
            {
                // Mostly transparent pixels are excluded so background areas do not pull the ramp
                // toward their colors.
                if (c.a < 128)
                    continue;
                Color cc = c;
                lums.Add(cc.grayscale);
                cols.Add(cc);
            }
            int n = lums.Count;
            // With fewer than 16 usable pixels the ramp keeps the configured gradient.
            if (n < 16)
                return;
            float[] l = lums.ToArray();
            Color[] cs = cols.ToArray();
            // Sorting the colors by brightness in parallel lets ramp slot i take the i-th
            // brightness band.
            Array.Sort(l, cs);

            for (int i = 0; i < 256; i++)
            {
                // Each slot averages its band of sorted pixels. With n = 1000, slot 0 averages
                // pixels 0–2 and slot 255 pixels 996–999. When n < 256, the Max keeps every band
                // at least one pixel wide.
                int s = i * n / 256;
                int e = Math.Max(s + 1, (i + 1) * n / 256);
                float r = 0, g = 0, b = 0;
                for (int k = s; k < e; k++)
                {
                    r += cs[k].r;
                    g += cs[k].g;
                    b += cs[k].b;
                }
                int cnt = e - s;
                ramp[i] = new Color(r / cnt, g / cnt, b / cnt, 1f);
            }
        }

        /// <summary>
        /// Builds a tier texture. It classifies each pixel as metal, histograms metal brightness,
        /// then repaints each metal pixel with the ramp color at its brightness rank.
        /// </summary>
        private static Texture2D Recolor(Texture src, int tier, bool allMetal)
        {
            if (!(src is Texture2D))
                return null;
            // Same key scheme as the material cache, keyed on the texture's own instance id.
            string key = src.GetInstanceID() + ":" + tier + ":" + allMetal;
            if (Recolored.TryGetValue(key, out Texture2D cached) && cached != null)
                return cached;

            RefData rf = GetRef(tier);
            // Full resolution with mipmaps, unlike the downscaled ramp sample.
            Texture2D nt = ReadableCopy(src, 0, true); // full resolution: straps stay sharp
            if (nt == null)
                return null;

            float satMax = StabilityBeamsPlugin.MetalSaturationMax.Value;

            Color32[] px = nt.GetPixels32();
            int npix = px.Length;
            float[] mask = new float[npix];
            int[] hist = new int[256];
            int metalCount = 0;
            for (int i = 0; i < npix; i++)
            {
                Color c = px[i];
                float m;
                // Nearly transparent pixels get mask 0 and are never changed.
                if (px[i].a < 10)
                {
                    m = 0f;
                }
                else if (allMetal)
                {
                    m = 1f;
                }
                else
                {
                    Color.RGBToHSV(c, out float h, out float s, out float v);
                    // Soft threshold over 0.08 of saturation. With satMax 0.22, s = 0.22 or below
                    // gives 1, s = 0.26 gives 0.5, and s = 0.30 or above gives 0.
                    m = Mathf.Clamp01(1f - (s - satMax) / 0.08f);
                }
                mask[i] = m;
                // Only pixels more than half metal enter the histogram and count. Pixels with a
                // smaller mask are still blended partially in the second pass.
                if (m > 0.5f)
                {
                    hist[Mathf.Clamp((int)(c.grayscale * 255f), 0, 255)]++;
                    metalCount++;
                }
            }

            // npix is at least 1 here because ReadableCopy never returns an empty texture.
            StabilityBeamsPlugin.Log.LogInfo($"Recolor '{src.name}' for tier {tier}: {metalCount} of {npix} pixels detected as metal ({100f * metalCount / npix:F1}%)");
            // Without metal pixels the rank below would divide by zero, so the copy is discarded
            // and the caller keeps the original.
            if (metalCount == 0)
            {
                StabilityBeamsPlugin.Log.LogWarning($"No metal pixels found in '{src.name}'. Raise Visuals.MetalSaturationMax in the config.");
                UnityEngine.Object.Destroy(nt);
                return null;
            }

            // Cumulative distribution over the metal pixels only (mid-gray targets).
            float[] cdf = new float[256];
            // cdf[i] counts metal pixels in brightness buckets below i.
            int acc = 0;
            for (int i = 0; i < 256; i++)
            {
                cdf[i] = acc;
                acc += hist[i];
            }

            for (int i = 0; i < npix; i++)
            {
                if (mask[i] <= 0f)
                    continue;
                Color c = px[i];
                int d = Mathf.Clamp((int)(c.grayscale * 255f), 0, 255);
                // Uses the midpoint rank within the bucket. With metalCount 100, cdf[d] 40 and
                // hist[d] 10, q = 0.45, giving ramp slot 114, so the darkest metal maps toward
                // Shadow and the brightest toward Highlight.
                float q = (cdf[d] + 0.5f * hist[d]) / metalCount;
                Color target = rf.Ramp[Mathf.Clamp((int)(q * 255f), 0, 255)];
                // A partial mask mixes original and ramp color, e.g. mask 0.5 lands halfway
                // between them.
                Color outc = Color.Lerp(c, target, mask[i]);
                outc.a = c.a;
                px[i] = outc;
            }
            nt.SetPixels32(px);
            // Apply(true) uploads the pixels and regenerates the mipmaps from the new pixels.
            nt.Apply(true);
            nt.name = src.name + "_sb" + tier;

            Recolored[key] = nt;
            return nt;
        }

        // Copy of a (possibly non-readable, possibly compressed) texture as readable Texture2D.
        private static Texture2D ReadableCopy(Texture src, int maxSize, bool mipmaps)
        {
            // Zero-sized or null sources give null, which callers treat as leaving the original
            // unchanged.
            if (src == null || src.width <= 0 || src.height <= 0)
                return null;
            int w = src.width, h = src.height;
            // Scales to fit maxSize while keeping the aspect ratio: 1024×512 with maxSize 256
            // gives 256×128. A maxSize of 0 keeps the full size.
            if (maxSize > 0 && Math.Max(w, h) > maxSize)
            {
                float scale = (float)maxSize / Math.Max(w, h);
                w = Math.Max(1, (int)(w * scale));
                h = Math.Max(1, (int)(h * scale));
            }
            // Blitting through a temporary render texture reads textures that are not CPU-readable
            // or are compressed.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is restored in finally, so the game's rendering target is
            // unchanged even if reading throws.
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var t = new Texture2D(w, h, TextureFormat.RGBA32, mipmaps);
                // ReadPixels copies from the active render texture set just above.
                t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                t.wrapMode = src.wrapMode;
                t.filterMode = src.filterMode;
                t.anisoLevel = src.anisoLevel;
                // The caller owns the returned texture: BuildRamp destroys it, and Recolor caches
                // or destroys it.
                return t;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // ------------------------------------------------------------------
        private static Texture2D LoadCustom(string sourceTextureName, int tier)
        {
            // Path pattern is PluginDir/Textures/<sourceTexture>_tier<N>.png.
            string path = Path.Combine(Path.Combine(StabilityBeamsPlugin.PluginDir, "Textures"), sourceTextureName + "_tier" + tier + ".png");
            if (Files.TryGetValue(path, out Texture2D cached))
                return cached;

            Texture2D tex = null;
            if (File.Exists(path))
            {
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the image's real
                // size.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
                    tex.name = Path.GetFileName(path);
                else
                {
                    StabilityBeamsPlugin.Log.LogWarning($"Could not decode texture: {path}");
                    UnityEngine.Object.Destroy(tex);
                    tex = null;
                }
            }
            // Stores null as well, so a missing or broken file is not looked up again.
            Files[path] = tex;
            return tex;
        }
    }
}
