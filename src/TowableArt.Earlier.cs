/*
 * Dresses towable gun carriages with materials and, for two carriages, with wheel meshes copied
 * from a cart prefab. FitPrefab stores the cart's plank material in a static field and copies the
 * cart's wheel visuals onto matching gun wheels. Finish replaces each gunnr_ mesh with a copy
 * whose UVs are squeezed into an atlas region of the chosen surface texture, then passes the gun
 * to StaticTurrets.Finish and, for the maxim, to MaximArt.Finish. Wood slots use the cart timber
 * only if FitPrefab has already seen a cart with the plank material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal static class TowableArt
{
    /// <summary>
    /// Keyed by finish name alone, so the source and tint from the first request for a name stay in
    /// effect for every later request.
    /// </summary>
    static readonly Dictionary<string, Material> Finishes = new();
    /// <summary>
    /// Stays null until a cart with a Planks5c_low textured material is seen, and while it is null
    /// the lookup is retried on each cart.
    /// </summary>
    private static Material cartWood;

    internal static void FitPrefab(GameObject cart, GameObject prefab)
    {
        var gun = prefab.GetComponent<Gun>();
        if (gun == null || StaticTurrets.SourceOf(gun.m_prefab) is not
            ("solrenia_flint_ballista" or "solrenia_flametal_pak40" or "solrenia_bronze_polybolos" or
            "solrenia_iron_cannon" or "solrenia_silver_puckle" or "solrenia_blackmetal_gatling" or
            "solrenia_surtling_speedboat" or "bf_maxim" or
            "solrenia_surtling_flame_carriage")) return;
        if (cart != null)
        {
            if (cartWood == null) cartWood = FindMaterial(cart, "Planks5c_low");
            // Wheel fitting checks the gun's own prefab name rather than its source, so only these
            // two prefabs get cart wheels.
            if (gun.m_prefab is "solrenia_flint_ballista" or "solrenia_iron_cannon")
                FitCartWheels(gun.GetComponent<Vagon>(), cart.GetComponent<Vagon>());
        }
    }

    private static void FitCartWheels(Vagon carriage, Vagon cart)
    {
        if (carriage == null || cart == null || cart.m_wheels.Length == 0) return;
        foreach (var gunWheel in carriage.m_wheels)
        {
            // Wheels pair by side: a gun wheel with positive local x takes the first cart wheel
            // that is also right of center, and an x of exactly 0 counts as left.
            var right = gunWheel.transform.localPosition.x > 0f;
            var cartWheel = cart.m_wheels.FirstOrDefault(candidate =>
                candidate.transform.localPosition.x > 0f == right);
            var collider = gunWheel.GetComponent<SphereCollider>();
            if (cartWheel == null || collider == null) continue;

            var visuals = cartWheel.GetComponentsInChildren<MeshRenderer>(true)
                .Where(renderer => renderer.enabled && renderer.GetComponent<MeshFilter>()?.sharedMesh != null)
                .ToArray();
            if (visuals.Length == 0) continue;
            // The gun wheel's own meshes are hidden, not removed, and only when the cart wheel has
            // visible meshes to replace them.
            foreach (var renderer in gunWheel.GetComponentsInChildren<MeshRenderer>(true))
                renderer.enabled = false;

            var model = new GameObject("Field Artillery Valheim cart wheel").transform;
            model.SetParent(gunWheel.transform, false);
            model.localRotation = Quaternion.Euler(0f, right ? -90f : 90f, 0f);
            // Scale is the collider radius over 0.51, so a radius of 0.51 keeps the cart wheel's
            // size and 0.255 halves it; the two sides get opposite quarter turns.
            model.localScale = Vector3.one * (collider.radius / 0.51f);
            foreach (var source in visuals)
            {
                var part = new GameObject(source.name) { layer = gunWheel.gameObject.layer };
                part.transform.SetParent(model, false);
                // Each part keeps its offset and rotation relative to the cart wheel, and the
                // source's world scale becomes its local scale under the scaled model.
                part.transform.localPosition = cartWheel.transform.InverseTransformPoint(source.transform.position);
                part.transform.localRotation = Quaternion.Inverse(cartWheel.transform.rotation) *
                                               source.transform.rotation;
                part.transform.localScale = source.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
            }
        }
    }

    internal static void Finish(Gun gun, ObjectDB db)
    {
        var source = StaticTurrets.SourceOf(gun.m_prefab);
        var maxim = source is "bf_maxim";
        foreach (var renderer in gun.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            // Only gunnr_ meshes are retextured, and each is instantiated so the shared asset
            // keeps its own UVs.
            if (mesh == null || !mesh.name.StartsWith("gunnr_", StringComparison.Ordinal)) continue;
            var materials = renderer.sharedMaterials;
            var copy = UnityEngine.Object.Instantiate(mesh);
            var uvs = copy.uv;
            for (var submesh = 0; submesh < materials.Length; submesh++)
            {
                // The slot is the last space-separated word of the material name, so "Carriage
                // wheel_oak" gives wheel_oak.
                var slot = materials[submesh].name.Split(' ').Last();
                if (source == "solrenia_iron_cannon" && renderer.name == "cannon-barrel" && slot == "dark_iron")
                    slot = "cannon_bronze";
                var (surface, atlas) = Surface(db, slot, maxim && renderer.name == "maxim_swivel");
                materials[submesh] = surface;
                // Each distinct vertex of the submesh is clamped to 0..1 and mapped into the atlas
                // rectangle: (0.5, 0.5) in the cart timber rect 0.07..0.91 by 0.11..0.29 becomes
                // (0.49, 0.20).
                foreach (var index in copy.GetTriangles(submesh).Distinct())
                {
                    var uv = new Vector2(Mathf.Clamp01(uvs[index].x), Mathf.Clamp01(uvs[index].y));
                    uvs[index] = atlas.min + Vector2.Scale(uv, atlas.size);
                }
            }
            copy.uv = uvs;
            copy.RecalculateTangents();
            renderer.GetComponent<MeshFilter>().sharedMesh = copy;
            renderer.sharedMaterials = materials;
        }
        StaticTurrets.Finish(gun, db);
        if (maxim) MaximArt.Finish(db, gun);
    }

    private static (Material Material, Rect Atlas) Surface(ObjectDB db, string slot, bool mistlandsShield)
    {
        if (slot == "cannon_bronze")
        {
            // The native bronze surface supplies both the texture and the atlas when no bronze
            // buckler material with a texture is found.
            var native = ItemModel.NativeSurface(db, "bronze");
            var shield = db.GetItemPrefab("ShieldBronzeBuckler")?.GetComponentsInChildren<MeshRenderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials).FirstOrDefault(material =>
                    material != null && material.mainTexture != null);
            var source = shield ?? native.Material;
            var material = FinishFrom(db, "cast cannon bronze", source, new Color(0.82f, 0.65f, 0.48f), 0.62f);
            // These values are set on every call, also on the cached material, so they override
            // the 0.22 gloss that FinishFrom sets.
            material.SetFloat("_Glossiness", 0.27f);
            material.SetFloat("_BumpScale", 0.38f);
            return shield == null ? (material, native.Atlas) : (material,
                Rect.MinMaxRect(0.22f, 0.16f, 0.77f, 0.65f));
        }
        // The pattern ends at &&, so cart timber is used only when the slot is a wood name and the
        // plank material has been found.
        if (slot is "wood" or "weathered_pine" or "worked_ash" or "wheel_oak" && cartWood != null)
            return (FinishFrom(db, "cart timber", cartWood, new Color(0.9f, 0.84f, 0.76f), 0.02f),
                Rect.MinMaxRect(0.07f, 0.11f, 0.91f, 0.29f));
        if (slot is "blackmetal" or "blackwood" or "flametal" or "paint")
        {
            // Fields are item prefab, texture name, tint, metallic and atlas; paint uses black
            // marble only for the maxim swivel and otherwise black metal.
            var options = slot switch
            {
                "blackwood" => ("Blackwood", "blackwood_d", new Color(0.88f, 0.72f, 0.64f), 0.02f,
                    Rect.MinMaxRect(0.20f, 0.13f, 0.83f, 0.82f)),
                "flametal" => ("FlametalNew", "Flametalore_d", new Color(1.02f, 0.83f, 0.65f), 0.24f,
                    Rect.MinMaxRect(0.07f, 0.49f, 0.46f, 0.88f)),
                "paint" when mistlandsShield => ("BlackMarble", "marble_item_d", new Color(0.82f, 0.86f, 0.82f),
                    0.04f, Rect.MinMaxRect(0.10f, 0.11f, 0.89f, 0.89f)),
                _ => ("BlackMetal", "blackmetal_d", new Color(0.62f, 0.74f, 0.65f), 0.32f,
                    Rect.MinMaxRect(0.10f, 0.11f, 0.89f, 0.89f)),
            };
            var material = FindMaterial(db.GetItemPrefab(options.Item1), options.Item2);
            if (material != null) return (FinishFrom(db, options.Item1, material, options.Item3,
                options.Item4), options.Item5);
        }
        // Slots whose item texture is not found fall through to this mapping, and any unlisted
        // slot becomes iron.
        return ItemModel.NativeSurface(db,
            slot is "wood" or "weathered_pine" or "worked_ash" or "wheel_oak" ? "wood"
            : slot == "tarred_oak" ? "finewood"
            : slot is "hemp" or "leather" ? "leather"
            : slot is "chipped_flint" or "flint" ? "flint"
            : slot is "brass" or "aged_bronze" or "bronze" or "flametal" ? "bronze"
            : slot == "worn_steel" ? "silver"
            : slot == "rubber" ? "dark"
            : "iron");
    }

    private static Material FindMaterial(GameObject prefab, string texture) =>
        prefab == null ? null : prefab.GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(renderer => renderer.sharedMaterials)
            .FirstOrDefault(material => material != null && material.mainTexture?.name == texture);

    private static Material FinishFrom(ObjectDB db, string name, Material source, Color color, float metallic)
    {
        if (Finishes.TryGetValue(name, out var cached)) return cached;
        // Shader and other settings come from a copy of the native iron material, with the
        // source's texture and normal map swapped in.
        var material = new Material(ItemModel.NativeSurface(db, "iron").Material)
        {
            name = "Field Artillery " + name,
            mainTexture = source.mainTexture,
            color = color,
        };
        var normals = source.HasProperty("_BumpMap") ? source.GetTexture("_BumpMap") : null;
        material.SetTexture("_BumpMap", normals);
        // The keyword follows the texture, so normal mapping is on only when the source has a
        // normal map.
        if (normals != null) material.EnableKeyword("_NORMALMAP");
        else material.DisableKeyword("_NORMALMAP");
        material.SetFloat("_Metallic", metallic);
        material.SetFloat("_Glossiness", 0.22f);
        Finishes.Add(name, material);
        return material;
    }
}
