using System;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal static class SpeedboatHullGeometry
{
    /// <summary>
    /// Stations are ordered stern to bow by Z. Each gives the half beam plus gunwale, keel and
    /// floor heights.
    /// </summary>
    internal static readonly (float Z, float HalfBeam, float GunwaleY, float KeelY, float FloorY)[] Sections =
    {
        (-2.18f, 0.72f, 0.48f, -0.24f, 0.48f),
        (-1.78f, 0.86f, 0.455f, -0.37f, 0.425f),
        (-1.23f, 0.89f, 0.460f, -0.416f, 0.401f),
        (-0.57f, 0.91f, 0.470f, -0.45f, 0.401f),
        (0.72f, 0.84f, 0.560f, -0.43f, 0.408f),
        (1.03f, 0.78f, 0.600f, -0.38f, 0.542f),
        (1.61f, 0.58f, 0.670f, -0.28f, 0.600f),
        (2.16f, 0.31f, 0.780f, -0.08f, 0.724f),
        (2.48f, 0.017f, 0.850f, 0.20f, 0.850f),
    };

    private const int DeckPlanks = 7;
    /// <summary>
    /// Each ring has 4 strake points per side plus 8 deck points: 2*4 + 8 = 16.
    /// </summary>
    private const int RingSize = 2*4 + (DeckPlanks + 1);

    internal static void Build(Action<string, Vector3, Vector3, Vector3, Vector3> strip,
        Action<Vector3, Vector3, Vector3> end)
    {
        var previous = Ring(0);
        Cap(previous, 0, true, end);
        for (var station = 1; station < Sections.Length; station++)
        {
            var next = Ring(station);
            for (var i = 0; i < RingSize; i++)
            {
                // Wraps so the last point joins the first, closing the bottom between the two keel
                // points.
                var j = (i+1) % RingSize;
                strip(Surface(i), previous[i], next[i], next[j], previous[j]);
            }
            previous = next;
        }
        Cap(previous, Sections.Length - 1, false, end);
    }

    private static Vector3[] Ring(int station)
    {
        var section = Sections[station];
        var ring = new Vector3[RingSize];
        for (var side = -1; side <= 1; side += 2)
        {
            void AddStrake(int i, float width, float height) =>
                ring[side < 0 ? i : RingSize - 1 - i] = new Vector3(
                    side * section.HalfBeam * width, Mathf.Lerp(section.KeelY, section.GunwaleY, height), section.Z);
            AddStrake(0, 0.08f, 0f);
            AddStrake(1, 0.72f, 0.46f);
            AddStrake(2, 0.95f, 0.76f);
            AddStrake(3, 1f, 1f);
        }
        for (var plank = 0; plank <= DeckPlanks; plank++)
        {
            // Plank points span -0.87..0.87 of the half beam, from plank 0 at -0.87 to plank 7 at
            // +0.87.
            var offset = (2f*plank/DeckPlanks-1f) * 0.87f;
            ring[4+plank] = new Vector3(section.HalfBeam * offset, section.FloorY, section.Z);
        }
        return ring;
    }

    /// <summary>
    /// Names the surface of the quad between ring points i and i+1.
    /// </summary>
    private static string Surface(int i) => i switch
    {
        0 or 14 or 15 => "rawwood",
        1 or 13 => "finewood",
        2 or 12 => "wood",
        3 or 11 => "rawwood",
        _ => i%2 == 0 ? "wood" : "finewood",
    };

    private static void Cap(Vector3[] ring, int station, bool stern, Action<Vector3, Vector3, Vector3> end)
    {
        var section = Sections[station];
        var centre = new Vector3(0f, (section.KeelY+section.GunwaleY) * 0.5f, section.Z);
        for (var i = 0; i < ring.Length; i++)
        {
            var next = ring[(i+1) % ring.Length];
            // The winding is reversed at the bow, so the two end caps face opposite ways.
            if (stern) end(centre, ring[i], next);
            else end(centre, next, ring[i]);
        }
    }
}
