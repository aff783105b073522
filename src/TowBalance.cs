using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>Wheel and centre-of-mass measures shared by towed carriages and the stock cart chassis.</summary>
internal static class TowBalance
{
    /// <summary>
    /// Half the height of the wheel collider's mesh along up, in world units, so a collider can be
    /// rescaled to a wanted radius.
    /// </summary>
    internal static float WheelRadius(MeshCollider wheel, Vector3 up)
    {
        float low = float.MaxValue, high = float.MinValue;
        foreach (var vertex in wheel.sharedMesh.vertices)
        {
            float height = Vector3.Dot(wheel.transform.TransformPoint(vertex), up);
            low = Mathf.Min(low, height); high = Mathf.Max(high, height);
        }
        return (high - low) * 0.5f;
    }

    /// <summary>
    /// Puts the chassis' centre of mass between its wheels, 0.45 of a wheel radius below the axle,
    /// as the towed carriages get it.
    /// </summary>
    internal static void BalanceStockChassis(Vagon vagon)
    {
        var body = vagon.GetComponent<Rigidbody>();
        if (body == null || vagon.m_wheels == null || vagon.m_wheels.Length == 0) return;
        Vector3 axle = Vector3.zero; float radius = 0f;
        foreach (var wheel in vagon.m_wheels)
        {
            axle += vagon.transform.InverseTransformPoint(wheel.transform.position) / vagon.m_wheels.Length;
            var shape = wheel.GetComponent<SphereCollider>();
            if (shape != null) radius = Mathf.Max(radius, shape.radius);
        }
        body.centerOfMass = new Vector3(0f, axle.y - radius * 0.45f, axle.z);
    }
}
