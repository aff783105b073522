/*
 * Defines a table of handheld guns and crossbows and turns each entry into an item cloned from the
 * stock arbalest, then registers recipes, bolt magazines, ammo categories and network prefabs when
 * the object database and the scene start. Apply installs Harmony patches around player loading,
 * ammo use, projectile bursts, projectile setup and tooltips. Weapons with chambers keep their
 * loaded round count as a string in the item's custom data: one reload item fills it to capacity,
 * each shot or volley bolt lowers it, and the game's reset of the loaded state is skipped while
 * rounds remain. A per-player ShotState carries the last shot's weapon and frame from the shot
 * prefix to that reset prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// Registers the Field Artillery handheld firearms and crossbows.
/// The prefabs are cloned from the stock arbalest and given mesh-backed models.
/// </summary>
internal static class HandheldArsenal {
    /// <summary>
    /// Ammo category strings: weapons store them as their ammo type, and MakeAmmo gives existing
    /// items the same category so they count as that ammo.
    /// </summary>
    internal const string BoltAmmo = "FieldArtillery bolts";
    internal const string LightAmmo = "FieldArtillery light ammo";
    internal const string HeavyAmmo = "FieldArtillery heavy ammo";
    /// <summary>
    /// Serves both as an ammo category and as the prefab id of the flint bolt magazine item, so
    /// ReloadSupply can match inventory items by drop prefab name against it.
    /// </summary>
    private const string Magazine = "solrenia_flint_bolt_magazine";
    internal const string Scattergun = "solrenia_silver_revolver";
    internal const string BlackMetalRepeater = "solrenia_blackmetal_repeater";
    internal const string FlintBurstCrossbow = "solrenia_flint_burst_crossbow";
    internal const string BronzeBurstCrossbow = "solrenia_bronze_burst_crossbow";
    /// <summary>
    /// Custom data keys that hold the loaded round count. The scattergun and the black metal
    /// repeater each have their own key, and every magazine-fed crossbow shares MagazineRounds.
    /// </summary>
    private const string ScattergunRounds = "solrenia.fieldartillery.scattergun.rounds";
    private const string BlackMetalRounds = "solrenia.fieldartillery.blackmetal.repeater.rounds";
    private const string MagazineRounds = "solrenia.fieldartillery.magazine.rounds";
    /// <summary>
    /// Custom data flag that is present while the loaded magazine carried fire arrows.
    /// </summary>
    private const string FireMagazineLoaded = "solrenia.fieldartillery.magazine.fire";
    private const int MagazineCapacity = 20;
    private const int BoltsPerVolley = 3;
    /// <summary>
    /// Each volley crossbow gets one volley per magazine slot, so VolleyCapacity is 3 × 20 = 60
    /// bolts. One magazine therefore loads 60 bolts into a volley crossbow but only 20 into a
    /// repeater.
    /// </summary>
    private const int VolleysPerMagazine = MagazineCapacity;
    private const int VolleyCapacity = BoltsPerVolley * VolleysPerMagazine;
    /// <summary>
    /// Positional arguments follow Weapon's constructor: id, art name, display name, description,
    /// crafting station, ammo category, damage, push, reload time, projectile speed, spread and
    /// projectile lifetime. Named arguments override the defaults of capacity 1, one projectile, 9
    /// stamina, no reload item and a burst of 1.
    /// </summary>
    private static readonly Weapon[] Weapons = [
        new(
            "solrenia_flint_hunting_crossbow",
            "hunting-crossbow",
            "Flint Hunting Crossbow",
            "A simple single-shot hunting crossbow.",
            "piece_workbench",
            BoltAmmo,
            new HitData.DamageTypes { m_pierce = 65f },
            11f,
            2.5f,
            55f,
            .45f,
            4f,
            Cost: [("Wood", 16), ("Flint", 6), ("LeatherScraps", 3)]
        ),
        new(
            "solrenia_flint_light_repeater",
            "flint-light-repeater",
            "Flint Light Repeating Crossbow",
            "A light repeating crossbow built for quick follow-up shots.",
            "piece_workbench",
            Magazine,
            new HitData.DamageTypes { m_pierce = 27f },
            4f,
            3.8f,
            53f,
            1.1f,
            3f,
            Cost: [("Wood", 18), ("Flint", 10), ("LeatherScraps", 4), ("Resin", 4)],
            Capacity: MagazineCapacity,
            Stamina: 1.25f
        ),
        new(
            "solrenia_flint_burst_crossbow",
            "flint-volley-crossbow",
            "Flint Volley Crossbow",
            "Fires three bolts in quick succession. Hold attack to fire more volleys.",
            "piece_workbench",
            Magazine,
            new HitData.DamageTypes { m_pierce = 28f },
            12f,
            4.15f,
            54f,
            2.6f,
            2.1f,
            Cost: [("Wood", 22), ("Flint", 14), ("LeatherScraps", 6), ("Resin", 6)],
            Capacity: VolleyCapacity,
            Stamina: 2.25f,
            BurstCount: BoltsPerVolley,
            BurstInterval: .11f,
            Stagger: 1.25f
        ),
        new(
            "solrenia_bronze_handcannon",
            "bronze-handcannon",
            "Bronze Hand Cannon",
            "A short-range blast with heavy blunt damage and strong knockback.",
            "forge",
            HeavyAmmo,
            new HitData.DamageTypes { m_blunt = 500f },
            176f,
            3.25f,
            37f,
            2.3f,
            .53f,
            Cost: [("Bronze", 10), ("Wood", 8), ("LeatherScraps", 4)]
        ),
        new(
            "solrenia_bronze_duckfoot",
            "bronze-duckfoot",
            "Bronze Duckfoot Hand Cannon",
            "Four splayed barrels fire together. Each pellet deals 300 base blunt damage.",
            "forge",
            HeavyAmmo,
            new HitData.DamageTypes { m_blunt = 300f },
            90f,
            4.2f,
            37f,
            0f,
            .44f,
            Cost: [("Bronze", 16), ("Wood", 8), ("LeatherScraps", 4)],
            Projectiles: 4,
            Stamina: 12f
        ),
        new(
            "solrenia_troll_hunter_crossbow",
            "troll-hunter-crossbow",
            "Troll Hunter Crossbow",
            $"A heavy crossbow built for big game. The Bronze Bolt adds {HandheldTrollHunter.DamageBonus:0} base pierce. Draws one bolt at a time.",
            "forge",
            BoltAmmo,
            new HitData.DamageTypes { m_pierce = 150f },
            32f,
            4.5f,
            62f,
            .52f,
            3.2f,
            Cost: [("Bronze", 16), ("FineWood", 14), ("RoundLog", 8), ("LeatherScraps", 6)],
            Stamina: 12f
        ),
        new(
            "solrenia_meadows_siege_crossbow",
            "meadows-siege-crossbow",
            "Meadows Siege Crossbow",
            $"A heavy flint crossbow with a hand-cranked draw. The Bronze Bolt adds {HandheldSiegeCrank.DamageBonus:0} base pierce.",
            "piece_workbench",
            BoltAmmo,
            new HitData.DamageTypes { m_pierce = 150f },
            32f,
            7.5f,
            62f,
            .52f,
            3.2f,
            Cost: [("Wood", 24), ("Flint", 14), ("LeatherScraps", 6), ("Resin", 4)],
            Stamina: 12f
        ),
        new(
            "solrenia_bronze_repeating_crossbow",
            "bronze-repeating-crossbow",
            "Bronze Repeating Crossbow",
            "A reinforced repeating crossbow with more power and a tighter spread.",
            "forge",
            Magazine,
            new HitData.DamageTypes { m_pierce = 34f },
            8f,
            3.35f,
            66f,
            .85f,
            3.4f,
            Cost: [("Bronze", 12), ("FineWood", 12), ("LeatherScraps", 4)],
            Capacity: MagazineCapacity,
            Stamina: 1.5f
        ),
        new(
            "solrenia_bronze_burst_crossbow",
            "bronze-volley-crossbow",
            "Bronze Volley Crossbow",
            "Fires three bolts in quick succession. Hold attack to fire more volleys.",
            "forge",
            Magazine,
            new HitData.DamageTypes { m_pierce = 38f },
            16f,
            3.7f,
            64f,
            1.9f,
            2.6f,
            Cost: [("Bronze", 16), ("FineWood", 14), ("LeatherScraps", 6), ("Resin", 4)],
            Capacity: VolleyCapacity,
            Stamina: 3f,
            BurstCount: BoltsPerVolley,
            BurstInterval: .085f,
            Stagger: 1.4f
        ),
        new(
            "solrenia_iron_flintlock",
            "iron-flintlock",
            "Iron Flintlock Musket",
            "A deliberate long gun with a slow reload.",
            "forge",
            LightAmmo,
            new HitData.DamageTypes { m_pierce = 185f },
            17f,
            3.7f,
            88f,
            .55f,
            3.4f,
            Cost: [("Iron", 14), ("RoundLog", 8), ("Flint", 4)]
        ),
        new(
            "solrenia_iron_blunderbuss",
            "iron-blunderbuss",
            "Iron Blunderbuss",
            "Fires six pellets in a wide spread at close range.",
            "forge",
            HeavyAmmo,
            new HitData.DamageTypes { m_pierce = 42f },
            8f,
            3.8f,
            60f,
            12f,
            .31f,
            Cost: [("Iron", 14), ("RoundLog", 6), ("LeatherScraps", 5)],
            Projectiles: 6
        ),
        new(
            Scattergun,
            "silver-scattergun",
            "Silver Double-Barrel Scattergun",
            "A break-action scattergun. Each barrel fires 16 blunt pellets in a wide spread.",
            "forge",
            LightAmmo,
            new HitData.DamageTypes { m_blunt = 22.5f },
            4f,
            2.85f,
            64f,
            9f,
            .32f,
            Cost: [("Silver", 14), ("Iron", 8), ("FineWood", 10), ("LeatherScraps", 4)],
            Capacity: 2,
            Projectiles: 16,
            Stamina: 7f,
            ReloadItem: "bf_maxim_belt"
        ),
        new(
            "solrenia_silver_breechloading_rifle",
            "silver-breechloading-rifle",
            "Silver Breechloading Rifle",
            "An accurate single-shot rifle with a quick reload.",
            "forge",
            LightAmmo,
            new HitData.DamageTypes { m_pierce = 215f },
            18f,
            2.15f,
            96f,
            .32f,
            3.4f,
            Cost: [("Silver", 15), ("Iron", 8), ("FineWood", 10)]
        ),
        new(
            BlackMetalRepeater,
            "blackmetal-repeater",
            "Black Metal Repeater",
            "A shoulder-fired repeater. Its six-barrel cluster rotates between shots, with five shots per load.",
            "forge",
            LightAmmo,
            new HitData.DamageTypes { m_pierce = 125f },
            14f,
            3.65f,
            92f,
            .72f,
            2.8f,
            Cost: [("BlackMetal", 18), ("FineWood", 12), ("Bronze", 5)],
            Capacity: 5,
            Stamina: 5.5f,
            ReloadItem: "bf_maxim_belt"
         )
     ];
    /// <summary>
    /// Keyed by display name, because FindWeapon looks up the item's shared m_name, which Build
    /// sets to weapon.Name. ToDictionary throws if two entries share a name.
    /// </summary>
    private static readonly Dictionary<string, Weapon> WeaponByName = Weapons.ToDictionary(
        weapon => weapon.Name
    );
    /// <summary>
    /// Recipe costs for the flint bolt magazine and the fire arrow magazine, passed on to
    /// RegisterMagazine.
    /// </summary>
    private static readonly (string, int)[] MagazineCost = [
        ("Wood", 10),
        ("Flint", 10),
        ("Resin", 2)
    ];
    private static readonly (string, int)[] FireMagazineCost = [("Resin", 20), ("Wood", 10)];
    /// <summary>
    /// Caches built items by id, so the repeated RegisterItems calls (ObjectDB Awake, CopyOtherDB
    /// and scene Awake) reuse one GameObject per weapon and never clone again.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Prefabs = new();
    /// <summary>
    /// A weak table, so a player's shot state does not keep a destroyed Player alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, ShotState> Shots = new();
    private static IModHost host;
    private static Transform holder;
    /// <summary>
    /// Delegates bound to non-public Player methods. setLoaded marks a weapon loaded, or clears the
    /// loaded weapon when passed null.
    /// </summary>
    private static Action<Player, ItemDrop.ItemData> setLoaded;
    private static Func<Player, bool> reloadQueued;
    /// <summary>
    /// Stay null until EnsureBullet finds the stock black metal bolt projectile. Until then, guns
    /// keep the arbalest projectile they were cloned with.
    /// </summary>
    private static GameObject bulletPrefab, pelletPrefab;

    /// <summary>
    /// SetWeaponLoaded and UpdateWeaponLoading get both a prefix and a postfix. Postfixes use
    /// Priority.Last, so they run after other mods' postfixes on the same methods.
    /// </summary>
    public static void Apply(string id, IModHost modHost) {
        host = modHost;
        var harmony = new Harmony(id);

        void Post(Type type, string name, string method) => harmony.Patch(AccessTools.Method(type, name),
            postfix: new(typeof(HandheldArsenal), method) { priority = Priority.Last });

        void Prefix(Type type, string name, string method) => harmony.Patch(AccessTools.Method(type, name),
            prefix: new(typeof(HandheldArsenal), method));

        setLoaded = AccessTools.MethodDelegate<Action<Player, ItemDrop.ItemData>>(AccessTools.Method(typeof(Player), "SetWeaponLoaded"));
        reloadQueued = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "IsReloadActionQueued"));
        Post(typeof(ObjectDB), "Awake", nameof(RegisterItems));
        Post(typeof(ObjectDB), "CopyOtherDB", nameof(RegisterItems));
        Post(typeof(ZNetScene), "Awake", nameof(RegisterScene));
        Post(typeof(Player), "SetWeaponLoaded", nameof(FillChambers));
        Post(typeof(Player), "UpdateWeaponLoading", nameof(SyncScattergunReload));
        HandheldFeedback.Apply(harmony);
        HandheldDuckfoot.Apply(harmony);
        HandheldSiegeCrank.Apply(harmony);
        Post(typeof(Projectile), "Setup", nameof(SetProjectileLifetime));
        // GetTooltip has overloads, so the exact parameter list selects the one that is patched.
        harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", [typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)]),
            postfix: new(typeof(HandheldArsenal), nameof(ShowLoadedRounds)));
        Prefix(typeof(Player), "SetWeaponLoaded", nameof(LoadChambers));
        Prefix(typeof(Attack), "UseAmmo", nameof(RequireLoadedRound));
        Post(typeof(Attack), "UseAmmo", nameof(ApplyShotAmmunition));
        Prefix(typeof(Attack), "ProjectileAttackTriggered", nameof(RecordShot));
        Prefix(typeof(Attack), "FireProjectileBurst", nameof(SpendVolleyBolt));
        Prefix(typeof(Player), "ResetLoadedWeapon", nameof(KeepChamberReady));
        Prefix(typeof(Player), "UpdateWeaponLoading", nameof(ReadyExistingChambers));
    }

    /// <summary>
    /// Builds the shared projectiles, registers the items when the object database already exists,
    /// and adds every handheld prefab to the scene.
    /// </summary>
    private static void RegisterScene(ZNetScene __instance) {
        // Builds the ball and pellet projectiles first, so that the following RegisterItems pass
        // can assign them to the guns.
        EnsureBullet(__instance);
        // When the object database woke before the scene, its earlier pass ran without a scene;
        // this second pass fills in the projectiles and the Troll Hunter projectiles.
        if (ObjectDB.instance != null) RegisterItems(ObjectDB.instance);
        RegisterNetwork(__instance);
    }

    /// <summary>
    /// Clones the stock arbalest into every handheld weapon, assigns projectiles and trigger effects,
    /// registers the recipes and magazines, and marks the ammunition items.
    /// </summary>
    static void RegisterItems(ObjectDB __instance) {
        // Falls back to the other arbalest prefab name when the first is not found.
        var stock = __instance.GetItemPrefab("CrossbowArbalest") ?? __instance.GetItemPrefab("Arbalest");
        var hammer = __instance.GetItemPrefab("Hammer");
        // Without both template items nothing is built or registered, and the network registration
        // at the end is skipped as well.
        if (!stock || !hammer) return;
        var world = ZNetScene.instance;
        // The scene can be missing when the object database wakes first. The projectile and holder
        // setup then waits for RegisterScene to run this method again.
        if (world) {
            EnsureBullet(world);
            EnsureHolder();
            HandheldTrollHunter.BuildProjectiles(__instance, host, world, holder);
        }
        // The hammer's build piece list goes to every recipe registration together with the
        // station id.
        var recipe = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        foreach (var spec in Weapons) {
            // Builds the weapon only on the first pass and reuses the cached prefab afterwards.
            if (!Prefabs.TryGetValue(spec.Id, out var item)) {
                item = Build(__instance, stock, spec);
                Prefabs.Add(spec.Id, item);
            }
            // Guards against adding the same prefab twice when this runs more than once on one
            // database.
            if (!__instance.m_items.Contains(item)) __instance.m_items.Add(item);
            var data = item.GetComponent<ItemDrop>().m_itemData;
            if (spec.Ammo == Magazine) {
                // Magazine-fed crossbows fire the stock iron bolt projectile.
                var donorBolt = __instance.GetItemPrefab("BoltIron")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
                if (donorBolt is not null) data.m_shared.m_attack.m_attackProjectile = donorBolt;
            } else if (!spec.IsCrossbow && bulletPrefab) {
                data.m_shared.m_attack.m_attackProjectile = spec.Projectiles > 1 ? pelletPrefab : bulletPrefab;
                data.m_shared.m_triggerEffect = new() {
                    m_effectPrefabs = data.m_shared.m_triggerEffect.m_effectPrefabs
                        .Where(effect => effect.m_prefab?.name == "fx_swing_camshake").ToArray()
                };
            }
            // Registers the weapon's recipe, which needs one crafting station.
            ItemRegistration.RegisterRecipe(__instance, item, spec.Station, spec.Cost, recipe, 1);
        }
        // The stock Wood item is the template cloned for both magazines. The fire magazine is made
        // only when the fire arrow has an attack projectile to copy.
        if (__instance.GetItemPrefab("Wood") is { } refill) {
            RegisterMagazine(__instance, recipe, refill, Magazine, "Flint Bolt Magazine", MagazineCost);
            var fireArrow = __instance.GetItemPrefab("ArrowFire")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (fireArrow?.m_attack?.m_attackProjectile)
                RegisterMagazine(__instance, recipe, refill, "solrenia_fire_arrow_magazine", "Fire Arrow Magazine", FireMagazineCost, fireArrow);
        }
        // Refreshes the database after the new items are added; the ammo marking below follows
        // this refresh.
        ItemRegistration.Refresh(__instance);
        // Each call is skipped when that item does not exist. Two items become bolts, the belt
        // becomes light ammo, and the remaining item becomes heavy ammo.
        MakeAmmo(__instance, "solrenia_light_ammo", BoltAmmo);
        MakeAmmo(__instance, "solrenia_bronze_bolt", BoltAmmo);
        MakeAmmo(__instance, "bf_maxim_belt", LightAmmo);
        MakeAmmo(__instance, "solrenia_heavy_ammo", HeavyAmmo);
        if (world) RegisterNetwork(world);
    }

    /// <summary>Creates a bolt or fire arrow magazine once and registers it with its workbench recipe.</summary>
    private static void RegisterMagazine(ObjectDB db, List<GameObject> stations, GameObject template, string id, string name, (string, int)[] cost, ItemDrop.ItemData.SharedData fireArrow = null) {
        // The magazine is built once. Later calls only re-add it to the item list and register its
        // recipe again.
        if (!Prefabs.TryGetValue(id, out var item)) {
            var fire = fireArrow != null;
            item = ItemRegistration.CloneItem(template, id, out var data);
            data.m_name = name;
            var payload = fire ? "burning arrows" : "bolts";
            // With the constants above, this reads "Loads 60 … into a Volley Crossbow or 20 into a
            // Repeating Crossbow".
            data.m_description = $"Loads {VolleyCapacity} {payload} into a Volley Crossbow or {MagazineCapacity} into a Repeating Crossbow. Equip in the inventory to select it for the next reload.";
            data.m_weight = .8f;
            data.m_maxStackSize = MagazineCapacity;
            // The magazine is typed as ammo in the Magazine category. Magazine-fed weapons have an
            // empty ammo type and draw magazines only through LoadChambers.
            data.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            data.m_ammoType = Magazine;
            data.m_icons = [Files.PrefabIcon(host, id, fire ? fireArrow.m_icons[0] : Files.Icon(host, "flint-bolt-magazine"))];
            // The fire magazine copies the fire arrow's fire damage, block and dodge flags and
            // projectile. Its velocity, accuracy and hit noise are zeroed. ApplyShotAmmunition
            // later substitutes this item as the ammo of a shot.
            if (fire) {
                data.m_damages = new() { m_fire = fireArrow.m_damages.m_fire };
                data.m_blockable = fireArrow.m_blockable;
                data.m_dodgeable = fireArrow.m_dodgeable;
                data.m_attack = new() {
                    m_attackProjectile = fireArrow.m_attack.m_attackProjectile,
                    m_projectileVel = 0f, m_projectileVelMin = 0f,
                    m_projectileAccuracy = 0f, m_projectileAccuracyMin = 0f,
                    m_attackHitNoise = 0f
                };
            }
            HandheldArt.BuildMagazine(db, host, item, fire);
            Prefabs.Add(id, item);
        }
        if (!db.m_items.Contains(item)) db.m_items.Add(item);
        ItemRegistration.RegisterRecipe(db, item, "piece_workbench", cost, stations, 1);
    }

    /// <summary>
    /// Marks an existing item as ammunition of the given category. No-op when the item is missing.
    /// </summary>
    private static void MakeAmmo(ObjectDB db, string id, string category) {
        if (db.GetItemPrefab(id) is not { } item) return;
        var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
        shared.m_ammoType = category;
        // Clears the item's own damage. Bolt ammo keeps its attack data, while every other
        // category gets a fresh, empty Attack.
        shared.m_damages = default;
        if (category != BoltAmmo) shared.m_attack = new();
    }

    /// <summary>Clones stock and replaces mesh, material, display, action, damage, speed, spread, stamina, and push.</summary>
    private static GameObject Build(ObjectDB db, GameObject template, Weapon weapon) {
        var item = ItemRegistration.CloneItem(template, weapon.Id, out var data);
        data.m_name = weapon.Name;
        // Weapons with a reload item describe the pack and how many shots it loads. The rest take
        // their ammo text from AmmoText using the category, capacity and burst size.
        var ammo = weapon.ReloadItem == null
            ? AmmoText.HandheldDescription(weapon.Ammo, weapon.Capacity, weapon.BurstCount)
            : $"Ammo: {(weapon.ReloadItem == Magazine ? "Cartridge Pack" : "Cartridge Pack")} (Light Ammo). One pack loads {weapon.Capacity} shots.";
        data.m_description = $"{weapon.Detail}\n\n{ammo}";
        data.m_maxQuality = 1;
        // Chamber weapons get an empty ammo type and depend only on the custom data round count.
        // The others use their ammo category directly.
        data.m_ammoType = weapon.UsesChambers ? "" : weapon.Ammo;
        data.m_icons = [Files.PrefabIcon(host, weapon.Id, Files.Icon(host, weapon.Art))];
        data.m_damages = weapon.Damage;
        data.m_damagesPerLevel = default;
        data.m_attackForce = weapon.Push;
        data.m_equipDuration = .6f;
        // Cloning the Attack before editing it keeps these changes off the stock arbalest's
        // attack.
        data.m_attack = data.m_attack.Clone();
        data.m_attack.m_requiresReload = true;
        data.m_attack.m_reloadTime = weapon.Reload;
        data.m_attack.m_projectileVel = weapon.Speed;
        data.m_attack.m_projectileAccuracy = weapon.Spread;
        // Magazine-fed crossbows have no recoil pushback.
        if (weapon.Ammo == Magazine) data.m_attack.m_recoilPushback = 0f;
        data.m_attack.m_skillAccuracy = false;
        data.m_attack.m_attackStamina = weapon.Stamina;
        data.m_attack.m_damageMultiplier = 1f;
        data.m_attack.m_projectiles = weapon.Projectiles;
        var effects = data.m_triggerEffect.m_effectPrefabs;
        if (weapon.IsCrossbow) data.m_triggerEffect = new() { m_effectPrefabs = effects.Where(effect => effect.m_prefab?.name != "vfx_arbalest_fire" && (weapon.BurstCount == 1 || effect.m_prefab?.name != "sfx_arbalest_fire")).ToArray() };
        // For example, the flint volley crossbow fires 3 bursts 0.11 s apart, with its stagger
        // multiplier set to 1.25.
        if (weapon.BurstCount > 1) {
            data.m_attack.m_burstEffect = new() { m_effectPrefabs = effects.Where(effect => effect.m_prefab?.name == "sfx_arbalest_fire").ToArray() };
            data.m_attack.m_projectileBursts = weapon.BurstCount;
            data.m_attack.m_burstInterval = weapon.BurstInterval;
            data.m_attack.m_staggerMultiplier = weapon.Stagger;
        }
        // Replaces the cloned model with the weapon's own mesh art.
        HandheldArt.Build(db, host, item, weapon.Art, weapon.IsCrossbow);
        return item;
    }

    /// <summary>
    /// Immutable spec for one table entry. The primary-constructor parameters are copied into
    /// readonly fields.
    /// </summary>
    private sealed class Weapon(
        string Id, string Art, string Name, string Detail, string Station, string Ammo, HitData.DamageTypes Damage, float Push, float Reload, float Speed, float Spread, float Lifetime,
        (string, int)[] Cost, int Capacity = 1, int Projectiles = 1, float Stamina = 9f, string ReloadItem = null, int BurstCount = 1, float BurstInterval = .1f, float Stagger = 1f
    ) {
        public readonly string Id = Id;
        public readonly string Art = Art, Name = Name, Detail = Detail, Station = Station, Ammo = Ammo;
        public readonly HitData.DamageTypes Damage = Damage;
        public readonly float Push = Push, Reload = Reload, Speed = Speed;
        public readonly float Spread = Spread, Lifetime = Lifetime;
        public readonly float Stamina = Stamina;
        /// <summary>
        /// Volley crossbows, repeating crossbows and the two weapons with a reload item use
        /// chambers, which is six entries in the table. Single-shot guns and bolt crossbows load
        /// the usual way.
        /// </summary>
        public bool UsesChambers => ReloadItem != null || Ammo == Magazine;
        public bool IsCrossbow => Ammo is BoltAmmo or Magazine;
        public readonly (string, int)[] Cost = Cost;
        public readonly float BurstInterval = BurstInterval, Stagger = Stagger;
        public readonly int Capacity = Capacity, Projectiles = Projectiles, BurstCount = BurstCount;
        public readonly string ReloadItem = ReloadItem;
    }

    /// <summary>Creates the inactive, persistent parent for the handheld prefab templates.</summary>
    private static void EnsureHolder() {
        // The holder is inactive, so prefabs parented under it stay inactive templates.
        // DontDestroyOnLoad keeps it across scene loads.
        if (holder) return;
        var gameObject = new GameObject("Field Artillery handheld prefabs");
        gameObject.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(gameObject);
        holder = gameObject.transform;
    }

    /// <summary>Creates the ball and pellet projectiles once, beneath an inactive holder.</summary>
    private static void EnsureBullet(ZNetScene scene) {
        // Runs once. If the stock projectile is missing, the fields stay null and later calls try
        // again.
        if (bulletPrefab) return;
        var template = scene.GetPrefab("arbalest_projectile_blackmetal");
        if (!template) return;
        EnsureHolder();
        // Feedback effects are built first, because their impact lists are passed into both
        // projectiles below.
        HandheldFeedback.Build(scene, holder);
        bulletPrefab = BuildBall(template, "solrenia_handheld_ball_projectile", .29f, HandheldFeedback.BallImpact, false);
        pelletPrefab = BuildBall(template, "solrenia_handheld_pellet_projectile", .16f, HandheldFeedback.PelletImpact, true);
    }

    /// <summary>Transplants stock Valheim rendering, trail, and projectile behavior onto the ball mesh.</summary>
    private static GameObject BuildBall(GameObject stock, string id, float scale, EffectList impact, bool pellet) {
        // Instantiating under the inactive holder keeps the copy dormant while it is edited.
        var root = UnityEngine.Object.Instantiate(stock, holder, false);
        root.name = id;
        var donor = root.GetComponentsInChildren<Renderer>(true);
        // Takes the first mesh renderer that has a material, so the new ball reuses the stock
        // look. When none has one, AddMesh falls back to the Standard shader.
        var donorMaterial = donor.OfType<MeshRenderer>().FirstOrDefault(renderer => renderer.sharedMaterial)?.sharedMaterial;
        // All stock renderers are hidden, and the added ball becomes the only visible part.
        foreach (var renderer in donor) renderer.enabled = false;
        var ball = AddMesh(root.transform, "heavy-ammo", donorMaterial, scale);
        var projectile = root.GetComponent<Projectile>();
        projectile.m_hitEffects = impact;
        // The ball is both the visual and what hides on hit. The projectile never stays after
        // hitting static or moving targets.
        projectile.m_hideOnHit = projectile.m_visual = ball;
        projectile.m_stayAfterHitStatic = projectile.m_stayAfterHitDynamic = false;
        var trail = root.GetComponentsInChildren<ParticleSystem>(true).FirstOrDefault(particle => particle.name == "trail");
        if (trail) {
            var main = trail.main;
            // The pellet trail is thinner, shorter-lived and more transparent than the ball trail.
            main.startSize = new(pellet ? .025f : .038f, pellet ? .044f : .067f);
            main.startLifetime = new(.045f, pellet ? .078f : .115f);
            main.startColor = new Color(.75f, .64f, .48f, pellet ? .35f : .48f);
            ((Component)trail).GetComponent<ParticleSystemRenderer>().enabled = true;
        }
        return root;
    }

    /// <summary>
    /// Loads a mesh from the mod's files and attaches it as a child on the parent's layer, with
    /// uniform scale.
    /// </summary>
    private static GameObject AddMesh(Transform parent, string file, Material source, float scale) {
        var asset = Files.Mesh(host, file);
        var child = new GameObject("Field Artillery " + file) { layer = parent.gameObject.layer };
        child.transform.SetParent(parent, false);
        child.transform.localScale = Vector3.one * scale;
        child.AddComponent<MeshFilter>().sharedMesh = asset.mesh;
        child.AddComponent<MeshRenderer>().sharedMaterials = [.. asset.slots.Select(slot => {
            // Each material slot is tinted by its name. Unknown slots get a neutral grey.
            Color32 color = slot switch {
                "weathered_pine" => new(144, 91, 51, 255),
                "worked_ash" => new(182, 132, 76, 255),
                "aged_bronze" => new(161, 111, 62, 255),
                _ => new(87, 93, 94, 255)
            };
            // Copies the source material when there is one, so every slot gets its own instance to
            // tint.
            var material = source ? new(source) : new Material(Shader.Find("Standard"));
            material.name = "Field Artillery " + slot;
            material.color = color;
            return material;
        })];
        ArtMaterials.Apply(host, child.transform);
        return child;
    }

    /// <summary>Registers every weapon, feedback, and projectile network prefab not yet known to the scene.</summary>
    private static void RegisterNetwork(ZNetScene scene) {
        // Bullet and pellet are included only once EnsureBullet has built them.
        var prefabs = Prefabs.Values.Concat(HandheldFeedback.NetworkPrefabs).Concat(HandheldTrollHunter.NetworkPrefabs)
            .Concat(!bulletPrefab ? [] : [bulletPrefab, pelletPrefab]);
        // Skips prefabs whose name is already registered to this exact object, so repeated calls
        // add nothing new.
        host.AddPrefabs(scene, prefabs.Where(item => scene.GetPrefab(item.name) != item));
    }

    /// <summary>
    /// A null item or a name missing from the table yields null, and most patches then return
    /// early.
    /// </summary>
    private static Weapon FindWeapon(ItemDrop.ItemData item)
        => WeaponByName.TryGetValue(item?.m_shared?.m_name ?? "", out var weapon) ? weapon : null;

    private static string RoundKey(Weapon weapon) => weapon.Id switch {
        Scattergun => ScattergunRounds,
        BlackMetalRepeater => BlackMetalRounds,
        _ => MagazineRounds
    };

    /// <summary>
    /// Missing or unparsable data counts as 0. Stored values are clamped to capacity, so a stored
    /// "25" on a 20-round repeater reads as 20.
    /// </summary>
    private static int Chambers(ItemDrop.ItemData item, Weapon weapon)
        => item.m_customData.TryGetValue(RoundKey(weapon), out var value) && int.TryParse(value, out var count)
            ? Mathf.Clamp(count, 0, weapon.Capacity) : 0;

    /// <summary>Consumes one matching reload item when the chambers are empty and fills them to capacity.</summary>
    private static bool LoadChambers(Player __instance, ItemDrop.ItemData weapon) {
        var spec = FindWeapon(weapon);
        // Unknown weapons, non-chamber weapons and weapons that still hold rounds go on to the
        // game's normal loading.
        if (spec?.UsesChambers != true || Chambers(weapon, spec) > 0) return true;
        var inventory = __instance.GetInventory();
        var supply = ReloadSupply(__instance, spec);
        // Returning false skips SetWeaponLoaded when there is no supply or it can't be removed, so
        // the weapon stays unloaded.
        if (supply is null || !inventory.RemoveItem(supply, 1)) return false;
        // A single reload item fills the weapon to capacity, for example 60 bolts in a volley
        // crossbow from one magazine.
        weapon.m_customData[RoundKey(spec)] = spec.Capacity.ToString();
        if (spec.Ammo == Magazine) {
            // Remember whether the loaded magazine carries fire arrows.
            if (supply.m_dropPrefab?.name == "solrenia_fire_arrow_magazine") weapon.m_customData[FireMagazineLoaded] = "1";
            else weapon.m_customData.Remove(FireMagazineLoaded);
        }
        return true;
    }

    private static ItemDrop.ItemData ReloadSupply(Player player, Weapon spec) {
        var inventory = player.GetInventory();
        // Non-magazine chamber weapons take their named reload item from the inventory.
        if (spec.Ammo != Magazine) return inventory.GetItem(spec.ReloadItem, -1, true);
        // The equipped magazine is preferred for the next reload.
        var selected = player.GetAmmoItem();
        // The equipped magazine counts only if it is still in the inventory. Otherwise a flint
        // magazine is taken first, then a fire magazine.
        if ((selected?.m_dropPrefab?.name is Magazine or "solrenia_fire_arrow_magazine") && inventory.ContainsItem(selected)) {
            return selected;
        }
        return inventory.GetItem(Magazine, -1, true) ?? inventory.GetItem("solrenia_fire_arrow_magazine", -1, true);
    }

    /// <summary>Shows the loaded round count on the weapon mechanism once the weapon is loaded.</summary>
    private static void FillChambers(Player __instance, ItemDrop.ItemData weapon, ItemDrop.ItemData ___m_weaponLoaded) {
        var spec = FindWeapon(weapon);
        // Acts only once the loaded weapon really is this item, that is, after LoadChambers let
        // the load through.
        if (spec?.UsesChambers != true || ___m_weaponLoaded != weapon) return;
        // Only weapons with a reload item show their round count on the mechanism.
        if (spec.ReloadItem != null) {
            HandheldMechanism.SyncRounds(__instance, spec.Id, Chambers(weapon, spec));
        }
    }

    /// <summary>Marks multi-shot weapons loaded while rounds remain; with empty chambers, reloads only when a supply exists.</summary>
    private static bool ReadyExistingChambers(Player __instance, ItemDrop.ItemData weapon, ItemDrop.ItemData ___m_weaponLoaded) {
        var spec = FindWeapon(weapon);
        // Single-capacity, unknown or already loaded weapons go through the game's loading.
        if (spec is null || spec.Capacity == 1 || ___m_weaponLoaded == weapon) return true;
        // With empty chambers, the game's reload runs only when a supply exists. Without one,
        // loading is skipped entirely.
        if (Chambers(weapon, spec) == 0) return ReloadSupply(__instance, spec) is not null;
        // While rounds remain, the weapon is marked loaded at once, and the game's reload step is
        // skipped.
        setLoaded(__instance, weapon);
        return false;
    }

    /// <summary>Mirrors the scattergun's queued reload on its mechanism.</summary>
    private static void SyncScattergunReload(Player __instance, ItemDrop.ItemData weapon) {
        // Compares the drop prefab name with the scattergun id, then passes on whether a reload is
        // queued.
        if (weapon?.m_dropPrefab?.name == Scattergun)
            HandheldMechanism.SyncReload(__instance, reloadQueued(__instance));
    }

    /// <summary>Suppresses vanilla ammunition consumption when the loaded chambers are empty.</summary>
    private static bool RequireLoadedRound(ItemDrop.ItemData ___m_weapon, ref ItemDrop.ItemData ammoItem, ref bool __result) {
        var spec = FindWeapon(___m_weapon);
        // Weapons with rounds left, or without chambers, use ammo normally.
        if (spec?.UsesChambers != true || Chambers(___m_weapon, spec) > 0) return true;
        // Clears the ammo item and reports failure, so a chamber weapon with no rounds fires
        // nothing.
        ammoItem = null;
        __result = false;
        return false;
    }

    /// <summary>Applies the Troll Hunter bolt data or the loaded fire arrow payload to the shot.</summary>
    private static void ApplyShotAmmunition(ItemDrop.ItemData ___m_weapon, bool __result, ref ItemDrop.ItemData ___m_ammoItem) {
        // Acts only after ammo use succeeded.
        if (!__result) return;
        // Troll Hunter weapons get their bolt data from that class and skip the fire magazine
        // check.
        if (HandheldTrollHunter.UsesHeavyBolts(___m_weapon?.m_dropPrefab?.name)) {
            HandheldTrollHunter.ConfigureShot(ref ___m_ammoItem);
            return;
        }
        // For a magazine weapon loaded from a fire magazine, the shot's ammo item becomes the fire
        // magazine's data, so the shot carries its fire payload.
        if (FindWeapon(___m_weapon)?.Ammo == Magazine
            && ___m_weapon.m_customData.ContainsKey(FireMagazineLoaded)
            && Prefabs.TryGetValue("solrenia_fire_arrow_magazine", out var item))
            ___m_ammoItem = item.GetComponent<ItemDrop>().m_itemData;
    }

    /// <summary>Records the shot and spends a round from multi-shot weapons that do not fire volleys.</summary>
    private static void RecordShot(ItemDrop.ItemData ___m_weapon, Humanoid ___m_character) {
        var spec = FindWeapon(___m_weapon);
        // Only player shots from multi-round table weapons are tracked.
        if (spec is null || spec.Capacity <= 1 || ___m_character is not Player player) return;
        var shot = Shots.GetOrCreateValue(player);
        shot.Weapon = ___m_weapon;
        shot.Frame = Time.frameCount;
        // Volley weapons record the count before the volley starts. Their bolts are spent one per
        // burst in SpendVolleyBolt.
        if (spec.BurstCount > 1) {
            shot.Remaining = Chambers(___m_weapon, spec);
            return;
        }
        // Other multi-round weapons spend one round per shot, never below 0. For example, the
        // black metal repeater goes from 5 to 4.
        var remaining = Mathf.Max(0, Chambers(___m_weapon, spec) - 1);
        ___m_weapon.m_customData[RoundKey(spec)] = remaining.ToString();
        if (spec.ReloadItem != null)
            HandheldMechanism.SyncRounds(player, spec.Id, remaining);
        // KeepChamberReady reads this in the same frame to decide whether the weapon stays loaded.
        shot.Remaining = remaining;
    }

    /// <summary>Keeps a volley going only while the original weapon still has loaded bolts.</summary>
    private static bool SpendVolleyBolt(ItemDrop.ItemData ___m_weapon, Humanoid ___m_character) {
        var spec = FindWeapon(___m_weapon);
        // Non-volley weapons and non-player shooters fire normally.
        if (spec is null || spec.BurstCount <= 1 || ___m_character is not Player player) return true;
        var chambers = Chambers(___m_weapon, spec);
        // Returning false stops the burst when the bolts run out, the player switched weapons,
        // died or is staggering.
        if (chambers == 0 || player.GetCurrentWeapon() != ___m_weapon || player.IsDead() || player.IsStaggering())
            return false;
        // Each burst spends one bolt, so one three-bolt volley takes 60 to 57.
        ___m_weapon.m_customData[RoundKey(spec)] = --chambers > 0 ? chambers.ToString() : "0";
        // After the last bolt the loaded state is cleared, so the next attack goes through loading
        // again.
        if (chambers == 0) setLoaded(player, null);
        return true;
    }

    /// <summary>Keeps the weapon loaded after a shot in this frame while rounds remain.</summary>
    private static bool KeepChamberReady(Player __instance) {
        // Applies only to a shot recorded in this same frame with the weapon still in hand. Any
        // other reset runs normally.
        if (!Shots.TryGetValue(__instance, out var shot) || shot.Frame != Time.frameCount || shot.Weapon != __instance.GetCurrentWeapon()) return true;
        // Clearing the frame lets each recorded shot block one reset at most.
        shot.Frame = -1;
        // Skips the game's reset while rounds remain, so the next shot needs no reload.
        return shot.Remaining <= 0;
    }

    /// <summary>
    /// Returns 0 for items that are not table weapons.
    /// </summary>
    internal static int RoundsRemaining(ItemDrop.ItemData item) {
        var spec = FindWeapon(item);
        return spec is null ? 0 : Chambers(item, spec);
    }

    /// <summary>Adds the current chamber count when Valheim renders the weapon's tooltip.</summary>
    private static void ShowLoadedRounds(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result) {
        var spec = FindWeapon(item);
        // Skipped for crafting and appended tooltips and for non-chamber weapons. A volley
        // crossbow after one volley shows "Bolts loaded 57/60".
        if (crafting || appending || spec?.UsesChambers != true) return;
        var chambers = Chambers(item, spec);
        __result += $"\n{(spec.Ammo == Magazine ? "Bolts" : "Rounds")} loaded <color=orange>{chambers}/{spec.Capacity}</color>";
        // The fire magazine note appears only while bolts remain and the fire flag is set.
        if (spec.Ammo == Magazine && chambers > 0 && item.m_customData.ContainsKey(FireMagazineLoaded))
            __result += "\nFire Arrow Magazine";
    }

    /// <summary>Gives each projectile its weapon's lifetime.</summary>
    private static void SetProjectileLifetime(Projectile __instance, ItemDrop.ItemData item) {
        // Sets the projectile's time to live from the table's Lifetime. Projectiles from other
        // items keep theirs.
        if (FindWeapon(item) is { } weapon) {
            __instance.m_ttl = weapon.Lifetime;
        }
    }

    /// <summary>The last shot of a player: weapon, remaining rounds and frame.</summary>
    private sealed class ShotState {
        public ItemDrop.ItemData Weapon;
        public int Remaining, Frame = -1;
    }
}
