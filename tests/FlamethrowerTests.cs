/*
 * Drives the flamethrower, held by a player wearing the engine pack, by holding or releasing
 * attack over many frames with Stage.Hold. The first test covers coal from the pack's top-left
 * slot fuelling pulsed fire damage in a forward cone. The second covers the jet's visuals and
 * sound appearing only while spraying once a graphics device is set, and the third covers ground 5
 * m ahead turning to ash in the Black Forest. Global settings changed for a test are restored in
 * finally blocks so later tests see the defaults.
 */
using System.Linq;
using FieldArtillery.Example;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

namespace FieldArtillery.Tests
{
    [Collection("plugin")]
    public class FlamethrowerTests
    {
        // A player at the spot wearing the engine pack and holding the flamethrower, the pack still empty.
        static Player Sprayer(Vector3 at, out ItemDrop.ItemData pack)
        {
            var player = HostBoot.SpawnPlayer(at);
            pack = HostBoot.Give(player, "solrenia_surtling_backpack");
            player.EquipItem(pack);
            player.EquipItem(HostBoot.Give(player, "solrenia_surtling_flamethrower"));
            return player;
        }

        [Fact]
        public void HeldTriggerBurnsPackCoalAndPulsesFireIntoTheConeOnly()
        {
            Stage.Start();
            var at = new Vector3(740f, 0f, 0f);
            Stage.Ground(at);
            var player = Sprayer(at, out var pack);
            // The creature straight ahead at 5 m gets 10000 health so every pulse can be counted,
            // while the one at (4, 0, 3) sits off to the side, outside the cone.
            var ahead = Stage.Creature(at + Vector3.forward * 5f);
            ahead.m_health = 10000f;
            var aside = Stage.Creature(at + new Vector3(4f, 0f, 3f));
            var zdo = player.GetComponent<ZNetView>().GetZDO();

            // With an empty pack, 10 held frames hit nothing and prompt for coal, and the active
            // flag on the player's ZDO stays false.
            Stage.Hold(player, 10);
            Assert.Empty(ahead.m_hits);
            Assert.Contains("Load Coal into the Engine Pack's top-left fuel slot.", player.m_messages);
            Assert.False(zdo.GetBool(HandheldFlamethrower.ActiveKey));

            var cargo = SurtlingBackpack.Contents(pack);
            // Two coal go into slot (0, 0), the top-left fuel slot named in the prompt.
            Assert.True(cargo.AddItem(Stage.Item("Coal", 2), 2, 0, 0));
            Stage.Hold(player, 50);
            Assert.True(zdo.GetBool(HandheldFlamethrower.ActiveKey));
            var engine = player.GetComponentInChildren<SurtlingPackEngine>();
            Assert.True(engine.IsBurning);
            // The fuel readout shows the coal left in the slot, a dot, then seconds with an
            // optional decimal part, as in "1 · 12.5s".
            Assert.Matches(@"^1 · \d+(\.\d+)?s$", Stage.FuelShown());
            // Over 50 held frames the creature ahead takes 4 or 5 pulses of 13 fire each, and
            // lighting the engine has used one of the two coal.
            Assert.InRange(ahead.m_hits.Count, 4, 5);
            Assert.All(ahead.m_hits, hit => Assert.Equal(13f, hit.m_damage.m_fire));
            Assert.Empty(aside.m_hits);
            Assert.Equal(1, cargo.GetAllItems().Sum(item => item.m_stack));

            // Releasing attack for 20 frames clears the active flag and puts the engine out.
            Stage.Hold(player, 20, attack: false);
            Assert.False(zdo.GetBool(HandheldFlamethrower.ActiveKey));
            Assert.False(engine.IsBurning);
            int hits = ahead.m_hits.Count;
            // Holding 300 more frames adds 24 or 25 pulses, about one per 12 frames, yet the coal
            // count stays at 1. The coal already lit keeps burning across the release, and the
            // following 100 frames use the last one.
            Stage.Hold(player, 300);
            Assert.Equal(1, cargo.GetAllItems().Sum(item => item.m_stack));
            Assert.InRange(ahead.m_hits.Count - hits, 24, 25);
            Stage.Hold(player, 100);
            Assert.Empty(cargo.GetAllItems());
        }
        [Fact]
        public void WithAGraphicsDeviceTheJetShowsOnlyWhileSpraying()
        {
            Stage.Start();
            var at = new Vector3(820f, 0f, 0f);
            Stage.Ground(at);
            // A device type other than Null lets the effects be built, and the finally block sets
            // it back to Null because the setting is global.
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            try
            {
                var player = Sprayer(at, out var pack);
                SurtlingBackpack.Contents(pack).AddItem(Stage.Item("Coal", 1), 1, 0, 0);
                // After five frames without attack the jet exists but is inactive.
                Stage.Hold(player, 5, attack: false);
                var jet = Utils.FindChild(player.GetVisual().transform, "Surtling fire breath").gameObject;
                Assert.False(jet.activeSelf);
                Stage.Hold(player, 10);
                Assert.True(jet.activeSelf);
                Assert.NotEmpty(jet.GetComponentsInChildren<ParticleSystem>());
                // The ignite clip must have been played by an AudioSource on the HandheldFlameJet
                // object.
                Assert.Contains(jet.GetComponentInParent<HandheldFlameJet>().GetComponents<AudioSource>(), source => source.Played.Any(clip => clip.name == "surtling-flame-ignite"));
                Stage.Hold(player, 10, attack: false);
                Assert.False(jet.activeSelf);
            }
            finally { SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }

        [Fact]
        public void SprayedForestGroundTurnsToAshAheadOnly()
        {
            Stage.Start();
            // This ground sits 40 m up, a Heightmap is placed at the same spot, and the world
            // generator reports the Black Forest biome.
            var at = new Vector3(900f, 40f, 0f);
            Stage.Ground(at);
            var map = new GameObject("terrain").AddComponent<Heightmap>();
            map.transform.position = at;
            WorldGenerator.instance = new WorldGenerator { m_biome = Heightmap.Biome.BlackForest };
            try
            {
                var player = Sprayer(at, out var pack);
                SurtlingBackpack.Contents(pack).AddItem(Stage.Item("Coal", 1), 1, 0, 0);
                Stage.Hold(player, 30);

                bool Ash(int x, int y) => HandheldFlameScorch.IsAsh(map.GetPaintMask(x, y));
                // The paint mask at the vertex 5 m ahead reads as ash, while the vertices 5 m
                // behind and 5 m to the side stay bare.
                map.WorldToVertexMask(at + Vector3.forward * 5f, out int x, out int y);
                Assert.True(Ash(x, y));
                map.WorldToVertexMask(at + Vector3.back * 5f, out x, out y);
                Assert.False(Ash(x, y));
                map.WorldToVertexMask(at + new Vector3(5f, 0f, 1f), out x, out y);
                Assert.False(Ash(x, y));
                // Without a graphics device no ash layer object is made.
                Assert.Null(map.transform.Find("Black Forest ash"));

                // With a graphics device the ash is drawn over the scorched samples, and hidden once the ground loses its edits.
                SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
                map.Regenerate();
                var ash = map.transform.Find("Black Forest ash");
                Assert.True(ash.gameObject.activeSelf);
                var drawn = ash.GetComponent<MeshFilter>().sharedMesh.vertices;
                // The scorched point, taken relative to the heightmap, falls inside the ash mesh's
                // z range. The mesh starts after z = −5, so it does not reach the bare ground
                // behind.
                Vector3 scorched = at + Vector3.forward * 5f - map.transform.position;
                Assert.InRange(scorched.z, drawn.Min(v => v.z), drawn.Max(v => v.z));
                Assert.True(drawn.Min(v => v.z) > -5f);
                // The mask's first row and column lie on the bare samples around the ash, so the layer fades out at its border.
                var mask = (Texture2D)ash.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
                var texels = mask.GetPixels32();
                Assert.Contains(texels, t => t.a == 255);
                // An index i < width selects the first row and i % width == 0 the first column,
                // and all those texels must have alpha 0.
                Assert.All(texels.Where((t, i) => i < mask.width || i % mask.width == 0), t => Assert.Equal(0, t.a));
                // Destroying the terrain compiler removes the ground's edits, so after one frame
                // and a regenerate the ash layer is hidden.
                Object.Destroy(TerrainComp.FindTerrainCompiler(at).gameObject);
                StandInLoop.Run(1);
                map.Regenerate();
                Assert.False(ash.gameObject.activeSelf);
            }
            finally
            {
                WorldGenerator.instance = null;
                SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            }
        }
    }
}
