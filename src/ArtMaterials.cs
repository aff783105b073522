/*
 * Assigns a tiled texture to every shared material on the given parts' mesh renderers, choosing
 * wood-grain for names ending in _pine, _oak or _ash and surface-grit for all others. Textures are
 * read through the host from its textures folder on first use and reused from a static cache.
 * Wood, hemp and flint materials are also made matte and non-metallic.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal static class ArtMaterials
{
    /// <summary>
    /// An entry is added only after a successful decode, so a failed load is tried again on the
    /// next call.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Textures = new();

    public static void Apply(IModHost host, params Transform[] parts)
    {
        foreach (var part in parts)
            foreach (var surface in part.GetComponent<MeshRenderer>().sharedMaterials)
            {
                var name = surface.name;
                var wood = name.EndsWith("_pine", StringComparison.Ordinal) ||
                           name.EndsWith("_oak", StringComparison.Ordinal) ||
                           name.EndsWith("_ash", StringComparison.Ordinal);
                var textureName = wood ? "wood-grain" : "surface-grit";
                if (!Textures.TryGetValue(textureName, out var texture))
                {
                    // A mip chain is requested so the trilinear filtering set below has levels to
                    // blend; LoadImage replaces the 2x2 size with the PNG's own.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!ImageConversion.LoadImage(texture, host.ReadAsset("textures/" + textureName + ".png"),
                            true))
                        throw new FormatException("Cannot load " + textureName + " texture.");
                    texture.name = textureName;
                    texture.wrapMode = TextureWrapMode.Repeat;
                    texture.filterMode = FilterMode.Trilinear;
                    Textures.Add(textureName, texture);
                }
                // These are shared materials, so the change shows on every renderer that uses
                // them, not only on these parts.
                surface.mainTexture = texture;
                if (wood || name.EndsWith("_hemp", StringComparison.Ordinal) ||
                    name.EndsWith("_flint", StringComparison.Ordinal))
                {
                    if (surface.HasProperty("_Metallic")) surface.SetFloat("_Metallic", 0f);
                    if (surface.HasProperty("_Glossiness")) surface.SetFloat("_Glossiness", 0.14f);
                    if (surface.HasProperty("_Smoothness")) surface.SetFloat("_Smoothness", 0.14f);
                    if (surface.HasProperty("_MetallicGlossMap"))
                        surface.SetTexture("_MetallicGlossMap", null);
                    surface.DisableKeyword("_METALLICGLOSSMAP");
                }
            }
    }
}
