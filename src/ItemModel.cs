using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// Builds item and part models from the plugin's meshes, dressed in materials sampled from stock
/// items ("native" surfaces).
/// </summary>
internal static class ItemModel
{
    /// <summary>The stock item whose look each surface name borrows.</summary>
    private static readonly Dictionary<string, string> Sources = new()
    {
        ["wood"] = "Wood", ["finewood"] = "FineWood", ["rawwood"] = "RoundLog", ["leather"] = "LeatherScraps",
        ["flint"] = "Flint", ["chipped_flint"] = "Flint", ["bronze"] = "Bronze", ["aged_bronze"] = "Bronze", ["brass"] = "Bronze",
        ["iron"] = "Iron", ["dark_iron"] = "Iron", ["worn_steel"] = "Iron", ["silver"] = "Silver", ["dark"] = "Coal",
        ["ember"] = "SurtlingCore", ["blackmetal"] = "BlackMetal", ["blackwood"] = "Blackwood", ["blackmarble"] = "BlackMarble",
    };
    private static readonly Dictionary<string, (Material Material, Rect Face)> Surfaces = new();

    /// <summary>
    /// A copy of the first textured material on the surface's stock item, named after the surface,
    /// with the whole texture as its face. Without the item a plain material stands in, uncached.
    /// </summary>
    internal static (Material Material, Rect Face) NativeSurface(ObjectDB db, string surface)
    {
        if (Surfaces.TryGetValue(surface, out var cached)) return cached;
        var stock = db == null || !Sources.TryGetValue(surface, out var item) ? null : db.GetItemPrefab(item)?
            .GetComponentsInChildren<Renderer>(true).SelectMany(renderer => renderer.sharedMaterials)
            .FirstOrDefault(material => material != null && material.mainTexture != null);
        var result = (new Material(stock != null ? stock : new Material(Shader.Find("Standard"))) { name = surface }, new Rect(0f, 0f, 1f, 1f));
        if (stock != null) Surfaces.Add(surface, result);
        return result;
    }

    /// <summary>
    /// Adds the mesh models/name.obj under parent with one native surface per slot (renamed through
    /// surfaces when given), its UVs fitted into each surface's face. With collider, a box collider
    /// fits the mesh bounds.
    /// </summary>
    internal static GameObject BuildModel(ObjectDB db, IModHost host, Transform parent, string name, bool collider = false,
        Func<string, string> surfaces = null)
    {
        var (source, slots) = Files.Mesh(host, name);
        var model = new GameObject(name) { layer = parent.gameObject.layer };
        model.transform.SetParent(parent, false);
        var mesh = UnityEngine.Object.Instantiate(source);
        mesh.name = source.name;
        var uvs = mesh.uv;
        var materials = new Material[slots.Length];
        for (int i = 0; i < slots.Length; i++)
        {
            var (material, face) = NativeSurface(db, surfaces?.Invoke(slots[i]) ?? slots[i]);
            materials[i] = material;
            foreach (int index in mesh.GetTriangles(i).Distinct())
                uvs[index] = face.min + Vector2.Scale(new Vector2(Mathf.Repeat(uvs[index].x, 1f), Mathf.Repeat(uvs[index].y, 1f)), face.size);
        }
        mesh.uv = uvs;
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterials = materials;
        if (collider)
        {
            var box = model.AddComponent<BoxCollider>();
            box.center = mesh.bounds.center; box.size = mesh.bounds.size;
        }
        return model;
    }
}
