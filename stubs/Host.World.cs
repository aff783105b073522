// Stand-in for the host game's world objects (wagons, building health, smelters, trees, rocks, terrain,
// wards), written from this mod's callers: plain data and the small real behaviours the mod relies on.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Cart";
    public Transform m_attachPoint, m_lineAttachPoints0, m_lineAttachPoints1;
    public Vector3 m_attachOffset, m_lineAttachOffset;
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public float m_baseMass = 20f, m_spring = 5000f, m_springDamping = 1000f, m_breakForce = 10000f, m_detachDistance = 2f, m_playerExtraPullMass, m_itemWeightMassFactor = 1f;
    public ZSFX[] m_wheelLoops = new ZSFX[0];
    public Container m_container;
    private ConfigurableJoint m_attachJoin;
    private Rigidbody m_attachedBody;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_container == null) m_container = GetComponentInChildren<Container>(true);
    }
    public string GetHoverText() => m_name + (IsAttached() ? "\n[E] Detach" : "\n[E] Attach");
    public string GetHoverName() => m_name;
    public float GetHoverOffset() => 0f;
    public bool IsAttached() => m_attachJoin != null;
    public bool IsAttached(Character character) => m_attachedBody != null && character != null && m_attachedBody.gameObject == character.gameObject;
    public bool InUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    // Attaches to the user when free, detaches when attached.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (IsAttached()) { Detach(); return true; }
        var body = character.GetComponent<Rigidbody>();
        if (body == null) return false;
        AttachTo(body);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    private void AttachTo(Rigidbody body)
    {
        m_attachedBody = body;
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.connectedBody = body;
    }
    private void Detach()
    {
        if (m_attachJoin != null) Destroy(m_attachJoin);
        m_attachJoin = null; m_attachedBody = null;
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    public float m_health = 100f;
    public bool m_supports = true, m_noSupportWear = true, m_staticPosition = true;
    public MaterialType m_materialType;
    public EffectList m_hitEffect = new EffectList(), m_destroyedEffect = new EffectList();
    /// <summary>
    /// Health only drops: nothing breaks at zero here, and no material, resistance or support rule
    /// is applied. The host game's building pieces are destroyed when their health runs out.
    /// </summary>
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}

public class Smelter : MonoBehaviour
{
    [Serializable] public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
}

public class DropTable
{
    public class DropData { public GameObject m_item; public int m_stackMin = 1, m_stackMax = 1; public float m_weight = 1f; }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
}

public enum DestructibleType { None, Default, Tree, Character }

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public GameObject m_spawnWhenDestroyed;
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    private void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_spawnOnDamage, m_logPrefab;
    private ZNetView m_nview;
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register<HitData>("RPC_Damage", RPC_Damage);
    }
    public void Damage(HitData hit) { if (m_nview != null) m_nview.InvokeRPC("RPC_Damage", hit); else RPC_Damage(0L, hit); }
    private void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.m_damage.m_chop;
        if (m_health > 0f) return;
        SpawnLog(hit.m_dir);
        // Each drop entry spawns exactly one item, ignoring stack sizes, weights and the table's
        // drop counts. The host game rolls the drop table instead.
        foreach (var drop in m_dropWhenDestroyed.m_drops) if (drop.m_item != null) Instantiate(drop.m_item, transform.position + Vector3.up, Quaternion.identity);
        Destroy(gameObject);
    }
    private void SpawnLog(Vector3 hitDir)
    {
        if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position, transform.rotation);
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    private void RPC_Damage(long sender, HitData hit) { m_health -= hit.GetTotalDamage(); if (m_health <= 0f) Destroy(gameObject); }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public void Damage(HitData hit) => RPC_Hit(0L, hit, 0);
    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex) { m_health -= hit.GetTotalDamage(); if (m_health <= 0f) Destroy(gameObject); }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    private void RPC_Damage(long sender, HitData hit) { m_health -= hit.GetTotalDamage(); if (m_health <= 0f) Destroy(gameObject); }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_ownerID;
    public List<long> m_permitted = new List<long>();
    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);
    private bool IsEnabled() => m_enabled;
    private bool IsPermitted(long playerID) => playerID == m_ownerID || m_permitted.Contains(playerID);
    // Refused inside an enabled ward that the local player is neither owner of nor permitted in.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !m_allAreas.Any(area => area.IsEnabled() && Utils.DistanceXZ(area.transform.position, point) < area.m_radius + radius && !area.IsPermitted(me));
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    /// <summary>
    /// Every point gets the same biome here, whereas the host game derives the biome from the
    /// position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;
}

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 32;
    public float m_scale = 1f;
    public bool IsDistantLod;
    private Texture2D m_paintMask;
    private void Awake()
    {
        s_heightmaps.Add(this);
        m_paintMask = new Texture2D(m_width + 1, m_width + 1);
    }
    private void OnDestroy() => s_heightmaps.Remove(this);
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        heightmaps.Clear();
        heightmaps.AddRange(s_heightmaps.Where(h => h.Covers(point, radius)));
    }
    private bool Covers(Vector3 point, float radius)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 d = point - transform.position;
        return Mathf.Abs(d.x) <= half + radius && Mathf.Abs(d.z) <= half + radius;
    }
    public Texture2D GetPaintMask() => m_paintMask;
    /// <summary>
    /// The mask is rebuilt at once and the delay is ignored. The host game schedules the rebuild
    /// for later.
    /// </summary>
    public void Poke(float delay, bool fast) => Regenerate();
    public Color GetPaintMask(int x, int y) => m_paintMask.GetPixel(x, y);
    /// <summary>
    /// Every vertex has the object's own height, so the terrain is flat. The host game reads each
    /// vertex from its height data.
    /// </summary>
    public float GetHeight(int x, int z) => transform.position.y;
    public bool GetWorldHeight(Vector3 worldPos, out float height) { height = transform.position.y; return Covers(worldPos, 0f); }
    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }
    public Vector3 VertexMaskToWorld(int x, int y) => transform.position + new Vector3((x - m_width / 2) * m_scale, 0f, (y - m_width / 2) * m_scale);
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        var comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp != null) return comp;
        var holder = new GameObject("_TerrainCompiler");
        holder.SetActive(false);
        holder.transform.position = transform.position;
        holder.AddComponent<ZNetView>();
        comp = holder.AddComponent<TerrainComp>();
        holder.SetActive(true);
        return comp;
    }
    // Copies the terrain compiler's paint onto the mask.
    public void Regenerate()
    {
        var comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp == null) return;
        var pixels = m_paintMask.GetPixels();
        for (int i = 0; i < pixels.Length && i < comp.PaintMask.Length; i++) if (comp.ModifiedPaint[i]) pixels[i] = comp.PaintMask[i];
        m_paintMask.SetPixels(pixels);
        m_paintMask.Apply();
    }
}

public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private Color[] m_paintMask = new Color[0];
    private bool[] m_modifiedPaint = new bool[0];
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    private Heightmap m_hmap;
    private ZNetView m_nview;
    internal Color[] PaintMask => m_paintMask;
    internal bool[] ModifiedPaint => m_modifiedPaint;
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, 0f, maps);
        if (maps.Count > 0) Initialize(maps[0]);
        s_instances.Add(this);
    }
    private void OnDestroy() => s_instances.Remove(this);
    internal void Initialize(Heightmap map)
    {
        m_hmap = map;
        int n = (map.m_width + 1) * (map.m_width + 1);
        m_paintMask = new Color[n]; m_modifiedPaint = new bool[n];
    }
    public static TerrainComp FindTerrainCompiler(Vector3 pos) => s_instances.FirstOrDefault(c => c.m_hmap != null && Utils.DistanceXZ(c.transform.position, pos) <= c.m_hmap.m_width * c.m_hmap.m_scale * 0.5f);
    // Writes the edit count to the network object, where the terrain data is kept.
    private void Save(bool clearModifications) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("operations", m_operations); }
}
