// Plain stand-in for the game's own classes (Piece, ItemDrop, WearNTear, PieceTable, ZNetScene) and
// for the vanilla prefabs that the plug-in's default config names, with small textures made in code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public bool m_recover;
    }

    public string m_name;
    public string m_description;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
}

public class ItemDrop : MonoBehaviour
{
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    /// <summary>
    /// Only Wood and Iron exist here, while the game also has Stone, HardWood and other types with
    /// their own values. Here every type that is not Iron gets the Wood values.
    /// </summary>
    public enum MaterialType { Wood, Iron }

    public MaterialType m_materialType;
    public float m_health;

    // Never inlined, so that a Harmony patch on it always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        if (m_materialType == MaterialType.Iron)
        {
            maxSupport = 1500f;
            minSupport = 20f;
            horizontalLoss = 1f / 13f;
            verticalLoss = 1f / 13f;
        }
        else
        {
            maxSupport = 100f;
            minSupport = 10f;
            horizontalLoss = 0.2f;
            verticalLoss = 0.125f;
        }
    }
}

/// <summary>The game's prefab registry; its Awake loads the vanilla prefabs, as the game's scene does.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.FirstOrDefault(p => p.name == name);
    }

    void Awake()
    {
        instance = this;
        Item("Wood", Gradient("wood_item_d", Brown(0.5f), Brown(1f)));
        Item("Iron", Gradient("iron_item_d", Grey(0.3f), Grey(0.62f)), 0.6f, 0.4f);
        Item("Silver", Gradient("silver_item_d", new Color(0.45f, 0.47f, 0.5f), new Color(0.9f, 0.92f, 0.95f)), 0.8f, 0.7f);
        Item("BlackMetal", Gradient("blackmetal_item_d", new Color(0.08f, 0.08f, 0.1f), new Color(0.3f, 0.3f, 0.35f)), 0.7f, 0.5f);
        Item("FlametalNew", Gradient("flametal_item_d", new Color(0.35f, 0.08f, 0.02f), new Color(1f, 0.6f, 0.2f)), 0.7f, 0.6f)
            .SetColor("_EmissionColor", new Color(1f, 0.35f, 0.05f));
        Item("Gold", Gradient("gold_item_d", new Color(0.45f, 0.3f, 0.05f), new Color(1f, 0.85f, 0.35f)), 0.9f, 0.8f);

        // Brown wood grain crossed by two grey straps, each with a blended first row (a soft edge).
        Color Mixed(int x, int y, int size)
        {
            Color wood = Brown(0.7f + 0.3f * (x * 5 % 7) / 6f);
            Color strap = Grey(0.35f + 0.4f * (x * 7 % 16) / 15f);
            int band = y * 8 / size;
            return band == 1 || band == 6 ? (y * 8 % size == 0 ? Color.Lerp(wood, strap, 0.6f) : strap) : wood;
        }
        Material beam = Mat("woodbeam", Paint("woodbeam_d", 32, Mixed), 0.1f, 0.2f);
        Material strapMat = Mat("ironstrap", Gradient("ironstrap_d", Grey(0.3f), Grey(0.7f)), 0.5f, 0.3f);
        strapMat.SetColor("_EmissionColor", Color.black);
        foreach (string name in new[] { "woodiron_beam", "woodiron_beam_26", "woodiron_beam_45", "woodiron_beam_67", "woodiron_pole" })
            AddPiece(name, WearNTear.MaterialType.Iron, 1000f, Paint(name + "_icon", 16, Mixed), new[] { beam, strapMat },
                ("Wood", 2), ("Iron", name.EndsWith("pole") ? 1 : 2));
        AddPiece("wood_beam", WearNTear.MaterialType.Wood, 200f, Gradient("wood_beam_icon", Brown(0.5f), Brown(1f)),
            new[] { Mat("wood", Gradient("wood_d", Brown(0.6f), Brown(1f))) }, ("Wood", 2));
    }

    private Material Item(string name, Texture2D texture, float metallic = -1f, float glossiness = -1f)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<ItemDrop>();
        Material mat = Mat(name.ToLowerInvariant() + "_mat", texture, metallic, glossiness);
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { mat };
        m_prefabs.Add(go);
        return mat;
    }

    private void AddPiece(string name, WearNTear.MaterialType type, float health, Texture2D icon, Material[] materials, params (string item, int amount)[] recipe)
    {
        GameObject go = new GameObject(name);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f);
        piece.m_resources = recipe.Select(r => new Piece.Requirement
        {
            m_resItem = GetPrefab(r.item).GetComponent<ItemDrop>(),
            m_amount = r.amount,
            m_recover = true,
        }).ToArray();
        WearNTear wnt = go.AddComponent<WearNTear>();
        wnt.m_materialType = type;
        wnt.m_health = health;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        m_prefabs.Add(go);
    }

    private static Material Mat(string name, Texture2D texture, float metallic = -1f, float glossiness = -1f)
    {
        Material mat = new Material(name) { mainTexture = texture };
        if (metallic >= 0f)
        {
            mat.SetFloat("_Metallic", metallic);
            mat.SetFloat("_Glossiness", glossiness);
        }
        return mat;
    }

    private static Color Brown(float v)
    {
        return new Color(0.55f * v, 0.35f * v, 0.18f * v);
    }

    private static Color Grey(float v)
    {
        return new Color(v * 0.97f, v, v * 1.03f);
    }

    private static Texture2D Gradient(string name, Color dark, Color light)
    {
        return Paint(name, 16, (x, y, size) => Color.Lerp(dark, light, (x + y) / (2f * size - 2f)));
    }

    private static Texture2D Paint(string name, int size, Func<int, int, int, Color> pixel)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
        Color32[] px = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                px[y * size + x] = pixel(x, y, size);
        tex.SetPixels32(px);
        return tex;
    }
}
