/*
 * Keeps drum crossbows firing for the local player while the attack is held. Apply binds
 * Player.TakeInput and Attack.FireProjectileBurst as delegates and patches three methods. Begin
 * runs after a projectile attack fires and records the attack and weapon when the weapon has
 * rounds left and firing can continue. Continue runs after each Player.Update and fires one more
 * burst every Interval seconds, dropping the record once conditions fail, rounds run out or a
 * burst uses none. AllowNativeAttack stops the game from starting another primary attack while
 * that record can continue.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal static class HandheldAutomaticCrossbow
{
    internal const string FlintId = "solrenia_flint_drum_crossbow";
    internal const string BronzeId = "solrenia_bronze_drum_crossbow";
    internal const string IronId = "solrenia_blackmetal_drum_crossbow";
    internal const string FlintArt = "flint-drum-crossbow";
    internal const string BronzeArt = "bronze-drum-crossbow";
    internal const string IronArt = "iron-drum-crossbow";
    internal const int Capacity = 100;
    /// <summary>
    /// Seconds between continued bolts.
    /// </summary>
    private const double Interval = 0.10;
    /// <summary>
    /// At most one record per player; weak keys do not keep a player object alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, Firing> Active = new();
    /// <summary>
    /// Reads the character's private attack-hold flag.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, bool> AttackHeld =
        AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
    private static System.Func<Player, bool> takeInput;
    private static System.Action<Attack> fire;

    internal static void Apply(Harmony harmony)
    {
        takeInput = AccessTools.MethodDelegate<System.Func<Player, bool>>(AccessTools.DeclaredMethod(typeof(Player), "TakeInput"));
        fire = AccessTools.MethodDelegate<System.Action<Attack>>(AccessTools.DeclaredMethod(typeof(Attack), "FireProjectileBurst"));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Attack), "ProjectileAttackTriggered"),
            postfix: new(typeof(HandheldAutomaticCrossbow), nameof(Begin)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Player), "Update"),
            postfix: new(typeof(HandheldAutomaticCrossbow), nameof(Continue)));
        harmony.Patch(AccessTools.Method(typeof(Humanoid), "StartAttack"),
            prefix: new(typeof(HandheldAutomaticCrossbow), nameof(AllowNativeAttack)));
    }

    internal static bool UsesDrum(string id) => id is FlintId or BronzeId or IronId;
    internal static bool IsDrumModel(string art) => art is FlintArt or BronzeArt or IronArt;
    private static void Begin(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
    {
        if (___m_character is not Player player || player != Player.m_localPlayer
            || !UsesDrum(___m_weapon?.m_dropPrefab?.name)
            || HandheldArsenal.RoundsRemaining(___m_weapon) == 0) return;
        // The old record is removed first because ConditionalWeakTable.Add throws on an existing
        // key.
        Active.Remove(player);
        if (CanContinue(player, ___m_weapon))
            Active.Add(player, new(__instance, ___m_weapon));
    }

    /// <summary>
    /// As a Harmony prefix, false skips StartAttack: secondary attacks always pass, and primary
    /// ones are blocked only while an active record can continue.
    /// </summary>
    private static bool AllowNativeAttack(Humanoid __instance, bool secondaryAttack) =>
        secondaryAttack || __instance is not Player player || !Active.TryGetValue(player, out var active)
        || !CanContinue(player, active.Weapon);

    /// <summary>
    /// Every condition must hold, including the weapon still being the one recorded and the game's
    /// own TakeInput check.
    /// </summary>
    private static bool CanContinue(Player player, ItemDrop.ItemData weapon) => AttackHeld(player)
        && player.GetCurrentWeapon() == weapon && player.IsWeaponLoaded() && !player.IsDead()
        && !player.IsStaggering() && !player.IsBlocking() && !player.InDodge()
        && !player.InMinorAction() && takeInput(player);

    private static void Continue(Player __instance)
    {
        if (!Active.TryGetValue(__instance, out var firing)) return;
        if (!CanContinue(__instance, firing.Weapon)) { Active.Remove(__instance); return; }
        double now = Time.timeAsDouble;
        if (now < firing.NextBolt) return;
        int rounds = HandheldArsenal.RoundsRemaining(firing.Weapon);
        fire(firing.Attack);
        int remaining = HandheldArsenal.RoundsRemaining(firing.Weapon);
        // A burst that used no round also ends the stream; otherwise the next bolt keeps the
        // steady cadence but, after a stall, waits at least 0.05 s, so NextBolt 10.0 at now 10.3
        // becomes 10.35.
        if (remaining == 0 || remaining == rounds) Active.Remove(__instance);
        else firing.NextBolt = System.Math.Max(firing.NextBolt + Interval, now + 0.05);
    }

    private sealed class Firing(Attack attack, ItemDrop.ItemData weapon)
    {
        internal readonly Attack Attack = attack;
        internal readonly ItemDrop.ItemData Weapon = weapon;
        /// <summary>
        /// The first continued bolt follows one Interval after Begin records the attack.
        /// </summary>
        internal double NextBolt = Time.timeAsDouble + Interval;
    }
}
