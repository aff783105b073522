// The host's part of starting the plug-in, as the game and its mod loader would do it: the plug-in folder,
// the plug-in component, then the scene and item database with the stock prefabs and items the mod reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Solrenia.FieldArtillery;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FieldArtillery.Example
{
    /// <summary>
    /// Builds everything in a fixed order: the plug-in folder with its copied assets, the plug-in
    /// component, and then a scene and item database filled with stock prefabs and items. The
    /// static properties expose what was built to SpawnPlayer, Give and Program. Their setters are
    /// private and are assigned only inside Start, so all of them are null until Start has run.
    /// </summary>
    public static class HostBoot
    {
        /// <summary>
        /// Set by Start to BepInEx/plugins/PribeTra under the program's base directory.
        /// </summary>
        public static string PluginFolder { get; private set; }
        /// <summary>
        /// Doubles as the started flag, because Start returns early once it is non-null.
        /// </summary>
        public static PribeTraPlugin Plugin { get; private set; }
        /// <summary>
        /// SpawnPlayer reads this without a null check, so it must be called after Start.
        /// </summary>
        public static ZNetScene Scene { get; private set; }
        /// <summary>
        /// Give reads this without a null check, so it must be called after Start.
        /// </summary>
        public static ObjectDB Database { get; private set; }
        /// <summary>
        /// Transform of the inactive "stock prefabs" root. Prefab parents each stock prefab and
        /// item here, and StockItems looks prefabs up among its direct children by name.
        /// </summary>
        private static Transform prefabs;

        // Starts once per process; later calls return at once.
        public static void Start()
        {
            if (Plugin != null) return;
            // The directory the program runs from; the DLL and the textures, icons, sounds and
            // models folders are copied out of it.
            string output = AppContext.BaseDirectory;
            PluginFolder = Path.Combine(output, "BepInEx", "plugins", "PribeTra");
            Directory.CreateDirectory(PluginFolder);
            // Overwriting lets a later run replace the copy a previous run left behind.
            File.Copy(Path.Combine(output, "Solrenia.FieldArtillery.dll"), Path.Combine(PluginFolder, "Solrenia.FieldArtillery.dll"), true);
            // Each asset folder is created in the plug-in folder even when the output has no
            // matching source folder.
            foreach (string folder in new[] { "textures", "icons", "sounds", "models" })
            {
                Directory.CreateDirectory(Path.Combine(PluginFolder, folder));
                // A missing source folder leaves that plug-in folder empty instead of failing.
                if (!Directory.Exists(Path.Combine(output, folder))) continue;
                foreach (string file in Directory.GetFiles(Path.Combine(output, folder)))
                    File.Copy(file, Path.Combine(PluginFolder, folder, Path.GetFileName(file)), true);
            }
            // Config goes beside the plug-in folder, in BepInEx/config under the same base
            // directory, not inside it.
            Paths.ConfigPath = Path.Combine(output, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // Points at the copied DLL and is assigned ahead of the AddComponent below that
            // creates the plug-in component.
            BaseUnityPlugin.NextLocation = Path.Combine(PluginFolder, "Solrenia.FieldArtillery.dll");
            // This GameObject is active, so unlike the stock prefabs the plug-in component wakes
            // as soon as it is added.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<PribeTraPlugin>();

            // Stock prefabs live under an inactive root, as prefab assets do.
            var root = new GameObject("stock prefabs");
            root.SetActive(false);
            prefabs = root.transform;
            // These three objects are created active, so they wake at once, before the scene and
            // database exist.
            new GameObject("_ZNet").AddComponent<ZNet>();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("_MessageHud").AddComponent<MessageHud>();

            // Starts inactive so the scene component does not wake while m_prefabs is still empty.
            var scene = new GameObject("_NetScene");
            scene.SetActive(false);
            Scene = scene.AddComponent<ZNetScene>();
            // StockPrefabs is lazy, so this AddRange is what actually creates the stock prefabs.
            // StockItems later searches the root for several of them by name, so this fill must
            // stay ahead of the database fill.
            Scene.m_prefabs.AddRange(StockPrefabs());
            var main = new GameObject("_GameMain");
            // Kept inactive for the same reason as the scene: the database component should only
            // wake with its item list complete.
            main.SetActive(false);
            Database = main.AddComponent<ObjectDB>();
            Database.m_items.AddRange(StockItems());
            // The scene is activated before the database, so it wakes first, with its full prefab
            // list.
            scene.SetActive(true);
            main.SetActive(true);
            // Runs after both objects are active; Program calls StandInLoop.Run again with 50 once
            // Start returns.
            StandInLoop.Run(5);
        }

        // A local player at the position, with a network view and an empty inventory.
        public static Player SpawnPlayer(Vector3 position)
        {
            // Instantiate with a position makes a root-level copy rather than a child of the
            // inactive root, so the copy is active and its components wake.
            var player = Object.Instantiate(Scene.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
            // This is a static field, so each call replaces the previous local player.
            Player.m_localPlayer = player;
            return player;
        }

        // Adds count of a registered item to the inventory and returns the stack.
        public static ItemDrop.ItemData Give(Humanoid who, string prefab, int count = 1)
        {
            var item = Database.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            // Gives the stack its drop prefab; the lookup below finds the stack again by this same
            // prefab.
            item.m_dropPrefab = Database.GetItemPrefab(prefab);
            item.m_stack = count;
            who.GetInventory().AddItem(item);
            // Instead of returning item, this searches the inventory's list and takes the last
            // entry with the same drop prefab.
            return who.GetInventory().GetAllItems().Last(i => i.m_dropPrefab == item.m_dropPrefab);
        }

        /// <summary>
        /// Every stock prefab and item passes through here. Components are added in the order
        /// given; for example Player is added after ZNetView, Rigidbody, CapsuleCollider and
        /// VisEquipment.
        /// </summary>
        private static GameObject Prefab(string name, params Type[] components)
        {
            // Parented under the inactive root before its components come, so none of them wakes.
            var prefab = new GameObject(name);
            prefab.transform.SetParent(prefabs, false);
            foreach (var type in components) prefab.AddComponent(type);
            return prefab;
        }

        /// <summary>
        /// Each call makes a new Standard-shader material with a blank 4×4 texture. The texture is
        /// named after the surface plus "_d", so Surface("stone") has a texture named "stone_d".
        /// </summary>
        private static Material Surface(string name) => new Material(Shader.Find("Standard")) { name = name, mainTexture = new Texture2D(4, 4) { name = name + "_d" } };

        /// <summary>
        /// An axis-aligned cube centred on the origin with side length size; for example Box(0.5f)
        /// has its corners at ±0.25.
        /// </summary>
        private static Mesh Box(float size)
        {
            var mesh = new Mesh { name = "box" };
            float h = size / 2f;
            // Corners 0–3 trace the z = −h face as (−,−), (+,−), (+,+), (−,+), and corners 4–7
            // repeat that pattern on z = +h.
            mesh.vertices = new[] { new Vector3(-h, -h, -h), new Vector3(h, -h, -h), new Vector3(h, h, -h), new Vector3(-h, h, -h), new Vector3(-h, -h, h), new Vector3(h, -h, h), new Vector3(h, h, h), new Vector3(-h, h, h) };
            // Twelve triangles, two per face, all using the eight shared corners; no normals or
            // UVs are set.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
            return mesh;
        }

        /// <summary>
        /// Each call creates a new 0.5 box mesh and a new material named after the surface.
        /// </summary>
        private static void AddBoxModel(GameObject target, string surface)
        {
            target.AddComponent<MeshFilter>().sharedMesh = Box(0.5f);
            target.AddComponent<MeshRenderer>().sharedMaterial = Surface(surface);
        }

        /// <summary>
        /// A lazy sequence in which every prefab is created only when enumerated. Enumerating it a
        /// second time would create a second set under the root.
        /// </summary>
        private static IEnumerable<GameObject> StockPrefabs()
        {
            // Sound and effect prefabs the mod borrows.
            foreach (string name in new[] { "sfx_arbalest_fire", "sfx_arbalest_hit", "sfx_bombdynamite_explosion", "sfx_build_hammer_metal", "sfx_build_hammer_wood", "sfx_club_hit",
                "sfx_firework_explode", "sfx_grapplinghook_reload", "sfx_reload_done", "sfx_reload_start", "sfx_staff_grenade_cast" })
            {
                var sfx = Prefab(name, typeof(AudioSource), typeof(ZSFX));
                // One clip per sound of 441 mono samples at 44100 Hz, which is 441 / 44100 = 0.01
                // seconds.
                sfx.GetComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(name, 441, 1, 44100, false) };
                yield return sfx;
            }
            foreach (string name in new[] { "fx_dynamite_explosion", "fx_swing_camshake", "vfx_BombBlob_explode_lava", "vfx_Fireball", "vfx_FireballHit", "vfx_HitSparks", "vfx_arbalest_fire", "vfx_clubhit" })
            {
                var vfx = Prefab(name);
                // Adding a ParticleSystem also brings its ParticleSystemRenderer, which the next
                // line sets. The object is made at the scene root and only then moved under the
                // effect prefab.
                var particles = new GameObject("trail").AddComponent<ParticleSystem>();
                particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = Surface(name);
                particles.transform.SetParent(vfx.transform, false);
                yield return vfx;
            }

            // The cart carries a box model, two wheels with colliders, a container and a Vagon
            // wired to all of them.
            var cart = Prefab("Cart", typeof(ZNetView), typeof(Rigidbody), typeof(Piece), typeof(WearNTear));
            AddBoxModel(cart, "Planks5c_low");
            // Surface named the texture "Planks5c_low_d"; this renames it to "Planks5c_low", the
            // same as the material.
            cart.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.name = "Planks5c_low";
            var wheels = new List<Rigidbody>();
            // Side −1 gives "Wheel left" at local x = −0.9, and side 1 gives "Wheel right" at x =
            // 0.9; both sit 0.5 up.
            foreach (float side in new[] { -1f, 1f })
            {
                var wheel = new GameObject(side < 0 ? "Wheel left" : "Wheel right", typeof(Rigidbody), typeof(ConfigurableJoint));
                wheel.transform.SetParent(cart.transform, false);
                wheel.transform.localPosition = new Vector3(side * 0.9f, 0.5f, 0f);
                // The sphere radius of 0.51 matches the contact box below, whose side is 1.02 = 2
                // × 0.51.
                wheel.AddComponent<SphereCollider>().radius = 0.51f;
                var contact = new GameObject("contact");
                contact.transform.SetParent(wheel.transform, false);
                contact.AddComponent<MeshCollider>().sharedMesh = Box(1.02f);
                var visual = new GameObject("wheel mesh");
                visual.transform.SetParent(wheel.transform, false);
                AddBoxModel(visual, "wheel_d");
                wheels.Add(wheel.GetComponent<Rigidbody>());
            }
            var storage = new GameObject("Container", typeof(Container));
            storage.transform.SetParent(cart.transform, false);
            // Vagon's fields are filled in after it is added. The cart hangs under the inactive
            // root, so Vagon has not woken while they are assigned.
            var vagon = cart.AddComponent<Vagon>();
            vagon.m_wheels = wheels.ToArray();
            vagon.m_attachPoint = new GameObject("attach").transform;
            vagon.m_attachPoint.SetParent(cart.transform, false);
            // The attach point is 0.8 above and 1.5 behind the cart's origin.
            vagon.m_attachPoint.localPosition = new Vector3(0f, 0.8f, -1.5f);
            vagon.m_attachOffset = new Vector3(0f, 0.8f, 0f);
            vagon.m_container = storage.GetComponent<Container>();
            // Made through Prefab, so it starts as a child of the inactive root and is then moved
            // under the cart.
            vagon.m_wheelLoops = new[] { Prefab("sfx_wheel_loop", typeof(AudioSource), typeof(ZSFX)).GetComponent<ZSFX>() };
            vagon.m_wheelLoops[0].transform.SetParent(cart.transform, false);
            yield return cart;

            foreach (string name in new[] { "forge", "piece_workbench", "blackforge" })
            {
                var station = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(CraftingStation));
                // For example "blackforge" gets the name "$piece_blackforge"; the prefab names are
                // what the hammer's piece table looks up.
                station.GetComponent<CraftingStation>().m_name = "$piece_" + name;
                AddBoxModel(station, "stone");
                yield return station;
            }
            // Only the smelter gets a particle child; charcoal_kiln has none, so code that copies
            // a prefab's first particle system finds nothing on it.
            var smelter = Prefab("smelter", typeof(ZNetView), typeof(Smelter));
            var smelterSmoke = new GameObject("smoke").AddComponent<ParticleSystem>();
            smelterSmoke.transform.SetParent(smelter.transform, false);
            yield return smelter;
            yield return Prefab("charcoal_kiln", typeof(ZNetView), typeof(Smelter));

            var player = Prefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(VisEquipment), typeof(Player));
            player.layer = LayerMask.NameToLayer("character");
            var backTool = new GameObject("BackTool");
            backTool.transform.SetParent(player.transform, false);
            // The back tool slot is an empty child named BackTool.
            player.GetComponent<VisEquipment>().m_backTool = backTool.transform;
            yield return player;

            // This one bolt prefab is the projectile for both crossbows and all three ammo items.
            var bolt = Prefab("arbalest_projectile_blackmetal", typeof(ZNetView), typeof(Projectile));
            var trail = new GameObject("trail").AddComponent<ParticleSystem>();
            trail.transform.SetParent(bolt.transform, false);
            AddBoxModel(bolt, "bolts_d");
            yield return bolt;
        }

        /// <summary>
        /// Defaults are a stack of 50, weight 1, no ammo type and the iron surface. The display
        /// name is "$item_" plus the lowercased name, so "BronzeNails" becomes "$item_bronzenails".
        /// The icon is a blank 64×64 sprite with its pivot at the centre.
        /// </summary>
        private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int maxStack = 50, float weight = 1f, string ammoType = "", string surface = "iron")
        {
            var item = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop));
            var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type; shared.m_maxStackSize = maxStack; shared.m_weight = weight; shared.m_ammoType = ammoType;
            var icon = new Texture2D(64, 64) { name = name };
            shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 64, 64), Vector2.one * 0.5f) };
            // The drop prefab points back at the item's own prefab, which Give relies on.
            item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
            AddBoxModel(item, surface);
            item.AddComponent<BoxCollider>();
            return item;
        }

        /// <summary>
        /// Several items here look up stock prefabs by name under the root, with First, which
        /// throws if a name is absent. StockPrefabs must therefore be enumerated first, which Start
        /// does by filling the scene before the database.
        /// </summary>
        private static IEnumerable<GameObject> StockItems()
        {
            foreach (string name in new[] { "Wood", "Stone", "Resin", "Flint", "Iron", "Bronze", "BronzeNails", "IronNails", "FineWood", "RoundLog", "SurtlingCore", "LeatherScraps",
                "BlackMetal", "Silver", "FlametalNew", "Blackwood", "BlackMarble", "CharredBone", "Crystal", "FreezeGland", "Ooze", "Eitr", "LinenThread", "Mandible", "Softtissue", "Copper", "Tin" })
                yield return Item(name, ItemDrop.ItemData.ItemType.Material, 50, 1f, "", name.ToLowerInvariant());
            yield return Item("Coal", ItemDrop.ItemData.ItemType.Material, 50, 1f, "", "coal");

            var hammer = Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
            var table = hammer.AddComponent<PieceTable>();
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            // The hammer's piece table holds the three crafting-station prefabs, taken from the
            // root by name.
            table.m_pieces.AddRange(new[] { "forge", "piece_workbench", "blackforge" }.Select(name => prefabs.Cast<Transform>().First(t => t.name == name).gameObject));
            yield return hammer;

            var projectile = prefabs.Cast<Transform>().First(t => t.name == "arbalest_projectile_blackmetal").gameObject;
            foreach (string name in new[] { "CrossbowArbalest", "Arbalest" })
            {
                var crossbow = Item(name, ItemDrop.ItemData.ItemType.Bow, 1, 3f, "$ammo_bolts");
                // The WeaponLoadState on "attach" switches between two children: "model" is the
                // unloaded look and "loaded bolt" is the loaded look.
                var attach = new GameObject("attach", typeof(WeaponLoadState));
                attach.transform.SetParent(crossbow.transform, false);
                var model = new GameObject("model");
                model.transform.SetParent(attach.transform, false);
                AddBoxModel(model, "bolts");
                var loaded = new GameObject("loaded bolt");
                loaded.transform.SetParent(attach.transform, false);
                AddBoxModel(loaded, "bolts_d");
                attach.GetComponent<WeaponLoadState>().m_loaded = loaded;
                attach.GetComponent<WeaponLoadState>().m_unloaded = model;
                var shared = crossbow.GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_damages = new HitData.DamageTypes { m_pierce = 100f };
                shared.m_skillType = Skills.SkillType.Crossbows;
                // Fires the black-metal bolt at velocity 200 and needs a 3-second reload after
                // each shot.
                shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = projectile, m_projectileVel = 200f, m_requiresReload = true, m_reloadTime = 3f, m_reloadAnimation = "reload_crossbow" };
                yield return crossbow;
            }
            foreach (string name in new[] { "BoltIron", "BoltBone", "ArrowFire" })
            {
                // ArrowFire gets the ammo type "$ammo_arrows", which differs from the crossbows'
                // "$ammo_bolts"; BoltIron and BoltBone match the crossbows.
                var ammo = Item(name, ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f, name == "ArrowFire" ? "$ammo_arrows" : "$ammo_bolts");
                var shared = ammo.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Each ammo item deals 30 pierce damage, and ArrowFire adds 20 fire damage.
                shared.m_damages = new HitData.DamageTypes { m_pierce = 30f, m_fire = name == "ArrowFire" ? 20f : 0f };
                shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = projectile };
                yield return ammo;
            }
            var bomb = Item("BombDynamite", ItemDrop.ItemData.ItemType.OneHandedWeapon, 20, 1f);
            var blast = prefabs.Cast<Transform>().First(t => t.name == "fx_dynamite_explosion").gameObject;
            // The Aoe is added to the same object that sits in the scene's prefab list, so the
            // scene's fx_dynamite_explosion carries it too.
            blast.AddComponent<Aoe>();
            // Neither sequence yields this prefab, so only the bomb's attack refers to it.
            var thrown = Prefab("bomb_projectile", typeof(ZNetView), typeof(Projectile));
            thrown.GetComponent<Projectile>().m_spawnOnHit = blast;
            bomb.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = thrown, m_projectileVel = 20f };
            yield return bomb;
            foreach (string name in new[] { "SpearFlint", "AxeBronze", "PickaxeBronze", "ShieldBronzeBuckler", "CapeDeerHide" })
            {
                // CapeDeerHide becomes a Shoulder item and the others one-handed weapons; the
                // buckler uses the bronze surface and the rest use iron.
                var gear = Item(name, name == "CapeDeerHide" ? ItemDrop.ItemData.ItemType.Shoulder : ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, "", name == "ShieldBronzeBuckler" ? "bronze" : "iron");
                // Every gear item deals 20 pierce damage; the axe adds 40 chop damage and the
                // pickaxe adds 40 pickaxe damage.
                gear.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_chop = name == "AxeBronze" ? 40f : 0f, m_pickaxe = name == "PickaxeBronze" ? 40f : 0f, m_pierce = 20f };
                yield return gear;
            }
        }
    }
}
