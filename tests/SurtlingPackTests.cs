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
    }
}
