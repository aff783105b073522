// Stand-in for the engine's assets, rendering, physics, audio and input types, written from this mod's callers.
// Plain data with the small real behaviours the mod relies on; nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Writes the exception to the process's standard error stream, where Unity would send it
        /// to the console and player log.
        /// </summary>
        public static void LogException(Exception e) => System.Console.Error.WriteLine(e);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => Object.IsAlive(o)).ToArray();
    }

    public static class SystemInfo
    {
        // No graphics device runs here.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }

    public enum RenderTextureFormat { ARGB32, Default }
    // A render target holds the texture last blitted into it; nothing is drawn.
    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        internal Texture source;
        /// <summary>
        /// The depth buffer and format arguments are ignored and each call makes a new texture,
        /// whereas Unity allocates a render target that matches them from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture { width = width, height = height };
        /// <summary>
        /// Does nothing in this stub, whereas Unity returns the texture to its temporary pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }
    public static class Graphics
    {
        /// <summary>
        /// Only records the source on the target for a later ReadPixels; nothing is rendered,
        /// unlike Unity, which draws the source into the target on the GPU.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => dest.source = source;
        /// <summary>
        /// The scale and offset are ignored in this stub; Unity applies them to the source texture
        /// coordinates.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => dest.source = source;
    }

    // ---------- meshes and rendering ----------
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector4[] tangs = new Vector4[0];
        private Vector2[] uvs = new Vector2[0];
        private Color[] cols = new Color[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Mesh() { }
        internal Mesh(Mesh other)
        {
            verts = (Vector3[])other.verts.Clone(); norms = (Vector3[])other.norms.Clone(); tangs = (Vector4[])other.tangs.Clone();
            uvs = (Vector2[])other.uvs.Clone(); cols = (Color[])other.cols.Clone(); subMeshes = other.subMeshes.Select(s => (int[])s.Clone()).ToList();
            bounds = other.bounds; name = other.name;
        }

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])value.Clone(); }
        public int[] triangles { get => subMeshes.SelectMany(s => s).ToArray(); set { subMeshes = new List<int[]> { (int[])value.Clone() }; } }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }

        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetVertices(Vector3[] v) { vertices = v; }
        /// <summary>
        /// The channel argument is ignored and both overloads overwrite the primary UV set, unlike
        /// Unity, which writes the UV channel that was asked for.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { uvs = u.ToArray(); }
        public void SetUVs(int channel, Vector2[] u) { uvs = (Vector2[])u.Clone(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public void SetTriangles(int[] t, int submesh)
        {
            if (t.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("Triangle index out of the vertex range.");
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            subMeshes[submesh] = (int[])t.Clone();
        }
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        /// <summary>
        /// Tangents survive this Clear in this stub, while Unity's Mesh.Clear drops all vertex
        /// data, tangents included.
        /// </summary>
        public void Clear() { verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; cols = new Color[0]; subMeshes = new List<int[]> { new int[0] }; bounds = default; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            norms = n.Select(v => v.normalized).ToArray();
        }
        /// <summary>
        /// Fills the tangents with zero vectors, unlike Unity, which computes them from the normals
        /// and UVs.
        /// </summary>
        public void RecalculateTangents() { tangs = new Vector4[verts.Length]; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns and sets the shared mesh itself, unlike Unity, whose mesh getter copies the
        /// shared mesh on first access, so edits made through it reach every filter that holds the
        /// same mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        internal bool on = true;
        private Material[] mats = new Material[0];
        public bool enabled { get => on; set => on = value; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        /// <summary>
        /// Returns the shared array without making per-renderer copies, unlike Unity, which creates
        /// material instances on access; changes made through it therefore reach every renderer
        /// that shares the material.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        // World bounds of the mesh under this renderer, or a point at the object.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds; Vector3 e = local.extents;
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { public Mesh mesh { get; set; } }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        // Any shader name resolves to one shared object per name.
        public static Shader Find(string name)
        {
            // Unknown names still produce a shader here, whereas Unity's Shader.Find returns null
            // for a shader it cannot find.
            lock (Known) { if (!Known.TryGetValue(name, out Shader s)) Known[name] = s = new Shader { name = name }; return s; }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> props = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source.props) props[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => props.TryGetValue("_MainTex_ST_scale", out object v) ? (Vector2)v : Vector2.one; set => props["_MainTex_ST_scale"] = value; }
        public Vector2 mainTextureOffset { get => props.TryGetValue("_MainTex_ST_offset", out object v) ? (Vector2)v : Vector2.zero; set => props["_MainTex_ST_offset"] = value; }

        // Every property a caller sets or the stock shaders carry counts as present.
        public bool HasProperty(string name) => props.ContainsKey(name) || name == "_Color" || name == "_MainTex" || name == "_BumpMap" || name == "_Metallic" || name == "_Glossiness";
        /// <summary>
        /// Properties set by integer id are stored under their own keys, apart from those set by
        /// name, so an id from Shader.PropertyToID and its name do not reach the same value as they
        /// do in Unity.
        /// </summary>
        public bool HasProperty(int id) => props.ContainsKey("#" + id);
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetFloat(int id, float value) => props["#" + id] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => props[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => props[name] = value;
        public void SetColor(int id, Color value) => props["#" + id] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => props[name] = value;
        public void SetTexture(int id, Texture value) => props["#" + id] = value;
        public Texture GetTexture(string name) => props.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetOverrideTag(string tag, string value) => props["tag:" + tag] = value;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; this.format = format; pixels = new Color32[width * height];
        }
        internal Texture2D(Texture2D other) : this(other.width, other.height, other.format, false) { pixels = (Color32[])other.pixels.Clone(); isReadable = other.isReadable; }
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        internal void SetSize(int w, int h, Color32[] data) { width = w; height = h; pixels = data; }
        private void Readable() { if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); }
        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge, whereas Unity clamps or
        /// repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { Readable(); return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        public void SetPixel(int x, int y, Color c) { Readable(); if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color[] GetPixels() { Readable(); return pixels.Select(p => (Color)p).ToArray(); }
        public void SetPixels(Color[] c) { Readable(); pixels = c.Select(p => (Color32)p).ToArray(); }
        public Color32[] GetPixels32() { Readable(); return (Color32[])pixels.Clone(); }
        public void SetPixels32(Color32[] c) { Readable(); pixels = (Color32[])c.Clone(); }
        /// <summary>
        /// Copies from the texture last blitted into the active render target and ignores the
        /// rect's x and y, so reading starts at that texture's origin and later rows and columns
        /// repeat its last pixel; when nothing was blitted, no pixel changes. Unity instead reads
        /// the given rectangle of the active render target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { Readable(); if (RenderTexture.active?.source is Texture2D t) for (int y = 0; y < (int)source.height && y + destY < height; y++) for (int x = 0; x < (int)source.width && x + destX < width; x++) pixels[(y + destY) * width + x + destX] = t.pixels[Mathf.Min(y, t.height - 1) * t.width + Mathf.Min(x, t.width - 1)]; }
        /// <summary>
        /// Nothing is uploaded to a GPU in this stub; the pixel array is already the texture's
        /// content.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPG data into the texture (rows bottom-up, as the engine keeps them).
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var px = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int s = ((image.Height - 1 - y) * image.Width + x) * 4;
                    px[y * image.Width + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            tex.SetSize(image.Width, image.Height, px);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
        /// <summary>
        /// The pixels-per-unit argument is ignored in this stub; Unity uses it to size the sprite
        /// in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public sealed class GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public sealed class GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }
    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }
    public sealed class AnimationCurve
    {
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    // ---------- particles ----------
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear(); }
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal T Get<T>(string key, T fallback = default) => values.TryGetValue(key, out object v) ? (T)v : fallback;
        internal void Set(string key, object value) => values[key] = value;

        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }
        public void Play() { isPlaying = true; }
        public void Play(bool withChildren) { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Stop(bool withChildren) { isPlaying = false; }
        public void Clear() { particleCount = 0; }
        /// <summary>
        /// Only adds to a counter with no cap and no simulation, whereas Unity spawns particles and
        /// never goes past maxParticles.
        /// </summary>
        public void Emit(int count) { particleCount += count; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public struct MinMaxCurve
        {
            public float constantMin, constantMax; public AnimationCurve curve; public float curveMultiplier;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curve = null; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curve = null; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; this.curve = curve; curveMultiplier = multiplier; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax; public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public Color color => colorMax;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        public struct Burst
        {
            public float time; public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
            public Burst(float time, int count) { this.time = time; this.count = (short)count; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem ps; internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.Get("main.duration", 5f); set => ps.Set("main.duration", value); }
            public bool loop { get => ps.Get("main.loop", true); set => ps.Set("main.loop", value); }
            public bool playOnAwake { get => ps.Get("main.playOnAwake", true); set => ps.Set("main.playOnAwake", value); }
            public int maxParticles { get => ps.Get("main.maxParticles", 1000); set => ps.Set("main.maxParticles", value); }
            public float gravityModifier { get => ps.Get("main.gravity", new MinMaxCurve(0f)).constant; set => ps.Set("main.gravity", new MinMaxCurve(value)); }
            public ParticleSystemScalingMode scalingMode { get => ps.Get("main.scaling", ParticleSystemScalingMode.Local); set => ps.Set("main.scaling", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.Get("main.space", ParticleSystemSimulationSpace.Local); set => ps.Set("main.space", value); }
            public MinMaxGradient startColor { get => ps.Get("main.color", new MinMaxGradient(Color.white)); set => ps.Set("main.color", value); }
            public MinMaxCurve startLifetime { get => ps.Get("main.lifetime", new MinMaxCurve(5f)); set => ps.Set("main.lifetime", value); }
            public MinMaxCurve startRotation { get => ps.Get("main.rotation", new MinMaxCurve(0f)); set => ps.Set("main.rotation", value); }
            public MinMaxCurve startSize { get => ps.Get("main.size", new MinMaxCurve(1f)); set => ps.Set("main.size", value); }
            public MinMaxCurve startSpeed { get => ps.Get("main.speed", new MinMaxCurve(5f)); set => ps.Set("main.speed", value); }
        }
        public struct EmissionModule
        {
            private readonly ParticleSystem ps; internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get("emission.enabled", true); set => ps.Set("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => ps.Get("emission.rate", new MinMaxCurve(10f)); set => ps.Set("emission.rate", value); }
            public void SetBursts(Burst[] bursts) => ps.Set("emission.bursts", bursts);
        }
        public struct ShapeModule
        {
            private readonly ParticleSystem ps; internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get("shape.enabled", true); set => ps.Set("shape.enabled", value); }
            public ParticleSystemShapeType shapeType { get => ps.Get("shape.type", ParticleSystemShapeType.Cone); set => ps.Set("shape.type", value); }
            public float angle { get => ps.Get("shape.angle", 25f); set => ps.Set("shape.angle", value); }
            public float radius { get => ps.Get("shape.radius", 1f); set => ps.Set("shape.radius", value); }
            public float radiusThickness { get => ps.Get("shape.thickness", 1f); set => ps.Set("shape.thickness", value); }
        }
        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps; internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get("colour.enabled", false); set => ps.Set("colour.enabled", value); }
            public MinMaxGradient color { get => ps.Get("colour.color", new MinMaxGradient(Color.white)); set => ps.Set("colour.color", value); }
        }
        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps; internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get("sized.enabled", false); set => ps.Set("sized.enabled", value); }
            public MinMaxCurve size { get => ps.Get("sized.size", new MinMaxCurve(1f)); set => ps.Set("sized.size", value); }
        }
        public struct CollisionModule
        {
            private readonly ParticleSystem ps; internal CollisionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get("collision.enabled", false); set => ps.Set("collision.enabled", value); }
            public ParticleSystemCollisionType type { get => ps.Get("collision.type", ParticleSystemCollisionType.Planes); set => ps.Set("collision.type", value); }
            public ParticleSystemCollisionQuality quality { get => ps.Get("collision.quality", ParticleSystemCollisionQuality.High); set => ps.Set("collision.quality", value); }
            public LayerMask collidesWith { get => ps.Get("collision.mask", (LayerMask)(-1)); set => ps.Set("collision.mask", value); }
            public MinMaxCurve lifetimeLoss { get => ps.Get("collision.loss", new MinMaxCurve(0f)); set => ps.Set("collision.loss", value); }
        }
    }

    // ---------- audio ----------
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        // The clips this source was asked to play, latest last.
        public List<AudioClip> Played { get; } = new List<AudioClip>();
        public void Play() { isPlaying = clip != null; if (clip != null) Played.Add(clip); }
        public void Stop() { isPlaying = false; }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) Played.Add(c); }
    }

    // ---------- input ----------
    public enum KeyCode { None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32, E = 101, I = 105, R = 114, RightShift = 303, LeftShift = 304, Mouse0 = 323, Mouse1 = 324 }
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        private static readonly HashSet<string> buttons = new HashSet<string>();
        // Test and host hooks: hold or press a key or button for the next reads.
        public static void SetKey(KeyCode key, bool down) { if (down) { if (held.Add(key)) pressed.Add(key); } else held.Remove(key); }
        public static void PressButton(string name) => buttons.Add(name);
        public static void Clear() { held.Clear(); pressed.Clear(); buttons.Clear(); }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        /// <summary>
        /// A key press stays true here until ResetButtonStatus or Clear is called, whereas in Unity
        /// GetKeyDown is true for a single frame.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetButtonDown(string name) => buttons.Contains(name);
        public static void ResetButtonStatus() { pressed.Clear(); buttons.Clear(); }
    }

    public class AnimationEvent
    {
        public string functionName, stringParameter;
        public float floatParameter;
        public int intParameter;
        public Object objectReferenceParameter;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}
