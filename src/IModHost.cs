using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// What a feature needs from the plugin that loads it: its log, the assets in its folder and a way
/// to add network prefabs to the scene.
/// </summary>
internal interface IModHost
{
    ManualLogSource Log { get; }
    byte[] ReadAsset(string path);
    bool HasAsset(string path);
    void AddPrefabs(ZNetScene scene, params IEnumerable<GameObject> prefabs);
}
