// The start: does the hosts' part (the game, the mod loader, the library) through the stand-ins in
// stubs/, then places each new piece and prints what a player would see.
using System;
using System.Linq;
using Jotunn.Managers;
using StabilityBeams;
using UnityEngine;

// 1. The game makes its vanilla prefabs available.
new GameObject("_NetScene").AddComponent<ZNetScene>();
// 2. The loader loads the plug-in: its Awake binds the config and applies the Harmony patch.
new GameObject("BepInEx_Manager").AddComponent<StabilityBeamsPlugin>();
// 3. The game's scene load raises the library's event, and the plug-in adds its pieces.
PrefabManager.InvokeOnVanillaPrefabsAvailable();

// 4. The player places a vanilla beam, then each new piece of the Hammer table.
Console.WriteLine();
Place(ZNetScene.instance.GetPrefab("woodiron_beam"));
foreach (GameObject prefab in PieceManager.Instance.GetPieceTable("Hammer").m_pieces)
    Place(prefab);

static void Place(GameObject prefab)
{
    GameObject placed = UnityEngine.Object.Instantiate(prefab);
    Piece piece = placed.GetComponent<Piece>();
    WearNTear wnt = placed.GetComponent<WearNTear>();
    wnt.GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss);
    Texture2D tex = (Texture2D)placed.GetComponent<MeshRenderer>().sharedMaterials[0].mainTexture;
    Color32[] px = tex.GetPixels32();
    // The vanilla texture has a strap at 5/32 of its height and wood in the middle.
    Color strap = px[tex.height * 5 / 32 * tex.width + tex.width / 2];
    Color wood = px[tex.height / 2 * tex.width + tex.width / 2];
    Console.WriteLine($"{prefab.name}: \"{piece.m_name}\"");
    Console.WriteLine("  recipe: " + string.Join(", ", piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name)));
    Console.WriteLine($"  health {wnt.m_health}; maxSupport {maxSupport:0.##}, minSupport {minSupport:0.##}, " +
                      $"horizontalLoss {horizontalLoss:0.####}, verticalLoss {verticalLoss:0.####}");
    Console.WriteLine($"  texture {tex.name}: strap #{ColorUtility.ToHtmlStringRGB(strap)}, wood #{ColorUtility.ToHtmlStringRGB(wood)}");
}
