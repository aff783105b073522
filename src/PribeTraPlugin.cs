/*
 * Entry point that creates one file host for the plugin's folder and one Harmony instance, then
 * passes them to each feature's Apply or Register in turn.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

[BepInPlugin(Id, "PribeTra", "0.1.5")]
public sealed class PribeTraPlugin : BaseUnityPlugin
{
    internal const string Id = "com.quabebex.pribetra";
    void Awake()
    {
        // Assets are read relative to the folder holding the plugin assembly.
        var host = new FolderHost(Logger, System.IO.Path.GetDirectoryName(Info.Location));
        // All patches share one Harmony instance keyed by the plugin Id.
        var harmony = new Harmony(Id);
        SurtlingBackpack.Apply(harmony, Config);
        SurtlingTools.Apply(Id, host);
        HandheldFlamethrower.Apply(harmony, host);
        Guns.Apply(harmony);
        Gun.Apply(harmony);
        CarriageControls.Apply(Id);
        MountedFlame.Register(host, new System.Collections.Generic.Dictionary<string, Color>(), Plugin.StandardCarriage());
        var tints = new System.Collections.Generic.Dictionary<string, Color>();
        IronCannon.Register(host, tints, Piece.PieceCategory.Crafting);
        LateArsenal.Register(host, tints, Piece.PieceCategory.Crafting);
        ElementalAmmo.Register(host);
        BallistaBolts.Register(host);
        ArtilleryFirebombs.Apply(harmony, host);
        HandheldArsenal.Apply(Id, host);
    }
}
