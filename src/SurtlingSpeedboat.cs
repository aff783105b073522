/*
 * Registers a water-going gun piece that reuses an existing mounted gun's firing, ammunition, feed
 * and sound settings, and builds its own turret layout, physics, hull mesh, trim and helm
 * behaviour. Register passes a spec to Guns.Register with three callbacks. BuildTurret places the
 * swivel, barrel, muzzle, seat and colliders. FitBoat turns the prefab into a physics-driven boat
 * with a pilot station, a one-slot coal container and optional motor audio.
 * SurtlingSpeedboatArt.Build adds the visible hull and fittings and looks up the Container and
 * Gyrocopter that FitBoat adds. SpeedboatHelmWheel then turns the helm wheel each frame to follow
 * the craft's rudder.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace Solrenia.FieldArtillery;

internal static class SurtlingSpeedboat
{
    /// <summary>
    /// The same string is used as prefab name and key, and FitBoat compares against it to act only
    /// on this piece.
    /// </summary>
    internal const string Prefab = "solrenia_surtling_speedboat";

    /// <summary>
    /// The icon, tints, fire, round, feed and sound settings come from the polybolos spec, so the
    /// mounted weapon behaves like that gun; layout, cost, health and traverse limits are the
    /// boat's own.
    /// </summary>
    internal static void Register(IModHost host, MountedGun polybolos)
    {
        MountedGun spec = new()
        {
            Prefab = Prefab,
            Keys = Prefab,
            Name = "Surtling Speedboat",
            Description = "Two-seat patrol boat with a bow-mounted Polybolos. Add Coal to the engine hopper and steer from the helm.",
            Icon = polybolos.Icon,
            Category = Piece.PieceCategory.Crafting,
            Station = "forge",
            Cost = () => "FineWood:32,Bronze:14,BronzeNails:24,SurtlingCore:4,LeatherScraps:6",
            Health = 750f,
            Tints = polybolos.Tints,
            Carriage = null,
            Build = BuildTurret,
            ConfigurePrefab = (cart, boat) => FitBoat(host, cart, boat),
            BuildArt = SurtlingSpeedboatArt.Build,
            Traverse = new TraverseSpec { Up = 24f, Down = 9f, Side = 57f, Speed = 115f },
            Fire = polybolos.Fire,
            Round = polybolos.Round,
            Feed = polybolos.Feed,
            Sounds = polybolos.Sounds
        };
        Guns.Register(host, spec);
    }

    private static void BuildTurret(GunBuilder builder)
    {
        Transform root = builder.Root;
        // Swivel and barrel share one point above the bow, so traverse and elevation pivot about
        // the same spot.
        Vector3 swivelPoint = new(0f, 1.08f, 1.08f);
        builder.Swivel = builder.Point(root, "swivel", swivelPoint);
        builder.Barrel = builder.Point(root, "barrel", swivelPoint);
        Transform model = builder.Part(builder.Barrel, "polybolos", Vector3.zero, Quaternion.identity);
        model.localScale = Vector3.one * 0.63f;

        // The bolt sits 0.05 below the barrel origin and uses the same 0.63 scale that is passed
        // to BoltDraw, so the drawn bolt matches the scaled model.
        Transform bolt = builder.Part(builder.Barrel, "poly-bolt", Vector3.down * 0.05f, Quaternion.identity);
        bolt.localScale = Vector3.one * 0.63f;
        ArtMaterials.Apply(builder.Host, bolt);
        BoltDraw.Add(builder, bolt, 0.63f, true);
        ShotPresentation.SetModel(root, bolt);
        builder.Muzzle = builder.Point(builder.Barrel, "muzzle", new Vector3(0f, 0.127f, 0.735f));
        builder.Seat = builder.Point(root, "seat", new Vector3(0f, 0.43f, 0.33f));
        builder.GripsAt(root, new Vector3(-0.49f, 1.06f, 0.63f), new Vector3(0.62f, 0.67f, 0.7f));
        builder.SlotAt(root, new Vector3(0.63f, 1.01f, 1.19f), new Vector3(0.43f, 0.61f, 0.55f));
        // Read as centre and size, the first box spans z from -1.965 to 1.085 along the hull and
        // the second covers the bow from 0.935 to 1.865.
        builder.Solid(root, new Vector3(0f, 0.12f, -0.44f), new Vector3(1.67f, 0.62f, 3.05f));
        builder.Solid(root, new Vector3(0f, 0.20f, 1.40f), new Vector3(1.22f, 0.55f, 0.93f));
    }

    private static void FitBoat(IModHost assets, GameObject cart, GameObject __result)
    {
        Gun gun = __result?.GetComponent<Gun>();
        // Returns for a null result, a prefab without a Gun, or any other gun's prefab, so the
        // callback changes only this piece.
        if (gun is null || gun.m_prefab != Prefab) return;

        Piece piece = __result.GetComponent<Piece>();
        piece.m_waterPiece = true;

        Rigidbody body = __result.GetComponent<Rigidbody>();
        // Non-kinematic with gravity lets physics move the boat; speculative continuous detection
        // reduces passing through colliders at speed.
        body.isKinematic = false;
        body.useGravity = true;
        body.mass = 130f;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

        // The network object type is copied from the cart prefab only when a cart with a ZNetView
        // is given; otherwise the boat keeps its own.
        ZNetView pickupView = cart?.GetComponent<ZNetView>();
        if (pickupView != null)
            __result.GetComponent<ZNetView>().m_type = pickupView.m_type;

        __result.AddComponent<CarriageLoading>();

        Transform root = __result.transform;
        // The Gyrocopter is created first because both the pilot station and the final Configure
        // call need this instance.
        Gyrocopter craft = __result.AddComponent<Gyrocopter>();

        Transform helm = WagonModel.Child(
            root, "Speedboat helm", new Vector3(-0.48f, 0.97f, -0.73f));
        // Trigger colliders can be aimed at for interaction without physically blocking the crew.
        BoxCollider helmTrigger = helm.gameObject.AddComponent<BoxCollider>();
        helmTrigger.isTrigger = true;
        helmTrigger.size = new Vector3(0.58f, 0.68f, 0.73f);
        Transform seat = WagonModel.Child(
            root, "Gunnr speedboat helm attach", new Vector3(0f, 0.57f, -0.77f));
        GyrocopterStation pilotStation =
            helm.gameObject.AddComponent<GyrocopterStation>();
        pilotStation.Configure(craft, 0, seat);

        Transform coalCover = WagonModel.Child(
            root, "Speedboat coal hatch", new Vector3(0.63f, 0.86f, -1.57f));
        BoxCollider coalTarget = coalCover.gameObject.AddComponent<BoxCollider>();
        coalTarget.isTrigger = true;
        coalTarget.size = new Vector3(0.51f, 0.51f, 0.72f);
        Container furnace = coalCover.gameObject.AddComponent<Container>();
        furnace.m_name = "Speedboat Coal Hopper";
        // Pointing the container at the boat's root ZNetView keeps its inventory on the boat's
        // network object rather than on the hatch child.
        furnace.m_rootObjectOverride = __result.GetComponent<ZNetView>();
        // One by one gives the hopper a single slot.
        furnace.m_width = 1;
        furnace.m_height = 1;
        furnace.m_checkGuardStone = true;
        // The UI background, open and close effects and destroyed-loot prefab are borrowed from
        // the cart's container when the cart has one; otherwise the Container defaults stay.
        Container wagonContainer = cart?.GetComponent<Vagon>()?.m_container;
        if (wagonContainer != null)
        {
            furnace.m_bkg = wagonContainer.m_bkg;
            furnace.m_openEffects = wagonContainer.m_openEffects;
            furnace.m_closeEffects = wagonContainer.m_closeEffects;
            furnace.m_destroyedLootPrefab = wagonContainer.m_destroyedLootPrefab;
        }
        GameObject burn = WagonModel.Child(
            root, "Speedboat engine burn", new Vector3(0f, 0.72f, -1.73f)).gameObject;
        // The burn object starts hidden and is handed to the craft through Configure.
        burn.SetActive(false);
        craft.Configure(pilotStation, null, furnace, null, burn, true);

        // Motor audio is set up only when the sound file exists; without it SetMotorAudio is never
        // called.
        if (assets.HasAsset("sounds/surtling-engine.wav"))
        {
            Transform motorPoint = WagonModel.Child(
                root, "Surtling motor audio", new Vector3(0f, 0.72f, -1.73f));
            AudioSource motor = motorPoint.gameObject.AddComponent<AudioSource>();
            motor.clip = Files.Sound(assets, "surtling-engine");
            // The mixer group comes from the first AudioSource under the cart's container,
            // inactive ones included, and is null when there is none.
            motor.outputAudioMixerGroup = wagonContainer?
                .GetComponentInChildren<AudioSource>(true)?.outputAudioMixerGroup;
            motor.loop = true;
            motor.playOnAwake = false;
            // Fully 3D sound with logarithmic falloff between 2.4 and 27 units.
            motor.spatialBlend = 1f;
            motor.rolloffMode = AudioRolloffMode.Logarithmic;
            motor.minDistance = 2.4f;
            motor.maxDistance = 27f;
            // Starting at zero volume with playOnAwake off keeps the loop silent until the craft
            // changes it.
            motor.volume = 0f;
            motor.pitch = 0.75f;
            craft.SetMotorAudio(motor);
        }
    }
}

internal static class SurtlingSpeedboatArt
{
    /// <summary>
    /// Shared by the coal box trim and the furnace so both sit at the same local spot.
    /// </summary>
    private static readonly Vector3 Firebox = new(0f, 0.475f, -1.69f);

    internal static void Build(ObjectDB db, Gun gun)
    {
        Transform root = gun.transform;
        CreateHull(db, root);
        var stations = SpeedboatHullGeometry.Sections;
        WagonModel wood = new(db, root);
        // side takes -1 then +1, mirroring each gunwale part across x.
        for (int side = -1; side <= 1; side += 2)
        {
            // Beams join consecutive stations; the last segment is cut to 76 percent, so for
            // stations 1.0 apart the final beam ends 0.76 from the previous station.
            for (int i = 0; i < stations.Length - 1; i++)
            {
                var fore = stations[i];
                var aft = stations[i + 1];
                Vector3 a = Point(fore, side);
                Vector3 b = Point(aft, side);
                if (i == stations.Length - 2) b = Vector3.Lerp(a, b, 0.76f);
                wood.Beam("finewood", a, b, 0.10f, 0.085f);
            }
            // Bronze fittings go only on interior stations, skipping the first and last, raised
            // 0.045 above the gunwale point.
            for (int i = 1; i < stations.Length - 1; i++)
            {
                Vector3 rib = Point(stations[i], side);
                wood.Cylinder("bronze", rib.x, rib.y + 0.045f, rib.z, 0.031f, 0.020f);
            }
            wood.Box("rawwood", side * 0.64f, 0.454f, -0.24f,
                0.22f, 0.14f, 1.32f);
            wood.Beam("bronze", new Vector3(side * 0.49f, 0.548f, 1.09f),
                new Vector3(side * 0.49f, 0.596f, 1.50f), 0.130f, 0.040f);
        }
        // A transverse board 1.40 wide across the stern at z -2.133.
        wood.Box("rawwood", 0f, 0.496f, -2.133f, 1.40f, 0.10f, 0.104f);
        wood.Beam("bronze", new Vector3(0f, 0.848f, 2.35f),
            new Vector3(0f, 0.881f, 2.48f), 0.11f, 0.049f);

        wood.Box("finewood", 0f, 0.57f, -0.63f, 0.55f, 0.37f, 0.31f);
        wood.Box("leather", 0f, 0.789f, -0.63f, 0.59f, 0.075f, 0.42f);
        wood.Box("finewood", 0f, 0.97f, -0.84f, 0.64f, 0.31f, 0.09f,
            new Vector3(-11f, 0f, 0f));
        wood.Box("wood", 0f, 0.64f, -0.24f, 0.27f, 0.49f, 0.25f);
        wood.Box("bronze", 0f, 0.913f, -0.19f, 0.41f, 0.067f, 0.142f,
            new Vector3(12f, 0f, 0f));
        wood.Commit();
        BuildHelm(db, root);

        // Trim is parented to a child placed at Firebox, so its offsets are relative to that
        // point; x 0.51 puts it to one side.
        WagonModel iron = new(db, WagonModel.Child(
            root, "Coal box trim", Firebox));
        iron.Box("finewood", 0.51f, 0.13f, 0.055f, 0.27f, 0.31f, 0.56f);
        iron.Box("bronze", 0.51f, 0.285f, 0.051f, 0.30f, 0.057f, 0.57f);
        iron.Box("iron", 0.51f, 0.318f, 0.09f, 0.13f, 0.045f, 0.06f);
        iron.Commit();
        // The furnace sits slightly in and down from Firebox at 0.78 scale and receives the hopper
        // and craft added in FitBoat.
        SurtlingFurnace.Fit(root, Firebox + new Vector3(-0.09f, -0.035f, 0f), 0.78f,
            root.GetComponentInChildren<Container>(true),
            root.GetComponent<Gyrocopter>(), false, db);

        WagonModel drive = new(db, WagonModel.Child(
            root, "Transom drive bracket", new Vector3(0f, 0.225f, -2.18f)));
        drive.Box("iron", 0f, 0.016f, -0.012f, 0.48f, 0.31f, 0.115f);
        // Each drive cylinder is rotated 90 degrees about x so its axis runs along z, stepping aft
        // from -0.067 to -0.318.
        drive.Cylinder("bronze", 0f, 0f, -0.067f, 0.177f, 0.095f,
            new Vector3(90f, 0f, 0f));
        drive.Cylinder("iron", 0f, 0f, -0.178f, 0.126f, 0.224f,
            new Vector3(90f, 0f, 0f));
        drive.Cylinder("bronze", 0f, 0f, -0.273f, 0.151f, 0.085f,
            new Vector3(90f, 0f, 0f));
        drive.Cylinder("dark", 0f, 0f, -0.318f, 0.098f, 0.045f,
            new Vector3(90f, 0f, 0f));
        drive.Commit();
        BuildBucket(db, gun.m_swivel);
    }

    private static void BuildHelm(ObjectDB db, Transform root)
    {
        Transform wheel = WagonModel.Child(
            root, "Helm wheel", new Vector3(0f, 0.99f, -0.27f));
        // The 72 degree tilt becomes the rest rotation that SpeedboatHelmWheel records and spins
        // about.
        wheel.localRotation = Quaternion.Euler(72f, 0f, 0f);
        WagonModel art = new(db, wheel);
        art.Cylinder("bronze", 0f, 0f, 0f, 0.072f, 0.064f);
        // Eight spokes at 45 degree steps; spoke 2 at 90 degrees puts its handhold at (0.138, 0,
        // 0) and its beam from 0.053 to 0.145 along +x.
        for (int spoke = 0; spoke < 8; spoke++)
        {
            float angle = spoke * 45f;
            Quaternion q = Quaternion.Euler(0f, angle, 0f);
            Vector3 handhold = q * Vector3.forward * 0.138f;
            art.Box("iron", handhold.x, 0f, handhold.z, 0.104f, 0.043f, 0.037f,
                new Vector3(0f, angle, 0f));
            art.Beam("iron", q * Vector3.forward * 0.053f,
                q * Vector3.forward * 0.145f, 0.024f, 0.033f);
        }
        art.Commit();
        wheel.gameObject.AddComponent<SpeedboatHelmWheel>();
    }

    private static void BuildBucket(ObjectDB db, Transform swivel)
    {
        // The fixed ring hangs off the swivel's parent at the swivel's x and z with height 0, so
        // it stays put while the swivel turns.
        WagonModel fixedRing = new(db, WagonModel.Child(
            swivel.parent, "Fixed turret ring",
            new Vector3(swivel.localPosition.x, 0f, swivel.localPosition.z)));
        fixedRing.Cylinder("rawwood", 0f, 0.493f, 0f, 0.47f, 0.25f);
        fixedRing.Cylinder("bronze", 0f, 0.616f, 0f, 0.415f, 0.035f);
        fixedRing.Commit();

        // Parts built on the swivel itself turn with the gun.
        WagonModel ring = new(db, swivel);
        ring.Cylinder("iron", 0f, -0.41f, 0f, 0.37f, 0.15f);
        ring.Cylinder("rawwood", 0f, -0.31f, 0f, 0.48f, 0.12f);
        ring.Cylinder("bronze", 0f, -0.24f, 0f, 0.49f, 0.036f);
        // i from -4 to 4 gives nine staves at 25 degree steps, from -100 to +100 degrees around
        // forward, leaving the rear open; even i, negatives included, gets finewood and an iron
        // stud.
        for (int i = -4; i <= 4; i++)
        {
            float angle = i * 25f;
            Vector3 p = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 0.51f;
            ring.Box(i % 2 == 0 ? "finewood" : "wood", p.x, -0.056f, p.z,
                0.235f, 0.410f, 0.058f, new Vector3(-7f, angle, 0f));
            ring.Box("iron", p.x, -0.238f, p.z, 0.235f, 0.074f, 0.075f,
                new Vector3(0f, angle, 0f));
            ring.Box("bronze", p.x, 0.150f, p.z, 0.233f, 0.051f, 0.081f,
                new Vector3(0f, angle, 0f));
            if (i % 2 == 0)
                ring.Cylinder("iron", p.x, 0.19f, p.z, 0.018f, 0.036f);
        }
        ring.Commit();
    }

    private static void CreateHull(ObjectDB db, Transform parent)
    {
        // Each material maps to a triangle list of vertices with matching uvs.
        Dictionary<string, (List<Vector3> Vertices, List<Vector2> Uvs)> surfaces = new();
        void Add(string material, Vector3 a, Vector3 b, Vector3 c,
            Vector3 step0Direction)
        {
            // A quad a, b, c, d becomes triangles abc and acd, with uv corners that stretch one
            // whole tile over it.
            Pair(material, a, Vector2.zero, b, Vector2.right, c, Vector2.one);
            Pair(material, a, Vector2.zero, c, Vector2.one, step0Direction, Vector2.up);
        }
        void PlankOutside(Vector3 a, Vector3 b, Vector3 c)
            => Pair("rawwood", a, Uv(a), b, Uv(b), c, Uv(c));
        void Pair(string material, Vector3 a, Vector2 aUv, Vector3 b,
            Vector2 bUv, Vector3 c, Vector2 cUv)
        {
            // The entry is created on first use; the tuple holds list references, so adding
            // through the local copy fills the stored lists.
            if (!surfaces.TryGetValue(material, out var surface))
                surfaces.Add(material, surface = (new(), new()));
            surface.Vertices.Add(a);
            surface.Vertices.Add(b);
            surface.Vertices.Add(c);
            surface.Uvs.Add(aUv);
            surface.Uvs.Add(bUv);
            surface.Uvs.Add(cUv);
        }
        SpeedboatHullGeometry.Build(Add, PlankOutside);

        foreach (var group in surfaces)
        {
            var tile = ItemModel.NativeSurface(db, group.Key);
            var (vertices, uvs) = group.Value;
            // Vertices are never shared, so index i is just i and RecalculateNormals gives each
            // triangle flat shading.
            int[] indices = new int[vertices.Count];
            for (int i = 0; i < vertices.Count; i++)
            {
                // Each uv is mapped into the material's tile window: with min (0.5, 0) and size
                // (0.25, 0.5), uv (1, 1) becomes (0.75, 0.5).
                uvs[i] = tile.UvWindow.min + Vector2.Scale(uvs[i], tile.UvWindow.size);
                indices[i] = i;
            }
            // One child mesh per material, since each renderer takes a single shared material.
            GameObject hull = WagonModel.Child(
                parent, "Closed clinker hull " + group.Key, Vector3.zero).gameObject;
            Mesh mesh = new() { name = "Speedboat " + group.Key };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            // Tangents are computed after normals because they depend on normals and uvs.
            mesh.RecalculateTangents();
            hull.AddComponent<MeshFilter>().sharedMesh = mesh;
            hull.AddComponent<MeshRenderer>().sharedMaterial = tile.Material;
        }
    }

    /// <summary>
    /// x is side times HalfWidth; height and length position come from Y and Z.
    /// </summary>
    private static Vector3 Point(
        (float Z, float HalfWidth, float Y, float DeckX, float DeckY) station,
        int side)
        => new(side * station.HalfWidth, station.Y, station.Z);

    /// <summary>
    /// Maps x from -0.72 to 0.72 and y from -0.24 to 0.85 onto 0 to 1, so (0, 0.305) lands at (0.5,
    /// 0.5).
    /// </summary>
    internal static Vector2 Uv(Vector3 p) => new((p.x + 0.72f) / 1.44f,
        (p.y + 0.24f) / 1.09f);
}

internal sealed class SpeedboatHelmWheel : MonoBehaviour
{
    private Gyrocopter craft;
    private Quaternion mount;
    private float direction;

    private void Awake()
    {
        craft = GetComponentInParent<Gyrocopter>();
        // The rest rotation from BuildHelm, onto which the steering spin is applied.
        mount = transform.localRotation;
    }

    private void LateUpdate()
    {
        // Without a Gyrocopter parent the wheel stays at its rest rotation.
        if (craft == null) return;
        // The displayed value moves toward Rudder by at most 6 units per second, so a jump from 0
        // to 1 takes about a sixth of a second and ends at -85 degrees about the wheel's local up.
        direction = Mathf.MoveTowards(
            direction, craft.Rudder, 6f * Time.deltaTime);
        transform.localRotation = mount * Quaternion.AngleAxis(
            direction * -85f, Vector3.up);
    }
}
