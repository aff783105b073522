/*
 * Exercises the engine pack and its tools through the shared plug-in boot. Wearing starts the
 * plug-in and equips a pack on a new player, and each test reaches the pack's own inventory
 * through SurtlingBackpack.Contents. The tests check several behaviours: contents persist in the
 * item's custom data and add a tenth of their weight, and building draws from the pack. The drill
 * and chainsaw spend one coal pulse per strike. The inventory screen shows a pack panel and moves
 * items both ways, and the hauler cart is buildable and lights its furnace when it holds coal.
 */
using System.Linq;
using FieldArtillery.Example;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

namespace FieldArtillery.Tests
{
    [Collection("plugin")]
    public class SurtlingPackTests
    {
        /// <summary>
        /// Starts the plug-in, spawns a player at x, which is 800 unless a test needs its own spot,
        /// and equips the pack given to them. The pack item comes back through out for tests that
        /// read its contents or fuel.
        /// </summary>
        static Player Wearing(out ItemDrop.ItemData pack, float x = 800f)
        {
            Stage.Start();
            var player = HostBoot.SpawnPlayer(new Vector3(x, 0f, 0f));
            pack = HostBoot.Give(player, SurtlingBackpack.Id);
            player.EquipItem(pack);
            return player;
        }

        [Fact]
        public void PackContentsAreSavedInTheItemAndWeighATenth()
        {
            Wearing(out var pack);
            // This is the empty pack's weight, the base that contents add to.
            float bare = pack.GetWeight();
            var contents = SurtlingBackpack.Contents(pack);
            // A new pack has 20 empty slots.
            Assert.Equal(20, contents.GetEmptySlots());
            Assert.True(contents.AddItem(Stage.Item("Wood", 10)));
            float wood = Stage.Item("Wood", 10).GetWeight();
            // Ten wood add only a tenth of their weight: if the wood weighs w, the pack weighs
            // bare + 0.1w, compared to three decimals.
            Assert.Equal(bare + wood * 0.1f, pack.GetWeight(), 3);

            // A clone with a copied custom-data dictionary acts as the item after a save and load.
            // Contents on it must be a new inventory that still holds the 10 wood, so the contents
            // live in the custom data.
            var reloaded = pack.Clone();
            reloaded.m_customData = new System.Collections.Generic.Dictionary<string, string>(pack.m_customData);
            Assert.NotSame(contents, SurtlingBackpack.Contents(reloaded));
            Assert.Equal(10, SurtlingBackpack.Contents(reloaded).CountItems(Stage.Item("Wood", 1).m_shared.m_name));
        }

        [Fact]
        public void BuildingCountsPackItemsAndPaysTheShortfallFromThePack()
        {
            var player = Wearing(out var pack);
            // Four carried wood plus ten in the pack make 14 against a cost of 10. Only one wood
            // stack is carried afterwards, so the pack's wood is counted without being moved into
            // the inventory.
            HostBoot.Give(player, "Wood", 4);
            var contents = SurtlingBackpack.Contents(pack);
            contents.AddItem(Stage.Item("Wood", 10));
            var piece = new GameObject("crate").AddComponent<Piece>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = HostBoot.Database.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10 } };
            Assert.True(player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            Assert.Equal(1, player.GetInventory().GetAllItems().Count(item => item.m_dropPrefab?.name == "Wood"));

            // Paying 10 takes all 4 carried wood and the shortfall of 6 from the pack, which
            // leaves 4 there.
            player.ConsumeResources(piece.m_resources, 0);
            Assert.Equal(0, Stage.Count(player, "Wood"));
            Assert.Equal(4, contents.GetAllItems().Sum(item => item.m_stack));

            // With only 4 wood left anywhere, a cost of 5 can no longer be met.
            piece.m_resources[0].m_amount = 5;
            Assert.False(player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        }
            [Fact]
        public void DrillMinesRockOnlyWhileThePackHasCoalSpendingOnePulseAStrike()
        {
            var player = Wearing(out var pack);
            var drill = HostBoot.Give(player, SurtlingTools.Drill);
            player.EquipItem(drill);
            // The rock sits 2 units ahead of the eyes on the static_solid layer. Its 10000 health
            // is large enough that strikes can be read off as health lost.
            var rock = new GameObject("rock", typeof(ZNetView)) { layer = LayerMask.NameToLayer("static_solid") };
            rock.transform.position = player.GetEyePoint() + player.transform.forward * 2f;
            rock.AddComponent<BoxCollider>().size = Vector3.one;
            var ore = rock.AddComponent<MineRock>();
            ore.m_health = 10000f;
            void Hold(int frames) => Stage.Hold(player, frames);

            // With no coal, 20 held frames deal no damage. The HUD fuel reads 0 · 0, and the
            // player is told where to load coal.
            Hold(20);
            Assert.Equal(10000f, ore.m_health);
            Assert.Equal("0 · 0", Stage.FuelShown());
            Assert.Contains("Load Coal into the Engine Pack's top-left fuel slot.", player.m_messages);

            var cargo = SurtlingBackpack.Contents(pack);
            // The coal goes into slot (0, 0), the top-left fuel slot the message names.
            cargo.AddItem(Stage.Item("Coal", 1), 1, 0, 0);
            Hold(50);
            // Strikes are counted as health lost divided by PickDamage, and 50 frames give 5 or 6.
            // The coal is taken from its slot as PulsesPerCoal pulses and each strike spends one,
            // so the stored fuel is PulsesPerCoal minus the strikes.
            int strikes = Mathf.RoundToInt((10000f - ore.m_health) / SurtlingHarvest.PickDamage);
            Assert.InRange(strikes, 5, 6);
            Assert.Empty(cargo.GetAllItems());
            Assert.Equal(SurtlingTools.PulsesPerCoal - strikes, SurtlingBackpack.Fuel(pack, SurtlingTools.PulsesPerCoal));
            // The player's ZDO holds the running tool's hash under MotorKey. The HUD then shows no
            // coal and the pulses still left.
            Assert.Equal(SurtlingTools.Drill.GetStableHashCode(), player.GetComponent<ZNetView>().GetZDO().GetInt(SurtlingTools.MotorKey));
            Assert.True(player.GetComponentInChildren<SurtlingPackEngine>().IsBurning);
            Assert.Equal($"0 · {SurtlingTools.PulsesPerCoal - strikes}", Stage.FuelShown());
            Assert.Equal("surtling-drill", player.GetComponentInChildren<SurtlingMotor>().GetComponent<AudioSource>().clip.name);

            // Fifty more frames use up the pulses, and with no coal left the damage stops at
            // exactly PulsesPerCoal strikes.
            Hold(50);
            Assert.Equal(SurtlingTools.PulsesPerCoal, Mathf.RoundToInt((10000f - ore.m_health) / SurtlingHarvest.PickDamage));
        }

        // The host's inventory screen on a 1920x1080 canvas: the player panel at the top left, no chest open.
        static InventoryGui Screen()
        {
            // Panel makes a RectTransform child at the given local position and size, placed
            // relative to its parent, with no world position kept.
            RectTransform Panel(string name, Transform parent, Vector2 at, Vector2 size)
            {
                var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
                rect.SetParent(parent, false);
                rect.localPosition = at;
                rect.sizeDelta = size;
                return rect;
            }
            var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
            var holder = Panel("InventoryGui", canvas.transform, Vector2.zero, new Vector2(1920f, 1080f));
            // The holder stays inactive while the fields are wired, because Awake on the added
            // InventoryGui runs only once the holder is activated, after every reference is set.
            holder.gameObject.SetActive(false);
            var gui = holder.gameObject.AddComponent<InventoryGui>();
            gui.m_inventoryRoot = Panel("root", holder, Vector2.zero, new Vector2(1920f, 1080f));
            // The player panel is centred at (-500, 300) and is 600 by 300, so its lower-left
            // corner is (-800, 150), which the pack panel's placement is checked against.
            gui.m_player = Panel("Player", gui.m_inventoryRoot, new Vector2(-500f, 300f), new Vector2(600f, 300f));
            gui.m_playerGrid = gui.m_player.gameObject.AddComponent<InventoryGrid>();
            gui.m_playerGrid.m_uiGroup = gui.m_player.gameObject.AddComponent<UIGroupHandler>();
            gui.m_uiGroups = new[] { gui.m_playerGrid.m_uiGroup };
            // The chest panel exists but stays inactive because no chest is open. Its grid still
            // needs an element prefab that has a binding text.
            gui.m_container = Panel("Container", gui.m_inventoryRoot, new Vector2(-500f, -100f), new Vector2(600f, 300f));
            gui.m_container.gameObject.SetActive(false);
            gui.m_containerGrid = gui.m_container.gameObject.AddComponent<InventoryGrid>();
            var slot = new GameObject("slot", typeof(RectTransform));
            slot.AddComponent<InventoryElement>();
            Panel("binding", slot.transform, Vector2.zero, new Vector2(60f, 16f)).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            gui.m_containerGrid.m_elementPrefab = slot;
            gui.m_containerName = Panel("name", gui.m_container, Vector2.zero, new Vector2(300f, 30f)).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            gui.m_takeAllButton = Panel("take all", gui.m_container, Vector2.zero, new Vector2(150f, 30f)).gameObject.AddComponent<UnityEngine.UI.Button>();
            gui.m_stackAllButton = Panel("stack all", gui.m_container, Vector2.zero, new Vector2(150f, 30f)).gameObject.AddComponent<UnityEngine.UI.Button>();
            gui.m_crafting = Panel("Crafting", gui.m_inventoryRoot, new Vector2(400f, 100f), new Vector2(700f, 600f));
            gui.m_info = Panel("Info", gui.m_inventoryRoot, new Vector2(400f, -400f), new Vector2(700f, 100f));
            holder.gameObject.SetActive(true);
            return gui;
        }

        [Fact]
        public void OpenKeyShowsThePackPanelBelowThePlayerPanelAndShiftClicksMoveItemsBetweenThem()
        {
            var player = Wearing(out var pack);
            var gui = Screen();
            var contents = SurtlingBackpack.Contents(pack);
            // Ten wood go to grid position (1, 0), which leaves the fuel slot empty.
            contents.AddItem(Stage.Item("Wood", 10), 10, 1, 0);
            Input.SetKey(KeyCode.I, true);
            StandInLoop.Run(1);
            Input.SetKey(KeyCode.I, false);
            Input.Clear();

            Assert.True(InventoryGui.IsVisible());
            var panel = (RectTransform)gui.m_inventoryRoot.Find("Engine Pack panel");
            Assert.True(panel.gameObject.activeSelf);
            var grid = panel.Find("Grid").GetComponent<InventoryGrid>();
            Assert.Same(contents, grid.GetInventory());
            Assert.True(grid.m_uiGroup.IsActive);
            Assert.Contains(panel.GetComponentsInChildren<TMPro.TMP_Text>(), text => text.text == "Fuel");
            // The title shows the pack's added weight, a tenth of the wood's, with at most one
            // decimal.
            float weight = Stage.Item("Wood", 10).GetWeight() * 0.1f;
            Assert.Contains(panel.GetComponentsInChildren<TMPro.TMP_Text>(), text => text.text == $"Surtling Engine Pack   ·   {weight:0.#} wt");
            // Full size, its top-left corner 9 units below the player panel's lower-left corner.
            Assert.Equal(Vector3.one, panel.localScale);
            // The width is five 70-unit columns plus 24, which makes 374. The height is four
            // 70-unit rows plus 31, 33 and 24, which makes 368.
            Vector2 size = new Vector2(5f * 70f + 24f, 4f * 70f + 31f + 33f + 24f);
            // The top edge is 9 below y 150, so the lower-left corner is (-800, 150-9-368 = -227).
            // Subtracting the root's rect min measures this from the root's lower-left corner:
            // with min (-960, -540) it becomes (160, 313).
            Assert.Equal(new Vector2(-800f, 150f - 9f - size.y) - gui.m_inventoryRoot.rect.min, panel.anchoredPosition);

            var wood = contents.GetItemAt(1, 0);
            // A select with the Move modifier on the pack grid sends the whole stack to the
            // player, and the same select on the player grid sends it back.
            grid.m_onSelected(grid, wood, new Vector2i(1, 0), InventoryGrid.Modifier.Move);
            Assert.Empty(contents.GetAllItems());
            Assert.Equal(10, Stage.Count(player, "Wood"));
            // The player grid is refreshed with the player's inventory before its handler is used.
            gui.m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
            var carried = player.GetInventory().GetAllItems().Single(item => item.m_dropPrefab?.name == "Wood");
            gui.m_playerGrid.m_onSelected(gui.m_playerGrid, carried, carried.m_gridPos, InventoryGrid.Modifier.Move);
            Assert.Equal(0, Stage.Count(player, "Wood"));
            Assert.Equal(10, contents.GetAllItems().Sum(item => item.m_stack));
            // Moving the pack itself must leave it in the player's inventory.
            gui.m_playerGrid.m_onSelected(gui.m_playerGrid, pack, pack.m_gridPos, InventoryGrid.Modifier.Move);
            Assert.Contains(pack, player.GetInventory().GetAllItems());

            // Hiding closes the pack panel and gives the UI group back to the player grid. The
            // canvas is then destroyed so later tests start without it.
            gui.Hide();
            Assert.False(panel.gameObject.activeSelf);
            Assert.True(gui.m_playerGrid.m_uiGroup.IsActive);
            Object.Destroy(gui.transform.parent.gameObject);
        }

        [Fact]
        public void ChainsawFellsATreeAndCutsItsLogSendingItsWoodToThePack()
        {
            // x 860 keeps the tree away from the 800 spot the other pack tests use.
            var player = Wearing(out var pack, 860f);
            player.EquipItem(HostBoot.Give(player, SurtlingTools.Chainsaw));
            var cargo = SurtlingBackpack.Contents(pack);
            cargo.AddItem(Stage.Item("Coal", 1), 1, 0, 0);
            var wood = HostBoot.Database.GetItemPrefab("Wood");
            // A wood drop lying 2 units to the side must survive, so only the felled wood is
            // gathered.
            var stray = Object.Instantiate(wood, player.transform.position + Vector3.right * 2f, Quaternion.identity);

            // Timber builds a 4-high, 0.6-thick trunk with its base 2 units ahead of the player.
            // The box is centred 2 up, so it stands on that base.
            GameObject Timber(string name, Transform parent)
            {
                var timber = new GameObject(name, typeof(ZNetView));
                timber.transform.SetParent(parent, false);
                timber.transform.position = player.transform.position + player.transform.forward * 2f;
                var trunk = timber.AddComponent<BoxCollider>();
                trunk.size = new Vector3(0.6f, 4f, 0.6f); trunk.center = Vector3.up * 2f;
                return timber;
            }
            var prefabs = new GameObject("prefabs");
            // The log template sits under an inactive parent, so it is kept out of the active
            // scene and serves only as the tree's log prefab.
            prefabs.SetActive(false);
            var log = Timber("log", prefabs.transform);
            log.AddComponent<TreeLog>();
            var tree = Timber("tree", null).AddComponent<TreeBase>();
            tree.m_health = 300f;
            tree.m_logPrefab = log;
            tree.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = wood });

            // 80 held frames fell the 300-health tree and leave no log, spending exactly 3 pulses.
            // The one wood drop ends up in the pack and none in the player's inventory.
            Stage.Hold(player, 80);
            Assert.False(tree);
            Assert.Empty(Object.FindObjectsOfType<TreeLog>());
            Assert.Equal(SurtlingTools.PulsesPerCoal - 3, SurtlingBackpack.Fuel(pack, SurtlingTools.PulsesPerCoal));
            Assert.Equal(1, cargo.CountItems(wood.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            Assert.Equal(0, Stage.Count(player, "Wood"));
            Assert.True(stray);
        }

        [Fact]
        public void HaulerIsBuiltWithTheHammerAtTheWorkbenchAndItsFurnaceGlowsWhileItsCargoHoldsCoal()
        {
            Stage.Start();
            var prefab = HostBoot.Scene.GetPrefab(SurtlingTools.Hauler);
            // The hauler must be among the Hammer's build pieces and must need the workbench.
            Assert.Contains(prefab, HostBoot.Database.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            var piece = prefab.GetComponent<Piece>();
            Assert.Equal("piece_workbench", piece.m_craftingStation.name);
            Assert.Equal("FineWood x24, BronzeNails x20, Resin x12, SurtlingCore x2", string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount)));

            // The cart's furnace light is off while the cart is empty and turns on one frame after
            // three coal go into its container.
            var cart = Stage.Spawn<Vagon>(SurtlingTools.Hauler, new Vector3(880f, 0f, 0f));
            StandInLoop.Run(1);
            var glow = cart.GetComponentInChildren<SurtlingFurnace>().GetComponentInChildren<Light>();
            Assert.False(glow.enabled);
            cart.m_container.GetInventory().AddItem(Stage.Item("Coal", 3));
            StandInLoop.Run(1);
            Assert.True(glow.enabled);
        }
    }
}
