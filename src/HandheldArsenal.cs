/*
 * Adds a set of handheld crossbows, hand cannons and guns plus bolt magazines to the object
 * database, builds their prefabs and projectiles once, and keeps a count of loaded rounds in each
 * weapon item's custom data. Apply must run first: it stores the mod host, binds the
 * SetWeaponLoaded delegate and installs the Harmony patches, after which the ObjectDB and
 * ZNetScene postfixes register items, recipes and network prefabs on each database or scene load.
 * A reload removes one magazine or cartridge pack, fills the weapon to its capacity and notes any
 * elemental or fire load, and UseAmmo is refused while the count is zero. Rounds are spent once
 * per trigger or once per burst, and the ResetLoadedWeapon prefix keeps a weapon loaded while
 * rounds remain. ApplyShotAmmunition swaps in ammo whose bonus damage is split across volley bolts
 * or pellets.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// All state lives in static fields shared by the patch handlers below, so there is one set of
/// built prefabs and caches per process, reused across every ObjectDB and scene load.
/// </summary>
internal static class HandheldArsenal {
  /// <summary>
  /// Immutable definition of one weapon; each primary-constructor parameter is copied into the
  /// public readonly field of the same name. Capacity is the number of rounds one reload puts in
  /// the weapon, Projectiles the pellets per shot, and BurstCount the bolts fired per trigger,
  /// BurstInterval seconds apart.
  /// </summary>
  private sealed class Weapon(
    string Id,
    string Art,
    string Name,
    string Detail,
    string Station,
    string Ammo,
    HitData.DamageTypes Damage,
    float Push,
    float Reload,
    float Speed,
    float Spread,
    float Lifetime,
    (string Item, int Amount)[] Cost,
    int Capacity = 1,
    int Projectiles = 1,
    float Stamina = 9,
    string ReloadItem = null,
    int BurstCount = 1,
    float BurstInterval = .1f,
    float Stagger = 1
  ) {
    public readonly string Id = Id, Art = Art, Name = Name, Detail = Detail, Station = Station, Ammo = Ammo;
    public readonly HitData.DamageTypes Damage = Damage;
    public readonly float Push = Push, Reload = Reload, Speed = Speed, Spread = Spread, Lifetime = Lifetime;
    public readonly (string Item, int Amount)[] Cost = Cost;
    public readonly int Capacity = Capacity, Projectiles = Projectiles, BurstCount = BurstCount;
    public readonly float Stamina = Stamina, BurstInterval = BurstInterval, Stagger = Stagger;
    public readonly string ReloadItem = ReloadItem;
    /// <summary>
    /// Chamber weapons keep their own round counter in custom data and refill it from a whole
    /// magazine or cartridge pack, instead of taking ammo per shot from an ammo category.
    /// </summary>
    public bool UsesChambers => ReloadItem != null || Ammo == Magazine;
    /// <summary>
    /// Bolt-shooting and magazine-fed weapons count as crossbows; everything else gets the ball or
    /// pellet projectile and gun trigger effects in RegisterItems.
    /// </summary>
    public bool IsCrossbow => Ammo == BoltAmmo || Ammo == Magazine;
  }
  /// <summary>
  /// Per-player record of the last trigger: the weapon, the rounds counted at that moment, and the
  /// frame it happened in (-1 once consumed or never set). KeepChamberReady only honours it within
  /// the same frame.
  /// </summary>
  sealed class ShotState { public ItemDrop.ItemData Weapon; public int Remaining, Frame = -1; }
  /// <summary>
  /// Ammo category strings: MakeAmmo writes them into m_ammoType of the ammo items, and Weapon.Ammo
  /// is compared against them to pick reload supplies and elemental families.
  /// </summary>
  internal const string BoltAmmo = "FieldArtillery bolts", LightAmmo = "FieldArtillery light ammo", HeavyAmmo = "FieldArtillery heavy ammo";
  /// <summary>
  /// Serves both as the prefab id of the plain flint magazine and as the ammo category shared by
  /// every magazine variant (see RegisterMagazine) and by all magazine-fed weapons.
  /// </summary>
  const string Magazine = "solrenia_flint_bolt_magazine";
  internal const string Scattergun = "solrenia_silver_revolver", BlackMetalRepeater = "solrenia_blackmetal_repeater",
    FlintBurstCrossbow = "solrenia_flint_burst_crossbow", BronzeBurstCrossbow = "solrenia_bronze_burst_crossbow";

  /// <summary>
  /// Custom-data keys on the weapon item. The scattergun and black metal repeater each have their
  /// own round key and every other chamber weapon shares MagazineRounds; counts are stored as
  /// decimal strings, the element as an item id, and the fire flag as "1".
  /// </summary>
  const string ScattergunRounds = "solrenia.fieldartillery.scattergun.rounds", BlackMetalRounds = "solrenia.fieldartillery.blackmetal.repeater.rounds",
    MagazineRounds = "solrenia.fieldartillery.magazine.rounds", FireMagazineLoaded = "solrenia.fieldartillery.magazine.fire",
    LoadedElement = "solrenia.fieldartillery.chamber.element";
  /// <summary>
  /// A magazine stack holds up to 20, and a volley crossbow takes 20 volleys × 3 bolts = 60 rounds
  /// per magazine, which matches the capacity 60 given to both volley crossbows.
  /// </summary>
  const int MagazineCapacity = 20, BoltsPerVolley = 3, VolleysPerMagazine = MagazineCapacity, VolleyCapacity = VolleysPerMagazine * BoltsPerVolley;

  /// <summary>
  /// Positional arguments after the name fields are Damage, Push, Reload, Speed, Spread, Lifetime
  /// and Cost, then Capacity, Projectiles, Stamina, ReloadItem, BurstCount, BurstInterval and
  /// Stagger. For example the scattergun's "2, 30, 7" means two rounds per load, 30 pellets per
  /// shot and 7 stamina, refilled from the cartridge pack item. Display names must be unique,
  /// because WeaponByName is built from them.
  /// </summary>
  static readonly Weapon[] Weapons = [
    new("solrenia_flint_hunting_crossbow", "hunting-crossbow", "Flint Hunting Crossbow",
      "A simple single-shot hunting crossbow.", "piece_workbench", BoltAmmo,
      new() { m_pierce = 225 }, 11, 2.5f, 55, .45f, 4, [("Wood", 16), ("Flint", 6), ("LeatherScraps", 3)], Projectiles: 1, Stamina: 9),
    new("solrenia_flint_light_repeater", "flint-light-repeater", "Flint Light Repeating Crossbow",
      "A light repeating crossbow built for quick follow-up shots.", "piece_workbench", Magazine,
      new() { m_pierce = 102 }, 4, 3.8f, 53, 1.1f, 3, [("Wood", 18), ("Flint", 10), ("LeatherScraps", 4), ("Resin", 4)], MagazineCapacity, 1, 9), 
    new("solrenia_flint_burst_crossbow", "flint-volley-crossbow", "Flint Volley Crossbow",
      "Fires three spreading bolts in quick succession. A fire magazine's bonus is split between the three bolts.",
      "piece_workbench", Magazine,
      new() { m_pierce = 11 }, 5, 4.15f, 54, 2.6f, 2.1f, [("Wood", 22), ("Flint", 14), ("LeatherScraps", 6), ("Resin", 6)], VolleyCapacity, BurstCount: BoltsPerVolley, Stamina: 9, BurstInterval: .11f, Stagger: 1.1f),
    new("solrenia_bronze_handcannon", "bronze-handcannon", "Bronze Hand Cannon",
      "A short-range blast with heavy blunt damage and strong knockback.", "forge", HeavyAmmo,
      new() { m_blunt = 500 }, 176, 3.25f, 37, 2.3f, .53f, [("Bronze", 10), ("Wood", 8), ("LeatherScraps", 4)], Projectiles: 1, Stamina: 9),
    new("solrenia_bronze_duckfoot", "bronze-duckfoot", "Bronze Duckfoot Hand Cannon",
      "Five barrels fire together in a fan. The center barrel shoots straight ahead. Each pellet deals 300 base blunt damage.",
      "forge", HeavyAmmo,
      new() { m_blunt = 300 }, 90, 4.2f, 37, 0, .44f, [("Bronze", 16), ("Wood", 8), ("LeatherScraps", 4)], Projectiles: HandheldDuckfoot.BarrelCount, Stamina: 12),
    new("solrenia_troll_hunter_crossbow", "troll-hunter-crossbow", "Troll Hunter Crossbow",
      "A heavy crossbow built for big game. The Bronze Bolt adds 225 base pierce. Draws one bolt at a time.",
      "forge", BoltAmmo,
      new() { m_pierce = 1350 }, 32, 4.5f, 62, .52f, 3.2f, [("Bronze", 16), ("FineWood", 14), ("RoundLog", 8), ("LeatherScraps", 6)], Projectiles: 1, Stamina: 12),
    new("solrenia_meadows_siege_crossbow", "meadows-siege-crossbow", "Meadows Siege Crossbow",
      "A heavy flint crossbow with a hand-cranked draw. The Bronze Bolt adds 75 base pierce.",
      "piece_workbench", BoltAmmo,
      new() { m_pierce = 450 }, 32, 7.5f, 62, .52f, 3.2f, [("Wood", 24), ("Flint", 14), ("LeatherScraps", 6), ("Resin", 4)], Projectiles: 1, Stamina: 12),
    new("solrenia_bronze_repeating_crossbow", "bronze-repeating-crossbow", "Bronze Repeating Crossbow",
      "A reinforced repeating crossbow with more power and a tighter spread.", "forge", Magazine,
      new() { m_pierce = 138 }, 8, 3.35f, 66, .85f, 3.4f, [("Bronze", 12), ("FineWood", 12), ("LeatherScraps", 4)], MagazineCapacity, 1, 9),
    new("solrenia_bronze_burst_crossbow", "bronze-volley-crossbow", "Bronze Volley Crossbow",
      "Fires three spreading bolts in quick succession. A fire magazine's bonus is split between the three bolts.",
      "forge", Magazine,
      new() { m_pierce = 14 }, 7, 3.7f, 64, 1.9f, 2.6f, [("Bronze", 16), ("FineWood", 14), ("LeatherScraps", 6), ("Resin", 4)], VolleyCapacity, BurstCount: BoltsPerVolley, Stamina: 9, BurstInterval: .085f, Stagger: 1.15f),
    new("solrenia_iron_flintlock", "iron-flintlock", "Iron Flintlock Musket", "A deliberate long gun with a slow reload.",
      "forge", LightAmmo, new() { m_pierce = 555 }, 17, 3.7f, 88, .55f, 3.4f, [("Iron", 14), ("RoundLog", 8), ("Flint", 4)], Projectiles: 1, Stamina: 9),
    new("solrenia_iron_blunderbuss", "iron-blunderbuss", "Iron Blunderbuss", "Fires 18 pellets in a wide spread at close range.",
      "forge", HeavyAmmo, new() { m_pierce = 84 }, 8, 3.8f, 60, 12, .31f, [("Iron", 14), ("RoundLog", 6), ("LeatherScraps", 5)], Projectiles: 18, Stamina: 9),
    new("solrenia_silver_revolver", "silver-scattergun", "Silver Double-Barrel Scattergun",
      "A break-action scattergun. Each barrel fires 30 blunt pellets in a wide spread.",
      "forge", LightAmmo, new() { m_blunt = 45 }, 4, 2.85f, 64, 9, .32f, [("Silver", 14), ("Iron", 8), ("FineWood", 10), ("LeatherScraps", 4)],
      2, 30, 7, ReloadItem: "bf_maxim_belt"),
    new("solrenia_silver_breechloading_rifle", "silver-breechloading-rifle", "Silver Breechloading Rifle",
      "An accurate single-shot rifle with a quick reload.", "forge", LightAmmo,
      new() { m_pierce = 645 }, 18, 2.15f, 96, .32f, 3.4f, [("Silver", 15), ("Iron", 8), ("FineWood", 10)], Projectiles: 1, Stamina: 9),
    new("solrenia_blackmetal_repeater", "blackmetal-repeater", "Black Metal Repeater",
      "A shoulder-fired repeater. Its six-barrel cluster rotates between shots, with five shots per load.",
      "forge", LightAmmo, new() { m_pierce = 375 }, 14, 3.65f, 92, .72f, 2.8f, [("BlackMetal", 18), ("FineWood", 12), ("Bronze", 5)], 5, Projectiles: 1, Stamina: 5.5f, ReloadItem: "bf_maxim_belt"),
    new("solrenia_flint_drum_crossbow", "flint-drum-crossbow", "Flint Drum Crossbow",
      "A leather-bound wooden drum with flint guides. Hold primary attack to fire up to 600 bolts per minute.",
      "piece_workbench", Magazine, new() { m_pierce = 8 }, 2.5f, 6.5f, 55, 3.3f, 2.2f,
      [("Wood", 24), ("Flint", 14), ("LeatherScraps", 6), ("Resin", 4)], HandheldAutomaticCrossbow.Capacity, 1, 9, null, 1, .1f, 1),
    new("solrenia_bronze_drum_crossbow", "bronze-drum-crossbow", "Bronze Drum Crossbow",
      "Bronze guides tighten the spread. Hold primary attack to fire up to 600 bolts per minute.",
      "forge", Magazine, new() { m_pierce = 12 }, 2.5f, 5.5f, 60, 2.5f, 2.2f,
      [("Bronze", 12), ("FineWood", 16), ("BronzeNails", 10), ("LeatherScraps", 6)], HandheldAutomaticCrossbow.Capacity, 1, 9, null, 1, .1f, 1),
    new("solrenia_blackmetal_drum_crossbow", "iron-drum-crossbow", "Iron Drum Crossbow",
      "An iron receiver with the tightest spread and quickest reload of the drum crossbows. Hold primary attack to fire up to 600 bolts per minute.",
      "forge", Magazine, new() { m_pierce = 18 }, 2.5f, 4.5f, 66, 1.9f, 2.2f,
      [("Iron", 16), ("RoundLog", 12), ("IronNails", 10), ("LeatherScraps", 6)], HandheldAutomaticCrossbow.Capacity, 1, 9, null, 1, .1f, 1),
  ];
  /// <summary>
  /// Weapons are recognised by display name, which Build copies into m_shared.m_name; ToDictionary
  /// throws at type initialisation if two entries share a name.
  /// </summary>
  static readonly Dictionary<string, Weapon> WeaponByName = Weapons.ToDictionary(weapon => weapon.Name);
  static readonly (string Item, int Amount)[] MagazineCost = [("Wood", 10), ("Flint", 10), ("Resin", 2)], FireMagazineCost = [("Resin", 20), ("Wood", 10)];
  /// <summary>
  /// Built weapon and magazine prefabs keyed by id; each is created once and re-added to later
  /// databases, and all of them are offered to the scene for networking.
  /// </summary>
  static readonly Dictionary<string, GameObject> Prefabs = new();
  /// <summary>
  /// Only fire and elemental magazines get an entry: a copy of the magazine item whose damage is
  /// divided by three for volley crossbows.
  /// </summary>
  static readonly Dictionary<string, ItemDrop.ItemData> VolleyAmmo = [];
  /// <summary>
  /// Keyed weakly by player so a record disappears along with its Player object.
  /// </summary>
  static readonly ConditionalWeakTable<Player, ShotState> Shots = new();
  static IModHost host;
  static Transform holder;
  /// <summary>
  /// Bound once to Player.SetWeaponLoaded so handlers can mark a weapon loaded, or pass null to
  /// clear it.
  /// </summary>
  static Action<Player, ItemDrop.ItemData> setLoaded;
  /// <summary>
  /// Both stay null until EnsureBullet finds the stock black metal arbalest projectile;
  /// RegisterItems only assigns gun projectiles once they exist.
  /// </summary>
  static GameObject bulletPrefab, pelletPrefab;

  /// <summary>
  /// Entry point: must run before any database or scene loads so the registration postfixes are in
  /// place. The delegate is bound before patching, and SetWeaponLoaded and UseAmmo each get a
  /// prefix and a postfix.
  /// </summary>
  public static void Apply(string id, IModHost modHost) {
    host = modHost;
    var harmony = new Harmony(id);
    // Postfixes run at Priority.Last so they see the results of other postfixes on the same
    // methods; prefixes use the default priority.
    void Post(Type type, string name, string method) =>
      harmony.Patch(AccessTools.Method(type, name), postfix: new HarmonyMethod(typeof(HandheldArsenal), method) { priority = Priority.Last });
    void Prefix(Type type, string name, string method) =>
      harmony.Patch(AccessTools.Method(type, name), prefix: new HarmonyMethod(typeof(HandheldArsenal), method));
    setLoaded = AccessTools.MethodDelegate<Action<Player, ItemDrop.ItemData>>(AccessTools.Method(typeof(Player), "SetWeaponLoaded"));
    Post(typeof(ObjectDB), nameof(ObjectDB.Awake), nameof(RegisterItems));
    Post(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB), nameof(RegisterItems));
    Post(typeof(ZNetScene), nameof(ZNetScene.Awake), nameof(RegisterScene));
    Post(typeof(Player), "SetWeaponLoaded", nameof(FillChambers));
    Post(typeof(Player), "UpdateWeaponLoading", nameof(SyncScattergunReload));
    HandheldFeedback.Apply(harmony);
    HandheldDuckfoot.Apply(harmony);
    HandheldSiegeCrank.Apply(harmony);
    PersistentWeaponLoad.Apply(harmony, setLoaded);
    Post(typeof(Projectile), nameof(Projectile.Setup), nameof(SetProjectileLifetime));
    // GetTooltip has overloads, so the exact six-parameter signature picks the one the tooltip
    // postfix expects.
    harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip",
      [typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)]),
      postfix: new HarmonyMethod(typeof(HandheldArsenal), nameof(ShowLoadedRounds)));
    Prefix(typeof(Player), "SetWeaponLoaded", nameof(LoadChambers));
    Prefix(typeof(Attack), "UseAmmo", nameof(RequireLoadedRound));
    Post(typeof(Attack), "UseAmmo", nameof(ApplyShotAmmunition));
    Prefix(typeof(Attack), "ProjectileAttackTriggered", nameof(RecordShot));
    Prefix(typeof(Attack), "FireProjectileBurst", nameof(SpendVolleyBolt));
    Prefix(typeof(Player), "ResetLoadedWeapon", nameof(KeepChamberReady));
    Prefix(typeof(Player), "UpdateWeaponLoading", nameof(ReadyExistingChambers));
    HandheldAutomaticCrossbow.Apply(harmony);
  }

  /// <summary>
  /// The bullet prefabs can only be built once a scene exists, so items are registered again here
  /// so the guns get the new projectiles when ObjectDB loaded before the scene.
  /// </summary>
  static void RegisterScene(ZNetScene __instance) {
    EnsureBullet(__instance);
    if (ObjectDB.instance) RegisterItems(ObjectDB.instance);
    RegisterNetwork(__instance);
  }

  /// <summary>
  /// Runs on every ObjectDB Awake and CopyOtherDB and again from RegisterScene, so each step is
  /// repeatable: prefabs come from the cache and are added only when missing. Nothing is done if
  /// the arbalest template or the Hammer item is absent; the Hammer's build piece list is passed on
  /// as the station list for recipes.
  /// </summary>
  static void RegisterItems(ObjectDB __instance) {
    var crossbow = __instance.GetItemPrefab("CrossbowArbalest") ?? __instance.GetItemPrefab("Arbalest");
    var hammer = __instance.GetItemPrefab("Hammer");
    if (!crossbow || !hammer) return;
    var scene = ZNetScene.instance;
    if (scene) { EnsureBullet(scene); EnsureHolder(); HandheldTrollHunter.BuildProjectiles(__instance, host, scene, holder); }
    var stations = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
    foreach (var weapon in Weapons) {
      if (!Prefabs.TryGetValue(weapon.Id, out var prefab)) Prefabs.Add(weapon.Id, prefab = Build(__instance, crossbow, weapon));
      if (!__instance.m_items.Contains(prefab)) __instance.m_items.Add(prefab);
      var item = prefab.GetComponent<ItemDrop>().m_itemData;
      // Magazine-fed weapons shoot the iron bolt projectile when BoltIron exists; guns use the
      // pellet prefab when a shot has more than one projectile and the ball otherwise.
      if (weapon.Ammo == Magazine) {
        if (__instance.GetItemPrefab("BoltIron")?.GetComponent<ItemDrop>().m_itemData?.m_shared.m_attack.m_attackProjectile is { } boltProjectile)
          item.m_shared.m_attack.m_attackProjectile = boltProjectile;
      }
      else if (!weapon.IsCrossbow && bulletPrefab)
        item.m_shared.m_attack.m_attackProjectile = weapon.Projectiles > 1 ? pelletPrefab : bulletPrefab;
      // Guns keep only the camera-shake trigger effect; the filter gives the same result when run
      // again on an already filtered list.
      if (!weapon.IsCrossbow && bulletPrefab)
        item.m_shared.m_triggerEffect = new() { m_effectPrefabs = item.m_shared.m_triggerEffect.m_effectPrefabs
          .Where(effect => effect.m_prefab?.name == "fx_swing_camshake").ToArray() };
      ItemRegistration.RegisterRecipe(__instance, prefab, weapon.Station, weapon.Cost, stations);
    }
    var wood = __instance.GetItemPrefab("Wood");
    // Every magazine is cloned from the Wood item, so none are registered without it; the fire
    // magazine also needs a fire arrow with a projectile to copy.
    if (wood) {
      RegisterMagazine(__instance, stations, wood, Magazine, "Flint Bolt Magazine", MagazineCost);
      if (__instance.GetItemPrefab("ArrowFire")?.GetComponent<ItemDrop>()?.m_itemData.m_shared is { } fireArrow && fireArrow.m_attack?.m_attackProjectile)
        RegisterMagazine(__instance, stations, wood, "solrenia_fire_arrow_magazine", "Fire Arrow Magazine", FireMagazineCost, fireArrow: fireArrow);
      foreach (var element in ElementalAmmo.All.Where(element => element.Family == Magazine))
        RegisterMagazine(__instance, stations, wood, element.Id, element.Name,
          [("Wood", 10), ("Flint", 10), (element.Ingredient, 4)], element: element);
    }
    ItemRegistration.Refresh(__instance);
    // Turns these items and the elemental light and heavy ammo, where present, into ammo of the
    // given category with no damage of their own; bonus damage comes from ApplyShotAmmunition instead.
    MakeAmmo(__instance, "solrenia_light_ammo", BoltAmmo);
    MakeAmmo(__instance, "solrenia_bronze_bolt", BoltAmmo);
    MakeAmmo(__instance, "bf_maxim_belt", LightAmmo);
    MakeAmmo(__instance, "solrenia_heavy_ammo", HeavyAmmo);
    foreach (var element in ElementalAmmo.All.Where(element => element.Family is LightAmmo or HeavyAmmo))
      MakeAmmo(__instance, element.Id, element.Family);
    // Registers network prefabs only when a scene already exists; otherwise RegisterScene does it
    // later.
    if (scene) RegisterNetwork(scene);
  }

  /// <summary>
  /// Builds a magazine item once per id from the template, then on every call makes sure it is in
  /// this database and has a recipe (the element's station, otherwise the workbench). A plain
  /// magazine ends up with zero damage, a fire magazine with the fire arrow's fire damage, and an
  /// elemental one with its element's damage.
  /// </summary>
  static void RegisterMagazine(ObjectDB db, List<GameObject> stations, GameObject template, string id, string name,
    (string Item, int Amount)[] cost, ItemDrop.ItemData.SharedData fireArrow = null, ElementalAmmo.Variant element = null) {
    if (!Prefabs.TryGetValue(id, out var magazine)) {
      var fiery = fireArrow != null;
      magazine = ItemRegistration.CloneItem(template, id, out var shared);
      shared.m_name = name;
      var payload = fiery ? "burning arrows" : "bolts";
      shared.m_description = $"Loads 100 {payload} into a Drum Crossbow, {VolleyCapacity} into a Volley Crossbow, or {MagazineCapacity} into a Repeating Crossbow. Equip in the inventory to select it for the next reload.";
      shared.m_weight = .8f;
      // Stack size and ammo category are the same for every variant, so any magazine satisfies a
      // magazine-fed weapon.
      shared.m_maxStackSize = MagazineCapacity;
      shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
      shared.m_ammoType = Magazine;
      shared.m_icons = [element == null
        ? Files.PrefabIcon(host, id, fiery ? fireArrow.m_icons[0] : Files.Icon(host, "flint-bolt-magazine"))
        : ElementalAmmo.Icon(host, element)];
      shared.m_damages = element?.Damage() ?? new() { m_fire = fireArrow?.m_damages.m_fire ?? 0 };
      if (fiery) {
        shared.m_description += " Volley Crossbows split the fire damage across their three bolts.";
        shared.m_blockable = fireArrow.m_blockable;
        shared.m_dodgeable = fireArrow.m_dodgeable;
        // The fire magazine carries the fire arrow's projectile with velocity and accuracy zeroed,
        // while its damage stays in m_damages.
        shared.m_attack = new Attack {
          m_attackProjectile = fireArrow.m_attack.m_attackProjectile,
          m_projectileVel = 0, m_projectileVelMin = 0, m_projectileAccuracy = 0,
          m_projectileAccuracyMin = 0, m_attackHitNoise = 0
        };
      }
      if (element != null) {
        shared.m_description += $" Adds {element.Bonus:0} {element.Kind.ToString().ToLowerInvariant()} damage per shot or three-bolt volley.";
        shared.m_attack = new Attack();
      }
      // Volley bolts each get a third of the bonus: the per-bolt item is a clone with its own copy of the
      // shared data, so scaling it leaves the magazine itself unchanged; 30 bonus fire damage
      // becomes 10 per bolt.
      if (fiery || element != null) {
        var perBolt = magazine.GetComponent<ItemDrop>().m_itemData.Clone();
        perBolt.m_shared = ItemRegistration.CopyShared(shared);
        perBolt.m_shared.m_damages.Modify(1f / BoltsPerVolley);
        VolleyAmmo.Add(id, perBolt);
      }
      HandheldArt.BuildMagazine(db, host, magazine, fiery, element);
      Prefabs.Add(id, magazine);
    }
    if (!db.m_items.Contains(magazine)) db.m_items.Add(magazine);
    ItemRegistration.RegisterRecipe(db, magazine, element?.Station ?? "piece_workbench", cost, stations);
  }

  /// <summary>
  /// No-op when the item is missing. Bolt ammo keeps its attack data; the other categories get an
  /// empty Attack.
  /// </summary>
  static void MakeAmmo(ObjectDB db, string id, string category) {
    if (db.GetItemPrefab(id) is not { } prefab) return;
    var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
    shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
    shared.m_ammoType = category;
    shared.m_damages = new();
    if (category != BoltAmmo) shared.m_attack = new();
  }

  /// <summary>
  /// Clones the arbalest template into a weapon with reload-gated attacks. The attack is cloned
  /// before editing so the template's shared attack keeps its values. Quality is capped at 1 and
  /// per-level damage cleared, so the weapon has no upgrades.
  /// </summary>
  static GameObject Build(ObjectDB db, GameObject template, Weapon weapon) {
    var prefab = ItemRegistration.CloneItem(template, weapon.Id, out var shared);
    shared.m_name = weapon.Name;
    var loadText = weapon.ReloadItem == null ? AmmoText.HandheldDescription(weapon.Ammo, weapon.Capacity, weapon.BurstCount)
      : $"Ammo: standard or elemental Cartridge Pack. One pack loads {weapon.Capacity} shots.";
    shared.m_description = weapon.Detail + "\n\n" + loadText;
    shared.m_maxQuality = 1;
    // Chamber weapons get an empty ammo type; their supply is handled by the reload and UseAmmo
    // patches instead of an ammo category.
    shared.m_ammoType = weapon.UsesChambers ? "" : weapon.Ammo;
    bool automatic = HandheldAutomaticCrossbow.UsesDrum(weapon.Id);
    shared.m_icons = [Files.Icon(host, weapon.Art)];
    shared.m_damages = weapon.Damage;
    shared.m_damagesPerLevel = new();
    shared.m_attackForce = weapon.Push;
    shared.m_equipDuration = .6f;
    shared.m_attack = shared.m_attack.Clone();
    shared.m_attack.m_requiresReload = true;
    shared.m_attack.m_reloadTime = weapon.Reload;
    shared.m_attack.m_projectileVel = weapon.Speed;
    shared.m_attack.m_projectileAccuracy = weapon.Spread;
    // Magazine-fed weapons have no recoil pushback and cost no stamina per attack.
    if (weapon.Ammo == Magazine) shared.m_attack.m_recoilPushback = 0;
    shared.m_attack.m_skillAccuracy = false;
    shared.m_attack.m_attackStamina = weapon.Ammo == Magazine ? 0 : weapon.Stamina;
    shared.m_attack.m_damageMultiplier = 1;
    shared.m_attack.m_projectiles = weapon.Projectiles;
    var effects = shared.m_triggerEffect.m_effectPrefabs;
    // Crossbows always lose the arbalest fire visual; the arbalest fire sound is kept only for
    // single-shot, non-drum crossbows, because burst and drum weapons replay it as a burst effect
    // on every bolt below.
    if (weapon.IsCrossbow)
      shared.m_triggerEffect = new() { m_effectPrefabs = effects
        .Where(effect => effect.m_prefab?.name != "vfx_arbalest_fire" && (weapon.BurstCount == 1 && !automatic || effect.m_prefab?.name != "sfx_arbalest_fire")).ToArray() };
    if (weapon.BurstCount > 1 || automatic) {
      shared.m_attack.m_burstEffect = new() { m_effectPrefabs = effects.Where(effect => effect.m_prefab?.name == "sfx_arbalest_fire").ToArray() };
      shared.m_attack.m_projectileBursts = weapon.BurstCount;
      shared.m_attack.m_burstInterval = weapon.BurstInterval;
      shared.m_attack.m_staggerMultiplier = weapon.Stagger;
      // Drum crossbows use resources per burst, so each bolt goes through the ammo path on its
      // own.
      if (automatic) shared.m_attack.m_perBurstResourceUsage = true;
    }
    HandheldArt.Build(db, host, prefab, weapon.Art, weapon.IsCrossbow);
    return prefab;
  }

  /// <summary>
  /// The container is inactive and survives scene loads, so template objects parented to it neither
  /// run nor get destroyed with a scene.
  /// </summary>
  static void EnsureHolder() {
    if (holder) return;
    var container = new GameObject("Field Artillery handheld prefabs");
    container.SetActive(false);
    UnityEngine.Object.DontDestroyOnLoad(container);
    holder = container.transform;
  }

  /// <summary>
  /// Builds the ball and pellet projectiles at most once, and only when the stock black metal
  /// arbalest projectile is in the scene. HandheldFeedback.Build is called first, before its
  /// BallImpact and PelletImpact lists are read.
  /// </summary>
  static void EnsureBullet(ZNetScene scene) {
    if (bulletPrefab || !scene.GetPrefab("arbalest_projectile_blackmetal")) return;
    EnsureHolder();
    HandheldFeedback.Build(scene, holder);
    bulletPrefab = BuildBall(scene.GetPrefab("arbalest_projectile_blackmetal"), "solrenia_handheld_ball_projectile", .29f, HandheldFeedback.BallImpact);
    pelletPrefab = BuildBall(scene.GetPrefab("arbalest_projectile_blackmetal"), "solrenia_handheld_pellet_projectile", .16f, HandheldFeedback.PelletImpact, pellet: true);
  }

  /// <summary>
  /// Clones the stock projectile, hides its own renderers and shows the heavy-ammo mesh instead
  /// (scale .29 for balls, .16 for pellets), reusing the first mesh material found. The projectile
  /// is removed on hitting anything, and its trail, if present, is shortened, with pellets getting
  /// smaller and fainter particles.
  /// </summary>
  static GameObject BuildBall(GameObject stock, string id, float scale, EffectList impact, bool pellet = false) {
    var ball = UnityEngine.Object.Instantiate(stock, holder, false);
    ball.name = id;
    var renderers = ball.GetComponentsInChildren<Renderer>(true);
    var material = renderers.OfType<MeshRenderer>().FirstOrDefault(r => r.sharedMaterial)?.sharedMaterial;
    foreach (var renderer in renderers) renderer.enabled = false;
    var visual = AddMesh(ball.transform, "heavy-ammo", material, scale);
    var projectile = ball.GetComponent<Projectile>();
    projectile.m_hitEffects = impact;
    projectile.m_hideOnHit = visual;
    projectile.m_visual = visual;
    projectile.m_stayAfterHitStatic = false;
    projectile.m_stayAfterHitDynamic = false;
    var trail = ball.GetComponentsInChildren<ParticleSystem>(true).FirstOrDefault(p => p.name == "trail");
    if (trail) {
      var main = trail.main;
      main.startSize = new(pellet ? .025f : .038f, pellet ? .044f : .067f);
      main.startLifetime = new(.045f, pellet ? .078f : .115f);
      main.startColor = new Color(.75f, .64f, .48f, pellet ? .35f : .48f);
      trail.GetComponent<ParticleSystemRenderer>().enabled = true;
    }
    return ball;
  }

  /// <summary>
  /// Builds one material per mesh slot: three known slot names get fixed colours and any other slot
  /// a grey. Each material is a fresh copy of the source material, or uses the Standard shader when
  /// there is no source.
  /// </summary>
  static GameObject AddMesh(Transform parent, string file, Material source, float scale) {
    var model = Files.Mesh(host, file);
    var visual = new GameObject("Field Artillery " + file) { layer = parent.gameObject.layer };
    visual.transform.SetParent(parent, false);
    visual.transform.localScale = Vector3.one * scale;
    visual.AddComponent<MeshFilter>().sharedMesh = model.mesh;
    visual.AddComponent<MeshRenderer>().sharedMaterials = model.slots.Select(slot => {
      var color = slot switch { "weathered_pine" => new Color32(144, 91, 51, 255), "worked_ash" => new Color32(182, 132, 76, 255),
        "aged_bronze" => new Color32(161, 111, 62, 255), _ => new Color32(87, 93, 94, 255) };
      var material = source ? new Material(source) : new Material(Shader.Find("Standard"));
      material.name = "Field Artillery " + slot;
      material.color = color;
      return material;
    }).ToArray();
    ArtMaterials.Apply(host, visual.transform);
    return visual;
  }

  /// <summary>
  /// Offers every built prefab to the scene, skipping any whose name already maps to that same
  /// object; the bullet pair is included only once built.
  /// </summary>
  static void RegisterNetwork(ZNetScene scene) {
    var prefabs = Prefabs.Values.Concat(HandheldFeedback.NetworkPrefabs).Concat(HandheldTrollHunter.NetworkPrefabs)
      .Concat(bulletPrefab ? [bulletPrefab, pelletPrefab] : Array.Empty<GameObject>());
    host.AddPrefabs(scene, prefabs.Where(item => scene.GetPrefab(item.name) != item));
  }


  /// <summary>
  /// Returns null for a null item or for any item whose display name is not one of the weapons.
  /// </summary>
  static Weapon FindWeapon(ItemDrop.ItemData item) => item?.m_shared?.m_name is { } name && WeaponByName.TryGetValue(name, out var weapon) ? weapon : null;

  static string RoundKey(Weapon weapon) => weapon.Id switch { Scattergun => ScattergunRounds, BlackMetalRepeater => BlackMetalRounds, _ => MagazineRounds };
  /// <summary>
  /// A missing or non-numeric value reads as 0, and values are clamped to the weapon's capacity:
  /// "150" on a 100-round drum reads 100 and "-3" reads 0.
  /// </summary>
  static int Chambers(ItemDrop.ItemData item, Weapon weapon) =>
    item.m_customData.TryGetValue(RoundKey(weapon), out var text) && int.TryParse(text, out var amount) ? Mathf.Clamp(amount, 0, weapon.Capacity) : 0;

  /// <summary>
  /// Prefix on SetWeaponLoaded. Other weapons, a null weapon, or one that still has rounds pass
  /// straight to the original. An empty chamber weapon takes one reload item; without one, or if
  /// removal fails, the original is skipped so the weapon is not marked loaded. On success the
  /// count is set to full capacity, such as 60 for a volley crossbow from one magazine.
  /// </summary>
  static bool LoadChambers(Player __instance, ItemDrop.ItemData weapon) {
    if (FindWeapon(weapon) is not { UsesChambers: true } spec || Chambers(weapon, spec) > 0) return true;
    var inventory = __instance.GetInventory();
    var ammo = ReloadSupply(__instance, spec);
    if (ammo == null || !inventory.RemoveItem(ammo, 1)) return false;
    weapon.m_customData[RoundKey(spec)] = spec.Capacity.ToString();
    var dropped = ammo.m_dropPrefab?.name;
    // The element and fire markers are set or cleared on every reload, so an older load's bonus
    // never carries into the next one.
    if (ElementalAmmo.Find(dropped) != null) weapon.m_customData[LoadedElement] = dropped;
    else weapon.m_customData.Remove(LoadedElement);
    if (spec.Ammo == Magazine) {
      if (dropped == "solrenia_fire_arrow_magazine") weapon.m_customData[FireMagazineLoaded] = "1";
      else weapon.m_customData.Remove(FireMagazineLoaded);
    }
    return true;
  }

  /// <summary>
  /// Prefers the player's selected ammo item while it is still in the inventory and fits the
  /// weapon: its reload item, any magazine for magazine-fed weapons, or an elemental variant of the
  /// weapon's family. Otherwise it searches in order for the reload item or plain magazine, then
  /// the fire magazine for magazine weapons, then the first elemental variant found; null when none
  /// is held.
  /// </summary>
  static ItemDrop.ItemData ReloadSupply(Player player, Weapon spec) {
    var inventory = player.GetInventory();
    var current = player.GetAmmoItem();
    var currentName = current?.m_dropPrefab?.name;
    if (currentName != null && inventory.ContainsItem(current))
      if (currentName == spec.ReloadItem || (spec.Ammo == Magazine && (currentName == Magazine || currentName == "solrenia_fire_arrow_magazine") ||
          ElementalAmmo.Find(currentName)?.Family == spec.Ammo)) return current;
    return inventory.GetItem(spec.ReloadItem ?? Magazine, -1, true)
      ?? (spec.Ammo == Magazine ? inventory.GetItem("solrenia_fire_arrow_magazine", -1, true) : null)
      ?? ElementalAmmo.All.Where(element => element.Family == spec.Ammo).Select(element => inventory.GetItem(element.Id, -1, true)).FirstOrDefault(item => item != null);
  }

  /// <summary>
  /// Postfix on SetWeaponLoaded: acts only if the call actually made this weapon the loaded one,
  /// then passes the current round count to the mechanism sync for cartridge-pack weapons.
  /// </summary>
  static void FillChambers(Player __instance, ItemDrop.ItemData weapon, ItemDrop.ItemData ___m_weaponLoaded) {
    if (FindWeapon(weapon) is not { UsesChambers: true } spec || ___m_weaponLoaded != weapon) return;
    if (spec.ReloadItem != null) HandheldMechanism.SyncRounds(__instance, spec.Id, Chambers(weapon, spec));
  }

  /// <summary>
  /// Prefix on UpdateWeaponLoading for multi-round weapons that are not marked loaded. With rounds
  /// left, the weapon is marked loaded at once and the original skipped, so switching back to a
  /// partly loaded weapon needs no reload. With none left, the original runs only if a reload
  /// supply is held.
  /// </summary>
  static bool ReadyExistingChambers(Player __instance, ItemDrop.ItemData weapon, ItemDrop.ItemData ___m_weaponLoaded) {
    if (FindWeapon(weapon) is not { Capacity: > 1 } spec || ___m_weaponLoaded == weapon) return true;
    if (Chambers(weapon, spec) == 0) return ReloadSupply(__instance, spec) != null;
    setLoaded(__instance, weapon);
    return false;
  }

  /// <summary>
  /// Sends the reload progress while a reload action for the scattergun is running, and -1
  /// otherwise.
  /// </summary>
  static void SyncScattergunReload(Player __instance, ItemDrop.ItemData weapon) {
    if (weapon?.m_dropPrefab?.name != Scattergun) return;
    __instance.GetActionProgress(out _, out var progress, out var action);
    var active = action is { m_type: Player.MinorActionData.ActionType.Reload } && action.m_item == weapon;
    HandheldMechanism.SyncReload(__instance, active ? progress : -1);
  }

  /// <summary>
  /// Prefix on UseAmmo: an empty chamber weapon makes UseAmmo return false with no ammo item and
  /// skips the original; all other cases run the original.
  /// </summary>
  static bool RequireLoadedRound(ItemDrop.ItemData ___m_weapon, ref ItemDrop.ItemData ammoItem, ref bool __result) {
    if (FindWeapon(___m_weapon) is not { UsesChambers: true } spec || Chambers(___m_weapon, spec) > 0) return true;
    ammoItem = null;
    __result = false;
    return false;
  }

  /// <summary>
  /// Postfix on UseAmmo, only after it succeeded and only for these weapons. It replaces the
  /// attack's ammo item so the loaded bonus is applied: the troll hunter bows take their own path,
  /// magazine weapons use the loaded magazine, and other weapons use their matching elemental ammo.
  /// </summary>
  static void ApplyShotAmmunition(ItemDrop.ItemData ___m_weapon, bool __result, ref ItemDrop.ItemData ___m_ammoItem) {
    if (!__result || FindWeapon(___m_weapon) is not { } spec) return;
    if (HandheldTrollHunter.UsesHeavyBolts(spec.Id)) { HandheldTrollHunter.ConfigureShot(ref ___m_ammoItem); return; }
    ___m_weapon.m_customData.TryGetValue(LoadedElement, out var dropped);
    if (spec.Ammo == Magazine) {
      // The fire flag takes precedence over any recorded element. Volley crossbows get the
      // one-third-damage copy; other magazine weapons get the magazine item with full damage. A
      // plain magazine has no copy, so the ammo item is left as it is.
      if (___m_weapon.m_customData.ContainsKey(FireMagazineLoaded)) dropped = "solrenia_fire_arrow_magazine";
      if (dropped != null && VolleyAmmo.TryGetValue(dropped, out var replacement))
        ___m_ammoItem = spec.BurstCount == BoltsPerVolley ? replacement : Prefabs[dropped].GetComponent<ItemDrop>().m_itemData;
      return;
    }
    // Chamber weapons use the element recorded at reload; others use the ammo item the game just
    // drew. The element must belong to the weapon's ammo family.
    var element = ElementalAmmo.Find(spec.UsesChambers ? dropped : ___m_ammoItem?.m_dropPrefab?.name);
    if (element == null || element.Family != spec.Ammo) return;
    var prefab = ObjectDB.instance.GetItemPrefab(element.Id)?.GetComponent<ItemDrop>();
    if (!prefab) return;
    var clone = prefab.m_itemData.Clone();
    clone.m_shared = ItemRegistration.CopyShared(clone.m_shared);
    // The bonus is divided across pellets: the five-barrel duckfoot gets a factor of 1/5 per
    // pellet and the blunderbuss 1/18. Copying the shared data first keeps the elemental item's
    // own damage unchanged.
    clone.m_shared.m_damages = element.Damage(1f / spec.Projectiles);
    ___m_ammoItem = clone;
  }

  /// <summary>
  /// Prefix on ProjectileAttackTriggered for multi-round weapons fired by a player, stamped with
  /// the current frame for KeepChamberReady. Burst and drum weapons only record the count, since
  /// SpendVolleyBolt spends per bolt; single-shot ones spend a round here, so a repeater at 5 drops
  /// to 4, never below 0.
  /// </summary>
  static void RecordShot(ItemDrop.ItemData ___m_weapon, Humanoid ___m_character) {
    if (FindWeapon(___m_weapon) is not { Capacity: > 1 } spec || ___m_character is not Player player) return;
    var state = Shots.GetOrCreateValue(player);
    state.Weapon = ___m_weapon;
    state.Frame = Time.frameCount;
    if (spec.BurstCount > 1 || HandheldAutomaticCrossbow.UsesDrum(spec.Id)) { state.Remaining = Chambers(___m_weapon, spec); return; }
    var amount = Mathf.Max(0, Chambers(___m_weapon, spec) - 1);
    ___m_weapon.m_customData[RoundKey(spec)] = amount.ToString();
    if (spec.ReloadItem != null) HandheldMechanism.SyncRounds(player, spec.Id, amount);
    state.Remaining = amount;
  }

  /// <summary>
  /// Prefix on FireProjectileBurst for volley and drum weapons. Each call spends one round, so a
  /// three-bolt volley spends 3 of the 60 a magazine loads. The bolt is cancelled when empty, when
  /// the weapon is no longer equipped, or when the player is dead or staggering. Spending the last
  /// round clears the loaded weapon.
  /// </summary>
  static bool SpendVolleyBolt(ItemDrop.ItemData ___m_weapon, Humanoid ___m_character) {
    var spec = FindWeapon(___m_weapon);
    if (spec == null || spec.BurstCount == 1 && !HandheldAutomaticCrossbow.UsesDrum(spec.Id) || ___m_character is not Player player) return true;
    var amount = Chambers(___m_weapon, spec);
    if (amount == 0 || player.GetCurrentWeapon() != ___m_weapon || player.IsDead() || player.IsStaggering()) return false;
    ___m_weapon.m_customData[RoundKey(spec)] = --amount + "";
    if (amount == 0) setLoaded(player, null);
    return true;
  }

  /// <summary>
  /// Prefix on ResetLoadedWeapon: only intercepts a reset in the same frame as a recorded shot with
  /// that weapon still equipped, and clears the stamp so just one reset is affected. The reset is
  /// skipped while rounds remained, which leaves the weapon loaded for the next shot. Burst weapons
  /// always record a non-zero count, so they are unloaded only by SpendVolleyBolt.
  /// </summary>
  static bool KeepChamberReady(Player __instance) {
    if (!Shots.TryGetValue(__instance, out var state) || state.Frame != Time.frameCount || state.Weapon != __instance.GetCurrentWeapon()) return true;
    state.Frame = -1;
    return state.Remaining == 0;
  }

  /// <summary>
  /// Clamped round count for one of these weapons; 0 for any other item.
  /// </summary>
  internal static int RoundsRemaining(ItemDrop.ItemData item) => FindWeapon(item) is { } spec ? Chambers(item, spec) : 0;

  /// <summary>
  /// Adds the loaded count to inventory tooltips, but not to crafting or appended tooltips. The
  /// loaded element's name, or "Fire Arrow Magazine" for a fire load, is shown only while rounds
  /// remain.
  /// </summary>
  static void ShowLoadedRounds(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result) {
    if (crafting || appending || FindWeapon(item) is not { UsesChambers: true } spec) return;
    var amount = Chambers(item, spec);
    __result += $"\n{(spec.Ammo == Magazine ? "Bolts" : "Rounds")} loaded <color=orange>{amount}/{spec.Capacity}</color>";
    if (amount > 0 && item.m_customData.TryGetValue(LoadedElement, out var elementId) && ElementalAmmo.Find(elementId) is { } element)
      __result += "\n" + element.Name;
    else if (spec.Ammo == Magazine && amount > 0 && item.m_customData.ContainsKey(FireMagazineLoaded)) __result += "\nFire Arrow Magazine";
  }

  /// <summary>
  /// Postfix on Projectile.Setup: projectiles fired from these weapons live for the weapon's
  /// Lifetime, so range follows from speed × lifetime; the hand cannon's 37 × 0.53 s allows about
  /// 19.6 units of flight.
  /// </summary>
  static void SetProjectileLifetime(Projectile __instance, ItemDrop.ItemData item) {
    if (FindWeapon(item) is { } spec) __instance.m_ttl = spec.Lifetime;
  }
}
