using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Solrenia.FieldArtillery
{
    internal static class SurtlingBackpack
    {
        internal const string Id = "solrenia_surtling_backpack";
        const string ContentsKey = "solrenia.fieldartillery.surtling.pack.contents";
        const string FuelKey = "solrenia.fieldartillery.surtling.pack.charge";
        const string FlameTicksKey = "solrenia.fieldartillery.surtling.pack.flame.ticks";

        const string Flamethrower = "solrenia_surtling_flamethrower";
        static readonly ConditionalWeakTable<ItemDrop.ItemData, Inventory> Stored = new();
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        static readonly AccessTools.FieldRef<Container, Inventory> ContainerInventory = AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
        static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        static readonly Action<Inventory> UpdateWeight = AccessTools.MethodDelegate<Action<Inventory>>(AccessTools.Method(typeof(Inventory), "UpdateTotalWeight"));
        static readonly Action<InventoryGui> CloseContainer = AccessTools.MethodDelegate<Action<InventoryGui>>(AccessTools.Method(typeof(InventoryGui), "CloseContainer"));
        static readonly Func<InventoryGrid, int, int, int, InventoryElement> FindCell = AccessTools.MethodDelegate<Func<InventoryGrid, int, int, int, InventoryElement>>(AccessTools.DeclaredMethod(typeof(InventoryGrid), "GetElement"));
        const string DisplayName = "Surtling Engine Pack";
        static GameObject prefab;
        static Container localContainer;
        static ItemDrop.ItemData openPack;
        static ConfigEntry<KeyCode> openKey;
        static EngineFuelStatus fuelStatus;
        static TMPro.TMP_Text fuelBinding;

        internal static void Apply(Harmony harmony, ConfigFile config)
        {
            void Prefix(Type type, string original, string patch) => harmony.Patch(AccessTools.Method(type, original), prefix: new HarmonyMethod(typeof(SurtlingBackpack), patch));
            // A key set in that other config file becomes the default here. An entry already
            // present in this file still wins.
            string clientPath = Path.Combine(Paths.ConfigPath, "com.quabebex.farmer.cfg");
            KeyCode defaultKey = KeyCode.I;
            if (File.Exists(clientPath))
            {
                // Saving is off so binding here does not write to that file.
                ConfigFile client = new ConfigFile(clientPath, false) { SaveOnConfigSet = false };
                defaultKey = client.Bind("Engine Pack", "OpenKey", defaultKey).Value;
            }
            openKey = config.Bind("Engine Pack", "OpenKey", defaultKey, "Open the equipped Surtling Engine Pack while playing. Set to None to disable the shortcut.");
            Prefix(typeof(InventoryGui), "Update", nameof(OpenFromKey));
            Prefix(typeof(InventoryGui), "OnRightClickItem", nameof(OpenFromInventory));
            Prefix(typeof(InventoryGui), "OnSelectedItem", nameof(KeepPackOutside));
            Prefix(typeof(InventoryGui), "UpdateContainer", nameof(CheckOpenPack));
            // This runs after the grid is rebuilt, so the label attaches to the current slot
            // element.
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"), postfix: new HarmonyMethod(typeof(SurtlingBackpack), nameof(LabelFuelSlot)));
            Prefix(typeof(Hud), "UpdateStatusEffects", nameof(ShowFuel));
            Prefix(typeof(Container), "IsOwner", nameof(OwnLocalContainer));
            Prefix(typeof(Container), "SetInUse", nameof(SkipLocalContainerState));
            Prefix(typeof(Container), "StackAll", nameof(StackLocalContainer));
            Prefix(typeof(Container), "TakeAll", nameof(TakeLocalContainer));
            harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetWeight"), postfix: new HarmonyMethod(typeof(SurtlingBackpack), nameof(IncludeContentsWeight)));
        }

        internal static GameObject Register(ObjectDB db, ZNetScene scene, IModHost host)
        {
            GameObject donor = db.GetItemPrefab("CapeDeerHide"); GameObject hammer = db.GetItemPrefab("Hammer");
            GameObject player = scene.GetPrefab("Player"); Transform attach = player?.GetComponentInChildren<VisEquipment>(true)?.m_backTool;
            // Registration gives up and returns null if any of these base prefabs is missing.
            if (!donor || !hammer || !attach) return null;
            if (!prefab)
            {
                prefab = ItemRegistration.CloneItem(donor, Id, out var data);
                data.m_name = DisplayName;
                data.m_description = "Wears in the cape slot. Carry 20 stacks at one tenth of their weight." +
                    "\nPress I by default, or Shift + right-click the equipped pack in your inventory. Load one stack of Coal into the top-left slot to power Surtling tools. Coal in other slots stays in storage.";
                data.m_weight = 3f;
                data.m_movementModifier = -0.25f;
                data.m_armor = 0f; data.m_armorPerLevel = 0f; data.m_damageModifiers = new();
                data.m_maxStackSize = 1; data.m_maxQuality = 1; data.m_useDurability = false; data.m_variants = 0;
                data.m_equipStatusEffect = data.m_setStatusEffect = null;
                data.m_icons = new[] { Files.PrefabIcon(host, Id, data.m_icons[0]) };
                SurtlingBackpackArt.Build(db, prefab, player.transform, attach);
            }
            // The prefab is built once. Later calls only re-add it and re-register the recipe.
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            ItemRegistration.RegisterRecipe(db, prefab, "forge", new[] { ("Bronze", 8), ("LeatherScraps", 12), ("FineWood", 6), ("SurtlingCore", 2) },
                hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces, 1);
            return prefab;
        }

        static bool IsPack(ItemDrop.ItemData item) => item?.m_dropPrefab?.name == Id;

        internal static ItemDrop.ItemData Equipped(Player player)
        {
            ItemDrop.ItemData item = Shoulder(player);
            // The shoulder field can still point at an item that has left the inventory, so both
            // conditions are required.
            return IsPack(item) && player.GetInventory().ContainsItem(item) ? item : null;
        }

        /// <summary>
        /// One Inventory is cached per live ItemData and is dropped with it. It is first rebuilt
        /// from the saved Base64 string, as 5 by 4, giving 20 slots. Every change writes it back,
        /// so the contents travel with the item.
        /// </summary>
        internal static Inventory Contents(ItemDrop.ItemData item) => Stored.GetValue(item, static live =>
        {
            Inventory storage = new(DisplayName, null, 5, 4);
            if (live.m_customData.TryGetValue(ContentsKey, out string data)) storage.Load(new ZPackage(data));
            storage.m_onChanged += () =>
            {
                ZPackage save = new();
                storage.Save(save);
                live.m_customData[ContentsKey] = save.GetBase64();
                // The pack's weight depends on its contents, so the carrier's total is recomputed,
                // but only while the pack sits in the local player's inventory.
                if (Player.m_localPlayer is Player player && player.GetInventory().ContainsItem(live)) UpdateWeight(player.GetInventory());
            };
            return storage;
        });

        /// <summary>
        /// A missing or unparseable charge reads as 0. Otherwise it is clamped below the capacity,
        /// so a capacity of 8 allows 0 to 7.
        /// </summary>
        internal static int Fuel(ItemDrop.ItemData item, int capacity) =>
            item.m_customData.TryGetValue(FuelKey, out string value) && int.TryParse(value, out int count) ? Mathf.Clamp(count, 0, capacity - 1) : 0;

        internal static void SetFuel(ItemDrop.ItemData item, int count) =>
            item.m_customData[FuelKey] = count.ToString();

        /// <summary>
        /// Only Coal in the top-left cell counts as fuel. Coal anywhere else is plain storage.
        /// </summary>
        internal static ItemDrop.ItemData FuelStack(Inventory inventory) =>
            inventory?.GetItemAt(0, 0) is { } coal && coal.m_dropPrefab?.name == "Coal" ? coal : null;

        /// <summary>
        /// Leftover spray ticks are clamped to 0 to 3.
        /// </summary>
        static int FlameTicks(ItemDrop.ItemData pack) =>
            pack.m_customData.TryGetValue(FlameTicksKey, out string value) && int.TryParse(value, out int count) ? Mathf.Clamp(count, 0, 3) : 0;

        /// <summary>
        /// The pack is fuelled while any partial charge remains, even with the fuel slot empty.
        /// </summary>
        internal static bool HasFuel(ItemDrop.ItemData pack, Inventory contents, int pulsesPerCoal) =>
            Fuel(pack, pulsesPerCoal) > 0 || FlameTicks(pack) > 0 || FuelStack(contents) != null;

        static void LabelFuelSlot(InventoryGui __instance)
        {
            InventoryGrid grid = __instance.ContainerGrid;
            InventoryElement slot = null;
            if (grid && localContainer && __instance.m_container.gameObject.activeInHierarchy && OpenContainer(__instance) == localContainer && openPack != null)
            {
                Inventory storage = Contents(openPack);
                if (ReferenceEquals(grid.GetInventory(), storage)) slot = FindCell(grid, 0, 0, storage.GetWidth());
            }
            // The label hides whenever the pack storage is not what the container grid shows.
            if (!slot)
            {
                if (fuelBinding) fuelBinding.enabled = false;
                return;
            }
            // A new label is made when the slot element was replaced. It is cloned from the slot's
            // own binding text so it matches the font.
            if (!fuelBinding || fuelBinding.transform.parent != slot.transform)
            {
                if (fuelBinding) UnityEngine.Object.Destroy(fuelBinding.gameObject);
                fuelBinding = UnityEngine.Object.Instantiate(slot.transform.Find("binding").GetComponent<TMPro.TMP_Text>(), slot.transform, false);
                fuelBinding.name = "Engine fuel label";
                fuelBinding.text = "Fuel";
                fuelBinding.color = new Color32(255, 204, 118, 255);
                fuelBinding.fontSize = 14f;
                fuelBinding.enableAutoSizing = false;
                fuelBinding.alignment = TMPro.TextAlignmentOptions.Center;
                // Clicks pass through to the slot underneath.
                fuelBinding.raycastTarget = false;
                RectTransform layout = fuelBinding.rectTransform;
                layout.anchorMin = new Vector2(0f, 1f);
                layout.anchorMax = Vector2.one;
                layout.pivot = new Vector2(0.5f, 1f);
                layout.sizeDelta = new Vector2(0f, 18f);
                layout.anchoredPosition = new Vector2(0f, -1f);
            }
            fuelBinding.enabled = true;
        }

        static void ShowFuel(List<StatusEffect> statusEffects)
        {
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || Equipped(player) is not { } pack) return;
            // The fuel icon appears only while one of the three motorised tools is wielded.
            if ((player.GetCurrentWeapon()?.m_dropPrefab?.name) is not ("solrenia_surtling_chainsaw" or "solrenia_surtling_drill" or Flamethrower)) return;
            Sprite fuel = ObjectDB.instance?.GetItemPrefab("Coal")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            if (!fuel) return;
            // A single status effect is created once and reused on every HUD update.
            if (!fuelStatus)
            {
                fuelStatus = ScriptableObject.CreateInstance<EngineFuelStatus>();
                fuelStatus.name = "FrmrEngineFuel";
                fuelStatus.m_name = "Engine fuel";
                fuelStatus.m_icon = fuel;
            }
            // Chainsaw and drill charges are read with a capacity of 8 pulses per coal.
            int coal = FuelStack(Contents(pack))?.m_stack ?? 0, shots = Fuel(pack, 8), flameTicks = FlameTicks(pack);
            if ((player.GetCurrentWeapon()?.m_dropPrefab?.name) == Flamethrower)
            {
                // Each shot counts as one second and each tick as a quarter, so 5 shots and 2
                // ticks show 5.5s.
                float seconds = shots + flameTicks * 0.25f;
                fuelStatus.Caption = $"{coal} · {seconds:0.##}s";
                fuelStatus.m_tooltip = $"{coal} Coal in the top-left fuel slot\n{seconds:0.##} seconds of spray in the current charge";
            }
            else
            {
                fuelStatus.Caption = $"{coal} · {shots}";
                fuelStatus.m_tooltip = $"{coal} Coal in the top-left fuel slot\n{shots} work pulses in the current charge";
            }
            statusEffects.Add(fuelStatus);
        }

        static void IncludeContentsWeight(ItemDrop.ItemData __instance, ref float __result)
        {
            // Contents count at a tenth of their weight, so 50 units inside add 5. Packs that
            // never stored anything carry no key and get no cached inventory.
            if (IsPack(__instance) && __instance.m_customData.ContainsKey(ContentsKey)) __result += Contents(__instance).GetTotalWeight() * 0.1f;
        }

        static bool OpenFromInventory(InventoryGui __instance, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // Returning true leaves plain right-click behaviour alone. Only shift with the
            // equipped pack opens it.
            if (!player || !IsPack(item) || Equipped(player) != item || (!ZInput.GetKey(KeyCode.LeftShift) && !ZInput.GetKey(KeyCode.RightShift))) return true;
            Open(__instance, player, item);
            return false;
        }

        static void OpenFromKey(InventoryGui __instance)
        {
            KeyCode key = openKey.Value;
            if (key == KeyCode.None || !ZInput.GetKeyDown(key)) return;
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || player.InIntro() || player.InCutscene() || player.IsTeleporting()
                || GameCamera.InFreeFly() || Minimap.IsOpen() || Hud.InBuildUi() || VehicleUse.InputBlocked()
                || TextViewer.instance && TextViewer.instance.IsVisible() || Equipped(player) is not { } pack) return;
            // This keeps the same key press from also being read as the Inventory button in this
            // frame.
            ZInput.ResetButtonStatus("Inventory");
            Open(__instance, player, pack);
        }

        internal static void Open(InventoryGui gui, Player player, ItemDrop.ItemData item)
        {
            // The holder is rebuilt whenever the player object changes, since it must hang under
            // the current player.
            if (!localContainer || localContainer.transform.parent != player.transform)
            {
                // The object is made inactive before the Container is added, so the component's
                // own Awake does not run. Its inventory is assigned directly below instead.
                GameObject source = new("Surtling Engine Pack inventory");
                source.SetActive(false);
                source.transform.SetParent(player.transform, false);
                localContainer = source.AddComponent<Container>();
            }
            // Whatever container is open is closed first, so switching to the pack goes through
            // the normal close path.
            CloseContainer(gui);
            openPack = item;
            ContainerInventory(localContainer) = Contents(item);
            gui.Show(localContainer, 1);
        }

        static void CheckOpenPack(InventoryGui __instance, Player player)
        {
            // The panel closes as soon as the open pack is no longer the equipped one, or the
            // player is gone.
            if (localContainer && OpenContainer(__instance) == localContainer && (!player || Equipped(player) != openPack)) CloseContainer(__instance);
        }

        /// <summary>
        /// The pack must never end up inside its own storage. This blocks dropping it into the
        /// storage grid and swapping it in from a drag out of storage. It also blocks the move
        /// modifier on the pack while the storage is open.
        /// </summary>
        static bool KeepPackOutside(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            if (!localContainer || OpenContainer(__instance) != localContainer) return true;
            Inventory storage = ContainerInventory(localContainer);
            ItemDrop.ItemData carried = DragItem(__instance);
            if (ReferenceEquals(grid.GetInventory(), storage)) return !IsPack(carried);
            if (ReferenceEquals(DragInventory(__instance), storage)) return !IsPack(item);
            return mod != InventoryGrid.Modifier.Move || !IsPack(item);
        }

        static bool OwnLocalContainer(Container __instance, ref bool __result)
        {
            // The local holder has no network state, so ownership checks always pass for it.
            if (__instance != localContainer) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Returning false skips in-use bookkeeping for the local holder only.
        /// </summary>
        static bool SkipLocalContainerState(Container __instance) => __instance != localContainer;

        static bool StackLocalContainer(Container __instance)
        {
            if (__instance != localContainer) return true;
            Player player = Player.m_localPlayer;
            // Stacking only happens while the open pack is still equipped. The original is skipped
            // either way.
            if (player is not null && Equipped(player) == openPack) ContainerInventory(__instance).StackAll(player.GetInventory(), true);
            return false;
        }

        static bool TakeLocalContainer(Container __instance, Humanoid character, ref bool __result)
        {
            if (__instance != localContainer) return true;
            // If the pack was swapped out, nothing moves and the result stays false.
            if (character is Player player && Equipped(player) == openPack)
            {
                player.GetInventory().MoveAll(ContainerInventory(__instance));
                __result = true;
            }
            return false;
        }
    }

    sealed class EngineFuelStatus : StatusEffect
    {
        internal string Caption;
        public override string GetIconText() => Caption;
    }

    internal static class SurtlingBackpackArt
    {
        internal static void Build(ObjectDB db, GameObject item, Transform body, Transform back)
        {
            // Donor visuals are hidden, and donor attach points are renamed and deactivated so
            // their "attach_" prefix no longer matches. Only the new anchor below keeps it.
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (Transform child in item.transform)
                if (child.name.StartsWith("attach_", StringComparison.Ordinal))
                {
                    child.name = "Donor " + child.name;
                    child.gameObject.SetActive(false);
                }
            Assemble(db, WagonModel.Child(item.transform, "Engine pack on ground", Vector3.zero), null);

            Transform anchor = WagonModel.Child(item.transform, "attach_" + back.name, Vector3.zero);
            Transform worn = WagonModel.Child(anchor, "Worn Surtling engine pack", Vector3.zero);
            SurtlingPackEngine power = anchor.gameObject.AddComponent<SurtlingPackEngine>();
            // The mount sits 0.26 behind the body and 0.09 below the back bone. It is stored in
            // the space of the back bone's parent, or the bone itself if it has none.
            Vector3 worldMount = body.position - body.forward * 0.26f; worldMount.y = back.position.y - 0.09f;
            Transform anchorSpace = back.parent ? back.parent : back;
            power.Configure(worn, anchorSpace.InverseTransformPoint(worldMount), Quaternion.Inverse(anchorSpace.rotation) * body.rotation);
            Assemble(db, worn, power);
            // The worn model stays inactive on the prefab, leaving only the ground model showing.
            anchor.gameObject.SetActive(false);
        }

        static void Assemble(ObjectDB db, Transform root, SurtlingPackEngine power)
        {
            WagonModel part = new(db, root);
            part.Box("leather", 0f, 0.275f, 0.13f, 0.38f, 0.49f, 0.085f);
            part.Box("leather", 0f, 0.108f, 0.023f, 0.405f, 0.157f, 0.273f);
            part.Box("dark", 0f, 0.045f, 0.021f, 0.398f, 0.031f, 0.257f);
            // Side runs -1 then 1, mirroring each strap and buckle across the centre.
            for (int side = -1; side <= 1; side += 2)
            {
                float lateral = side * 0.145f, back = side * 0.204f;
                part.Box("leather", back, 0.224f, 0.066f, 0.128f, 0.203f, 0.149f, new Vector3(0f, 0f, side * -7f));
                part.Box("leather", back, 0.314f, 0.054f, 0.147f, 0.063f, 0.162f, new Vector3(7f, 0f, side * -7f));
                part.Box("dark", back, 0.253f, -0.018f, 0.028f, 0.103f, 0.024f);
                part.Box("aged_bronze", back, 0.239f, -0.034f, 0.036f, 0.032f, 0.018f);
                part.Beam("leather", new Vector3(lateral, 0.370f, 0.168f), new Vector3(lateral, 0.550f, 0.201f), 0.058f, 0.027f);
                part.Beam("leather", new Vector3(lateral, 0.550f, 0.201f), new Vector3(lateral, 0.619f, 0.327f), 0.058f, 0.027f);
                part.Beam("leather", new Vector3(lateral, 0.619f, 0.327f), new Vector3(lateral, 0.490f, 0.431f), 0.058f, 0.027f);
                part.Beam("leather", new Vector3(lateral, 0.490f, 0.431f), new Vector3(lateral, 0.220f, 0.338f), 0.058f, 0.027f);
                part.Box("aged_bronze", lateral, 0.405f, 0.411f, 0.057f, 0.046f, 0.019f);
            }
            part.Commit();
            SurtlingFurnace.Fit(root, new Vector3(0f, 0.108f, -0.052f), 0.4f, null, power, true, null);
        }
    }

    /// <summary>Warms the supplied forge mouth only while its backpack is actively worn.</summary>
    internal sealed class SurtlingPackEngine : MonoBehaviour, IFurnacePower
    {
        [SerializeField] Transform pack;
        [SerializeField] Vector3 mountPosition;
        [SerializeField] Quaternion mountRotation;
        ZNetView wearer;
        Transform torso;

        internal void Configure(Transform wornPack, Vector3 position, Quaternion rotation)
        {
            pack = wornPack;
            mountPosition = position;
            mountRotation = rotation;
        }

        void Start()
        {
            // On a ground copy there is no Player parent, so the pack is never repositioned and
            // never burns.
            wearer = GetComponentInParent<Player>()?.GetComponent<ZNetView>();
            Transform anchor = transform.parent;
            torso = anchor && anchor.parent ? anchor.parent : anchor;
        }

        /// <summary>
        /// This runs after animation, so the model is pinned to the torso at the configured offset
        /// every frame.
        /// </summary>
        void LateUpdate()
        {
            if (!wearer || !pack || !torso) return;
            pack.SetPositionAndRotation(torso.TransformPoint(mountPosition), torso.rotation * mountRotation);
        }

        /// <summary>
        /// Burning and lit states come from the wearer's synced ZDO, so other clients see the same
        /// state.
        /// </summary>
        public bool IsBurning => wearer && wearer.IsValid() && wearer.GetZDO().GetInt("solrenia.fieldartillery.harvest.motor") != 0;
        public bool Occupied => wearer && wearer.IsValid();
        public bool HasFuel => Occupied && wearer.GetZDO().GetBool("solrenia.fieldartillery.surtling.pack.lit");
        public bool Marine => false;
        public float EngineLoad => 0.4f;
    }
}
