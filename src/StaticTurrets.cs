/*
 * Builds fixed turret variants of existing mounted guns. Register adds a "_turret" prefab and
 * records an Emplacement for it: the source name, a clamped base radius and material names. It
 * also registers a MountedGun that copies the source and adds stone cost, full side traverse and a
 * build step that runs BuildMount after the source build. ConfigurePrefab later sets up the built
 * prefab, adding an ammo crate for non-flame mounts. Finish then adds foundation and crate meshes
 * using ObjectDB. IsStatic, SourceOf and UsesBolts all read the shared Emplacements dictionary, so
 * they only recognise turrets after Register has run.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// Fixed productions from the existing cannons. They deliberately reuse those prefabs' gunner,
/// ammunition, feed and fire logic: as instances they are mechanically stationary, with 360° swivel.
/// </summary>
internal static class StaticTurrets
{
    /// <summary>
    /// ConfigurePrefab creates the crate child under this name, and Finish later finds it by the
    /// same name.
    /// </summary>
    private const string CrateName = "Ammo Crate";
    /// <summary>
    /// Keyed by turret prefab name; registering the same source twice throws on Add.
    /// </summary>
    private static readonly Dictionary<string, Emplacement> Emplacements = new Dictionary<string, Emplacement>();

    internal static bool IsStatic(string prefab) => prefab != null && Emplacements.ContainsKey(prefab);

    /// <summary>
    /// Names that aren't turrets are returned unchanged, and null stays null.
    /// </summary>
    internal static string SourceOf(string prefab)
        => prefab != null && Emplacements.TryGetValue(prefab, out Emplacement mount) ? mount.Source : prefab;

    internal static bool UsesBolts(string prefab) => SourceOf(prefab) switch
    {
        "solrenia_flint_ballista" or "solrenia_bronze_polybolos" or "solrenia_surtling_speedboat" => true,
        _ => false
    };

    internal static void Register(IModHost host, MountedGun source, string frame, string timber, string metal,
        int stone)
    {
        string prefab = source.Prefab + "_turret";
        // The base radius comes from the wheel x, clamped: 0.5 becomes 0.58, 1.2 becomes 0.88, and
        // 0.7 stays.
        Emplacement mount = new Emplacement(source.Prefab, Mathf.Clamp(source.Carriage.Wheel.x, 0.58f, 0.88f),
            timber, metal);
        Emplacements.Add(prefab, mount);
        // The turret appends stone to the source's cost each time it is evaluated. A side traverse
        // of 180 lets it turn all the way around, and it can aim 10 lower than the source.
        Guns.Register(host, new MountedGun
        {
            Prefab = prefab, Keys = prefab, Name = source.Name + " Turret",
            Description = source.Description + (source.CoalFlame
                ? "\nManned fixed mount with 360° traverse. Feed Coal into the side hatch."
                : "\nManned fixed mount with 360° traverse. Stock the base crate to reload when empty. The gunner fires manually."),
            Icon = source.Icon, Station = source.Station, Cost = () => source.Cost() + $",Stone:{stone}",
            Category = source.Category, Health = source.Health, Scale = source.Scale, Tints = source.Tints,
            Build = builder =>
            {
                // The source build runs first, so BuildMount can remove and move the parts it
                // made.
                source.Build(builder);
                BuildMount(builder, frame, mount.Radius);
            },
            BuildArt = source.BuildArt,
            Traverse = new TraverseSpec
            {
                Up = source.Traverse.Up, Down = source.Traverse.Down + 10f, Side = 180f,
                Speed = source.Traverse.Speed
            },
            Fire = source.Fire, Round = source.Round, Feed = source.Feed, Heat = source.Heat,
            Sounds = source.Sounds, CoalFlame = source.CoalFlame
        });
    }

    private static void BuildMount(GunBuilder builder, string frame, float radius)
    {
        Transform root = builder.Root;
        // The loop runs backwards because DestroyImmediate removes children at once, which would
        // shift later indices.
        for (int index = root.childCount - 1; index >= 0; index--)
        {
            Transform child = root.GetChild(index);
            if (child.name != frame && child.name != "handle" && child.name != "collider") continue;
            UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
        Transform pivot = builder.Swivel;
        Vector3 pivotPosition = pivot.localPosition;
        Transform turret = WagonModel.Child(pivot, "Turret controls", Vector3.zero);
        Vector3 pivotScale = pivot.localScale;
        // The inverse scale undoes the pivot's scale for the seat and controls: a pivot scale of 2
        // gives 0.5.
        turret.localScale = new Vector3(1f / pivotScale.x, 1f / pivotScale.y, 1f / pivotScale.z);
        Transform seat = builder.Seat;
        seat.SetParent(turret, false);
        // Subtracting pivot y moves these turret-relative positions down to ground level; the seat
        // sits radius + 0.52 behind the axis.
        seat.localPosition = new Vector3(0f, 0.08f - pivotPosition.y, -radius - 0.52f);
        seat.localRotation = Quaternion.identity;
        GroundedHitch.ConfigureControl(builder.Grips.GetComponent<Grips>(), turret,
            new Vector3(0f, 1.14f - pivotPosition.y, -radius - 0.4f),
            new Vector3(radius * 2f + 0.35f, 0.95f, 0.7f));
        GroundedHitch.ConfigureControl(root.GetComponentInChildren<Slot>(true), turret,
            new Vector3(radius + 0.22f, 1.04f - pivotPosition.y, 0.13f), new Vector3(0.62f, 0.65f, 0.71f));

        // The foundation hangs from the root at the pivot's x and z, not under the swivel, so it
        // stays put while the gun turns.
        Transform foundation = WagonModel.Child(root, "Fixed timber foundation",
            new Vector3(pivotPosition.x, 0f, pivotPosition.z));
        builder.Solid(foundation, new Vector3(0f, 0.13f, 0f), new Vector3(radius * 1.77f, 0.26f, radius * 1.77f),
            Quaternion.identity).AddComponent<Grips>();
        // The column is 0.72 × pivot height tall; at pivot y 1 it is centred at 0.61 and spans
        // 0.25 to 0.97.
        builder.Solid(foundation, new Vector3(0f, 0.25f + pivotPosition.y * 0.36f, 0f),
            new Vector3(radius * 0.93f, pivotPosition.y * 0.72f, radius * 0.93f),
            Quaternion.identity).AddComponent<Grips>();
        Component point = builder.Point(root, "Turret aim contact", pivotPosition);
        point.gameObject.AddComponent<Grips>();
        BoxCollider grip = point.gameObject.AddComponent<BoxCollider>();
        grip.center = Vector3.up * 0.17f;
        grip.size = new Vector3(0.92f, 0.88f, 0.95f);
        grip.isTrigger = true;
    }

    internal static void ConfigurePrefab(GameObject cart, GameObject prefab)
    {
        // A null prefab, or any gun that isn't a registered turret, is left untouched.
        Gun gun = prefab?.GetComponent<Gun>();
        if (gun == null || !IsStatic(gun.m_prefab)) return;
        ZSyncTransform sync = prefab.GetComponent<ZSyncTransform>();
        // All transform syncing is turned off because the emplacement never moves.
        sync.m_syncPosition = false;
        sync.m_syncRotation = false;
        sync.m_syncBodyVelocity = false;
        prefab.GetComponent<Piece>().m_usage = Piece.UsageTagFlags.IsSiegeEmplacement;
        prefab.AddComponent<CarriageLoading>();
        // Flame mounts stop here and get neither crate nor reload component.
        if (MountedFlame.IsMount(gun.m_prefab)) return;
        if (gun.m_prefab == "bf_maxim_turret") prefab.AddComponent<CannonReload>().Configure(2.6f);
        Emplacement mount = Emplacements[gun.m_prefab];

        // This depends on the foundation child that BuildMount created; without it, Find returns
        // null and this line throws.
        Vector3 timberCenter = prefab.transform.Find("Fixed timber foundation").localPosition;
        // The crate borrows its background and open and close effects from the cart's container.
        Container wagonStorage = cart.GetComponent<Vagon>().m_container;
        Transform crate = WagonModel.Child(prefab.transform, CrateName,
            timberCenter + new Vector3(mount.Radius + 0.34f, 0.015f, 0.27f));
        BoxCollider click = crate.gameObject.AddComponent<BoxCollider>();
        click.isTrigger = true;
        click.center = new Vector3(0f, 0.17f, 0f);
        click.size = new Vector3(0.69f, 0.35f, 0.51f);
        Container storage = crate.gameObject.AddComponent<Container>();
        storage.m_name = CrateName;
        // The crate uses the turret's ZNetView instead of a network object of its own; it has 3 ×
        // 2 = 6 slots.
        storage.m_rootObjectOverride = prefab.GetComponent<ZNetView>();
        storage.m_width = 3;
        storage.m_height = 2;
        storage.m_checkGuardStone = true;
        storage.m_bkg = wagonStorage.m_bkg;
        storage.m_openEffects = wagonStorage.m_openEffects;
        storage.m_closeEffects = wagonStorage.m_closeEffects;
    }

    internal static void Finish(Gun gun, ObjectDB db)
    {
        if (!Emplacements.TryGetValue(gun.m_prefab, out Emplacement mount)) return;
        WagonModel model = new WagonModel(db, gun.transform.Find("Fixed timber foundation"));
        float radius = mount.Radius;
        // The stacked cylinders reach up to the swivel's local height; at height 1, the column is
        // centred at 0.5 and is 0.73 tall.
        float height = gun.m_swivel.localPosition.y;
        model.Cylinder(mount.Timber, 0f, 0.12f, 0f, radius, 0.24f, Vector3.zero);
        model.Cylinder(mount.Metal, 0f, 0.25f, 0f, radius * 0.86f, 0.095f, Vector3.zero);
        model.Cylinder(mount.Timber, 0f, height * 0.5f, 0f, radius * 0.53f, height * 0.73f, Vector3.zero);
        model.Cylinder("dark", 0f, height - 0.09f, 0f, radius * 0.65f, 0.14f, Vector3.zero);
        model.Cylinder(mount.Metal, 0f, height - 0.035f, 0f, radius * 0.51f, 0.07f, Vector3.zero);
        for (int index = 0; index < 4; index++)
        {
            // There are four braces at 45°, 135°, 225° and 315°. With radius 0.8, the first has x
            // = z ≈ 0.566 and runs from 0.82 of that at 0.21 up to 0.24 of it at 0.67 × height.
            float angle = (45f + 90f * index) * Mathf.Deg2Rad;
            float x = Mathf.Cos(angle) * radius;
            float z = Mathf.Sin(angle) * radius;
            model.Beam(mount.Timber, new Vector3(x * 0.82f, 0.21f, z * 0.82f),
                new Vector3(x * 0.24f, height * 0.67f, z * 0.24f), 0.14f, 0.15f);
            model.Cylinder(mount.Metal, x * 0.72f, 0.295f, z * 0.72f, 0.054f, 0.044f, Vector3.zero);
        }
        // Commit runs once, after every shape has been added to the model.
        model.Commit();
        Transform crate = gun.transform.Find(CrateName);
        // Flame mounts have no crate, so only crate-bearing turrets get crate meshes.
        if (crate != null) FinishCrate(db, crate, mount.Timber, mount.Metal);
    }

    private static void FinishCrate(ObjectDB db, Transform crate, string timber, string metal)
    {
        GameObject MakeLid(string name, float angle)
        {
            // Both lids pivot on the crate's back edge; the open one is tilted −66° about x.
            Transform child = WagonModel.Child(crate, name, new Vector3(0f, 0.27f, -0.205f));
            child.localRotation = Quaternion.Euler(angle, 0f, 0f);
            WagonModel model = new WagonModel(db, child);
            model.Box(timber, 0f, 0.016f, 0.207f, 0.65f, 0.048f, 0.43f, Vector3.zero);
            foreach (float x in new float[] { -0.2f, 0.2f })
                model.Box(metal, x, 0.044f, 0.205f, 0.041f, 0.017f, 0.42f, Vector3.zero);
            model.Commit();
            return child.gameObject;
        }
        WagonModel model = new WagonModel(db, crate);
        model.Box(timber, 0f, 0.057f, 0f, 0.62f, 0.1f, 0.42f, Vector3.zero);
        foreach (float z in new float[] { -0.18f, 0.18f })
            model.Box(timber, 0f, 0.18f, z, 0.62f, 0.16f, 0.054f, Vector3.zero);
        foreach (float x in new float[] { -0.28f, 0.28f })
            model.Box(timber, x, 0.18f, 0f, 0.055f, 0.16f, 0.31f, Vector3.zero);
        model.Box(metal, 0f, 0.208f, 0.214f, 0.078f, 0.065f, 0.024f, Vector3.zero);
        model.Commit();
        Container storage = crate.GetComponent<Container>();
        // The container switches between these two lids, and the open one starts hidden.
        storage.m_closed = MakeLid("Closed lid", 0f);
        storage.m_open = MakeLid("Open lid", -66f);
        storage.m_open.SetActive(false);
    }

    /// <summary>
    /// An immutable record of what Register derived from the source gun, read later by
    /// ConfigurePrefab and Finish.
    /// </summary>
    private sealed class Emplacement
    {
        public readonly string Source, Timber, Metal;
        public readonly float Radius;

        public Emplacement(string source, float radius, string timber, string metal)
        {
            Source = source;
            Radius = radius;
            Timber = timber;
            Metal = metal;
        }
    }
}
