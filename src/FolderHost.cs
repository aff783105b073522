/*
 * Implements the mod host over a plain folder: asset paths are combined with that folder and read
 * straight from disk, and prefabs are registered into a ZNetScene's prefab list and, for the live
 * scene, its name-hash lookup.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal sealed class FolderHost : IModHost
{
    /// <summary>
    /// Harmony accessor for the scene's non-public dictionary that maps a name hash to a prefab.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> KnownPrefabs =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

    private readonly ManualLogSource log;
    private readonly string directory;

    public FolderHost(ManualLogSource log, string directory)
    {
        this.log = log;
        this.directory = directory;
    }

    public ManualLogSource Log => log;

    public byte[] ReadAsset(string path) => File.ReadAllBytes(Path.Combine(directory, path));

    public bool HasAsset(string path) => File.Exists(Path.Combine(directory, path));

    public void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs)
    {
        foreach (var prefab in prefabs)
        {
            if (prefab == null) continue;
            var hash = prefab.name.GetStableHashCode();
            // Any other prefab with the same name is dropped so the new one replaces it, and the
            // same instance is never added twice.
            scene.m_prefabs.RemoveAll(existing => existing != null && existing != prefab &&
                                                 existing.name == prefab.name);
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            // Only the live scene's table is patched, keyed by the stable hash of the name, so
            // hash lookups return this prefab.
            if (scene == ZNetScene.instance) KnownPrefabs(scene)[hash] = prefab;
        }
    }
}
