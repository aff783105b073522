/*
 * Adds a wearable storage item and links it into the game's inventory, HUD and crafting code
 * through Harmony patches and reflected private members. Each pack item gets a lazily created 5×4
 * Inventory. The inventory is saved as base64 in the item's custom data on every change, and its
 * weight counts at one tenth toward the pack. A private panel built from the chest grid shows that
 * inventory beside the player inventory and finds a free spot on screen. During requirement
 * checks, the local player's item list is briefly widened with matching pack items, and the
 * shortfall left by RemoveItem is paid from the pack. Static fields hold the one panel, the change
 * counter and the player who is spending, so these patches depend on one another's call order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrenia.FieldArtillery {
    /// <summary>
    /// Apply must run once before any patch target is called, and Register must run once the
    /// ObjectDB and ZNetScene are loaded.
    /// </summary>
    internal static class SurtlingBackpack {
        internal const string Id = "solrenia_surtling_backpack";
        /// <summary>
        /// These custom-data keys store the serialized contents, the remaining fuel charge and the
        /// flame ticks on the pack item, so the values persist with the item's save.
        /// </summary>
        private const string ContentsKey = "solrenia.fieldartillery.surtling.pack.contents";
        private const string FuelKey = "solrenia.fieldartillery.surtling.pack.charge";
        private const string FlameTicksKey = "solrenia.fieldartillery.surtling.pack.flame.ticks";
        private const string Flamethrower = "solrenia_surtling_flamethrower";
        private const string DisplayName = "Surtling Engine Pack";

        /// <summary>
        /// Holds one Inventory per pack ItemData, created on first access by CreateStorage; an
        /// entry lives only as long as its item object.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Inventory> Stored = new();

        /// <summary>
        /// The reflected accessors below reach private game members by name; each one resolves
        /// once, when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData>
            DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        private static readonly AccessTools.FieldRef<InventoryGui, Inventory>
            DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");

        private static readonly Action<Inventory> UpdateWeight = AccessTools.MethodDelegate<Action<Inventory>>(
            AccessTools.Method(typeof(Inventory), "UpdateTotalWeight"));

        private static readonly System.Func<InventoryGrid, int, int, int, InventoryElement> FindCell =
            AccessTools.MethodDelegate<System.Func<InventoryGrid, int, int, int, InventoryElement>>(
                AccessTools.DeclaredMethod(typeof(InventoryGrid), "GetElement"));

        /// <summary>
        /// This is the live item list of an Inventory. StockView swaps it out for a widened copy
        /// and later puts the original back.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>>
            Items = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

        private static readonly Action<InventoryGui, UIGroupHandler, bool> ActivateGroup =
            AccessTools.MethodDelegate<Action<InventoryGui, UIGroupHandler, bool>>(
                AccessTools.DeclaredMethod(typeof(InventoryGui), "SetActiveGroup", new[] {
                    typeof(UIGroupHandler), typeof(bool) }));
        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetDrag =
            AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                AccessTools.DeclaredMethod(typeof(InventoryGui), "SetupDragItem"));
        private static readonly Action<InventoryGui, bool> RefreshCraft =
            AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
                AccessTools.DeclaredMethod(typeof(InventoryGui), "UpdateCraftingPanel"));
        private static readonly AccessTools.FieldRef<InventoryGui, float>
            CraftTimer = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
        private static readonly AccessTools.FieldRef<InventoryGui, Container>
            CurrentChest = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        /// <summary>
        /// These hold the shared cloned prefab, the key binding, the HUD status object that is
        /// reused each frame and the "Fuel" label placed on the pack's top-left slot.
        /// </summary>
        private static UnityEngine.GameObject prefab;
        private static ConfigEntry<KeyCode> openKey;
        private static EngineFuelStatus fuelStatus;
        private static TMP_Text fuelBinding;

        /// <summary>
        /// Binds the open key and installs every patch. Beyond the config binding it holds no state
        /// of its own.
        /// </summary>
        internal static void Apply(Harmony harmony, ConfigFile config) {
            // Installs a prefix taken from this class on the named method of the given type.
            void Prefix(Type type, string original, string patch) {
                harmony.Patch(original: AccessTools.Method(type, original),
                    prefix: new HarmonyMethod(typeof(SurtlingBackpack), patch));
            }

            // When a config file exists at this path, its OpenKey value becomes the default for
            // this config's binding. The other file is opened with SaveOnConfigSet off, so binding
            // to it does not write to it.
            string path = Path.Combine(Paths.ConfigPath, "com.quabebex.farmer.cfg");
            KeyCode keyValue = KeyCode.I;
            if (File.Exists(path)) {
                keyValue = new ConfigFile(path, false) {
                    SaveOnConfigSet = false
                }.Bind("Engine Pack", "OpenKey", keyValue, null).Value;
            }
            openKey = config.Bind("Engine Pack", "OpenKey", keyValue,
                "Open the equipped Surtling Engine Pack while playing. Set to None to disable the shortcut.");
            // These are prefixes on the per-frame GUI update, on right-click of an inventory item
            // and on the HUD status list build.
            Prefix(typeof(InventoryGui), "Update", nameof(OpenFromKey));
            Prefix(typeof(InventoryGui), "OnRightClickItem", nameof(OpenFromInventory));
            Prefix(typeof(global::Hud), "UpdateStatusEffects", nameof(ShowFuel));
            RegisterPackPanel(harmony);
            RegisterPackCrafting(harmony);

            // This postfix on GetWeight adds one tenth of the stored contents' weight to the
            // pack's own weight.
            harmony.Patch(
                original: AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight)),
                postfix: new HarmonyMethod(typeof(SurtlingBackpack), nameof(IncludeContentsWeight)));
        }

        /// <summary>
        /// Builds the pack prefab once from the deer hide cape and adds it to the ObjectDB if it is
        /// not already there. It also registers a forge recipe on each call. It returns null, and
        /// changes nothing, when the cape, the hammer or the player's back-tool transform is
        /// missing.
        /// </summary>
        internal static UnityEngine.GameObject Register(ObjectDB db, ZNetScene scene, IModHost host) {
            UnityEngine.GameObject source = db.GetItemPrefab("CapeDeerHide");
            UnityEngine.GameObject hammer = db.GetItemPrefab("Hammer");
            UnityEngine.GameObject playerPrefab = scene.GetPrefab("Player");
            Transform backTool = playerPrefab?.GetComponentInChildren<VisEquipment>(true)?.m_backTool;
            if (!source || !hammer || !backTool)
                return null;

            // The prefab is cloned and set up only once. Later calls reuse it, so reloading the
            // ObjectDB does not make duplicates.
            if (!prefab) {
                prefab = ItemRegistration.CloneItem(source, Id, out ItemDrop.ItemData.SharedData shared);
                shared.m_name = DisplayName;
                shared.m_description = "Wears in the cape slot. Carry 20 stacks at one tenth of their weight.\n"
                    + "Opens with your inventory and chests. Press I to open your inventory directly. "
                    + "Load one stack of Coal into the top-left slot to power Surtling tools. "
                    + "Coal in other slots stays in storage.";
                shared.m_weight = 3f;
                shared.m_movementModifier = -0.25f;
                shared.m_armor = shared.m_armorPerLevel = 0f;
                shared.m_damageModifiers = new List<HitData.DamageModPair>();
                // A max stack of 1 keeps every pack its own ItemData, which matters because
                // contents are keyed by item instance.
                shared.m_maxStackSize = shared.m_maxQuality = 1;
                shared.m_useDurability = false;
                shared.m_variants = 0;
                shared.m_equipStatusEffect = shared.m_setStatusEffect = null;
                shared.m_icons = new[] { Files.PrefabIcon(host, Id, shared.m_icons[0]) };

                SurtlingBackpackArt.Build(db, prefab, playerPrefab.transform, backTool);
            }

            // An ObjectDB that was rebuilt may no longer list the prefab, so it is added again
            // here.
            if (!db.m_items.Contains(prefab))
                db.m_items.Add(prefab);

            // The hammer's build-piece list is passed along with the materials and the forge
            // station name.
            ItemRegistration.RegisterRecipe(db, prefab, "forge", new[] {
                ("Bronze", 8), ("LeatherScraps", 12), ("FineWood", 6), ("SurtlingCore", 2),
            }, hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            return prefab;
        }

        /// <summary>
        /// Matches on the drop prefab name, so a null item or prefab gives false.
        /// </summary>
        private static bool IsPack(ItemDrop.ItemData item) =>
            item?.m_dropPrefab?.name == Id;

        /// <summary>
        /// Returns the shoulder-slot item only when it is a pack and still in the player's
        /// inventory; otherwise it returns null.
        /// </summary>
        internal static ItemDrop.ItemData Equipped(Player player) {
            ItemDrop.ItemData item = Shoulder(player);
            return IsPack(item) && player.GetInventory().ContainsItem(item) ? item : null;
        }

        /// <summary>
        /// Gets the cached contents or creates them from saved custom data on first use.
        /// </summary>
        internal static Inventory Contents(ItemDrop.ItemData item) =>
            Stored.GetValue(item, CreateStorage);

        /// <summary>
        /// Reads the saved charge and clamps it to 0..capacity-1. With capacity 8, a saved "12"
        /// reads as 7. Missing or non-numeric data reads as 0.
        /// </summary>
        internal static int Fuel(ItemDrop.ItemData item, int capacity) =>
            item.m_customData.TryGetValue(FuelKey, out string value) && int.TryParse(value, out int count)
                ? Mathf.Clamp(count, 0, capacity - 1)
                : 0;

        internal static void SetFuel(ItemDrop.ItemData item, int count) =>
            item.m_customData[FuelKey] = count.ToString();

        /// <summary>
        /// Fuel counts only when it sits in slot (0,0) and its prefab is Coal. Coal in any other
        /// slot is ignored, and a null inventory yields null.
        /// </summary>
        internal static ItemDrop.ItemData FuelStack(Inventory inventory) {
            ItemDrop.ItemData stack = inventory?.GetItemAt(0, 0);
            return stack?.m_dropPrefab?.name == "Coal" ? stack : null;
        }

        /// <summary>
        /// Saved flame ticks are clamped to 0..3, and missing data reads as 0.
        /// </summary>
        private static int FlameTicks(ItemDrop.ItemData pack) =>
            pack.m_customData.TryGetValue(FlameTicksKey, out string value) && int.TryParse(value, out int ticks)
                ? Mathf.Clamp(ticks, 0, 3)
                : 0;

        /// <summary>
        /// True when any of these holds: a charge is left, flame ticks are left, or coal is loaded
        /// in the fuel slot.
        /// </summary>
        internal static bool HasFuel(ItemDrop.ItemData pack, Inventory contents, int pulsesPerCoal) =>
            Fuel(pack, pulsesPerCoal) > 0 || FlameTicks(pack) > 0 || FuelStack(contents) != null;

        /// <summary>
        /// This prefix runs as the HUD builds its status list. It adds one fuel entry, but only
        /// while the local player is alive, wears a pack and holds one of the three tools named
        /// below.
        /// </summary>
        private static void ShowFuel(List<StatusEffect> statusEffects) {
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || Equipped(player) == null)
                return;
            string tool = player.GetCurrentWeapon()?.m_dropPrefab?.name;
            if (tool != "solrenia_surtling_chainsaw" && tool != "solrenia_surtling_drill"
                && tool != Flamethrower) {
                return;
            }

            Sprite coalIcon = ObjectDB.instance?.GetItemPrefab("Coal")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            if (!coalIcon)
                return;
            // The status object is made once, with the coal icon, and then only its caption and
            // tooltip change.
            if (!fuelStatus) {
                fuelStatus = ScriptableObject.CreateInstance<EngineFuelStatus>();
                fuelStatus.name = "FrmrEngineFuel";
                fuelStatus.m_name = "Engine fuel";
                fuelStatus.m_icon = coalIcon;
            }
            ItemDrop.ItemData fuel = FuelStack(Contents(Equipped(player)));
            int count = fuel?.m_stack ?? 0;
            // The charge is read with capacity 8, so it shows as 0..7.
            int charge = Equipped(player) is { } pack ? Fuel(pack, SurtlingTools.PulsesPerCoal) : 0;
            int ticks = Equipped(player) is { } worn ? FlameTicks(worn) : 0;
            if (tool == Flamethrower) {
                // For the flamethrower each tick adds a quarter second. For example, charge 5 and
                // 2 ticks give 5.5, shown as "3 · 5.5s" with 3 coal.
                float seconds = charge + ticks * 0.25f;
                fuelStatus.Caption = $"{count} · {seconds:0.##}s";
                fuelStatus.m_tooltip = $"{count} Coal in the top-left fuel slot\n"
                    + $"{seconds:0.##} seconds of spray in the current charge";
            } else {
                fuelStatus.Caption = $"{count} · {charge}";
                fuelStatus.m_tooltip = $"{count} Coal in the top-left fuel slot\n"
                    + $"{charge} work pulses in the current charge";
            }
            statusEffects.Add(fuelStatus);
        }

        /// <summary>
        /// Makes the 5×4 inventory, 20 slots in all, and restores it from the saved base64 package
        /// if there is one.
        /// </summary>
        private static Inventory CreateStorage(ItemDrop.ItemData item) {
            Inventory inventory = new Inventory(DisplayName, null, 5, 4);
            if (item.m_customData.TryGetValue(ContentsKey, out string saved))
                inventory.Load(new ZPackage(saved));
            // Each change raises the shared revision, re-serializes all contents into the item and
            // makes the owner's inventory recompute total weight, so the GetWeight postfix shows
            // the new load.
            inventory.m_onChanged += () => {
                packRevision++;
                ZPackage package = new ZPackage();
                inventory.Save(package);
                item.m_customData[ContentsKey] = package.GetBase64();
                if (Player.m_localPlayer is { } owner && owner.GetInventory().ContainsItem(item))
                    UpdateWeight(owner.GetInventory());
            };
            return inventory;
        }

        /// <summary>
        /// Only packs that have saved contents are checked. A pack that has never changed keeps its
        /// base weight without creating storage.
        /// </summary>
        private static void IncludeContentsWeight(ItemDrop.ItemData __instance, ref float __result) {
            if (IsPack(__instance) && __instance.m_customData.ContainsKey(ContentsKey))
                __result += Contents(__instance).GetTotalWeight() * 0.1f;
        }

        /// <summary>
        /// This prefix on right-click returns false, which skips the game's handler, only when
        /// shift is held on the equipped pack. Any other click falls through.
        /// </summary>
        private static bool OpenFromInventory(InventoryGui __instance, ItemDrop.ItemData item) {
            Player player = Player.m_localPlayer;
            if (!player
                || !IsPack(item)
                || Equipped(player) != item
                || (!ZInput.GetKey(KeyCode.LeftShift) && !ZInput.GetKey(KeyCode.RightShift))) {
                return true;
            }
            Open(__instance, player, item);
            return false;
        }

        /// <summary>
        /// Runs every frame before the inventory GUI updates and acts only on the frame the bound
        /// key is pressed.
        /// </summary>
        private static void OpenFromKey(InventoryGui __instance) {
            KeyCode key = openKey.Value;
            if (key == KeyCode.None || !ZInput.GetKeyDown(key))
                return;
            Player player = Player.m_localPlayer;
            if (!player
                || player.IsDead()
                || player.InIntro() || player.InCutscene() || player.IsTeleporting()
                || GameCamera.InFreeFly() || Minimap.IsOpen() || Hud.InBuildUi()
                || VehicleUse.InputBlocked()
                || (TextViewer.instance && TextViewer.instance.IsVisible()))
                return;
            ItemDrop.ItemData item = Equipped(player);
            if (item == null)
                return;
            // The "Inventory" button state is cleared so the same press does not also drive the
            // game's own inventory toggle.
            ZInput.ResetButtonStatus("Inventory");
            Open(__instance, player, item);
        }

        /// <summary>
        /// Shows the inventory GUI if it is hidden, then moves UI focus to the pack's grid.
        /// </summary>
        internal static void Open(InventoryGui gui, Player player, ItemDrop.ItemData item) {
            if (!InventoryGui.IsVisible())
                gui.Show(null);
            OpenPackGroup(gui);
        }

        /// <summary>
        /// Returns the equipped pack's contents only for the local player. For anyone else, or with
        /// no pack, it returns null.
        /// </summary>
        internal static Inventory CraftingContents(Player player) =>
            player && player == Player.m_localPlayer
                && Equipped(player) is { } pack
                    ? Contents(pack) : null;

        /// <summary>
        /// Sets up the hooks that let crafting and building count and spend items stored in the
        /// pack.
        /// </summary>
        private static void RegisterPackCrafting(Harmony harmony) {
            // Each preview prefix is paired with the RestoreStock finalizer. Harmony runs
            // finalizers even when the original throws, so the widened item list is always put
            // back.
            void Patch(Type type, string target, string prefix, Type[] parameters = null) =>
                harmony.Patch(AccessTools.DeclaredMethod(type, target, parameters),
                    prefix: Hook(prefix), finalizer: Hook(nameof(RestoreStock)));

            // A postfix on IsTeleportable also looks at the contents of each pack carried.
            harmony.Patch(
                original: AccessTools.Method(typeof(Inventory), nameof(Inventory.IsTeleportable)),
                postfix: Hook(nameof(CheckPackedPortalItems)));
            Patch(typeof(Player), nameof(Player.HaveRequirementItems), nameof(PreviewRecipe));
            Patch(typeof(Player), nameof(Player.HaveRequirements), nameof(PreviewPiece),
                    new[] { typeof(Piece), typeof(Player.RequirementMode) });
            // This picks the GetAmount overload whose second and third parameters are by
            // reference.
            Patch(typeof(Recipe), nameof(Recipe.GetAmount), nameof(PreviewYield),
                new[] { typeof(int), typeof(int).MakeByRefType(), typeof(ItemDrop.ItemData).MakeByRefType(), typeof(int) });
            Patch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement), nameof(PreviewRequirement));
            Patch(typeof(Inventory),
                "ItemCheated", nameof(PreviewProvenance),
                new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) });
            // DoCrafting and ConsumeResources mark the player as spending for as long as they run,
            // and EndSpend puts the previous value back.
            foreach (MethodInfo method in new[] {
                AccessTools.DeclaredMethod(
                    typeof(InventoryGui), "DoCrafting"),
                AccessTools.DeclaredMethod(typeof(Player), nameof(Player.ConsumeResources))
            }) {
                harmony.Patch(method, prefix: Hook(method.DeclaringType == typeof(Player)
                    ? nameof(BeginPlayerSpend) : nameof(BeginSpend)),
                    finalizer: Hook(nameof(EndSpend)));
            }
            // On this RemoveItem overload, the prefix measures the shortfall before removal and
            // the postfix takes that shortfall from the pack.
            harmony.Patch(
                original: AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.RemoveItem),
                    new[] { typeof(string), typeof(int), typeof(int), typeof(bool) }),
                prefix: Hook(nameof(GetPackPayment)), postfix: Hook(nameof(PayFromPack)));
        }

        private static HarmonyMethod Hook(string name) =>
            new HarmonyMethod(typeof(SurtlingBackpack), name);

        /// <summary>
        /// Returns false when another type with that name exposes an Active property that reports
        /// true. The lookup runs once and is cached, and with no such type the pack always handles
        /// crafting.
        /// </summary>
        private static bool HandlesCrafting() {
            if (nearbyCraftingActive == null) {
                Type type = AccessTools.TypeByName("Solrenia.FieldArtillery.NearbyCrafting");
                MethodInfo method = type == null
                    ? null
                    : AccessTools.PropertyGetter(type, "Active");
                nearbyCraftingActive = method == null
                    ? () => false
                    : AccessTools.MethodDelegate<Func<bool>>(method);
            }
            return !nearbyCraftingActive();
        }

        private static Func<bool> nearbyCraftingActive;

        /// <summary>
        /// This can only change a true result to false. It applies when the local player's
        /// inventory holds a pack whose contents are not teleportable.
        /// </summary>
        private static void CheckPackedPortalItems(Inventory __instance, bool allowAllItems, ref bool __result) {
            if (!__result || !Player.m_localPlayer
                || Player.m_localPlayer.GetInventory() != __instance) {
                return;
            }
            foreach (ItemDrop.ItemData item in __instance.GetAllItems()) {
                if (!IsPack(item) || Contents(item).IsTeleportable(allowAllItems))
                    continue;
                __result = false;
                return;
            }
        }

        /// <summary>
        /// Adds the pack items whose shared names appear in the requirements to the end of a fresh
        /// copy of the player's item list. It returns the original list so it can be restored. When
        /// nothing is added it returns a default view, whose Restore does nothing.
        /// </summary>
        private static StockView ShowStock(Player player, Piece.Requirement[] requirements) {
            if (requirements == null || !HandlesCrafting()
                || CraftingContents(player) is not { } bag) {
                return default;
            }
            HashSet<string> names = requirements
                .Where(req => req.m_resItem)
                .Select(req => req.m_resItem.m_itemData.m_shared.m_name)
                .ToHashSet();
            Inventory inventory = player.GetInventory();
            List<ItemDrop.ItemData> original = Items(inventory);
            // Items already in the player's list are skipped so none is counted twice.
            ItemDrop.ItemData[] live = bag.GetAllItems().Where(item =>
                names.Contains(item.m_shared.m_name) && !original.Contains(item)).ToArray();
            if (live.Length == 0)
                return default;
            // A new list is assigned, so the original list object stays unchanged for Restore.
            Items(inventory) = original.Concat(live).ToList();
            return new StockView(inventory, original);
        }

        /// <summary>
        /// Discovery checks are left alone, so pack contents do not unlock recipes.
        /// </summary>
        private static void PreviewRecipe(Player __instance, Recipe piece, bool discover, out StockView __state) {
            __state = discover ? default : ShowStock(__instance, piece.m_resources);
        }

        /// <summary>
        /// The IsKnown mode is skipped for the same reason; other modes see pack items.
        /// </summary>
        private static void PreviewPiece(Player __instance, Piece piece, Player.RequirementMode mode,
            out StockView __state) {
            __state = mode == Player.RequirementMode.IsKnown
                ? default : ShowStock(__instance, piece.m_resources);
        }

        private static void PreviewYield(Recipe __instance, out StockView __state) {
            __state = ShowStock(Player.m_localPlayer, __instance.m_resources);
        }

        private static void PreviewRequirement(Piece.Requirement req, Player player, out StockView __state) {
            __state = ShowStock(player, new[] { req });
        }

        /// <summary>
        /// Widens the list only while a tracked spend is running on this exact inventory.
        /// </summary>
        private static void PreviewProvenance(Inventory __instance, Piece.Requirement[] resources,
            out StockView __state) {
            __state = !spending || spending.GetInventory() != __instance
                ? default : ShowStock(spending, resources);
        }

        private static void RestoreStock(StockView __state) {
            __state.Restore();
        }

        private static void BeginPlayerSpend(Player __instance, out Player __state) =>
            BeginSpend(__instance, out __state);

        /// <summary>
        /// Saves the previous spender in __state and marks the local player only when the pack
        /// handles crafting. Nested patched calls then get the outer value back.
        /// </summary>
        private static void BeginSpend(Player player, out Player __state) {
            __state = spending;
            if (HandlesCrafting() && player && Player.m_localPlayer == player)
                spending = player;
        }

        private static void EndSpend(Player __state) {
            spending = __state;
        }

        /// <summary>
        /// Set between BeginSpend and EndSpend. RemoveItem and ItemCheated check it to tell a craft
        /// or build payment from other removals.
        /// </summary>
        private static Player spending;

        /// <summary>
        /// Records how many units the player's inventory lacks. For example, a request for 10 with
        /// 4 carried stores 6, and if 10 or more are carried it stores 0.
        /// </summary>
        private static void GetPackPayment(Inventory __instance, string name, int amount,
            int itemQuality, bool worldLevelBased, out int __state) {
            __state = spending && __instance == spending.GetInventory()
                ? Math.Max(0, amount - __instance.CountItems(name, itemQuality, worldLevelBased)) : 0;
        }

        /// <summary>
        /// Removes up to the recorded shortfall from the pack. With a shortfall of 6 and 3 in the
        /// pack, it removes 3.
        /// </summary>
        private static void PayFromPack(string name, int itemQuality, bool worldLevelBased, int __state) {
            if (__state <= 0 || CraftingContents(spending) is not { } bag)
                return;
            int amount = Math.Min(__state, bag.CountItems(name, itemQuality, worldLevelBased));
            if (amount > 0)
                bag.RemoveItem(name, amount, itemQuality, worldLevelBased);
        }

        /// <summary>
        /// Holds an inventory and its original item list. A default instance has a null bag, so
        /// Restore does nothing.
        /// </summary>
        private readonly struct StockView {
            private readonly Inventory bag;
            private readonly List<ItemDrop.ItemData> entries;
            public StockView(Inventory bag, List<ItemDrop.ItemData> entries) {
                this.bag = bag;
                this.entries = entries;
            }
            internal void Restore() {
                if (bag != null)
                    Items(bag) = entries;
            }
        }

        /// <summary>
        /// The chest update drives the panel's display and refresh, the drag and selection prefixes
        /// handle pack items, and hiding the GUI also hides the panel.
        /// </summary>
        private static void RegisterPackPanel(Harmony harmony) {
            harmony.Patch(AccessTools.DeclaredMethod(
                    typeof(InventoryGui), "UpdateContainer"),
                prefix: Hook(nameof(BeforeChestUpdate)),
                postfix: Hook(nameof(AfterChestUpdate)),
                finalizer: Hook(nameof(EndChestUpdate)));
            harmony.Patch(AccessTools.DeclaredMethod(
                    typeof(InventoryGui), "SetupDragItem"),
                prefix: Hook(nameof(PreservePackDrag)));
            harmony.Patch(AccessTools.DeclaredMethod(
                    typeof(InventoryGui), "OnSelectedItem"),
                prefix: Hook(nameof(SelectPackItem)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(InventoryGui), nameof(InventoryGui.Hide)),
                postfix: Hook(nameof(HidePackPanel)));
        }

        /// <summary>
        /// True only while UpdateContainer runs for the panel's GUI with no container, or with one
        /// this client does not own.
        /// </summary>
        private static bool updatingEmptyChest;

        private static void BeforeChestUpdate(InventoryGui __instance) {
            updatingEmptyChest = panel?.Gui == __instance
                && (!CurrentChest(__instance) || !CurrentChest(__instance).IsOwner());
        }

        private static void EndChestUpdate() {
            updatingEmptyChest = false;
        }

        /// <summary>
        /// While that flag is set, a call that clears the drag (item null) is skipped when the drag
        /// started in the pack. This keeps a pack drag alive through the container update.
        /// </summary>
        private static bool PreservePackDrag(InventoryGui __instance, ItemDrop.ItemData item) {
            return item != null || !updatingEmptyChest || panel?.Stock == null
                || DragInventory(__instance) != panel.Stock;
        }

        /// <summary>
        /// Runs after each chest update. It redraws the panel while the GUI is visible and a pack
        /// is worn, and otherwise hides it.
        /// </summary>
        private static void AfterChestUpdate(InventoryGui __instance, Player player) {
            updatingEmptyChest = false;
            if (!InventoryGui.IsVisible() || CraftingContents(player) is not { } stock) {
                HidePackPanel(__instance);
                return;
            }
            PackPanel view = GetPanel(__instance);
            view.Display(stock, DragItem(__instance));
            // Refreshes the crafting panel once per contents revision, and only while the craft
            // timer is negative.
            if (view.Revision != packRevision && CraftTimer(__instance) < 0f) {
                view.Revision = packRevision;
                if (HandlesCrafting())
                    RefreshCraft(__instance, false);
            }
        }

        /// <summary>
        /// Does nothing unless the panel belongs to this GUI and is showing. A drag that started in
        /// the pack is cleared first, so no drag refers to the hidden inventory.
        /// </summary>
        private static void HidePackPanel(InventoryGui __instance) {
            if (panel?.Gui != __instance || !panel.Root.gameObject.activeSelf)
                return;
            if (panel.Stock != null && DragInventory(__instance) == panel.Stock)
                SetDrag(__instance, null, null, 1);
            panel.Hide();
        }

        /// <summary>
        /// Keeps one panel and builds a new one when the GUI instance changes.
        /// </summary>
        private static PackPanel GetPanel(InventoryGui gui) {
            if (panel?.Gui != gui)
                panel = new PackPanel(gui);
            return panel;
        }

        /// <summary>
        /// Draws the pack contents and gives focus to the pack grid's UI group.
        /// </summary>
        private static void OpenPackGroup(InventoryGui gui) {
            PackPanel view = GetPanel(gui);
            view.Display(CraftingContents(Player.m_localPlayer), DragItem(gui));
            ActivateGroup(gui, view.Grid.m_uiGroup, false);
        }

        /// <summary>
        /// This prefix on slot selection returns false to take over a click and true to leave it to
        /// the game.
        /// </summary>
        private static bool SelectPackItem(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item,
            InventoryGrid.Modifier mod) {
            if (panel?.Gui != __instance || panel.Stock is not { } stock || !Player.m_localPlayer)
                return true;
            bool fromPack = grid.GetInventory() == stock;
            ItemDrop.ItemData drag = DragItem(__instance);
            Inventory dragSource = DragInventory(__instance);
            // Blocks dropping a pack into the pack's own grid and dropping pack contents onto a
            // pack.
            if (fromPack && IsPack(drag) || dragSource == stock && IsPack(item))
                return false;
            // Only a move-modifier click on an item, with nothing being dragged, is handled here.
            if (drag != null || item == null || mod != InventoryGrid.Modifier.Move)
                return true;
            Player player = Player.m_localPlayer;
            Inventory own = player.GetInventory();
            // Moves from the player grid are handled only when no chest is open, so chest
            // transfers keep their own behavior.
            if (!fromPack && (grid.GetInventory() != own || CurrentChest(__instance)))
                return true;
            // Quest items and packs never move between the pack and the player inventory.
            if (item.m_shared.m_questItem || IsPack(item))
                return false;
            Inventory target = fromPack ? own : stock;
            Inventory source = fromPack ? stock : own;
            // When the target has no room the click is still used up, and nothing moves.
            if (target.CanAddItem(item, item.m_stack)) {
                player.RemoveEquipAction(item);
                player.UnequipItem(item, true);
                target.MoveItemToThis(source, item);
            }
            return false;
        }

        /// <summary>
        /// Shared by the hooks above; only one panel exists at a time.
        /// </summary>
        private static PackPanel panel;
        /// <summary>
        /// Raised on every contents change; PackPanel.Revision stores the value it last acted on.
        /// </summary>
        private static int packRevision;

        /// <summary>
        /// Builds the pack panel from the GUI's chest grid and chest art, then places it on screen.
        /// </summary>
        private sealed class PackPanel {
            internal readonly InventoryGui Gui;
            internal readonly RectTransform Root;
            internal readonly InventoryGrid Grid;
            private readonly TMP_Text title;
            internal Inventory Stock { get; private set; }
            /// <summary>
            /// Starts at -1 so the first display after a change refreshes crafting.
            /// </summary>
            internal int Revision = -1;
            private readonly Vector2 size;
            private readonly List<Rect> obstacles = new List<Rect>(5);
            private readonly Vector3[] corners = new Vector3[4];

            /// <summary>
            /// Copies the chest grid's spacing, element prefab and callbacks, so slots behave like
            /// chest slots.
            /// </summary>
            internal PackPanel(InventoryGui gui) {
                Gui = gui;
                Root = Rect("Engine Pack panel", gui.m_inventoryRoot, Vector2.zero, Vector2.zero);
                Root.gameObject.SetActive(false);
                InventoryGrid chestGrid = gui.ContainerGrid;
                float space = chestGrid.m_elementSpace;
                // The panel is 5×4 cells plus the header, the footer and 12 units of padding on
                // each side. For example, a spacing of 70 gives 374 by 368.
                size = new Vector2(5f * space + 24f, 4f * space + Header + Footer + 24f);
                Root.sizeDelta = size;

                Image panelImage = Root.gameObject.AddComponent<Image>();
                // Picks a background from the chest art. It takes enabled, mostly opaque images
                // wider than 250 that are not selection or highlight art, preferring wood sprites,
                // then ones named "bkg", then the largest. With no match it falls back to a flat
                // dark color.
                Image artwork = gui.m_container.GetComponentsInChildren<Image>(true)
                    .Where(image => image.sprite && image.enabled && image.color.a > 0.5f)
                    .Where(image => image.rectTransform.rect.width > 250f
                        && !image.name.Contains("selected", StringComparison.OrdinalIgnoreCase)
                        && !image.sprite.name.Contains("highlight", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(image => image.sprite.name.Contains("wood", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(image => image.name.Equals("bkg", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(image => image.rectTransform.rect.size.sqrMagnitude)
                    .FirstOrDefault();
                if (artwork) {
                    panelImage.sprite = artwork.sprite;
                    panelImage.type = artwork.type;
                    panelImage.color = Color.white;
                } else
                    panelImage.color = new Color(0.07f, 0.06f, 0.05f, 0.96f);
                panelImage.raycastTarget = false;

                title = UnityEngine.Object.Instantiate(gui.m_containerName, Root, false);
                title.gameObject.SetActive(true);
                title.rectTransform.anchorMin = title.rectTransform.anchorMax = new Vector2(0f, 1f);
                title.rectTransform.pivot = new Vector2(0f, 1f);
                title.rectTransform.sizeDelta = new Vector2(size.x - 24f, Header);
                title.rectTransform.anchoredPosition = new Vector2(Padding, -5f);
                title.fontSize = Mathf.Min(21f, title.fontSize);
                title.alignment = TextAlignmentOptions.Center;
                title.raycastTarget = false;

                RectTransform gridRect = Rect("Grid", Root, new Vector2(0f, 1f), new Vector2(5f * space, 4f * space));
                gridRect.anchoredPosition = new Vector2(Padding, -Header);
                Grid = gridRect.gameObject.AddComponent<InventoryGrid>();
                Grid.m_gridRoot = Rect("Slots", gridRect, new Vector2(0f, 1f), gridRect.sizeDelta);
                Grid.m_elementSpace = space;
                Grid.m_elementPrefab = chestGrid.m_elementPrefab;
                Grid.m_uiGroup = Root.gameObject.AddComponent<UIGroupHandler>();
                Grid.m_tooltipAnchor = Root;
                Grid.m_onSelected = chestGrid.m_onSelected;
                Grid.m_onReleased = chestGrid.m_onReleased;
                Grid.m_onRightClick = chestGrid.m_onRightClick;
                Grid.m_onEnter = chestGrid.m_onEnter;
                Grid.CanDropDragOntoItem = chestGrid.CanDropDragOntoItem;
                // Moving up out of the grid sends focus to the player inventory grid.
                Grid.OnMoveToUpperInventoryGrid = _ =>
                    ActivateGroup(gui, gui.m_player.GetComponentInChildren<InventoryGrid>().m_uiGroup, true);
                // Adding the group to the GUI's group list lets the GUI switch focus to the pack
                // grid.
                Gui.m_uiGroups = Gui.m_uiGroups.Append(Grid.m_uiGroup).ToArray();

                // Two buttons cloned from the chest buttons sit side by side along the bottom
                // edge, each taking half the width.
                AddAction(gui.m_takeAllButton, "Pack take all", Padding, TakeAll);
                AddAction(gui.m_stackAllButton, "Pack place stacks", size.x * 0.5f + 3f, PlaceStacks);
            }

            private void AddAction(Button template, string name, float x, UnityEngine.Events.UnityAction action) {
                Button button = UnityEngine.Object.Instantiate(template, Root, false);
                button.name = name;
                button.gameObject.SetActive(true);
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(action);
                RectTransform rect = (RectTransform)button.transform;
                rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
                rect.anchoredPosition = new Vector2(x, 9f);
                rect.sizeDelta = new Vector2(size.x * 0.5f - Padding - 3f, 30f);
            }

            /// <summary>
            /// Moves everything from the pack into the player inventory, but only while the panel
            /// still shows the equipped pack.
            /// </summary>
            private void TakeAll() {
                Player player = Player.m_localPlayer;
                if (Stock != null && CraftingContents(player) == Stock)
                    player.GetInventory().MoveAll(Stock);
            }

            /// <summary>
            /// Stacks matching player items into existing pack stacks.
            /// </summary>
            private void PlaceStacks() {
                Player player = Player.m_localPlayer;
                if (Stock != null && CraftingContents(player) == Stock)
                    Stock.StackAll(player.GetInventory(), true);
            }

            private static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 size) {
                RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
                rect.SetParent(parent, false);
                rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
                rect.sizeDelta = size;
                rect.anchoredPosition = Vector2.zero;
                return rect;
            }

            /// <summary>
            /// Ignores null, so a call without a pack leaves the panel as it is.
            /// </summary>
            internal void Display(Inventory inventory, ItemDrop.ItemData drag) {
                if (inventory == null)
                    return;
                Stock = inventory;
                Root.gameObject.SetActive(true);
                Position();
                Grid.UpdateInventory(inventory, null, drag);
                // The title weight is the same one-tenth value that GetWeight adds.
                title.text = $"{DisplayName}   ·   {inventory.GetTotalWeight() * 0.1f:0.#} wt";
                // Finds the top-left slot, which is the fuel slot, so it can be labeled.
                InventoryElement corner = FindCell(Grid, 0, 0, inventory.GetWidth());
                if (corner) {
                    // The label is copied from the slot's binding text once, and copied again only
                    // when the label is gone or the slot element has changed.
                    if (!fuelBinding || fuelBinding.transform.parent != corner.transform) {
                        fuelBinding = UnityEngine.Object.Instantiate(
                            corner.transform.Find("binding").GetComponent<TMP_Text>(),
                            corner.transform, false);
                        fuelBinding.gameObject.SetActive(true);
                        fuelBinding.enabled = true;
                        fuelBinding.text = "Fuel";
                        fuelBinding.fontSize = 14f;
                        fuelBinding.color = new Color32(255, 204, 118, 255);
                        fuelBinding.raycastTarget = false;
                        RectTransform rect = fuelBinding.rectTransform;
                        rect.anchorMin = new Vector2(0f, 1f);
                        rect.anchorMax = new Vector2(1f, 1f);
                        rect.pivot = new Vector2(0.5f, 1f);
                        rect.anchoredPosition = new Vector2(0f, -1f);
                        rect.sizeDelta = new Vector2(0f, 16f);
                        fuelBinding.alignment = TextAlignmentOptions.Center;
                    }
                }
            }

            /// <summary>
            /// Returns focus to the player grid before hiding, so no focus is left on an inactive
            /// group.
            /// </summary>
            internal void Hide() {
                if (Grid.m_uiGroup.IsActive)
                    ActivateGroup(Gui, Gui.m_player.GetComponentInChildren<InventoryGrid>().m_uiGroup, false);
                Root.gameObject.SetActive(false);
                Stock = null;
            }

            /// <summary>
            /// Searches candidate spots at falling scales and picks the spot closest to just below
            /// the player panel's left edge that stays on screen and clears every visible GUI
            /// panel.
            /// </summary>
            private void Position() {
                RectTransform parent = (RectTransform)Root.parent;
                // Converts a rect's world corners into the parent's local space, so all
                // comparisons share one space.
                Rect Bounds(RectTransform rect) {
                    rect.GetWorldCorners(corners);
                    Vector2 a = parent.InverseTransformPoint(corners[0]);
                    Vector2 b = parent.InverseTransformPoint(corners[2]);
                    return UnityEngine.Rect.MinMaxRect(a.x, a.y, b.x, b.y);
                }

                void AddObstacle(RectTransform rect) {
                    if (rect && rect.gameObject.activeInHierarchy)
                        obstacles.Add(Bounds(rect));
                }

                // The screen bounds come from the root canvas and are inset by Outside on every
                // side.
                RectTransform reference = (RectTransform)Gui.GetComponentInParent<Canvas>().rootCanvas.transform;
                Rect screen = Bounds(reference);
                screen = UnityEngine.Rect.MinMaxRect(screen.xMin + Outside, screen.yMin + Outside,
                    screen.xMax - Outside, screen.yMax - Outside);
                obstacles.Clear();
                AddObstacle(Gui.m_player);
                AddObstacle(Gui.m_container);
                AddObstacle(Gui.m_crafting);
                AddObstacle(Gui.m_info);
                AddObstacle(Gui.m_player.Find("DLC Tweaks equipment") as RectTransform);
                Rect playerRect = Bounds(Gui.m_player);
                Vector2 best = Vector2.zero;
                float bestScale = 0f;
                float bestDistance = float.MaxValue;
                // Candidate left edges are the player panel's left edge, the screen's left edge, a
                // centered spot, the right edge of each obstacle plus a margin and the last spot
                // flush right. Candidate top edges work the same way.
                float[] leftTargets = { playerRect.xMin, screen.xMin, screen.center.x - size.x * 0.5f };
                float[] bottomTargets = { playerRect.yMin - Outside, screen.yMax };

                // Scales run from 1.0 down to 0.25 in steps of 0.05. The loop stops after the
                // first scale where any candidate fits.
                for (int scaleStep = 20; scaleStep >= 5 && bestScale == 0f; scaleStep--) {
                    float scale = scaleStep / 20f;
                    Vector2 scaledSize = size * scale;
                    foreach (float targetX in leftTargets.Concat(obstacles.Select(rect => rect.xMax + Outside))
                        .Append(screen.xMax - scaledSize.x)) {
                        foreach (float targetY in bottomTargets.Concat(obstacles.Select(rect => rect.yMin - Outside))
                            .Append(screen.yMin + scaledSize.y)) {
                            // targetY is the top edge, so the rect reaches down by the panel
                            // height.
                            Rect candidate = new Rect(targetX, targetY - scaledSize.y, scaledSize.x, scaledSize.y);
                            if (!screen.Contains(candidate.min) || candidate.xMax > screen.xMax
                                || candidate.yMax > screen.yMax
                                || obstacles.Any(candidate.Overlaps)) {
                                continue;
                            }
                            // Scores a candidate by the squared distance from its top-left to just
                            // below the player panel's left corner; a smaller score wins.
                            float distance = (new Vector2(playerRect.xMin, playerRect.yMin - Outside)
                                - new Vector2(targetX, targetY)).sqrMagnitude;
                            if (distance < bestDistance) {
                                best = candidate.min;
                                bestScale = scale;
                                bestDistance = distance;
                            }
                        }
                    }
                }
                // When nothing fits even at 0.25, bestScale stays 0 and the panel is scaled to
                // zero.
                Root.localScale = Vector3.one * bestScale;
                Root.anchoredPosition = best - parent.rect.min;
            }
        }

        /// <summary>
        /// Layout sizes in canvas units: the title height, the button strip height, the side inset
        /// and the gap kept from screen edges and other panels.
        /// </summary>
        private const float Header = 31f;
        private const float Footer = 33f;
        private const float Padding = 12f;
        private const float Outside = 9f;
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
