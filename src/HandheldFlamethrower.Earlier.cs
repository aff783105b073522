/*
 * Adds a flame weapon, built from a clone of the arbalest item, that the local player fires in
 * quarter-second pulses, and a synced winch animation for the siege crossbow. Apply installs
 * Harmony patches. ReadTrigger takes the attack input into per-player Spray state and clears it.
 * UpdateSpray, running after Player.Update, turns that state into pulses that spend the worn
 * pack's fuel, damage creatures in a cone and write the active flag and aim to the player's ZDO.
 * Pack access is bound by reflection, and when it is missing no recipe is added and every trigger
 * only shows a hint. HandheldSiegeCrank has the owner write a winding flag that each crank
 * instance reads to spin its part.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    /// <summary>
    /// Wearable Surtling Engine Pack weapon. While spraying, the owner sets a
    /// ZDO flag and burns coal from the pack's fuel slot. The pack engine reads
    /// as burning while that flag is set, and the pack's furnace gets an axle
    /// support for its blower.
    /// </summary>
    internal static class HandheldFlamethrower
    {
        private const string EnginePackId = "solrenia_surtling_backpack";
        internal const string Id = "solrenia_surtling_flamethrower";
        internal const string Art = "surtling-flamethrower";
        internal const string Muzzle = "Surtling flamethrower nozzle";
        internal const float Range = 8f;
        internal const float HalfAngle = 25f;
        /// <summary>
        /// Cosine of the 25° half angle, about 0.906. A direction is inside the cone when its dot
        /// product with the normalized aim is at least this value.
        /// </summary>
        private static readonly float ConeDot = Mathf.Cos(HalfAngle * Mathf.Deg2Rad);
        private const float PulseSeconds = 0.25f;
        /// <summary>
        /// One coal gives 8 work pulses of 4 flame ticks each, so 32 ticks of 0.25 s, which is 8
        /// seconds of spray.
        /// </summary>
        private const int WorkPulsesPerCoal = 8;
        private const int FlameTicksPerWorkPulse = 4;
        /// <summary>
        /// Kept as a string in the pack item's m_customData. It holds the ticks left in the current
        /// work pulse, from 0 to 3.
        /// </summary>
        private const string RemainderKey = "solrenia.fieldartillery.surtling.pack.flame.ticks";
        private const string PackLitKey = "solrenia.fieldartillery.surtling.pack.lit";

        // Matches the source miner muzzle within millimeters after both are parented
        // by the humanoid's right hand.
        internal const float NozzleTip = 0.622f;
        internal static readonly int ActiveKey = "gunnr.surtling.flame.active".GetStableHashCode();
        internal static readonly int DirectionKey = "gunnr.surtling.flame.direction".GetStableHashCode();
        /// <summary>
        /// Keyed weakly by Player, so an entry does not keep a destroyed player alive. ReadTrigger
        /// creates the entry and UpdateSpray only reads it.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Spray> Sprays = new ConditionalWeakTable<Player, Spray>();
        private static readonly (string, int)[] Cost = { ("Bronze", 12), ("FineWood", 8), ("LeatherScraps", 4), ("SurtlingCore", 1) };
        private static IModHost host;
        private static GameObject prefab;
        private static int creatureMask, solidMask;
        /// <summary>
        /// These four delegates are bound together in Apply. They all stay null when
        /// SurtlingBackpack or any of its four methods is not found.
        /// </summary>
        private static System.Func<Player, ItemDrop.ItemData> equippedPack;
        private static System.Func<ItemDrop.ItemData, Inventory> packCargo;
        private static System.Func<ItemDrop.ItemData, int, int> packFuel;
        private static System.Action<ItemDrop.ItemData, int> setPackFuel;

        internal static void Apply(Harmony harmony, IModHost modHost)
        {
            // Each hook added through this helper is a postfix at Priority.Last.
            void Post(System.Type type, string method, string hook)
            {
                harmony.Patch(AccessTools.Method(type, method), postfix: new HarmonyMethod(typeof(HandheldFlamethrower), hook) { priority = Priority.Last });
            }
            host = modHost;
            creatureMask = LayerMask.GetMask("character", "character_net", "character_ghost");
            solidMask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid", "vehicle");
            HandheldFlameScorch.Apply(harmony, modHost);
            System.Reflection.Assembly asm = typeof(HandheldFlamethrower).Assembly;
            System.Type pack = asm.GetType("Solrenia.FieldArtillery.SurtlingBackpack");
            if (pack != null)
            {
                System.Reflection.MethodInfo equipped = AccessTools.Method(pack, "Equipped");
                System.Reflection.MethodInfo cargo = AccessTools.Method(pack, "Contents");
                System.Reflection.MethodInfo fuel = AccessTools.Method(pack, "Fuel");
                System.Reflection.MethodInfo setFuel = AccessTools.Method(pack, "SetFuel");
                // All four methods must resolve before any delegate is bound. Otherwise the engine
                // patches are skipped as well.
                if (equipped != null && cargo != null && fuel != null && setFuel != null)
                {
                    equippedPack = AccessTools.MethodDelegate<System.Func<Player, ItemDrop.ItemData>>(equipped);
                    packCargo = AccessTools.MethodDelegate<System.Func<ItemDrop.ItemData, Inventory>>(cargo);
                    packFuel = AccessTools.MethodDelegate<System.Func<ItemDrop.ItemData, int, int>>(fuel);
                    setPackFuel = AccessTools.MethodDelegate<System.Action<ItemDrop.ItemData, int>>(setFuel);
                    System.Type engine = asm.GetType("Solrenia.FieldArtillery.SurtlingPackEngine");
                    if (engine != null)
                    {
                        System.Reflection.MethodInfo running = AccessTools.PropertyGetter(engine, "IsBurning");
                        if (running != null) harmony.Patch(running, postfix: new HarmonyMethod(typeof(HandheldFlamethrower), nameof(PackWorking)));
                        System.Reflection.MethodInfo start = AccessTools.Method(engine, "Start");
                        if (start != null) harmony.Patch(start, postfix: new HarmonyMethod(typeof(HandheldFlamethrower), nameof(FitWornPackAxle)));
                    }
                }
            }
            // Register runs after both ObjectDB.Awake and CopyOtherDB, so every ObjectDB instance
            // gets the item.
            Post(typeof(ObjectDB), nameof(ObjectDB.Awake), nameof(Register));
            Post(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB), nameof(Register));
            Post(typeof(ZNetScene), nameof(ZNetScene.Awake), nameof(RegisterScene));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Update)),
                postfix: new HarmonyMethod(typeof(HandheldFlamethrower), nameof(UpdateSpray)) { priority = Priority.Last });
            // This is a prefix, so the attack flags are cleared before SetControls passes them on
            // to the player.
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
                prefix: new HarmonyMethod(typeof(HandheldFlamethrower), nameof(ReadTrigger)) { priority = Priority.Last });
        }

        /// <summary>
        /// Returns early when either donor prefab is missing. The item prefab is cloned and
        /// configured only on the first successful call. Every later call only adds it, its recipe
        /// and the pack axle to the given database.
        /// </summary>
        private static void Register(ObjectDB __instance)
        {
            GameObject crossbow = __instance.GetItemPrefab("CrossbowArbalest");
            GameObject hammer = __instance.GetItemPrefab("Hammer");
            if (!crossbow || !hammer) return;
            if (!prefab)
            {
                prefab = ItemRegistration.CloneItem(crossbow, Id, out ItemDrop.ItemData.SharedData shared);
                shared.m_name = "Surtling Flamethrower";
                shared.m_description = "Wear the Surtling Engine Pack and load Coal into its top-left fuel slot. Click primary attack for a short burst or hold it for a wide cone of fire. One Coal gives eight seconds of flame. Clear brush in any biome. Each second of spray has a 25% chance to stagger each creature it hits, except giants. In the Black Forest, burn trees for Charred Ashwood and sweep the ground to leave a lasting scorch trail.";
                shared.m_icons = new[] { Files.Icon(host, Art) };
                // The ammo type, the reload and the attack animation are cleared because the stock
                // attack never runs for this weapon: ReadTrigger zeroes the attack inputs and
                // UpdateSpray fires instead.
                shared.m_ammoType = "";
                // This fire value is read back through weapon.GetDamage() and applied once per
                // pulse by BurnCone.
                shared.m_damages = new HitData.DamageTypes { m_fire = 13f };
                shared.m_damagesPerLevel = default;
                shared.m_attackForce = 0f;
                shared.m_maxQuality = 1;
                shared.m_useDurability = false;
                shared.m_weight = 2.6f;
                // Edits go to the object returned by Clone rather than to the attack reference the
                // arbalest's data handed over.
                shared.m_attack = shared.m_attack.Clone();
                shared.m_attack.m_requiresReload = false;
                shared.m_attack.m_attackAnimation = "";
                HandheldArt.Build(__instance, host, prefab, Art, false);
            }
            // The Contains check keeps repeated Register calls from adding the prefab twice.
            if (!__instance.m_items.Contains(prefab)) __instance.m_items.Add(prefab);
            // The recipe is added only when the pack helpers were bound. It is placed at the forge
            // with the hammer's build piece table.
            if (equippedPack != null) ItemRegistration.RegisterRecipe(__instance, prefab, "forge", Cost, hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            ItemRegistration.Refresh(__instance);
            // If the scene already exists, the prefab is added now. Otherwise RegisterScene adds
            // it when ZNetScene wakes.
            if (ZNetScene.instance != null) host.AddPrefabs(ZNetScene.instance, prefab);
            GameObject pack = __instance.GetItemPrefab(EnginePackId);
            // Fits the axle to the pack's item prefab. FitWornPackAxle handles the live engine
            // instances.
            if (pack) FitPackAxle(__instance, pack.transform);
        }

        private static void RegisterScene(ZNetScene __instance)
        {
            if (ObjectDB.instance != null) Register(ObjectDB.instance);
            host.AddPrefabs(__instance, prefab);
        }

        /// <summary>
        /// Postfix on SurtlingPackEngine.Start, so each spawned engine object gets the axle too.
        /// </summary>
        private static void FitWornPackAxle(MonoBehaviour __instance)
        {
            if (ObjectDB.instance != null) FitPackAxle(ObjectDB.instance, __instance.transform);
        }

        // Adds a dark axle support at the pack furnace's blower.
        private static void FitPackAxle(ObjectDB db, Transform pack)
        {
            // Searches every descendant, inactive ones included. Furnaces that already have a
            // support are skipped, so repeated calls add nothing new.
            foreach (Transform pivot in pack.GetComponentsInChildren<Transform>(true))
                if (pivot.name == "Compact Surtling furnace" && !pivot.Find("Blower axle support"))
                {
                    Transform fan = pivot.Find("Furnace blower");
                    if (!fan) continue;
                    Transform support = WagonModel.Child(pivot, "Blower axle support", fan.localPosition);
                    WagonModel model = new WagonModel(db, support);
                    model.Cylinder("dark", 0f, 0f, 0.065f, 0.024f, 0.15f, new Vector3(90f, 0f, 0f));
                    model.Commit();
                }
        }

        /// <summary>
        /// Postfix on the engine's IsBurning getter. It can only turn the result true, while the
        /// wearer's ZDO flag is set, and never forces it false.
        /// </summary>
        private static void PackWorking(ZNetView ___wearer, ref bool __result)
        {
            if (___wearer && ___wearer.IsValid() && ___wearer.GetZDO().GetBool(ActiveKey)) __result = true;
        }

        /// <summary>
        /// Acts only for the local player holding this weapon. A tap opens a 0.3 s window, so a
        /// single click still fires one pulse.
        /// </summary>
        private static void ReadTrigger(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            if (__instance != Player.m_localPlayer || __instance.GetCurrentWeapon()?.m_dropPrefab?.name != Id) return;
            Spray spray = Sprays.GetOrCreateValue(__instance);
            spray.Held = attackHold;
            spray.LastInput = Time.time;
            if (attack) spray.TapUntil = Time.time + 0.3f;
            // All four flags are cleared so neither the stock primary attack nor the secondary
            // attack runs.
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        }

        /// <summary>
        /// Runs only on the owning local player that already has Spray state, meaning it has pulled
        /// the trigger at least once.
        /// </summary>
        private static void UpdateSpray(Player __instance, ZNetView ___m_nview)
        {
            if (__instance != Player.m_localPlayer || !___m_nview || !___m_nview.IsValid() ||
                !___m_nview.IsOwner() || !Sprays.TryGetValue(__instance, out Spray spray)) return;
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            ZDO zdo = ___m_nview.GetZDO();
            float now = Time.time;
            bool ready = weapon?.m_dropPrefab?.name == Id && __instance.CanMove() && !__instance.IsDead() && !__instance.IsAttached() &&
                !__instance.IsTeleporting() && !__instance.InIntro() && !__instance.InDodge() && !__instance.IsBlocking() &&
                !__instance.InCutscene() && !__instance.InMinorAction() && !VehicleUse.InputBlocked();
            // When the player cannot act, pending taps and the lit window are dropped, so nothing
            // fires when control returns.
            if (!ready)
            {
                spray.ActiveUntil = spray.TapUntil = 0f;
                spray.Held = false;
            }
            // A hold counts only while fresh input arrived within the last 0.24 s, so a stale Held
            // value expires on its own.
            bool positiveRelease = ready && spray.Held && now - spray.LastInput < 0.24f;
            GameObject visual = ready ? __instance.GetVisual() : null;
            Transform nozzle = visual ? Utils.FindChild(visual.transform, Muzzle) : null;
            ItemDrop.ItemData packItem = nozzle ? equippedPack?.Invoke(__instance) : null;
            // The flame stays lit between pulses until ActiveUntil, set by the last accepted
            // pulse.
            bool lit = nozzle && packItem != null && now < spray.ActiveUntil;
            if (nozzle)
            {
                if ((positiveRelease || spray.TapUntil > now) && now >= spray.NextPulse)
                {
                    // The tap is used up even when no fuel can be spent.
                    spray.TapUntil = 0f;
                    if (packItem != null && SpendFlameTick(packItem))
                    {
                        // ActiveUntil equals the next pulse time, so a continuous hold keeps the
                        // flame lit with no gap.
                        spray.NextPulse = Time.time + PulseSeconds;
                        spray.ActiveUntil = spray.NextPulse;
                        Vector3 aim = __instance.GetAimDir(nozzle.position);
                        zdo.Set(DirectionKey, aim);
                        // Four accepted flame ticks equal one work pulse, a
                        // uniform quarter chance each second of spray.
                        bool staggerPulse = ++spray.StaggerTicks == FlameTicksPerWorkPulse;
                        // The counter wraps after 4 accepted ticks, so stagger is rolled once per
                        // second of actual spray.
                        if (staggerPulse) spray.StaggerTicks = 0;
                        BurnCone(__instance, spray, nozzle.position, aim,
                            weapon.GetDamage().m_fire, staggerPulse);
                        SurtlingBrush.Sweep(__instance, nozzle.position, aim, Range, ConeDot,
                            __instance.transform);
                        // Scorch runs at most every 0.5 s, which is every second pulse.
                        if (Time.time >= spray.NextScorch)
                        {
                            spray.NextScorch = Time.time + 0.5f;
                            HandheldFlameScorch.Sweep(__instance, nozzle.position, aim);
                        }
                        lit = true;
                    }
                    else if (Time.time >= spray.NextHint)
                    {
                        // Hints are limited to one per 1.5 s while the trigger keeps failing.
                        spray.NextHint = Time.time + 1.5f;
                        __instance.Message(MessageHud.MessageType.Center, packItem == null ? "Wear the Surtling Engine Pack." :
                            "Load Coal into the Engine Pack's top-left fuel slot.", 0);
                    }
                }
            }
            // The ZDO is written only when the value changes.
            if (lit != zdo.GetBool(ActiveKey)) zdo.Set(ActiveKey, lit);
            // The pack-lit flag is only ever set here and never cleared in this file.
            if (lit && !zdo.GetBool(PackLitKey)) zdo.Set(PackLitKey, true);
        }

        internal static AudioClip SprayClip(string cue) => Files.Sound(host, "surtling-flame-" + cue);

        /// <summary>
        /// A missing or unparsable value gives 0. Stored values are clamped to the range 0 to 3.
        /// </summary>
        private static int RemainingTicks(ItemDrop.ItemData pack)
        {
            return pack.m_customData.TryGetValue(RemainderKey, out string text) &&
                int.TryParse(text, out int value) ? Mathf.Clamp(value, 0, FlameTicksPerWorkPulse - 1) : 0;
        }

        // Each flame tick spends a quarter of one engine work pulse; leftover
        // ticks are stored on the pack item.
        private static bool SpendFlameTick(ItemDrop.ItemData pack)
        {
            // Example from an empty state: remaining is 0 and fuel is 0, so one coal is removed,
            // fuel becomes 8 and is stored as 7, and 3 ticks are kept. The next three calls store
            // 2, 1 and 0 and spend no fuel.
            int remaining = RemainingTicks(pack);
            if (remaining == 0)
            {
                int fuel = packFuel(pack, WorkPulsesPerCoal);
                if (fuel == 0)
                {
                    Inventory cargo = packCargo(pack);
                    // Only the top-left cargo slot is checked, and it must hold an item whose
                    // prefab is Coal.
                    ItemDrop.ItemData coal = cargo.GetItemAt(0, 0);
                    // When no coal can be taken, the stored tick count and the fuel are left
                    // unchanged.
                    if (coal?.m_dropPrefab?.name != "Coal" || !cargo.RemoveItem(coal, 1)) return false;
                    fuel = WorkPulsesPerCoal;
                }
                setPackFuel(pack, fuel - 1);
                remaining = FlameTicksPerWorkPulse;
            }
            pack.m_customData[RemainderKey] = (remaining - 1).ToString();
            return true;
        }

        private static void BurnCone(Player player, Spray spray, Vector3 origin, Vector3 direction,
            float fire, bool staggerPulse)
        {
            // Seen is cleared each pulse, so a character with several colliders is damaged at most
            // once per pulse.
            spray.Seen.Clear();
            // The reused 128-slot buffer caps the number of colliders checked per pulse.
            int count = Physics.OverlapSphereNonAlloc(origin, Range, spray.Targets, creatureMask, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count; ++index)
            {
                Collider collider = spray.Targets[index];
                Character target = collider.GetComponentInParent<Character>();
                if (!target || spray.Seen.Contains(target) || !ShotPresentation.CanHit(player, target)) continue;
                // Projects the target's center onto the aim axis, clamped to 0–8 m, then takes the
                // collider point nearest that spot. A center 5 m ahead and 1 m to the side gives
                // along = 5.
                float along = Mathf.Clamp(Vector3.Dot(target.GetCenterPoint() - origin, direction), 0f, Range);
                Vector3 point = collider.ClosestPoint(origin + direction * along);
                Vector3 delta = point - origin;
                // The nearest point can collapse onto the origin when the nozzle is inside the
                // collider, so the center is used instead.
                if (delta.sqrMagnitude < 0.001f) delta = target.GetCenterPoint() - origin;
                // The target must lie within 8 m and within 25° of the aim.
                if (delta.sqrMagnitude > Range * Range || Vector3.Dot(direction, delta.normalized) < ConeDot) continue;
                // Skips the target when terrain, pieces or other solids lie between the nozzle and
                // the hit point.
                if (Physics.Linecast(origin, point, solidMask, QueryTriggerInteraction.Ignore)) continue;
                spray.Seen.Add(target);
                HitData hit = new HitData
                {
                    m_point = point,
                    m_dir = delta.normalized,
                    m_ranged = true,
                    m_hitCollider = collider,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_skill = Skills.SkillType.Crossbows,
                    m_damage = new HitData.DamageTypes { m_fire = fire }
                };
                // PulseSeconds, 0.25, doubles as the chance here, which gives the 25% stagger
                // chance per second of spray.
                if (staggerPulse && CanFlameStagger(target) && Random.value < PulseSeconds)
                    hit.m_staggerMultiplier = 100f;
                hit.SetAttacker(player);
                target.Damage(hit);
            }
        }

        // Staggerable non-giant targets with ordinary health damage.
        private static bool CanFlameStagger(Character target)
        {
            // Excludes players and anything whose scaled height is 3.2 m or more, then the listed
            // large creatures by prefab name.
            if (target.IsPlayer() || target.GetHeight() * target.transform.lossyScale.y >= 3.2f) return false;
            string name = Utils.GetPrefabName(target.gameObject);
            return name != "Troll" && name != "StoneGolem" && name != "Abomination" && name != "Lox" &&
                name != "Gjall" && name != "SeekerBrute";
        }

        // Per-player spray state.
        private sealed class Spray
        {
            public bool Held;
            /// <summary>
            /// Time values are Time.time stamps. Zero means the action is not pending or is already
            /// due.
            /// </summary>
            public float NextPulse, LastInput, ActiveUntil, TapUntil, NextHint, NextScorch;
            public int StaggerTicks;
            /// <summary>
            /// A reused buffer for OverlapSphereNonAlloc, so no allocation happens per pulse.
            /// </summary>
            public readonly Collider[] Targets = new Collider[128];
            public readonly HashSet<Character> Seen = new HashSet<Character>();
        }
    }

    /// <summary>
    /// Hand actor for the Meadows Siege Crossbow's embedded winch. The crossbow
    /// reports only its predictable reload action; the full fixed-crank cycle is
    /// authored by Player, carried by ZNetView, and read unchanged by peers.
    /// </summary>
    public sealed class HandheldSiegeCrank : MonoBehaviour
    {
        /// <summary>
        /// A ZDO bool that the owner sets while winding and every crank instance reads.
        /// </summary>
        private static readonly int ReloadKey = "gunnr.siege.crossbow.winding".GetStableHashCode();
        internal const string Id = "solrenia_meadows_siege_crossbow";
        internal const string Art = "meadows-siege-crossbow";
        private ZNetView actor;
        private AudioSource ratchet;
        private float turn, nextClick;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.UpdateActionQueue)), postfix:
                new HarmonyMethod(typeof(HandheldSiegeCrank), nameof(SyncReload)));
        }

        /// <summary>
        /// On the owning local player, winding means the current action animation equals the held
        /// siege crossbow's reload animation.
        /// </summary>
        private static void SyncReload(Player __instance, string ___m_actionAnimation)
        {
            if (__instance != Player.m_localPlayer) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            bool winding = ___m_actionAnimation != null && weapon?.m_dropPrefab?.name == Id &&
                ___m_actionAnimation == weapon.m_shared.m_attack.m_reloadAnimation;
            ZDO zdo = view.GetZDO();
            if (winding != zdo.GetBool(ReloadKey)) zdo.Set(ReloadKey, winding);
        }

        /// <summary>
        /// Without the wielder's ZNetView, the crank does nothing. Without the hammer clip, it
        /// turns silently.
        /// </summary>
        private void Start()
        {
            actor = GetComponentInParent<Player>()?.GetComponent<ZNetView>();
            if (!actor) return;
            AudioClip[] clips = NativeAudio.GameAudio("sfx_build_hammer_wood");
            if (clips.Length == 0) return;
            ratchet = gameObject.AddComponent<AudioSource>();
            ratchet.clip = clips[0];
            ratchet.playOnAwake = false;
            ratchet.spatialBlend = 1f;
            ratchet.maxDistance = 13f;
            ratchet.pitch = 1.28f;
            ratchet.volume = 0.19f;
        }

        private void Update()
        {
            // When idle, the part eases back to rest at 470°/s. The turn angle is recovered from
            // the quaternion's x and w so the next spin starts from the current pose.
            if (!actor || !actor.IsValid() || !actor.GetZDO().GetBool(ReloadKey))
            {
                transform.localRotation = Quaternion.RotateTowards(transform.localRotation, Quaternion.identity, 470f * Time.deltaTime);
                turn = 2f * Mathf.Atan2(transform.localRotation.x, transform.localRotation.w) * Mathf.Rad2Deg;
                nextClick = 0f;
                return;
            }
            // Winding spins at 168°/s about the local X axis, and Repeat keeps the angle between 0
            // and 360.
            turn = Mathf.Repeat(turn + 168f * Time.deltaTime, 360f);
            transform.localRotation = Quaternion.AngleAxis(turn, Vector3.right);
            // Clicks every 0.72 s while winding. The timer is reset to 0 when idle, so the first
            // click plays as soon as winding starts.
            nextClick -= Time.deltaTime;
            if (ratchet && nextClick <= 0f)
            {
                ratchet.PlayOneShot(ratchet.clip);
                nextClick = 0.72f;
            }
        }
    }

}
