/*
 * Assembles a gun prefab's hierarchy under a root transform. Part loads a mesh, scales it by the
 * gun's scale and gives each material slot a finish. Finish clones the stock material once per
 * slot name, applies any tint and caches it, so parts with the same slot share one material. Shape
 * adds box colliders, used solid for walls and as triggers for the handle, grips and slot markers.
 * The public Swivel to Flash fields hold the key transforms and light, which Gun.Configure copies.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UR = UnityEngine.Rendering;

namespace Solrenia.FieldArtillery;

// Mesh and collider helpers used while a gun prefab is assembled.
sealed class GunBuilder(IModHost host, MountedGun gun, Transform root, Material stock)
{
    /// <summary>
    /// Cache of finishes keyed by slot name, shared by every Part call of this builder.
    /// </summary>
    readonly Dictionary<string, Material> finishes = [];

    internal IModHost Host { get; } = host;
    internal Transform Root { get; } = root;
    internal Transform Swivel, Barrel, Muzzle, Seat, Grips;
    internal Light Flash;

    internal Transform Point(Transform parent, string name, Vector3 position) => WagonModel.Child(parent, name, position);

    internal Transform Part(Transform parent, string modelName) => Part(parent, modelName, Vector3.zero, Quaternion.identity);
    internal Transform Part(Transform parent, string modelName, Vector3 position) => Part(parent, modelName, position, Quaternion.identity);

    // A visible mesh part with one finish per material slot.
    internal Transform Part(Transform parent, string modelName, Vector3 position, Quaternion rotation)
    {
        var model = Files.Mesh(Host, modelName);
        var point = Point(parent, modelName, position);
        point.localRotation = rotation;
        // Every mesh part gets the same uniform scale, gun.Scale.
        point.localScale = Vector3.one * gun.Scale;
        point.gameObject.AddComponent<MeshFilter>().sharedMesh = model.mesh;
        point.gameObject.AddComponent<MeshRenderer>().sharedMaterials = [ .. model.slots.Select(Finish) ];
        return point;
    }

    Material Finish(string name)
    {
        if (finishes.TryGetValue(name, out var material))
            return material;
        // The clone is named after the prefab and slot. Slots without a tint keep the stock color.
        material = new Material(stock)  { name = gun.Prefab + " " + name };
        if (gun.Tints.TryGetValue(name, out var color))
            material.color = color;
        finishes.Add(name, material);
        return material;
    }

    internal GameObject Solid(Transform parent, Vector3 center, Vector3 size) => Solid(parent, center, size, Quaternion.identity);

    internal GameObject Solid(Transform parent, Vector3 center, Vector3 size, Quaternion rotation)
    {
        // Solid colliders are non-trigger, so they block movement.
        var wall = Shape(parent, "collider", center, size, false);
        wall.transform.localRotation = rotation;
        return wall;
    }

    internal void Handle(Transform parent, Vector3 center, Vector3 size)
        => Shape(parent, "handle", center, size, trigger: true).AddComponent<Handle>();

    internal void GripsAt(Transform parent, Vector3 center, Vector3 size)
    {
        var shape = Shape(parent, "grips", center, size, trigger: true);
        shape.AddComponent<Grips>();
        // Records the grips box, which Gun later uses as the interaction point.
        Grips = shape.transform;
    }

    internal void SlotAt(Transform parent, Vector3 center, Vector3 size)
        => Shape(parent, "slot", center, size, trigger: true).AddComponent<Slot>();

    GameObject Shape(Transform parent, string name, Vector3 center, Vector3 size, bool trigger)
    {
        var shape = Point(parent, name, center).gameObject;
        var box = shape.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return shape;
    }

    internal Light Lamp(Transform at, Color color, float range, float intensity)
    {
        var lamp = at.gameObject.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.color = color;
        lamp.range = range;
        lamp.intensity = intensity;
        lamp.shadows = LightShadows.None;
        // The light starts off. Gun turns it on for a moment with each shot.
        lamp.enabled = false;
        return lamp;
    }
}
