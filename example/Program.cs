// Starts the plug-in as the host does, runs some frames and prints what it registered.
using System;
using System.Linq;
using FieldArtillery.Example;
using UnityEngine;

// Must come first, because every later line reads HostBoot.Scene or HostBoot.Database.
HostBoot.Start();
StandInLoop.Run(50);
System.Console.WriteLine("Prefabs the mod added to the scene:");
// Picks out the mod's prefabs by name: a "solrenia_" or "bf_" prefix, or "surtling" anywhere
// regardless of case.
foreach (var prefab in HostBoot.Scene.m_prefabs.Where(p => p.name.StartsWith("solrenia_") || p.name.StartsWith("bf_") || p.name.Contains("surtling", StringComparison.OrdinalIgnoreCase)))
    System.Console.WriteLine("  " + prefab.name);
System.Console.WriteLine("Build pieces on the hammer:");
// Lists only hammer pieces that have a Gun component or "surtling" in their name; the three stock
// stations have neither.
foreach (var piece in HostBoot.Database.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p.GetComponent<Solrenia.FieldArtillery.Gun>() != null || p.name.Contains("surtling", StringComparison.OrdinalIgnoreCase)))
    System.Console.WriteLine($"  {piece.name} \"{piece.m_name}\" at {(piece.m_craftingStation ? piece.m_craftingStation.name : "no station")}: {string.Join(", ", piece.m_resources.Select(r => (r.m_resItem ? r.m_resItem.name : "?") + " x" + r.m_amount))}");
System.Console.WriteLine("Items the mod added to the item database:");
// Stock items hang under the "stock prefabs" root, so an item with no parent or any other parent
// counts as one the mod added.
foreach (var item in HostBoot.Database.m_items.Where(i => i.transform.parent == null || i.transform.parent.name != "stock prefabs"))
    System.Console.WriteLine($"  {item.name} \"{item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name}\"");
System.Console.WriteLine("Recipes:");
// HostBoot adds no recipes itself.
foreach (var recipe in HostBoot.Database.m_recipes)
    System.Console.WriteLine($"  {recipe.name}: {recipe.m_amount} x {recipe.m_item.name} at {recipe.m_craftingStation.name} <- {string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount))}");
