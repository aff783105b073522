/*
 * Draws a translucent ash layer over the heightmap samples whose paint-mask pixel
 * HandheldFlameScorch.IsAsh accepts. Refresh scans the mask for the bounding box of ash samples,
 * then creates or reuses one HandheldAshSurface child per heightmap, or hides it when there is no
 * terrain compiler, no mask or no ash. Render rebuilds a grid mesh that follows terrain height
 * over that box and a texture whose alpha fades from ash to bare ground with noisy grey shading.
 * The component creates its mesh, material and texture and destroys them itself.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrenia.FieldArtillery;

internal sealed class HandheldAshSurface : MonoBehaviour
{
    /// <summary>
    /// Texels per heightmap cell along each axis; a span of n cells gets n * 5 + 1 texels.
    /// </summary>
    private const int TexelsPerCell = 5;

    private Mesh mesh;
    private Material material;
    private Texture2D texture;

    internal static void Refresh(Heightmap __instance)
    {
        // Distant LOD heightmaps and runs with no graphics device get no overlay.
        if (__instance.IsDistantLod || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            return;
        var surface = __instance.GetComponentInChildren<HandheldAshSurface>(true);
        if (!TerrainComp.FindTerrainCompiler(__instance.transform.position) || !__instance.GetPaintMask())
        {
            if (surface) surface.gameObject.SetActive(false);
            return;
        }
        // The mask is read as rows of m_width + 1 pixels, one per height sample.
        int pitch = __instance.m_width + 1;
        var mask = __instance.GetPaintMask().GetPixels32();
        var low = new Vector2Int(pitch, pitch);
        var high = new Vector2Int(-1, -1);
        for (int z = 0; z < pitch; z++)
            for (int x = 0; x < pitch; x++)
                if (HandheldFlameScorch.IsAsh(mask[z * pitch + x]))
                { low = Vector2Int.Min(low, new(x, z)); high = Vector2Int.Max(high, new(x, z)); }
        // high.x stays -1 only when no sample is ash.
        if (high.x < 0)
        {
            if (surface) surface.gameObject.SetActive(false);
            return;
        }
        if (!surface)
        {
            surface = new GameObject("Black Forest ash")
            {layer = __instance.gameObject.layer}.AddComponent<HandheldAshSurface>();
            surface.transform.SetParent(__instance.transform, false);
        }
        surface.gameObject.SetActive(true);
        // Widens the box by one sample on each side, clamped to the mask, so the fade can reach
        // bare ground; ash only at (0,0) gives low (0,0) and high (1,1), a one-cell mesh.
        low = Vector2Int.Max(Vector2Int.zero, low - Vector2Int.one);
        high = Vector2Int.Min(new(pitch - 1, pitch - 1), high + Vector2Int.one);
        surface.Render(__instance, mask, pitch, low, high);
    }

    private void Render(Heightmap heightmap, Color32[] colors, int pitch,
        Vector2Int low, Vector2Int high)
    {
        // Material setup runs once; if the Standard shader is missing, Sprites/Default is used and
        // the blend settings are skipped.
        if (!mesh)
        {
            mesh = new() { name = "Black Forest ash surface" };
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            var shader = Shader.Find("Standard");
            material = new(shader ? shader : Shader.Find("Sprites/Default"));
            if (shader)
            {
                material.SetFloat("_Mode", 2);
                material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.EnableKeyword("_ALPHABLEND_ON");
                material.SetFloat("_Glossiness", 0);
                material.SetOverrideTag("RenderType", "Transparent");
                // Queue 2990 sits just below Unity's Transparent queue (3000), so the ash draws
                // before ordinary transparent objects.
                material.renderQueue = 2990;
            }
            renderer.sharedMaterial = material;
        }
        // The mesh covers the cells between low and high, so each row has one more vertex than
        // cells.
        int meshWidth = high.x - low.x, meshDepth = high.y - low.y;
        int vertexPitch = meshWidth + 1;
        var vertices = new List<Vector3>(vertexPitch * (meshDepth + 1));
        var uvs = new List<Vector2>(vertices.Capacity);
        var triangles = new List<int>(meshWidth * meshDepth * 6);
        float half = heightmap.m_width * 0.5f;
        for (int z = 0; z <= meshDepth; z++)
            for (int x = 0; x <= meshWidth; x++)
            {
                int sourceX = x + low.x, sourceZ = z + low.y;
                // Vertices are centred on the heightmap, so with m_width 64 and m_scale 1 sample 0
                // lies at -32; the 0.022 lift keeps the layer above the terrain surface.
                vertices.Add(new((sourceX - half) * heightmap.m_scale, heightmap.GetHeight(sourceX, sourceZ) + 0.022f,
                    (sourceZ - half) * heightmap.m_scale));
                uvs.Add(new((float)x / meshWidth, (float)z / meshDepth));
                // The last row and column have no cell beyond them, so they add vertices only.
                if (x == meshWidth || z == meshDepth) continue;
                int cell = z * vertexPitch + x;
                // Two triangles per cell, sharing the diagonal from cell + 1 to cell +
                // vertexPitch.
                triangles.Add(cell); triangles.Add(cell + vertexPitch); triangles.Add(cell + 1);
                triangles.Add(cell + 1); triangles.Add(cell + vertexPitch); triangles.Add(cell + vertexPitch + 1);
            }
        mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals();

        int width = meshWidth * TexelsPerCell + 1, height = meshDepth * TexelsPerCell + 1;
        // The texture is rebuilt only when the box size changes; the old one is destroyed first.
        if (!texture || texture.width != width || texture.height != height)
        {
            if (texture) Destroy(texture);
            texture = new(width, height, TextureFormat.RGBA32, true)
            {name = "Black Forest ash mask", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp};
            material.mainTexture = texture;
        }
        // Samples outside the mask count as bare ground, so the bilinear lookup below can read
        // past the edges.
        float Mark(int x, int z) => x >= 0 && z >= 0 && x < pitch && z < pitch
            && HandheldFlameScorch.IsAsh(colors[z * pitch + x]) ? 1 : 0;
        var pixels = new Color32[width * height];
        for (int z = 0; z < height; z++)
            for (int x = 0; x < width; x++)
            {
                // Texel x maps to sample low.x + x / 5, the vertex it lies on, so texel 0 lies on the
                // first sample, and fade blends the four surrounding marks.
                float sourceX = low.x + x / (float)TexelsPerCell;
                float sourceZ = low.y + z / (float)TexelsPerCell;
                int cellX = Mathf.FloorToInt(sourceX), cellZ = Mathf.FloorToInt(sourceZ);
                float fade = Mathf.Lerp(Mathf.Lerp(Mark(cellX, cellZ), Mark(cellX + 1, cellZ), sourceX - cellX),
                    Mathf.Lerp(Mark(cellX, cellZ + 1), Mark(cellX + 1, cellZ + 1), sourceX - cellX), sourceZ - cellZ);
                // The hash uses absolute texel coordinates, so the grain stays put when the box
                // moves; its top five bits halved give grey values 48 to 63.
                uint noise = (uint)((x + low.x * TexelsPerCell) * 18397 ^ (z + low.y * TexelsPerCell) * 40903);
                noise = (noise ^ noise >> 13) * 1274126177u;
                byte grey = (byte)(48 + (noise >> 27) / 2);
                // Fade at or below 0.1 is fully clear, at or above 0.72 fully opaque, with a
                // smooth ramp between.
                byte alpha = (byte)(Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.1f, 0.72f, fade)) * 255);
                pixels[z * width + x] = new(grey, (byte)(grey - 2), (byte)(grey - 4), alpha);
            }
        texture.SetPixels32(pixels); texture.Apply();
    }

    /// <summary>
    /// Frees the mesh, texture and material this component created at runtime.
    /// </summary>
    private void OnDestroy()
    {
        if (mesh) Destroy(mesh);
        if (texture) Destroy(texture);
        if (material) Destroy(material);
    }
}
