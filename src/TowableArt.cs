/*
 * Fits visuals onto gun prefabs after they are built. FitPrefab receives a cart prefab and the new
 * gun: it stores the cart's plank material and, for two carriage kinds, replaces their wheel
 * visuals with copies of the cart's wheel meshes. Finish later gives each gunnr_ mesh a copied
 * mesh with new UVs and materials, picking a surface per material slot through Surface; FinishFrom
 * caches the finished materials by name. The cart timber material is only available to Finish once
 * FitPrefab has seen a cart. GroundedHitch relays a trigger handle to its wagon, and
 * SpeedboatHullGeometry emits a hull through callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Solrenia.FieldArtillery;
internal static class TowableArt
{
    /// <summary>
    /// Plank material taken from the first cart seen; while it is null, Surface sends wood slots to
    /// native wood instead of cart timber.
    /// </summary>
    static Material cartWood;
    /// <summary>
    /// Finished materials keyed by finish name; a later call with the same name returns the cached
    /// material and ignores the source, color and metallic passed that time.
    /// </summary>
    static readonly Dictionary<string, Material> Finishes = new();
    /// <summary>
    /// Acts only on guns whose source prefab, as given by StaticTurrets.SourceOf, is one of the
    /// listed kinds; a missing cart leaves the gun unchanged.
    /// </summary>
    internal static void FitPrefab(GameObject cart, GameObject prefab)
    {
        var gun = prefab.GetComponent<Gun>();
        if (!gun || StaticTurrets.SourceOf(gun.m_prefab) is not ("solrenia_flint_ballista" or "solrenia_flametal_pak40"
            or "solrenia_bronze_polybolos" or "solrenia_iron_cannon" or "solrenia_silver_puckle" or "solrenia_blackmetal_gatling"
            or "solrenia_surtling_speedboat" or "bf_maxim" or "solrenia_surtling_flame_carriage"))
            return;
        if (cart)
        {
            // Set once, so the first cart decides cartWood for every later gun.
            if (!cartWood) cartWood = FindMaterial(cart, "Planks5c_low");
            // This tests m_prefab itself rather than its source, so only these two prefab names
            // get cart wheels.
            if (gun.m_prefab is "solrenia_flint_ballista" or "solrenia_iron_cannon")
                FitCartWheels(gun.GetComponent<Vagon>(), cart.GetComponent<Vagon>());
        }
    }
    /// <summary>
    /// For each carriage wheel, takes the first cart wheel on the same side by sign of x and copies
    /// its visible meshes under a new child, hiding the carriage wheel's own renderers. A wheel is
    /// left as it is if it has no SphereCollider, no same-side donor exists, or the donor has no
    /// enabled mesh.
    /// </summary>
    static void FitCartWheels(Vagon carriage, Vagon cart)
    {
        if (!carriage || !cart || cart.m_wheels.Length == 0) return;
        foreach (var wheel in carriage.m_wheels)
        {
            // An x of exactly 0 counts as the left side.
            var right = wheel.transform.localPosition.x > 0;
            var donor = cart.m_wheels.FirstOrDefault(candidate => candidate.transform.localPosition.x > 0 == right);
            var sphere = wheel.GetComponent<SphereCollider>();
            if (!donor || !sphere) continue;
            var meshes = donor.GetComponentsInChildren<MeshRenderer>(true)
                .Where(renderer => renderer.enabled && renderer.GetComponent<MeshFilter>()?.sharedMesh)
                .ToArray();
            // Checked before the original renderers are hidden, so a wheel never loses its visuals
            // without getting copies.
            if (meshes.Length == 0) continue;
            foreach (var renderer in wheel.GetComponentsInChildren<MeshRenderer>(true))
                renderer.enabled = false;
            var visual = new GameObject("Field Artillery Valheim cart wheel").transform;
            visual.SetParent(wheel.transform, false);
            visual.localRotation = Quaternion.Euler(0, right ? -90 : 90, 0);
            // Sizes the copy by collider radius over 0.51: radius 0.51 gives scale 1, and radius
            // 0.765 gives 1.5.
            visual.localScale = Vector3.one * (sphere.radius / 0.51f);
            foreach (var donorMesh in meshes)
            {
                var copy = new GameObject(donorMesh.name) { layer = wheel.gameObject.layer };
                copy.transform.SetParent(visual, false);
                // Copies keep their layout relative to the donor wheel by being expressed in the
                // donor's local frame; lossyScale carries over the donor mesh's world scale.
                copy.transform.localPosition = donor.transform.InverseTransformPoint(donorMesh.transform.position);
                copy.transform.localRotation = Quaternion.Inverse(donor.transform.rotation) * donorMesh.transform.rotation;
                copy.transform.localScale = donorMesh.transform.lossyScale;
                copy.AddComponent<MeshFilter>().sharedMesh = donorMesh.GetComponent<MeshFilter>().sharedMesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = donorMesh.sharedMaterials;
            }
        }
    }
    /// <summary>
    /// For every renderer with a gunnr_ mesh, replaces each submesh's material with a finish chosen
    /// from its slot name and squeezes that submesh's UVs into the finish's texture rect. It then
    /// calls StaticTurrets.Finish, and also MaximArt.Finish for bf_maxim sources.
    /// </summary>
    internal static void Finish(Gun gun, ObjectDB db)
    {
        var kind = StaticTurrets.SourceOf(gun.m_prefab);
        var mistlandsSource = kind == "bf_maxim";
        foreach (var renderer in gun.GetComponentsInChildren<MeshRenderer>(true))
        {
            var meshFilter = renderer.GetComponent<MeshFilter>();
            var source = meshFilter?.sharedMesh;
            if (!source || !source.name.StartsWith("gunnr_", StringComparison.Ordinal)) continue;
            var materials = renderer.sharedMaterials;
            // Works on a mesh copy so the shared asset's UVs are untouched; submesh s pairs with
            // material s.
            var mesh = UnityEngine.Object.Instantiate(source);
            var uvs = mesh.uv;
            for (var s = 0; s < materials.Length; s++)
            {
                // The slot is the last space-separated word of the material name, so "gun
                // dark_iron" yields dark_iron.
                var slot = materials[s].name.Split(' ').Last();
                // On the iron cannon, the barrel's dark_iron is finished as bronze.
                if (kind == "solrenia_iron_cannon" && renderer.name == "cannon-barrel" && slot == "dark_iron")
                    slot = "cannon_bronze";
                var (material, rect) = Surface(db, slot, mistlandsSource && renderer.name == "maxim_swivel");
                materials[s] = material;
                // Distinct remaps a vertex shared by several triangles of the same submesh only
                // once.
                foreach (var vertex in mesh.GetTriangles(s).Distinct())
                {
                    // Clamps to 0..1, then maps into the rect: with rect (0.22,0.16)-(0.77,0.65),
                    // uv (0.5,0.5) becomes (0.22+0.275, 0.16+0.245) = (0.495, 0.405).
                    var uv = new Vector2(Mathf.Clamp01(uvs[vertex].x), Mathf.Clamp01(uvs[vertex].y));
                    uvs[vertex] = rect.min + Vector2.Scale(uv, rect.size);
                }
            }
            mesh.uv = uvs;
            // Tangents depend on UVs, so they are rebuilt after the remap for normal mapping.
            mesh.RecalculateTangents();
            meshFilter.sharedMesh = mesh;
            renderer.sharedMaterials = materials;
        }
        StaticTurrets.Finish(gun, db);
        if (mistlandsSource) MaximArt.Finish(db, gun);
    }
    /// <summary>
    /// Returns a material and the UV rect its texture should use. cannon_bronze gets bronze, wood
    /// slots get cart timber once cartWood is known, four dark slots get finishes made from item
    /// textures, and everything else comes from ItemModel.NativeSurface.
    /// </summary>
    static (Material, Rect) Surface(ObjectDB db, string slot, bool mistlandsShield)
    {
        if (slot == "cannon_bronze")
        {
            var fallback = ItemModel.NativeSurface(db, "bronze");
            var source = db.GetItemPrefab("ShieldBronzeBuckler")?.GetComponentsInChildren<MeshRenderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials)
                .FirstOrDefault(material => material && material.mainTexture);
            var material = FinishFrom(db, "cast cannon bronze", source ?? fallback.Material,
                new(0.82f, 0.65f, 0.48f), 0.62f);
            material.SetFloat("_Glossiness", 0.27f);
            material.SetFloat("_BumpScale", 0.38f);
            // The hand-set rect applies only when a buckler texture was found; otherwise the
            // native bronze surface supplies both the material and the rect.
            return (material, source is null ? fallback.Face : Rect.MinMaxRect(0.22f, 0.16f, 0.77f, 0.65f));
        }
        // Wood slots use cart timber only while cartWood is set; otherwise they fall through to
        // native wood below.
        if (slot is "wood" or "weathered_pine" or "worked_ash" or "wheel_oak" && cartWood)
            return (FinishFrom(db, "cart timber", cartWood, new(0.9f, 0.84f, 0.76f), 0.02f),
                Rect.MinMaxRect(0.07f, 0.11f, 0.91f, 0.29f));
        // If the item texture is missing, these slots fall to the native mapping below: flametal
        // becomes bronze and the rest become iron.
        if (slot is "blackmetal" or "blackwood" or "flametal" or "paint")
        {
            // paint on the maxim_swivel renderer of a bf_maxim gun uses marble; paint anywhere
            // else uses the black metal finish, the same as blackmetal.
            var (item, texture, color, metal, rect) = slot switch
            {
                "blackwood" => ("Blackwood", "blackwood_d", new Color(0.88f, 0.72f, 0.64f), 0.02f,
                    Rect.MinMaxRect(0.2f, 0.13f, 0.83f, 0.82f)),
                "flametal" => ("FlametalNew", "Flametalore_d", new Color(1.02f, 0.83f, 0.65f), 0.24f,
                    Rect.MinMaxRect(0.07f, 0.49f, 0.46f, 0.88f)),
                "paint" when mistlandsShield => ("BlackMarble", "marble_item_d",
                    new Color(0.82f, 0.86f, 0.82f), 0.04f, Rect.MinMaxRect(0.1f, 0.11f, 0.89f, 0.89f)),
                _ => ("BlackMetal", "blackmetal_d", new Color(0.62f, 0.74f, 0.65f), 0.32f,
                    Rect.MinMaxRect(0.1f, 0.11f, 0.89f, 0.89f))
            };
            var source = FindMaterial(db.GetItemPrefab(item), texture);
            if (source)
                return (FinishFrom(db, item, source, color, metal), rect);
        }
        // Any slot not listed here, including dark_iron, ends up as native iron.
        return ItemModel.NativeSurface(db, slot switch
        {
            "wood" or "weathered_pine" or "worked_ash" or "wheel_oak" => "wood",
            "tarred_oak" => "finewood",
            "hemp" or "leather" => "leather",
            "chipped_flint" or "flint" => "flint",
            "brass" or "aged_bronze" or "bronze" or "flametal" => "bronze",
            "worn_steel" => "silver",
            "rubber" => "dark",
            _ => "iron"
        });
    }
    /// <summary>
    /// A null prefab gives null; otherwise returns the first material among its renderers whose
    /// main texture has exactly this name.
    /// </summary>
    static Material FindMaterial(GameObject prefab, string texture) => prefab is null ? null
        : prefab.GetComponentsInChildren<MeshRenderer>(true)
        .SelectMany(renderer => renderer.sharedMaterials)
        .FirstOrDefault(material => material && material.mainTexture?.name == texture);
    /// <summary>
    /// Clones the native iron material and gives it the source's main texture, tint and normal map.
    /// Only the first call for a name builds a material; it is cached after that.
    /// </summary>
    static Material FinishFrom(ObjectDB db, string name, Material source, Color color, float metallic)
    {
        if (Finishes.TryGetValue(name, out var finish)) return finish;
        finish = new(ItemModel.NativeSurface(db, "iron").Material) { name = "Field Artillery " + name,
            mainTexture = source.mainTexture, color = color };
        // When the source has no normal map, the clone's _BumpMap and keyword are cleared so it
        // does not keep the iron base's normals.
        var normal = source.HasProperty("_BumpMap") ? source.GetTexture("_BumpMap") : null;
        finish.SetTexture("_BumpMap", normal);
        if (normal) finish.EnableKeyword("_NORMALMAP"); else finish.DisableKeyword("_NORMALMAP");
        finish.SetFloat("_Metallic", metallic);
        finish.SetFloat("_Glossiness", 0.22f);
        Finishes.Add(name, finish);
        return finish;
    }
}
/// <summary>
/// Cross sections along z, each turned into a 16-point ring; Build joins consecutive rings with
/// quads and closes both ends with triangle fans.
/// </summary>
internal static class SpeedboatHullGeometry
{
    /// <summary>
    /// Only Position applies this scale; the ring points that Build passes to its callbacks are
    /// unscaled.
    /// </summary>
    internal static readonly Vector3 Scale = new(1.37f, 1, 1.85f);
    /// <summary>
    /// Stations in increasing z; index 0 is capped as the stern, and the last station, with
    /// halfBeam near zero, pinches the bow.
    /// </summary>
    internal static readonly (float z, float halfBeam, float sheerHeight, float chineHeight, float deckHeight)[] Sections =
    [
        (-2.18f, .72f, .48f, -.24f, .48f),
        (-1.78f, .86f, .455f, -.37f, .425f),
        (-1.23f, .89f, .46f, -.416f, .401f),
        (-.57f, .91f, .47f, -.45f, .401f),
        (.72f, .84f, .56f, -.43f, .408f),
        (1.03f, .78f, .6f, -.38f, .542f),
        (1.61f, .58f, .67f, -.28f, .6f),
        (2.16f, .31f, .78f, -.08f, .724f),
        (2.48f, .017f, .85f, .2f, .85f),
    ];
    const int DeckPlanks = 7;
    /// <summary>
    /// Must equal 4 points per side × 2 plus DeckPlanks + 1 deck points: 8 + 8 = 16.
    /// </summary>
    const int RingSize = 16;

    internal static Vector3 Position(float x, float y, float z) => Vector3.Scale(new(x, y, z), Scale);
    /// <summary>
    /// strip receives a surface name and four corners (previous i, next i, next i+1, previous i+1);
    /// end receives the cap triangles. Nine stations give 8 gaps × 16 = 128 strips, plus 16
    /// triangles at each end.
    /// </summary>
    internal static void Build(Action<string, Vector3, Vector3, Vector3, Vector3> strip,
        Action<Vector3, Vector3, Vector3> end)
    {
        var previous = Ring(0);
        Cap(previous, 0, true, end);
        for (var station = 1; station < Sections.Length; station++)
        {
            var next = Ring(station);
            for (var i = 0; i < RingSize; i++)
            {
                // Wraps index 15 back to 0, which closes the ring.
                var after = (i + 1) % RingSize;
                strip(Surface(i), previous[i], next[i], next[after], previous[after]);
            }
            previous = next;
        }
        Cap(previous, Sections.Length - 1, false, end);
    }
    /// <summary>
    /// Indices 0–3 run up the left side from chine to sheer, 12–15 mirror them on the right from
    /// sheer down, and 4–11 are eight points from left to right at deckHeight.
    /// </summary>
    static Vector3[] Ring(int station)
    {
        var section = Sections[station];
        var ring = new Vector3[RingSize];
        for (var side = -1; side <= 1; side += 2)
        {
            void AddStrake(int i, float width, float height)
            {
                // height 0 puts the point at chineHeight and 1 at sheerHeight; width scales
                // halfBeam.
                ring[side < 0 ? i : RingSize - 1 - i] = new(side * section.halfBeam * width,
                    section.chineHeight + (section.sheerHeight - section.chineHeight) * height, section.z);
            }
            AddStrake(0, .08f, 0);
            AddStrake(1, .72f, .46f);
            AddStrake(2, .95f, .76f);
            AddStrake(3, 1, 1);
        }
        for (var i = 0; i <= DeckPlanks; i++)
        {
            // i=0 gives −0.87, i=7 gives +0.87, and i=3 gives (6/7 − 1) · 0.87 ≈ −0.124.
            var across = (2 * i / (float)DeckPlanks - 1) * .87f;
            ring[4 + i] = new(section.halfBeam * across, section.deckHeight, section.z);
        }
        return ring;
    }
    /// <summary>
    /// Surface name for the strip between ring points i and i+1; strip 15 joins the right bottom to
    /// the left bottom, and strips 4–10 alternate across the deck.
    /// </summary>
    static string Surface(int i) => i switch
    {
        0 or 14 or 15 => "rawwood",
        1 or 13 => "finewood",
        2 or 12 => "wood",
        3 or 11 => "rawwood",
        _ when i % 2 == 0 => "wood",
        _ => "finewood"
    };
    /// <summary>
    /// Fans triangles from every ring edge to a center at mid height between chine and sheer;
    /// vertex order is swapped between stern and bow, so the two ends wind in opposite directions.
    /// </summary>
    static void Cap(Vector3[] ring, int station, bool stern,
        Action<Vector3, Vector3, Vector3> end)
    {
        var section = Sections[station];
        var center = new Vector3(0, (section.chineHeight + section.sheerHeight) * .5f, section.z);
        for (var i = 0; i < ring.Length; i++)
        {
            var next = ring[(i + 1) % ring.Length];
            if (stern) end(center, ring[i], next);
            else end(center, next, ring[i]);
        }
    }
}
