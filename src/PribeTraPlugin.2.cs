using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

[BepInPlugin(Id, "PribeTra", "0.1.2")]
public sealed class PribeTraPlugin : BaseUnityPlugin
{
    internal const string Id = "com.quabebex.pribetra";

    private void Awake()
    {
        // Assets are read relative to the folder holding the plugin assembly.
        var host = new FolderHost(Logger, Path.GetDirectoryName(Info.Location));
        // All patches share one Harmony instance keyed by the plugin Id.
        var harmony = new Harmony(Id);
        SurtlingBackpack.Apply(harmony, Config);
        SurtlingTools.Apply(Id, host);
        HandheldFlamethrower.Apply(harmony, host);
        Guns.Apply(harmony);
        Gun.Apply(harmony);
        CarriageControls.Apply(Id);
        MountedFlame.Register(host, new(), Plugin.StandardCarriage());
    }
}
