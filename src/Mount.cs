using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using ZNetView = global::ZNetView;

namespace Solrenia.FieldArtillery
{
    internal sealed class MountedGun
    {
        public string Prefab, Keys, Name, Description, Icon, Station;
        /// <summary>
        /// This is a function, so the cost string is produced when it is read rather than fixed
        /// when the gun is defined.
        /// </summary>
        public Func<string> Cost;
        public Piece.PieceCategory Category; public float Health = 1000f, Scale = 1f;
        public Action<GunBuilder> Build;
        public Action<GameObject, GameObject> ConfigurePrefab;
        public Action<ObjectDB, Gun> BuildArt;
        public CarriageSpec Carriage; public TraverseSpec Traverse;
        public FireSpec Fire; public RoundSpec Round; public HeatSpec Heat; public FeedSpec Feed;
        public SoundSpec Sounds; public bool CoalFlame;
        /// <summary>
        /// Starts empty rather than null, so entries can be added without a check.
        /// </summary>
        public Dictionary<string, Color> Tints = new();
    }

    internal sealed class CarriageSpec
    {
        public float WheelRadius, HitchZ;
        public Vector3 Wheel; public string WheelModel;
    }

    internal sealed class TraverseSpec
    {
        public float Up, Down, Side, Speed;
    }

    internal sealed class FireSpec
    {
        public Func<float> RoundsPerMinute;
        public float Range, Spread, MovingSpread;
    }

    internal sealed class RoundSpec
    {
        public Func<float> Damage;
        public bool Blunt;
        public (float Damage, float Radius, float Knockdown) Splash;
        public float Speed, Gravity = 9.8f, PushForce;
        public float TracerLength = 2f, TracerWidth = 0.03f;
        public Color Glow = new(0.85f, 0.58f, 0.27f);
    }

    internal sealed class HeatSpec
    {
        /// <summary>
        /// The defaults rise in order: steam at 300, burning at 600, jam at 800.
        /// </summary>
        public float SteamFrom = 300f, BurnFrom = 600f, JamAt = 800f, CoolAfter = 3f;
        public float JamSeconds = 20f, CoolPerSecond = 25f;
    }

    internal sealed class FeedSpec
    {
        /// <summary>
        /// A RoundsPerItem above 1 makes the descriptions say that each pack loads that many
        /// rounds. For coal-fired guns, Most is shown as the fuel capacity.
        /// </summary>
        public AmmoSpec Item; public int Most, RoundsPerItem;
    }

    internal sealed class AmmoSpec
    {
        public string Prefab, Name, Description, Look, Model, Icon, Station;
        public Func<string> Cost;
        public float Weight;
        public int MaxStack, Batch = 1;
        public bool Stock;
    }

    internal sealed class SoundSpec
    {
        public string Shot, Tail;
        public int Voices = 2; public float MaxDistance = 60f;
    }

}
