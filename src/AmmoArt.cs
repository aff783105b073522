using Object = UnityEngine.Object;
using UnityEngine;
using ZNetView = global::ZNetView;
namespace Solrenia.FieldArtillery
{
    internal static class AmmoArt
    {
        /// <summary>
        /// Hides every stock renderer and collider, inactive ones included, then adds a new model.
        /// The cartridge pack is built from parts; every other ammo uses its Model entry.
        /// </summary>
        internal static void Fit(ObjectDB db, IModHost host, GameObject item, AmmoSpec ammo)
        {
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var collider in item.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            // This literal is the same id as AmmoText.CartridgeId.
            if (ammo.Prefab != "bf_maxim_belt")
            {
                var model = ItemModel.BuildModel(db, host, item.transform, ammo.Model, true);
                float base_ = model.GetComponent<MeshFilter>().sharedMesh.bounds.min.y;
                // Lifts the model so its lowest point sits 0.015 above the item origin. A mesh
                // bottom at -0.05 gives a height of 0.065.
                model.transform.localPosition = Vector3.up * (0.015f - base_);
                return;
            }
            var carton = WagonModel.Child(item.transform, "Cartridge leather pack", Vector3.zero);
            var build = new WagonModel(db, carton);
            build.Box("leather", 0, 0.069f, -0.015f, 0.386f, 0.130f, 0.226f);
            build.Box("rawwood", 0, 0.027f, -0.015f, 0.389f, 0.046f, 0.230f);
            build.Box("finewood", 0, 0.131f, -0.042f, 0.386f, 0.035f, 0.171f);
            // Five cartridges 0.067 apart, from -0.134 to 0.134 along the first coordinate.
            for (int x = -2; x <= 2; x++)
            {
                float y = x * 0.067f;
                build.Cylinder("aged_bronze", y, 0.135f, 0.05f, 0.029f, 0.162f, new Vector3(90f, 0f, 0f));
                build.Cylinder("iron", y, 0.135f, 0.132f, 0.025f, 0.057f, new Vector3(90f, 0f, 0f));
            }
            for (int x = -1; x <= 1; x += 2)
            {
                build.Box("dark", x * 0.173f, 0.154f, -0.018f, 0.044f, 0.022f, 0.227f);
                build.Box("bronze", x * 0.173f, 0.117f, 0.11f, 0.052f, 0.059f, 0.021f);
            }
            // Commit before adding the collider. This box stands in for the stock colliders
            // disabled above.
            build.Commit();
            var body = carton.gameObject.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 0.085f, 0.018f);
            body.size = new Vector3(0.39f, 0.17f, 0.29f);
        }
    }

    internal static class AmmoText
    {
        internal static string ForMount(MountedGun gun)
        {
            // The speedboat also takes Iron Bolt, so it gets its own wording before the shared
            // bolt string.
            if (gun.Prefab == "solrenia_surtling_speedboat") return "Iron Bolt, Flint Bolt or Bronze Bolt";
            if (StaticTurrets.UsesBolts(gun.Prefab)) return Bolts;
            // Other mounts name their feed item, so Feed must be set.
            return gun.Feed.Item.Name;
        }

        internal static string MountedDescription(MountedGun gun)
        {
            string feed = ForMount(gun);
            if (gun.CoalFlame) return $"Fuel: {feed}. Holds up to {gun.Feed.Most} and burns it at one eighth of a smelter's rate while firing.";
            // Any RoundsPerItem of 1 or less, zero included, reads as one per shot.
            return gun.Feed.RoundsPerItem > 1
                ? $"Ammo: {feed}. Each pack loads {gun.Feed.RoundsPerItem} rounds."
                : $"Ammo: {feed}. Uses one per shot.";
        }

        internal static string HandheldDescription(
            string family, int magazineCapacity, int burstCount)
        {
            // Unknown families give an empty string. Magazine bursts use integer division: 12
            // shots in bursts of 3 read as 4 bursts, while 10 in bursts of 3 read as 3, with the
            // remainder unstated. A burstCount of 1 or less is worded as single shots and never
            // divides.
            return family switch
            {
                "FieldArtillery bolts"       => "Ammo: Flint Bolt or Bronze Bolt. Uses one bolt per shot.",
                "FieldArtillery light ammo"  => "Ammo: Cartridge Pack. Uses one inventory pack per shot.",
                "FieldArtillery heavy ammo"  => "Ammo: Heavy Shot. Uses one per trigger pull.",
                MagazineId                    => "Ammo: Flint Bolt Magazine or Fire Arrow Magazine. Each magazine loads "
                    + (burstCount <= 1 ? $"{magazineCapacity} shots."
                       : $"{magazineCapacity / burstCount} bursts of {burstCount} ({magazineCapacity} bolts).")
                    + " Equip a magazine in the inventory before reloading to choose it.",
                _                            => ""
            };
        }

        internal const string FlintBoltId = "solrenia_light_ammo",
            BronzeBoltId = "solrenia_bronze_bolt",
            CartridgeId = "bf_maxim_belt",
            ShotId = "solrenia_heavy_ammo",
            MagazineId = "solrenia_flint_bolt_magazine",
            FireMagazineId = "solrenia_fire_arrow_magazine";
        internal const string FlintBolt = "Flint Bolt", BronzeBolt = "Bronze Bolt",
            Cartridges = "Cartridge Pack", Shot = "Heavy Shot", Magazine = "Flint Bolt Magazine",
            FireMagazine = "Fire Arrow Magazine", Bolts = "Flint Bolt or Bronze Bolt";
    }
}
