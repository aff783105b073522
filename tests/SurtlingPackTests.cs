using System.Linq;
using FieldArtillery.Example;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

namespace FieldArtillery.Tests
{
    [Collection("plugin")]
    public class SurtlingPackTests
    {
        static Player Wearing(out ItemDrop.ItemData pack)
        {
            Stage.Start();
            var player = HostBoot.SpawnPlayer(new Vector3(800f, 0f, 0f));
            pack = HostBoot.Give(player, SurtlingBackpack.Id);
            player.EquipItem(pack);
            return player;
        }

        [Fact]
        public void PackContentsAreSavedInTheItemAndWeighATenth()
        {
            Wearing(out var pack);
            float bare = pack.GetWeight();
            var contents = SurtlingBackpack.Contents(pack);
            Assert.Equal(20, contents.GetEmptySlots());
            Assert.True(contents.AddItem(Stage.Item("Wood", 10)));
            float wood = Stage.Item("Wood", 10).GetWeight();
            Assert.Equal(bare + wood * 0.1f, pack.GetWeight(), 3);

            var reloaded = pack.Clone();
            reloaded.m_customData = new System.Collections.Generic.Dictionary<string, string>(pack.m_customData);
            Assert.NotSame(contents, SurtlingBackpack.Contents(reloaded));
            Assert.Equal(10, SurtlingBackpack.Contents(reloaded).CountItems(Stage.Item("Wood", 1).m_shared.m_name));
        }

        [Fact]
        public void BuildingCountsPackItemsAndPaysTheShortfallFromThePack()
        {
            var player = Wearing(out var pack);
            HostBoot.Give(player, "Wood", 4);
            var contents = SurtlingBackpack.Contents(pack);
            contents.AddItem(Stage.Item("Wood", 10));
            var piece = new GameObject("crate").AddComponent<Piece>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = HostBoot.Database.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10 } };
            Assert.True(player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            Assert.Equal(1, player.GetInventory().GetAllItems().Count(item => item.m_dropPrefab?.name == "Wood"));

            player.ConsumeResources(piece.m_resources, 0);
            Assert.Equal(0, Stage.Count(player, "Wood"));
            Assert.Equal(4, contents.GetAllItems().Sum(item => item.m_stack));

            piece.m_resources[0].m_amount = 5;
            Assert.False(player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        }
            [Fact]
        public void DrillMinesRockOnlyWhileThePackHasCoalSpendingOnePulseAStrike()
        {
            var player = Wearing(out var pack);
            var drill = HostBoot.Give(player, SurtlingTools.Drill);
            player.EquipItem(drill);
            var rock = new GameObject("rock", typeof(ZNetView)) { layer = LayerMask.NameToLayer("static_solid") };
            rock.transform.position = player.GetEyePoint() + player.transform.forward * 2f;
            rock.AddComponent<BoxCollider>().size = Vector3.one;
            var ore = rock.AddComponent<MineRock>();
            ore.m_health = 10000f;
            void Hold(int frames)
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    player.SetControls(Vector3.zero, false, true, false, false, false, false, false, false, false, false);
                    StandInLoop.Run(1);
                }
            }

            Hold(20);
            Assert.Equal(10000f, ore.m_health);
            Assert.Contains("Load Coal into the Engine Pack's top-left fuel slot.", player.m_messages);

            var cargo = SurtlingBackpack.Contents(pack);
            cargo.AddItem(Stage.Item("Coal", 1), 1, 0, 0);
            Hold(50);
            int strikes = Mathf.RoundToInt((10000f - ore.m_health) / SurtlingHarvest.PickDamage);
            Assert.InRange(strikes, 5, 6);
            Assert.Empty(cargo.GetAllItems());
            Assert.Equal(SurtlingTools.PulsesPerCoal - strikes, SurtlingBackpack.Fuel(pack, SurtlingTools.PulsesPerCoal));
            Assert.Equal(SurtlingTools.Drill.GetStableHashCode(), player.GetComponent<ZNetView>().GetZDO().GetInt(SurtlingTools.MotorKey));

            Hold(50);
            Assert.Equal(SurtlingTools.PulsesPerCoal, Mathf.RoundToInt((10000f - ore.m_health) / SurtlingHarvest.PickDamage));
        }
    }
}
