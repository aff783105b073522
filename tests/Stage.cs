// Shared test setup: the plug-in started once through the example's host boot, and plain scene props.
using System.Collections.Generic;
using System.Linq;
using FieldArtillery.Example;
using Solrenia.FieldArtillery;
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

        // A flat solid floor with its top at the given point; each test builds at its own spot.
        internal static GameObject Ground(Vector3 at = default)
        {
            var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
            ground.transform.position = at + Vector3.down * 0.5f;
            ground.AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);
            return ground;
        }

        // A copy of a registered prefab, awake in the world.
        internal static T Spawn<T>(string prefab, Vector3 at) where T : Component =>
            Object.Instantiate(HostBoot.Scene.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

        // A stack of a registered item, not yet in any inventory.
        internal static ItemDrop.ItemData Item(string prefab, int count)
        {
            var item = HostBoot.Database.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = HostBoot.Database.GetItemPrefab(prefab);
            item.m_stack = count;
            return item;
        }

        // A gun on its own ground with a player beside it who has loaded it from the ammo given.
        internal static Gun Loaded(string prefab, Vector3 at, string ammo, int count, out Player player)
        {
            Ground(at);
            var gun = Spawn<Gun>(prefab, at);
            player = HostBoot.SpawnPlayer(at + new Vector3(0f, 0f, -1.5f));
            HostBoot.Give(player, ammo, count);
            StandInLoop.Run(2);
            Assert.True(gun.GetComponentInChildren<Slot>().Interact(player, false, false));
            StandInLoop.Run(2);
            return gun;
        }

        internal static int Count(Humanoid who, string prefab) =>
            who.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        // Frames with the attack trigger held (or released), as the host feeds a player's controls each frame.
        internal static void Hold(Player player, int frames, bool attack = true)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                player.SetControls(Vector3.zero, false, attack, false, false, false, false, false, false, false, false);
                StandInLoop.Run(1);
            }
        }

        // What the HUD's status list shows for the engine pack's fuel, built as the host builds it each frame.
        internal static string FuelShown()
        {
            var list = new List<StatusEffect>();
            typeof(Hud).GetMethod("UpdateStatusEffects", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(Hud.instance ??= new GameObject("hud").AddComponent<Hud>(), new object[] { list });
            return list.OfType<EngineFuelStatus>().SingleOrDefault()?.GetIconText();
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
