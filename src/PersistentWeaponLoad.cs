/*
 * Keeps the round loaded into a reloadable projectile weapon in that weapon's own custom data, so
 * it is only used up by firing. Apply stores a setter for the player's loaded weapon and a
 * delegate to Attack.FindAmmo, then installs prefixes. SetWeaponLoaded moves one round from the
 * inventory into the chamber string, UpdateWeaponLoading restores the loaded state from it, the
 * ammo checks and UseAmmo answer from it, and ProjectileAttackTriggered clears it. Non-players and
 * weapons failing Handles run the game's code unchanged.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal static class PersistentWeaponLoad
{
    /// <summary>
    /// Stored as prefabName:quality:worldLevel; ChamberRound writes it and ReadChamber parses it.
    /// </summary>
    internal const string LoadedAmmo = "solrenia.fieldartillery.chamber.ammo";
    static Action<Player, ItemDrop.ItemData> setLoaded;
    static Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData> findAmmo;

    /// <summary>
    /// Must run before any patched method executes, because the prefixes call setLoaded and
    /// findAmmo.
    /// </summary>
    internal static void Apply(Harmony harmony, Action<Player, ItemDrop.ItemData> setWeaponLoaded)
    {
        setLoaded = setWeaponLoaded;
        findAmmo = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData>>(
            AccessTools.Method(typeof(Attack), "FindAmmo"));
        Patch(typeof(Player), nameof(Player.SetWeaponLoaded), nameof(ChamberRound));
        Patch(typeof(Player), "UpdateWeaponLoading", nameof(RestoreOrWait));
        Patch(typeof(Attack), nameof(Attack.HaveAmmo), nameof(UseChamberAtStart));
        Patch(typeof(Attack), nameof(Attack.EquipAmmoItem), nameof(UseChamberAtStart));
        Patch(typeof(Attack), nameof(Attack.UseAmmo), nameof(UseChamberAtTrigger));
        Patch(typeof(Attack), nameof(Attack.ProjectileAttackTriggered), nameof(SpendChamber));

        void Patch(Type type, string target, string prefix) => harmony.Patch(original: AccessTools.Method(type, target),
            prefix: new HarmonyMethod(typeof(PersistentWeaponLoad), prefix));
    }
    /// <summary>
    /// True only for projectile attacks that require reloading and name an ammo type.
    /// </summary>
    static bool Handles(ItemDrop.ItemData weapon) => weapon?.m_shared?.m_attack is { m_requiresReload: true } attack
        && attack.m_attackType == Attack.AttackType.Projectile
        && !string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType);

    /// <summary>
    /// Returns the ammo prefab, or null if the chamber is absent or malformed, has quality below 1
    /// or a negative world level, names an unknown prefab, or holds an ammo type that no longer
    /// matches. The out values may be partly parsed when null is returned.
    /// </summary>
    static ItemDrop ReadChamber(ItemDrop.ItemData weapon, out int quality, out int worldLevel)
    {
        quality = 1;
        worldLevel = 0;
        if (!weapon.m_customData.TryGetValue(LoadedAmmo, out var value) || !ObjectDB.instance) return null;
        var parts = value.Split(':');
        if (parts.Length != 3 || !int.TryParse(parts[1], out quality) || quality < 1
            || !int.TryParse(parts[2], out worldLevel) || worldLevel < 0) return null;
        var item = ObjectDB.instance.GetItemPrefab(parts[0])?.GetComponent<ItemDrop>();
        return item && item.m_itemData.m_shared.m_ammoType == weapon.m_shared.m_ammoType ? item : null;
    }

    /// <summary>
    /// Returning false skips the original SetWeaponLoaded. A weapon that already has a valid
    /// chamber runs the original without taking another round.
    /// </summary>
    static bool ChamberRound(Player __instance, ItemDrop.ItemData weapon)
    {
        if (!Handles(weapon)) return true;
        var inventory = __instance.GetInventory();
        if (__instance.GetCurrentWeapon() != weapon || !inventory.ContainsItem(weapon)) return false;
        if (ReadChamber(weapon, out _, out _)) return true;
        var ammo = findAmmo(__instance, weapon);
        // A round is written to the chamber only after one is actually removed from the inventory;
        // consumables are never chambered.
        if (ammo?.m_dropPrefab is not { } prefab || !prefab || ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            || !inventory.RemoveItem(ammo, 1)) return false;
        weapon.m_customData[LoadedAmmo] = $"{prefab.name}:{ammo.m_quality}:{ammo.m_worldLevel}";
        return true;
    }

    /// <summary>
    /// Returning false stops the original reload. A weapon already loaded with a chamber needs
    /// nothing, and a valid chamber marks it loaded. Otherwise any stale loaded weapon is cleared,
    /// and the original reload runs only if FindAmmo finds ammo.
    /// </summary>
    static bool RestoreOrWait(Player __instance, ItemDrop.ItemData weapon, ItemDrop.ItemData ___m_weaponLoaded)
    {
        if (!Handles(weapon)) return true;
        if (___m_weaponLoaded == weapon && weapon.m_customData.ContainsKey(LoadedAmmo)) return false;
        if (ReadChamber(weapon, out _, out _))
        {
            if (___m_weaponLoaded != weapon) setLoaded(__instance, weapon);
            return false;
        }
        if (___m_weaponLoaded is not null) setLoaded(__instance, null);
        return findAmmo(__instance, weapon) is not null;
    }

    /// <summary>
    /// Shared by HaveAmmo and EquipAmmoItem: a valid chamber reports success and skips the
    /// inventory lookup.
    /// </summary>
    static bool UseChamberAtStart(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
    {
        if (character is not Player || !Handles(weapon) || !ReadChamber(weapon, out _, out _)) return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// Supplies a one-item clone of the chambered ammo with its stored quality and world level
    /// instead of drawing from the inventory. With no valid chamber it reports no ammo and does not
    /// fall back to the inventory.
    /// </summary>
    static bool UseChamberAtTrigger(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, bool ___m_requiresReload,
        ref ItemDrop.ItemData ___m_ammoItem, ref ItemDrop.ItemData ammoItem, ref bool __result)
    {
        if (___m_character is not Player || !___m_requiresReload || !Handles(___m_weapon)) return true;
        var chamber = ReadChamber(___m_weapon, out var quality, out var worldLevel);
        ammoItem = chamber?.m_itemData.Clone();
        if (ammoItem is not null)
        {
            ammoItem.m_dropPrefab = chamber.gameObject;
            ammoItem.m_quality = quality;
            ammoItem.m_worldLevel = worldLevel;
            ammoItem.m_stack = 1;
        }
        ___m_ammoItem = ammoItem;
        __result = ammoItem is not null;
        return false;
    }

    /// <summary>
    /// Clears the chamber as the shot triggers, so the next UpdateWeaponLoading finds it empty and
    /// reloads.
    /// </summary>
    static void SpendChamber(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, bool ___m_requiresReload)
    {
        if (___m_character is Player && ___m_requiresReload && Handles(___m_weapon))
            ___m_weapon.m_customData.Remove(LoadedAmmo);
    }
}
