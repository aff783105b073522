/*
 * Defines a towable bronze cannon and four later guns (Puckle, Gatling, Maxim, Pak 40) as
 * MountedGun specs, and registers each spec twice: once through Guns.Register and once as a fixed
 * turret through StaticTurrets.Register. Each spec carries a Build delegate that places named
 * points, parts and colliders on a GunBuilder, and then adds IGunExtra components to the gun root.
 * Those components get OnLoadShow when a load is shown and Tick with the current loaded flag. They
 * use the Gun's round count, a networked ZDO and a local clock to gate reloads and animate
 * cylinders, cranks, levers and belts. The Maxim differs: its Build places empty points only, and
 * Finish later fills them with geometry, finding one of them by name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal static class IronCannon
{
    public const string Prefab = "solrenia_iron_cannon";
    /// <summary>
    /// Shared between the Bronze Cannon here and the Pak 40 in LateArsenal, so both guns feed from
    /// the same inventory item.
    /// </summary>
    internal static readonly AmmoSpec HeavyAmmo = new()
    {
        Prefab = "solrenia_heavy_ammo", Name = "Heavy Shot",
        Description = "For the Bronze Cannon, Pak 40, and their fixed turrets. Also used by the Hand Cannon and the Blunderbuss. " + "Craft at the Forge from Stone and Coal.",
        Look = "BoltIron", Model = "heavy-ammo", Icon = "heavy-ammo", Weight = .65f, MaxStack = 40, Station = "forge",
        Cost = () => "Stone:1,Coal:1"
    };

    /// <summary>
    /// The same spec object goes to both registrations, so any change to it alters the towable gun
    /// and its fixed turret alike.
    /// </summary>
    public static void Register(IModHost host, Dictionary<string, Color> tints, Piece.PieceCategory category)
    {
        RoundSpec round = new()
        {
            Damage = () => 2000,
            Blunt = true,
            Splash = (240, 4.1f, 34),
            Speed = 71, Gravity = 12, PushForce = 24,
            TracerLength = 3.8f, TracerWidth = .15f, Glow = new Color(.58f, .34f, .14f)
        };
        // Cost and RoundsPerMinute are delegates, so their values are read when used, not fixed
        // when the spec is built. At 9 rounds a minute, one shot comes every 6.67 s, which is
        // longer than the 5.5 s CannonReload default. Feed holds one round, and each item gives
        // one round.
        MountedGun spec = new()
        {
            Prefab = Prefab, Keys = Prefab, Name = "Bronze Cannon",
            Description = "Towable heavy cannon. Its single shot deals blunt damage and blasts enemies outward.",
            Icon = "cannon", Station = "forge", Category = category,
            Cost = () => "Bronze:24,RoundLog:18,LeatherScraps:8",
            Health = 770, Tints = tints,
            Build = Build,
            Carriage = new CarriageSpec { Wheel = new(.52f, .52f, .48f), WheelRadius = .52f, WheelModel = "cannon-wheel", HitchZ = -.96f },
            Traverse = new TraverseSpec { Up = 19, Down = 8, Side = 24, Speed = 51 },
            Fire = new FireSpec { RoundsPerMinute = () => 9, Range = 63, Spread = .7f },
            Round = round,
            Feed = new FeedSpec { Item = HeavyAmmo, RoundsPerItem = 1, Most = 1 },
            Sounds = new SoundSpec { Shot = "maxim-shot", Tail = "cannon-tail", Voices = 2, MaxDistance = 85 }
        };
        Guns.Register(host, spec);
        StaticTurrets.Register(host, spec, "cannon-carriage", "rawwood", "bronze", 14);
    }

    /// <summary>
    /// Swivel and Barrel are created at the same pivot, and the barrel model is parented to Barrel.
    /// The order matters: Barrel must exist before the barrel model, the muzzle point or the grips
    /// are attached to it or to Swivel.
    /// </summary>
    private static void Build(GunBuilder b)
    {
        Transform root = b.Root;
        b.Part(root, "cannon-carriage");
        Vector3 pivot = new(0, 1f, -.23f);
        b.Swivel = b.Point(root, "swivel", pivot);
        b.Barrel = b.Point(root, "barrel", pivot);
        b.Part(b.Barrel, "cannon-barrel");
        Transform ammo = b.Part(root, "heavy-ammo");
        ArtMaterials.Apply(b.Host, ammo);
        ShotPresentation.SetModel(root, ammo, true);
        // The ammo model is kept on the gun for ShotPresentation but starts hidden.
        ammo.gameObject.SetActive(false);
        b.Muzzle = b.Point(b.Barrel, "muzzle", new Vector3(0, .11f, 1.14f));
        b.Seat = b.Point(root, "seat", new(0, .04f, -1.07f));
        b.Handle(root, new(0, .31f, -.91f), new(.41f, .31f, .27f));
        b.GripsAt(b.Swivel, new Vector3(0, -.04f, -.53f), new Vector3(.57f, .34f, .34f));
        b.SlotAt(root, new Vector3(.47f, .8f, -.37f), new Vector3(.34f, .4f, .35f));
        b.Solid(root, new(0, .42f, -.12f), new(.58f, .55f, 1.64f));
        b.Flash = b.Lamp(b.Muzzle, new Color(1, .68f, .23f), 7, 3);
        // Configure is not called, so the reload time stays at the serialized 5.5 s.
        root.gameObject.AddComponent<CannonReload>();
    }
}

/// <summary>
/// Busy holds while a reload deadline, in milliseconds, lies in the future. Each instance keeps its
/// own deadline, and the owning peer also writes the deadline to the ZDO so that other peers see
/// it. Example: Now is 100000 and seconds is 5.5, so the deadline is 105500, and Busy is true until
/// Now passes 105500.
/// </summary>
public sealed class CannonReload : MonoBehaviour, IGunExtra
{
    [SerializeField] private float seconds = 5.5f;
    private const string ReloadUntilKey = "solrenia_artillery_reload_until";
    private ZNetView view;
    private long localDeadline;
    /// <summary>
    /// Uses the network clock in seconds when a ZNet instance exists, otherwise Unity's time, and
    /// converts to milliseconds. The two sources are not mixed within one value.
    /// </summary>
    private static long Now => (long)((ZNet.instance == null ? Time.timeAsDouble : ZNet.instance.GetTimeSeconds()) * 1000d);
    /// <summary>
    /// Without a valid view, the ZDO side counts as 0, so only the local deadline decides.
    /// </summary>
    public bool Busy => Math.Max(view != null && view.IsValid() ? view.GetZDO().GetLong(ReloadUntilKey) : 0L, localDeadline) > Now;
    private void Awake() => view = GetComponent<ZNetView>();
    public void Configure(float duration) => seconds = duration;
    public void OnLoadShow()
    {
        localDeadline = Now + (long)(seconds * 1000);
        // Only the owner writes the ZDO key. A peer that is not the owner still blocks through its
        // own localDeadline.
        if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(ReloadUntilKey, localDeadline);
    }
    /// <summary>
    /// Reload state comes from timestamps only, so there is nothing to update per tick.
    /// </summary>
    public void Tick(bool loaded) { }
}

internal static class LateArsenal
{
    internal const string Puckle = "solrenia_silver_puckle";
    internal const string Gatling = "solrenia_blackmetal_gatling";
    internal const string Maxim = "bf_maxim";
    internal const string Pak = "solrenia_flametal_pak40";

    /// <summary>
    /// The copy constructor makes a new dictionary, so earlierTints is not changed. The indexer
    /// entries overwrite any tint of the same name instead of throwing.
    /// </summary>
    public static void Register(IModHost host, Dictionary<string, Color> earlierTints, Piece.PieceCategory category)
    {
        AmmoSpec lightAmmo = new()
        {
            Prefab = "bf_maxim_belt", Name = "Cartridge Pack",
            Description = "For the Puckle, Gatling, Maxim, and their fixed turrets. Also used by the Flintlock Musket, Percussion Revolver, and Breechloading Rifle. " +
                          "Craft at the Forge from Stone and Coal.",
            Icon = "light-ammo", Model = "light-ammo", Weight = 2, MaxStack = 50, Station = "forge",
            Cost = () => "Stone:3,Coal:2"
        };
        Dictionary<string, Color> paints = new(earlierTints)
        {
            ["olive_steel"] = new Color32(83, 91, 67, 255),
            ["worn_steel"] = new Color32(126, 128, 115, 255),
            ["rubber"] = new Color32(51, 48, 45, 255),
            ["blackmetal"] = new Color32(100, 113, 102, 255),
            ["blackwood"] = new Color32(79, 66, 61, 255),
            ["flametal"] = new Color32(156, 110, 73, 255)
        };
        // Arguments after category: wheel size, pivot height 1.19, hitch -1.25, muzzle 1, side 37,
        // round, ammo, capacity 8, 8 rounds per item, reload 3.2 s, rotating and neither crank nor
        // heavy. One item fills all eight rounds. The rate is the flat 60 per minute, so the 3.2 s
        // counts only through CannonReload.
        MountedGun puckle = Make(Puckle, "puckle", "Silver Puckle Gun",
            "A revolving flintlock with an eight-round cylinder. The shot bursts on impact.", "forge",
            "Silver:16,RoundLog:16,Crystal:2,LeatherScraps:6", paints, category,
            new(.69f, .47f, .14f), 1.19f, -1.25f, 1f, 37f,
            Round(480, 110, 1.9f, 5, (150, 3.5f, 32)), lightAmmo, 8, 8, 3.2f, true, false, false);
        Guns.Register(host, puckle);
        StaticTurrets.Register(host, puckle, "puckle-frame", "finewood", "silver", 12);
        // As a crank gun, the Gatling gets 525 rounds a minute, 790 health and a HeatSpec. It
        // holds 300 rounds at 100 per item, so three items fill it. No splash argument is passed,
        // so Splash is the default all-zero tuple.
        MountedGun gatling = Make(Gatling, "gatling", "Black Metal Gatling", "A hand-cranked repeating gun. Hold fire to turn the crank and keep the barrels moving.",
            "forge", "BlackMetal:24,RoundLog:22,LinenThread:8", paints, category, new(.84f, .58f, .03f), 1.31f, -1.25f, 1.17f, 62f, Round(128, 148, 2.6f, 1.5f),
            lightAmmo, 300, 100, 1.65f, true, true, false);
        Guns.Register(host, gatling);
        StaticTurrets.Register(host, gatling, "gatling-frame", "finewood", "iron", 16);
        // The Maxim spec is built by MaximArt, not by Make, so none of Make's flag-driven values
        // apply to it.
        MountedGun maxim = MaximArt.Define(lightAmmo, paints, category);
        Guns.Register(host, maxim);
        StaticTurrets.Register(host, maxim, "maxim", "dark", "iron", 16);
        // As heavy, the Pak gets a rate of 60 / 6 = 10 rounds a minute, 1900 health and range 115.
        // It holds one shell per item and uses IronCannon.HeavyAmmo.
        MountedGun pak = Make(Pak, "pak40", "Flametal Pak 40", "A heavy, shielded gun that fires explosive shells. Its crew loads one shell at a time.",
            "blackforge", "FlametalNew:24,BlackMetal:12,Blackwood:16,CharredBone:4", paints, category, new(.97f, .52f, .28f), 1.13f, -1.85f,
            2.19f, 23, Round(3300, 117, 4.4f, 12, (800, 6.5f, 54)), IronCannon.HeavyAmmo, 1, 1, 6, false, false, true);
        Guns.Register(host, pak);
        StaticTurrets.Register(host, pak, "pak40-frame", "dark", "iron", 22);
    }

    /// <summary>
    /// The three flags pick values by nested conditionals, and heavy is tested before crank. So a
    /// gun with both flags set would take the heavy Health and Down values, but the crank rate of
    /// fire. WheelRadius reuses wheel.y. The Build lambda captures the per-gun arguments for later
    /// calls.
    /// </summary>
    private static MountedGun Make(string id, string art, string name, string description, string station, string cost, Dictionary<string, Color> paints,
        Piece.PieceCategory category, Vector3 wheel, float height, float hitch, float muzzle, float side, RoundSpec round, AmmoSpec ammo,
        int capacity, int load, float reload, bool rotating, bool crank, bool heavy) => new()
        {
            Prefab = id, Keys = id, Name = name, Description = description, Icon = art, Station = station,
            Category = category, Cost = () => cost, Tints = paints, Health = heavy ? 1900 : crank ? 790 : 1100,
            Carriage = new CarriageSpec { Wheel = wheel, WheelRadius = wheel.y, WheelModel = art + "-wheel", HitchZ = hitch },
            Traverse = new TraverseSpec
            {
                Up = heavy ? 15 : 24, Down = heavy ? 16 : crank ? 10 : 14, Side = side,
                Speed = heavy ? 56 : 86
            },
            Fire = new FireSpec
            {
                RoundsPerMinute = () => crank ? 525 : heavy ? 60 / reload : 60, Range = heavy ? 115 : 88,
                Spread = heavy ? .2f : crank ? 1.2f : .37f, MovingSpread = heavy ? 1.1f : 3.6f
            },
            Round = round,
            Heat = crank ? new HeatSpec { SteamFrom = 145, BurnFrom = 215, JamAt = 260, CoolAfter = 2 } : null,
            Feed = new FeedSpec { Item = ammo, Most = capacity, RoundsPerItem = load },
            Sounds = new SoundSpec { Shot = "maxim-shot", Tail = "cannon-tail", Voices = crank ? 4 : 2, MaxDistance = heavy ? 105 : 66 },
            Build = builder => Build(builder, art, height, hitch, muzzle, reload, rotating, crank, heavy)
        };
    /// <summary>
    /// TracerWidth depends on speed. The Gatling at 148 gets the thin .075 tracer, and the Puckle
    /// at 110 and the Pak at 117 get .115. When splash is left out, it is the default all-zero
    /// tuple.
    /// </summary>
    private static RoundSpec Round(float damage, float speed, float trace, float push,
        (float, float, float) splash = default) => new()
    {
        Damage = () => damage, Speed = speed, Gravity = 9.8f, PushForce = push,
        Splash = splash,
        TracerLength = trace, TracerWidth = speed > 125 ? .075f : .115f, Glow = new Color(2.7f, 1.3f, .43f)
    };

    /// <summary>
    /// The order matters. The head and shield panels attach to Barrel, so Barrel must be created
    /// before them. Every gun built here gets a CannonReload configured with its own reload time.
    /// </summary>
    private static void Build(GunBuilder b, string art, float height, float hitch, float muzzle, float reload, bool rotating, bool crank, bool heavy)
    {
        Transform root = b.Root;
        b.Part(root, art + "-frame");
        Vector3 pivot = new(0, height, 0);
        b.Swivel = b.Point(root, "swivel", pivot);
        b.Barrel = b.Point(root, "barrel", pivot);
        b.Part(b.Barrel, art + "-head");
        // Only heavy guns, which means only the Pak here, get the two shield collision panels.
        if (heavy) AddShieldImpactPanels(b);
        if (rotating)
        {
            Transform rotor = b.Part(b.Barrel, art + "-rotor");
            // Only crank guns get a separate crank part. The Puckle's cylinder has no handle, and
            // that switches RepeaterAnimation into step mode.
            Transform handle = crank ? b.Part(b.Barrel, art + "-crank", new(.36f, 0f, -.28f)) : null;
            root.gameObject.AddComponent<RepeaterAnimation>().Configure(rotor, handle);
        }
        Transform ammo = b.Part(root, "heavy-ammo");
        // This multiplies the part's existing scale rather than setting it.
        ammo.localScale *= heavy ? 1.1f : .33f;
        ArtMaterials.Apply(b.Host, ammo);
        ShotPresentation.SetModel(root, ammo, heavy);
        ammo.gameObject.SetActive(false);
        b.Muzzle = b.Point(b.Barrel, "muzzle", new(0, 0, muzzle));
        b.Flash = b.Lamp(b.Muzzle, new Color(1, .59f, .27f), heavy ? 8 : 5, heavy ? 4 : 2);
        b.Seat = b.Point(root, "seat", new(0, .06f, heavy ? -1.14f : -.72f));
        b.Handle(root, new(0, .32f, hitch), new Vector3(heavy ? 1.32f : .69f, .33f, .3f));
        b.GripsAt(b.Swivel, new Vector3(0, -.06f, -.62f), new Vector3(.48f, .38f, .38f));
        // The slot height follows the pivot height: for the Puckle, 1.19 - .14 = 1.05.
        b.SlotAt(root, new Vector3(heavy ? .64f : .51f, height - .14f, -.18f), new Vector3(.35f, .43f, .47f));
        b.Solid(root, new(0, .47f, -.2f), new Vector3(heavy ? 1.18f : .87f, .34f, 1.62f));
        root.gameObject.AddComponent<CannonReload>().Configure(reload);
    }

    /// <summary>
    /// Adds two collider panels mirrored at x = ±.455 under Barrel, so they follow elevation. They
    /// are tilted 8.6° about X and moved to the "piece_nonsolid" layer.
    /// </summary>
    private static void AddShieldImpactPanels(GunBuilder b)
    {
        int nonSolid = LayerMask.NameToLayer("piece_nonsolid");
        foreach (float side in new[] { -.455f, .455f })
        {
            GameObject panel = b.Solid(b.Barrel, new(side, .06f, .33f), new(.76f, .74f, .1f),
                Quaternion.Euler(8.6f, 0, 0));
            panel.name = "Pak shield impact panel";
            panel.layer = nonSolid;
        }
    }
}

/// <summary>
/// Has two modes. With a crank handle, the barrels spin continuously while the ZDO's
/// "&lt;Keys&gt;_firing" flag is set and the gun is loaded. Without a handle, the rotor steps 45°
/// for each round used, and the rotation is eased toward that angle.
/// </summary>
public sealed class RepeaterAnimation : MonoBehaviour, IGunExtra
{
    [SerializeField] private Transform rotor, handle;
    private Gun gun;
    private ZNetView view;
    /// <summary>
    /// Starting at -1 means the first Tick never reads as rounds spent.
    /// </summary>
    private int previous = -1;
    private float spin, angle;
    public bool Busy => false;
    internal void Configure(Transform cylinderOrBarrels, Transform crank) { rotor = cylinderOrBarrels; handle = crank; }
    private void Awake() { gun = GetComponent<Gun>(); view = GetComponent<ZNetView>(); }
    /// <summary>
    /// Resets only the cylinder angle, so after a load the rotor eases back to its start. The crank
    /// angle is kept.
    /// </summary>
    public void OnLoadShow() { if (handle == null) angle = 0; }
    public void Tick(bool loaded)
    {
        // Waits until the rotor, the Gun and a valid view are all present.
        if (rotor == null || gun == null || !view.IsValid()) return;
        int rounds = gun.Rounds;
        if (handle != null)
        {
            bool firing = loaded && view.GetZDO().GetBool(gun.Spec.Keys + "_firing");
            spin = Mathf.MoveTowards(spin, firing ? 1 : 0, Time.deltaTime * (firing ? 2.6f : 1.5f));
            // Spin reaches full in about 0.38 s (1/2.6) and stops in about 0.67 s (1/1.5). At full
            // spin the barrels turn 960 degrees a second. The angle wraps at 9000 degrees, 25 turns
            // of the barrels and 13 of the crank, so neither snaps.
            angle = Mathf.Repeat(angle + spin * Time.deltaTime * 960, 9000);
            // The negative factor turns the crank opposite to the barrels, at .52 of their angle.
            handle.localRotation = Quaternion.AngleAxis(angle * -.52f, Vector3.right);
        }
        else if (previous > rounds) angle += (previous - rounds) * 45;
        previous = rounds;
        // The cylinder eases at 500° a second, so one 45° step takes about 0.09 s. The barrels are
        // set directly to the accumulated angle.
        rotor.localRotation = handle == null ?
            Quaternion.RotateTowards(rotor.localRotation, Quaternion.AngleAxis(angle, Vector3.forward), Time.deltaTime * 500) :
            Quaternion.AngleAxis(angle, Vector3.forward);
    }
}

/// <summary>
/// Shows the display object only while loaded, and records its starting local position as the rest
/// point.
/// </summary>
public sealed class LoadedBoltVisual : MonoBehaviour, IGunExtra
{
    [SerializeField] private GameObject bolt;
    [SerializeField] private Transform boltTransform;
    [SerializeField] private Vector3 rest;
    private float loadShownUntil;
    public bool Busy => false;
    /// <summary>
    /// Hides the display at once, so it appears only when a Tick reports loaded.
    /// </summary>
    public void Initialize(GameObject display) { bolt = display; boltTransform = display.transform; rest = boltTransform.localPosition; display.SetActive(false); }
    public void OnLoadShow() => loadShownUntil = Time.time + .23f;
    public void Tick(bool loaded)
    {
        if (bolt == null) return;
        if (bolt.activeSelf != loaded) bolt.SetActive(loaded);
        // After a load, the display sits up to .115 back (.5 × .23 s) from its rest position and
        // slides to rest as the .23 s runs out.
        if (loaded) boltTransform.localPosition = rest + Vector3.back * (.5f * Mathf.Max(0, loadShownUntil - Time.time));
    }
}

/// <summary>
/// Unlike guns made through Make, the Maxim's Build adds no models, no extras and no CannonReload.
/// Its geometry and its animated parts come from Finish. It holds 1000 rounds at 250 per item, so
/// four items fill it. Heat uses HeatSpec's default values.
/// </summary>
internal static class MaximArt
{
    internal static MountedGun Define(AmmoSpec ammo, Dictionary<string, Color> tints, Piece.PieceCategory category) => new()
    {
        Prefab = "bf_maxim", Keys = "bf_maxim", Name = "Mistlands Maxim", Description = "A shielded, belt-fed gun with a water jacket. Fire in bursts to manage heat.",
        Icon = "maxim", Category = category, Station = "blackforge", Cost = () => "BlackMetal:20,BlackMarble:12,Mandible:4,Softtissue:4",
        Tints = tints, Health = 950,
        Build = Build,
        Carriage = new CarriageSpec { WheelRadius = .58f, Wheel = new Vector3(.72f, .58f, .11f), WheelModel = "gatling-wheel", HitchZ = -1.57f },
        Traverse = new TraverseSpec { Up = 20, Down = 15, Side = 180, Speed = 150 },
        Fire = new FireSpec { RoundsPerMinute = () => 300, Range = 250, Spread = .7f, MovingSpread = 2 },
        Round = new RoundSpec { Damage = () => 160, Speed = 260, TracerLength = 3.5f, TracerWidth = .052f, PushForce = 1 },
        Heat = new HeatSpec(),
        Feed = new FeedSpec { Item = ammo, Most = 1000, RoundsPerItem = 250 },
        Sounds = new SoundSpec { Shot = "maxim-shot", Tail = "cannon-tail", Voices = 5, MaxDistance = 85 }
    };

    private static void Build(GunBuilder b)
    {
        Transform root = b.Root;
        // Finish finds this empty point by the name "maxim" and builds the tripod on it. If the
        // name changes, the legs are skipped.
        b.Point(root, "maxim", Vector3.zero);
        b.Swivel = b.Point(root, "maxim shield", new Vector3(0, 1.03f, 0));
        b.Barrel = b.Point(root, "maxim receiver", new Vector3(0, 1.14f, -.045f));
        b.Muzzle = b.Point(b.Barrel, "muzzle", new Vector3(0, .075f, 1.34f));
        b.Flash = b.Lamp(b.Muzzle, new Color(1, .55f, .22f), 7, 3.5f);
        // The seat is parented to Swivel, not to root as on the other guns, so it turns with
        // traverse.
        b.Seat = b.Point(b.Swivel, "seat", new(0, -.98f, -1.01f));
        b.Handle(root, new(0, .33f, -1.57f), new Vector3(.6f, .35f, .43f));
        b.GripsAt(b.Swivel, new Vector3(-.62f, .1f, -.62f), new Vector3(.5f, .5f, .65f));
        b.SlotAt(root, new Vector3(.68f, 1.14f, .1f), new Vector3(.53f, .52f, .62f));
        b.Solid(root, new(0, .58f, .02f), new Vector3(1.05f, .37f, 1.25f));
    }

    /// <summary>
    /// Builds the meshes onto the gun's transforms. Each WagonModel is filled and then committed.
    /// The tripod is built only when the "maxim" point exists. The belt is a child of the ammo box,
    /// so hiding the box through LoadedBoltVisual also hides the belt.
    /// </summary>
    internal static void Finish(ObjectDB db, Gun gun)
    {
        Transform tripod = gun.transform.Find("maxim");
        if (tripod != null)
        {
            WagonModel legs = new(db, tripod);
            legs.Box("blackmetal", 0, .57f, .11f, 1.48f, .17f, .18f);
            legs.Cylinder("iron", 0, .77f, -.04f, .22f, .48f);
            // s takes the values -1 and 1, which mirrors each leg pair left and right.
            for (int s = -1; s <= 1; s += 2)
            {
                legs.Beam("blackwood", new Vector3(s * .53f, .54f, .57f), new Vector3(s * .26f, .26f, -1.55f), .16f, .19f);
                legs.Beam("blackmetal", new Vector3(s * .52f, .55f, .11f), new Vector3(s * .12f, .99f, -.13f), .14f, .15f);
            }
            legs.Box("iron", 0, .27f, -1.55f, .69f, .095f, .11f);
            legs.Commit();
        }
        WagonModel model = new(db, gun.m_swivel);
        for (int s = -1; s <= 1; s += 2)
        {
            // The two shield halves are yawed ±15° so that they angle symmetrically.
            model.Box("blackmarble", s * .34f, .12f, .26f, .48f, .66f, .11f, new Vector3(0, s * 15, 0));
            model.Box("blackmetal", s * .53f, .1f, .22f, .085f, .57f, .13f, new Vector3(0, s * 15, 0));
            // Three rivets per side, at y = -.095, .075 and .245.
            for (int r = 0; r < 3; r++) model.Cylinder("iron", s * .46f, r * .17f - .095f, .306f, .027f, .055f, new Vector3(90, 0, 0));
        }
        model.Box("blackmetal", 0, .38f, .27f, .33f, .17f, .105f);
        model.Box("iron", 0, -.16f, .22f, .42f, .12f, .24f);
        model.Commit();
        WagonModel barrel = new(db, gun.m_barrel);
        barrel.Box("blackmetal", 0, .075f, -.3f, .31f, .29f, .82f);
        barrel.Box("iron", 0, .236f, -.35f, .34f, .058f, .69f);
        barrel.Cylinder("blackmetal", 0, .075f, .57f, .126f, 1.04f, new Vector3(90, 0, 0));
        barrel.Cylinder("iron", 0, .075f, .105f, .146f, .13f, new Vector3(90, 0, 0));
        barrel.Cylinder("iron", 0, .075f, 1.056f, .143f, .12f, new Vector3(90, 0, 0));
        barrel.Cylinder("blackmetal", 0, .075f, 1.187f, .065f, .21f, new Vector3(90, 0, 0));
        barrel.Cylinder("iron", 0, .075f, 1.28f, .093f, .115f, new Vector3(90, 0, 0));
        barrel.Cylinder("dark", 0, .075f, 1.341f, .041f, .012f, new Vector3(90, 0, 0));
        for (int s = -1; s <= 1; s += 2)
        {
            barrel.Box("iron", s * .14f, .062f, -.72f, .09f, .2f, .16f);
            barrel.Box("wood", s * .14f, .058f, -.81f, .077f, .16f, .082f);
        }
        barrel.Commit();
        // The box sits on the swivel, so it traverses with the gun.
        Transform ammoBox = WagonModel.Child(gun.m_swivel, "Light ammo belt box", new Vector3(.37f, -.16f, -.27f));
        WagonModel box = new(db, ammoBox);
        box.Box("blackwood", 0, 0, 0, .31f, .32f, .41f);
        box.Box("blackmetal", 0, .17f, 0, .34f, .06f, .44f);
        box.Beam("leather", new Vector3(-.08f, .15f, -.06f), new Vector3(-.33f, .35f, .09f), .115f, .037f);
        box.Commit();
        Transform belt = WagonModel.Child(ammoBox, "Moving brass belt", Vector3.zero);
        WagonModel strip = new(db, belt);
        // Four belt links step up, back and outward in a diagonal strip.
        for (int r = 0; r < 4; r++) strip.Box("bronze", -.085f - r * .049f, .156f + r * .04f, -.06f + r * .033f, .027f, .031f, .097f);
        strip.Commit();
        Transform handle = WagonModel.Child(gun.m_barrel, "Maxim action lever", new Vector3(.145f, .075f, -.46f));
        WagonModel action = new(db, handle);
        action.Cylinder("iron", .031f, 0, 0, .053f, .079f, new Vector3(0, 0, 90));
        action.Box("iron", .054f, .055f, 0, .029f, .12f, .031f);
        action.Box("wood", .087f, .104f, 0, .073f, .037f, .042f);
        action.Commit();
        // MaximAction needs both transforms bound here. Its Tick does not check them for null.
        gun.gameObject.AddComponent<MaximAction>().Bind(handle, belt);
        // The ammo box shows only while loaded, and after a load it slides in from up to .115
        // back.
        gun.gameObject.AddComponent<LoadedBoltVisual>().Initialize(ammoBox.gameObject);
    }
}

/// <summary>
/// Each drop in the round count sets phase to 1, and phase then decays at 8 a second, reaching 0 in
/// .125 s. The lever angle sin(phase·π)·63 rises from 0 to 63° at phase .5 and returns to 0, which
/// makes one swing out and back. The belt jumps to its full offset on a shot and slides home. Shots
/// closer together than .125 s restart the cycle.
/// </summary>
internal sealed class MaximAction : MonoBehaviour, IGunExtra
{
    [SerializeField] private Transform lever, belt;
    private Gun gun;
    /// <summary>
    /// Starting at 0 means the first Tick never triggers a cycle.
    /// </summary>
    private int previous;
    private float phase;
    public bool Busy => false;
    internal void Bind(Transform action, Transform strip) { lever = action; belt = strip; }
    private void Awake() => gun = GetComponent<Gun>();
    /// <summary>
    /// Cancels any lever or belt motion in progress when a load is shown.
    /// </summary>
    public void OnLoadShow() => phase = 0;
    public void Tick(bool loaded)
    {
        int rounds = gun.Rounds;
        if (rounds < previous) phase = 1;
        previous = rounds;
        phase = Mathf.MoveTowards(phase, 0, Time.deltaTime * 8);
        lever.localRotation = Quaternion.AngleAxis(Mathf.Sin(phase * Mathf.PI) * 63, Vector3.right);
        belt.localPosition = new Vector3(-.048f, .041f, .033f) * phase;
    }
}
