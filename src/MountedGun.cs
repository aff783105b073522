/*
 * Declares the plain data shapes that describe a mounted weapon. MountedGun gathers identity,
 * recipe, build callbacks and one spec object each for carriage, aiming, firing, projectile, heat,
 * feed and sound. AmmoSpec describes an ammo item and sits inside FeedSpec. Nothing validates
 * these fields, so the defaults given here apply wherever a definition leaves one unset.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal sealed class MountedGun
{
    public string Prefab, Keys, Name, Description, Icon, Station;
    /// <summary>
    /// This is a function, so the cost string is produced when it is read rather than fixed
    /// when the gun is defined.
    /// </summary>
    public Func<string> Cost;
    public Piece.PieceCategory Category;
    public Action<GunBuilder> Build;
    public Action<GameObject, GameObject> ConfigurePrefab;
    public Action<ObjectDB, Gun> BuildArt;
    public CarriageSpec Carriage;
    public TraverseSpec Traverse;
    public FireSpec Fire;
    public RoundSpec Round;
    public HeatSpec Heat;
    public FeedSpec Feed;
    public SoundSpec Sounds;
    /// <summary>
    /// Health defaults to 1000 and scale to 1 unless a definition sets them.
    /// </summary>
    public float Health = 1000f, Scale = 1f;
    public Dictionary<string, Color> Tints = new();
    /// <summary>
    /// When set, AmmoText describes the feed as fuel rather than ammo.
    /// </summary>
    public bool CoalFlame;
}
internal sealed class CarriageSpec { public float WheelRadius, HitchZ; public Vector3 Wheel; public string WheelModel; }
internal sealed class TraverseSpec { public float Up, Down, Side, Speed; }
internal sealed class FireSpec { public Func<float> RoundsPerMinute; public float Range, Spread, MovingSpread; }
/// <summary>
/// Damage is a function, so its value is read when called rather than fixed when the definition is
/// built.
/// </summary>
internal sealed class RoundSpec { public Func<float> Damage; public bool Blunt; public (float Damage, float Radius, float Push) Splash; public float Speed, Gravity = 9.8f, TracerLength = 2f, TracerWidth = 0.03f; public float PushForce; public Color Glow = new(0.85f, .58f, .27f); }
/// <summary>
/// The default thresholds rise in order: 300, 600, 800.
/// </summary>
internal sealed class HeatSpec { public float SteamFrom = 300f, BurnFrom = 600f, JamAt = 800f, CoolAfter = 3f, JamSeconds = 20f, CoolPerSecond = 25f; }
/// <summary>
/// RoundsPerItem above 1 makes descriptions state how many rounds each item loads. Most is reported
/// as the fuel limit for coal-fed mounts.
/// </summary>
internal sealed class FeedSpec { public AmmoSpec Item; public int Most, RoundsPerItem; }
internal sealed class AmmoSpec
{
    public string Prefab, Name, Description, Look, Model, Icon, Station;
    public Func<string> Cost;
    /// <summary>
    /// Batch defaults to 1, and ElementalAmmo sets it to 10 only for bolts.
    /// </summary>
    public float Weight; public int MaxStack, Batch = 1; public bool Stock;
}
internal sealed class SoundSpec { public string Shot, Tail; public int Voices = 2; public float MaxDistance = 60f; }
