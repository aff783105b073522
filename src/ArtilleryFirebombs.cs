/*
 * Adds two hand-thrown bombs cloned from the game's dynamite. Postfixes on ObjectDB.Awake,
 * ObjectDB.CopyOtherDB and ZNetScene.Awake build each item, its thrown projectile, its blast and
 * its scaled explosion effect once, then add the item and its workbench recipe to whichever
 * database is being set up. Every prefab built here collects in NetworkPrefabs, which is handed to
 * the host for scene registration. A prefix on Aoe.OnHit recognises these blasts by the name set
 * on them and lets them hit only uncovered, untamed, non-player enemies of the thrower.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static BaseAI;
using static ObjectDB;
using static ZNetScene;

namespace Solrenia.FieldArtillery;

/// <summary>Two earth-proof area bombs thrown by hand, nicknamed by their fuels.</summary>
internal static class ArtilleryFirebombs
{
    /// <summary>
    /// The constructor order is id, name, radius, fire, blunt, push, weight, stamina, station level
    /// and cost. The resin bomb has a 4 m radius, 35 fire, 10 blunt and 55 push at workbench level
    /// 1. The flint bomb has 6 m, 75 fire, 20 blunt and 80 push at level 2.
    /// </summary>
    private static readonly Firebomb[] Roster =
    [
        new(ResinFirebomb, "Resin Firebomb", 4f, 35f, 10f, 55f, 0.35f, 10f, 1, [("Resin", 3), ("Stone", 2)]),
        new(FlintFirebomb, "Flint Firebomb", 6f, 75f, 20f, 80f, 0.55f, 14f, 2, [("Resin", 5), ("Flint", 2), ("Coal", 2)])
    ];

    /// <summary>
    /// Each blast's Aoe.m_name is set to these ids, which is how FilterBlastTarget tells these
    /// blasts apart from every other Aoe; the flint id also selects the alternate model.
    /// </summary>
    private const string ResinFirebomb = "solrenia_resin_firebomb";
    private const string FlintFirebomb = "solrenia_flint_firebomb";
    private static Transform? holder;
    private static IModHost host = null!;
    /// <summary>
    /// Each built item is cached by id, so repeated registration reuses the same prefab instead of
    /// cloning it again.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Items = [];
    private static readonly List<GameObject> NetworkPrefabs = [];
    private static int coverMask;

    internal static void Apply(Harmony harmony, IModHost modHost)
    {
        host = modHost;
        coverMask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
        foreach (string method in new[] { "Awake", "CopyOtherDB" })
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), method),
                postfix: new HarmonyMethod(typeof(ArtilleryFirebombs), nameof(RegisterItems)));
        harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
            postfix: new HarmonyMethod(typeof(ArtilleryFirebombs), nameof(RegisterScene)));
        harmony.Patch(AccessTools.Method(typeof(Aoe), nameof(Aoe.OnHit)),
            prefix: new HarmonyMethod(typeof(ArtilleryFirebombs), nameof(FilterBlastTarget)));
    }

    /// <summary>
    /// When an ObjectDB already exists, its items are registered first so NetworkPrefabs is filled
    /// before it is handed to the scene.
    /// </summary>
    private static void RegisterScene(ZNetScene __instance)
    {
        if (ObjectDB.instance != null)
            RegisterItems(ObjectDB.instance);
        host.AddPrefabs(__instance, NetworkPrefabs);
    }

    private static void RegisterItems(ObjectDB __instance)
    {
        // Without the hammer's piece table or the dynamite template, nothing is built or
        // registered, and a later call tries again.
        ItemDrop? hammer = __instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>();
        GameObject? template = __instance.GetItemPrefab("BombDynamite");
        if (hammer == null || template == null) return;
        List<GameObject> pieces = hammer.m_itemData.m_shared.m_buildPieces.m_pieces;
        foreach (Firebomb spec in Roster)
        {
            if (!Items.TryGetValue(spec.Id, out GameObject? item))
            {
                item = BuildItem(__instance, template, spec);
                Items.Add(spec.Id, item);
                NetworkPrefabs.Add(item);
            }

            // The Contains check keeps repeated calls on the same database from listing the item
            // twice.
            if (!__instance.m_items.Contains(item)) __instance.m_items.Add(item);
            ItemRegistration.RegisterRecipe(__instance, item, "piece_workbench", spec.Cost, pieces, spec.StationLevel);
        }
        ItemRegistration.Refresh(__instance);
        if (ZNetScene.instance != null) host.AddPrefabs(ZNetScene.instance, NetworkPrefabs);
    }

    /// <summary>
    /// Turns a dynamite clone into a named firebomb. Its own damage is cleared so all harm comes
    /// from the blast, and its attack is replaced by a clone whose projectile comes from
    /// BuildThrow.
    /// </summary>
    private static GameObject BuildItem(ObjectDB db, GameObject template, Firebomb spec)
    {
        GameObject item = ItemRegistration.CloneItem(template, spec.Id, out ItemDrop.ItemData.SharedData shared);
        shared.m_name = spec.Name;
        // The radius prints with no decimals, so 4 gives "4 m". The damage figures pass through
        // ShotPresentation.WeaponDamage and print with at most one decimal.
        shared.m_description = string.Format(
            "Bursts on impact. The {0:0} m blast deals {1:0.#} fire and {2:0.#} blunt damage to enemies. Terrain and buildings are safe.",
            spec.Radius,
            ShotPresentation.WeaponDamage(spec.Fire),
            ShotPresentation.WeaponDamage(spec.Blunt));
        shared.m_maxQuality = 1;
        shared.m_maxStackSize = 10;
        shared.m_weight = spec.Weight;
        shared.m_damages = new();
        shared.m_damagesPerLevel = new();
        shared.m_attackForce = 0;
        shared.m_attackStatusEffect = null;
        shared.m_backstabBonus = 1;
        shared.m_attack = shared.m_attack.Clone();
        shared.m_attack.m_attackStamina = spec.Stamina;
        shared.m_attack.m_projectileVel = 13;
        shared.m_attack.m_projectileVelMin = 13;
        shared.m_attack.m_attackProjectile = BuildThrow(db, shared.m_attack.m_attackProjectile, spec);
        shared.m_icons = [Files.PrefabIcon(host, spec.Id, shared.m_icons.FirstOrDefault())];
        Transform attach = item.transform.Find("attach") ?? item.transform;
        ArtilleryFirebombArt.ReplaceModel(db, item.transform, attach, spec.Id, spec.Id == FlintFirebomb);
        return item;
    }

    private static GameObject BuildThrow(ObjectDB db, GameObject template, Firebomb spec)
    {
        // Objects under an inactive parent stay inactive in the hierarchy, so these templates do
        // not run as live scene objects.
        if (holder == null)
        {
            GameObject holderObject = new("Gunnr firebomb prefabs");
            holderObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holderObject);
            holder = holderObject.transform;
        }

        GameObject thrown = UnityEngine.Object.Instantiate(template, holder, false);
        thrown.name = spec.Id + "_projectile";
        var projectile = thrown.GetComponent<Projectile>();
        GameObject blastObject = UnityEngine.Object.Instantiate(projectile.m_spawnOnHit, holder, false);
        blastObject.name = spec.Id + "_blast";
        var blast = blastObject.GetComponent<Aoe>();
        // FilterBlastTarget relies on this name to pick out these blasts.
        blast.m_name = spec.Id;
        blast.m_useAttackSettings = false;
        blast.m_damage = new HitData.DamageTypes { m_fire = spec.Fire, m_blunt = spec.Blunt };
        blast.m_damagePerLevel = new();
        blast.m_attackForce = spec.Push;
        blast.m_backstabBonus = 1;
        blast.m_statusEffect = "";
        blast.m_canRaiseSkill = false;
        blast.m_hitOwner = false;
        blast.m_hitFriendly = false;
        blast.m_ignorePVP = true;
        blast.m_hitProps = false;
        blast.m_hitTerrain = false;
        blast.m_spawnOnHitTerrain = null;
        blast.m_groundLavaValue = -1;
        blast.m_radius = spec.Radius;
        blast.m_maxTargetsFromCenter = 0;
        blast.m_useCollider = null;
        blast.m_hitAfterTtl = false;
        blast.m_activationDelay = 0;
        blast.m_hitInterval = 0;
        blast.m_ttl = .5f;
        WidenBlastEffect(blast, spec);
        projectile.m_visual = ArtilleryFirebombArt.ReplaceModel(
            db, thrown.transform, thrown.transform, spec.Id, spec.Id == FlintFirebomb);
        projectile.m_gravity = 20;
        projectile.m_ttl = 12;
        // With spawnOnTtl off, a bomb that flies its full 12 seconds without touching anything
        // disappears without a blast.
        projectile.m_spawnOnTtl = false;
        projectile.m_stayAfterHitStatic = false;
        projectile.m_stayAfterHitDynamic = false;
        projectile.m_hitEffects = new();
        projectile.m_hitWaterEffects = new();
        projectile.m_spawnOnHit = blastObject;
        projectile.m_onlySpawnedProjectilesDealDamage = true;
        NetworkPrefabs.Add(thrown);
        NetworkPrefabs.Add(blastObject);
        return thrown;
    }

    /// <summary>
    /// Only entries whose prefab is named fx_dynamite_explosion are replaced, each by a copy scaled
    /// by radius over 4. That gives 1x for the 4 m resin bomb and 1.5x for the 6 m flint bomb;
    /// other entries are kept as they were.
    /// </summary>
    private static void WidenBlastEffect(Aoe blast, Firebomb spec)
    {
        EffectList.EffectData[] effects = [.. blast.m_initiateEffect.m_effectPrefabs];
        for (int i = 0; i < effects.Length; i++)
        {
            EffectList.EffectData effect = effects[i];
            if (effect.m_prefab == null || effect.m_prefab.name != "fx_dynamite_explosion") continue;
            GameObject copy = UnityEngine.Object.Instantiate(effect.m_prefab, holder, false);
            copy.name = spec.Id + "_explosion_fx";
            copy.transform.localScale *= spec.Radius / 4;
            foreach (ParticleSystem particle in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particle.main;
                // Hierarchy scaling makes the particles follow the enlarged transform scale.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            effects[i] = new() { m_enabled = effect.m_enabled, m_prefab = copy };
            NetworkPrefabs.Add(copy);
        }
        blast.m_initiateEffect = new() { m_effectPrefabs = effects };
    }

    /// <summary>
    /// This is a Harmony prefix: returning true runs the normal hit, and returning false skips it
    /// with __result false. Other Aoes pass straight through. A firebomb blast hits only a
    /// non-player, untamed Character that is an enemy of a known owner and has no cover-layer
    /// collider between it and a point just above the blast. Anything else, structures included, is
    /// ignored.
    /// </summary>
    private static bool FilterBlastTarget(Aoe __instance, Collider collider,
        Character ___m_owner, ref bool __result)
    {
        if (__instance.m_name is not ResinFirebomb and not FlintFirebomb) return true;
        var target = Projectile.FindHitObject(collider).GetComponent<Character>();
        if (___m_owner != null && target != null && !target.IsPlayer() && !target.IsTamed() && IsEnemy(___m_owner, target) &&
            !Physics.Linecast(__instance.transform.position + Vector3.up * .18f,
                target.GetCenterPoint(), coverMask, QueryTriggerInteraction.Ignore))
            return true;
        __result = false;
        return false;
    }

    private sealed class Firebomb(string id, string name, float radius, float fire, float blunt,
        float push, float weight, float stamina, int stationLevel,
        (string Item, int Amount)[] cost)
    {
        internal readonly string Id = id;
        internal readonly string Name = name;
        internal readonly float Radius = radius;
        internal readonly float Fire = fire;
        internal readonly float Blunt = blunt;
        internal readonly float Push = push;
        internal readonly float Weight = weight;
        internal readonly float Stamina = stamina;
        internal readonly int StationLevel = stationLevel;
        internal readonly (string Item, int Amount)[] Cost = cost;
    }
}
