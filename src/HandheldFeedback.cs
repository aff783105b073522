/*
 * Builds the sounds and particle bursts for handheld firearms and crossbows and hooks them into
 * attacks and reload animations. Build creates template effect objects once under a holder
 * transform. It fills ShotEffects, keyed by weapon prefab name, and two reload tables, keyed by
 * the stable hash of that name. Apply installs Harmony patches: PlayShot spawns a report at the
 * muzzle when a projectile fires, UseWeaponMuzzle moves the projectile's origin there, and
 * ReplaceReloadSound redirects reload animation events. Until Build has run, PlayShot and
 * ReplaceReloadSound find nothing and leave stock behaviour alone.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal static class HandheldFeedback
{
    /// <summary>
    /// Single-prefab effect lists for ball and pellet hits; they stay null until Build has run.
    /// </summary>
    internal static EffectList BallImpact { get; private set; }
    internal static EffectList PelletImpact { get; private set; }
    /// <summary>
    /// Lists only the effects built with a ZNetView: the shot reports and the two impacts, but not
    /// the reload sounds.
    /// </summary>
    internal static IEnumerable<GameObject> NetworkPrefabs => Prefabs;

    internal static void Apply(Harmony harmony)
    {
        // Shots play a report at the muzzle and fire from it; reload animation events
        // play a per-weapon mechanical sound instead of the stock one.
        harmony.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.ProjectileAttackTriggered)),
            postfix: new HarmonyMethod(typeof(HandheldFeedback), nameof(PlayShot)));
        // The postfix receives the spawn point and aim direction by ref, so it can replace the
        // values the attack goes on to use.
        harmony.Patch(AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint"),
            postfix: new HarmonyMethod(typeof(HandheldFeedback), nameof(UseWeaponMuzzle)));
        // Patched as a prefix, so returning false from ReplaceReloadSound keeps the stock
        // animation effect from playing.
        harmony.Patch(AccessTools.Method(typeof(AnimationEffect), nameof(AnimationEffect.Effect)),
            prefix: new HarmonyMethod(typeof(HandheldFeedback), nameof(ReplaceReloadSound)));
    }

    internal static void Build(ZNetScene scene, Transform holder)
    {
        // Build runs once. A second pass would call Add with keys already in ShotEffects and the
        // reload tables, which throws. Prefabs is non-empty after the first pass because every
        // report effect is networked.
        if (Prefabs.Count > 0) return;
        // Materials are borrowed from stock prefabs by particle material name. A missing prefab or
        // name yields null, and the matching burst is then skipped below.
        Material smoke = ParticleMaterial(scene.GetPrefab("vfx_FireballHit"), "smoke");
        Material sparks = ParticleMaterial(scene.GetPrefab("vfx_HitSparks"), "gnista");
        Material dust = ParticleMaterial(scene.GetPrefab("vfx_clubhit"), "dust_particle");

        foreach (KeyValuePair<string, Report> item in Reports)
        {
            Report report = item.Value;
            GameObject effect = CreateEffect(holder, item.Key + "_report", 2.1f);
            // Falls back to two other stock sounds when the listed one is missing; if all three
            // are absent, AddSound adds nothing.
            GameObject sound = scene.GetPrefab(report.Sound) ?? scene.GetPrefab("sfx_staff_grenade_cast") ?? scene.GetPrefab("sfx_club_hit");
            AddSound(effect, sound, report.Pitch, report.Volume, 54f);
            // For the hand cannon, smoke size .33 gives start sizes of .18 to .33, and lifetime
            // .59 gives .31 to .59 seconds. Speed 2.6 gives .86 to 2.6, and the cone of 25 degrees
            // comes from its Report.
            if (smoke != null) AddBurst(effect, "Powder smoke", smoke, report.Smoke, report.Cone, 12, new Color(.58f, .54f, .48f, .88f), .59f, 2.6f, false);
            if (sparks != null) AddBurst(effect, "Powder sparks", sparks, .043f, report.Cone, report.Sparks, new Color(1f, .55f, .26f, .88f), .095f, 6.1f, true);
            ShotEffects.Add(item.Key, effect);
        }

        GameObject reloadSound = scene.GetPrefab("sfx_grapplinghook_reload");
        // Reload effects are not networked: every client, owner or not, spawns them locally from
        // animation events in ReplaceReloadSound.
        void AddReload(string id, float startPitch, float startVolume, GameObject latchSound, float endPitch, float endVolume)
        {
            GameObject start = CreateEffect(holder, id + "_reload_start", 1.5f, false);
            GameObject finish = CreateEffect(holder, id + "_reload_finish", 1.5f, false);
            AddSound(start, reloadSound, startPitch, startVolume, 22f);
            AddSound(finish, latchSound, endPitch, endVolume, 17f);
            // An effect is registered only when AddSound found clips, so a weapon whose reference
            // sound is missing keeps the stock reload sound. Keys are stable name hashes, matching
            // the item hashes ReplaceReloadSound reads from the ZDO.
            if (start.GetComponentInChildren<ZSFX>(true) != null) ReloadStart.Add(id.GetStableHashCode(), start);
            if (finish.GetComponentInChildren<ZSFX>(true) != null) ReloadFinish.Add(id.GetStableHashCode(), finish);
        }
        GameObject metalLatch = scene.GetPrefab("sfx_build_hammer_metal");
        GameObject woodLatch = scene.GetPrefab("sfx_build_hammer_wood");
        AddReload("solrenia_flint_hunting_crossbow", 1.11f, .44f, woodLatch, 1.2f, .36f);
        AddReload("solrenia_flint_light_repeater", 1.07f, .56f, woodLatch, 1.3f, .37f);
        AddReload("solrenia_flint_burst_crossbow", .99f, .53f, woodLatch, 1.05f, .44f);
        AddReload("solrenia_bronze_handcannon", .91f, .51f, metalLatch, .79f, .48f);
        AddReload("solrenia_bronze_duckfoot", .84f, .55f, metalLatch, .75f, .49f);
        AddReload("solrenia_troll_hunter_crossbow", .83f, .63f, metalLatch, .87f, .55f);
        AddReload("solrenia_meadows_siege_crossbow", .81f, .58f, woodLatch, .89f, .52f);
        AddReload("solrenia_bronze_repeating_crossbow", .96f, .64f, metalLatch, 1.13f, .47f);
        AddReload("solrenia_bronze_burst_crossbow", .91f, .59f, metalLatch, 1.06f, .42f);
        AddReload("solrenia_iron_flintlock", 1.02f, .47f, woodLatch, 1.16f, .40f);
        AddReload("solrenia_iron_blunderbuss", .83f, .42f, woodLatch, .89f, .33f);
        AddReload("solrenia_silver_revolver", .84f, .51f, metalLatch, 1.08f, .48f);
        AddReload("solrenia_silver_breechloading_rifle", 1.18f, .53f, metalLatch, 1.34f, .45f);
        AddReload("solrenia_blackmetal_repeater", 1.05f, .54f, metalLatch, 1.48f, .46f);

        // Hits produce a dusty impact with a thud.
        GameObject ballImpact = CreateEffect(holder, "solrenia_handheld_ball_impact", 1.35f);
        GameObject pelletImpact = CreateEffect(holder, "solrenia_handheld_pellet_impact", 1.15f);
        if (dust != null)
        {
            AddBurst(ballImpact, "Impact dust", dust, .23f, 70f, 7, new Color(.67f, .59f, .46f, .81f), .31f, 2f, false);
            AddBurst(pelletImpact, "Pellet dust", dust, .13f, 65f, 4, new Color(.70f, .62f, .48f, .72f), .25f, 1.75f, false);
        }
        AddSound(ballImpact, scene.GetPrefab("sfx_club_hit"), 1.19f, .45f, 25f);
        // The pellet impact sound is capped at two concurrent sources; the ball impact keeps the
        // default of 0.
        AddSound(pelletImpact, scene.GetPrefab("sfx_club_hit"), 1.38f, .3f, 20f, 2);
        // Each list holds just the one enabled template.
        BallImpact = Effects(ballImpact);
        PelletImpact = Effects(pelletImpact);
    }

    private static EffectList Effects(GameObject prefab)
    {
        EffectList effects = new();
        effects.m_effectPrefabs = [new EffectList.EffectData { m_prefab = prefab, m_enabled = true }];
        return effects;
    }

    /// <summary>
    /// Makes an empty template under holder whose TimedDestruction removes each spawned copy after
    /// lifetime seconds, taking ownership first so a networked copy can be destroyed.
    /// </summary>
    private static GameObject CreateEffect(Transform holder, string name, float lifetime, bool networked = true)
    {
        GameObject effect = new(name);
        // The object stays inactive while components are added, so their Awake does not run on the
        // template during setup.
        effect.SetActive(false);
        effect.transform.SetParent(holder, false);
        if (networked)
        {
            effect.AddComponent<ZNetView>();
            Prefabs.Add(effect);
        }
        TimedDestruction destruction = effect.AddComponent<TimedDestruction>();
        destruction.m_timeout = lifetime;
        destruction.m_triggerOnAwake = true;
        destruction.m_forceTakeOwnershipAndDestroy = true;
        // Active state is restored so copies made by Instantiate start active. The children
        // AddBurst and AddSound attach later are copied along with it.
        effect.SetActive(true);
        return effect;
    }

    /// <summary>
    /// Checks every particle renderer under the prefab, inactive ones included, and returns the
    /// first shared material whose name matches exactly. It returns null if the prefab is null or
    /// nothing matches.
    /// </summary>
    private static Material ParticleMaterial(GameObject prefab, string material) =>
        prefab is null ? null : prefab.GetComponentsInChildren<ParticleSystemRenderer>(true)
            .Select(static renderer => renderer.sharedMaterial)
            .FirstOrDefault(entry => entry != null && entry.name == material);

    /// <summary>
    /// Adds one non-looping burst that emits count particles at time zero and none after. World
    /// simulation leaves the particles in place if the parent moves.
    /// </summary>
    private static void AddBurst(GameObject parent, string name, Material material, float size, float cone,
        int count, Color color, float lifetime, float speed, bool glowing)
    {
        GameObject obj = new(name);
        obj.transform.SetParent(parent.transform, false);
        ParticleSystem particles = obj.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.duration = lifetime;
        main.loop = false;
        main.playOnAwake = true;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * .52f, lifetime);
        main.startSize = new ParticleSystem.MinMaxCurve(size * .55f, size);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * .33f, speed);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = color;
        // Glowing sparks fall under gravity, while smoke drifts slightly upward.
        main.gravityModifier = glowing ? .45f : -.1f;

        ParticleSystem.EmissionModule emission = particles.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts([new ParticleSystem.Burst(0f, count)]);

        ParticleSystem.ShapeModule shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = cone;
        // The emission radius is 22% of size, capped at .055: smoke of size .33 gets .055, and
        // sparks of size .043 get about .0095.
        shape.radius = Mathf.Min(.055f, size * .22f);
        shape.radiusThickness = 1f;

        ParticleSystem.ColorOverLifetimeModule colour = particles.colorOverLifetime;
        colour.enabled = true;
        Gradient gradient = new();
        // Alpha drops from 1 to .76 over the first 30% of life, then fades to zero. The key colour
        // stays white, so startColor alone sets the tint.
        gradient.SetKeys([new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)],
            [new GradientAlphaKey(1f, 0f), new GradientAlphaKey(.76f, .3f), new GradientAlphaKey(0f, 1f)]);
        colour.color = gradient;

        ParticleSystem.SizeOverLifetimeModule sized = particles.sizeOverLifetime;
        sized.enabled = true;
        // Smoke grows from .48 to 1.32 times its start size, while sparks shrink from .9 to .23.
        sized.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, glowing ? .9f : .48f), new Keyframe(1f, glowing ? .23f : 1.32f)));
        obj.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
    }

    private static void AddSound(GameObject effect, GameObject reference, float pitch, float volume, float range,
        int maxConcurrent = 0)
    {
        // Clips come from the reference's ZSFX with nulls removed. If none remain, the single clip
        // on its AudioSource is used instead.
        ZSFX referenceSfx = reference?.GetComponentInChildren<ZSFX>(true);
        AudioSource referenceSource = referenceSfx?.GetComponent<AudioSource>() ?? reference?.GetComponentInChildren<AudioSource>(true);
        AudioClip[] clips = referenceSfx?.m_audioClips?.Where(static clip => clip != null).ToArray();
        if (clips == null || clips.Length == 0)
            clips = referenceSource?.clip != null ? [referenceSource.clip] : null;
        // With no clips the effect stays silent. This also covers a null reference, so
        // reference.name below is reached only when a reference exists.
        if (clips == null) return;

        GameObject obj = new("Valheim " + reference.name);
        obj.transform.SetParent(effect.transform, false);
        AudioSource source = obj.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.outputAudioMixerGroup = referenceSource?.outputAudioMixerGroup;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        // Shot reports (range 54) get a wider full-volume radius than reloads and impacts (17 to
        // 25).
        source.minDistance = range >= 50f ? 3.4f : 1.4f;
        source.maxDistance = range;
        source.dopplerLevel = 0f;
        source.reverbZoneMix = .85f;

        ZSFX sfx = obj.AddComponent<ZSFX>();
        sfx.m_audioClips = clips;
        // Each play varies pitch by 3% either way and volume between 92% and 100%; pitch 1.19
        // gives 1.154 to 1.226.
        sfx.m_minPitch = pitch * .97f;
        sfx.m_maxPitch = pitch * 1.03f;
        sfx.m_minVol = volume * .92f;
        sfx.m_maxVol = volume;
        // The hash comes from the effect's name, so every copy of one effect shares it.
        sfx.m_hash = effect.name.GetStableHashCode();
        sfx.m_maxConcurrentSources = maxConcurrent;
    }

    /// <summary>
    /// Runs after the stock projectile trigger. Only weapons with a Report entry get a shot effect,
    /// so the crossbows return here.
    /// </summary>
    private static void PlayShot(ItemDrop.ItemData ___m_weapon, Humanoid ___m_character)
    {
        if (___m_weapon?.m_dropPrefab?.name is not { } prefab
            || !ShotEffects.TryGetValue(prefab, out GameObject effect))
            return;
        GameObject visual = ___m_character.GetVisual();
        HandheldMechanism mechanism = visual.GetComponentInChildren<HandheldMechanism>();
        // A HandheldMechanism picks the muzzle from the count of rounds remaining. Without one, a
        // child named Field Artillery muzzle is searched depth first.
        Transform muzzle = mechanism ? mechanism.ShotMuzzle(HandheldArsenal.RoundsRemaining(___m_weapon))
            : Utils.FindChild(visual.transform, "Field Artillery muzzle", Utils.IterativeSearchType.DepthFirst);
        // With no muzzle found, the report appears .68 units ahead of the eye point.
        Vector3 position = muzzle != null
            ? muzzle.position : ___m_character.GetEyePoint() + ___m_character.transform.forward * .68f;
        Vector3 direction = ___m_character.GetAimDir(position);
        Object.Instantiate(effect, position, Quaternion.LookRotation(direction));
    }

    /// <summary>
    /// Moves the projectile's origin in three cases: weapons where UsesHeavyBolts is true, the
    /// duckfoot, and the revolver and repeater through their HandheldMechanism. Every other weapon
    /// keeps the stock spawn point.
    /// </summary>
    private static void UseWeaponMuzzle(ItemDrop.ItemData ___m_weapon, Humanoid ___m_character,
        ref Vector3 spawnPoint, ref Vector3 aimDir)
    {
        if (___m_weapon?.m_dropPrefab?.name is not { } weapon) return;
        GameObject visual = ___m_character.GetVisual();
        Transform muzzle = null;
        if (HandheldTrollHunter.UsesHeavyBolts(weapon) && visual != null)
            muzzle = Utils.FindChild(visual.transform, "Troll Hunter bolt tip", Utils.IterativeSearchType.DepthFirst);
        else if (weapon == "solrenia_bronze_duckfoot" && visual != null)
            muzzle = Utils.FindChild(visual.transform, "Field Artillery muzzle", Utils.IterativeSearchType.DepthFirst);
        else if (weapon is "solrenia_silver_revolver" or "solrenia_blackmetal_repeater")
            muzzle = visual?.GetComponentInChildren<HandheldMechanism>()?.ShotMuzzle(HandheldArsenal.RoundsRemaining(___m_weapon));
        // Unity's implicit bool also treats a destroyed transform as missing, leaving both ref
        // values untouched.
        if (!muzzle) return;
        spawnPoint = muzzle.position;
        // Aim is recomputed from the new origin so the projectile still heads where the character
        // aims.
        aimDir = ___m_character.GetAimDir(spawnPoint);
    }

    /// <summary>
    /// Returning true lets the stock effect play; false means a replacement was spawned in its
    /// place.
    /// </summary>
    private static bool ReplaceReloadSound(AnimationEffect __instance, AnimationEvent e)
    {
        // The name of the event's object reference selects the start or finish table; any other
        // event is left to the stock code.
        Dictionary<int, GameObject> effects = e.objectReferenceParameter?.name switch
        {
            "sfx_reload_start" => ReloadStart,
            "sfx_reload_done" => ReloadFinish,
            _ => null
        };
        if (effects == null || __instance.GetComponentInParent<Player>() is not { } player)
            return true;
        ZNetView view = player.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return true;
        GameObject playable;
        if (view.IsOwner())
        {
            // The owner reads its own equipped weapon; with no weapon, the lookup uses key 0.
            if (!effects.TryGetValue(player.GetCurrentWeapon()?.m_dropPrefab?.name.GetStableHashCode() ?? 0, out playable))
                return true;
        }
        else
        {
            // Other clients read the held items from the player's ZDO, right hand first and then
            // left. These are stored as stable hashes, which is why the tables use hashed keys.
            ZDO zdo = view.GetZDO();
            if (!effects.TryGetValue(zdo.GetInt(ZDOVars.s_rightItem), out playable)
                && !effects.TryGetValue(zdo.GetInt(ZDOVars.s_leftItem), out playable)) return true;
        }
        // The event's string parameter can name a child transform to play from. Otherwise the
        // effect root or the component's own transform is used.
        Transform muzzle = string.IsNullOrEmpty(e.stringParameter)
            ? null : Utils.FindChild(__instance.transform, e.stringParameter, Utils.IterativeSearchType.DepthFirst);
        muzzle ??= __instance.m_effectRoot ?? __instance.transform;
        Object.Instantiate(playable, muzzle.position, muzzle.rotation);
        return false;
    }

    /// <summary>
    /// Shot reports by weapon prefab name. The arguments are sound prefab, pitch, volume, smoke
    /// particle size, cone angle in degrees and spark count.
    /// </summary>
    private static readonly Dictionary<string, Report> Reports = new()
    {
        ["solrenia_bronze_handcannon"] = new Report("sfx_bombdynamite_explosion", .94f, .82f, .33f, 25f, 9),
        ["solrenia_bronze_duckfoot"] = new Report("sfx_bombdynamite_explosion", .87f, .86f, .43f, 38f, 15),
        ["solrenia_iron_flintlock"] = new Report("sfx_firework_explode", .89f, .63f, .3f, 18f, 7),
        ["solrenia_iron_blunderbuss"] = new Report("sfx_bombdynamite_explosion", 1.12f, .76f, .39f, 29f, 13),
        ["solrenia_silver_revolver"] = new Report("sfx_bombdynamite_explosion", 1.04f, .81f, .38f, 26f, 11),
        ["solrenia_silver_breechloading_rifle"] = new Report("sfx_firework_explode", 1.15f, .61f, .21f, 12f, 7),
        ["solrenia_blackmetal_repeater"] = new Report("sfx_firework_explode", 1.31f, .59f, .23f, 15f, 7)
    };
    /// <summary>
    /// Filled by Build and read by PlayShot.
    /// </summary>
    private static readonly Dictionary<string, GameObject> ShotEffects = new();
    /// <summary>
    /// Keyed by the stable hash of the weapon prefab name, as is ReloadFinish.
    /// </summary>
    private static readonly Dictionary<int, GameObject> ReloadStart = new();
    private static readonly Dictionary<int, GameObject> ReloadFinish = new();
    /// <summary>
    /// Also serves as the built-once check at the start of Build.
    /// </summary>
    private static readonly List<GameObject> Prefabs = new();

    /// <summary>
    /// Read-only settings for one weapon's shot report, as listed in Reports.
    /// </summary>
    private sealed class Report
    {
        public readonly string Sound;
        public readonly float Pitch, Volume, Smoke, Cone;
        public readonly int Sparks;
        public Report(string Sound, float Pitch, float Volume, float Smoke, float Cone, int Sparks)
        { this.Sound = Sound; this.Pitch = Pitch; this.Volume = Volume; this.Smoke = Smoke; this.Cone = Cone; this.Sparks = Sparks; }
    }
}
