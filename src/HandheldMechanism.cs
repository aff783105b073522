using UnityEngine;

namespace Solrenia.FieldArtillery
{
    /// <summary>
    /// Owner-authored visual state for the silver revolver's tilting part and
    /// the blackmetal repeater's rotating drum. No item ammo, physics, or shot changes.
    /// </summary>
    public sealed class HandheldMechanism : MonoBehaviour
    {
        private static readonly int ItemKey = "gunnr.handheld.mechanism.item".GetStableHashCode();
        private static readonly int RoundsKey = "gunnr.handheld.mechanism.rounds".GetStableHashCode();
        private static readonly int ReloadKey = "gunnr.handheld.scattergun.reloading".GetStableHashCode();
        [SerializeField] private Transform movingPart, firstMuzzle, secondMuzzle;
        [SerializeField] private bool rotary;
        private ZNetView actor;
        private int itemHash;

        internal void Configure(Transform part, Transform first, Transform second, bool rotates)
        {
            movingPart = part;
            firstMuzzle = first;
            secondMuzzle = second;
            rotary = rotates;
        }

        private void Start()
        {
            actor = GetComponentInParent<Player>()?.GetComponent<ZNetView>();
            itemHash = (rotary ? "solrenia_blackmetal_repeater" : "solrenia_silver_revolver").GetStableHashCode();
        }

        internal static void SyncRounds(Player player, string id, int rounds)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                zdo.Set(ItemKey, id.GetStableHashCode(), false);
                zdo.Set(RoundsKey, rounds, false);
            }
        }

        internal static void SyncReload(Player player, bool reloading)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Set(ReloadKey, reloading);
        }

        // Picks the muzzle for a shot from the rounds remaining.
        internal Transform ShotMuzzle(int remaining) => rotary || remaining != 0 ? firstMuzzle : secondMuzzle;

        private void Update()
        {
            if (!movingPart || !actor || !actor.IsValid()) return;
            ZDO zdo = actor.GetZDO();
            Quaternion target = Quaternion.identity;
            if (rotary && zdo.GetInt(ItemKey) == itemHash)
                target = Quaternion.Euler(0f, 0f, (5 - zdo.GetInt(RoundsKey, 5)) * 60f);
            else if (!rotary && zdo.GetBool(ReloadKey)) target = Quaternion.Euler(35f, 0f, 0f);
            movingPart.localRotation = Quaternion.RotateTowards(movingPart.localRotation, target, (rotary ? 850f : 230f) * Time.deltaTime);
        }
    }
}
