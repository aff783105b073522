/*
 * Builds one placeable field-gun prefab from a MountedGun spec, using the stock "Cart" and "forge"
 * prefabs as sources of materials, physics values and effects. Build creates the child object and
 * its network, body and sync components, then lets the spec add its own geometry through a
 * GunBuilder. Only after that does AddCart attach two jointed wheel bodies and a Vagon, so it can
 * read the finished frame's colliders. ClearRearHitch and AddWheelContact are helpers for AddCart,
 * and the later configure calls each receive the finished prefab.
 */
using System.Linq;
using BepInEx;
using UnityEngine;
using static Solrenia.FieldArtillery.TowBalance;

namespace Solrenia.FieldArtillery;

/// <summary>Creates one complete authored emplacement/carriage prefab per registered weapon.</summary>
internal static class GunPrefab
{
    internal static GameObject Build(IModHost host, MountedGun spec, Transform holder, GameObject cart, GameObject forge)
    {
        GameObject prefab = WagonModel.Child(holder, spec.Prefab).gameObject;
        bool isStatic = StaticTurrets.IsStatic(spec.Prefab);
        // Static turrets are placed as ordinary building pieces; anything else goes on the vehicle
        // layer.
        prefab.layer = LayerMask.NameToLayer(isStatic ? "piece" : "vehicle");
        ZNetView sync = prefab.AddComponent<ZNetView>(); sync.m_persistent = true;
        ZNetView stockSync = cart.GetComponent<ZNetView>();
        // The network object type is copied from the cart when it has a ZNetView; otherwise the
        // default type stays.
        if (stockSync != null) sync.m_type = stockSync.m_type;
        Rigidbody body = null;
        if (!isStatic)
        {
            // A mobile gun without a carriage still gets a body, but a kinematic one, so physics
            // does not move it.
            body = prefab.AddComponent<Rigidbody>(); body.interpolation = RigidbodyInterpolation.Interpolate; body.isKinematic = spec.Carriage == null;
        }
        ZSyncTransform transform = prefab.AddComponent<ZSyncTransform>(); transform.m_syncPosition = true; transform.m_syncRotation = true; transform.m_syncBodyVelocity = true;
        // First throws if none of the cart's mesh renderers carries a non-null material.
        Material material = cart.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).First(m => m != null);
        GunBuilder parts = new(host, spec, prefab.transform, material);
        // The spec's geometry must exist before AddCart, which measures its box colliders and
        // hangs wheels and attach points on parts.Root.
        spec.Build(parts);
        if (spec.Carriage != null) AddCart(spec, cart.GetComponent<Vagon>(), parts, body);
        Piece piece = prefab.AddComponent<Piece>(); piece.m_name = spec.Name;
        // Example: damage 12.5 with Blunt set gives "Base damage 12.5 blunt per shot."; a coal
        // flame replaces that line, and the splash sentence is appended to either.
        RoundSpec round = spec.Round; string ballistics = $"\nBase damage {round.Damage():0.#} {(round.Blunt ? "blunt" : "pierce")} per shot.";
        if (spec.CoalFlame) ballistics = $"\n{round.Damage():0.#} base fire damage per pulse in a {spec.Fire.Range:0} m cone.";
        if (round.Splash.Radius > 0) ballistics += $" Up to {round.Splash.Damage:0.#} blunt splash within {round.Splash.Radius:0.#} m.";
        piece.m_description = spec.Description + (spec.Carriage != null ? "\nTow from the rear handle." : "") + ballistics + "\n\n" + AmmoText.MountedDescription(spec);
        piece.m_icon = Files.PrefabIcon(host, spec.Prefab, Files.Icon(host, spec.Icon)); piece.m_category = spec.Category; piece.m_usage = Piece.UsageTagFlags.Crafter;
        piece.m_canBeRemoved = true; piece.m_placeEffect = forge.GetComponent<Piece>().m_placeEffect;
        WearNTear wear = prefab.AddComponent<WearNTear>(); WearNTear source = forge.GetComponent<WearNTear>();
        // Supports are off, and static emplacements also skip the wear that unsupported pieces
        // take.
        wear.m_health = spec.Health; wear.m_supports = false; wear.m_noSupportWear = isStatic; wear.m_materialType = WearNTear.MaterialType.Iron;
        wear.m_staticPosition = isStatic; wear.m_hitEffect = source.m_hitEffect; wear.m_destroyedEffect = source.m_destroyedEffect;
        // The Gun component is set up first; the placement, turret, spec-specific and art fitting
        // calls then run on the complete prefab in this order.
        prefab.AddComponent<Gun>().Configure(spec, parts, host);
        CarriageControls.Configure(prefab);
        StaticTurrets.ConfigurePrefab(cart, prefab);
        spec.ConfigurePrefab?.Invoke(cart, prefab);
        TowableArt.FitPrefab(cart, prefab);
        return prefab;
    }

    private static void AddCart(MountedGun spec, Vagon stock, GunBuilder parts, Rigidbody body)
    {
        Transform frame = parts.Root; CarriageSpec carriage = spec.Carriage;
        Rigidbody template = stock.GetComponent<Rigidbody>();
        // The stock base mass is split evenly over the frame body and the two wheel bodies; for
        // example, 30 gives each body a mass of 10.
        float partMass = stock.m_baseMass / 3f;
        body.mass = partMass;
        // The centre of mass sits below the axle by 0.45 of the wheel radius; with wheel y 0.5 and
        // radius 0.4 that is 0.32.
        body.centerOfMass = new Vector3(0f, carriage.Wheel.y - carriage.WheelRadius * 0.45f, carriage.Wheel.z);
        body.linearDamping = template.linearDamping; body.angularDamping = 1.25f;
        // The hitch is computed from the frame's box colliders before any wheels are added.
        float hitchZ = ClearRearHitch(frame, carriage.HitchZ);
        var wheels = new Rigidbody[2];
        for (int i = 0; i < wheels.Length; i++)
        {
            float side = i == 0 ? -1f : 1f;
            Transform pylon = parts.Point(frame, "wheel", new Vector3(side * carriage.Wheel.x, carriage.Wheel.y, carriage.Wheel.z));
            // The donor is the stock wheel on the same side by the sign of its local x; First
            // throws when the cart has no such wheel.
            Rigidbody donor = stock.m_wheels.First(donor => Mathf.Sign(donor.transform.localPosition.x) == side);
            pylon.localRotation = donor.transform.localRotation;
            Rigidbody axle = pylon.gameObject.AddComponent<Rigidbody>();
            axle.mass = partMass; axle.linearDamping = donor.linearDamping; axle.angularDamping = donor.angularDamping; axle.interpolation = RigidbodyInterpolation.Interpolate;
            AddWheelContact(pylon, donor.transform, stock.transform.up, carriage.WheelRadius);
            ConfigurableJoint from = donor.GetComponent<ConfigurableJoint>(), joint = pylon.gameObject.AddComponent<ConfigurableJoint>();
            // Auto-configuration is off so the joint keeps the pylon's local offset as its anchor
            // on the main body.
            joint.connectedBody = body; joint.autoConfigureConnectedAnchor = false; joint.anchor = Vector3.zero; joint.connectedAnchor = pylon.localPosition;
            joint.axis = from.axis; joint.secondaryAxis = from.secondaryAxis; joint.xMotion = from.xMotion; joint.yMotion = from.yMotion; joint.zMotion = from.zMotion;
            joint.angularXMotion = from.angularXMotion; joint.angularYMotion = from.angularYMotion; joint.angularZMotion = from.angularZMotion;
            joint.rotationDriveMode = from.rotationDriveMode; joint.angularYZDrive = from.angularYZDrive;
            wheels[i] = axle;
            Quaternion faceOutward = side < 0f ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
            // The inverse pylon rotation cancels the donor wheel's tilt for the model, and the
            // left wheel is turned 180 degrees to face outward.
            parts.Part(pylon, carriage.WheelModel, Vector3.zero, Quaternion.Inverse(pylon.localRotation) * faceOutward);
        }

        Vagon vagon = frame.gameObject.AddComponent<Vagon>();
        // The Vagon keeps the full stock base mass even though the three bodies each carry only a
        // third of it.
        vagon.m_name = spec.Name; vagon.m_wheels = wheels; vagon.m_baseMass = stock.m_baseMass; vagon.m_spring = stock.m_spring; vagon.m_springDamping = stock.m_springDamping;
        vagon.m_breakForce = stock.m_breakForce; vagon.m_detachDistance = stock.m_detachDistance; vagon.m_playerExtraPullMass = stock.m_playerExtraPullMass;
        // Hitch height is the ground line under the axle plus the stock offset; wheel y 0.5,
        // radius 0.4 and offset y 0.6 give 0.7.
        Vector3 hitch = new(0f, stock.m_attachOffset.y + carriage.Wheel.y - carriage.WheelRadius, hitchZ);
        vagon.m_attachPoint = parts.Point(frame, "attach", hitch);
        vagon.m_attachOffset = stock.m_attachOffset; vagon.m_lineAttachOffset = stock.m_lineAttachOffset;
        // The two rope points sit 0.25 to either side of the hitch.
        vagon.m_lineAttachPoints0 = parts.Point(frame, "line left", hitch + Vector3.left * .25f);
        vagon.m_lineAttachPoints1 = parts.Point(frame, "line right", hitch + Vector3.right * .25f);
        // The rope has three points, zero width and starts disabled.
        LineRenderer rope = frame.gameObject.AddComponent<LineRenderer>(); rope.positionCount = 3; rope.startWidth = rope.endWidth = 0f; rope.enabled = false;
        ZSFX source = stock.m_wheelLoops?.FirstOrDefault(source => source != null);
        // Only the first non-null stock wheel sound is cloned under the frame; with none, the loop
        // list is empty.
        vagon.m_wheelLoops = source == null ? [] : [Object.Instantiate(source.gameObject, frame).GetComponent<ZSFX>()];
        GroundedHitch.AddHandle(vagon);
    }

    /// <summary>
    /// For each solid box collider, the three half-extents are projected onto the frame's z axis
    /// and summed to get the box's half-depth. The hitch is then held at least 0.64 behind that
    /// box's rear face, and triggers are ignored. Example: with centre z -0.5 and half-depth 0.3,
    /// the limit is -1.44, which replaces a requested -1.0.
    /// </summary>
    private static float ClearRearHitch(Transform frame, float hitchZ)
    {
        foreach (BoxCollider collider in frame.GetComponentsInChildren<BoxCollider>(true))
        {
            if (collider.isTrigger) continue; Transform shape = collider.transform;
            Vector3 center = frame.InverseTransformPoint(shape.TransformPoint(collider.center)), extent = collider.size * .5f;
            float projected = Mathf.Abs(frame.InverseTransformVector(shape.TransformVector(Vector3.right * extent.x)).z)
                            + Mathf.Abs(frame.InverseTransformVector(shape.TransformVector(Vector3.up * extent.y)).z)
                            + Mathf.Abs(frame.InverseTransformVector(shape.TransformVector(Vector3.forward * extent.z)).z);
            hitchZ = Mathf.Min(hitchZ, center.z - projected - 0.64f);
        }
        return hitchZ; }

    /// <summary>
    /// Copies the donor wheel's mesh collider under the new wheel and scales its position and size
    /// by radius over the donor's measured radius; for example, a 0.4 target against a 0.8 donor
    /// halves both.
    /// </summary>
    private static void AddWheelContact(Transform wheel, Transform donor, Vector3 up, float radius)
    {
        MeshCollider native = donor.GetComponentInChildren<MeshCollider>(true); Transform source = native.transform;
        float scaleBy = radius / WheelRadius(native, up);
        Transform contact = WagonModel.Child(wheel, "Native wheel contact", donor.InverseTransformPoint(source.position) * scaleBy);
        contact.localRotation = Quaternion.Inverse(donor.rotation) * source.rotation;
        contact.localScale = source.lossyScale * scaleBy;
        MeshCollider tyre = contact.gameObject.AddComponent<MeshCollider>();
        // Mesh, convexity and physics material are shared with the stock collider.
        tyre.sharedMesh = native.sharedMesh; tyre.convex = native.convex; tyre.sharedMaterial = native.sharedMaterial;
    }

}
