using System;
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery;

// Builds the visible flame jet, its heat light and its sounds for a worn handheld flamethrower,
// using the fire and smoke materials of vanilla's fire effects.
public sealed class HandheldFlameJet : MonoBehaviour
{
    private Player wearer;
    private ZNetView actor;
    private GameObject jet;
    private AudioSource roar, cue;
    private AudioClip ignition, shutdown;
    private bool sounding;

    private void Start()
    {
        wearer = GetComponentInParent<Player>();
        // A headless server has no graphics device, and a preview body may have no scene yet.
        // Build nothing for either.
        if (!wearer || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            return;
        actor = wearer.GetComponent<ZNetView>();
        ZNetScene scene = ZNetScene.instance;
        if (!scene)
            return;

        jet = new GameObject("Surtling fire breath");
        // The jet starts inactive so its particle systems, which play on awake, stay idle until
        // LateUpdate sees the active flag.
        jet.SetActive(false);
        jet.transform.SetParent(transform, false);

        // A fire material shapes the flame body and its hot core; a smoke material adds the vapor.
        Material fire = FindMaterial(scene, false);
        Material vapor = FindMaterial(scene, true);
        if (fire)
        {
            AddParticles(jet.transform, "Flame body", fire, 25f, 165f, .49f, .41f,
                new Color(1f, .74f, .28f, .94f), new Color(1f, .26f, .034f, .62f), 16.4f, 20.3f);
            AddParticles(jet.transform, "Hot core", fire, 11f, 56f, .32f, .31f,
                new Color(1f, .94f, .64f, .85f), new Color(1f, .47f, .08f, .53f), 17.4f, 21f);
        }
        if (vapor)
            AddParticles(jet.transform, "Hot vapor", vapor, 24f, 18f, .69f, .47f,
                new Color(.48f, .35f, .28f, .46f), new Color(.21f, .19f, .17f, .28f), 10f, 13f);

        // The metal hammer sound lends its mixer group, so the jet follows the game's volume settings.
        AudioSource reference = scene.GetPrefab("sfx_build_hammer_metal")?.GetComponentInChildren<AudioSource>(true);
        AudioSource CreateSource()
        {
            // The sources sit on this object rather than the jet, so the release cue and the
            // loop's fade keep playing after the jet is deactivated.
            AudioSource source = gameObject.AddComponent<AudioSource>();
            // Without the hammer prefab the group is null and the source plays through the default
            // output.
            source.outputAudioMixerGroup = reference?.outputAudioMixerGroup;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 2f;
            source.maxDistance = 27f;
            return source;
        }
        roar = CreateSource();
        roar.clip = HandheldFlamethrower.SprayClip("loop");
        roar.loop = true;
        roar.volume = 0f;
        cue = CreateSource();
        cue.volume = .8f;
        ignition = HandheldFlamethrower.SprayClip("ignite");
        shutdown = HandheldFlamethrower.SprayClip("release");

        Light glow = jet.AddComponent<Light>();
        glow.color = new Color(1f, .53f, .17f);
        glow.range = 3.3f;
        glow.intensity = 1.35f;
        // A worn flame light has no need to cast shadows.
        glow.shadows = LightShadows.None;
    }

    private void LateUpdate()
    {
        // jet is null when Start returned early, so nothing runs on headless or preview bodies.
        if (!jet || !actor || !actor.IsValid())
            return;
        ZDO zdo = actor.GetZDO();
        bool live = zdo.GetBool(HandheldFlamethrower.ActiveKey, false);
        if (live)
        {
            // The wielder's own client uses its current aim; every other viewer follows the
            // direction stored in the ZDO.
            Vector3 direction = wearer == Player.m_localPlayer ? wearer.GetAimDir(transform.position) : zdo.GetVec3(HandheldFlamethrower.DirectionKey, transform.forward);
            // LookRotation needs a non-zero vector; this ignores directions shorter than 0.1 and
            // keeps the last rotation.
            if (direction.sqrMagnitude > .01f)
                jet.transform.rotation = Quaternion.LookRotation(direction);
        }
        if (jet.activeSelf != live) jet.SetActive(live);
        // Cues fire only on transitions, not every frame the state holds.
        if (live != sounding)
        {
            // Play a separate ignition or release cue whenever the jet starts or stops.
            if (live && !roar.isPlaying) roar.Play();
            // A quick stop cuts off a still-playing ignition cue before the release cue takes the
            // source.
            cue.Stop();
            cue.clip = live ? ignition : shutdown;
            if (cue.clip) cue.Play();
            sounding = live;
        }
        // The loop ducks to .43 under a cue and sits at .75 otherwise; at 8 per second a full fade
        // from .75 takes about .09 s.
        float target = !live ? 0f : cue.isPlaying ? .43f : .75f;
        roar.volume = Mathf.MoveTowards(roar.volume, target, Time.deltaTime * (live ? 12f : 8f));
        // Stopping only after the fade avoids cutting the loop while it is still audible.
        if (!live && roar.volume == 0f && roar.isPlaying) roar.Stop();
    }

    /// <summary>
    /// Returns null when no prefab has a matching material, and Start then skips that layer.
    /// </summary>
    internal static Material FindMaterial(ZNetScene scene, bool smoke)
    {
        // Vanilla fire effects are searched in order for the first particle material that matches.
        foreach (string source in new[] { "vfx_FireballHit", "vfx_Fireball", "projectile_fireball", "piece_groundtorch" })
        {
            GameObject prefab = scene.GetPrefab(source);
            if (!prefab) continue;
            // Renderers without a material are dropped before their names are read.
            Material material = prefab.GetComponentsInChildren<ParticleSystemRenderer>(true)
                .Where(renderer => renderer.sharedMaterial != null)
                .FirstOrDefault(renderer =>
                {
                    string label = renderer.name + " " + renderer.sharedMaterial.name;
                    return smoke
                        ? label.Contains("smoke", StringComparison.OrdinalIgnoreCase)
                        : (label.Contains("fire", StringComparison.OrdinalIgnoreCase) || label.Contains("flame", StringComparison.OrdinalIgnoreCase))
                            && !label.Contains("smoke", StringComparison.OrdinalIgnoreCase)
                            && !label.Contains("spark", StringComparison.OrdinalIgnoreCase);
                })?.sharedMaterial;
            if (material) return material;
        }
        return null;
    }

    internal static void AddParticles(Transform emitter, string label, Material material, float angle, float rate,
        float size, float life, Color ignition, Color fade, float slow, float fast)
    {
        GameObject child = new GameObject(label);
        child.transform.SetParent(emitter, false);
        ParticleSystem particles = child.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.loop = true;
        main.playOnAwake = true;
        // World space lets emitted flame trail behind as the jet turns instead of swinging with
        // it.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 128;
        // For the flame body, a life of .41 gives lifetimes from about .28 to .41 seconds.
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * .69f, life);
        main.startSize = new ParticleSystem.MinMaxCurve(size * .52f, size);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(slow, fast);
        ParticleSystem.EmissionModule emission = particles.emission;
        emission.rateOverTime = rate;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = angle;
        shape.radius = .035f;
        ParticleSystem.CollisionModule collision = particles.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.collidesWith = LayerMask.GetMask("terrain", "piece", "Default", "static_solid", "vehicle");
        collision.quality = ParticleSystemCollisionQuality.Low;
        // A full lifetime loss kills a particle on its first hit, so flame does not pass through
        // walls.
        collision.lifetimeLoss = 1f;
        ParticleSystem.SizeOverLifetimeModule sizeOverLife = particles.sizeOverLifetime;
        sizeOverLife.enabled = true;
        // Particles grow from .624 to 2.6 times their start size; a .49 flame particle ends near
        // 1.27.
        sizeOverLife.size = new ParticleSystem.MinMaxCurve(2.6f, AnimationCurve.Linear(0f, .24f, 1f, 1f));
        ParticleSystem.ColorOverLifetimeModule colorOverLife = particles.colorOverLifetime;
        colorOverLife.enabled = true;
        Gradient colorFade = new Gradient();
        colorFade.colorKeys = new[] { new GradientColorKey(ignition, 0f), new GradientColorKey(fade, .78f) };
        colorFade.alphaKeys = new[] { new GradientAlphaKey(ignition.a, 0f), new GradientAlphaKey(fade.a, .66f), new GradientAlphaKey(0f, 1f) };
        colorOverLife.color = new ParticleSystem.MinMaxGradient(colorFade);
        particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
    }
}
