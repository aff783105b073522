/*
 * Each test starts the plugin, lays ground at its own x offset and spawns a cannon wagon or turret
 * with a player nearby. It then advances frames through StandInLoop.Run before checking state. The
 * tests cover hitching and unhitching, the lock that holds the carriage while a gunner is at the
 * grips, and the ward check on the raised hitch. They also cover how the gun's owner answers a
 * load request replayed through the player's custom data, crate loading on the fixed emplacement,
 * and the carriage's timber material.
 */
using System.Linq;
using FieldArtillery.Example;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

namespace FieldArtillery.Tests
{
    [Collection("plugin")]
    public class CarriageTests
    {
        [Fact]
        public void CarriageIsHitchedReleasedAndParkedUnderAGunner()
        {
            Stage.Start();
            var at = new Vector3(500f, 0f, 0f);
            Stage.Ground(at);
            var wagon = Stage.Spawn<Vagon>("solrenia_iron_cannon", at);
            var gun = wagon.GetComponent<Gun>();
            var body = wagon.GetComponent<Rigidbody>();
            var player = HostBoot.SpawnPlayer(at + new Vector3(0f, 0f, -3f));
            // Two frames pass before the handle is used, and each later change is likewise
            // followed by frames before its result is asserted.
            StandInLoop.Run(2);

            var handle = wagon.GetComponentInChildren<Handle>();
            Assert.True(handle.Interact(player, false, false));
            Assert.True(wagon.IsAttached(player));
            // The hint is checked with its "$KEY_Use" token as stored, not as a localized key
            // name.
            Assert.Contains("$KEY_Use to unhitch.", player.m_messages);

            // The button is held for one frame and then reset so it does not stay down in later
            // frames, and that single press unhitches the wagon.
            ZInput.PressButton("Use");
            StandInLoop.Run(1);
            ZInput.ResetButtonStatus("Use");
            Assert.False(wagon.IsAttached());

            // Only the X and Z position freezes are compared, with all other constraint bits
            // masked off, and they are not both set until a gunner takes the grips.
            var frozen = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
            Assert.NotEqual(frozen, body.constraints & frozen);
            Assert.True(gun.GetComponentInChildren<Grips>().Interact(player, false, false));
            StandInLoop.Run(2);
            Assert.Equal(frozen, body.constraints & frozen);
            // While the gun is manned, each wheel joint's angular drive damper is eight times the
            // body's mass, so a mass of 300 gives 2400. After the gunner dismounts it falls back
            // to 0.
            Assert.All(wagon.m_wheels, wheel => Assert.Equal(body.mass * 8f, wheel.GetComponent<ConfigurableJoint>().angularYZDrive.positionDamper));

            // With the gunner still at the grips the handle refuses to hitch, and the player is
            // told why.
            Assert.False(handle.Interact(player, false, false));
            Assert.False(wagon.IsAttached());
            Assert.Contains("The gunner must dismount before towing.", player.m_messages);

            player.StopDoodadControl();
            StandInLoop.Run(2);
            Assert.NotEqual(frozen, body.constraints & frozen);
            Assert.All(wagon.m_wheels, wheel => Assert.Equal(0f, wheel.GetComponent<ConfigurableJoint>().angularYZDrive.positionDamper));
        }

        [Fact]
        public void RaisedHitchRelaysToTheWagonOnlyWithWardAccess()
        {
            Stage.Start();
            var at = new Vector3(560f, 0f, 0f);
            Stage.Ground(at);
            var wagon = Stage.Spawn<Vagon>("solrenia_iron_cannon", at);
            var player = HostBoot.SpawnPlayer(at + new Vector3(0f, 0f, -3f));
            StandInLoop.Run(2);
            var hitch = wagon.GetComponentInChildren<GroundedHitch>();
            Assert.Equal(wagon.GetHoverText(), hitch.GetHoverText());
            Assert.Equal(wagon.GetHoverName(), hitch.GetHoverName());

            var ward = new GameObject("ward").AddComponent<PrivateArea>();
            ward.transform.position = at;
            // The ward's owner is a different player ID, so the player has no access until added
            // to m_permitted below.
            ward.m_ownerID = player.GetPlayerID() + 1;
            Assert.False(hitch.Interact(player, false, false));
            Assert.False(wagon.IsAttached());
            ward.m_permitted.Add(player.GetPlayerID());
            // Even with access, an interaction whose second argument is true is refused; only the
            // plain press hitches.
            Assert.False(hitch.Interact(player, true, false));
            Assert.True(hitch.Interact(player, false, false));
            Assert.True(wagon.IsAttached(player));
            // Once the ward is gone the same plain press toggles the hitch off, since the wagon
            // was attached.
            Object.Destroy(ward.gameObject);
            Assert.True(hitch.Interact(player, false, false));
            Assert.False(wagon.IsAttached());
        }
            [Fact]
        public void OwnerAnswersARepeatedRequestAlikeAndRefusesAnOlderOneReturningTheRound()
        {
            Stage.Start();
            var at = new Vector3(620f, 0f, 0f);
            var gun = Stage.Loaded("solrenia_iron_cannon_turret", at, "solrenia_heavy_ammo", 2, out var player);
            // Stage.Loaded leaves the turret holding one round.
            Assert.Equal(1, gun.Rounds);
            var zdo = gun.GetComponent<ZNetView>().GetZDO();
            // The gun's ZDO keeps the last accepted request ID per player under this key, and a
            // positive value means a request was accepted.
            long accepted = zdo.GetLong($"solrenia_fieldartillery_load_v2_{player.GetPlayerID()}");
            Assert.True(accepted > 0L);

            // Each resend writes a load request to the player's custom data under a key built from
            // the world UID and the gun ZDO's user and ID parts. It then checks that the key is
            // gone after 80 frames, meaning the request was taken.
            string key = $"solrenia.fieldartillery.load.{ZNet.instance.GetWorldUID()}.{zdo.m_uid.UserID}.{zdo.m_uid.ID}";
            // The package holds the request ID as a long, followed by a 1x1 inventory with one
            // heavy shot.
            void Resend(long request)
            {
                var round = new Inventory("Artillery loading", null, 1, 1);
                round.AddItem(Stage.Item("solrenia_heavy_ammo", 1));
                var package = new ZPackage();
                package.Write(request);
                round.Save(package);
                player.m_customData[key] = package.GetBase64();
                StandInLoop.Run(80);
                Assert.False(player.m_customData.ContainsKey(key));
            }
            // Replaying the accepted ID is answered as before with the same message, and the gun
            // still holds one round. The sent round is not added to the player, whose count stays
            // at 1.
            Resend(accepted);
            Assert.Equal("Loaded Heavy Shot.", player.m_messages.Last());
            Assert.Equal(1, gun.Rounds);
            Assert.Equal(1, Stage.Count(player, "solrenia_heavy_ammo"));
            // An older ID, accepted − 1, is refused and its round goes back to the player, raising
            // the count from 1 to 2.
            Resend(accepted - 1);
            Assert.Equal("The weapon is already loaded or reloading. Ammunition returned.", player.m_messages.Last());
            Assert.Equal(1, gun.Rounds);
            Assert.Equal(2, Stage.Count(player, "solrenia_heavy_ammo"));
        }

        [Fact]
        public void FixedEmplacementLoadsFromItsCrateOnlyWhenMannedAndEmpty()
        {
            Stage.Start();
            var at = new Vector3(660f, 0f, 0f);
            Stage.Ground(at);
            var gun = Stage.Spawn<Gun>("solrenia_iron_cannon_turret", at);
            var player = HostBoot.SpawnPlayer(at + new Vector3(0f, 0f, -1.5f));
            StandInLoop.Run(2);
            var crate = gun.GetComponentInChildren<Container>().GetInventory();
            crate.AddItem(Stage.Item("solrenia_heavy_ammo", 2));
            // Thirty frames with no gunner leave the gun empty, although the crate holds two
            // rounds.
            StandInLoop.Run(30);
            Assert.Equal(0, gun.Rounds);
            Assert.True(gun.GetComponentInChildren<Grips>().Interact(player, false, false));
            // Once the gun is manned it takes one round from the crate, leaving one of the two.
            StandInLoop.Run(30);
            Assert.Equal(1, gun.Rounds);
            Assert.Equal(1, crate.GetAllItems().Sum(i => i.m_stack));
            player.StopDoodadControl();
            StandInLoop.Run(2);
        }
            [Fact]
        public void CarriageWoodTakesTheCartPlanks()
        {
            Stage.Start();
            // The carriage mesh must use the mod's timber material with the cart plank texture.
            var carriage = HostBoot.Scene.GetPrefab("solrenia_iron_cannon").transform.Find("cannon-carriage").GetComponent<MeshRenderer>();
            Assert.Equal("Field Artillery cart timber", carriage.sharedMaterial.name);
            Assert.Equal("Planks5c_low", carriage.sharedMaterial.mainTexture.name);
        }
    }
}
