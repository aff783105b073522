/*
 * Adds a handheld flamethrower cloned from the arbalest that burns Coal from a worn engine pack,
 * plus two weapon-animation components and a heavy crossbow bolt builder. Apply binds the pack's
 * methods by reflection, registers the item on ObjectDB and ZNetScene startup, and patches Player
 * so SetControls captures attack input into a per-player Spray record while Player.Update fires a
 * damage pulse every quarter second. Firing state goes onto the player's ZDO, so other clients and
 * the patched pack engine can read it. HandheldMechanism and HandheldSiegeCrank likewise read
 * owner-written ZDO values to rotate parts on every client, and HandheldTrollHunter builds two
 * bolt projectiles once and swaps ammo attack data to use them.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// Static flamethrower logic: registration, input capture, coal accounting and the cone damage
/// pass.
/// </summary>
internal static class HandheldFlamethrower
{
    private const string EnginePackId = "solrenia_surtling_backpack";
    internal const string Id = "solrenia_surtling_flamethrower";
    internal const string Art = "surtling-flamethrower";
    internal const string Muzzle = "Surtling flamethrower nozzle";
    internal const float Range = 8f;
    internal const float HalfAngle = 25f;
    private const float PulseSeconds = 0.25f;
    /// <summary>
    /// Fuel math: one Coal gives 8 work pulses, and each work pulse gives 4 flame ticks of 0.25 s,
    /// so 32 ticks × 0.25 s = 8 seconds of flame per Coal.
    /// </summary>
    private const int WorkPulsesPerCoal = 8;
    private const int FlameTicksPerWorkPulse = 4;
    /// <summary>
    /// Leftover flame ticks of the current work pulse, kept as a string in the pack item's custom
    /// data and read back clamped to 0..3.
    /// </summary>
    private const string RemainderKey = "solrenia.fieldartillery.surtling.pack.flame.ticks";
    /// <summary>
    /// Set on the player's ZDO the first time the flame is on; nothing in this class clears it.
    /// </summary>
    private const string PackLitKey = "solrenia.fieldartillery.surtling.pack.lit";
    internal const float NozzleTip = 0.622f;
    internal static readonly int ActiveKey = ("gunnr.surtling.flame.active").GetStableHashCode();
    internal static readonly int DirectionKey = ("gunnr.surtling.flame.direction").GetStableHashCode();
    /// <summary>
    /// cos 25° ≈ 0.906; a direction whose dot product with the aim falls below this lies outside
    /// the cone.
    /// </summary>
    internal static readonly float ConeDot = Mathf.Cos(HalfAngle * Mathf.Deg2Rad);
    /// <summary>
    /// A weak table, so each player's spray state goes away with the player object.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, Spray> Sprays = new();
    private static readonly (string item, int amount)[] Cost = { ("Bronze", 12), ("FineWood", 8), ("LeatherScraps", 4), ("SurtlingCore", 1) };
    private static IModHost host;
    private static GameObject prefab;
    private static int creatureMask, solidMask;
    /// <summary>
    /// These four delegates stay null unless the pack type and all four of its methods are found;
    /// with them null there is no recipe and the spray reports no pack.
    /// </summary>
    private static System.Func<Player, ItemDrop.ItemData> equippedPack;
    private static System.Func<ItemDrop.ItemData, Inventory> packCargo;
    private static System.Func<ItemDrop.ItemData, int, int> packFuel;
    private static System.Action<ItemDrop.ItemData, int> setPackFuel;

    /// <summary>
    /// Must run before the ObjectDB patches fire, because Register checks equippedPack to decide
    /// whether to add a recipe.
    /// </summary>
    internal static void Apply(Harmony harmony, IModHost modHost)
    {
        // Local helper that adds a postfix from this class with Priority.Last.
        void Post(System.Type type, string method, string hook) => harmony.Patch(
            AccessTools.Method(type, method), postfix: new HarmonyMethod(typeof(HandheldFlamethrower), hook) { priority = Priority.Last });
        host = modHost;
        creatureMask = LayerMask.GetMask("character", "character_net", "character_ghost");
        solidMask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid", "vehicle");
        HandheldFlameScorch.Apply(harmony, modHost);
        var asm = typeof(HandheldFlamethrower).Assembly;
        var packType = asm.GetType("Solrenia.FieldArtillery.SurtlingBackpack");
        if (packType != null)
        {
            var equipped = AccessTools.Method(packType, "Equipped");
            var contents = AccessTools.Method(packType, "Contents");
            var fuel = AccessTools.Method(packType, "Fuel");
            var setFuel = AccessTools.Method(packType, "SetFuel");
            if (equipped != null && contents != null && fuel != null && setFuel != null)
            {
                equippedPack = AccessTools.MethodDelegate<System.Func<Player, ItemDrop.ItemData>>(equipped);
                packCargo = AccessTools.MethodDelegate<System.Func<ItemDrop.ItemData, Inventory>>(contents);
                packFuel = AccessTools.MethodDelegate<System.Func<ItemDrop.ItemData, int, int>>(fuel);
                setPackFuel = AccessTools.MethodDelegate<System.Action<ItemDrop.ItemData, int>>(setFuel);
                var engineType = asm.GetType("Solrenia.FieldArtillery.SurtlingPackEngine");
                if (engineType != null)
                {
                    var burning = AccessTools.PropertyGetter(engineType, "IsBurning");
                    // Lets the pack engine report burning while its wearer is spraying, even when
                    // it has no fuel of its own.
                    if (burning != null) harmony.Patch(burning, postfix: new HarmonyMethod(typeof(HandheldFlamethrower), nameof(PackWorking)));
                    var start = AccessTools.Method(engineType, "Start");
                    if (start != null) harmony.Patch(start, postfix: new HarmonyMethod(typeof(HandheldFlamethrower), nameof(FitWornPackAxle)));
                }
            }
        }
        Post(typeof(ObjectDB), "Awake", nameof(Register));
        Post(typeof(ObjectDB), "CopyOtherDB", nameof(Register));
        Post(typeof(ZNetScene), "Awake", nameof(RegisterScene));
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Update)),
            postfix: new HarmonyMethod(typeof(HandheldFlamethrower), nameof(UpdateSpray)) { priority = Priority.Last });
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
            prefix: new HarmonyMethod(typeof(HandheldFlamethrower), nameof(ReadTrigger)) { priority = Priority.Last });
    }

    /// <summary>
    /// Runs on both ObjectDB.Awake and CopyOtherDB; the item prefab is cloned only once and then
    /// reused for every later database.
    /// </summary>
    private static void Register(ObjectDB __instance)
    {
        var crossbow = __instance.GetItemPrefab("CrossbowArbalest");
        var hammer = __instance.GetItemPrefab("Hammer");
        // Without the arbalest to clone or the hammer's build pieces for the recipe, nothing is
        // registered.
        if (!crossbow || !hammer) return;
        if (!prefab)
        {
            prefab = ItemRegistration.CloneItem(crossbow, Id, out var shared);
            shared.m_name = "Surtling Flamethrower";
            shared.m_description =
                "Wear the Surtling Engine Pack and load Coal into its top-left fuel slot. Click primary attack for a short burst or hold it for a wide cone of fire. One Coal gives eight seconds of flame. Clear brush in any biome. " +
                "Each second of spray has a 25% chance to stagger each creature it hits, except giants. " +
                "In the Black Forest, burn trees for Charred Ashwood and sweep the ground to leave a lasting scorch trail.";
            shared.m_icons = new[] { Files.Icon(host, Art) };
            shared.m_ammoType = "";
            shared.m_damages = new HitData.DamageTypes { m_fire = 13 };
            shared.m_damagesPerLevel = default;
            shared.m_attackForce = 0;
            shared.m_maxQuality = 1;
            shared.m_useDurability = false;
            shared.m_weight = 2.6f;
            // Edits below go to a copy of the attack data, so no other item sees them.
            shared.m_attack = shared.m_attack.Clone();
            shared.m_attack.m_requiresReload = false;
            shared.m_attack.m_attackAnimation = "";
            HandheldArt.Build(__instance, host, prefab, Art, false);
        }
        // Guards against adding the prefab twice when Register runs again.
        if (!__instance.m_items.Contains(prefab)) __instance.m_items.Add(prefab);
        if (equippedPack != null) ItemRegistration.RegisterRecipe(__instance, prefab, "forge", Cost,
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces, 1, 1);
        ItemRegistration.Refresh(__instance);
        if (ZNetScene.instance != null) host.AddPrefabs(ZNetScene.instance, prefab);
        var pack = __instance.GetItemPrefab(EnginePackId);
        // Also gives the pack prefab its axle, so every later copy of it has one.
        if (pack) FitPackAxle(__instance, pack.transform);
    }

    /// <summary>
    /// Covers ZNetScene waking after ObjectDB, so the scene still gets the prefab.
    /// </summary>
    private static void RegisterScene(ZNetScene __instance)
    {
        if (ObjectDB.instance != null) Register(ObjectDB.instance);
        host.AddPrefabs(__instance, prefab);
    }

    /// <summary>
    /// Postfix on the pack engine's Start, so a worn pack's model gets the axle too.
    /// </summary>
    private static void FitWornPackAxle(MonoBehaviour __instance)
    {
        if (ObjectDB.instance != null) FitPackAxle(ObjectDB.instance, __instance.transform);
    }

    /// <summary>
    /// Adds an axle support under each "Compact Surtling furnace" that has a "Furnace blower"
    /// child; an existing support makes the pass skip that furnace, so repeated calls add nothing.
    /// </summary>
    private static void FitPackAxle(ObjectDB db, Transform pack)
    {
        foreach (var transform in pack.GetComponentsInChildren<Transform>(true))
        {
            if (transform.name != "Compact Surtling furnace" || transform.Find("Blower axle support")) continue;
            var blower = transform.Find("Furnace blower");
            if (!blower) continue;
            var holder = WagonModel.Child(transform, "Blower axle support", blower.localPosition);
            var model = new WagonModel(db, holder);
            model.Cylinder("dark", 0f, 0f, 0.065f, 0.024f, 0.15f, new Vector3(90f, 0f, 0f));
            model.Commit();
        }
    }

    /// <summary>
    /// ORs into the getter's result, so a pack that is already burning is never switched off here.
    /// </summary>
    private static void PackWorking(ZNetView ___wearer, ref bool __result)
        => __result |= ___wearer && ___wearer.IsValid() && ___wearer.GetZDO().GetBool(ActiveKey);

    /// <summary>
    /// Prefix on SetControls for the local player holding the flamethrower: it records hold state
    /// and input time, opens a 0.3 s tap window on a click, then clears every attack flag so the
    /// vanilla crossbow attack never starts.
    /// </summary>
    private static void ReadTrigger(Player __instance, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold)
    {
        if (__instance != Player.m_localPlayer
            || __instance.GetCurrentWeapon()?.m_dropPrefab?.name != Id) return;
        var spray = Sprays.GetOrCreateValue(__instance);
        spray.Held = attackHold;
        spray.LastInput = Time.time;
        if (attack) spray.TapUntil = Time.time + 0.3f;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
    }

    private static void UpdateSpray(Player __instance, ZNetView ___m_nview)
    {
        // Only the local owner fires, and only after ReadTrigger has created a Spray for this
        // player.
        if (__instance != Player.m_localPlayer || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner()
            || !Sprays.TryGetValue(__instance, out var spray)) return;
        var weapon = __instance.GetCurrentWeapon();
        var zdo = ___m_nview.GetZDO();
        float now = Time.time;
        bool eligible = weapon?.m_dropPrefab?.name == Id
            && __instance.CanMove() && !__instance.IsDead() && !__instance.IsAttached() && !__instance.IsTeleporting()
            && !__instance.InIntro() && !__instance.InDodge()
            && !__instance.IsBlocking() && !__instance.InCutscene() && !__instance.InMinorAction() && !VehicleUse.InputBlocked();
        // Any blocking state ends the flame at once, rather than letting the current pulse window
        // run out.
        if (!eligible)
        {
            spray.ActiveUntil = spray.TapUntil = 0f;
            spray.Held = false;
        }
        // A hold counts only if input arrived within the last 0.24 s, so the spray stops when
        // SetControls stops reporting the trigger.
        bool held = eligible && spray.Held && now - spray.LastInput < 0.24f;
        var visual = eligible ? __instance.GetVisual() : null;
        var muzzle = visual ? Utils.FindChild(visual.transform, Muzzle, Utils.IterativeSearchType.DepthFirst) : null;
        var pack = muzzle ? equippedPack?.Invoke(__instance) : null;
        // The flame stays "on" through the 0.25 s gap between pulses, so the ZDO flag does not
        // flicker between them.
        bool on = muzzle && pack != null && Time.time < spray.ActiveUntil;
        if (muzzle && (held || spray.TapUntil > now) && now >= spray.NextPulse)
        {
            // The tap window is used up even if no fuel is spent, so one click makes at most one
            // pulse attempt.
            spray.TapUntil = 0f;
            if (pack != null && SpendFlameTick(pack))
            {
                spray.NextPulse = Time.time + PulseSeconds;
                spray.ActiveUntil = spray.NextPulse;
                var direction = __instance.GetAimDir(muzzle.position);
                zdo.Set(DirectionKey, direction);
                // Every fourth pulse, once a second, is a stagger pulse; with the 0.25 roll in
                // BurnCone this gives the 25% per second chance.
                bool staggerPulse = ++spray.StaggerTicks == 4;
                if (staggerPulse) spray.StaggerTicks = 0;
                BurnCone(__instance, spray, muzzle.position, direction, weapon.GetDamage().m_fire, staggerPulse);
                SurtlingBrush.Sweep(__instance, muzzle.position, direction, Range, ConeDot, __instance.transform);
                // Ground scorch runs at most every 0.5 s, about every second pulse.
                if (Time.time >= spray.NextScorch)
                {
                    spray.NextScorch = Time.time + 0.5f;
                    HandheldFlameScorch.Sweep(__instance, muzzle.position, direction);
                }
                on = true;
            }
            else if (Time.time >= spray.NextHint)
            {
                // The hint is throttled to one message every 1.5 s.
                spray.NextHint = Time.time + 1.5f;
                __instance.Message(MessageHud.MessageType.Center, pack == null
                    ? "Wear the Surtling Engine Pack."
                    : "Load Coal into the Engine Pack's top-left fuel slot.");
            }
        }
        // ZDO values are written only on change, which avoids needless network updates.
        if (on != zdo.GetBool(ActiveKey)) zdo.Set(ActiveKey, on);
        if (on && !zdo.GetBool(PackLitKey)) zdo.Set(PackLitKey, true);
    }

    internal static AudioClip SprayClip(string cue) => Files.Sound(host, $"surtling-flame-{cue}");
    /// <summary>
    /// A missing or unparsable value counts as 0 leftover ticks.
    /// </summary>
    private static int RemainingTicks(ItemDrop.ItemData pack)
        => pack.m_customData.TryGetValue(RemainderKey, out var value) && int.TryParse(value, out int n) ? Mathf.Clamp(n, 0, FlameTicksPerWorkPulse - 1) : 0;

    /// <summary>
    /// Spends one flame tick. For example, on a fresh Coal: leftover 0 and pack fuel 0 take one
    /// Coal from slot (0,0), store fuel 7 and leftover 3; the next three calls count the leftover
    /// down to 0, then fuel drops to 6. After 32 ticks fuel is 0 and the next call needs another
    /// Coal.
    /// </summary>
    private static bool SpendFlameTick(ItemDrop.ItemData pack)
    {
        int remaining = RemainingTicks(pack);
        if (remaining == 0)
        {
            int fuel = packFuel(pack, WorkPulsesPerCoal);
            if (fuel == 0)
            {
                var cargo = packCargo(pack);
                var slot = cargo.GetItemAt(0, 0);
                // If the top-left slot holds no Coal or the removal fails, it returns false and
                // changes nothing.
                if (slot?.m_dropPrefab?.name != "Coal" || !cargo.RemoveItem(slot, 1)) return false;
                fuel = WorkPulsesPerCoal;
            }
            setPackFuel(pack, fuel - 1);
            remaining = FlameTicksPerWorkPulse;
        }
        pack.m_customData[RemainderKey] = (remaining - 1).ToString();
        return true;
    }

    /// <summary>
    /// Per-player spray timers, stagger counter and reusable query buffers.
    /// </summary>
    private sealed class Spray
    {
        public bool Held;
        public float NextPulse, LastInput, ActiveUntil, TapUntil, NextHint, NextScorch;
        public int StaggerTicks;
        /// <summary>
        /// The overlap query keeps at most 128 colliders per pulse.
        /// </summary>
        public readonly Collider[] Targets = new Collider[128];
        public readonly HashSet<Character> Seen = new();
    }

    private static void BurnCone(Player player, Spray spray, Vector3 origin, Vector3 direction, float fire, bool staggerPulse)
    {
        // A character with several colliders is damaged at most once per pulse.
        spray.Seen.Clear();
        int count = Physics.OverlapSphereNonAlloc(origin, Range, spray.Targets, creatureMask, QueryTriggerInteraction.Ignore);
        for (int s = 0; s < count; ++s)
        {
            var collider = spray.Targets[s];
            var target = collider.GetComponentInParent<Character>();
            if (!target || spray.Seen.Contains(target) || !ShotPresentation.CanHit(player, target)) continue;
            // Projects the target's centre onto the aim line, clamped to 0..8 m, then takes the
            // collider point nearest that spot. A centre 5 m ahead and 2 m to the side tests the
            // collider near origin + 5·direction.
            float along = Mathf.Clamp(Vector3.Dot(target.GetCenterPoint() - origin, direction), 0f, Range);
            var point = collider.ClosestPoint(origin + direction * along);
            var delta = point - origin;
            // A point at the nozzle (origin inside the collider) has no usable direction, so the
            // target centre is used instead.
            if (delta.sqrMagnitude < .001f) delta = target.GetCenterPoint() - origin;
            // Rejects points beyond 8 m, outside the 25° cone, or behind terrain, pieces or other
            // solid layers.
            if (delta.sqrMagnitude > Range * Range || Vector3.Dot(direction, delta.normalized) < ConeDot
                || Physics.Linecast(origin, point, solidMask, QueryTriggerInteraction.Ignore)) continue;
            spray.Seen.Add(target);
            // Four pulses a second at the item's 13 fire add up to 52 fire per second, before the
            // game's own damage handling.
            var hit = new HitData {
                m_point = point, m_dir = delta.normalized, m_ranged = true, m_hitCollider = collider,
                m_hitType = HitData.HitType.PlayerHit, m_skill = Skills.SkillType.Crossbows,
                m_damage = new HitData.DamageTypes { m_fire = fire } };
            // Only on a stagger pulse, and then with a 0.25 chance per creature.
            if (staggerPulse && CanFlameStagger(target) && Random.value < PulseSeconds) hit.m_staggerMultiplier = 100f;
            hit.SetAttacker(player);
            target.Damage(hit);
        }
    }

    /// <summary>
    /// Players never stagger, and neither do creatures whose scaled height is 3.2 or more, or the
    /// listed large prefabs. A height of 2 at scale 1.5 gives 3.0 and passes; at scale 2 it gives 4
    /// and fails.
    /// </summary>
    private static bool CanFlameStagger(Character target) =>
        !target.IsPlayer() && target.GetHeight() * target.transform.lossyScale.y < 3.2f
        && Utils.GetPrefabName(target.gameObject) switch { "Troll" or "StoneGolem" or "Abomination" or "Lox" or "Gjall" or "SeekerBrute" => false, _ => true };
}


/// <summary>
/// Spins the siege crossbow's winding crank with a ratchet click on every client while the owner's
/// reload animation plays.
/// </summary>
public sealed class HandheldSiegeCrank : MonoBehaviour
{
    internal const string Id = "solrenia_meadows_siege_crossbow";
    internal const string Art = "meadows-siege-crossbow";
    internal const float BasePierce = 450f;
    internal const float BronzeBoltBonus = 75f;
    private static readonly int ReloadKey = ("gunnr.siege.crossbow.winding").GetStableHashCode();
    private ZNetView actor;
    private AudioSource ratchet;
    private float turn, nextClick;

    internal static void Apply(Harmony harmony) => harmony.Patch(
        AccessTools.Method(typeof(Player), "UpdateActionQueue"),
        postfix: new HarmonyMethod(typeof(HandheldSiegeCrank), nameof(SyncReload)));

    /// <summary>
    /// Winding is true only while the current action animation equals this weapon's reload
    /// animation; the ZDO is written only on change.
    /// </summary>
    private static void SyncReload(Player __instance, string ___m_actionAnimation)
    {
        if (__instance != Player.m_localPlayer) return;
        var view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        var weapon = __instance.GetCurrentWeapon();
        bool winding = ___m_actionAnimation != null && weapon?.m_dropPrefab?.name == Id
            && ___m_actionAnimation == weapon.m_shared.m_attack.m_reloadAnimation;
        var zdo = view.GetZDO();
        if (winding != zdo.GetBool(ReloadKey)) zdo.Set(ReloadKey, winding);
    }

    /// <summary>
    /// Without a player view or the hammer sound, the crank still turns but stays silent.
    /// </summary>
    private void Start()
    {
        actor = GetComponentInParent<Player>()?.GetComponent<ZNetView>();
        if (!actor) return;
        var clips = NativeAudio.GameAudio("sfx_build_hammer_wood");
        if (clips.Length == 0) return;
        ratchet = gameObject.AddComponent<AudioSource>();
        ratchet.clip = clips[0];
        ratchet.playOnAwake = false;
        ratchet.spatialBlend = 1f;
        ratchet.maxDistance = 13f;
        ratchet.pitch = 1.28f;
        ratchet.volume = .19f;
    }

    private void Update()
    {
        // When not winding, the crank returns to rest at 470°/s, and turn is reseeded from the
        // current angle so the next wind starts where it is.
        if (!actor || !actor.IsValid() || !actor.GetZDO().GetBool(ReloadKey))
        {
            transform.localRotation = Quaternion.RotateTowards(transform.localRotation, Quaternion.identity, 470f * Time.deltaTime);
            turn = 2f * Mathf.Atan2(transform.localRotation.x, transform.localRotation.w) * Mathf.Rad2Deg;
            nextClick = 0f;
            return;
        }
        // Winds at 168°/s, wrapped to 0..360, and clicks every 0.72 s.
        turn = Mathf.Repeat(turn + 168f * Time.deltaTime, 360f);
        transform.localRotation = Quaternion.AngleAxis(turn, Vector3.right);
        nextClick -= Time.deltaTime;
        if (ratchet && nextClick <= 0f)
        {
            ratchet.PlayOneShot(ratchet.clip);
            nextClick = 0.72f;
        }
    }
}

