/*
 * Drives each mounted gun end to end through the shared plug-in boot. A gun is spawned on its own
 * floor at a separate x position, and a player beside it loads it through its Slot and mans it
 * through its Grips. The test then holds or releases the attack input frame by frame with
 * Stage.Hold and checks rounds, the busy state, hits and messages. Every test shares one started
 * plug-in and runs alone, so each builds at its own spot to keep its scene apart. The last test
 * checks ammo rules, descriptions, recipe costs and an icon badge without spawning a gun.
 */
using System.Linq;
using FieldArtillery.Example;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

namespace FieldArtillery.Tests
{
    /// <summary>
    /// Joins the collection defined in Stage. Parallel runs are off for the assembly, so the static
    /// Gun.Manned and Menu.s_visible read here are not changed by another test while this one runs.
    /// </summary>
    [Collection("plugin")]
    public class MountedGunTests
    {
        [Fact]
        public void CannonIsLoadedMannedAndFiresARoundThatHitsItsTarget()
        {
            Stage.Start();
            // x 200 keeps this scene apart from the other guns here, which stand at 300, 400 and
            // 500.
            var at = new Vector3(200f, 0f, 0f);
            Stage.Ground(at);
            var gun = Stage.Spawn<Gun>("solrenia_iron_cannon_turret", at);
            var player = HostBoot.SpawnPlayer(at + new Vector3(0f, 0f, -1.5f));
            // Two heavy shots: one is loaded at the slot now, and the other is loaded later from
            // the seat, which the end of the test checks.
            HostBoot.Give(player, "solrenia_heavy_ammo", 2);
            StandInLoop.Run(2);

            var slot = gun.GetComponentInChildren<Slot>();
            Assert.Contains("Heavy Shot", slot.GetHoverText());
            // The first interaction takes one shot from the inventory. The repeat below must fail
            // and leave the count at 1, so the cannon holds one round at a time.
            Assert.True(slot.Interact(player, false, false));
            StandInLoop.Run(2);
            Assert.Equal(1, gun.Rounds);
            Assert.Equal(1, Stage.Count(player, "solrenia_heavy_ammo"));
            Assert.False(slot.Interact(player, false, false));
            Assert.Equal(1, Stage.Count(player, "solrenia_heavy_ammo"));

            // Manning goes through the Grips child. Gun.Manned is static, so it is checked without
            // a reference to the player.
            Assert.True(gun.GetComponentInChildren<Grips>().Interact(player, false, false));
            StandInLoop.Run(2);
            Assert.Same(gun, Gun.Manned);
            Assert.Equal(player.GetPlayerID(), gun.User);
            Assert.Equal("Bronze Cannon Turret", gun.GetComponentInChildren<Grips>().GetHoverName());

            // The target stands 20 units straight out of the muzzle. Its 1.8-high capsule is
            // centred 0.9 above its root, so the 0.9 drop puts the capsule's centre on the muzzle
            // line.
            var target = Stage.Creature(gun.m_muzzle.position + gun.m_muzzle.forward * 20f + Vector3.down * 0.9f);
            // After 30 held frames and a release, the gun is busy but still counts its round. The
            // 260 idle frames that follow clear the busy state.
            Stage.Hold(player, 30);
            Stage.Hold(player, 1, false);
            Assert.True(gun.Busy);
            Assert.Equal(1, gun.Rounds);
            StandInLoop.Run(260);
            Assert.False(gun.Busy);
            // While a host input screen has the keys, a held attack fires nothing.
            Menu.s_visible = true;
            Stage.Hold(player, 60);
            Menu.s_visible = false;
            Stage.Hold(player, 1, false);
            Assert.Equal(1, gun.Rounds);
            // With the menu closed, 60 held frames spend the round and put damage on the target.
            Stage.Hold(player, 60);
            Stage.Hold(player, 1, false);
            Assert.Equal(0, gun.Rounds);
            Assert.NotEmpty(target.m_hits);
            Assert.True(target.m_hits.Sum(h => h.GetTotalDamage()) > 0f);

            // An empty gun must add no hits however long the trigger is held. Instead, the player
            // is told to load.
            int hits = target.m_hits.Count;
            Stage.Hold(player, 360);
            Stage.Hold(player, 1, false);
            Assert.Equal(hits, target.m_hits.Count);
            Assert.Contains(player.m_messages, m => m.StartsWith("Empty. Load"));

            // From the seat, the secondary attack loads the last shot and Use dismounts.
            player.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);
            StandInLoop.Run(2);
            Assert.Equal(1, gun.Rounds);
            Assert.Equal(0, Stage.Count(player, "solrenia_heavy_ammo"));
            // Use is pressed for one frame and then reset, so it acts as a single press. The two
            // frames after it let the dismount take effect before Gun.Manned is read.
            ZInput.PressButton("Use");
            StandInLoop.Run(1);
            ZInput.ResetButtonStatus("Use");
            StandInLoop.Run(2);
            Assert.Null(Gun.Manned);
        }
        [Fact]
        public void MaximAimsWithinItsLimitsAndJamsPastItsHeatLimit()
        {
            Stage.Start();
            var at = new Vector3(300f, 0f, 0f);
            // Stage.Loaded builds the floor, gun and player at x 300 and loads one belt. One pack
            // gives 250 rounds, as the Maxim's description below also states.
            var gun = Stage.Loaded("bf_maxim_turret", at, "bf_maxim_belt", 1, out var player);
            Assert.Equal(250, gun.Rounds);
            Assert.True(gun.GetComponentInChildren<Grips>().Interact(player, false, false));
            StandInLoop.Run(2);

            // Aiming with y 1 and z 0.1 points almost straight up. After 60 frames the barrel's
            // local x angle must read -20 to two decimals, which is its upward limit, because a
            // negative x rotation tilts forward upward.
            gun.ApplyControlls(Vector3.zero, new Vector3(0f, 1f, 0.1f), false, false, false);
            StandInLoop.Run(60);
            Assert.Equal(-20f, Mathf.DeltaAngle(0f, gun.m_barrel.localEulerAngles.x), 2);
            // Once the gun is aimed level again, the belt box must sit at exactly this local
            // offset.
            gun.ApplyControlls(Vector3.zero, Vector3.forward, false, false, false);
            StandInLoop.Run(60);
            Assert.Equal(new Vector3(.37f, -.16f, -.27f), Utils.FindChild(gun.transform, "Light ammo belt box").localPosition);

            // 800 held frames fire until heat jams the gun. Between 60 and 70 of the 250 rounds
            // are spent, the player gets the jam message, and the player takes at least one hit
            // with fire damage.
            Stage.Hold(player, 800);
            int left = gun.Rounds;
            Assert.InRange(250 - left, 60, 70);
            Assert.Contains("Jammed. Let the gun cool.", player.m_messages);
            Assert.Contains(player.m_hits, h => h.m_damage.m_fire > 0f);
            // 200 more held frames while jammed spend nothing.
            Stage.Hold(player, 200);
            Assert.Equal(left, gun.Rounds);
            // Releasing and dismounting leaves the static manned state clear for later tests.
            Stage.Hold(player, 1, false);
            player.StopDoodadControl();
        }
        [Fact]
        public void PuckleLoadsEightFromAPackWaitsOutItsReloadAndTurnsItsCylinderAStepAShot()
        {
            Stage.Start();
            var at = new Vector3(500f, 0f, 0f);
            // Two belts are given, but only eight rounds load. The gun is busy straight after
            // loading while it waits out its reload.
            var gun = Stage.Loaded(LateArsenal.Puckle, at, "bf_maxim_belt", 2, out var player);
            Assert.Equal(8, gun.Rounds);
            Assert.True(gun.Busy);
            Assert.True(gun.GetComponentInChildren<Grips>().Interact(player, false, false));
            StandInLoop.Run(2);

            // 140 held frames fire nothing while the reload runs. Another 100 held frames and a
            // 20-frame release then allow one to three shots.
            Stage.Hold(player, 140);
            Assert.Equal(8, gun.Rounds);
            Stage.Hold(player, 100);
            Stage.Hold(player, 20, false);
            int shots = 8 - gun.Rounds;
            Assert.InRange(shots, 1, 3);
            var rotor = Utils.FindChild(gun.transform, "puckle-rotor");
            // Each shot turns the rotor 45 degrees about z, so 2 shots give 90. Mathf.Repeat folds
            // the Euler angle into 0..360 before the comparison to one decimal.
            Assert.Equal(shots * 45f, Mathf.Repeat(rotor.localEulerAngles.z, 360f), 1);
            player.StopDoodadControl();
        }

        [Fact]
        public void MountedFlameBurnsCoalAndScorchesOnlyWhatStandsInItsCone()
        {
            Stage.Start();
            var at = new Vector3(400f, 0f, 0f);
            Stage.Ground(at);
            var gun = Stage.Spawn<Gun>("solrenia_surtling_flame_carriage_turret", at);
            var player = HostBoot.SpawnPlayer(at + new Vector3(0f, 0f, -1.5f));
            // The two coal go in one per interaction, and the hatch then reads 2 of 20.
            HostBoot.Give(player, "Coal", 2);
            StandInLoop.Run(2);
            var slot = gun.GetComponentInChildren<Slot>();
            Assert.True(slot.Interact(player, false, false));
            StandInLoop.Run(2);
            Assert.True(slot.Interact(player, false, false));
            StandInLoop.Run(2);
            Assert.Equal(2, gun.Rounds);
            Assert.StartsWith("Coal hatch · 2/20", slot.GetHoverText());
            Assert.True(gun.GetComponentInChildren<Grips>().Interact(player, false, false));
            StandInLoop.Run(2);

            Vector3 nozzle = gun.m_muzzle.position, ahead = gun.m_muzzle.forward;
            // Three targets sit 0.9 below the nozzle line, as with the cannon: 8 ahead inside the
            // cone, 8 to the side along the cross of up and forward, and 24 ahead, out of reach.
            var inCone = Stage.Creature(nozzle + ahead * 8f + Vector3.down * 0.9f);
            var aside = Stage.Creature(nozzle + Vector3.Cross(Vector3.up, ahead) * 8f + Vector3.down * 0.9f);
            var beyond = Stage.Creature(nozzle + ahead * 24f + Vector3.down * 0.9f);
            Stage.Hold(player, 40);
            Assert.True(gun.GetComponent<MountedFlame>().IsBurning);
            Assert.NotEmpty(inCone.m_hits);
            // Each hit in the cone carries exactly 24 fire damage.
            Assert.All(inCone.m_hits, h => Assert.Equal(24f, h.m_damage.m_fire));
            Assert.Empty(aside.m_hits);
            Assert.Empty(beyond.m_hits);
            // Forty frames of burning leave both coal. About 6500 more held frames burn exactly
            // one.
            Assert.Equal(2, gun.Rounds);
            Stage.Hold(player, 6500);
            Assert.Equal(1, gun.Rounds);
            Stage.Hold(player, 1, false);
            player.StopDoodadControl();
            StandInLoop.Run(5);
            // Five frames after release and dismount, the flame must be out.
            Assert.False(gun.GetComponent<MountedFlame>().IsBurning);
        }

        [Fact]
        public void AmmoRulesFeedMatchingDescriptionsCostsAndElementBadges()
        {
            Stage.Start();
            // Guns.Find resolves the cannon, and Accepts checks ammo by its stable hash: heavy
            // shot is taken, while the Maxim belt and a bolt are refused.
            var cannon = Guns.Find("solrenia_iron_cannon");
            Assert.True(ElementalAmmo.Accepts(cannon, "solrenia_heavy_ammo".GetStableHashCode()));
            Assert.False(ElementalAmmo.Accepts(cannon, "bf_maxim_belt".GetStableHashCode()));
            Assert.False(ElementalAmmo.Accepts(cannon, "solrenia_bronze_bolt".GetStableHashCode()));
            // A lookup by name and a lookup by hash must return the same object, and hash 0 finds
            // nothing.
            Assert.Same(ElementalAmmo.Find("solrenia_frost_heavy_shot"), ElementalAmmo.Find("solrenia_frost_heavy_shot".GetStableHashCode()));
            Assert.Null(ElementalAmmo.Find(0));

            string Description(string prefab) => HostBoot.Scene.GetPrefab(prefab).GetComponent<Piece>().m_description;
            Assert.EndsWith("Ammo: Heavy Shot. Uses one per shot.", Description("solrenia_iron_cannon"));
            Assert.EndsWith("Ammo: Cartridge Pack. Each pack loads 250 rounds.", Description("bf_maxim"));
            Assert.EndsWith("Fuel: Coal. Holds up to 20 and burns it at one eighth of a smelter's rate while firing.", Description("solrenia_surtling_flame_carriage"));

            // Cost joins a recipe's resources as "name xamount" in their stored order, so these
            // strings also pin that order.
            string Cost(string item) => string.Join(", ", HostBoot.Database.m_recipes.Single(r => r.m_item.name == item).m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));
            Assert.Equal("Stone x1, Coal x1, FreezeGland x2", Cost("solrenia_frost_heavy_shot"));
            Assert.Equal("Wood x10, Flint x10, Eitr x4", Cost("solrenia_spirit_bolt"));
            // One spirit bolt craft yields 10.
            Assert.Equal(10, HostBoot.Database.m_recipes.Single(r => r.m_item.name == "solrenia_spirit_bolt").m_amount);
            Assert.Equal("BlackMetal x20, BlackMarble x12, Mandible x4, Softtissue x4", string.Join(", ", HostBoot.Scene.GetPrefab("bf_maxim").GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount)));

            // A 64-pixel icon gets a badge at x 46..59, y 4..17: frost draws a plus in its colour over the backdrop.
            var icon = HostBoot.Database.GetItemPrefab("solrenia_frost_bolt_magazine").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture;
            // The icon's stored pixels are read from Texture2D's non-public pixels field by
            // reflection. At indexes them row by row, so (52, 10) on a 64-wide icon is index
            // 10*64+52 = 692.
            var pixels = (Color32[])typeof(Texture2D).GetField("pixels", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(icon);
            Color32 At(int x, int y) => pixels[y * icon.width + x];
            // Two points on the plus carry the frost colour, while the badge corners at (46, 4)
            // and (56, 14) keep the backdrop colour.
            Assert.Equal(new Color32(126, 218, 248, 255), At(52, 10));
            Assert.Equal(new Color32(126, 218, 248, 255), At(54, 10));
            Assert.Equal(new Color32(29, 27, 23, 245), At(46, 4));
            Assert.Equal(new Color32(29, 27, 23, 245), At(56, 14));
        }
    }
}
