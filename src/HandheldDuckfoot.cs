/*
 * Fans a duckfoot burst across five barrels. Fit adds a general muzzle marker at the centre barrel
 * tip and one named marker per barrel. A prefix and finalizer on FireProjectileBurst set a
 * per-thread barrel counter for the length of a burst and restore the value saved on entry even if
 * the burst throws. A prefix on Projectile.Setup turns each of the first five duckfoot projectiles
 * by its barrel's angle and moves it to that barrel's marker, leaving any further projectiles
 * unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal static class HandheldDuckfoot
{
    internal const string Id = "solrenia_bronze_duckfoot";
    internal const string Art = "bronze-duckfoot";
    internal const string Muzzle = "Field Artillery muzzle";
    internal const int BarrelCount = 5;
    private const int CenterBarrel = 2;
    private const float BarrelSpacing = 0.038f;
    private const float MuzzleLength = 0.305f;
    /// <summary>
    /// Per-thread; 0 means no duckfoot burst is running, and 1 to 5 name the next barrel plus one.
    /// </summary>
    [System.ThreadStatic] private static int nextBarrel;

    internal static void Apply(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Attack), "FireProjectileBurst"),
            new(typeof(HandheldDuckfoot), nameof(BeginBurst)), null, null, new(typeof(HandheldDuckfoot), nameof(EndBurst)));
        harmony.Patch(AccessTools.Method(typeof(Projectile), "Setup"),
            new(typeof(HandheldDuckfoot), nameof(FanPellet)));
    }

    internal static void Fit(Transform model)
    {
        void Marker(string name, Vector3 position)
        {
            var child = new GameObject(name).transform;
            child.SetParent(model, false);
            child.localPosition = position;
        }
        Marker(Muzzle, BarrelTip(CenterBarrel));
        for (int barrel = 0; barrel < BarrelCount; barrel++)
            Marker(BarrelName(barrel), BarrelTip(barrel));
    }

    private static string BarrelName(int barrel) => "Duckfoot barrel " + barrel;
    /// <summary>
    /// Barrels 0 to 4 give -36, -18, 0, 18 and 36 degrees.
    /// </summary>
    private static float BarrelAngle(int barrel) => (barrel - CenterBarrel) * 18;

    /// <summary>
    /// Barrel 4: x = 0.076 + sin 36° × 0.305 ≈ 0.255 and z = -0.031 + cos 36° × 0.305 ≈ 0.216.
    /// </summary>
    private static Vector3 BarrelTip(int barrel) =>
        new Vector3((barrel - CenterBarrel) * BarrelSpacing, 0.033f, -0.031f)
        + Quaternion.Euler(0, BarrelAngle(barrel), 0) * (Vector3.forward * MuzzleLength);

    private static void BeginBurst(ItemDrop.ItemData ___m_weapon, out int __state)
    {
        __state = nextBarrel;
        nextBarrel = ___m_weapon?.m_dropPrefab?.name == Id ? 1 : 0;
    }

    private static void EndBurst(int __state) => nextBarrel = __state;

    private static void FanPellet(Projectile __instance, Character owner,
        ItemDrop.ItemData item, ref Vector3 velocity)
    {
        // Projectiles outside a duckfoot burst, or past the fifth, keep their velocity and
        // position.
        if (nextBarrel is < 1 or > BarrelCount || item?.m_dropPrefab?.name != Id) return;
        int barrel = nextBarrel++ - 1;
        var baseRotation = Quaternion.LookRotation(velocity);
        velocity = Quaternion.AngleAxis(BarrelAngle(barrel), Vector3.up) * velocity;
        var rotation = Quaternion.LookRotation(velocity);
        var visual = owner is Humanoid body ? body.GetVisual() : null;
        // The named barrel marker on the owner's visual is preferred; otherwise the projectile is
        // shifted by the barrel's offset from the centre tip, turned into the original shot
        // direction.
        var muzzle = visual ? Utils.FindChild(visual.transform, BarrelName(barrel)) : null;
        var position = muzzle ? muzzle.position
            : __instance.transform.position
              + baseRotation * (BarrelTip(barrel) - BarrelTip(CenterBarrel));
        __instance.transform.SetPositionAndRotation(position, rotation);
        var view = __instance.GetComponent<ZNetView>();
        // Only the network owner writes the new position and rotation into the ZDO.
        if (view && view.IsValid() && view.IsOwner())
        {
            var zdo = view.GetZDO();
            zdo.SetPosition(position); zdo.SetRotation(rotation);
        }
    }
}
