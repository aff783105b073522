/*
 * Checks the two firebomb items and the resin firebomb's thrown projectile. The item test looks at
 * each item's icon, model and attack projectile. The burst test drops a projectile among players,
 * creatures and a wall and asserts which of them take damage. The last test confirms that a
 * dynamite blast from the game still hits a tamed creature.
 */
using System.Linq;
using FieldArtillery.Example;
using UnityEngine;
using Xunit;

namespace FieldArtillery.Tests
{
    [Collection("plugin")]
    public class FirebombTests
    {
        [Fact]
        public void FirebombItemsGetAClayModelAndTheirThrow()
        {
            Stage.Start();
            foreach (string id in new[] { "solrenia_resin_firebomb", "solrenia_flint_firebomb" })
            {
                var item = HostBoot.Database.GetItemPrefab(id);
                var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.NotNull(shared.m_icons[0]);
                // Exactly one direct child is named after the item id followed by " model". Every
                // enabled mesh renderer on the item must lie inside it, so no other enabled mesh
                // shows beside that model.
                var model = item.transform.Cast<Transform>().Single(t => t.name.StartsWith(id + " model"));
                Assert.NotEmpty(model.GetComponentsInChildren<MeshRenderer>(true));
                Assert.All(item.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.enabled), r => Assert.True(r.transform.IsChildOf(model)));
                // The attack fires a projectile prefab named after the item id with "_projectile"
                // added.
                Assert.Equal(id + "_projectile", shared.m_attack.m_attackProjectile.name);
            }
            Assert.Equal("Resin Firebomb", HostBoot.Database.GetItemPrefab("solrenia_resin_firebomb").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        [Fact]
        public void ThrownFirebombBurstsOnLegalTargetsInItsRadiusOnly()
        {
            Stage.Start();
            // The layout around the origin puts the thrower 3 m away and an enemy at 2 m. A second
            // player stands at 3.5 m and a tamed creature at 2 m on the −z side. One creature is
            // at 8 m, and one at 3.5 m sits behind a 3 by 3 wall at z = 3 on the piece layer.
            var ground = Stage.Ground();
            var thrower = HostBoot.SpawnPlayer(new Vector3(-3f, 0f, 0f));
            var friend = HostBoot.SpawnPlayer(new Vector3(0f, 0f, -3.5f));
            var enemy = Stage.Creature(new Vector3(2f, 0f, 0f));
            var tamed = Stage.Creature(new Vector3(0f, 0f, -2f), tamed: true);
            var far = Stage.Creature(new Vector3(8f, 0f, 0f));
            var covered = Stage.Creature(new Vector3(0f, 0f, 3.5f));
            var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("piece") };
            wall.transform.position = new Vector3(0f, 0.8f, 3f);
            wall.AddComponent<BoxCollider>().size = new Vector3(3f, 3f, 0.2f);

            var prefab = HostBoot.Scene.GetPrefab("solrenia_resin_firebomb_projectile");
            var bomb = Object.Instantiate(prefab, new Vector3(0f, 2f, 0f), Quaternion.identity).GetComponent<Projectile>();
            // The bomb starts 2 m above the origin, moving straight down at 5 per second onto the
            // middle of this layout.
            bomb.Setup(thrower, Vector3.down * 5f, 0f, null, null, null);
            StandInLoop.Run(60);

            // Only the enemy is hit, once, with 35 fire and 10 blunt. The thrower, the other
            // player, the tamed creature, the creature 8 m off and the one behind the wall take
            // nothing.
            Assert.Single(enemy.m_hits);
            Assert.Equal(35f, enemy.m_hits[0].m_damage.m_fire);
            Assert.Equal(10f, enemy.m_hits[0].m_damage.m_blunt);
            foreach (var spared in new Character[] { thrower, friend, tamed, far, covered })
                Assert.Empty(spared.m_hits);
            // Everything built here is destroyed so it does not remain in the scene for later
            // tests.
            foreach (var o in new Component[] { thrower, friend, enemy, tamed, far, covered }) Object.Destroy(o.gameObject);
            Object.Destroy(ground); Object.Destroy(wall);
        }

        [Fact]
        public void OtherBlastsTakeTheGamesOwnPath()
        {
            Stage.Start();
            var tamed = Stage.Creature(new Vector3(1f, 0f, 0f), tamed: true);
            // A plain Aoe from the game's dynamite prefab, given 20 blunt, still hits a tamed
            // creature 1 m away, so the firebomb's target rules do not reach other blasts.
            var blast = Object.Instantiate(HostBoot.Scene.GetPrefab("fx_dynamite_explosion"), Vector3.zero, Quaternion.identity).GetComponent<Aoe>();
            blast.m_damage = new HitData.DamageTypes { m_blunt = 20f };
            StandInLoop.Run(2);
            Assert.NotEmpty(tamed.m_hits);
            Object.Destroy(tamed.gameObject); Object.Destroy(blast.gameObject);
        }
    }
}
