/*
 * Each shot becomes its own round object, moved by a coroutine once per physics step until it hits
 * something or uses up the gun's range. SetModel stores a mesh template and a cannon flag on a gun
 * root. Launch reads those back and hands Track to a GunnrRound, which only hosts the coroutine.
 * Each step, Track draws the body and/or a fading trace, raycasts along the step and keeps the
 * nearest allowed hit. On a hit, Damage runs on the owning client only, and an impact effect plays
 * on every client. Damage then checks whether the direct hit is allowed and spreads splash with
 * linear falloff; ApplyHit builds the HitData.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// Physical round visual and simplified ballistic flight. The body and trace share the same path
/// and terminate on its first legal collision.
/// </summary>
public sealed class ShotPresentation : MonoBehaviour
{
    /// <summary>
    /// Shared by every round; created the first time any trace is drawn and never released here.
    /// </summary>
    private static Material tracerMaterial;
    [SerializeField] private Transform template;
    [SerializeField] private bool cannon;

    /// <summary>
    /// Track reads these two values through the presentation passed to Launch, so a null
    /// presentation means no body and always a trace.
    /// </summary>
    internal static void SetModel(Transform root, Transform model, bool cannon)
    {
        ShotPresentation presentation = root.gameObject.AddComponent<ShotPresentation>();
        presentation.template = model;
        presentation.cannon = cannon;
    }

    internal static void SetVanillaAudio(Gun gun)
    {
        // Turret prefabs resolve to their source gun through SourceOf, so a turret gets the same
        // cue as its source; any unlisted prefab leaves the gun's audio untouched.
        string cues = StaticTurrets.SourceOf(gun.m_prefab) switch
        {
            "solrenia_flint_ballista" or "solrenia_bronze_polybolos" or "solrenia_surtling_speedboat" => "sfx_arbalest_fire",
            "solrenia_silver_puckle" => "sfx_firework_explode",
            "solrenia_flametal_pak40" => "sfx_staff_grenade_cast",
            _ => null
        };
        if (cues == null) return;
        AudioClip[] clips = NativeAudio.GameAudio(cues);
        AudioSource[] voices = gun.m_voices;
        if (clips == null || clips.Length == 0 || voices == null) return;
        // Clips are handed out round robin: with 3 voices and 2 clips, the voices get clips 0, 1,
        // 0.
        for (int index = 0; index < voices.Length; index++)
        {
            voices[index].clip = clips[index % clips.Length];
            voices[index].volume = 1f;
        }
        if (gun.m_tail != null) gun.m_tail.volume = 0f;
    }

    internal static void ReloadCue(Vector3 at, bool bolt) => NativeAudio.Cue(
        bolt ? "sfx_build_hammer_wood" : "sfx_build_hammer_metal", at, 0.65f);

    internal static void DrawCue(Vector3 at, bool ready) => NativeAudio.Cue(
        ready ? "sfx_build_hammer_wood" : "sfx_grapplinghook_reload", at,
        ready ? 0.32f : 0.53f);

    /// <summary>
    /// Every client can run the flight for visuals; owner decides whether this one applies damage.
    /// If playerId resolves to no player, there is neither damage nor character filtering.
    /// </summary>
    internal static void Launch(Gun gun, ShotPresentation presentation, Vector3 point, Vector3 direction,
        long playerId, bool owner)
    {
        GameObject round = new("Gunnr round");
        // The gun's fire range becomes the distance budget that Track counts down.
        round.AddComponent<GunnrRound>().Begin(Track(round, gun, gun.Spec.Round, gun.Spec.Fire.Range, presentation, point, direction,
            Player.GetPlayer(playerId), owner));
    }

    private static IEnumerator Track(GameObject round, Gun gun, RoundSpec spec, float remaining,
        ShotPresentation presentation, Vector3 point, Vector3 direction, Player gunner, bool owner)
    {
        Vector3 velocity = direction.normalized * spec.Speed;
        Transform model = null;
        Transform template = presentation?.template;
        bool cannon = presentation != null && presentation.cannon;
        if (template != null)
        {
            // The round object itself carries the copied mesh and materials, so moving the round
            // moves the body.
            model = round.transform;
            model.localScale = template.localScale;
            model.gameObject.AddComponent<MeshFilter>().sharedMesh =
                template.GetComponent<MeshFilter>().sharedMesh;
            model.gameObject.AddComponent<MeshRenderer>().sharedMaterials =
                template.GetComponent<MeshRenderer>().sharedMaterials;
        }
        LineRenderer trace = null;
        // A bolt with a model shows no trace, a cannon shows both, and a round with no model shows
        // only the trace; if the shader isn't found, no trace is drawn.
        if (template == null || cannon)
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                if (tracerMaterial is null) tracerMaterial = new Material(shader);
                trace = round.AddComponent<LineRenderer>();
                trace.sharedMaterial = tracerMaterial;
                trace.useWorldSpace = true;
                trace.positionCount = 2;
                trace.startColor = spec.Glow;
                // The trace fades from the glow colour to transparent and tapers from TracerWidth
                // to zero at its tail.
                trace.endColor = new Color(spec.Glow.r, spec.Glow.g, spec.Glow.b, 0f);
                trace.startWidth = spec.TracerWidth;
                trace.endWidth = 0f;
            }
        }
        WaitForFixedUpdate fixedStep = new WaitForFixedUpdate();
        // RaycastNonAlloc drops any hits beyond these 24 slots.
        const int maximumResults = 24;
        RaycastHit[] candidates = new RaycastHit[maximumResults];
        while (remaining > 0f)
        {
            if (model != null)
            {
                Quaternion orientation = Quaternion.LookRotation(velocity);
                Bounds bounds = model.GetComponent<MeshFilter>().sharedMesh.bounds;
                // A cannon body is centred on point, while a bolt puts the front of its mesh
                // bounds there. Example: bounds max z 0.6 at scale 1 places the bolt origin 0.6
                // behind point along the flight.
                Vector3 bodyCenter = cannon
                    ? bounds.center
                    : new Vector3(bounds.center.x, bounds.center.y, bounds.max.z);
                model.SetPositionAndRotation(point - orientation * Vector3.Scale(bodyCenter, model.localScale),
                    orientation);
            }
            if (trace != null)
            {
                trace.SetPosition(0, point);
                trace.SetPosition(1, point - velocity.normalized * spec.TracerLength);
            }
            // Drawing happens before the wait, so the first frame shows the round at the muzzle
            // point.
            yield return fixedStep;

            float step = Time.fixedDeltaTime;
            // Constant acceleration over one step: at 100 speed, gravity 10 and step 0.02 the
            // round moves 2 forward and drops 0.002.
            Vector3 displacement = velocity * step + Vector3.down * (0.5f * spec.Gravity * step * step);
            // The last step is clamped to what is left of the range, and the ray follows the
            // straight chord of the step.
            float distance = Mathf.Min(displacement.magnitude, remaining);
            int count = Physics.RaycastNonAlloc(point, displacement.normalized, candidates, distance, Gun.Mask,
                QueryTriggerInteraction.Ignore);
            int impact = -1;
            for (int index = 0; index < count; index++)
            {
                RaycastHit candidate = candidates[index];
                if (gun != null && candidate.collider.transform.IsChildOf(gun.transform)) continue;
                if (gunner != null && candidate.collider.transform.IsChildOf(gunner.transform)) continue;
                Character hitCharacter = candidate.collider.GetComponentInParent<Character>();
                // Non-hostile characters are passed through; colliders without a Character always
                // count.
                if (hitCharacter != null && gunner != null && !CanHit(gunner, hitCharacter)) continue;
                // Results from RaycastNonAlloc are not sorted, so the nearest legal hit is picked
                // by hand.
                if (impact < 0 || candidate.distance < candidates[impact].distance) impact = index;
            }
            if (impact >= 0)
            {
                RaycastHit hit = candidates[impact];
                if (owner && gunner != null) Damage(spec, gunner, hit, velocity.normalized);
                // Splash rounds get the explosion effect; other rounds get only a hit cue.
                if (spec.Splash.Radius > 0f)
                {
                    PlayImpact(hit);
                }
                else
                {
                    NativeAudio.Cue("sfx_arbalest_hit", hit.point, 0.75f);
                }
                // Stopping here ends the flight at the first legal hit; the round is destroyed
                // after the loop either way.
                break;
            }
            point += displacement.normalized * distance;
            remaining -= distance;
            // Velocity changes after the move, which matches the displacement formula used for
            // this step.
            velocity += Vector3.down * (spec.Gravity * step);
        }
        Destroy(round);
    }

    internal static bool CanHit(Player gunner, Character target)
    {
        // A target passes if BaseAI treats it as an enemy; otherwise it passes only if both it and
        // the gunner are players with PVP on. The gunner and dead targets never pass.
        if (target == gunner || target.IsDead()) return false;
        if (BaseAI.IsEnemy(gunner, target)) return true;
        return target is Player player && player.IsPVPEnabled() && gunner.IsPVPEnabled();
    }

    private static void Damage(RoundSpec spec, Player gunner, RaycastHit hit, Vector3 direction)
    {
        IDestructible primary = hit.collider.GetComponentInParent<IDestructible>();
        if (primary != null)
        {
            Character character = primary as Character;
            // Characters use CanHit. Anything else passes if it has no Piece, if the gunner built
            // that piece, or if the gunner has PVP on.
            bool allowed = character != null
                ? CanHit(gunner, character)
                : hit.collider.GetComponentInParent<Piece>() is not { } piece
                    || piece.GetCreator() == gunner.GetPlayerID() || gunner.IsPVPEnabled();
            if (allowed)
                ApplyHit(gunner, primary, hit.collider, hit.point, direction, spec.Damage(), spec.PushForce,
                    spec.Blunt);
        }
        if (spec.Splash.Radius <= 0f) return;
        HashSet<Character> victims = new HashSet<Character>();
        foreach (Collider volume in Physics.OverlapSphere(hit.point, spec.Splash.Radius, Gun.Mask,
                     QueryTriggerInteraction.Ignore))
        {
            Character victim = volume.GetComponentInParent<Character>();
            // The set removes duplicates for characters with several colliders, and the reference
            // check keeps the direct target from being hit twice.
            if (victim == null || (object)victim == primary || !CanHit(gunner, victim) || !victims.Add(victim)) continue;
            Vector3 delta = victim.GetCenterPoint() - hit.point;
            // Falloff is linear: with radius 4, a victim centred 1 away gets 0.75 of the splash
            // damage and push, and one at the edge gets nothing.
            float falloff = 1f - Mathf.Clamp01(delta.magnitude / spec.Splash.Radius);
            if (falloff > 0f)
                ApplyHit(gunner, victim, volume, hit.point, delta.normalized,
                    spec.Splash.Damage * falloff, spec.Splash.Push * falloff, true);
        }
    }

    private static void ApplyHit(Player gunner, IDestructible target, Collider collider, Vector3 point,
        Vector3 direction, float amount, float push, bool blunt)
    {
        HitData hit = new HitData
        {
            m_point = point,
            m_dir = direction,
            m_hitCollider = collider,
            m_pushForce = push,
            m_ranged = true
        };
        // The whole amount goes into a single damage type: blunt for splash and blunt rounds,
        // pierce otherwise.
        if (blunt) hit.m_damage.m_blunt = WeaponDamage(amount);
        else hit.m_damage.m_pierce = WeaponDamage(amount);
        hit.SetAttacker(gunner);
        target.Damage(hit);
    }

    /// <summary>
    /// Returns its input unchanged; NoInlining keeps each use as a real call rather than letting
    /// the JIT fold it away.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static float WeaponDamage(float damage) => damage;

    private static void PlayImpact(RaycastHit hit)
    {
        ZNetScene scene = ZNetScene.instance;
        // If the scene, prefab, renderer or material is missing, it returns early with no
        // particles and no sound.
        if (scene == null) return;
        GameObject prefab = scene.GetPrefab("vfx_BombBlob_explode_lava");
        if (prefab == null) return;
        ParticleSystemRenderer sourceRenderer = prefab.GetComponentInChildren<ParticleSystemRenderer>(true);
        if (sourceRenderer == null || sourceRenderer.sharedMaterial == null) return;
        GameObject burst = new GameObject("Field Artillery cannon impact");
        // The burst sits slightly off the surface, and its hemisphere faces along the surface
        // normal.
        burst.transform.position = hit.point + hit.normal * 0.14f;
        burst.transform.rotation = Quaternion.LookRotation(hit.normal);
        ParticleSystem explosion = burst.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared first, because Unity rejects some main-module
        // changes, such as duration, while it plays.
        explosion.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = explosion.main;
        main.loop = false;
        main.duration = 1f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 15f);
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.24f, 0.85f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.19f, 0.95f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.47f, 0.12f),
            new Color(0.42f, 0.31f, 0.24f));
        main.gravityModifier = 0.65f;
        ParticleSystem.ShapeModule shape = explosion.shape;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.radius = 0.35f;
        ParticleSystem.EmissionModule emission = explosion.emission;
        emission.rateOverTime = 0f;
        // The only emission is one burst of 46 particles at time zero.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)46) });
        burst.GetComponent<ParticleSystemRenderer>().sharedMaterial = sourceRenderer.sharedMaterial;
        explosion.Play();
        NativeAudio.Cue("sfx_bombdynamite_explosion", hit.point, 0.66f);
        // Destruction at 1.3 s comes after the 1 s duration and the longest particle lifetime of
        // 0.85 s.
        Destroy(burst, 1.3f);
    }
}

/// <summary>
/// The coroutine runs on the round object, so destroying that object in Track also ends the flight.
/// </summary>
internal sealed class GunnrRound : MonoBehaviour
{
    internal void Begin(IEnumerator flight) => StartCoroutine(flight);
}
