// Stand-in for the host game's item, inventory, recipe and piece types, written from this mod's callers:
// plain data and the small real behaviours (stacks, counts, weights, requirements) the mod relies on.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A fresh copy of the prefab's data for this instance, as the engine deserialises it.
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
        s_instances.Add(this);
    }
    private void OnDestroy() => s_instances.Remove(this);
    /// <summary>
    /// Empty here; the host game reads the item's saved data from its network object.
    /// </summary>
    public void Load() { }
    public void RequestOwn() => m_nview?.ClaimOwnership();
    public void SetStack(int stack) => m_itemData.m_stack = stack;

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AmmoNonEquipable = 23, TwoHandedWeaponLeft = 22 }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // A copy with its own custom data; the shared data stays shared, as for stock items.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public float GetWeight(int worldLevel = -1) => m_shared.m_weight * m_stack;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        /// <summary>
        /// Base damage only; the host game adds the per-level damage for quality and world level.
        /// </summary>
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        /// <summary>
        /// The tooltip is only the description here, with none of the stats the host game lists.
        /// </summary>
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending)
            => item.m_shared.m_description;

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_variants;
            public float m_weight = 1f, m_equipDuration, m_movementModifier, m_armor, m_armorPerLevel, m_attackForce, m_backstabBonus = 1f;
            public bool m_useDurability, m_blockable, m_dodgeable, m_questItem, m_teleportable = true;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
            public Skills.SkillType m_skillType;
            public EffectList m_triggerEffect = new EffectList(), m_hitEffect = new EffectList(), m_blockEffect = new EffectList();
            public StatusEffect m_equipStatusEffect, m_setStatusEffect, m_attackStatusEffect, m_consumeStatusEffect;
        }
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab?.name : i.m_shared.m_name) == name && (quality < 0 || i.m_quality == quality));
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    /// <summary>
    /// The world-level flags are ignored here by both HaveItem and CountItems.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public int FindFreeStackSpace(string name, float worldLevel) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
    public void MoveAll(Inventory fromInventory) { foreach (var item in fromInventory.GetAllItems().ToList()) MoveItemToThis(fromInventory, item); }
    public bool StackAll(Inventory fromInventory, bool message = false) { foreach (var item in fromInventory.GetAllItems().Where(i => HaveItem(i.m_shared.m_name)).ToList()) MoveItemToThis(fromInventory, item); return true; }
    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.All(i => i.m_shared.m_teleportable);

    private Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        int room = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality)
            .Sum(i => i.m_shared.m_maxStackSize - i.m_stack) + GetEmptySlots() * item.m_shared.m_maxStackSize;
        return room >= amount;
    }
    // Tops up matching stacks, then fills free slots; false (and nothing added) without room.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize))
        {
            int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved; left -= moved;
            if (left == 0) break;
        }
        while (left > 0)
        {
            var copy = item.Clone();
            copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            copy.m_gridPos = FreeSlot().Value;
            m_inventory.Add(copy); left -= copy.m_stack;
        }
        Changed();
        return true;
    }
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (GetItemAt(x, y) is { } there)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            var copy = item.Clone(); copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y); m_inventory.Add(copy);
        }
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken; amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    public bool ItemCheated(Piece.Requirement[] resources, int qualityLevel, bool inventoryOnly) => false;
    public void MoveItemToThis(Inventory from, ItemDrop.ItemData item)
    {
        if (AddItem(item)) from.RemoveItem(item);
    }
    public void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }
    private void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(i => i.GetWeight());

    /// <summary>
    /// Writes a reduced format: the item count, then each item's prefab name, stack, quality, grid
    /// position and custom data. The host game's format also carries a version and more fields, so
    /// the two cannot read each other's data.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack); pkg.Write(item.m_quality); pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }
    // Items whose prefab the item database lacks are skipped.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt(), data = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            for (int d = 0; d < data; d++) custom[pkg.ReadString()] = pkg.ReadString();
            var source = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (source == null) continue;
            var item = source.m_itemData.Clone();
            item.m_dropPrefab = source.gameObject; item.m_stack = stack; item.m_quality = quality; item.m_gridPos = new Vector2i(x, y); item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max, All = 100 }
    [Flags] public enum UsageTagFlags { None = 0, Crafter = 1, Builder = 2, IsSiegeEmplacement = 4 }
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1, m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;
    public EffectList m_placeEffect = new EffectList();
    public long m_creator;
    public long GetCreator() => m_creator;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    /// <summary>
    /// need and singleReqItem are always 0 and null here, whereas the host game works them out from
    /// the requirements.
    /// </summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0; singleReqItem = null;
        return m_amount * craftMultiplier;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public bool m_checkGuardStone;
    public GameObject m_open, m_closed;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public int m_width = 3, m_height = 2;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_inUse;
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        Load();
    }
    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; UpdateUseVisual(); }
    private void UpdateUseVisual() { }
    private void OnContainerChanged() => Save();
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetBase64());
    }
    // Reads the stored items back; false when nothing is stored.
    private bool Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        string data = m_nview.GetZDO().GetString("items");
        if (data == "") return false;
        var callback = m_inventory.m_onChanged; m_inventory.m_onChanged = null;
        m_inventory.Load(new ZPackage(data));
        m_inventory.m_onChanged = callback;
        return true;
    }
    public bool TakeAll(Humanoid character)
    {
        var target = character.GetInventory();
        foreach (var item in m_inventory.GetAllItems().ToList()) target.MoveItemToThis(m_inventory, item);
        return true;
    }
    public bool StackAll(Humanoid character, bool showMessage = true)
    {
        var source = character.GetInventory();
        foreach (var item in source.GetAllItems().Where(i => m_inventory.HaveItem(i.m_shared.m_name)).ToList()) m_inventory.MoveItemToThis(source, item);
        return true;
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public virtual string GetIconText() => "";
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_attach, m_inheritParentRotation, m_inheritParentScale, m_randomRotation, m_scale;
        public int m_variant = -1;
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    // Spawns each enabled effect prefab at the point, attached to parent when asked.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            var instance = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) instance.transform.SetParent(baseParent, true);
            if (effect.m_scale) instance.transform.localScale = Vector3.one * scale;
            made.Add(instance);
        }
        return made.ToArray();
    }
}
