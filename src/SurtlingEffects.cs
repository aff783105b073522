using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>Borrows effects from stock prefabs for the mod's own parts.</summary>
internal static class SurtlingEffects
{
    /// <summary>
    /// Copies the first smoke particle system found on the named stock prefabs, in order, under
    /// parent at the offset. Nothing is added when none of them has one.
    /// </summary>
    internal static void AddSmoke(Transform parent, Vector3 offset, params string[] sources)
    {
        foreach (var name in sources)
        {
            var smoke = ZNetScene.instance?.GetPrefab(name)?.GetComponentInChildren<ParticleSystem>(true);
            if (smoke == null) continue;
            var copy = Object.Instantiate(smoke.gameObject, parent, false);
            copy.name = "Smoke";
            copy.transform.localPosition = offset;
            return;
        }
    }
}
