/*
 * Keeps static registries of field guns, ammunition, cached ammo items and recipes, and installs
 * them through Harmony patches on the scene and item database start-up. Gun prefabs are built
 * lazily once the scene holds the stock cart and forge, then kept under a persistent inactive root
 * so later scene loads reuse them. Each ObjectDB start or copy clones any missing ammo items from
 * the iron bolt, re-adds items and recipes, and puts the guns into the hammer's build table. The
 * final art pass runs once per gun, and only after both databases contain the prefabs it needs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using static Solrenia.FieldArtillery.TowBalance;

namespace Solrenia.FieldArtillery;

/// <summary>Registers field guns and their ammunition with the scene and object database.</summary>
internal static class Guns
{
    /// <summary>
    /// Keyed by prefab name; Register throws when the same name is registered twice.
    /// </summary>
    private readonly static Dictionary<string, Entry> Arsenal = [];
    /// <summary>
    /// TryAdd keeps the first registration of an ammo prefab and silently ignores later ones.
    /// </summary>
    private readonly static Dictionary<string, (IModHost Host, AmmoSpec Spec)> Ammo = [];
    private readonly static Dictionary<string, GameObject> AmmoItems = [];
    private readonly static Dictionary<string, Recipe> Recipes = [];
    /// <summary>
    /// Parent of the built gun prefabs; the root is inactive, so they stay inactive while stored
    /// here.
    /// </summary>
    private static Transform storage;

    internal static void Apply(Harmony harmony)
    {
        MethodInfo sceneAwake = AccessTools.Method(typeof(ZNetScene), "Awake");
        // The scene prefix runs at first priority and the finishing postfix at last priority;
        // ObjectDB gets a postfix on both Awake and CopyOtherDB.
        harmony.Patch(sceneAwake, new HarmonyMethod(typeof(Guns), nameof(RegisterScene)) { priority = Priority.First });
        harmony.Patch(sceneAwake, postfix: new HarmonyMethod(typeof(Guns), nameof(FinishScene)) { priority = Priority.Last });
        foreach (string method in new[] { "Awake", "CopyOtherDB" })
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), method), postfix: new HarmonyMethod(typeof(Guns), nameof(RegisterItems)) { priority = Priority.First });
    }

    /// <summary>Registers a field gun. Its prefab is built when ZNetScene.Awake runs.</summary>
    internal static void Register(IModHost host, MountedGun spec)
    {
        Arsenal.Add(spec.Prefab, new(host, spec));
        // Coal-flame guns and guns fed by a stock item need no custom ammo.
        if (!spec.CoalFlame && !spec.Feed.Item.Stock) RegisterAmmo(host, spec.Feed.Item);
    }

    /// <summary>Registers a projectile before or after Guns.Register.</summary>
    internal static void RegisterAmmo(IModHost host, AmmoSpec spec) => Ammo.TryAdd(spec.Prefab, (host, spec));

    internal static MountedGun Find(string id) => id != null && Arsenal.TryGetValue(id, out var entry) ? entry.Spec : null;

    private static void RegisterScene(ZNetScene __instance)
    {
        List<GameObject> prefabs = __instance.m_prefabs;
        GameObject cart = prefabs.Find(p => p != null && p.name == "Cart"), forge = prefabs.Find(p => p != null && p.name == "forge");
        // Without both source prefabs nothing is built, and the next scene Awake tries again.
        if (cart == null || forge == null) return;
        if (storage == null)
        {
            GameObject root = new("Gunnr artillery prefabs"); root.SetActive(false); Object.DontDestroyOnLoad(root); storage = root.transform;
        }
        foreach (Entry entry in Arsenal.Values)
        {
            // Each prefab is built once; later scene loads only re-add the cached object.
            if (entry.Prefab == null) entry.Prefab = GunPrefab.Build(entry.Host, entry.Spec, storage, cart, forge);
            entry.Host.AddPrefabs(__instance, entry.Prefab);
        }
        // When the database already exists, items are installed now; otherwise the ObjectDB
        // postfix does it.
        if (ObjectDB.instance != null) InstallItems(ObjectDB.instance, __instance);
    }

    private static void RegisterItems(ObjectDB __instance) => InstallItems(__instance, ZNetScene.instance);
    private static void FinishScene(ZNetScene __instance) => FinishVisuals(ObjectDB.instance, __instance);

    private static void FinishVisuals(ObjectDB database, ZNetScene scene)
    {
        // Returns early until the scene has the smelter and the database has SpearFlint.
        if (!database || !scene || !scene.GetPrefab("smelter") || !database.GetItemPrefab("SpearFlint")) return;
        foreach (Entry entry in Arsenal.Values)
        {
            // ArtReady makes the finishing art run at most once per gun.
            if (entry.ArtReady || !entry.Prefab) continue;
            Gun gun = entry.Prefab.GetComponent<Gun>();
            TowableArt.Finish(gun, database);
            entry.Spec.BuildArt?.Invoke(database, gun);
            entry.ArtReady = true;
        }
    }

    private static void InstallItems(ObjectDB db, ZNetScene scene)
    {
        PieceTable table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        GameObject template = db.GetItemPrefab("BoltIron");
        if (table == null || template == null) return;
        foreach ((IModHost host, AmmoSpec spec) in Ammo.Values)
        {
            if (!AmmoItems.TryGetValue(spec.Prefab, out GameObject item))
            {
                item = ItemRegistration.CloneItem(template, spec.Prefab, out ItemDrop.ItemData.SharedData data);
                data.m_name = spec.Name; data.m_description = spec.Description; data.m_icons = [Files.PrefabIcon(host, spec.Prefab, Files.Icon(host, spec.Icon))];
                data.m_maxStackSize = spec.MaxStack; data.m_weight = spec.Weight; data.m_damages = default;
                // Elemental ammo takes its family's type; any other id not listed here becomes a bolt.
                data.m_ammoType = ElementalAmmo.Find(spec.Prefab)?.Family ?? spec.Prefab switch { "bf_maxim_belt" => "FieldArtillery light ammo", "solrenia_heavy_ammo" => "FieldArtillery heavy ammo", _ => "FieldArtillery bolts" };
                AmmoArt.Fit(db, host, item, spec);
                AmmoItems.Add(spec.Prefab, item);
            }
            // Drops any other item with the same name so that the cached clone is the only entry.
            db.m_items.RemoveAll(existing => existing != item && existing != null && existing.name == spec.Prefab);
            if (!db.m_items.Contains(item)) db.m_items.Add(item);
            if (scene != null) host.AddPrefabs(scene, item);
            CraftingStation station = Station(table, spec.Station);
            Piece.Requirement[] requirements = Requirements(db, spec.Cost());
            // The item stays registered even when its station or an ingredient is missing; only
            // the recipe is skipped.
            if (station == null || requirements.Any(r => r.m_resItem == null)) continue;
            if (!Recipes.TryGetValue(spec.Prefab, out Recipe recipe))
            {
                recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = "Recipe_" + spec.Prefab;
                recipe.m_item = item.GetComponent<ItemDrop>(); Recipes.Add(spec.Prefab, recipe);
            }
            // These recipe fields are reset on every pass so they point at the current database's
            // station and items.
            recipe.m_craftingStation = station; recipe.m_amount = spec.Batch; recipe.m_minStationLevel = 1; recipe.m_resources = requirements;
            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        }
        ItemRegistration.Refresh(db);
        foreach (Entry entry in Arsenal.Values)
        {
            if (entry.Prefab == null) continue;
            Piece piece = entry.Prefab.GetComponent<Piece>();
            // Towed guns need no crafting station; emplacements require their listed station.
            piece.m_craftingStation = entry.Spec.Carriage == null ? Station(table, entry.Spec.Station) : null; piece.m_resources = Requirements(db, entry.Spec.Cost());
            if (!table.m_pieces.Contains(entry.Prefab)) table.m_pieces.Add(entry.Prefab);
        }
        FinishVisuals(db, scene);
    }

    private static CraftingStation Station(PieceTable table, string name) =>
        table.m_pieces.Find(piece => piece != null && piece.name == name)?.GetComponent<CraftingStation>();

    /// <summary>
    /// Parses a cost such as "Wood:10,Iron:4" into requirements; an unknown item name leaves
    /// m_resItem null, and every resource is returned when the piece is removed.
    /// </summary>
    private static Piece.Requirement[] Requirements(ObjectDB db, string recipe) =>
        recipe.Split(',').Select(pair => pair.Split(':')).Select(item => new Piece.Requirement
        { m_resItem = db.GetItemPrefab(item[0])?.GetComponent<ItemDrop>(), m_amount = int.Parse(item[1]), m_recover = true }).ToArray();

    /// <summary>
    /// Holds one gun's owner and spec, its lazily built prefab, and whether the art pass has run.
    /// </summary>
    private sealed class Entry(IModHost host, MountedGun spec)
    {
        internal readonly IModHost Host = host; internal readonly MountedGun Spec = spec; internal GameObject Prefab; internal bool ArtReady;
    }
}
