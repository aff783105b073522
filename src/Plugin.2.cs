using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class Plugin
    {
        internal const string PluginId = "solrenia.fieldartillery";
        internal const string Ballista = "solrenia_flint_ballista";
        internal const string Polybolos = "solrenia_bronze_polybolos";

        /// <summary>
        /// Returns a new instance on each call, so one gun can change its carriage without touching
        /// another's.
        /// </summary>
        internal static CarriageSpec StandardCarriage() => new() {
            WheelRadius = 0.56f, Wheel = new Vector3(0.91f, 0.56f, 0.1f),
            WheelModel = "wheel", HitchZ = -1.66f
        };
    }
}
