/*
 * Registers a coal-fed flamethrower both as a carriage gun and as a static turret, builds its
 * parts and art, and reports its state to the furnace visuals through IFurnacePower. At runtime
 * the jet object is shown while the gun fires. SpendPulse banks burn time in the gun's ZDO until a
 * whole coal is due. Burn damages each character inside an 18 m cone with a 43° half-angle that
 * solid cover does not block. Awake must find the Gun and its spec before SpendPulse or Burn give
 * meaningful results.
 */
using System.Collections.Generic;
using UnityEngine;
using static BaseAI;
using static ObjectDB;
using static ZNetScene;

namespace Solrenia.FieldArtillery;

/// <summary>Carriage-mounted continuous flame: hold the trigger to project a broad
/// stream of clearing fire fed from a coal hatch.</summary>
internal sealed class MountedFlame : MonoBehaviour, IFurnacePower
{
    internal const string Prefab = "solrenia_surtling_flame_carriage";
    private const float HalfAngle = 43;
    private const float Reach = 18;
    private const float BurnRateFactor = 8;

    public bool IsBurning => gun != null && gun.Firing;
    public bool Occupied => gun != null && gun.User != 0;
    public bool HasFuel => gun != null && gun.Rounds > 0;
    public bool Marine => false;
    public float EngineLoad => IsBurning ? 1 : 0;
    /// <summary>
    /// This is the cosine of the half-angle, about 0.731. A direction is inside the cone when its
    /// dot product with the nozzle's forward vector is at least this value.
    /// </summary>
    private static readonly float ConeDot = Mathf.Cos(HalfAngle * Mathf.Deg2Rad);
    private static readonly int Characters = LayerMask.GetMask("character", "character_net",
        "character_noenv", "hitbox");
    private static readonly int Cover = LayerMask.GetMask("terrain", "piece", "Default",
        "static_solid", "vehicle", "tree");
    /// <summary>
    /// The buffers are fixed in size, so results beyond 128 overlapping colliders or 24 ray hits
    /// are dropped.
    /// </summary>
    private readonly Collider[] targets = new Collider[128];
    private readonly RaycastHit[] obstacles = new RaycastHit[24];
    /// <summary>
    /// Stops a character with several colliders from being damaged more than once per Burn call.
    /// </summary>
    private readonly HashSet<Character> hitThisPulse = [];
    private Gun? gun;
    [SerializeField]
    private GameObject? jet;
    private int progressKey;
    private float secondsPerCoal;

    /// <summary>
    /// True when StaticTurrets.SourceOf maps the id to this flamethrower's prefab.
    /// </summary>
    internal static bool IsMount(string id) => StaticTurrets.SourceOf(id) == Prefab;

    internal static void Register(IModHost host,
        Dictionary<string, Color> tints, CarriageSpec carriage)
    {
        // CoalFlame makes the loading point show the coal hatch, and each coal adds one round, up
        // to 20.
        var flame = new MountedGun
        {
            Prefab = Prefab,
            Keys = Prefab,
            Name = "Surtling Flamethrower",
            Description = "Hold attack to project a broad stream of flame that " +
                "clears brush. The fire stops at solid cover.",
            Icon = "surtling-flamethrower",
            Station = "forge",
            Category = Piece.PieceCategory.Crafting,
            Cost = () => "Iron:22,Bronze:12,RoundLog:16,SurtlingCore:4,LeatherScraps:6",
            Health = 900,
            Tints = tints,
            Build = Build,
            BuildArt = BuildArt,
            Carriage = carriage,
            Traverse = new() { Up = 30, Down = 22, Side = 62, Speed = 95 },
            Fire = new()
            {
                RoundsPerMinute = () => 240,
                Range = Reach,
            },
            Round = new() { Damage = () => 24 },
            Feed = new()
            {
                Item = new() { Prefab = "Coal", Name = "Coal" },
                Most = 20,
                RoundsPerItem = 1,
            },
            Sounds = new() { Voices = 0 },
            CoalFlame = true
        };
        Guns.Register(host, flame);
        StaticTurrets.Register(host, flame, "carriage", "rawwood", "bronze", 12);
    }

    private static void Build(GunBuilder parts)
    {
        Transform root = parts.Root;
        parts.Part(root, "carriage", Vector3.zero, Quaternion.identity);
        // The swivel and barrel share one pivot, so the nozzle 1.38 m ahead on the barrel turns
        // with both.
        Vector3 pivot = new(0, 1.45f, -.06f);
        parts.Swivel = parts.Point(root, "swivel", pivot);
        parts.Barrel = parts.Point(root, "barrel", pivot);
        parts.Muzzle = parts.Point(parts.Barrel, "Flame nozzle", new(0, .1f, 1.38f));
        parts.Seat = parts.Point(root, "seat", new(0, .08f, -.96f));
        parts.Solid(root, new(0, .6f, 0), new(1.49f, .28f, 1.4f), Quaternion.identity);
        parts.Handle(root, new(0, .62f, -1.65f), new(.65f, .27f, .3f));
        parts.GripsAt(parts.Swivel, new(0, -.05f, -.82f), new(.64f, .38f, .49f));
        parts.SlotAt(root, new(.81f, 1.2f, .19f), new(.55f, .61f, .58f));
        // BuildArt later looks this component up on the gun so it can be given the jet.
        root.gameObject.AddComponent<MountedFlame>();
    }

    private void Awake()
    {
        gun = GetComponent<Gun>();
        MountedGun? spec = gun ? Guns.Find(gun.m_prefab) : null;
        if (spec == null) return;
        // Burn progress is stored in the gun's ZDO under a key hashed from the spec keys, not in a
        // field of this component.
        progressKey = (spec.Keys + "_coal_burn_seconds").GetStableHashCode();
        Smelter? furnace = ZNetScene.instance?.GetPrefab("smelter")?.GetComponent<Smelter>();
        // The result is eight times the smelter's seconds per fuel, or 8 × 15 = 120 s when no
        // smelter prefab or fuel rate is found. For example, 30 s per product at 2 fuel gives 15,
        // so 120 s per coal.
        secondsPerCoal = BurnRateFactor *
            (furnace && furnace!.m_fuelPerProduct > 0
                ? furnace.m_secPerProduct / furnace.m_fuelPerProduct : 15);
    }

    private static void BuildArt(ObjectDB database, Gun gun)
    {
        // Nothing is built on a headless instance with no graphics device.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        var art = new WagonModel(database, gun.m_barrel);
        art.Cylinder("bronze", 0, .08f, .52f, .135f, 1.31f, new(90, 0, 0));
        art.Cylinder("dark", 0, .08f, .19f, .19f, .37f, new(90, 0, 0));
        art.Cylinder("iron", 0, .08f, .77f, .169f, .12f, new(90, 0, 0));
        art.Cylinder("iron", 0, .08f, 1.15f, .22f, .2f, new(90, 0, 0));
        art.Cylinder("dark", 0, .08f, 1.263f, .164f, .025f, new(90, 0, 0));
        art.Beam("bronze", new(-.21f, -.17f, -.44f), new(-.12f, .06f, .63f), .075f, .075f);
        art.Beam("bronze", new(.21f, -.17f, -.44f), new(.12f, .06f, .63f), .075f, .075f);
        art.Commit();

        var mount = gun.GetComponent<MountedFlame>();
        SurtlingFurnace.Fit(gun.m_swivel, new(0, -.44f, -.44f), .77f, null, mount, true, database);

        GameObject flameObject = WagonModel.Child(gun.m_muzzle, "Mounted furnace flame", Vector3.zero).gameObject;
        mount.jet = flameObject;
        // The jet starts hidden and LateUpdate shows it only while firing; the particles are
        // skipped when no sprite material is found.
        flameObject.SetActive(false);
        Material? sprite = HandheldFlameJet.FindMaterial(ZNetScene.instance, false);
        if (sprite)
        {
            HandheldFlameJet.AddParticles(flameObject.transform, "Wide flame", sprite!, HalfAngle, 245,
                1.21f, .58f, new(1, .69f, .22f, .92f), new(1, .22f, .018f, .56f), 25, 32);
            HandheldFlameJet.AddParticles(flameObject.transform, "Hot core", sprite!, 17, 90,
                .71f, .52f, new(1, .96f, .58f, .94f), new(1, .43f, .065f, .69f), 30, 34);
        }
        Light flameLight = flameObject.AddComponent<Light>();
        flameLight.color = new(1, .49f, .15f);
        flameLight.range = 5;
        flameLight.intensity = 1.45f;
        flameLight.shadows = LightShadows.None;
    }

    private void LateUpdate()
    {
        // SetActive is called only when the shown state differs from IsBurning.
        if (jet && jet!.activeSelf != IsBurning) jet.SetActive(IsBurning);
    }

    /// <summary>Banks <paramref name="seconds"/> of burn against <paramref name="state"/>
    /// and reports whether that banking completed a full coal's worth to draw now.</summary>
    internal bool SpendPulse(ZDO state, float seconds)
    {
        // Example at 120 s per coal: a stored 119.5 plus 1 gives 120.5, which draws a coal and
        // keeps 0.5. A single very large seconds value still draws only one coal.
        float progress = state.GetFloat(progressKey, 0f) + seconds;
        bool drawCoal = progress >= secondsPerCoal;
        state.Set(progressKey, drawCoal ? progress - secondsPerCoal : progress);
        return drawCoal;
    }

    /// <summary>
    /// Sweeps brush in the cone first. Then, for each distinct hittable character, it takes the
    /// point on the collider closest to the nozzle axis at the character's depth, clamped to 0–18
    /// m. Fire damage is dealt if that point is within reach, inside the cone and not behind cover.
    /// </summary>
    internal void Burn(Player player)
    {
        Vector3 origin = gun!.m_muzzle.position;
        Vector3 ahead = gun.m_muzzle.forward;
        SurtlingBrush.Sweep(player, origin, ahead, Reach, ConeDot, transform);
        hitThisPulse.Clear();
        int candidates = Physics.OverlapSphereNonAlloc(origin, Reach, targets, Characters,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < candidates; i++)
        {
            Collider collider = targets[i];
            var target = collider.GetComponentInParent<Character>();
            if (target == null || hitThisPulse.Contains(target) ||
                !ShotPresentation.CanHit(player, target)) continue;
            float along = Mathf.Clamp(Vector3.Dot(target.GetCenterPoint() - origin, ahead), 0, Reach);
            Vector3 contact = collider.ClosestPoint(origin + ahead * along);
            Vector3 offset = contact - origin;
            // A contact at the nozzle itself gives no direction, so the character's centre is used
            // instead.
            if (offset.sqrMagnitude < .001f)
                offset = target.GetCenterPoint() - origin;
            float distance = offset.magnitude;
            if (distance > Reach || distance < .001f ||
                Vector3.Dot(ahead, offset / distance) < ConeDot ||
                HasCover(origin, offset / distance, distance)) continue;

            hitThisPulse.Add(target);
            var hit = new HitData
            {
                m_point = contact,
                m_dir = offset / distance,
                m_hitCollider = collider,
                m_hitType = HitData.HitType.PlayerHit,
                m_ranged = true,
                m_damage = new() { m_fire = ShotPresentation.WeaponDamage(gun.Spec.Round.Damage()) }
            };
            hit.SetAttacker(player);
            target.Damage(hit);
        }
    }

    private bool HasCover(Vector3 origin, Vector3 direction, float distance)
    {
        int count = Physics.RaycastNonAlloc(origin, direction, obstacles, distance, Cover,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
            if (!obstacles[i].collider.transform.IsChildOf(transform)) return true;
        return false;
    }
}
