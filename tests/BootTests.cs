/*
 * Starts the plugin through Stage.Start and checks what it leaves in the shared scene and item
 * database. The mod's prefabs and items must exist, and two firebomb recipes must cost exactly the
 * stated materials. No recipe name may repeat, and the hammer's build list must offer both iron
 * cannon pieces.
 */
using System.Linq;
using FieldArtillery.Example;
using Xunit;

namespace FieldArtillery.Tests
{
    [Collection("plugin")]
    public class BootTests
    {
        /// <summary>
        /// Lists a recipe's requirements in their stored order as "name xamount", joined by commas,
        /// so the asserted strings also fix the order of the materials.
        /// </summary>
        private static string Cost(Recipe recipe) => string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));

        [Fact]
        public void StartRegistersTheModsPrefabsItemsAndRecipes()
        {
            Stage.Start();
            foreach (string prefab in new[] { "solrenia_iron_cannon", "solrenia_iron_cannon_turret", "bf_maxim", "solrenia_flametal_pak40_turret",
                "solrenia_fire_heavy_shot", "solrenia_resin_firebomb", "solrenia_bronze_duckfoot", "solrenia_surtling_flamethrower", "solrenia_surtling_backpack" })
                Assert.NotNull(HostBoot.Scene.GetPrefab(prefab));
            foreach (string item in new[] { "solrenia_heavy_ammo", "solrenia_frost_bolt", "solrenia_troll_hunter_crossbow", "solrenia_flint_bolt_magazine", "solrenia_surtling_drill" })
                Assert.NotNull(HostBoot.Database.GetItemPrefab(item));
            var recipes = HostBoot.Database.m_recipes;
            Assert.Equal("Resin x3, Stone x2", Cost(recipes.Single(r => r.m_item.name == "solrenia_resin_firebomb")));
            Assert.Equal("Resin x5, Flint x2, Coal x2", Cost(recipes.Single(r => r.m_item.name == "solrenia_flint_firebomb")));
            // Comparing the recipe count with the count of distinct names fails whenever any
            // recipe name is registered twice.
            Assert.Equal(recipes.Count, recipes.Select(r => r.name).Distinct().Count());
            var hammer = HostBoot.Database.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            Assert.Contains(hammer, p => p.name == "solrenia_iron_cannon");
            Assert.Contains(hammer, p => p.name == "solrenia_iron_cannon_turret");
        }
    }
}
