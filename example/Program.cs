// The host's part, run on the stand-ins in ../stubs: the game loads its content, BepInEx loads the
// plug-in, the game announces its prefabs, then this prints each piece that the mod registered.
using System;
using System.Linq;
using UnityEngine;
using WeaponAttributesMod;

GameContent.Load();
new GameObject("BepInEx_Manager").AddComponent<WeaponAttributesPlugin>();
GameContent.AnnounceVanillaPrefabs();

PieceTable table = ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>();
Console.WriteLine();
foreach (GameObject prefab in table.m_pieces)
{
    Piece piece = prefab.GetComponent<Piece>();
    string station = piece.m_craftingStation != null ? piece.m_craftingStation.m_name : "none";
    Console.WriteLine($"{prefab.name}: \"{piece.m_name}\" in {table.name}, category {piece.m_category}, built at: {station}");
    Console.WriteLine("  requires: " + string.Join(", ", piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name)));
}
