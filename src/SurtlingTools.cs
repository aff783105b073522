/*
 * Adds two powered harvesting tools and a cargo cart to the game through Harmony patches, and runs
 * the tools from the local player's update loop. Registration runs after ObjectDB and ZNetScene
 * wake: it clones a crossbow into each tool and a stock cart into the hauler, then hands any new
 * prefabs to the host. ReadTrigger swallows attack input while a tool is held and records timed
 * tap and hold windows in a per-player Controls record. UpdateTools reads those windows, spends
 * fuel from the worn pack, strikes the target and publishes motor and pack-fuel flags on the
 * player's ZDO. SurtlingMotor on each tool model reads that motor flag to spin the rotor and play
 * a loop, so other clients see the motor too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class SurtlingTools
    {
        internal const string Chainsaw = "solrenia_surtling_chainsaw";
        internal const string Drill = "solrenia_surtling_drill";
        internal const string Hauler = "solrenia_surtling_hauler";
        /// <summary>
        /// ZDO int holding the hash of the tool whose motor is running, or 0 when idle; UpdateTools
        /// writes it and SurtlingMotor reads it.
        /// </summary>
        internal const string MotorKey = "solrenia.fieldartillery.harvest.motor";
        internal const string PackFuelKey = "solrenia.fieldartillery.surtling.pack.lit";
        /// <summary>
        /// Item custom-data key for pulses left on the tool itself; ReadFuel reads it and SpendFuel
        /// clears it.
        /// </summary>
        private const string FuelKey = "solrenia.fieldartillery.harvest.charge";
        /// <summary>
        /// One Coal yields this many strikes; ReadFuel clamps leftover tool pulses to one less than
        /// this.
        /// </summary>
        internal const int PulsesPerCoal = 8;

        /// <summary>
        /// EquippedTool matches Hash against the hash of the held item's drop prefab name, so a
        /// tool prefab is recognised only if it is named with Id.
        /// </summary>
        private sealed class Tool
        {
            public readonly string Id, Mesh, Name, Target;
            public readonly int Hash;
            public readonly (string Item, int Amount)[] Cost;
            /// <summary>
            /// Built once by Register and reused on every later call.
            /// </summary>
            public GameObject Prefab;
            public Tool(string id, string mesh, string name, string target, (string Item, int Amount)[] cost)
            { Id = id; Mesh = mesh; Name = name; Target = target; Hash = id.GetStableHashCode(); Cost = cost; }
        }

        private static readonly Tool[] Tools =
        {
            new("solrenia_surtling_chainsaw", "surtling-chainsaw", "Surtling Chainsaw", "brush, trees, and logs",
                new[] { ("Bronze", 18), ("RoundLog", 8), ("SurtlingCore", 5) }),
            new("solrenia_surtling_drill", "surtling-drill", "Surtling Drill", "rock and ore",
                new[] { ("Bronze", 20), ("RoundLog", 6), ("SurtlingCore", 6) })
        };
        /// <summary>
        /// The hauler is built only when every item listed here exists in the ObjectDB.
        /// </summary>
        private static readonly (string Item, int Amount)[] HaulerCost =
        {
            ("FineWood", 24), ("BronzeNails", 20), ("Resin", 12), ("SurtlingCore", 2)
        };
        /// <summary>
        /// ToolDictionary keys are Id hashes; two tools with the same Id would throw while the type
        /// initialises.
        /// </summary>
        private static readonly Dictionary<int, Tool> ToolsByHash = Tools.ToDictionary(tool => tool.Hash);
        /// <summary>
        /// ConditionalWeakTable ties each Controls record to its Player, so the state is dropped
        /// when the Player object is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Controls> Inputs = new();
        private sealed class Controls
        {
            /// <summary>
            /// All of these are Time.time deadlines: an Until field is active while now is below
            /// it, and a Next field is a cooldown that clears once now reaches it.
            /// </summary>
            public float HeldUntil, TapUntil, MotorUntil, NextWork, NextCombat, NextFuelHint, NextCollect;
            /// <summary>
            /// The tool the windows were recorded for; switching tools resets them, and UpdateTools
            /// acts only while this matches the held tool.
            /// </summary>
            public int ToolHash;
        }

        /// <summary>
        /// Inactive parent kept across scene loads, so the cloned hauler prefab neither runs as a
        /// live object nor gets destroyed.
        /// </summary>
        private static Transform holder;
        private static GameObject hauler;
        private static IModHost host;

        /// <summary>
        /// Stores the host for later icon, sound and prefab calls, then installs every patch on a
        /// single Harmony instance.
        /// </summary>
        internal static void Apply(string pluginId, IModHost modHost)
        {
            host = modHost;
            var harmony = new Harmony(pluginId);
            // Postfixes run at Priority.Last so they see the result of other mods' postfixes.
            void After(Type type, string target, string method) => harmony.Patch(
                AccessTools.Method(type, target), postfix: new HarmonyMethod(typeof(SurtlingTools), method) { priority = Priority.Last });
            After(typeof(ObjectDB), nameof(ObjectDB.Awake), nameof(Register));
            After(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB), nameof(Register));
            // Scene wake re-runs Register, because the hauler and backpack steps need
            // ZNetScene.instance, which may still be null when ObjectDB wakes.
            After(typeof(ZNetScene), nameof(ZNetScene.Awake), nameof(RegisterScene));
            After(typeof(Player), nameof(Player.Update), nameof(UpdateTools));
            // A prefix, so the attack flags are cleared before SetControls passes them on.
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
                prefix: new HarmonyMethod(typeof(SurtlingTools), nameof(ReadTrigger)) { priority = Priority.Last });
            // The overload is picked by its exact parameter list.
            harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }),
                postfix: new HarmonyMethod(typeof(SurtlingTools), nameof(FuelTooltip)));
            SurtlingHarvest.Apply(harmony);
        }

        private static void RegisterScene(ZNetScene __instance)
        { if (ObjectDB.instance != null) Register(ObjectDB.instance); }

        /// <summary>
        /// May run several times per session; each step skips work already done (null prefab
        /// checks, Contains checks, scene lookups).
        /// </summary>
        private static void Register(ObjectDB __instance)
        {
            var stock = __instance.GetItemPrefab("CrossbowArbalest");
            var hammer = __instance.GetItemPrefab("Hammer");
            // Early in loading, these base prefabs may be absent; nothing is registered until they
            // exist.
            if (stock == null || hammer == null) return;
            // The hammer's build list is used as the recipe piece list and also receives the
            // hauler build piece.
            var forgePieces = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            foreach (var tool in Tools)
            {
                if (tool.Prefab == null) tool.Prefab = BuildTool(__instance, stock, tool);
                if (!__instance.m_items.Contains(tool.Prefab)) __instance.m_items.Add(tool.Prefab);
                ItemRegistration.RegisterRecipe(__instance, tool.Prefab, "forge", tool.Cost, forgePieces);
            }
            ItemRegistration.Refresh(__instance);
            var scene = ZNetScene.instance;
            if (scene == null) return;
            // Looks for the cart in the scene first, then by name in the hammer's pieces.
            var cart = scene.GetPrefab("Cart") ?? forgePieces.Find(piece => piece.name == "Cart");
            if (hauler == null && cart != null && HaulerCost.All(cost => __instance.GetItemPrefab(cost.Item) != null))
                hauler = BuildHauler(__instance, cart, forgePieces);
            if (hauler != null && !forgePieces.Contains(hauler)) forgePieces.Add(hauler);
            var backpack = SurtlingBackpack.Register(__instance, scene, host);
            ItemRegistration.Refresh(__instance);
            // Nulls from a missing hauler or backpack are skipped, and a prefab is passed only if
            // the scene does not already map its name to that same object.
            IEnumerable<GameObject> assets = Tools.Select(tool => tool.Prefab).Append(hauler).Append(backpack);
            host.AddPrefabs(scene, assets.Where(asset => asset != null && scene.GetPrefab(asset.name) != asset));
        }

        /// <summary>
        /// Clones the arbalest to inherit its held model and attach point, then strips the crossbow
        /// behaviour and swaps in the tool's own model.
        /// </summary>
        private static GameObject BuildTool(ObjectDB db, GameObject stock, Tool tool)
        {
            var item = ItemRegistration.CloneItem(stock, tool.Id, out var shared);
            shared.m_name = tool.Name;
            shared.m_description = $"Wear a fueled Surtling Engine Pack. Click for one strike or hold primary attack to work {tool.Target} or hit enemies. " +
                $"One Coal powers {PulsesPerCoal} work pulses. Harvests go into your engine pack first.";
            shared.m_icons = new[] { Files.PrefabIcon(host, tool.Id, Files.Icon(host, tool.Mesh)) };
            shared.m_weight = tool.Id == Chainsaw ? 3f : 3.5f;
            shared.m_useDurability = false;
            shared.m_maxQuality = 1;
            bool saw = tool.Id == Chainsaw;
            // The chainsaw takes bronze-axe slash plus a fixed chop value; the drill takes
            // bronze-pickaxe pierce plus a fixed pickaxe value.
            var damages = db.GetItemPrefab(saw ? "AxeBronze" : "PickaxeBronze").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages;
            shared.m_damages = saw
                ? new HitData.DamageTypes { m_slash = damages.m_slash, m_chop = SurtlingHarvest.ChopDamage }
                : new HitData.DamageTypes { m_pierce = damages.m_pierce, m_pickaxe = SurtlingHarvest.PickDamage };
            shared.m_damagesPerLevel = default;
            // With empty attacks and no ammo type, the item does nothing on its own; all work is
            // driven by UpdateTools.
            shared.m_ammoType = ""; shared.m_attack = new Attack(); shared.m_secondaryAttack = new Attack();
            shared.m_skillType = saw ? Skills.SkillType.WoodCutting : Skills.SkillType.Pickaxes;
            // The stock prefab must have an "attach" child with a WeaponLoadState; its existing
            // children are hidden so only the new frame shows.
            var attach = item.transform.Find("attach");
            attach.GetComponent<WeaponLoadState>().enabled = false;
            foreach (Transform child in attach) child.gameObject.SetActive(false);
            var frame = ItemModel.BuildModel(db, host, attach, tool.Mesh + "-frame", true);
            // The rotor is parented to the frame so it follows it, and it is offset to sit at the
            // blade or bit.
            var rotor = ItemModel.BuildModel(db, host, frame.transform, tool.Mesh + "-rotor", true);
            rotor.transform.localPosition = saw ? new(0.094f, 0.034f, 0.176f) : new(0f, 0.044f, 0.217f);
            var motor = frame.AddComponent<SurtlingMotor>();
            // The chainsaw rotor spins about local X and the drill about local Z.
            motor.Configure(rotor.transform, saw ? Vector3.right : Vector3.forward, tool.Hash);
            return item;
        }

        private static GameObject BuildHauler(ObjectDB db, GameObject stock, List<GameObject> pieces)
        {
            if (holder == null)
            {
                var hidden = new GameObject("Surtling hauler prefab");
                hidden.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(hidden); holder = hidden.transform;
            }
            // Instantiating under the inactive holder keeps the copy inactive, so it acts as a
            // template rather than a live cart.
            var prefab = UnityEngine.Object.Instantiate(stock, holder, false);
            prefab.name = Hauler;
            var piece = prefab.GetComponent<Piece>();
            piece.m_name = "Surtling Hauler";
            piece.m_description = "An old furnace-topped cargo cart. Harvesting tools now send materials to the Surtling Engine Pack.";
            piece.m_icon = Files.PrefabIcon(host, Hauler, piece.m_icon);
            piece.m_category = Piece.PieceCategory.Crafting;
            // Null if no workbench piece is in the list.
            piece.m_craftingStation = pieces.Find(candidate => candidate.name == "piece_workbench")?.GetComponent<CraftingStation>();
            piece.m_resources = HaulerCost.Select(cost => new Piece.Requirement
            {
                m_resItem = db.GetItemPrefab(cost.Item).GetComponent<ItemDrop>(), m_amount = cost.Amount, m_recover = true
            }).ToArray();
            var vagon = prefab.GetComponent<Vagon>();
            vagon.m_name = piece.m_name;
            TowBalance.BalanceStockChassis(vagon);
            // A cargo grid of 8 by 4 gives 32 slots.
            vagon.m_itemWeightMassFactor = .08f;
            vagon.m_container.m_name = "Surtling Hauler Cargo";
            vagon.m_container.m_width = 8; vagon.m_container.m_height = 4;
            HaulerArt.Build(db, vagon);
            return prefab;
        }

        /// <summary>
        /// Returns null for a null item, a missing drop prefab, or any item that is not one of the
        /// tools.
        /// </summary>
        private static Tool EquippedTool(ItemDrop.ItemData item)
            => item?.m_dropPrefab?.name is { } name && ToolsByHash.TryGetValue(name.GetStableHashCode(), out var tool) ? tool : null;

        /// <summary>
        /// A press opens a 0.30 s tap window. Holding refreshes a 0.22 s window on each call and
        /// clears it on release. All four attack flags are then forced false, so the game's own
        /// attack never runs with these tools.
        /// </summary>
        private static void ReadTrigger(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            if (__instance != Player.m_localPlayer || EquippedTool(__instance.GetCurrentWeapon()) is not { } tool) return;
            var state = Inputs.GetOrCreateValue(__instance);
            if (state.ToolHash != tool.Hash) { state.ToolHash = tool.Hash; state.TapUntil = state.MotorUntil = 0; }
            if (attack) state.TapUntil = Time.time + .30f;
            state.HeldUntil = attackHold ? Time.time + .22f : 0f;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        }

        /// <summary>
        /// Runs only for the local player who owns its network view, since it writes that player's
        /// ZDO.
        /// </summary>
        private static void UpdateTools(Player __instance, ZNetView ___m_nview)
        {
            if (__instance != Player.m_localPlayer || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            var state = Inputs.GetOrCreateValue(__instance);
            var pack = SurtlingBackpack.Equipped(__instance);
            var cargo = pack == null ? null : SurtlingBackpack.Contents(pack);
            var equipped = __instance.GetCurrentWeapon();
            var tool = EquippedTool(equipped);
            float now = Time.time;
            bool ready = tool != null && tool.Hash == state.ToolHash && __instance.CanMove() && !__instance.IsAttached() && !__instance.IsDead()
                && !__instance.InIntro() && !__instance.IsTeleporting() && !__instance.InDodge() && !__instance.IsBlocking() && !__instance.InMinorAction()
                && !VehicleUse.InputBlocked();
            // Any busy or blocked state cancels all windows, so the motor stops and a stale tap
            // cannot fire later.
            if (!ready) state.TapUntil = state.HeldUntil = state.MotorUntil = 0f;
            // Pulses come at most every 0.19 s: holding from now = 0 fires at 0, .19, .38, .57,
            // .76 and .95, about six per second.
            if (ready && (state.HeldUntil > now || state.TapUntil > now) && now >= state.NextWork)
            {
                bool saw = tool.Id == Chainsaw;
                bool hasTarget = SurtlingHarvest.FindTarget(__instance, saw, out var destructible, out var hit);
                // Hitting a Character adds a separate cooldown of 0.55 s for the chainsaw or 0.65
                // s for the drill.
                bool combat = destructible is Character;
                if (!combat || now >= state.NextCombat)
                {
                    state.TapUntil = 0f; state.NextWork = now + .19f;
                    // A pack is required; fuel counts if the pack has pulses, the cargo holds a
                    // coal stack, or the tool carries leftover pulses.
                    bool hasCoal = pack != null && (SurtlingBackpack.Fuel(pack, PulsesPerCoal) > 0 || SurtlingBackpack.FuelStack(cargo) != null || ReadFuel(equipped) > 0);
                    // With no target the motor revs without spending fuel; with a target,
                    // SpendFuel must succeed before the strike.
                    if (hasCoal && (!hasTarget || SpendFuel(equipped, pack, cargo)))
                    {
                        state.MotorUntil = now + .32f;
                        if (hasTarget) { if (combat) state.NextCombat = now + (saw ? .55f : .65f); SurtlingHarvest.Strike(__instance, equipped, saw, destructible, hit); }
                    }
                    else if (now >= state.NextFuelHint)
                    {
                        state.NextFuelHint = now + 1.4f;
                        __instance.Message(MessageHud.MessageType.Center,
                            pack == null ? "Wear a Surtling Engine Pack." : "Load Coal into the Engine Pack's top-left fuel slot.");
                    }
                }
            }
            // The motor stays on for 0.32 s after each pulse, longer than the 0.19 s gap, so a
            // steady hold reads as continuous running.
            int motorHash = ready && now < state.MotorUntil ? tool.Hash : 0;
            var zdo = ___m_nview.GetZDO();
            // Set only when the value differs, so the ZDO is written on changes rather than every
            // frame.
            if (zdo.GetInt(MotorKey) != motorHash) zdo.Set(MotorKey, motorHash);
            bool packFuel = cargo != null && !__instance.IsDead() && SurtlingBackpack.HasFuel(pack, cargo, PulsesPerCoal);
            if (zdo.GetBool(PackFuelKey) != packFuel) zdo.Set(PackFuelKey, packFuel);
            if (!__instance.IsDead() && !__instance.IsTeleporting() && Time.time >= state.NextCollect)
            {
                // Collection runs every 0.16 s whether or not a tool is held.
                state.NextCollect = Time.time + .16f;
                SurtlingHarvest.Collect(__instance, cargo);
            }
        }

        /// <summary>
        /// A missing or unparsable value gives 0; "12" clamps to 7 and "-3" to 0.
        /// </summary>
        private static int ReadFuel(ItemDrop.ItemData item)
            => item.m_customData.TryGetValue(FuelKey, out string value) && int.TryParse(value, out int pulses) ? Mathf.Clamp(pulses, 0, PulsesPerCoal - 1) : 0;
        /// <summary>
        /// Draws fuel in order: pulses in the pack, then leftover tool pulses (which are moved off
        /// the tool), then one Coal from cargo for a full 8. One pulse is spent and the rest is
        /// stored on the pack. For example, an empty pack, no tool pulses and 3 Coal leave 2 Coal
        /// and 7 pulses. Returns false only when all three sources fail.
        /// </summary>
        private static bool SpendFuel(ItemDrop.ItemData tool, ItemDrop.ItemData pack, Inventory cargo)
        {
            int pulses = SurtlingBackpack.Fuel(pack, PulsesPerCoal);
            if (pulses == 0)
            {
                pulses = ReadFuel(tool);
                if (pulses > 0)
                    tool.m_customData.Remove(FuelKey);
                else
                {
                    var coal = SurtlingBackpack.FuelStack(cargo);
                    if (coal == null || !cargo.RemoveItem(coal, 1)) return false;
                    pulses = PulsesPerCoal;
                }
            }
            SurtlingBackpack.SetFuel(pack, pulses - 1);
            return true;
        }

        /// <summary>
        /// Appends to the plain item tooltip only, not in crafting or appended views, and only
        /// while the local player wears a pack; it shows the found coal stack (0 if none) and the
        /// pack's pulses.
        /// </summary>
        private static void FuelTooltip(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
        {
            if (!crafting && !appending && EquippedTool(item) != null && Player.m_localPlayer is { } player &&
                SurtlingBackpack.Equipped(player) is { } pack)
                __result += $"\nEngine fuel <color=orange>{SurtlingBackpack.FuelStack(SurtlingBackpack.Contents(pack))?.m_stack ?? 0} Coal</color> · {SurtlingBackpack.Fuel(pack, PulsesPerCoal)} work pulses";
        }

        /// <summary>
        /// Any hash other than the chainsaw's gets the drill sound.
        /// </summary>
        internal static AudioClip MotorClip(int hash) => Files.Sound(host, hash == Chainsaw.GetStableHashCode() ? "surtling-chainsaw" : "surtling-drill");
    }

    /// <summary>
    /// Fields are serialized so the values set by Configure on the prefab carry over when Unity
    /// instantiates it.
    /// </summary>
    public sealed class SurtlingMotor : MonoBehaviour
    {
        [SerializeField] private Transform rotor;
        [SerializeField] private Vector3 axis;
        [SerializeField] private int toolHash;
        private ZNetView wearer;
        /// <summary>
        /// Rotor rotation at Start; each frame's spin is applied on top of it.
        /// </summary>
        private Quaternion rest;
        private float angle, rpm;
        private AudioSource sound;
        internal void Configure(Transform part, Vector3 rotationAxis, int hash)
        { rotor = part; axis = rotationAxis; toolHash = hash; }
        private void Start()
        {
            wearer = GetComponentInParent<Player>()?.GetComponent<ZNetView>();
            // Disables itself when the model is not under a Player or has no rotor, so Update
            // never touches a null wearer.
            if (wearer == null || rotor == null) { enabled = false; return; }
            rest = rotor.localRotation;
            var source = ZNetScene.instance?.GetPrefab("sfx_build_hammer_metal")?.GetComponentInChildren<ZSFX>(true);
            var clip = SurtlingTools.MotorClip(toolHash);
            if (clip != null)
            {
                sound = gameObject.AddComponent<AudioSource>();
                sound.clip = clip; sound.playOnAwake = false; sound.loop = true;
                // Borrows the hammer sound's mixer group, so the loop plays through the same
                // output as that game effect.
                sound.outputAudioMixerGroup = source?.GetComponent<AudioSource>()?.outputAudioMixerGroup;
                sound.spatialBlend = 1f; sound.minDistance = 1.3f; sound.maxDistance = 12f; sound.volume = 0f;
            }
        }
        private void Update()
        {
            var zdo = wearer.IsValid() ? wearer.GetZDO() : null;
            // The tool must both match the running-motor hash and sit in that player's right or
            // left hand slot.
            bool running = zdo != null && zdo.GetInt(SurtlingTools.MotorKey) == toolHash &&
                (zdo.GetInt(ZDOVars.s_rightItem) == toolHash || zdo.GetInt(ZDOVars.s_leftItem) == toolHash);
            if (sound != null)
            {
                if (running && !sound.isPlaying) sound.Play();
                // The sound fades in at 10 units per second, reaching 0.62 in about 0.06 s, and
                // fades out at 6 per second, taking about 0.1 s.
                sound.volume = Mathf.MoveTowards(sound.volume, running ? .62f : 0f, Time.deltaTime * (running ? 10f : 6f));
                sound.pitch = Mathf.Lerp(.84f, 1f, rpm / 460f);
                if (!running && sound.volume == 0f && sound.isPlaying) sound.Stop();
            }
            // Spins up at 1600 per second, so 0 to 460 takes about 0.29 s; at 0 the rotor stops
            // and holds its last angle.
            rpm = Mathf.MoveTowards(rpm, running ? 460f : 0f, Time.deltaTime * 1600f);
            if (rpm <= 0f) return;
            // rpm × 6 is degrees per second, so 460 rpm turns 2760° per second; Repeat keeps the
            // angle within 0–360.
            angle = Mathf.Repeat(angle + rpm * Time.deltaTime * 6f, 360f);
            rotor.localRotation = rest * Quaternion.AngleAxis(angle, axis);
        }
    }
}
