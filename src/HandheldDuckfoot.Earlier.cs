/*
 * Fans the duckfoot's burst out through four splayed barrels. Fit adds a muzzle marker and
 * barrel-tip markers to the model. Harmony patches flag the start of a projectile burst for this
 * weapon, and each projectile set up during that burst takes the next barrel's yaw and is moved to
 * that barrel's tip.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class HandheldDuckfoot
    {
        internal const string Id = "solrenia_bronze_duckfoot";
        internal const string Art = "bronze-duckfoot";
        internal const string Muzzle = "Field Artillery muzzle";
        /// <summary>
        /// Yaw per barrel in degrees, left to right; the count also sets how many projectiles get
        /// fanned.
        /// </summary>
        private static readonly float[] BarrelAngles = { -36f, -12f, 12f, 36f };
        /// <summary>
        /// 0 means off; otherwise this holds the 1-based barrel for the next projectile, kept per
        /// thread.
        /// </summary>
        [ThreadStatic] private static int nextBarrel;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Attack), "FireProjectileBurst"),
                prefix: new HarmonyMethod(typeof(HandheldDuckfoot), nameof(BeginBurst)),
                finalizer: new HarmonyMethod(typeof(HandheldDuckfoot), nameof(EndBurst)));
            harmony.Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)),
                prefix: new HarmonyMethod(typeof(HandheldDuckfoot), nameof(FanPellet)));
        }

        internal static void Fit(Transform model)
        {
            void Marker(string name, Vector3 position)
            {
                var marker = new GameObject(name).transform;
                marker.SetParent(model, false);
                marker.localPosition = position;
            }
            Marker(Muzzle, new Vector3(0f, 0.033f, 0.22f));
            for (int barrel = 0; barrel < BarrelAngles.Length; barrel++) Marker(BarrelName(barrel), BarrelTip(barrel));
        }

        private static string BarrelName(int barrel) => "Duckfoot barrel " + barrel;
        /// <summary>
        /// Barrel 0 is (−0.048, 0.033, −0.031) plus a forward offset of 0.305 yawed −36°, about
        /// (−0.179, 0, 0.247), which gives about (−0.227, 0.033, 0.216).
        /// </summary>
        private static Vector3 BarrelTip(int barrel) => new Vector3((barrel - 1.5f) * .032f, .033f, -.031f) + Quaternion.Euler(0f, BarrelAngles[barrel], 0f) * Vector3.forward * .305f;
        /// <summary>
        /// The prior value is saved in __state and restored by the finalizer, which also runs when
        /// the burst throws.
        /// </summary>
        private static void BeginBurst(ItemDrop.ItemData ___m_weapon, out int __state) { __state = nextBarrel; nextBarrel = ___m_weapon?.m_dropPrefab?.name == Id ? 1 : 0; }
        private static void EndBurst(int __state) { nextBarrel = __state; }

        private static void FanPellet(Projectile __instance, Character owner, ItemDrop.ItemData item, ref Vector3 velocity)
        {
            // Only the first four projectiles of a duckfoot burst are fanned; any later ones pass
            // through unchanged.
            if (nextBarrel < 1 || nextBarrel > BarrelAngles.Length || item?.m_dropPrefab?.name != Id) return;
            int barrel = nextBarrel++ - 1;
            Quaternion original = Quaternion.LookRotation(velocity);
            // Velocity is yawed about world up; the original heading is kept to place the fallback
            // spawn point.
            velocity = Quaternion.AngleAxis(BarrelAngles[barrel], Vector3.up) * velocity;
            Quaternion fanned = Quaternion.LookRotation(velocity);
            GameObject visual = (owner as Humanoid)?.GetVisual();
            Transform tube = visual ? Utils.FindChild(visual.transform, BarrelName(barrel)) : null;
            // With no barrel marker on the owner's visual, the tip's offset from the main muzzle
            // is rotated into the original aim and added to the projectile's position.
            Vector3 spawn = tube
                ? tube.position
                : __instance.transform.position + original * (BarrelTip(barrel) - new Vector3(0f, .033f, .22f));
            __instance.transform.SetPositionAndRotation(spawn, fanned);
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the owning peer writes the new pose to the ZDO.
            if (view && view.IsValid() && view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                zdo.SetPosition(spawn);
                zdo.SetRotation(fanned);
            }
        }
    }
}
