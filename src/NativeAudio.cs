using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>Plays and borrows the host game's own sound effect prefabs by name.</summary>
internal static class NativeAudio
{
    /// <summary>The clips of the named stock sound prefab; empty when the scene lacks it.</summary>
    internal static AudioClip[] GameAudio(string prefab) =>
        ZNetScene.instance?.GetPrefab(prefab)?.GetComponentsInChildren<ZSFX>(true).SelectMany(sfx => sfx.m_audioClips)
            .Where(clip => clip != null).ToArray() ?? [];

    /// <summary>Spawns the named stock sound at a point, at the given volume.</summary>
    internal static void Cue(string prefab, Vector3 at, float volume)
    {
        var source = ZNetScene.instance?.GetPrefab(prefab);
        if (source == null) return;
        var cue = Object.Instantiate(source, at, Quaternion.identity);
        foreach (var voice in cue.GetComponentsInChildren<AudioSource>(true)) voice.volume *= volume;
    }
}
