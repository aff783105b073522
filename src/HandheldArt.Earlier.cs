/*
 * Replaces a handheld artillery item's stock visuals under its "attach" child with a generated
 * model, then adds whatever that model needs to fire or reload. Build takes one of three paths,
 * chosen by the art key and by whether the item uses heavy bolts: a rebuilt heavy bolt, a clone of
 * the stock bolt mesh as the loaded bolt, or muzzle markers and moving parts for non-bolt weapons.
 * AddMechanism and Muzzle serve the last path. BuildMagazine separately swaps the look of a
 * magazine item.
 */
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class HandheldArt
    {
        public static void Build(ObjectDB db, IModHost host, GameObject item, string art, bool boltWeapon)
        {
            Transform attach = item.transform.Find("attach");
            var crossbow = attach.GetComponent<WeaponLoadState>();
            // The stock bolt mesh is found by its texture name, with inactive children included,
            // before m_loaded is replaced further down. It stays null when no renderer matches,
            // and that turns the cloned-bolt path off.
            MeshRenderer existing = crossbow.m_loaded.GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(renderer => renderer.sharedMaterial?.mainTexture?.name == "bolts_d");
            // Hiding runs before the new model is built, so only the stock visuals are switched
            // off and the model added next stays active.
            foreach (Transform visual in attach) visual.gameObject.SetActive(false);
            GameObject model = ItemModel.BuildModel(db, host, attach, art + "-frame");
            if (art == "bronze-handcannon" || art == "bronze-duckfoot") model.transform.localPosition = new Vector3(0f, 0.07f, 0.105f);
            if (art == "flint-light-repeater" || art == "bronze-repeating-crossbow" || art == "flint-volley-crossbow" || art == "bronze-volley-crossbow")
            {
                // The model is enlarged about a fixed pivot: shifting it by pivot × (1 − scale)
                // keeps that point in place. For flint-light-repeater, scale 1.18 and pivot y
                // −0.026 give a y offset of 0.00468.
                Vector3 pivot = new Vector3(0f, art == "flint-light-repeater" || art == "bronze-repeating-crossbow" ? -0.026f : -0.03f, -0.047f);
                float scale = art == "flint-light-repeater" || art == "flint-volley-crossbow" ? 1.18f : 1.22f;
                model.transform.localScale = Vector3.one * scale;
                model.transform.localPosition = pivot * (1f - scale);
            }
            bool heavy = HandheldTrollHunter.UsesHeavyBolts(item.name);
            // && binds tighter than ||, so heavy-bolt items always enable the load state, and
            // other items only when they are bolt weapons and a stock bolt mesh was found.
            crossbow.enabled = boltWeapon && existing != null || heavy;
            if (heavy)
            {
                // Heavy-bolt items get a freshly built bolt as the loaded visual, hidden at first,
                // plus an empty unloaded marker parented to the model.
                crossbow.m_loaded = HandheldTrollHunter.BuildBolt(db, host, model.transform, "light-ammo", false);
                crossbow.m_loaded.SetActive(false);
                crossbow.m_unloaded = new GameObject("Unloaded bolt channel");
                crossbow.m_unloaded.transform.SetParent(model.transform, false);
                if (art == "meadows-siege-crossbow")
                {
                    GameObject crank = ItemModel.BuildModel(db, host, model.transform, art + "-crank", false);
                    crank.transform.localPosition = new Vector3(0.083f, 0.031f, -0.157f);
                    crank.AddComponent<HandheldSiegeCrank>();
                }
            }
            else if (crossbow.enabled)
            {
                // Reaching this branch means existing is non-null, so its mesh and material can be
                // shared by a clone that sits on the model's layer.
                var boltMount = new GameObject("Loaded bolt")
                {
                    layer = model.layer
                };
                boltMount.transform.SetParent(model.transform, false);
                boltMount.transform.localPosition = art == "flint-light-repeater" || art == "flint-volley-crossbow"
                    ? new Vector3(0f, 0.067f, 0.323f)
                    : art == "bronze-repeating-crossbow" || art == "bronze-volley-crossbow"
                        ? new Vector3(0f, 0.07f, 0.338f)
                        : new Vector3(0f, 0.062f, 0.281f);
                // The clone is turned 90° about X, shrunk and placed at a per-art spot. It starts
                // hidden and becomes m_loaded, with an empty object as m_unloaded.
                boltMount.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                boltMount.transform.localScale = new Vector3(0.46f, 0.56f, 0.46f);
                var bolt = boltMount.AddComponent<MeshFilter>();
                bolt.sharedMesh = existing.GetComponent<MeshFilter>().sharedMesh;
                boltMount.AddComponent<MeshRenderer>().sharedMaterial = existing.sharedMaterial;
                boltMount.SetActive(false);
                crossbow.m_unloaded = new GameObject("Unloaded bolt channel");
                crossbow.m_unloaded.transform.SetParent(model.transform, false);
                crossbow.m_loaded = boltMount;
            }
            else
            {
                // The scattergun and blackmetal repeater get moving parts, the duckfoot gets its
                // barrel markers, and other non-bolt art gets one muzzle marker at a per-art
                // offset. A bolt weapon with no stock mesh gets none of these.
                if (art == "silver-scattergun" || art == "blackmetal-repeater") AddMechanism(db, host, model, art);
                else if (art == "bronze-duckfoot") HandheldDuckfoot.Fit(model.transform);
                else if (!boltWeapon)
                {
                    var muzzle = new GameObject(art == "surtling-flamethrower" ? "Surtling flamethrower nozzle" : "Field Artillery muzzle").transform;
                    muzzle.SetParent(model.transform, false);
                    muzzle.localPosition = art == "bronze-handcannon" ? new Vector3(0f, 0.024f, 0.248f)
                        : art == "iron-flintlock" ? new Vector3(0f, 0.039f, 0.709f)
                        : art == "iron-blunderbuss" ? new Vector3(0f, 0.036f, 0.483f)
                        : art == "silver-breechloading-rifle" ? new Vector3(0f, 0.049f, 0.674f)
                        : art == "surtling-flamethrower" ? new Vector3(0f, 0.067f, 0.622f)
                        : new Vector3(0f, 0.044f, 0.21f);
                    if (art == "surtling-flamethrower") muzzle.gameObject.AddComponent<HandheldFlameJet>();
                }
            }
        }

        private static void AddMechanism(ObjectDB db, IModHost host, GameObject model, string art)
        {
            bool rotor = art == "blackmetal-repeater";
            model.transform.localPosition = new Vector3(0.022f, 0.037f, -0.415f);
            GameObject moving = ItemModel.BuildModel(db, host, model.transform, art + (rotor ? "-rotor" : "-barrels"), false);
            moving.transform.localPosition = rotor ? new Vector3(0f, 0.075f, 0f) : new Vector3(0f, 0.027f, 0.104f);
            // The BoxCollider grows to cover the moving part: that part's mesh bounds, shifted by
            // its local position only (rotation and scale are not applied), are merged into the
            // box.
            BoxCollider collider = model.GetComponent<BoxCollider>();
            Bounds bounds = new Bounds(collider.center, collider.size);
            Bounds mechanism = moving.GetComponent<MeshFilter>().sharedMesh.bounds;
            bounds.Encapsulate(mechanism.min + moving.transform.localPosition);
            bounds.Encapsulate(mechanism.max + moving.transform.localPosition);
            collider.center = bounds.center;
            collider.size = bounds.size;
            // The rotor gets one muzzle fixed on the model and leaves right null. The barrels get
            // two muzzles, 0.039 to either side, parented to the moving part so they follow it.
            Transform left = rotor ? Muzzle(model.transform, new Vector3(0f, 0.137f, 0.644f)) : Muzzle(moving.transform, new Vector3(-0.039f, 0.033f, 0.489f));
            Transform right = rotor ? null : Muzzle(moving.transform, new Vector3(0.039f, 0.033f, 0.489f));
            model.AddComponent<HandheldMechanism>().Configure(moving.transform, left, right, rotor);
        }

        private static Transform Muzzle(Transform parent, Vector3 position)
        {
            Transform muzzle = new GameObject("Field Artillery muzzle").transform;
            muzzle.SetParent(parent, false);
            muzzle.localPosition = position;
            return muzzle;
        }

        /// <summary>
        /// Every renderer and collider on the item, inactive ones included, is disabled, and the
        /// magazine frame is added in their place.
        /// </summary>
        internal static void BuildMagazine(ObjectDB db, IModHost host, GameObject item, bool fiery)
        {
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (Collider collider in item.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            // When fiery, the mapper turns flint and chipped_flint surfaces into ember and leaves
            // all others unchanged; otherwise no mapper is passed.
            GameObject magazine = ItemModel.BuildModel(db, host, item.transform, "flint-bolt-magazine-frame", true,
                fiery ? surface => surface == "flint" || surface == "chipped_flint" ? "ember" : surface : null);
            magazine.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            magazine.transform.localPosition = Vector3.up * 0.075f;
        }
    }
}
