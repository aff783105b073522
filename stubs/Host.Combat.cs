// Stand-in for the host game's attack, projectile and area-of-effect types, written from this mod's callers:
// an attack takes ammo and fires its projectiles; projectiles fly, hit and spawn; an area damages what it covers.
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "", m_reloadAnimation = "";
    public GameObject m_attackProjectile;
    public float m_attackStamina, m_attackHitNoise, m_projectileAccuracyMin, m_burstInterval, m_damageMultiplier = 1f, m_projectileAccuracy = 10f, m_projectileVel = 10f, m_projectileVelMin = 2f;
    public float m_recoilPushback, m_reloadTime = 2f, m_staggerMultiplier = 1f;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public bool m_perBurstResourceUsage, m_requiresReload, m_skillAccuracy;
    public EffectList m_burstEffect = new EffectList();
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon, m_ammoItem;
    private int m_projectileBurstsFired;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// Projectile attacks fire here at once, while in the host game the shot comes later from the
    /// attack animation's trigger. Stamina is neither checked nor spent, and melee attack types do
    /// nothing but return true.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon;
        if (m_attackType == AttackType.Projectile && !HaveAmmo(character, weapon)) return false;
        if (m_requiresReload && character is Player player && !player.IsWeaponLoaded()) return false;
        // The first round is drawn as the attack starts; the shot then triggers.
        if (m_attackType == AttackType.Projectile && !UseAmmo(out _)) return false;
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered();
        return true;
    }

    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return null;
        var equipped = character.GetAmmoItem();
        if (equipped != null && character.GetInventory().ContainsItem(equipped) && equipped.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return equipped;
        return character.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_ammoType == weapon.m_shared.m_ammoType
            && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material));
    }
    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon) => string.IsNullOrEmpty(weapon.m_shared.m_ammoType) || FindAmmo(character, weapon) != null;
    public static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon)
    {
        var ammo = FindAmmo(character, weapon);
        return ammo != null && (character.IsItemEquiped(ammo) || character.EquipItem(ammo));
    }
    // Takes one round from the inventory; a weapon without ammo type uses none.
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        m_ammoItem = null; ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        var ammo = FindAmmo(m_character, m_weapon);
        if (ammo == null) return false;
        m_character.GetInventory().RemoveItem(ammo, 1);
        m_ammoItem = ammoItem = ammo;
        return true;
    }

    public void ProjectileAttackTriggered()
    {
        if (m_requiresReload && m_character is Player player) player.ResetLoadedWeapon();
        m_projectileBurstsFired = 0;
        // Every burst fires in this one call, so m_burstInterval is never read; the host game
        // spaces bursts by that interval.
        for (int burst = 0; burst < Math.Max(1, m_projectileBursts); burst++) FireProjectileBurst();
    }
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character.GetEyePoint();
        aimDir = m_character.GetAimDir(spawnPoint);
    }
    private void FireProjectileBurst()
    {
        // Later bursts draw their own round only when each burst uses resources.
        if (m_perBurstResourceUsage && m_projectileBurstsFired > 0 && !UseAmmo(out _)) return;
        m_projectileBurstsFired++;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        GameObject prefab = m_ammoItem?.m_shared.m_attack.m_attackProjectile ?? m_attackProjectile;
        if (prefab == null) return;
        for (int i = 0; i < Math.Max(1, m_projectiles); i++)
        {
            // Each shot flies straight along the aim at m_projectileVel. The stub ignores
            // m_projectileAccuracy and m_projectileVelMin, which the host game uses to scatter
            // direction and vary speed.
            var shot = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(aimDir));
            var hit = new HitData { m_damage = m_weapon.GetDamage(), m_pushForce = m_weapon.m_shared.m_attackForce, m_ranged = true, m_skill = m_weapon.m_shared.m_skillType };
            if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
            hit.m_damage.Modify(m_damageMultiplier);
            hit.SetAttacker(m_character);
            shot.GetComponent<Projectile>()?.Setup(m_character, aimDir * m_projectileVel, 0f, hit, m_weapon, m_ammoItem);
        }
    }
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_ttl = 4f, m_gravity, m_aoe, m_hitNoise;
    public bool m_hideOnHit, m_onlySpawnedProjectilesDealDamage, m_respawnItemOnHit, m_stayAfterHitDynamic, m_stayAfterHitStatic;
    public EffectList m_hitEffects = new EffectList(), m_hitWaterEffects = new EffectList();
    public GameObject m_spawnOnHit, m_visual;
    public bool m_spawnOnTtl;
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon, m_ammo;
    private bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_originalHitData = hitData; m_weapon = item; m_ammo = ammo;
        if (hitData != null) m_damage = hitData.m_damage;
    }
    public Vector3 GetVelocity() => m_vel;
    public Character GetOwner() => m_owner;

    public static GameObject FindHitObject(Collider collider)
    {
        var destructible = collider.GetComponentInParent<IDestructible>() as Component;
        return destructible != null ? destructible.gameObject : collider.gameObject;
    }

    // Flies under gravity; the first solid collider on the way is hit.
    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 step = m_vel * dt;
        var hits = Physics.RaycastAll(transform.position, step, step.magnitude, -1, QueryTriggerInteraction.Ignore)
            .Where(h => m_owner == null || !h.collider.transform.IsChildOf(m_owner.transform)).OrderBy(h => h.distance).ToArray();
        if (hits.Length > 0) { OnHit(hits[0].collider, hits[0].point); return; }
        transform.position += step;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            if (m_spawnOnTtl && m_spawnOnHit != null) Spawn(m_spawnOnHit, transform.position);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Only the hit collider's object takes damage. Unlike the host game, m_aoe never widens the
    /// hit to an area, and the stay-after-hit flags, m_hideOnHit, m_respawnItemOnHit and the water
    /// effects are never read.
    /// </summary>
    private void OnHit(Collider collider, Vector3 hitPoint)
    {
        m_didHit = true;
        transform.position = hitPoint;
        if (!m_onlySpawnedProjectilesDealDamage && FindHitObject(collider).GetComponent<IDestructible>() is { } target)
        {
            var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_hitCollider = collider, m_ranged = true };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null) Spawn(m_spawnOnHit, hitPoint);
        Destroy(gameObject);
    }

    private void Spawn(GameObject prefab, Vector3 at)
    {
        var spawned = Instantiate(prefab, at, Quaternion.identity);
        spawned.GetComponent<Aoe>()?.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
    }
}

public class Aoe : MonoBehaviour
{
    public string m_name = "";
    public HitData.DamageTypes m_damage, m_damagePerLevel;
    public float m_radius = 4f, m_ttl = 4f, m_hitInterval = 1f, m_activationDelay, m_attackForce, m_backstabBonus = 4f, m_groundLavaValue = -1f;
    public int m_maxTargetsFromCenter;
    public Collider m_useCollider;
    public string m_statusEffect = "";
    public bool m_useAttackSettings = true, m_hitOwner, m_hitFriendly = true, m_hitProps = true, m_hitTerrain = true, m_hitAfterTtl, m_ignorePVP, m_canRaiseSkill;
    public EffectList m_initiateEffect = new EffectList();
    public GameObject m_spawnOnHitTerrain;
    private Character m_owner;
    private float m_hitTimer, m_age;
    private readonly HashSet<GameObject> m_hitList = new HashSet<GameObject>();

    /// <summary>
    /// Only the owner is kept. The host game, with m_useAttackSettings on, also takes the area's
    /// damage and force from the passed hit data.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) => m_owner = owner;

    // Every hit interval, damages each target within the radius, for its time to live.
    private void Update()
    {
        float dt = Time.deltaTime;
        m_age += dt;
        if (m_age < m_activationDelay) return;
        if (m_ttl > 0f && m_age > m_ttl + m_activationDelay) { Destroy(gameObject); return; }
        // With a hit interval the targets are hit again each interval; without one, once each.
        if (m_hitInterval > 0f)
        {
            m_hitTimer -= dt;
            if (m_hitTimer > 0f) return;
            m_hitTimer = m_hitInterval;
            m_hitList.Clear();
        }
        foreach (var collider in Physics.OverlapSphere(transform.position, m_radius, -1, QueryTriggerInteraction.UseGlobal))
            if (!m_hitList.Contains(Projectile.FindHitObject(collider))) OnHit(collider, collider.ClosestPoint(transform.position));
    }

    /// <summary>
    /// Targets are not filtered by m_hitFriendly, m_hitProps, m_hitTerrain or PvP, and no status
    /// effect or backstab bonus applies, as they do in the host game's area.
    /// </summary>
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        var target = Projectile.FindHitObject(collider).GetComponent<IDestructible>();
        if (target == null) return false;
        if (target is Character c && c == m_owner && !m_hitOwner) return false;
        m_hitList.Add(((Component)target).gameObject);
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = (hitPoint - transform.position).normalized, m_hitCollider = collider, m_pushForce = m_attackForce };
        hit.SetAttacker(m_owner);
        target.Damage(hit);
        return true;
    }
}
