/*
 * Rebuilds a weapon item's held visuals by hiding every child of its "attach" transform and
 * building a replacement frame model in their place, rescaled for the repeater, volley and drum
 * crossbow art. The art key and weapon kind then pick a single extra fitting: a loaded bolt plus
 * launch point wired into the existing WeaponLoadState, a heavy-bolt visual with an optional
 * crank, a moving barrel or rotor mechanism, duckfoot barrel markers, or one muzzle marker. The
 * loaded-bolt mesh is taken from the original loaded object before WeaponLoadState.m_loaded is
 * replaced. BuildMagazine separately hides an item's own renderers and colliders and shows a
 * magazine frame instead, optionally recoloring some surfaces.
 */
using UnityEngine;
using System.Linq;

namespace Solrenia.FieldArtillery;

internal static class HandheldArt
{
    /// <summary>
    /// Name of the child placed at the tip of the loaded bolt; it is internal, so other code can
    /// find the point by this name.
    /// </summary>
    internal const string CrossbowLaunchPoint = "Gunnr bolt launch";
    public static void Build(ObjectDB db, IModHost host, GameObject item, string art, bool boltWeapon)
    {
        var attach = item.transform.Find("attach");
        var load = attach.GetComponent<WeaponLoadState>();
        // Inactive children are searched too, so the hidden original bolt is still found; the ?.
        // chain yields null rather than throwing when a renderer has no material or texture, and
        // loadedBolt is null when no renderer uses that texture.
        var loadedBolt = load.m_loaded.GetComponentsInChildren<MeshRenderer>(true)
            .FirstOrDefault(renderer => renderer.sharedMaterial?.mainTexture?.name == "bolts_d");
        // Every original child is hidden, so only the model built next is visible.
        foreach (Transform child in attach) child.gameObject.SetActive(false);
        var model = ItemModel.BuildModel(db, host, attach, art + "-frame", true);
        if (art is "bronze-handcannon" or "bronze-duckfoot") model.transform.localPosition = new Vector3(0, 0.07f, 0.105f);
        if (HandheldAutomaticCrossbow.IsDrumModel(art) || art is "flint-light-repeater"
                or "bronze-repeating-crossbow" or "flint-volley-crossbow" or "bronze-volley-crossbow")
        {
            // Scaling by factor while moving the model to center * (1 - factor) keeps the point
            // center fixed; for 1.22 the position becomes (0, 0.00572, 0.01034).
            var center = new Vector3(0, -0.026f, -0.047f);
            float factor = art is "flint-light-repeater" or "flint-volley-crossbow"
                ? 1.18f : 1.22f;
            model.transform.localScale = Vector3.one * factor;
            model.transform.localPosition = center * (1 - factor);
        }

        bool heavyBolts = HandheldTrollHunter.UsesHeavyBolts(item.name);
        // && binds tighter than ||, so heavy-bolt weapons enable the load state even when no bolt
        // mesh was found or boltWeapon is false.
        load.enabled = boltWeapon && loadedBolt != null || heavyBolts;
        if (heavyBolts)
        {
            load.m_loaded = HandheldTrollHunter.BuildBolt(db, host, model.transform, "light-ammo", false);
            load.m_loaded.SetActive(false);
            // The unloaded state becomes an empty object under the model, so nothing beyond the
            // frame shows while unloaded.
            load.m_unloaded = new("Unloaded bolt channel");
            load.m_unloaded.transform.SetParent(model.transform, false);
            if (art == "meadows-siege-crossbow")
            {
                var crank = ItemModel.BuildModel(db, host, model.transform, art + "-crank", false);
                crank.transform.localPosition = new(0.083f, 0.031f, -0.157f);
                crank.AddComponent<HandheldSiegeCrank>();
            }
        }
        else if (load.enabled) {
            // Copying the layer makes the bolt render under the same camera and culling rules as
            // the model.
            var bolt = new GameObject("Loaded bolt") { layer = model.layer };
            bolt.transform.SetParent(model.transform, false);
            bolt.transform.localPosition = art switch
            {
                "flint-light-repeater" or "flint-volley-crossbow" => new(0, 0.067f, 0.323f),
                "bronze-repeating-crossbow" or "bronze-volley-crossbow" => new(0, 0.070f, 0.338f),
                "bronze-drum-crossbow" or "flint-drum-crossbow"
                    or "iron-drum-crossbow" => new(0, 0.076f, 0.355f),
                _ => new(0, 0.062f, 0.281f)
            };
            // Turning 90 degrees about X points the mesh's local +Y along the model's forward
            // axis, which the launch-point offset below relies on.
            bolt.transform.localRotation = Quaternion.Euler(90, 0, 0);
            bolt.transform.localScale = new(0.46f, 0.56f, 0.46f);
            bolt.AddComponent<MeshFilter>().sharedMesh =
                loadedBolt.GetComponent<MeshFilter>().sharedMesh;
            bolt.AddComponent<MeshRenderer>().sharedMaterial = loadedBolt.sharedMaterial;
            // The mesh's highest Y is its tip; after the rotation it lies forward, scaled by
            // localScale.y, so a tip of 1.0 puts the launch point 0.56 ahead of the bolt's
            // position.
            float tip = bolt.GetComponent<MeshFilter>().sharedMesh.bounds.max.y;
            WagonModel.Child(model.transform, CrossbowLaunchPoint,
                bolt.transform.localPosition
                + Vector3.forward * (tip * bolt.transform.localScale.y));
            // The bolt starts hidden and is handed to the load state as its loaded object.
            bolt.SetActive(false);
            load.m_unloaded = new("Unloaded bolt channel");
            load.m_unloaded.transform.SetParent(model.transform, false);
            load.m_loaded = bolt;
        }
        else if (art is "silver-scattergun" or "blackmetal-repeater")
            AddMechanism(db, host, model, art);
        else if (art == "bronze-duckfoot") HandheldDuckfoot.Fit(model.transform);
        else if (!boltWeapon)
        {
            // Only non-bolt weapons with none of the above fittings reach this point and get a
            // single muzzle; the flamethrower's muzzle has its own name.
            var muzzle = new GameObject(art == "surtling-flamethrower"
                ? "Surtling flamethrower nozzle" : "Field Artillery muzzle").transform;
            muzzle.SetParent(model.transform, false);
            muzzle.localPosition = art switch
            {
                "bronze-handcannon" => new(0, 0.024f, 0.248f),
                "iron-flintlock" => new(0, 0.039f, 0.709f),
                "iron-blunderbuss" => new(0, 0.036f, 0.483f),
                "silver-breechloading-rifle" => new(0, 0.049f, 0.674f),
                "surtling-flamethrower" => new(0, 0.067f, HandheldFlamethrower.NozzleTip),
                _ => new(0, 0.044f, 0.210f)
            };
            if (art == "surtling-flamethrower")
                muzzle.gameObject.AddComponent<HandheldFlameJet>();
        }
    }

    /// <summary>
    /// Fits the scattergun's moving barrel pair or the repeater's rotor under the frame, widens the
    /// frame's box collider to cover it, and hands the moving part and muzzles to
    /// HandheldMechanism. Scattergun muzzles are parented to the moving barrels so they travel with
    /// them; the repeater's single muzzle sits on the fixed frame and left is null.
    /// </summary>
    private static void AddMechanism(ObjectDB db, IModHost host, GameObject model, string art)
    {
        bool repeater = art == "blackmetal-repeater";
        model.transform.localPosition = new(0.022f, 0.037f, -0.415f);
        var moving = ItemModel.BuildModel(db, host, model.transform, art + (repeater
            ? "-rotor" : "-barrels"), false);
        moving.transform.localPosition = repeater ? new(0, 0.075f, 0) : new(0, 0.027f, 0.104f);
        var collider = model.GetComponent<BoxCollider>();
        var bounds = new Bounds(collider.center, collider.size);
        var movingBounds = moving.GetComponent<MeshFilter>().sharedMesh.bounds;
        // The moving mesh's bounds are shifted by its local position into frame space before being
        // added, so the collider also covers the mechanism.
        bounds.Encapsulate(movingBounds.min + moving.transform.localPosition);
        bounds.Encapsulate(movingBounds.max + moving.transform.localPosition);
        collider.center = bounds.center;
        collider.size = bounds.size;
        var right = repeater
            ? Muzzle(model.transform, new(0, 0.137f, 0.644f))
            : Muzzle(moving.transform, new(-0.039f, 0.033f, 0.489f));
        var left = repeater ? null : Muzzle(moving.transform, new(0.039f, 0.033f, 0.489f));
        model.AddComponent<HandheldMechanism>().Configure(moving.transform, right, left, repeater);
    }
    private static Transform Muzzle(Transform parent, Vector3 position)
    {
        // Uses the same name as the single muzzle built in Build.
        var muzzle = new GameObject("Field Artillery muzzle").transform;
        muzzle.SetParent(parent, false);
        muzzle.localPosition = position;
        return muzzle;
    }

    /// <summary>
    /// Replaces an item's look with the magazine frame; every renderer and collider, including
    /// inactive ones, is disabled first.
    /// </summary>
    internal static void BuildMagazine(ObjectDB db, IModHost host, GameObject item,
        bool fiery, ElementalAmmo.Variant element)
    {
        foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        foreach (var collider in item.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;
        var model = ItemModel.BuildModel(db, host, item.transform,
            "flint-bolt-magazine-frame", true, fiery || element != null
                ? surface => surface is "flint" or "chipped_flint"
                    || (element != null && surface == "aged_bronze")
                        ? fiery ? "ember" : element.Surface : surface
                : null);
        model.transform.localRotation = Quaternion.Euler(90, 0, 0);
        model.transform.localPosition = Vector3.up * 0.075f;
    }
}
