/*
 * Hides every mesh renderer under a root and attaches in its place a pot model built from code: a
 * lathed body, a band, a cast iron cap under a cloth cover, two hanging cloth strips and, when
 * reinforced, five bronze studs. ReplaceModel drives the build. RegisterFinishes must fill the
 * finish table before Shell and Rag look finishes up by name, and AddMesh turns each piece into
 * its own child object. Finishes and built models sit in static caches that nothing here clears,
 * so a later request for a known id clones the first build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;
using UnityEngine;
using ZNetView = global::ZNetView;
using Material = UnityEngine.Material;
using Random = UnityEngine.Random;
using Shader = UnityEngine.Shader;
using ValueType = System.ValueType;

namespace Solrenia.FieldArtillery
{
    internal static class ArtilleryFirebombArt
    {
        /// <summary>
        /// Maps a finish name to its cloned material and the UV rectangle that Shell and Rag map
        /// each piece onto. It is read with the indexer, so an unknown finish name throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, (Material Material, Rect Face)> Finishes = new();
        /// <summary>
        /// Keyed by id alone, so the reinforced flag only affects the first build for an id; later
        /// calls clone the stored object.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Models = new();
        internal static GameObject ReplaceModel(
            ObjectDB db, Transform root, Transform attach, string id, bool reinforced)
        {
            // Includes inactive children; the original renderers are disabled, not destroyed, on
            // every call, whether or not the model is cached.
            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
            if (Models.TryGetValue(id, out var model))
                return Object.Instantiate(model, attach, false);
            // The first build goes directly under attach and is itself stored as the template for
            // later clones.
            var build = WagonModel.Child(attach, id + " model", Vector3.zero);
            // Must come before ClayPot, whose Shell and Rag calls index Finishes by name.
            RegisterFinishes(db);
            ClayPot(db, build, reinforced);
            Models.Add(id, build.gameObject);
            return build.gameObject;
        }

        private static void RegisterFinishes(ObjectDB db)
        {
            // Once the table is filled, later calls return here, so the six finishes are added
            // only once and Dictionary.Add never meets a duplicate.
            if (Finishes.Count != 0) return;
            var materials = Resources.FindObjectsOfTypeAll<Material>();
            // FirstOrDefault gives a real null when nothing matches, so ?? falls back to the other
            // pottery material; if both are missing, the finish keeps the sample's own texture and
            // face.
            var broken = materials.FirstOrDefault(material => material.name == "Ceramicpotsredbroken_mat");
            var red = materials.FirstOrDefault(material => material.name == "Ceramicpotsred_mat");
            AddFinish("earthen clay", "leather", new Color(1.35f, 1.62f, 1.19f), 0.06f, red ?? broken);
            AddFinish("red ceramic", "leather", new Color(1.12f, 0.79f, 0.72f), 0.12f, broken ?? red);
            AddFinish("red cloth", "leather", new Color(0.72f, 0.23f, 0.13f), 0.10f);
            AddFinish("charred band", "dark", new Color(0.27f, 0.24f, 0.22f), 0.16f);
            AddFinish("cast iron", "iron", new Color(0.53f, 0.58f, 0.56f), 0.22f);
            AddFinish("bronze lip", "aged_bronze", new Color(0.94f, 0.80f, 0.56f), 0.26f);

            void AddFinish(
                string name, string source, Color color, float gloss, Material stockPottery = null)
            {
                var sample = ItemModel.NativeSurface(db, source);
                // Works on a copy so the tint and gloss changes do not touch the sample's
                // material.
                var material = new Material(sample.Material) { name = "Gunnr " + name, color = color };
                material.SetFloat("_Glossiness", gloss);
                if (stockPottery)
                {
                    material.mainTexture = stockPottery.mainTexture;
                    material.mainTextureScale = Vector2.one;
                    material.mainTextureOffset = Vector2.zero;
                    // Clearing the normal map keeps the sample's bumps from being laid over the
                    // borrowed pottery texture.
                    material.SetTexture("_BumpMap", null);
                    material.DisableKeyword("_NORMALMAP");
                }
                // Pottery uses a fixed rectangle inset by about 5% on each side; other finishes
                // keep the face that the sample reports.
                var face = stockPottery ? Rect.MinMaxRect(.045f, .055f, .955f, .945f) : sample.Face;
                Finishes.Add(name, (material, face));
            }
        }

        private static void ClayPot(ObjectDB db, Transform model, bool reinforced)
        {
            // Profiles are (Y, R) rows from bottom to top; the body starts and ends at radius
            // .001, so both ends close almost to a point. Ten sides turned 9° put the first strip
            // between 9° and 45°.
            Shell(model, reinforced ? "red ceramic" : "earthen clay", 10, 1f, 9f,
                (-.124f, .001f), (-.124f, .060f), (-.100f, .080f), (-.056f, .104f), (.012f, .105f),
                (.058f, .087f),   (.084f, .056f), (.096f, .037f),   (.127f, .037f), (.127f, .001f));
            // Radii of .102 to .111 put this band just outside the body's widest rows (.104 and
            // .105).
            Shell(model, reinforced ? "charred band" : "bronze lip", 10, 1f, 9f,
                (-.055f, .102f), (-.048f, .111f), (-.022f, .111f), (-.015f, .105f));
            Shell(model, "cast iron", 10, 1f, 9f,
                (.095f, .034f), (.102f, .047f), (.125f, .047f), (.130f, .040f), (.130f, .001f));
            Shell(model, "red cloth", 10, 1f, 9f,
                (.112f, .045f), (.118f, .050f), (.127f, .050f), (.137f, .030f), (.140f, .001f));
            Rag(model, "red cloth", .123f, .043f, 35f, .022f, .081f);
            Rag(model, "red cloth", .125f, .041f, 108f, .017f, .062f);
            if (reinforced)
            {
                var build = new WagonModel(db, model);
                for (int i = 0; i < 5; i++)
                {
                    // Gives angles 63, -9, -81, -153 and -225, placing five studs 72° apart;
                    // radius .1065 at y -.035 seats them on the body's surface.
                    float turn = 63f - 72f * i;
                    Vector3 radial = Quaternion.Euler(0f, turn, 0f) * Vector3.forward * 0.1065f;
                    build.Box("aged_bronze", radial.x, -0.035f, radial.z, 0.019f, 0.016f, 0.01f,
                        new Vector3(0f, turn, 23f));
                }
                build.Commit();
            }
        }

        private static void Shell(Transform parent, string finish, int sides, float width, float turn,
            params (float Y, float R)[] profile)
        {
            var (material, face) = Finishes[finish];
            var vertices = new List<Vector3>(profile.Length * sides * 2);
            var uv = new List<Vector2>(vertices.Capacity);
            var indices = new List<int>((profile.Length - 1) * sides * 6);
            // Height span used for v; the first and last Y must differ or the division yields no
            // usable value.
            float vertical = profile[profile.Length - 1].Y - profile[0].Y;
            // Each side gets its own two vertices per row, so RecalculateNormals does not average
            // across sides and the ring shades as flat facets. The 10-row body makes 10×10×2 = 200
            // vertices and 9×10×6 = 540 indices.
            for (int side = 0; side < sides; side++)
            {
                int start = vertices.Count;
                for (int row = 0; row < profile.Length; row++)
                {
                    var (y, radius) = profile[row];
                    for (int edge = 0; edge < 2; edge++)
                    {
                        float angle = ((side + edge) * 360f / sides + turn) * Mathf.Deg2Rad;
                        vertices.Add(new Vector3(Mathf.Cos(angle) * radius * width, y, Mathf.Sin(angle) * radius));
                        float height = (y - profile[0].Y) / vertical;
                        // u runs once around the ring across the face's width; v follows height
                        // between the first and last profile rows.
                        uv.Add(new Vector2(Mathf.Lerp(face.xMin, face.xMax, (side + edge) / (float)sides),
                            Mathf.Lerp(face.yMin, face.yMax, height)));
                    }
                    if (row == 0) continue;
                    // earlier and earlier+1 are the previous row's two edges and +2 and +3 are
                    // this row's, giving two triangles per row step.
                    int earlier = start + 2 * (row - 1);
                    indices.AddRange(new[] { earlier, earlier + 2, earlier + 1, earlier + 1, earlier + 2, earlier + 3 });
                }
            }
            AddMesh(parent, finish, vertices, uv, indices);
        }

        private static void Rag(Transform parent, string finish, float top, float rootRadius,
            float turn, float width, float length)
        {
            var (material, face) = Finishes[finish];
            var turned = Quaternion.Euler(0f, turn, 0f);
            var vertices = new List<Vector3>(16);
            var uv = new List<Vector2>(16);
            var indices = new List<int>(36);
            for (int i = 0; i < 4; i++)
            {
                // Four rows at p = 0, 1/3, 2/3 and 1. For the first rag (top .123, root radius
                // .043, length .081) the tip lands near radius .0885 and height .078, bending out
                // and down.
                float p = i / 3f;
                float radius = rootRadius + length * Mathf.Sin(p * 1.1f) * 0.63f;
                float y = top + length * (0.46f * Mathf.Sin(p * 2.7f) - 0.75f * p);
                var center = new Vector3(length * p * 0.09f, y, radius);
                // The left half narrows from 0.5 to 0.22 of the width and the right from 0.5 to
                // 0.32; the right edge rises by up to 0.004, then the row is turned about Y.
                vertices.Add(turned * (center + Vector3.left * width * (0.5f - 0.28f * p)));
                vertices.Add(turned * (center + Vector3.right * width * (0.5f - 0.18f * p) + Vector3.up * 0.004f * p));
                float v = Mathf.Lerp(face.yMin, face.yMax, p);
                uv.Add(new Vector2(face.xMin, v));
                uv.Add(new Vector2(face.xMax, v));
                if (i == 0) continue;
                int n = 2 * (i - 1);
                // The second group of triangles indexes copies 8 to 15 with reversed winding.
                // These copies are appended after the loop, and keeping them separate stops back
                // normals from cancelling front ones.
                indices.AddRange(new[] { n, n + 1, n + 2, n + 2, n + 1, n + 3,
                    n + 8, n + 10, n + 9, n + 10, n + 11, n + 9 });
            }
            // Duplicate on the reverse side so the leaf remains visible from behind.
            vertices.AddRange(vertices.GetRange(0, 8));
            uv.AddRange(uv.GetRange(0, 8));
            AddMesh(parent, finish, vertices, uv, indices);
        }

        private static void AddMesh(Transform parent, string finish, List<Vector3> vertices, List<Vector2> uv, List<int> indices)
        {
            var transform = WagonModel.Child(parent, finish, Vector3.zero);
            var mesh = new Mesh { name = parent.name + " " + finish };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(indices, 0);
            // Tangents are derived from normals and UVs, so they are recalculated only after both
            // are in place.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            transform.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            // One material per finish is shared by every mesh that uses that finish, across all
            // models.
            transform.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Finishes[finish].Material;
        }
    }
}
