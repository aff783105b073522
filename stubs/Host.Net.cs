// Stand-in for the host game's network objects, written from this mod's callers. One process is one peer:
// ZDOs store their values per key, and RPCs go straight to the handlers registered on the view.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    public ZDOID m_uid;
    private long owner;
    private int prefab;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;

    internal ZDO(ZDOID uid, long owner, int prefab) { m_uid = uid; this.owner = owner; this.prefab = prefab; }
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public void SetRotation(Quaternion rot) => rotation = rot;

    private T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out object v) && v is T t ? t : fallback;
    public void Set(string name, int value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, Vector3 value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, Quaternion value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, ZDOID value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, byte[] value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => values[hash] = value;
    public void Set(string name, int value, bool okForNotOwner) => Set(name, value);
    public void Set(int hash, int value, bool okForNotOwner) => Set(hash, value);
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(int hash, Vector3 value) => values[hash] = value;
    public int GetInt(string name, int fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public float GetFloat(string name, float fallback = 0f) => Get(name.GetStableHashCode(), fallback);
    public float GetFloat(int hash, float fallback = 0f) => Get(hash, fallback);
    public long GetLong(string name, long fallback = 0L) => Get(name.GetStableHashCode(), fallback);
    public long GetLong(int hash, long fallback = 0L) => Get(hash, fallback);
    public bool GetBool(string name, bool fallback = false) => Get(name.GetStableHashCode(), fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback);
    public string GetString(string name, string fallback = "") => Get(name.GetStableHashCode(), fallback);
    public string GetString(int hash, string fallback = "") => Get(hash, fallback);
    public Vector3 GetVec3(string name, Vector3 fallback) => Get(name.GetStableHashCode(), fallback);
    public Vector3 GetVec3(int hash, Vector3 fallback) => Get(hash, fallback);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
}

public class ZDOMan
{
    public static ZDOMan instance { get; } = new ZDOMan();
    private static readonly long session = 1000 + Environment.ProcessId;
    private uint nextId;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    public static long GetSessionID() => session;
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(session, ++nextId), session, prefab);
        zdo.SetPosition(position);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => objects.Remove(zdo.m_uid);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private void Awake() => instance = this;
    public double GetTimeSeconds() => Time.timeAsDouble;
    /// <summary>
    /// A fixed ID is returned for every world, whereas the host game returns the loaded world's own
    /// ID.
    /// </summary>
    public long GetWorldUID() => 1L;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public bool m_persistent, m_distant, m_syncInitialScale;
    public ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> handlers = new Dictionary<int, Delegate>();

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
    }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    public void Destroy() { if (m_zdo != null) ZDOMan.instance.DestroyZDO(m_zdo); m_zdo = null; Object.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => handlers[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => handlers[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => handlers[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => handlers[name.GetStableHashCode()] = f;
    // To the owner, who is this process.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo?.GetOwner() ?? Everybody, method, parameters);
    // One process holds every peer's view, so the handler runs here, with this peer as sender.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!handlers.TryGetValue(method.GetStableHashCode(), out Delegate handler)) return;
        // A package arrives as a fresh copy read from its start, as if sent over the wire.
        handler.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters.Select(p => p is ZPackage package ? new ZPackage(package.GetArray()) : p)).ToArray());
    }
}

public class ZPackage
{
    private MemoryStream stream = new MemoryStream();
    private BinaryWriter writer;
    private BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    public int Size() => (int)stream.Length;
    public byte[] GetArray() => stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int GetPos() => (int)stream.Position;
    public void Write(int v) => writer.Write(v);
    public void Write(uint v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(double v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(ZPackage p) => Write(p.GetArray());
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncScale, m_syncBodyVelocity;
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
    public int m_maxConcurrentSources, m_hash;
    /// <summary>
    /// Only the first clip is played, on the object's AudioSource, and the pitch and volume ranges
    /// are ignored. The host game picks a random clip and a random pitch and volume between the min
    /// and max fields.
    /// </summary>
    public void Play() { var source = GetComponent<AudioSource>(); if (source != null && m_audioClips.Length > 0) { source.clip = m_audioClips[0]; source.Play(); } }
    public void Stop() => GetComponent<AudioSource>()?.Stop();
}

public static class ZInput
{
    private static readonly HashSet<string> pressed = new HashSet<string>();
    // Host and test hook: press a named button for the next reads.
    public static void PressButton(string name) => pressed.Add(name);
    /// <summary>
    /// A pressed button reads as down on every call until ResetButtonStatus removes it. In the host
    /// game a button reads as down only in the frame it was pressed.
    /// </summary>
    public static bool GetButtonDown(string name) => pressed.Contains(name);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static void ResetButtonStatus(string name) => pressed.Remove(name);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            var found = FindChild(child, name, searchType);
            if (found != null) return found;
        }
        return null;
    }
    public enum IterativeSearchType { DepthFirst, BreadthFirst }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance;
    private void Awake() => instance = this;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    /// <summary>
    /// The text is returned unchanged, whereas the host game replaces its $-prefixed tokens with
    /// translated words.
    /// </summary>
    public string Localize(string text) => text;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public static bool InFreeFly() => false;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool InBuildUi() => false;
    private void UpdateStatusEffects(List<StatusEffect> statusEffects) { }
}

public class Minimap : MonoBehaviour
{
    public static bool IsOpen() => false;
}

// The host's input-taking screens: each says whether it has the keys; opening one is setting its flag.
public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;
    public bool HasFocus() => m_hasFocus;
}

public class Console : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class TextInput : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Menu : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public void ResetGrass(Vector3 center, float radius) { }
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool IsVisible() => false;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private void Awake() => instance = this;
    public float m_waterLevel = 30f;
}

public static class Location
{
    public static bool IsInsideNoBuildLocation(Vector3 point) => false;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake, m_forceTakeOwnershipAndDestroy;
    private void Awake() { if (m_triggerOnAwake) Destroy(gameObject, m_timeout); }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_backTool;
}

public class WeaponLoadState : MonoBehaviour
{
    public GameObject m_loaded, m_unloaded;
}
