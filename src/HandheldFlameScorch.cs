/*
 * Turns the handheld flamethrower's spray into lasting scorch in the Black Forest. Ground vertices
 * inside the spray cone get an exact marker colour, and trees that are hit take damage and drop
 * Charred Ashwood instead of logs. Apply must run first: it caches reflected delegates, the
 * blocker mask and the ward list, and installs Harmony postfixes that register the ashwood item,
 * its kiln recipe and one RPC handler on each terrain compiler and tree. Sweep probes a player's
 * shot locally and sends one package to the objects that qualify. Each owner re-validates the
 * package in ReadShot, then paints through PaintGround or burns through BurnTree. PaintGround,
 * TouchesTree and ScorchShot.Reaches share one geometry: a cone of ConeDot around the direction,
 * Range long, stopped by colliders on the blocker layers.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrenia.FieldArtillery
{
    internal static class HandheldFlameScorch
    {
        /// <summary>
        /// Item prefab name, used both for the clone and for the network prefab lookup in
        /// RegisterNetworkItem.
        /// </summary>
        internal const string AshwoodId = "solrenia_charred_ashwood";
        /// <summary>
        /// One RPC name serves both terrain compilers and trees; each object type registers its own
        /// handler under it.
        /// </summary>
        private const string ScorchRpc = "Gunnr_Scorch";
        private const float Range = HandheldFlamethrower.Range;
        private const float TreeBurnTime = 3f;

        /// <summary>
        /// ReadShot compares the attacker ZDO's prefab hash with this, so only player objects are
        /// accepted as shooters.
        /// </summary>
        private static readonly int PlayerHash = "Player".GetStableHashCode();
        /// <summary>
        /// Hash of the flamethrower item; ReadShot requires it in the attacker's left or right
        /// hand.
        /// </summary>
        private static readonly int NozzleHash =
            "solrenia_surtling_flamethrower".GetStableHashCode();
        private static readonly float ConeDot = HandheldFlamethrower.ConeDot;
        /// <summary>
        /// Exact marker written into the terrain paint mask; IsAsh compares only its RGB bytes, and
        /// PaintGround keeps each vertex's existing alpha.
        /// </summary>
        private static readonly Color32 Ash =
            new Color32(248, 2, 2, 255);
        /// <summary>
        /// Reused buffer for Heightmap.FindHeightmap in Sweep; it is cleared before each call.
        /// </summary>
        private static readonly List<Heightmap> NearbyMaps =
            new List<Heightmap>(4);
        /// <summary>
        /// Fixed buffer for OverlapSphereNonAlloc; colliders beyond 128 in the sphere are not
        /// returned for that sweep.
        /// </summary>
        private static readonly Collider[] NearbyTrees =
            new Collider[128];
        /// <summary>
        /// Trees already sent an RPC in the current Sweep, because one tree can own several
        /// colliders.
        /// </summary>
        private static readonly HashSet<TreeBase> Trees = new HashSet<TreeBase>();
        /// <summary>
        /// Heights along the tree's local up axis, tried in this order when a concave collider's
        /// bounds point gives no clear ray.
        /// </summary>
        private static readonly float[] TrunkHitHeights =
        {
            1.4f, 0.6f, 2.5f
        };
        /// <summary>
        /// Accessors to private TerrainComp fields; RegisterTerrain and PaintGround write through
        /// them by reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, Color[]> Paint =
            AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> Painted =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
        private static readonly AccessTools.FieldRef<TerrainComp, int> Operations =
            AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");
        private static readonly AccessTools.FieldRef<TerrainComp, Vector3> LastPoint =
            AccessTools.FieldRefAccess<TerrainComp, Vector3>("m_lastOpPoint");
        private static readonly AccessTools.FieldRef<TerrainComp, float> LastRadius =
            AccessTools.FieldRefAccess<TerrainComp, float>("m_lastOpRadius");
        private static System.Action<TerrainComp, bool> saveTerrain;
        private static System.Action<TreeBase, long, HitData> damageTree;
        private static List<PrivateArea> wards;
        private static System.Func<PrivateArea, bool> wardEnabled;
        private static System.Func<PrivateArea, long, bool> wardPermits;
        private static IModHost host;
        /// <summary>
        /// Layer mask used both to find tree colliders and to block lines of sight.
        /// </summary>
        private static int blockers;
        private static GameObject ashwood;
        private static DropTable ashDrops;
        /// <summary>
        /// Tree currently inside BurnTree; AllowLog reads it to suppress that tree's log spawn.
        /// </summary>
        private static TreeBase burningTree;

        /// <summary>
        /// Must run before any patched Awake fires and before Sweep, because the postfixes and
        /// handlers use the delegates, mask and ward list set here. wards holds the list object
        /// read once from the static field.
        /// </summary>
        internal static void Apply(Harmony harmony, IModHost modHost)
        {
            host = modHost;
            blockers = LayerMask.GetMask(
                "terrain", "piece", "Default", "static_solid", "vehicle");
            saveTerrain = AccessTools.MethodDelegate<System.Action<TerrainComp, bool>>(
                AccessTools.Method(typeof(TerrainComp), "Save"));
            damageTree = AccessTools.MethodDelegate<System.Action<TreeBase, long, HitData>>(
                AccessTools.Method(typeof(TreeBase), "RPC_Damage"));
            wards = (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas")
                .GetValue(null);
            wardEnabled = AccessTools.MethodDelegate<System.Func<PrivateArea, bool>>(
                AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
            wardPermits = AccessTools.MethodDelegate<System.Func<PrivateArea, long, bool>>(
                AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
            // Local helper that attaches a postfix on this class by method name.
            void Post(System.Type type, string method, string hook) => harmony.Patch(
                AccessTools.Method(type, method),
                postfix: new HarmonyMethod(
                    typeof(HandheldFlameScorch), hook));
            // Both ObjectDB setup paths are hooked so the ashwood exists in whichever database
            // instance is used.
            Post(typeof(ObjectDB), nameof(ObjectDB.Awake), "RegisterItem");
            Post(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB), "RegisterItem");
            Post(typeof(ZNetScene), nameof(ZNetScene.Awake), "RegisterScene");
            Post(typeof(TreeBase), nameof(TreeBase.Awake), "RegisterTree");
            Post(typeof(TerrainComp), nameof(TerrainComp.Awake), "RegisterTerrain");
            harmony.Patch(
                AccessTools.Method(typeof(Heightmap), "Regenerate"),
                postfix: new HarmonyMethod(
                    typeof(HandheldAshSurface), nameof(HandheldAshSurface.Refresh)));
            // The prefix returns false for the tree being burned, and under Harmony's bool-prefix
            // rule that skips the original SpawnLog.
            harmony.Patch(AccessTools.Method(typeof(TreeBase), "SpawnLog"),
                prefix: new HarmonyMethod(typeof(HandheldFlameScorch), nameof(AllowLog)));
        }

        /// <summary>
        /// Can run more than once: ashwood is cloned a single time from the Wood prefab, then added
        /// to each database that lacks it. Returns early while Wood is not loaded yet.
        /// </summary>
        private static void RegisterItem(ObjectDB __instance)
        {
            GameObject wood = __instance.GetItemPrefab("Wood");
            if (!wood)
            {
                return;
            }
            if (!ashwood)
            {
                ashwood = ItemRegistration.CloneItem(
                    wood, AshwoodId, out ItemDrop.ItemData.SharedData shared);
                shared.m_name = "Charred Ashwood";
                shared.m_description =
                    "A blackened piece of timber from the Black Forest. " +
                    "Feed it to a charcoal kiln to reclaim Coal.";
                shared.m_weight = 1f;
                // The icon array is replaced by one greyed copy of the first wood icon.
                shared.m_icons = new[] { AshIcon(shared.m_icons[0]) };
                foreach (MeshRenderer renderer in ashwood.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] && materials[i].HasProperty("_Color"))
                        {
                            // Each tinted material is a new instance, so the shared Wood materials
                            // stay unchanged.
                            materials[i] = new Material(materials[i])
                            {
                                color = new Color(0.14f, 0.22f, 0.31f)
                            };
                        }
                    }
                    renderer.sharedMaterials = materials;
                }
                // Every burn yields exactly three separate ashwood drops of one item each.
                ashDrops = new DropTable
                {
                    m_dropMin = 3,
                    m_dropMax = 3,
                    m_drops = new List<DropTable.DropData>
                    {
                        new DropTable.DropData
                        {
                            m_item = ashwood,
                            m_weight = 1f,
                            m_stackMin = 1,
                            m_stackMax = 1
                        }
                    }
                };
            }
            if (!__instance.m_items.Contains(ashwood))
            {
                __instance.m_items.Add(ashwood);
                ItemRegistration.Refresh(__instance);
            }
            // If the scene already exists, the network prefab and kiln recipe are registered now;
            // otherwise RegisterScene does it later.
            if (ZNetScene.instance)
            {
                RegisterNetworkItem(ZNetScene.instance, __instance);
            }
        }

        /// <summary>
        /// Makes a desaturated copy of the sprite. With no graphics device, as on a headless
        /// server, it returns the original.
        /// </summary>
        private static Sprite AshIcon(Sprite source)
        {
            if (!source || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return source;
            }
            Rect rect = source.rect;
            int w = (int)rect.width;
            int h = (int)rect.height;
            Texture2D srcTex = source.texture;
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            var result = new Texture2D(w, h, TextureFormat.RGBA32, false);
            try
            {
                // The scale and offset select only the sprite's sub-rectangle of its atlas
                // texture, so the w by h render texture holds just this icon.
                Graphics.Blit(srcTex, rt,
                    new Vector2(rect.width / srcTex.width, rect.height / srcTex.height),
                    new Vector2(rect.x / srcTex.width, rect.y / srcTex.height));
                // ReadPixels reads from the active render texture, so rt is made active here and
                // the previous target is restored in finally.
                RenderTexture.active = rt;
                result.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
            Color32[] pixels = result.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 p = pixels[i];
                // The weights 3, 6 and 1 sum to 10 but the divisor is 20, so the result is half
                // the weighted luminance. For (200, 100, 50): (600 + 600 + 50) / 20 = 62, and blue
                // becomes 62 × 0.93 truncated to 57. Alpha is kept.
                byte ash = (byte)((p.r * 3 + p.g * 6 + p.b) / 20);
                pixels[i] = new Color32(ash, ash, (byte)(ash * 0.93f), p.a);
            }
            result.SetPixels32(pixels);
            // The second argument makes the texture unreadable after upload, which frees its CPU
            // copy.
            result.Apply(false, true);
            return Sprite.Create(result, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Covers the order in which ObjectDB is ready before ZNetScene.
        /// </summary>
        private static void RegisterScene(ZNetScene __instance)
        {
            var db = ObjectDB.instance;
            if (!db)
            {
                return;
            }
            RegisterItem(db);
            RegisterNetworkItem(__instance, db);
        }

        private static void RegisterNetworkItem(ZNetScene scene, ObjectDB db)
        {
            if (!ashwood)
            {
                return;
            }
            // Adds the prefab when the scene maps the id to nothing or to a different object.
            if (scene.GetPrefab(AshwoodId) != ashwood)
            {
                host.AddPrefabs(scene, ashwood);
            }
            var kiln = scene.GetPrefab("charcoal_kiln")?.GetComponent<Smelter>();
            ItemDrop coal = db.GetItemPrefab("Coal")?.GetComponent<ItemDrop>();
            ItemDrop item = ashwood.GetComponent<ItemDrop>();
            // The guard keeps the conversion from being added twice when several hooks run; both
            // kiln and Coal must exist.
            if (kiln && coal && !kiln.m_conversion.Exists(conversion => conversion.m_from == item))
            {
                kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = item, m_to = coal });
            }
        }

        /// <summary>
        /// For the shooting player, decides locally which heightmaps and trees the shot can affect
        /// and sends the RPC only to those; the owners paint and damage after their own checks.
        /// Does nothing before world generation or before the item is registered.
        /// </summary>
        internal static void Sweep(Player player, Vector3 origin, Vector3 direction)
        {
            if (WorldGenerator.instance == null || ashDrops == null)
            {
                return;
            }
            // ReadShot expects this layout: ZDOID, origin, unit direction.
            var package = new ZPackage();
            package.Write(player.GetZDOID());
            package.Write(origin);
            package.Write(direction.normalized);
            NearbyMaps.Clear();
            Heightmap.FindHeightmap(origin, Range, NearbyMaps);
            var shot = new ScorchShot(player.GetPlayerID(), origin, direction.normalized);
            foreach (Heightmap map in NearbyMaps)
            {
                // With no compiler, PaintGround only probes and returns true at the first eligible
                // vertex, so heightmaps the cone cannot scorch get no RPC.
                if (!PaintGround(map, null, shot))
                {
                    continue;
                }
                map.GetAndCreateTerrainCompiler()?.GetComponent<ZNetView>()?.InvokeRPC(ScorchRpc, package);
            }
            Trees.Clear();
            // Colliders on the blocker layers within Range of the origin; the biome and touch
            // checks below filter them.
            int count = Physics.OverlapSphereNonAlloc(
                origin, Range, NearbyTrees, blockers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var tree = NearbyTrees[i].GetComponentInParent<TreeBase>();
                if (!tree || Trees.Contains(tree))
                {
                    continue;
                }
                // A tree is sent the RPC only if it stands in the Black Forest and the shot
                // touches it; its owner repeats these checks.
                if (!IsBlackForest(tree.transform.position) ||
                    !TouchesTree(tree, NearbyTrees[i], shot))
                {
                    continue;
                }
                Trees.Add(tree);
                tree.GetComponent<ZNetView>()?.InvokeRPC(ScorchRpc, package);
            }
        }

        /// <summary>
        /// Checks a received shot against the attacker's ZDO: the sender must own that ZDO, and it
        /// must be a player holding the flamethrower in either hand.
        /// </summary>
        private static bool ReadShot(
            long sender, ZPackage packet, out ScorchShot shot, out ZDOID attacker)
        {
            shot = default;
            attacker = packet.ReadZDOID();
            // The ZDOID has already been read, so exactly 24 bytes must remain: the two vectors
            // Sweep writes.
            if (packet.Size() - packet.GetPos() != 24)
            {
                return false;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(attacker);
            Vector3 origin = packet.ReadVector3();
            Vector3 direction = packet.ReadVector3();
            if (zdo == null || zdo.GetOwner() != sender || zdo.GetPrefab() != PlayerHash)
            {
                return false;
            }
            float sqrDirection = direction.sqrMagnitude;
            // Direction must be unit length within about 1 percent in squared magnitude, and the
            // origin within √10 ≈ 3.16 m of the attacker's ZDO position. Because && binds tighter
            // than ||, the hand test rejects only when neither hand holds the nozzle.
            if (sqrDirection <= 0.99f || sqrDirection >= 1.01f ||
                (origin - zdo.GetPosition()).sqrMagnitude > 10f ||
                zdo.GetInt(ZDOVars.s_rightItem) != NozzleHash &&
                zdo.GetInt(ZDOVars.s_leftItem) != NozzleHash)
            {
                return false;
            }
            // The player id comes from the ZDO, not from the packet, and the ward checks use it.
            shot = new ScorchShot(zdo.GetLong(ZDOVars.s_playerID), origin, direction);
            return true;
        }

        private static bool IsBlackForest(Vector3 point) =>
            WorldGenerator.instance.GetBiome(point) == Heightmap.Biome.BlackForest;

        /// <summary>
        /// False inside a no-build location. Otherwise, every enabled ward whose XZ radius covers
        /// the point must have been created by the player or must permit them. True when no ward
        /// covers the point.
        /// </summary>
        internal static bool CanScorch(Vector3 point, long player)
        {
            if (Location.IsInsideNoBuildLocation(point))
            {
                return false;
            }
            for (int i = 0; i < wards.Count; i++)
            {
                PrivateArea ward = wards[i];
                if (!ward || !wardEnabled(ward) ||
                    Utils.DistanceXZ(ward.transform.position, point) >= ward.m_radius)
                {
                    continue;
                }
                Piece piece = ward.GetComponent<Piece>();
                // A ward without a Piece falls through to the permit check.
                if (piece?.GetCreator() != player && !wardPermits(ward, player))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Harmony fills the triple-underscore parameters from the private fields of the same name.
        /// The handler acts only on the compiler's owner and paints with that compiler. On any
        /// change it records the operation, saves, and refreshes the heightmap and grass.
        /// </summary>
        private static void RegisterTerrain(
            TerrainComp __instance, ZNetView ___m_nview, Heightmap ___m_hmap)
        {
            if (!___m_nview || !___m_nview.IsValid() || !___m_hmap)
            {
                return;
            }
            ___m_nview.Register<ZPackage>(ScorchRpc, (sender, packet) =>
            {
                if (!___m_nview.IsOwner() ||
                    !ReadShot(sender, packet, out ScorchShot shot, out _) ||
                    !PaintGround(___m_hmap, __instance, shot))
                {
                    return;
                }
                // Records the edit in the compiler's operation counter and its last-operation
                // point and radius before Save.
                Operations(__instance)++;
                LastPoint(__instance) = shot.Origin;
                LastRadius(__instance) = Range;
                saveTerrain(__instance, true);
                ___m_hmap.Poke(1, true);
                // Grass is reset one metre beyond Range, so clutter at the edge of the painted
                // area is covered too.
                ClutterSystem.instance?.ResetGrass(shot.Origin, Range + 1f);
            });
        }

        /// <summary>
        /// Works in two modes. With compiler null it only probes, returning true at the first
        /// eligible vertex and writing nothing. With a compiler it writes ash into every eligible
        /// vertex and returns whether any changed. Returns false if the compiler has no paint mask.
        /// </summary>
        private static bool PaintGround(Heightmap map, TerrainComp compiler, ScorchShot shot)
        {
            Color[] paint = compiler ? Paint(compiler) : null;
            if (compiler && paint == null)
            {
                return false;
            }
            map.WorldToVertexMask(shot.Origin, out int x0, out int y0);
            // Vertex radius to scan around the origin's vertex: Range in vertices plus one. For
            // example, Range 8 and m_scale 1 give 9.
            int reach = Mathf.CeilToInt(Range / map.m_scale) + 1;
            int width = map.m_width;
            bool[] painted = compiler ? Painted(compiler) : null;
            bool changed = false;
            // Each mask row has width + 1 vertices, so both loops run to width inclusive and index
            // is y × (width + 1) + x.
            for (int y = Mathf.Max(y0 - reach, 0); y <= Mathf.Min(y0 + reach, width); y++)
            {
                for (int x = Mathf.Max(x0 - reach, 0); x <= Mathf.Min(x0 + reach, width); x++)
                {
                    int index = y * (width + 1) + x;
                    // Reads the compiler's mask when there is one, else the heightmap's current
                    // paint.
                    Color current = paint?[index] ?? map.GetPaintMask(x, y);
                    Color32 currentByte = current;
                    // Skips vertices that are already ash, and those whose green or blue paint
                    // exceeds these limits.
                    if (IsAsh(currentByte) || current.g > 0.15f || current.b > 0.72f)
                    {
                        continue;
                    }
                    Vector3 world = map.VertexMaskToWorld(x, y);
                    // A vertex is scorched only if it lies within Range horizontally, has terrain
                    // height above water, falls inside the cone, is in the Black Forest and not
                    // warded against the player, and has a clear line from the origin to 0.1 above
                    // it.
                    if (Utils.DistanceXZ(shot.Origin, world) > Range ||
                        !map.GetWorldHeight(world, out world.y) ||
                        world.y <= ZoneSystem.instance.m_waterLevel ||
                        !shot.Reaches(world) ||
                        !IsBlackForest(world) ||
                        !CanScorch(world, shot.Player) ||
                        Physics.Linecast(shot.Origin, world + Vector3.up * 0.1f,
                            blockers, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    if (!compiler)
                    {
                        return true;
                    }
                    Color ash = Ash;
                    // Keeps the vertex's existing alpha.
                    ash.a = current.a;
                    paint[index] = ash;
                    // Flags the vertex in the modified-paint array together with its colour.
                    painted[index] = true;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Compares only the RGB bytes, because PaintGround keeps each vertex's own alpha.
        /// </summary>
        internal static bool IsAsh(Color32 color) =>
            color.r == Ash.r && color.g == Ash.g && color.b == Ash.b;

        /// <summary>
        /// Per-tree handler state lives in the closure: hitTimes for a 0.4 s cooldown per attacker,
        /// and a collider list. Both are created on first need.
        /// </summary>
        private static void RegisterTree(TreeBase __instance, ZNetView ___m_nview)
        {
            if (!___m_nview || !___m_nview.IsValid())
            {
                return;
            }
            Dictionary<ZDOID, float> hitTimes = null;
            Collider[] colliders = null;
            ___m_nview.Register<ZPackage>(ScorchRpc, (sender, packet) =>
            {
                if (!___m_nview.IsOwner() ||
                    !ReadShot(sender, packet, out ScorchShot shot, out ZDOID attacker) ||
                    !IsBlackForest(__instance.transform.position) ||
                    !CanScorch(__instance.transform.position, shot.Player))
                {
                    return;
                }
                // Drops repeat hits from the same attacker within 0.4 s of the last accepted one.
                if (hitTimes != null && hitTimes.TryGetValue(attacker, out float lastHit) &&
                    Time.time < lastHit + 0.4f)
                {
                    return;
                }
                // The collider list is gathered on the first RPC and reused; destroyed or disabled
                // entries are skipped below.
                colliders ??= __instance.GetComponentsInChildren<Collider>();
                foreach (Collider collider in colliders)
                {
                    if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy ||
                        !TouchesTree(__instance, collider, shot))
                    {
                        continue;
                    }
                    (hitTimes ??= new Dictionary<ZDOID, float>())[attacker] = Time.time;
                    // Only the first touching collider counts, so one RPC burns the tree at most
                    // once.
                    BurnTree(__instance, attacker, sender, shot);
                    return;
                }
            });
        }

        /// <summary>
        /// Projects the collider's centre onto the shot ray, clamped to 0..Range, and takes the
        /// collider point nearest it. Convex colliders give a surface point. Concave mesh
        /// colliders, which Unity's ClosestPoint does not support, use their bounds and then fall
        /// back to fixed trunk heights, where the line must actually hit the tree.
        /// </summary>
        private static bool TouchesTree(
            TreeBase tree, Collider collider, ScorchShot shot)
        {
            float distance = Mathf.Clamp(
                Vector3.Dot(collider.bounds.center - shot.Origin, shot.Direction), 0f, Range);
            Vector3 ray = shot.Origin + distance * shot.Direction;
            bool concave = collider is MeshCollider { convex: false };
            Vector3 target = concave
                ? collider.ClosestPointOnBounds(ray)
                : collider.ClosestPoint(ray);
            if (ClearTreeRay(tree, shot, target, concave))
            {
                return true;
            }
            if (concave)
            {
                foreach (float height in TrunkHitHeights)
                {
                    if (ClearTreeRay(tree, shot,
                        tree.transform.TransformPoint(Vector3.up * height), true))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the point is inside the cone and the first blocker on the line to 0.12 m past
        /// the point belongs to this tree. If nothing is hit, the result is true only when no
        /// intersection is required.
        /// </summary>
        private static bool ClearTreeRay(
            TreeBase tree, ScorchShot shot, Vector3 point, bool requireIntersection)
        {
            if (!shot.Reaches(point))
            {
                return false;
            }
            // Going past the point lets the line reach a surface point that lies exactly on the
            // collider.
            Vector3 endpoint = point + (point - shot.Origin).normalized * 0.12f;
            if (!Physics.Linecast(shot.Origin, endpoint, out RaycastHit blocked,
                blockers, QueryTriggerInteraction.Ignore))
            {
                return !requireIntersection;
            }
            return blocked.collider.GetComponentInParent<TreeBase>() == tree;
        }

        /// <summary>
        /// Harmony prefix: returning false skips SpawnLog, but only for the tree being burned.
        /// </summary>
        private static bool AllowLog(TreeBase __instance) => burningTree != __instance;

        /// <summary>
        /// Swaps the tree's destroy drops for ashDrops and clears its damage spawn for the duration
        /// of one call to its own damage RPC handler. The hit deals fire damage of a sixth of
        /// m_health; for example, 300 gives 50. finally restores both fields and clears burningTree
        /// even if the damage call throws.
        /// </summary>
        private static void BurnTree(
            TreeBase tree, ZDOID attacker, long sender, ScorchShot shot)
        {
            DropTable vanillaDrop = tree.m_dropWhenDestroyed;
            GameObject spawnOnDamage = tree.m_spawnOnDamage;
            burningTree = tree;
            try
            {
                tree.m_dropWhenDestroyed = ashDrops;
                tree.m_spawnOnDamage = null;
                var hit = new HitData
                {
                    m_attacker = attacker,
                    m_point = tree.transform.position + Vector3.up,
                    m_dir = shot.Direction,
                    m_hitType = HitData.HitType.CinderFire,
                    m_ranged = true,
                    m_damage = new HitData.DamageTypes { m_damage = tree.m_health / 6f }
                };
                damageTree(tree, sender, hit);
            }
            finally
            {
                burningTree = null;
                tree.m_dropWhenDestroyed = vanillaDrop;
                tree.m_spawnOnDamage = spawnOnDamage;
            }
        }

        /// <summary>
        /// One flame shot: the player id used for ward checks, the origin, and a unit direction.
        /// </summary>
        private readonly struct ScorchShot
        {
            internal readonly long Player;
            internal readonly Vector3 Origin;
            internal readonly Vector3 Direction;

            public ScorchShot(long player, Vector3 origin, Vector3 direction)
            {
                Player = player;
                Origin = origin;
                Direction = direction;
            }

            /// <summary>
            /// A point is inside when it is within Range and the cosine of its angle to Direction
            /// is at least ConeDot; a ConeDot of 0.9 admits about 26 degrees off axis. The origin
            /// itself normalizes to zero, so it fails whenever ConeDot is positive.
            /// </summary>
            internal bool Reaches(Vector3 point)
            {
                Vector3 delta = point - Origin;
                return delta.sqrMagnitude <= Range * Range &&
                    Vector3.Dot(delta.normalized, Direction) >= ConeDot;
            }
        }
    }
}
