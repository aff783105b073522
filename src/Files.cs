/*
 * Loads the plug-in's meshes, sounds and icons through the host's ReadAsset and keeps each result
 * in a static dictionary keyed by asset name, so repeated requests return the same object. Mesh
 * parses text OBJ lines into one submesh per material slot. Sound walks the chunks of a WAVE file
 * for its format and samples, and Icon decodes a PNG into a sprite. PrefabIcon checks HasAsset
 * first and returns the given fallback when the file is absent. Nothing in these dictionaries is
 * ever removed, so a file changed after its first read is not read again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// Reads the plugin's own assets: meshes from models/*.obj (each usemtl starts a material slot),
/// sounds from sounds/*.wav (16-bit PCM) and icons from icons/*.png. Each asset is read once.
/// </summary>
internal static class Files
{
    /// <summary>
    /// Keyed by the bare name; holds the built mesh together with its slot names in submesh order.
    /// </summary>
    private static readonly Dictionary<string, (Mesh mesh, string[] slots)> Meshes = new();
    private static readonly Dictionary<string, AudioClip> Sounds = new();
    private static readonly Dictionary<string, Sprite> Icons = new();

    /// <summary>The mesh is named gunnr_ + name, with one submesh per slot in file order.</summary>
    internal static (Mesh mesh, string[] slots) Mesh(IModHost host, string name)
    {
        if (Meshes.TryGetValue(name, out var cached)) return cached;
        var positions = new List<Vector3>(); var coords = new List<Vector2>();
        var vertices = new List<Vector3>(); var uv = new List<Vector2>();
        var slots = new List<string>(); var triangles = new List<List<int>>();
        var known = new Dictionary<string, int>();
        // The whole file is decoded as UTF-8 and read line by line, with tokens split on any
        // whitespace.
        using var reader = new StringReader(System.Text.Encoding.UTF8.GetString(host.ReadAsset("models/" + name + ".obj")));
        for (string line; (line = reader.ReadLine()) != null;)
        {
            var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // Parses with the invariant culture, so "0.5" reads the same under any locale.
            float F(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
            switch (parts[0])
            {
                case "v": positions.Add(new Vector3(F(1), F(2), F(3))); break;
                case "vt": coords.Add(new Vector2(F(1), F(2))); break;
                case "usemtl": slots.Add(parts[1]); triangles.Add(new List<int>()); break;
                case "f":
                    // Faces that appear before any usemtl line go into a default slot named
                    // "iron".
                    if (slots.Count == 0) { slots.Add("iron"); triangles.Add(new List<int>()); }
                    // Polygons are fanned into triangles; each corner "v/vt" gets its own vertex.
                    var corners = parts.Skip(1).Select(corner =>
                    {
                        // The corner text itself is the key, so a repeated "3/7" reuses one vertex
                        // while "3/8" makes another. For example the quad "1/1 2/2 3/3 4/4" yields
                        // corners 0–3 and the triangles (0,1,2) and (0,2,3).
                        string key = corner;
                        if (known.TryGetValue(key, out int index)) return index;
                        var ids = corner.Split('/');
                        // OBJ indices start at 1, hence the −1.
                        vertices.Add(positions[int.Parse(ids[0], CultureInfo.InvariantCulture) - 1]);
                        // A corner without a texture index, such as "5" or "5//2", gets the UV
                        // (0,0).
                        uv.Add(ids.Length > 1 && ids[1] != "" ? coords[int.Parse(ids[1], CultureInfo.InvariantCulture) - 1] : Vector2.zero);
                        return known[key] = vertices.Count - 1;
                    }).ToArray();
                    for (int i = 1; i + 1 < corners.Length; i++) triangles[^1].AddRange(new[] { corners[0], corners[i], corners[i + 1] });
                    break;
            }
        }
        var mesh = new Mesh { name = "gunnr_" + name };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        // A slot with no faces still gets its own, empty, submesh.
        mesh.subMeshCount = slots.Count;
        for (int i = 0; i < slots.Count; i++) mesh.SetTriangles(triangles[i], i);
        // Normals come from the triangles because vn lines are ignored.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return Meshes[name] = (mesh, slots.ToArray());
    }

    /// <summary>Reads a RIFF WAVE file of 16-bit PCM samples into a clip named after the file; no name, no clip.</summary>
    internal static AudioClip Sound(IModHost host, string name)
    {
        if (name == null) return null;
        if (Sounds.TryGetValue(name, out var cached)) return cached;
        var data = host.ReadAsset("sounds/" + name + ".wav");
        // Mono at 44100 Hz is assumed until a "fmt " chunk says otherwise. Position 12 skips the
        // RIFF header: "RIFF", the size, and "WAVE".
        int channels = 1, frequency = 44100, position = 12;
        while (position + 8 <= data.Length)
        {
            string chunk = System.Text.Encoding.ASCII.GetString(data, position, 4);
            int size = BitConverter.ToInt32(data, position + 4);
            if (chunk == "fmt ")
            {
                // Measured from the chunk's start, the channel count lies 10 bytes in and the
                // sample rate 12 bytes in, after the 8-byte chunk header.
                channels = BitConverter.ToInt16(data, position + 10);
                frequency = BitConverter.ToInt32(data, position + 12);
            }
            else if (chunk == "data")
            {
                var samples = new float[size / 2];
                // Dividing each 16-bit sample by 32768 maps it into −1 to just under 1; for
                // example −32768 becomes −1 and 16384 becomes 0.5.
                for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, position + 8 + i * 2) / 32768f;
                // The length is in frames, so 88200 stereo samples make 44100 frames; Math.Max
                // keeps it at least 1.
                var clip = AudioClip.Create(name, Math.Max(1, samples.Length / channels), channels, frequency, false);
                clip.SetData(samples, 0);
                return Sounds[name] = clip;
            }
            // Chunks are padded to an even length, so a chunk of size 7 advances 8 + 7 + 1 = 16
            // bytes.
            position += 8 + size + (size & 1);
        }
        // Reached when there is no data chunk; nothing is cached in that case.
        throw new InvalidDataException("No sample data in sound " + name);
    }

    internal static Sprite Icon(IModHost host, string name)
    {
        if (Icons.TryGetValue(name, out var cached)) return cached;
        // LoadImage resizes this 2×2 texture to the PNG's own size.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
        if (!ImageConversion.LoadImage(texture, host.ReadAsset("icons/" + name + ".png"))) throw new InvalidDataException("Could not read icon " + name);
        // The sprite covers the whole texture, with its pivot at the centre.
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.one * 0.5f);
        sprite.name = name;
        return Icons[name] = sprite;
    }

    /// <summary>The prefab's own icon when icons/prefab.png exists, else the given one.</summary>
    internal static Sprite PrefabIcon(IModHost host, string prefab, Sprite fallback) =>
        host.HasAsset("icons/" + prefab + ".png") ? Icon(host, prefab) : fallback;
}
