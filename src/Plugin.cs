/*
 * Holds the mod's identifiers and a shared wheeled-carriage preset, then builds ammunition.
 * AmmoArt gives an ammo item its visible model. ElementalAmmo defines fifteen fire, frost, poison
 * and spirit variants, registers twelve of them through Guns.RegisterAmmo and paints a marked icon
 * for any of them. AmmoText turns a mount's or a handheld family's feed data into ammunition
 * descriptions. ElementalAmmo.All is the shared table: Fit looks up an item's prefab there to swap
 * metal surfaces, and Find by id or stable hash and Accepts match stored ammo ids and hashes
 * against it or a gun's feed.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal static class Plugin
{
    internal const string PluginId = "solrenia.fieldartillery";
    internal const string Ballista = "solrenia_flint_ballista";
    internal const string Polybolos = "solrenia_bronze_polybolos";
    /// <summary>
    /// Returns a new instance on each call, so a caller that changes the wheel or hitch values does
    /// not alter the preset other weapons get.
    /// </summary>
    internal static CarriageSpec StandardCarriage() => new CarriageSpec
    {
        WheelRadius = 0.56f, Wheel = new Vector3(0.91f, 0.56f, 0.1f), WheelModel = "wheel", HitchZ = -1.66f
    };

}

internal static class AmmoArt
{
    /// <summary>
    /// Replaces an item's look: every renderer and collider under the item is switched off,
    /// inactive children included, and a new model is attached. Plain and heavy ammo get a model
    /// built from ammo.Model, and an elemental variant has its metal surfaces swapped for its
    /// element surface. The plain cartridge prefab and the elemental cartridge packs get the
    /// procedural leather pack instead.
    /// </summary>
    internal static void Fit(ObjectDB db, IModHost host, GameObject item, AmmoSpec ammo)
    {
        foreach (var renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (var collider in item.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        var element = ElementalAmmo.Find(ammo.Prefab);
        // Both conditions must hold to take the model path, so the belt prefab or any light-ammo
        // variant falls through to the pack built below.
        if (ammo.Prefab != "bf_maxim_belt")
        {
            if (element?.Family != "FieldArtillery light ammo")
            {
                // The surface map is passed only for elemental variants. For frost heavy shot,
                // bronze, aged_bronze, iron and dark_iron become silver, and every other surface
                // keeps its own name.
                var model = ItemModel.BuildModel(db, host, item.transform, ammo.Model, true, element == null ? null : new Func<string, string>(surface =>
                    surface is "bronze" or "aged_bronze" or "iron" or "dark_iron" ? element.Surface : surface));
                var bounds = model.GetComponent<MeshFilter>().sharedMesh.bounds;
                // Lifts the model so its mesh's lowest point sits 0.015 above the item origin. If
                // the mesh bounds start at y = -0.1, the offset is 0.015 + 0.1 = 0.115.
                model.transform.localPosition = Vector3.up * (0.015f - bounds.min.y);
                return;
            }
        }

        var art = WagonModel.Child(item.transform, "Cartridge leather pack", Vector3.zero);
        var m = new WagonModel(db, art);
        m.Box("leather", 0f, 0.069f, -0.015f, 0.386f, 0.13f, 0.226f);
        m.Box("rawwood", 0f, 0.027f, -0.015f, 0.389f, 0.046f, 0.23f);
        m.Box("finewood", 0f, 0.131f, -0.042f, 0.386f, 0.035f, 0.171f);
        // Five cartridges sit at x = -0.134, -0.067, 0, 0.067 and 0.134. Each gets a casing in the
        // element's surface (aged_bronze for the plain pack) and an iron cap placed further along
        // z.
        for (int i = -2; i <= 2; ++i)
        {
            float x = i * 0.067f;
            m.Cylinder(element?.Surface ?? "aged_bronze", x, 0.135f, 0.05f, 0.029f, 0.162f, new Vector3(90f, 0f, 0f));
            m.Cylinder("iron", x, 0.135f, 0.132f, 0.025f, 0.057f, new Vector3(90f, 0f, 0f));
        }
        // i takes only -1 and 1, giving a strap and a bronze buckle mirrored at x = ±0.173.
        for (int i = -1; i <= 1; i += 2)
        {
            m.Box("dark", i * 0.173f, 0.154f, -0.018f, 0.044f, 0.022f, 0.227f);
            m.Box("bronze", i * 0.173f, 0.117f, 0.11f, 0.052f, 0.059f, 0.021f);
        }
        // Commit runs after every shape is added. The collider goes on the pack child, because the
        // item's other colliders were disabled above.
        m.Commit();
        var packCollider = art.gameObject.AddComponent<BoxCollider>();
        packCollider.center = new Vector3(0f, 0.085f, 0.018f);
        packCollider.size = new Vector3(0.39f, 0.17f, 0.29f);
    }
}

/// <summary>
/// Central table of elemental ammo variants, plus helpers that look them up, check them against a
/// gun's feed, register them and draw their icons.
/// </summary>
internal static class ElementalAmmo
{
    internal enum Element { Fire, Frost, Poison, Spirit }
    /// <summary>
    /// One element applied to one ammo family. Family is the key for station and icon choices, and
    /// for magazines it holds the plain magazine prefab id rather than a family label.
    /// </summary>
    internal sealed class Variant
    {
        internal readonly string Id;
        internal readonly string Name;
        internal readonly string Family;
        internal readonly Element Kind;
        public Variant(string id, string name, string family, Element element) { Id = id; Name = name; Family = family; Kind = element; }
        internal string Ingredient => Kind switch { Element.Fire => "Resin", Element.Frost => "FreezeGland", Element.Poison => "Ooze", _ => "Eitr" };
        /// <summary>
        /// Fire bolts and fire magazines are made at the workbench, other fire ammo at the forge,
        /// every spirit variant at the blackforge, and frost and poison at the forge.
        /// </summary>
        internal string Station => Kind switch { Element.Fire when Family is "FieldArtillery bolts" or "solrenia_flint_bolt_magazine" => "piece_workbench", Element.Spirit => "blackforge", _ => "forge" };
        internal float Bonus => Kind switch { Element.Fire => 22f, Element.Frost => 18f, Element.Poison => 28f, _ => 26f };
        /// <summary>
        /// Frost and spirit share the silver surface.
        /// </summary>
        internal string Surface => Kind switch { Element.Fire => "ember", Element.Poison => "blackmetal", _ => "silver" };
        internal string Icon => Family switch { "FieldArtillery light ammo" => "bf_maxim_belt", "FieldArtillery heavy ammo" => "solrenia_heavy_ammo", "solrenia_flint_bolt_magazine" => "solrenia_flint_bolt_magazine", _ => "solrenia_bronze_bolt" };
        /// <summary>
        /// Puts Bonus × scale into the element's single damage field. With scale 0.5, a poison
        /// variant yields 14 poison damage and nothing else.
        /// </summary>
        internal HitData.DamageTypes Damage(float scale = 1f) => Kind switch
        {
            Element.Fire => new HitData.DamageTypes { m_fire = Bonus * scale },
            Element.Frost => new HitData.DamageTypes { m_frost = Bonus * scale },
            Element.Poison => new HitData.DamageTypes { m_poison = Bonus * scale },
            _ => new HitData.DamageTypes { m_spirit = Bonus * scale }
        };
    }
    /// <summary>
    /// Four elements times four families makes sixteen variants, ordered element by element.
    /// Dropping the fire bolt magazine leaves fifteen. Ids and names come from the lowercase and
    /// plain enum name, so Frost gives solrenia_frost_heavy_shot named Frost Heavy Shot.
    /// </summary>
    internal static readonly Variant[] All = Enum.GetValues(typeof(Element)).Cast<Element>().SelectMany(element =>
    {
        string name = element.ToString().ToLowerInvariant();
        return new[]
        {
            new Variant("solrenia_" + name + "_bolt", element + " Bolt", "FieldArtillery bolts", element),
            new Variant("solrenia_" + name + "_cartridge_pack", element + " Cartridge Pack", "FieldArtillery light ammo", element),
            new Variant("solrenia_" + name + "_heavy_shot", element + " Heavy Shot", "FieldArtillery heavy ammo", element),
            new Variant("solrenia_" + name + "_bolt_magazine", element + " Bolt Magazine", "solrenia_flint_bolt_magazine", element)
        };
    }).Where(ammo => ammo.Id != "solrenia_fire_bolt_magazine").ToArray();

    internal static Variant Find(string id) => id == null ? null : All.FirstOrDefault(ammo => ammo.Id == id);
    /// <summary>
    /// Hash 0 is treated as no ammo. Otherwise each id's stable hash is computed again and compared
    /// in table order on every call.
    /// </summary>
    internal static Variant Find(int hash) => hash == 0 ? null : All.FirstOrDefault(ammo => ammo.Id.GetStableHashCode() == hash);
    /// <summary>
    /// A gun takes the hash of its own feed prefab. Guns whose prefab StaticTurrets.UsesBolts
    /// accepts also take the flint and bronze bolt hashes.
    /// </summary>
    internal static bool Accepts(MountedGun gun, int hash)
    {
        string id = gun.Feed.Item.Prefab;
        if (hash == id.GetStableHashCode()) return true;
        return StaticTurrets.UsesBolts(gun.Prefab) && (hash == "solrenia_light_ammo".GetStableHashCode() || hash == "solrenia_bronze_bolt".GetStableHashCode());
    }

    /// <summary>
    /// Registers twelve items: every element's bolt, cartridge pack and heavy shot, skipping the
    /// magazine family. Bolts are made in batches of 10, stack to 100 and weigh 0.1. Packs weigh 2
    /// and shot weighs 1; both are made singly and stack to 50.
    /// </summary>
    internal static void Register(IModHost host)
    {
        foreach (var ammo in All.Where(item => item.Family != "solrenia_flint_bolt_magazine"))
        {
            bool bolt = ammo.Family == "FieldArtillery bolts";
            bool cartridge = ammo.Family == "FieldArtillery light ammo";
            // A frost bolt's description ends "Adds 18 frost damage per shot.", and its cost
            // resolves to Wood:10,Flint:10,FreezeGland:4 only when the function is called.
            Guns.RegisterAmmo(host, new AmmoSpec
            {
                Prefab = ammo.Id, Name = ammo.Name, Station = ammo.Station,
                Icon = ammo.Icon, Model = bolt ? "bronze-ammo" : cartridge ? "light-ammo" : "heavy-ammo",
                Batch = bolt ? 10 : 1, MaxStack = bolt ? 100 : 50, Weight = bolt ? 0.1f : cartridge ? 2f : 1f,
                Description = "Fits Gunnr weapons that use " + (bolt ? "loose bolts" : cartridge ? "Cartridge Packs" : "Heavy Shot") + ". " + $"Adds {ammo.Bonus:0} {ammo.Kind.ToString().ToLowerInvariant()} damage per shot.",
                Cost = () => bolt ? "Wood:10,Flint:10," + ammo.Ingredient + ":4" : cartridge ? "Stone:3,Coal:2," + ammo.Ingredient + ":2" : "Stone:1,Coal:1," + ammo.Ingredient + ":2"
            });
        }
    }

    /// <summary>
    /// Loads the family's PNG icon and paints a square badge of 7 × scale pixels near its lower
    /// right corner. Scale is the texture width divided by 32, and at least 1. A 64-pixel icon
    /// gives scale 2, a badge spanning x 46 to 59 and y 4 to 17, and a centre offset of 6. Unity
    /// counts texture rows from the bottom.
    /// </summary>
    internal static Sprite Icon(IModHost host, Variant ammo)
    {
        Color32 markColor = ammo.Kind switch { Element.Fire => new Color32(239,127,67,255), Element.Frost => new Color32(126,218,248,255), Element.Poison => new Color32(160,214,99,255), _ => new Color32(225,194,251,255) };
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = ammo.Id };
        // An unreadable image throws InvalidDataException instead of returning a sprite made from
        // the 2×2 placeholder texture.
        if (!ImageConversion.LoadImage(texture, host.ReadAsset("icons/" + ammo.Icon + ".png"))) throw new InvalidDataException("Could not read ammo icon " + ammo.Icon);
        int scale = Mathf.Max(1, texture.width / 32); int left = texture.width - 9 * scale; int middle = 3 * scale;
        for (int x = 0; x < 7 * scale; ++x) for (int y = 0; y < 7 * scale; ++y)
        {
            int radial = Mathf.Abs(x - middle), lateral = Mathf.Abs(y - middle);
            // Each element draws its own shape in its colour: fire a block wider on its lower
            // rows, frost a plus sign, poison a centre dot over a lower-half square, and spirit a
            // diamond. Unmarked badge pixels get a fixed backdrop colour.
            bool mark = ammo.Kind switch { Element.Fire => lateral < 2 * scale && radial < (y < middle ? 2 * scale : scale), Element.Frost => radial < scale && lateral < 2 * scale || lateral < scale && radial < 2 * scale, Element.Poison => radial < scale && lateral < scale || radial < 2 * scale && y < middle && lateral < 2 * scale, _ => radial + lateral < 2 * scale };
            texture.SetPixel(left + x, 2 * scale + y, mark ? markColor : new Color32(29,27,23,245));
        }
        // Uploads the pixels without mipmaps and marks the texture non-readable, so SetPixel can
        // no longer be used on it.
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.one * 0.5f);
        sprite.name = ammo.Id;
        return sprite;
    }
}

internal static class AmmoText
{
    internal const string FlintBoltId = "solrenia_light_ammo", BronzeBoltId = "solrenia_bronze_bolt";
    internal const string CartridgeId = "bf_maxim_belt", ShotId = "solrenia_heavy_ammo", MagazineId = "solrenia_flint_bolt_magazine", FireMagazineId = "solrenia_fire_arrow_magazine";
    internal const string FlintBolt = "Flint Bolt"; internal const string BronzeBolt = "Bronze Bolt"; internal const string Cartridges = "Cartridge Pack";
    internal const string Shot = "Heavy Shot"; internal const string Magazine = "Flint Bolt Magazine"; internal const string FireMagazine = "Fire Arrow Magazine"; internal const string Bolts = "Flint Bolt or Bronze Bolt";
    internal const string BoltGrades = "Flint or Bronze Bolt, or an elemental Bolt"; internal const string CartridgeGrades = "standard or elemental Cartridge Pack"; internal const string ShotGrades = "standard or elemental Heavy Shot";
    /// <summary>
    /// The speedboat prefab lists three bolt kinds, bolt-firing mounts list flint and bronze bolts,
    /// and any other mount names its feed item.
    /// </summary>
    internal static string ForMount(MountedGun gun) => gun.Prefab == "solrenia_surtling_speedboat" ? "Iron Bolt, Flint Bolt or Bronze Bolt" : StaticTurrets.UsesBolts(gun.Prefab) ? Bolts : gun.Feed.Item.Name;
    internal static string MountedDescription(MountedGun gun)
    {
        string ammo = ForMount(gun);
        // Coal-fed flame mounts describe fuel and the feed limit. Other mounts give rounds per
        // pack only when a pack loads more than one; for example, RoundsPerItem 50 gives "Each
        // pack loads 50 rounds."
        if (gun.CoalFlame) return $"Fuel: {ammo}. Holds up to {gun.Feed.Most} and burns it at one eighth of a smelter's rate while firing.";
        return gun.Feed.RoundsPerItem > 1 ? $"Ammo: {ammo}. Each pack loads {gun.Feed.RoundsPerItem} rounds." : "Ammo: " + ammo + ". Uses one per shot.";
    }
    /// <summary>
    /// Magazine bursts use integer division: capacity 30 with bursts of 3 gives "10 bursts of 3 (30
    /// bolts)", and capacity 32 still reads 10 bursts. An unknown family gives an empty string.
    /// </summary>
    internal static string HandheldDescription(string family, int magazineCapacity, int burstCount) => family switch
    {
        "FieldArtillery bolts" => "Ammo: Flint or Bronze Bolt, or an elemental Bolt. Uses one bolt per shot.",
        "FieldArtillery light ammo" => "Ammo: standard or elemental Cartridge Pack. Uses one inventory pack per shot.",
        "FieldArtillery heavy ammo" => "Ammo: standard or elemental Heavy Shot. Uses one per trigger pull.",
        MagazineId => "Ammo: Flint Bolt Magazine or an elemental magazine. Each magazine loads " + (burstCount > 1 ? $"{magazineCapacity/burstCount} bursts of {burstCount} ({magazineCapacity} bolts)." : $"{magazineCapacity} shots.") + " Equip a magazine in the inventory before reloading to choose it.",
        _ => ""
    };
}
