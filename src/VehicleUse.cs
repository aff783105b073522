using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>What manning or towing a gun does to the local player's other inputs, and its cues.</summary>
internal static class VehicleUse
{
    /// <summary>Other tools and weapons ignore input while the local player mans a gun.</summary>
    internal static bool InputBlocked() => Gun.Manned != null;

    /// <summary>The hitch sound when a carriage is hitched or released.</summary>
    internal static void HitchCue(Vagon wagon, bool hitched) =>
        NativeAudio.Cue(hitched ? "sfx_build_hammer_wood" : "sfx_build_hammer_metal", wagon.transform.position, 0.5f);
}
