/*
 * Arms a player with a handheld weapon and its ammunition, lets frames pass for reloading, then
 * fires through SetControls. Each test counts the projectiles and stored round counts that result.
 * Magazine-fed weapons keep their count as text in the item's custom data, and the hunting
 * crossbow keeps its chambered bolt there instead. The tests cover the repeater, volley and drum
 * crossbows, the hunting crossbow, the duckfoot's fan of pellets and the troll hunter's bolt.
 */
using System.Linq;
using FieldArtillery.Example;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

namespace FieldArtillery.Tests
{
    [Collection("plugin")]
    public class HandheldTests
    {
        /// <summary>
        /// Key of the magazine round count in an item's custom data, stored as decimal text such as
        /// "20".
        /// </summary>
        const string Rounds = "solrenia.fieldartillery.magazine.rounds";

        /// <summary>
        /// Counts calls to Armed so each new player gets a fresh spot.
        /// </summary>
        static int players;

        // Each armed player stands apart, clear of the others' shots.
        static Player Armed(string weapon, out ItemDrop.ItemData held)
        {
            Stage.Start();
            // The first armed player stands at x = 697 and the second at 694, each one 3 m further
            // along −x.
            var player = HostBoot.SpawnPlayer(new Vector3(700f - 3f * ++players, 0f, 0f));
            held = HostBoot.Give(player, weapon);
            player.EquipItem(held);
            return player;
        }

        /// <summary>
        /// Counts every Projectile in the scene, so tests compare the totals before and after a
        /// trigger.
        /// </summary>
        static int Shots() => Object.FindObjectsOfType<Projectile>().Length;

        // A shot that has flown one frame lies on its line of flight from where it left.
        static bool LeftFrom(Projectile shot, Vector3 point) => Vector3.Angle(shot.transform.position - point, shot.GetVelocity()) < 1f;

        static void Trigger(Player player)
        {
            // The second argument presses attack for this one frame, while the third, which would
            // hold it, stays false, so this is a single pull.
            player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            StandInLoop.Run(1);
        }

        [Fact]
        public void MagazineFillsTheRepeaterSpendsOneAShotKeepsItsCountAndRefusesAtZero()
        {
            var player = Armed("solrenia_flint_light_repeater", out var repeater);
            HostBoot.Give(player, "solrenia_flint_bolt_magazine", 2);
            // After 200 frames the repeater has taken one of the two magazines and holds 20
            // rounds.
            StandInLoop.Run(200);
            Assert.True(player.IsWeaponLoaded());
            Assert.Equal("20", repeater.m_customData[Rounds]);
            Assert.Equal(1, Stage.Count(player, "solrenia_flint_bolt_magazine"));

            int before = Shots();
            Trigger(player);
            // One pull spends one round, going from 20 to 19, and adds one projectile.
            Assert.Equal("19", repeater.m_customData[Rounds]);
            Assert.True(player.IsWeaponLoaded());
            Assert.Equal(before + 1, Shots());

            // Re-equipping keeps the 19 rounds and takes no new magazine.
            player.UnequipItem(repeater);
            player.EquipItem(repeater);
            StandInLoop.Run(1);
            Assert.True(player.IsWeaponLoaded());
            Assert.Equal("19", repeater.m_customData[Rounds]);
            Assert.Equal(1, Stage.Count(player, "solrenia_flint_bolt_magazine"));

            // Forcing the count to "0" makes a pull fire nothing and leaves the count at 0.
            repeater.m_customData[Rounds] = "0";
            before = Shots();
            Trigger(player);
            Assert.Equal(before, Shots());
            Assert.Equal("0", repeater.m_customData[Rounds]);
        }

        [Fact]
        public void VolleyCrossbowSpendsThreeBoltsATriggerFromSixty()
        {
            var player = Armed("solrenia_flint_burst_crossbow", out var volley);
            HostBoot.Give(player, "solrenia_flint_bolt_magazine");
            StandInLoop.Run(300);
            Assert.Equal("60", volley.m_customData[Rounds]);
            int before = Shots();
            Trigger(player);
            // One pull spends three rounds, going from 60 to 57, and adds three projectiles.
            Assert.Equal("57", volley.m_customData[Rounds]);
            Assert.Equal(before + 3, Shots());
        }

        [Fact]
        public void HuntingCrossbowKeepsItsChamberedBoltThroughAnUnequipAndSpendsItOnFiring()
        {
            var player = Armed("solrenia_flint_hunting_crossbow", out var crossbow);
            HostBoot.Give(player, "solrenia_bronze_bolt", 3);
            StandInLoop.Run(200);
            Assert.True(player.IsWeaponLoaded());
            // One of the three bolts is chambered and recorded under LoadedAmmo in the form shown,
            // and the other two stay in the inventory.
            Assert.Equal("solrenia_bronze_bolt:1:0", crossbow.m_customData[PersistentWeaponLoad.LoadedAmmo]);
            Assert.Equal(2, Stage.Count(player, "solrenia_bronze_bolt"));

            player.UnequipItem(crossbow);
            StandInLoop.Run(2);
            player.EquipItem(crossbow);
            StandInLoop.Run(2);
            Assert.True(player.IsWeaponLoaded());
            Assert.Equal(2, Stage.Count(player, "solrenia_bronze_bolt"));

            int before = Shots();
            Trigger(player);
            Assert.Equal(before + 1, Shots());
            // Firing spends the chambered bolt and clears the key without taking another from the
            // two left.
            Assert.False(crossbow.m_customData.ContainsKey(PersistentWeaponLoad.LoadedAmmo));
            Assert.Equal(2, Stage.Count(player, "solrenia_bronze_bolt"));
        }
            [Fact]
        public void DrumCrossbowKeepsFiringWhileHeldUntilItRunsDry()
        {
            var player = Armed(HandheldAutomaticCrossbow.FlintId, out var drum);
            HostBoot.Give(player, "solrenia_flint_bolt_magazine");
            StandInLoop.Run(340);
            Assert.Equal("100", drum.m_customData[Rounds]);
            // The first frame presses and holds attack, and each later frame only holds it, so the
            // continued firing comes from the hold.
            player.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false);
            for (int frame = 0; frame < 50; frame++)
            {
                StandInLoop.Run(1);
                player.SetControls(Vector3.zero, false, true, false, false, false, false, false, false, false, false);
            }
            // Fifty held frames spend 10 to 12 rounds, roughly one every four or five frames.
            Assert.InRange(int.Parse(drum.m_customData[Rounds]), 88, 90);
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            StandInLoop.Run(20);
            string left = drum.m_customData[Rounds];
            // Twenty further frames after release leave the count unchanged, so firing stops when
            // the hold ends.
            StandInLoop.Run(20);
            Assert.Equal(left, drum.m_customData[Rounds]);

            // With 3 rounds left, the same 50 held frames empty the drum, and the weapon then
            // reports itself unloaded.
            drum.m_customData[Rounds] = "3";
            player.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false);
            for (int frame = 0; frame < 50; frame++)
            {
                StandInLoop.Run(1);
                player.SetControls(Vector3.zero, false, true, false, false, false, false, false, false, false, false);
            }
            Assert.Equal("0", drum.m_customData[Rounds]);
            Assert.False(player.IsWeaponLoaded());
        }

        [Fact]
        public void DuckfootFansFivePelletsEachCarryingAFifthOfTheElementalBonus()
        {
            var player = Armed(HandheldDuckfoot.Id, out _);
            HostBoot.Give(player, "solrenia_fire_heavy_shot");
            StandInLoop.Run(250);
            Assert.True(player.IsWeaponLoaded());
            var before = Object.FindObjectsOfType<Projectile>();
            Trigger(player);
            // The new pellets are the projectiles absent from the earlier snapshot.
            var pellets = Object.FindObjectsOfType<Projectile>().Except(before).ToArray();
            Assert.Equal(HandheldDuckfoot.BarrelCount, pellets.Length);
            Assert.All(pellets, p => Assert.Equal("solrenia_handheld_pellet_projectile(Clone)", p.name));
            var muzzle = Utils.FindChild(player.GetVisual().transform, "Field Artillery muzzle");
            var barrels = Enumerable.Range(0, HandheldDuckfoot.BarrelCount).Select(i => Utils.FindChild(player.GetVisual().transform, "Duckfoot barrel " + i).position).ToArray();
            // Each pellet must lie on the flight line from exactly one barrel's position.
            Assert.All(pellets, p => Assert.Single(barrels, b => LeftFrom(p, b)));
            // The report effect must spawn exactly at the muzzle point.
            Assert.Contains(Object.FindObjectsOfType<TimedDestruction>(), t => t.name == HandheldDuckfoot.Id + "_report(Clone)" && t.transform.position == muzzle.position);
            // Each pellet's heading is atan2(x, z) of its velocity in degrees, and the five
            // pellets fan out 18 degrees apart, from −36 to 36.
            var angles = pellets.Select(p => Mathf.RoundToInt(Mathf.Atan2(p.GetVelocity().x, p.GetVelocity().z) * Mathf.Rad2Deg)).OrderBy(a => a);
            Assert.Equal(new[] { -36, -18, 0, 18, 36 }, angles);
            float bonus = ElementalAmmo.Find("solrenia_fire_heavy_shot").Damage().m_fire;
            Assert.True(bonus > 0f);
            // Each pellet's fire equals the ammo's fire bonus divided by the barrel count, to
            // three decimals, so a bonus of 20 would give 4 per pellet.
            Assert.All(pellets, p => Assert.Equal(bonus / HandheldDuckfoot.BarrelCount, p.m_damage.m_fire, 3));
        }

        [Fact]
        public void TrollHunterLaunchesItsHeavyBronzeBoltFromTheBoltTip()
        {
            var player = Armed(HandheldTrollHunter.Id, out var crossbow);
            HostBoot.Give(player, "solrenia_bronze_bolt", 2);
            StandInLoop.Run(300);
            Assert.True(player.IsWeaponLoaded());
            var before = Object.FindObjectsOfType<Projectile>();
            Trigger(player);
            var bolt = Assert.Single(Object.FindObjectsOfType<Projectile>().Except(before));
            Assert.Equal("solrenia_troll_hunter_crossbow_bronze_bolt(Clone)", bolt.name);
            // The bolt uses gravity 11, and its pierce equals the crossbow's pierce plus
            // BronzeBoltBonus.
            Assert.Equal(11f, bolt.m_gravity);
            Assert.Equal(crossbow.GetDamage().m_pierce + HandheldTrollHunter.BronzeBoltBonus, bolt.m_damage.m_pierce, 3);
            // The bolt leaves from the child named by HandheldTrollHunter.Muzzle, and one of the
            // two bolts is spent.
            Assert.True(LeftFrom(bolt, Utils.FindChild(player.GetVisual().transform, HandheldTrollHunter.Muzzle).position));
            Assert.Equal(1, Stage.Count(player, "solrenia_bronze_bolt"));
        }
    }
}
