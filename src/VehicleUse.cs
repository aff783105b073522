using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>What manning or towing a gun does to the local player's other inputs, and its cues.</summary>
internal static class VehicleUse
{
    /// <summary>
    /// True while one of the host's input-taking screens has the keys (chat, the console, a text
    /// input, the pause menu), so no gun, tool or key acts on what is typed there.
    /// </summary>
    internal static bool InputBlocked() =>
        (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible();

    /// <summary>The hitch sound when a carriage is hitched or released.</summary>
    internal static void HitchCue(Vagon wagon, bool hitched) =>
        NativeAudio.Cue(hitched ? "sfx_build_hammer_wood" : "sfx_build_hammer_metal", wagon.transform.position, 0.5f);
}
