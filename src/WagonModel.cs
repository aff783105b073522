using System.Collections.Generic;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// Builds simple procedural models (boxes, cylinders, beams) under one root, one submesh per
/// native surface. Shapes collect until Commit puts them into a single mesh.
/// </summary>
internal sealed class WagonModel(ObjectDB db, Transform root)
{
    private const int Sides = 12;
    private readonly List<Vector3> vertices = [];
    private readonly List<Vector2> uv = [];
    private readonly Dictionary<string, List<int>> triangles = [];

    /// <summary>A new empty child at a local position, on the parent's layer.</summary>
    internal static Transform Child(Transform parent, string name, Vector3 position = default)
    {
        var child = new GameObject(name).transform;
        if (parent != null) { child.gameObject.layer = parent.gameObject.layer; child.SetParent(parent, false); }
        child.localPosition = position;
        return child;
    }

    /// <summary>A box centred at (x, y, z) of the given size, turned by euler degrees.</summary>
    internal void Box(string surface, float x, float y, float z, float width, float height, float depth, Vector3 euler = default)
    {
        var turn = Quaternion.Euler(euler); var centre = new Vector3(x, y, z); var half = new Vector3(width, height, depth) * 0.5f;
        Vector3 P(float a, float b, float c) => centre + turn * Vector3.Scale(half, new Vector3(a, b, c));
        Quad(surface, P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1));
        Quad(surface, P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1));
        Quad(surface, P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1));
        Quad(surface, P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1));
        Quad(surface, P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1));
        Quad(surface, P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1));
    }

    /// <summary>A closed cylinder along its local y axis, centred at (x, y, z), turned by euler degrees.</summary>
    internal void Cylinder(string surface, float x, float y, float z, float radius, float length, Vector3 euler = default)
    {
        var turn = Quaternion.Euler(euler); var centre = new Vector3(x, y, z);
        Vector3 P(int side, float end) => centre + turn * new Vector3(Mathf.Cos(side * 2f * Mathf.PI / Sides) * radius, end * length * 0.5f,
            Mathf.Sin(side * 2f * Mathf.PI / Sides) * radius);
        for (int side = 0; side < Sides; side++)
        {
            Quad(surface, P(side, -1), P(side, 1), P(side + 1, 1), P(side + 1, -1));
            Triangle(surface, centre + turn * Vector3.up * length * 0.5f, P(side + 1, 1), P(side, 1));
            Triangle(surface, centre - turn * Vector3.up * length * 0.5f, P(side, -1), P(side + 1, -1));
        }
    }

    /// <summary>A short cylinder along x, as an axle bearing.</summary>
    internal void Bearing(float x, float y, float z, float radius, float length, string surface) =>
        Cylinder(surface, x, y, z, radius, length, new Vector3(0f, 0f, 90f));

    /// <summary>A box from one point to another with the given cross section.</summary>
    internal void Beam(string surface, Vector3 from, Vector3 to, float width, float height)
    {
        var centre = (from + to) * 0.5f;
        var euler = (to - from).sqrMagnitude > 0f ? Quaternion.LookRotation(to - from).eulerAngles : Vector3.zero;
        Box(surface, centre.x, centre.y, centre.z, width, height, (to - from).magnitude, euler);
    }

    /// <summary>Puts every shape so far into one mesh on a new child of the root.</summary>
    internal Transform Commit()
    {
        var part = Child(root, root.name + " mesh");
        var mesh = new Mesh { name = root.name };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.subMeshCount = triangles.Count;
        var materials = new Material[triangles.Count];
        int index = 0;
        foreach (var pair in triangles)
        {
            mesh.SetTriangles(pair.Value, index);
            materials[index++] = ItemModel.NativeSurface(db, pair.Key).Material;
        }
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        part.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.gameObject.AddComponent<MeshRenderer>().sharedMaterials = materials;
        vertices.Clear(); uv.Clear(); triangles.Clear();
        return part;
    }

    private void Quad(string surface, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        var face = ItemModel.NativeSurface(db, surface).Face;
        int start = vertices.Count;
        vertices.AddRange([a, b, c, d]);
        uv.AddRange([face.min, new Vector2(face.xMax, face.yMin), face.max, new Vector2(face.xMin, face.yMax)]);
        Triangles(surface).AddRange([start, start + 2, start + 1, start, start + 3, start + 2]);
    }

    private void Triangle(string surface, Vector3 a, Vector3 b, Vector3 c)
    {
        var face = ItemModel.NativeSurface(db, surface).Face;
        int start = vertices.Count;
        vertices.AddRange([a, b, c]);
        uv.AddRange([face.center, face.min, new Vector2(face.xMax, face.yMin)]);
        Triangles(surface).AddRange([start, start + 1, start + 2]);
    }

    private List<int> Triangles(string surface) => triangles.TryGetValue(surface, out var list) ? list : triangles[surface] = [];
}
