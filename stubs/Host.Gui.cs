// Stand-in for the host game's inventory screen types, written from this mod's callers: the screen's
// containers and grids as plain data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;

public class UIGroupHandler : MonoBehaviour
{
    public bool m_active;
    public bool IsActive => m_active;
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
    public TMPro.TMP_Text m_amount;
    public bool m_used;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot, m_tooltipAnchor;
    public float m_elementSpace = 70f;
    public UIGroupHandler m_uiGroup;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Action<InventoryGrid> m_onEnter;
    public Action<InventoryGrid> m_onReleased;
    public Func<InventoryGrid, ItemDrop.ItemData, bool> CanDropDragOntoItem;
    public Action<InventoryGrid> OnMoveToUpperInventoryGrid;
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;
    // One element per slot of the shown inventory, made from the element prefab when there is one.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int needed = inventory.GetWidth() * inventory.GetHeight();
        while (m_elements.Count < needed)
        {
            var slot = m_elementPrefab != null ? UnityEngine.Object.Instantiate(m_elementPrefab) : new GameObject("element");
            var element = slot.GetComponent<InventoryElement>() ?? slot.AddComponent<InventoryElement>();
            element.transform.SetParent(m_gridRoot != null ? m_gridRoot : transform, false);
            element.m_pos = new Vector2i(m_elements.Count % inventory.GetWidth(), m_elements.Count / inventory.GetWidth());
            m_elements.Add(element);
        }
        foreach (var element in m_elements) element.m_used = inventory.GetItemAt(element.m_pos.x, element.m_pos.y) != null;
    }
    private InventoryElement GetElement(int x, int y, int width) => m_elements.FirstOrDefault(e => e.m_pos.x == x && e.m_pos.y == y);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player, m_container, m_inventoryRoot, m_crafting, m_info;
    public TMPro.TMP_Text m_containerName;
    public Button m_takeAllButton, m_stackAllButton;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private float m_craftTimer = -1f;
    private bool m_visible;

    // Slot clicks in both grids come to OnSelectedItem, as the host wires them.
    private void Awake()
    {
        instance = this;
        foreach (var grid in new[] { m_playerGrid, m_containerGrid })
            if (grid != null) grid.m_onSelected = OnSelectedItem;
    }
    public InventoryGrid ContainerGrid => m_containerGrid;
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        container?.SetInUse(true);
    }
    public void Hide()
    {
        CloseContainer();
        m_visible = false;
    }
    private void CloseContainer()
    {
        m_currentContainer?.SetInUse(false);
        m_currentContainer = null;
    }
    private void Update()
    {
        if (!m_visible || Player.m_localPlayer == null) return;
        UpdateContainer(Player.m_localPlayer);
        UpdateCraftingPanel();
    }
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer != null) m_containerGrid?.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }
    private void UpdateCraftingPanel(bool focusView = false) { }
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; }
    /// <summary>
    /// Empty here, so slot clicks do nothing; the host game picks up, splits, moves or drops items
    /// in this handler.
    /// </summary>
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod) { }
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { }
    private void DoCrafting(Player player) { }
    /// <summary>
    /// Fills nothing under elementRoot and only reports whether a resource item is set; the host
    /// game also shows its icon, name and amount.
    /// </summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1) => req.m_resItem != null;
    // Gives focus to one group; the flag only chooses whether a sound plays.
    private void SetActiveGroup(UIGroupHandler group, bool playSound)
    {
        foreach (var other in m_uiGroups) other.m_active = false;
        group.m_active = true;
    }
}
