// Stand-in for the host game's characters, combat and projectile types, written from this mod's callers:
// plain data and the small real behaviours (health, damage sums, equipment, ammo) the mod relies on.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
    [Serializable] public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }
    [Flags] public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public DamageTypes Clone() => this;
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public int m_toolTier;
    public bool m_blockable, m_dodgeable, m_ranged;
    public HitType m_hitType;
    public Collider m_hitCollider;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;
    public string m_statusEffect;
    public int m_statusEffectHash;
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    internal static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    public bool m_tamed;
    protected ZNetView m_nview;
    protected bool m_attackHold;
    // Every hit this character took, latest last.
    public readonly List<HitData> m_hits = new List<HitData>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public ZDO GetZDO() => m_nview?.GetZDO();
    public bool IsValid() => m_nview != null && m_nview.IsValid();
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_health <= 0f;
    /// <summary>
    /// Height is fixed at 1.8 in this stub, whereas the game measures it from the character's
    /// collider.
    /// </summary>
    public float GetHeight() => 1.8f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * GetHeight() * 0.5f;
    /// <summary>
    /// The eye point is a fixed 1.6 above the feet here, whereas the game uses the character's eye
    /// transform.
    /// </summary>
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public virtual Vector3 GetAimDir(Vector3 fromPoint) => transform.forward;
    public GameObject GetVisual() => gameObject;
    public bool CanMove() => !IsDead();
    public bool IsStaggering() => false;
    public bool InDodge() => false;
    public bool IsBlocking() => false;
    public bool IsEncumbered() => false;
    public bool IsTeleporting() => false;
    public bool IsAttached() => false;
    public bool InMinorAction() => false;
    public bool IsPVPEnabled() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    // Takes the hit's total damage off the health.
    public void Damage(HitData hit)
    {
        m_hits.Add(hit);
        // Health drops by the raw total in this stub, unlike the game, where damage goes through
        // the character's owner and its resistances and blocking before health falls.
        m_health -= hit.GetTotalDamage();
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_ammoItem;
    private ItemDrop.ItemData m_shoulderItem, m_utilityItem;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    // Each live character gets its own inventory; a copy must not share its prefab's.
    protected override void Awake() { base.Awake(); m_inventory = new Inventory("Inventory", null, 8, 4); }
    public Attack m_currentAttack;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_ammoItem || item == m_shoulderItem || item == m_utilityItem);
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Ammo: m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; WearModel(item); break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            // Every other item type takes the right hand in this stub, unlike the game, which puts
            // some types, such as shields, in the left hand.
            default: if (m_rightItem != null) m_rightItem.m_equipped = false; m_rightItem = item; HoldModel(item); break;
        }
        item.m_equipped = true;
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) { m_rightItem = null; HoldModel(null); }
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_shoulderItem == item) { m_shoulderItem = null; WearModel(null); }
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
    }
    private GameObject m_heldModel;
    // The held model is a copy of the item prefab's "attach" child on the visual.
    private void HoldModel(ItemDrop.ItemData item)
    {
        if (m_heldModel != null) UnityEngine.Object.DestroyImmediate(m_heldModel);
        var attach = item?.m_dropPrefab != null ? item.m_dropPrefab.transform.Find("attach") : null;
        m_heldModel = attach != null ? UnityEngine.Object.Instantiate(attach.gameObject, GetVisual().transform) : null;
        GetZDO()?.Set(ZDOVars.s_rightItem, item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0);
    }
    private readonly List<GameObject> m_wornModels = new List<GameObject>();
    // A worn item's "attach_<bone>" children are copied, shown, onto that bone of the visual.
    private void WearModel(ItemDrop.ItemData item)
    {
        foreach (var model in m_wornModels) UnityEngine.Object.DestroyImmediate(model);
        m_wornModels.Clear();
        if (item?.m_dropPrefab == null) return;
        foreach (Transform child in item.m_dropPrefab.transform)
        {
            var bone = child.name.StartsWith("attach_") ? Utils.FindChild(GetVisual().transform, child.name.Substring("attach_".Length)) : null;
            if (bone == null) continue;
            var model = UnityEngine.Object.Instantiate(child.gameObject, bone);
            model.SetActive(true);
            m_wornModels.Add(model);
        }
    }
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) { }

    // Starts the weapon's attack: the attack takes its ammo and fires.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public string m_progressText = "";
        public float m_time, m_duration;
        public string m_animation = "";
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private ItemDrop.ItemData m_weaponLoaded;
    private string m_actionAnimation;
    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private long m_playerID;
    private IDoodadController m_doodadController;
    private GameObject m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    // Every message shown to this player, latest last.
    public readonly List<string> m_messages = new List<string>();
    // The controls of the latest SetControls call.
    public bool m_attack, m_secondaryAttack, m_secondaryAttackHold;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        // The player ID is 1000 plus the network object's ID in this stub, whereas the game takes
        // it from the player's profile.
        m_playerID = 1000L + GetZDOID().ID;
        GetZDO()?.Set(ZDOVars.s_playerID, m_playerID);
    }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p.GetPlayerID() == playerID);
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    /// <summary>
    /// Fixed at 300 here, whereas the game adds status-effect bonuses to its base carry weight.
    /// </summary>
    public float GetMaxCarryWeight() => 300f;
    public bool InCutscene() => false;
    public bool InIntro() => false;
    public bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();
    /// <summary>
    /// Messages are only recorded in m_messages in this stub, whereas the game shows them on the
    /// HUD.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_messages.Add(msg);

    public void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_weaponLoaded = weapon;
    public void ResetLoadedWeapon() => m_weaponLoaded = null;
    public bool GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        data = m_actionQueue.FirstOrDefault(); name = data?.m_progressText; progress = data == null || data.m_duration <= 0f ? 0f : data.m_time / data.m_duration;
        return data != null;
    }
    public bool IsReloadActionQueued() => m_actionQueue.Any(a => a.m_type == MinorActionData.ActionType.Reload);
    public void RemoveEquipAction(ItemDrop.ItemData item) => m_actionQueue.RemoveAll(a => a.m_item == item);
    public void QueueReloadAction()
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || IsReloadActionQueued()) return;
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = weapon.m_shared.m_attack.m_reloadTime, m_animation = weapon.m_shared.m_attack.m_reloadAnimation });
    }
    // Runs the queued minor actions: a reload whose time has passed loads the weapon.
    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) { m_actionAnimation = null; return; }
        var action = m_actionQueue[0];
        m_actionAnimation = action.m_animation;
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Reload) SetWeaponLoaded(action.m_item);
    }
    private void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon != null && weapon.m_shared.m_attack.m_requiresReload && !IsWeaponLoaded()) QueueReloadAction();
    }
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        if (attack && !InMinorAction()) StartAttack(null, false);
    }
    /// <summary>
    /// Always true in this stub, whereas the game's check turns false while menus, chat or other
    /// screens hold the input.
    /// </summary>
    public bool TakeInput() => true;
    public void Update()
    {
        UpdateWeaponLoading(GetCurrentWeapon(), Time.deltaTime);
        UpdateActionQueue(Time.deltaTime);
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1) =>
        piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);
    /// <summary>
    /// The mode is ignored in this stub, whereas the game's check also depends on whether the piece
    /// is known and on which mode was asked.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements)
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;
    public void StopDoodadControl()
    {
        var controller = m_doodadController;
        m_doodadController = null;
        controller?.OnUseStop(this);
    }
    public IDoodadController GetDoodadController() => m_doodadController;
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = colliderRoot; m_attachPoint = attachPoint; m_detachOffset = detachOffset;
        if (attachPoint != null) transform.position = attachPoint.position;
    }
    // Leaves the seat at the detach offset, taken in the attach point's space.
    public void AttachStop()
    {
        if (m_attached != null && m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = null; m_attachPoint = null;
    }
    public Transform GetAttachPoint() => m_attachPoint;
}

public class BaseAI : MonoBehaviour
{
    /// <summary>
    /// Enemies in this stub are a player against a non-player when neither is tamed, whereas the
    /// game compares the characters' factions.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a != b && a.IsPlayer() != b.IsPlayer() && !(a.IsTamed() || b.IsTamed());
}

public class AnimationEffect : MonoBehaviour
{
    public Transform m_effectRoot;
    public void Effect(AnimationEvent e) { }
}
