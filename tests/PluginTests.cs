/*
 * Tests the tier plug-in end to end. Each test calls Start, which resets the plug-in's
 * process-wide patches and caches, writes a config file, boots a scene and the plug-in, and
 * returns the Hammer table's generated pieces by name. Assertions compare those pieces with the
 * unchanged base prefabs fetched through Vanilla, checking recipes, health, support values,
 * materials and texture rows. Texture checks go through Row and AssertOnRamp, which test that
 * strap pixels fall on a dark-to-light colour segment while wood pixels stay identical. Console
 * output of each boot is captured in _log so that warnings can be asserted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using StabilityBeams;
using StbImageWriteSharp;
using UnityEngine;
using Xunit;

// One class, so that the tests run one after another: the plug-in keeps process-wide state.
public class PluginTests
{
    /// <summary>
    /// Relative to the working directory; Start deletes it and writes it again before each boot, so
    /// no test sees another test's config.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/Mivalix.NewMetalBeams.cfg";
    /// <summary>
    /// Row indices into the base beam texture as Row counts them: row 5 is covered by strap and row
    /// 16 by wood only.
    /// </summary>
    private const int StrapRow = 5, WoodRow = 16;
    /// <summary>
    /// Default Silver ramp ends, kept here so tests with an absent or invalid Silver colour can
    /// check the fallback against them.
    /// </summary>
    private static readonly (Color dark, Color light) Silver = (new Color(0.35f, 0.38f, 0.44f), new Color(0.95f, 0.97f, 1.00f));
    /// <summary>
    /// Custom texture folder beside the test binaries; only the custom texture test creates it, and
    /// that test deletes it afterwards.
    /// </summary>
    private static readonly string TexturesDir = Path.Combine(AppContext.BaseDirectory, "Textures");
    /// <summary>
    /// Replaced on each Start, so it holds only the console output of the latest boot.
    /// </summary>
    private StringWriter _log;

    // Starts the game and the plug-in as a restart does, with the user's config file (null: none),
    // and returns the pieces of the Hammer table. The plug-in's patch and texture caches, which
    // live as long as the process, are cleared first.
    private Dictionary<string, GameObject> Start(string config = null)
    {
        // Removes patches from an earlier Start; without it each boot would stack another copy of
        // every patch on the same methods.
        new Harmony(StabilityBeamsPlugin.ModGuid).UnpatchAll(StabilityBeamsPlugin.ModGuid);
        // Clears each static non-public field of TierVisuals through IDictionary, so nothing built
        // from an earlier config is reused; a field of another type there would make the cast
        // throw.
        foreach (FieldInfo f in typeof(StabilityBeamsPlugin).Assembly.GetType("StabilityBeams.TierVisuals")
                     .GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            ((IDictionary)f.GetValue(null)).Clear();
        // Emptied so the returned dictionary holds only pieces added by this boot.
        PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Clear();
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // Deleting first means a null config leaves no file at all, so the plug-in has to write
        // its defaults.
        File.Delete(ConfigPath);
        if (config != null)
            File.WriteAllText(ConfigPath, config);
        // Redirected before the plug-in starts, so log lines written during load land in _log.
        Console.SetOut(_log = new StringWriter());

        // Creates the scene whose instance Vanilla reads base prefabs from.
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("BepInEx_Manager").AddComponent<StabilityBeamsPlugin>();
        // Fires the vanilla-prefabs event by hand; the table is read only after it returns.
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        // Keyed by object name; two pieces with the same name would make ToDictionary throw.
        return PieceManager.Instance.GetPieceTable("Hammer").m_pieces.ToDictionary(p => p.name);
    }

    private static GameObject Vanilla(string name) => ZNetScene.instance.GetPrefab(name);
    private static Material[] Materials(GameObject go) => go.GetComponent<MeshRenderer>().sharedMaterials;
    private static Color32[] Pixels(Texture tex) => ((Texture2D)tex).GetPixels32();
    /// <summary>
    /// Takes width pixels starting at y * width from the flat array; for a 64-wide texture, row 5
    /// is pixels 320 to 383.
    /// </summary>
    private static Color32[] Row(Texture tex, int y) => Pixels(tex).Skip(y * tex.width).Take(tex.width).ToArray();
    /// <summary>
    /// Formats requirements as amount then item name, for example "2 Wood, 2 Iron", in stored
    /// order.
    /// </summary>
    private static string Recipe(GameObject piece) => string.Join(", ", piece.GetComponent<Piece>().m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));

    private static float[] Support(GameObject placed)
    {
        // The four out values are returned in declaration order: max support, min support,
        // horizontal loss, vertical loss.
        placed.GetComponent<WearNTear>().GetMaterialProperties(out float max, out float min, out float h, out float v);
        return new[] { max, min, h, v };
    }

    // Each pixel lies on the segment from dark to light (within rounding), and together they span it.
    private static void AssertOnRamp(Color32[] pixels, Color d, Color l)
    {
        // Each pixel's position t on the ramp comes from red alone; d.r and l.r must differ or the
        // division is by zero.
        float[] ts = pixels.Select(p => ((Color)p).r).Select(r => (r - d.r) / (l.r - d.r)).ToArray();
        for (int i = 0; i < pixels.Length; i++)
        {
            // Example for Silver: a red of 0.65 gives t = 0.5, so green must lie within 0.01 of
            // 0.675 and blue within 0.01 of 0.72.
            Color expected = Color.Lerp(d, l, ts[i]);
            // t may overshoot the ends a little, since 8-bit pixels only approximate the end
            // colours.
            Assert.InRange(ts[i], -0.01f, 1.01f);
            Assert.InRange(((Color)pixels[i]).g - expected.g, -0.01f, 0.01f);
            Assert.InRange(((Color)pixels[i]).b - expected.b, -0.01f, 0.01f);
        }
        // Both ends must be nearly reached, so a texture flattened to a single tone fails.
        Assert.True(ts.Min() < 0.2f && ts.Max() > 0.8f);
    }

    [Fact]
    public void Load_WritesTheConfigAndReadsEditsAtTheNextStart()
    {
        Start();
        // No config existed at this start, so this is the plug-in's default output.
        string written = File.ReadAllText(ConfigPath);
        foreach (string section in new[] { "[General]", "[Visuals]", "[Tier 1 - Silver]", "[Tier 2 - Black Metal]", "[Tier 3 - Flametal]", "[Tier 4 - Bloodgold]" })
            Assert.Contains(section, written);
        Assert.Contains("MetalSaturationMax = 0.22", written);
        Assert.Contains("CostMultiplier = 1.5", written);

        // Edits replace default lines verbatim; if a default line differed, Replace would match
        // nothing and the assertions below would fail.
        Dictionary<string, GameObject> pieces = Start(written.Replace("MetalSaturationMax = 0.22", "MetalSaturationMax = 5")
            .Replace("HealthMultiplier = 1.25", "HealthMultiplier = 3"));
        // 3000 reflects the edited multiplier of 3, showing the file was read at this second
        // start.
        Assert.Equal(3000f, pieces["sb_silver_woodiron_beam"].GetComponent<WearNTear>().m_health);
        // The out-of-range 5 is stored back into the file as 0.6.
        Assert.Contains("MetalSaturationMax = 0.6", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void TierPieces_ReplaceIronByTheTierMetalAndLeaveTheBaseUntouched()
    {
        Dictionary<string, GameObject> pieces = Start();
        // Count with all four tiers enabled and the default base prefab list.
        Assert.Equal(20, pieces.Count);
        Piece beam = pieces["sb_flametal_woodiron_beam_45"].GetComponent<Piece>();
        Assert.Equal("Flametal-strapped Beam 45°", beam.m_name);
        Assert.Equal("A wooden beam 45° strapped with Flametal. More stable and sturdier than iron.", beam.m_description);
        // 2 Iron times the default CostMultiplier of 1.5 gives 3 of the tier metal; Wood is kept
        // as it is.
        Assert.Equal("2 Wood, 3 FlametalNew", Recipe(beam.gameObject));
        Assert.Equal(2000f, beam.GetComponent<WearNTear>().m_health);
        Piece pole = pieces["sb_bloodgold_woodiron_pole"].GetComponent<Piece>();
        Assert.Equal("Bloodgold-strapped Pole", pole.m_name);
        Assert.Equal("2 Wood, 2 Gold", Recipe(pole.gameObject));

        // Checked after the tier pieces exist, proving cloning changed none of the base's name,
        // recipe, health or materials.
        GameObject original = Vanilla("woodiron_beam_45");
        Assert.Equal("woodiron_beam_45", original.GetComponent<Piece>().m_name);
        Assert.Equal("2 Wood, 2 Iron", Recipe(original));
        Assert.Equal(1000f, original.GetComponent<WearNTear>().m_health);
        Assert.Equal(new[] { "woodbeam", "ironstrap" }, Materials(original).Select(m => m.name));
    }

    [Fact]
    public void Stability_ScalesPlacedTierPiecesUntilDestroyed()
    {
        Dictionary<string, GameObject> pieces = Start();
        // Base woodiron_beam: max and min support, then horizontal and vertical loss of 1/13 each.
        float[] vanilla = { 1500f, 20f, 1f / 13f, 1f / 13f };
        Assert.Equal(vanilla, Support(UnityEngine.Object.Instantiate(Vanilla("woodiron_beam"))));

        GameObject placed = UnityEngine.Object.Instantiate(pieces["sb_blackmetal_woodiron_beam"]);
        // Black Metal: max support 1500 × 1.5 = 2250, min unchanged, both losses × 0.7; compared
        // with a tolerance because 0.7 / 13 need not match bit for bit.
        Assert.Equal(new[] { 2250f, 20f, 0.7f / 13f, 0.7f / 13f }, Support(placed), new FloatComparer());
        UnityEngine.Object.Destroy(placed);
        // After Destroy the same object reports base values again, so the scaling must not outlive
        // the placed piece.
        Assert.Equal(vanilla, Support(placed));
    }

    [Fact]
    public void Recolor_MovesStrapsOntoTheConfigRampKeepsWoodAndReplacesMetalMaterials()
    {
        Dictionary<string, GameObject> pieces = Start();
        Material[] baseMats = Materials(Vanilla("woodiron_beam"));
        Material[] silver = Materials(pieces["sb_silver_woodiron_beam"]);
        AssertOnRamp(Row(silver[0].mainTexture, StrapRow), Silver.dark, Silver.light);
        // Wood rows must be copied pixel for pixel.
        Assert.Equal(Row(baseMats[0].mainTexture, WoodRow), Row(silver[0].mainTexture, WoodRow));
        // Row 4 is the soft edge; at x = 16 it is mostly wood, so it moves only a little.
        Color32 before = Row(baseMats[0].mainTexture, 4)[16], after = Row(silver[0].mainTexture, 4)[16];
        // Blue differs by 1 to 20 levels: some change, but far less than a strap pixel gets.
        Assert.InRange(Math.Abs(after.b - before.b), 1, 20);

        Material strap = Materials(pieces["sb_flametal_woodiron_beam"])[1];
        // Tier material names carry "_sb" plus the tier number.
        Assert.Equal("ironstrap_sb3", strap.name);
        AssertOnRamp(Pixels(strap.mainTexture), new Color(0.23f, 0.04f, 0.01f), new Color(1.00f, 0.48f, 0.13f));
        Assert.Equal(0.7f, strap.GetFloat("_Metallic"));
        Assert.Equal(0.6f, strap.GetFloat("_Glossiness"));
        Assert.Equal(new Color(1f, 0.35f, 0.05f), strap.GetColor("_EmissionColor"));
        // Emission is set on the tier copy only; the base strap material stays black.
        Assert.Equal(Color.black, baseMats[1].GetColor("_EmissionColor"));
    }

    [Fact]
    public void ReferenceColors_ComeFromTheMetalItemsTexture()
    {
        // The config holds only these two lines, so every other key takes its default.
        Dictionary<string, GameObject> pieces = Start("[Visuals]\nColorSource = Reference\n");
        // The Gold item's texture runs from (0.45, 0.3, 0.05) to (1, 0.85, 0.35).
        AssertOnRamp(Row(Materials(pieces["sb_bloodgold_woodiron_beam"])[0].mainTexture, StrapRow), new Color(0.45f, 0.3f, 0.05f), new Color(1f, 0.85f, 0.35f));

        // An item with no texture keeps the config colours.
        pieces = Start("[Visuals]\nColorSource = Reference\n[Tier 4 - Bloodgold]\nMetalItem = NoSuchMetal\n");
        // A missing item is logged and the start goes on rather than failing.
        Assert.Contains("No reference texture found for item 'NoSuchMetal'", _log.ToString());
        // These are the Bloodgold default colours from the config.
        AssertOnRamp(Row(Materials(pieces["sb_bloodgold_woodiron_beam"])[0].mainTexture, StrapRow), new Color(0.35f, 0.02f, 0.05f), new Color(1.00f, 0.78f, 0.23f));
    }

    [Fact]
    public void CustomTextures_ReplaceTheRecolorUnlessTheyDoNotDecode()
    {
        Directory.CreateDirectory(TexturesDir);
        // Files are named by base texture and tier number: tier 1 gets a valid PNG, tier 2 an
        // undecodable one.
        string png = Path.Combine(TexturesDir, "woodbeam_d_tier1.png"), bad = Path.Combine(TexturesDir, "woodbeam_d_tier2.png");
        try
        {
            // Four opaque magenta RGBA pixels, 16 bytes in all, written as a 2 × 2 PNG.
            using (FileStream f = File.Create(png))
                new ImageWriter().WritePng(Enumerable.Repeat(new byte[] { 255, 0, 255, 255 }, 4).SelectMany(b => b).ToArray(), 2, 2, ColorComponents.RedGreenBlueAlpha, f);
            File.WriteAllText(bad, "not a png");
            // Start runs after the files exist, so they are picked up at load.
            Dictionary<string, GameObject> pieces = Start();

            Texture custom = Materials(pieces["sb_silver_woodiron_beam"])[0].mainTexture;
            Assert.Equal("woodbeam_d_tier1.png", custom.name);
            // Row 1 of a 2-wide texture is its last two pixels, both magenta as written.
            Assert.All(Row(custom, 1), p => Assert.Equal(new Color32(255, 0, 255, 255), p));
            Assert.Contains("Could not decode texture: " + bad, _log.ToString());
            // Tier 2 keeps its recoloured texture despite its bad file.
            Assert.Equal("woodbeam_d_sb2", Materials(pieces["sb_blackmetal_woodiron_beam"])[0].mainTexture.name);
        }
        finally
        {
            // Removed even when an assertion fails, so later tests do not load these textures.
            Directory.Delete(TexturesDir, true);
        }
    }

    [Fact]
    public void Icon_IsRecolored()
    {
        Dictionary<string, GameObject> pieces = Start();
        Texture icon = pieces["sb_blackmetal_woodiron_pole"].GetComponent<Piece>().m_icon.texture;
        Texture original = Vanilla("woodiron_pole").GetComponent<Piece>().m_icon.texture;
        // The icon texture is a renamed copy carrying the tier suffix, not the base texture edited
        // in place.
        Assert.Equal("woodiron_pole_icon_sb2", icon.name);
        // The icon is 16 pixels high: row 3 is strap, row 8 wood.
        AssertOnRamp(Row(icon, 3), new Color(0.03f, 0.03f, 0.06f), new Color(0.27f, 0.27f, 0.37f));
        // The icon's wood row is identical to the base icon's.
        Assert.Equal(Row(original, 8), Row(icon, 8));
    }

    [Fact]
    public void Rules_MissingBaseDisabledTierCostAndTexturesWithoutMetal()
    {
        // The base list mixes ';' and ',' as separators; Black Metal is disabled and Flametal's
        // cost is lowered.
        Dictionary<string, GameObject> pieces = Start("[General]\nBasePrefabs = woodiron_beam; nosuch_beam, wood_beam\n" +
            "[Tier 2 - Black Metal]\nEnabled = false\n[Tier 3 - Flametal]\nCostMultiplier = 1.4\n");
        Assert.Contains("Base prefab 'nosuch_beam' not found", _log.ToString());
        // Compared in enumeration order: tier by tier, bases in listed order, with the missing
        // base and the disabled tier absent.
        Assert.Equal(new[] { "sb_silver_woodiron_beam", "sb_silver_wood_beam", "sb_flametal_woodiron_beam", "sb_flametal_wood_beam",
            "sb_bloodgold_woodiron_beam", "sb_bloodgold_wood_beam" }, pieces.Keys);
        // No Iron in the base still costs 1; 2 Iron x 1.4 rounds to 3.
        Assert.Equal("2 Wood, 1 Silver", Recipe(pieces["sb_silver_wood_beam"]));
        // The result matches the default 1.5 here, since 2.8 and 3 both come out as 3.
        Assert.Equal("2 Wood, 3 FlametalNew", Recipe(pieces["sb_flametal_woodiron_beam"]));

        // wood_d has no strap pixels, so no recoloured copy is made for it.
        Assert.Contains("No metal pixels found in 'wood_d'", _log.ToString());
        // The same reference: when nothing needs recolouring, the base material is shared rather
        // than copied.
        Assert.Same(Materials(Vanilla("wood_beam"))[0], Materials(pieces["sb_silver_wood_beam"])[0]);
    }

    [Fact]
    public void Rules_BadHexFallsBackAndReplaceMetalTextureOffKeepsTheLooks()
    {
        // G is not a hex digit, so the Silver shadow falls back to its default.
        Dictionary<string, GameObject> pieces = Start("[Tier 1 - Silver]\nShadowColor = #12345G\n");
        AssertOnRamp(Row(Materials(pieces["sb_silver_woodiron_beam"])[0].mainTexture, StrapRow), Silver.dark, Silver.light);

        pieces = Start("[Visuals]\nReplaceMetalTexture = false\n");
        GameObject beam = pieces["sb_silver_woodiron_beam"];
        // Compared element by element: the base materials themselves are reused.
        Assert.Equal(Materials(Vanilla("woodiron_beam")), Materials(beam));
        // With the option off, the icon sprite is the base's own object.
        Assert.Same(Vanilla("woodiron_beam").GetComponent<Piece>().m_icon, beam.GetComponent<Piece>().m_icon);
    }

    private class FloatComparer : IEqualityComparer<float>
    {
        /// <summary>
        /// Equal within an absolute 1e-5.
        /// </summary>
        public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-5f;
        /// <summary>
        /// A constant hash puts all values in one bucket, so Equals alone decides equality; a real
        /// hash could split nearly equal floats.
        /// </summary>
        public int GetHashCode(float f) => 0;
    }
}
