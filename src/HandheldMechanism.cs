using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// Animates a moving part on a weapon model from the wielding player's ZDO. A rotary cylinder turns
/// 60° per spent round, and a non-rotary crank tilts during reload.
/// </summary>
public sealed class HandheldMechanism : MonoBehaviour
{
    [SerializeField] private Transform movingPart, firstMuzzle, secondMuzzle;
    [SerializeField] private bool rotary;
    private ZNetView actor;
    private int itemHash;
    private static readonly int ItemKey = ("gunnr.handheld.mechanism.item").GetStableHashCode();
    private static readonly int RoundsKey = ("gunnr.handheld.mechanism.rounds").GetStableHashCode();
    private static readonly int ReloadKey = ("gunnr.handheld.scattergun.reloadPhase").GetStableHashCode();

    internal void Configure(Transform part, Transform first, Transform second, bool rotates)
        => (movingPart, firstMuzzle, secondMuzzle, rotary) = (part, first, second, rotates);

    private void Start()
    {
        actor = GetComponentInParent<Player>()?.GetComponent<ZNetView>();
        // Only the rotary branch of Update compares against this hash.
        itemHash = (rotary ? "solrenia_blackmetal_repeater" : "solrenia_silver_revolver").GetStableHashCode();
    }

    internal static void SyncRounds(Player player, string id, int rounds)
    {
        var view = player.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        var zdo = view.GetZDO();
        zdo.Set(ItemKey, id.GetStableHashCode()); zdo.Set(RoundsKey, rounds);
    }

    internal static void SyncReload(Player player, float progress)
    {
        var view = player.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        // Phase 0 means no reload; progress 0..1 maps to phases 1..25, so progress 0.5 gives 1 +
        // 12 = 13.
        int phase = progress < 0f ? 0 : 1 + Mathf.RoundToInt(Mathf.Clamp01(progress) * 24f);
        var zdo = view.GetZDO();
        if (zdo.GetInt(ReloadKey) != phase) zdo.Set(ReloadKey, phase);
    }

    /// <summary>
    /// The second muzzle is used only by a non-rotary weapon with no rounds left.
    /// </summary>
    internal Transform ShotMuzzle(int remaining) => rotary || remaining != 0 ? firstMuzzle : secondMuzzle;

    private void Update()
    {
        if (!movingPart || !actor || !actor.IsValid()) return;
        var zdo = actor.GetZDO();
        var target = Quaternion.identity;
        // Rounds default to 5, so with 3 rounds left the cylinder targets (5 − 3) × 60 = 120°.
        if (rotary && zdo.GetInt(ItemKey) == itemHash) target = Quaternion.Euler(0f, 0f, (5 - zdo.GetInt(RoundsKey, 5)) * 60f);
        else if (!rotary && zdo.GetInt(ReloadKey) > 0)
        {
            float phase = (zdo.GetInt(ReloadKey) - 1) / 24f;
            // The crank eases up over the first 20% of the reload and back down over the last 20%.
            // At phase 0.1, min(0.5, 4.5) = 0.5, which gives a smoothstep of 0.5 and a tilt of
            // 17.5°.
            float crank = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(phase / .2f, (1 - phase) / .2f)));
            target = Quaternion.Euler(35f * crank, 0f, 0f);
        }
        // The turn rate is capped at 850°/s for rotary parts and 230°/s for cranks, so a new
        // target is reached smoothly.
        movingPart.localRotation = Quaternion.RotateTowards(movingPart.localRotation, target, (rotary ? 850f : 230f) * Time.deltaTime);
    }
}
