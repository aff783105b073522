// Shared test setup: the plug-in started once through the example's host boot, and plain scene props.
using FieldArtillery.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FieldArtillery.Tests
{
    [CollectionDefinition("plugin")]
    public class PluginCollection { }

    internal static class Stage
    {
        internal static void Start() => HostBoot.Start();

        // A flat solid floor under the origin.
        internal static GameObject Ground()
        {
            var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            return ground;
        }

        // A wild creature with a network view and a body on the character layer.
        internal static Character Creature(Vector3 position, bool tamed = false)
        {
            var body = new GameObject("creature", typeof(ZNetView)) { layer = LayerMask.NameToLayer("character") };
            body.transform.position = position;
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.height = 1.8f; capsule.radius = 0.5f; capsule.center = Vector3.up * 0.9f;
            var creature = body.AddComponent<Character>();
            creature.m_tamed = tamed;
            return creature;
        }
    }
}
