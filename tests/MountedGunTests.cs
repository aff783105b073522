using System.Linq;
using FieldArtillery.Example;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

namespace FieldArtillery.Tests
{
    [Collection("plugin")]
    public class MountedGunTests
    {
        [Fact]
        public void CannonIsLoadedMannedAndFiresARoundThatHitsItsTarget()
        {
            Stage.Start();
            var at = new Vector3(200f, 0f, 0f);
            Stage.Ground(at);
            var gun = Stage.Spawn<Gun>("solrenia_iron_cannon_turret", at);
            var player = HostBoot.SpawnPlayer(at + new Vector3(0f, 0f, -1.5f));
            HostBoot.Give(player, "solrenia_heavy_ammo", 2);
            StandInLoop.Run(2);

            var slot = gun.GetComponentInChildren<Slot>();
            Assert.Contains("Heavy Shot", slot.GetHoverText());
            Assert.True(slot.Interact(player, false, false));
            StandInLoop.Run(2);
            Assert.Equal(1, gun.Rounds);
            Assert.Equal(1, Stage.Count(player, "solrenia_heavy_ammo"));
            Assert.False(slot.Interact(player, false, false));
            Assert.Equal(1, Stage.Count(player, "solrenia_heavy_ammo"));

            Assert.True(gun.GetComponentInChildren<Grips>().Interact(player, false, false));
            StandInLoop.Run(2);
            Assert.Same(gun, Gun.Manned);
            Assert.Equal(player.GetPlayerID(), gun.User);
            Assert.Equal("Bronze Cannon Turret", gun.GetComponentInChildren<Grips>().GetHoverName());

            var target = Stage.Creature(gun.m_muzzle.position + gun.m_muzzle.forward * 20f + Vector3.down * 0.9f);
            gun.SetTrigger(true);
            StandInLoop.Run(30);
            gun.SetTrigger(false);
            Assert.True(gun.Busy);
            Assert.Equal(1, gun.Rounds);
            StandInLoop.Run(260);
            Assert.False(gun.Busy);
            gun.SetTrigger(true);
            StandInLoop.Run(60);
            gun.SetTrigger(false);
            Assert.Equal(0, gun.Rounds);
            Assert.NotEmpty(target.m_hits);
            Assert.True(target.m_hits.Sum(h => h.GetTotalDamage()) > 0f);

            int hits = target.m_hits.Count;
            gun.SetTrigger(true);
            StandInLoop.Run(360);
            gun.SetTrigger(false);
            Assert.Equal(hits, target.m_hits.Count);
            Assert.Contains(player.m_messages, m => m.StartsWith("Empty. Load"));
            player.StopDoodadControl();
            StandInLoop.Run(2);
            Assert.Null(Gun.Manned);
        }
    }
}
