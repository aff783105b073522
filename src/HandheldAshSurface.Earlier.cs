/*
 * Draws a translucent ash overlay on terrain wherever a heightmap's paint mask marks ash. Refresh
 * scans the mask for the bounding box of ash pixels, then creates, reuses or hides a child
 * HandheldAshSurface and hands it that box. Render builds a grid mesh over the box that follows
 * the terrain height, plus a soft-edged alpha texture sampled from the same mask. The mesh,
 * material and texture are made once per surface, reused on later refreshes, and freed in
 * OnDestroy.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrenia.FieldArtillery
{
        internal sealed class HandheldAshSurface : MonoBehaviour
        {
            /// <summary>
            /// Sets texture resolution: each heightmap cell gets 5 texels along each axis.
            /// </summary>
            private const int TexelsPerCell = 5;
            private Mesh mesh;
            private Material material;
            private Texture2D texture;

            internal static void Refresh(Heightmap __instance)
            {
                // Distant LOD heightmaps, and runs with a null graphics device, get no overlay.
                if (__instance.IsDistantLod || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
                HandheldAshSurface surface = __instance.GetComponentInChildren<HandheldAshSurface>(true);
                // Without a terrain compiler or paint mask, any earlier overlay is hidden rather
                // than destroyed, so it can be reused later.
                if (!TerrainComp.FindTerrainCompiler(__instance.transform.position) || !__instance.GetPaintMask()) { if (surface) surface.gameObject.SetActive(false); return; }
                // The mask holds one pixel per heightmap vertex, m_width + 1 to a side, read row
                // by row.
                int pitch = __instance.m_width + 1;
                Color32[] colors = __instance.GetPaintMask().GetPixels32();
                Vector2Int low = new Vector2Int(pitch, pitch), high = new Vector2Int(-1, -1);
                for (int y = 0; y < pitch; y++) for (int x = 0; x < pitch; x++) if (HandheldFlameScorch.IsAsh(colors[y * pitch + x])) { low = Vector2Int.Min(low, new Vector2Int(x, y)); high = Vector2Int.Max(high, new Vector2Int(x, y)); }
                // high.x still at −1 means no ash pixel was found.
                if (high.x < 0) { if (surface) surface.gameObject.SetActive(false); return; }
                if (!surface) { var holder = new GameObject("Black Forest ash") { layer = __instance.gameObject.layer }; holder.transform.SetParent(__instance.transform, false); surface = holder.AddComponent<HandheldAshSurface>(); }
                surface.gameObject.SetActive(true);
                // The box grows by one vertex each way, clamped to the grid, so the fading edges
                // have room outside the ash.
                low = Vector2Int.Max(Vector2Int.zero, low - Vector2Int.one);
                high = Vector2Int.Min(new Vector2Int(pitch - 1, pitch - 1), high + Vector2Int.one);
                surface.Render(__instance, colors, pitch, low, high);
            }

            private void Render(Heightmap heightmap, Color32[] colors, int pitch, Vector2Int low, Vector2Int high)
            {
                if (!mesh)
                {
                    mesh = new Mesh { name = "Black Forest ash surface"};
                    gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = gameObject.AddComponent<MeshRenderer>();
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    var standard = Shader.Find("Standard");
                    material = new Material(standard ? standard : Shader.Find("Sprites/Default"));
                    // The Standard shader is set up for alpha blending without depth writes, at
                    // queue 2990, just below the default transparent queue of 3000. If Standard is
                    // missing, Sprites/Default is used as it is.
                    if (standard) { material.SetFloat("_Mode", 2); material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha); material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha); material.SetInt("_ZWrite", 0); material.EnableKeyword("_ALPHABLEND_ON"); material.SetFloat("_Glossiness", 0f); material.SetOverrideTag("RenderType", "Transparent"); material.renderQueue = 2990; }
                    renderer.sharedMaterial = material;
                }

                // Mark is 1 for an ash vertex and 0 for anything else, including positions outside
                // the grid.
                float Mark(int x, int y) => x < 0 || y < 0 || x >= pitch || y >= pitch || !HandheldFlameScorch.IsAsh(colors[y * pitch + x]) ? 0f : 1f;
                // w and d count cells in the box, and row counts vertices per row; a box from 3 to
                // 7 gives w = 4 and row = 5.
                int w = high.x - low.x, d = high.y - low.y, row = w + 1;
                var vertices = new System.Collections.Generic.List<Vector3>(row * (d + 1));
                var uvs = new System.Collections.Generic.List<Vector2>(vertices.Capacity);
                var triangles = new System.Collections.Generic.List<int>(w * d * 6);
                float offset = heightmap.m_width * .5f;
                for (int z = 0; z <= d; z++) for (int x = 0; x <= w; x++)
                {
                    int worldX = x + low.x, worldZ = z + low.y;
                    // Vertices are in heightmap-local space, with the grid centred on the
                    // heightmap and lifted 0.022 above the ground height.
                    vertices.Add(new Vector3((worldX - offset) * heightmap.m_scale, heightmap.GetHeight(worldX, worldZ) + .022f, (worldZ - offset) * heightmap.m_scale));
                    uvs.Add(new Vector2((float)x / w, (float)z / d));
                    // The last column and row add vertices but no quad. Every other vertex i opens
                    // two triangles over its cell, using i, i + 1, i + row and i + row + 1.
                    if (x == w || z == d) continue;
                    int i = z * row + x;
                    triangles.AddRange(new[] { i, i + row, i + 1, i + 1, i + row, i + row + 1 });
                }
                mesh.Clear();
                mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals();

                // Five texels per cell plus one puts the texture's edges on vertices; w = 4 gives
                // a width of 21.
                int maskWidth = w * TexelsPerCell + 1, maskHeight = d * TexelsPerCell + 1;
                // The texture is rebuilt only when its size changes, and the old one is destroyed
                // first.
                if (!texture || texture.width != maskWidth || texture.height != maskHeight)
                {
                    if (texture) Destroy(texture);
                    texture = new Texture2D(maskWidth, maskHeight, TextureFormat.RGBA32, true) { name = "Black Forest ash mask", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                    material.mainTexture = texture;
                }
                var mask = new Color32[maskWidth * maskHeight];
                for (int z = 0; z < maskHeight; z++) for (int x = 0; x < maskWidth; x++)
                {
                    // Each texel maps back into grid units and blends the four surrounding marks
                    // bilinearly: texel x = 7 gives sampleX = low.x + 1.4, cellX = low.x + 1 and
                    // fx = 0.4.
                    float sampleX = low.x + x / (float)TexelsPerCell, sampleZ = low.y + z / (float)TexelsPerCell;
                    int cellX = Mathf.FloorToInt(sampleX), cellZ = Mathf.FloorToInt(sampleZ);
                    float fx = sampleX - cellX, fz = sampleZ - cellZ;
                    float alpha = Mathf.Lerp(Mathf.Lerp(Mark(cellX, cellZ), Mark(cellX + 1, cellZ), fx), Mathf.Lerp(Mark(cellX, cellZ + 1), Mark(cellX + 1, cellZ + 1), fx), fz);
                    // The noise hashes the texel's absolute grid position, so the grain stays put
                    // when the box moves. Brightness spans 48 to 63, from the top five bits
                    // halved.
                    uint noise = (uint)((x + low.x * TexelsPerCell) * 18397u ^ (z + low.y * TexelsPerCell) * 40903u);
                    noise = (noise ^ (noise >> 13)) * 1274126177u;
                    byte brightness = (byte)(48 + ((noise >> 27) / 2));
                    // Alpha under 0.10 is fully clear and over 0.72 fully opaque, with a smooth
                    // curve between; alpha 0.41 gives 127.
                    byte visibility = (byte)(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.10f, .72f, alpha)) * 255f);
                    // Green and blue sit 2 and 4 below red.
                    mask[z * maskWidth + x] = new Color32(brightness, (byte)(brightness - 2), (byte)(brightness - 4), visibility);
                }
                texture.SetPixels32(mask); texture.Apply();
            }

            /// <summary>
            /// The component creates its mesh, texture and material at runtime, so it destroys them
            /// with itself.
            /// </summary>
            private void OnDestroy() { if (mesh) Destroy(mesh); if (texture) Destroy(texture); if (material) Destroy(material); }
    }
}
