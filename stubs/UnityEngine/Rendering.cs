// Stand-in for Unity's rendering objects. Nothing is rasterized: command buffers record their
// DrawMesh calls, materials and property blocks keep their values, meshes and textures keep their
// data, and a camera "renders" by running its callbacks and counting the recorded draws.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum CameraType { Game = 1 }
    public enum TextureFormat { RGBA32 = 4, RGBAHalf = 17 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        readonly SortedDictionary<CameraEvent, List<CommandBuffer>> buffers = new SortedDictionary<CameraEvent, List<CommandBuffer>>();
        int width = 1920, height = 1080;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public bool orthographic;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public DepthTextureMode depthTextureMode;
        public CameraType cameraType = CameraType.Game;
        /// <summary>Stand-in only: the draws counted by the last Render.</summary>
        public int lastDrawCount { get; private set; }

        /// <summary>The host sets the target size; aspect follows it.</summary>
        public int pixelWidth { get { return width; } set { width = value; } }
        public int pixelHeight { get { return height; } set { height = value; } }
        public float aspect { get { return (float)width / height; } }

        /// <summary>Camera space looks down -Z, so the third row is negated; scale is ignored.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23;
                return m;
            }
        }
        /// <summary>OpenGL-style perspective projection.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                // The orthographic flag is never read, so an orthographic camera still gets this
                // perspective matrix; Unity builds an orthographic projection for it.
                float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), n = nearClipPlane, r = farClipPlane;
                return new Matrix4x4 { m00 = f / aspect, m11 = f, m22 = -(r + n) / (r - n), m23 = -2f * r * n / (r - n), m32 = -1f };
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera camera in FindObjectsOfType(typeof(Camera))) list.Add(camera);
                list.Sort((a, b) => a.depth.CompareTo(b.depth));
                return list.ToArray();
            }
        }
        public static Camera main
        {
            get { foreach (Camera camera in allCameras) if (camera.tag == "MainCamera") return camera; return null; }
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            List<CommandBuffer> list;
            if (!buffers.TryGetValue(evt, out list)) buffers.Add(evt, list = new List<CommandBuffer>());
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            List<CommandBuffer> list;
            if (buffers.TryGetValue(evt, out list)) list.RemoveAll(b => b == buffer);
        }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
        {
            List<CommandBuffer> list;
            return buffers.TryGetValue(evt, out list) ? list.ToArray() : new CommandBuffer[0];
        }

        /// <summary>Runs the callbacks and the attached buffers in event and attach order, counting draws.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            int draws = 0;
            foreach (var list in buffers.Values) foreach (CommandBuffer buffer in list) draws += buffer.draws.Count;
            lastDrawCount = draws;
            onPostRender?.Invoke(this);
        }
    }

    public class Shader : Object
    {
        internal Shader(string name) { this.name = name; }
        /// <summary>
        /// isSupported is always true in this stub, while Unity reports false for a shader the
        /// current platform or hardware can't run.
        /// </summary>
        public bool isSupported { get { return true; } }
        /// <summary>Every shader name resolves to a supported shader here.</summary>
        public static Shader Find(string name) { return new Shader(name); }
    }

    /// <summary>Property values by name, shared by Material and MaterialPropertyBlock.</summary>
    public class PropertyValues
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetInt(string name, int value) { values[name] = (float)value; }
        public void SetVector(string name, Vector4 value) { values[name] = value; }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetMatrix(string name, Matrix4x4 value) { values[name] = value; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public void SetVectorArray(string name, Vector4[] value) { values[name] = (Vector4[])value.Clone(); }
        public float GetFloat(string name) { return Get<float>(name); }
        public Color GetColor(string name) { return Get<Color>(name); }
        public Texture GetTexture(string name) { return Get<Texture>(name); }
        public bool HasProperty(string name) { return values.ContainsKey(name); }
        T Get<T>(string name) { object value; return values.TryGetValue(name, out value) && value is T ? (T)value : default(T); }
    }

    public sealed class MaterialPropertyBlock : PropertyValues { }

    public sealed class Material : Object
    {
        readonly PropertyValues properties = new PropertyValues();
        public Material(Shader shader) { this.shader = shader; name = shader == null ? "" : shader.name; }
        public Material(Material source) : this(source.shader) { CopyPropertiesFromMaterial(source); shaderKeywords = source.shaderKeywords; renderQueue = source.renderQueue; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords { get; set; } = new string[0];
        public Color color { get { return properties.HasProperty("_Color") ? GetColor("_Color") : Color.white; } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public void CopyPropertiesFromMaterial(Material source) { foreach (var pair in source.properties.values) properties.values[pair.Key] = pair.Value; }
        public void SetFloat(string name, float value) { properties.SetFloat(name, value); }
        public void SetInt(string name, int value) { properties.SetInt(name, value); }
        public void SetVector(string name, Vector4 value) { properties.SetVector(name, value); }
        public void SetColor(string name, Color value) { properties.SetColor(name, value); }
        public void SetMatrix(string name, Matrix4x4 value) { properties.SetMatrix(name, value); }
        public void SetTexture(string name, Texture value) { properties.SetTexture(name, value); }
        public void SetVectorArray(string name, Vector4[] value) { properties.SetVectorArray(name, value); }
        public float GetFloat(string name) { return properties.GetFloat(name); }
        public Color GetColor(string name) { return properties.GetColor(name); }
        public Texture GetTexture(string name) { return properties.GetTexture(name); }
        public bool HasProperty(string name) { return properties.HasProperty(name); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            // mipChain is ignored and no mip levels are kept, while Unity allocates a mip chain
            // when it is true.
            this.width = width; this.height = height; this.format = format; pixels = new Color[width * height];
        }
        public TextureFormat format { get; private set; }
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture."); pixels = (Color[])colors.Clone(); }
        public Color[] GetPixels() { return (Color[])pixels.Clone(); }
        /// <summary>
        /// Both Apply overloads do nothing here, while Unity uploads the pixels to the GPU and can
        /// free the CPU copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    }

    /// <summary>The stand-in keeps the pixels readable after Apply, so tests can sample them.</summary>
    public sealed class Texture3D : Texture
    {
        Color[] pixels;
        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
            pixels = new Color[width * height * depth];
        }
        public int depth { get; private set; }
        public TextureFormat format { get; private set; }
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture."); pixels = (Color[])colors.Clone(); }
        public Color[] GetPixels() { return (Color[])pixels.Clone(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's or JPEG's size from its header; other data fails and leaves the texture as it was.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                // Only the size is read: Resize leaves every pixel at zero instead of decoding the
                // image, while Unity fills the texture with the decoded pixels.
                texture.Resize(BigEndian(data, 16), BigEndian(data, 20));
                return true;
            }
            if (data[0] == 0xFF && data[1] == 0xD8)
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    byte marker = data[i + 1];
                    if (marker >= 0xC0 && marker <= 0xC3)
                    {
                        texture.Resize((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                        return true;
                    }
                    i += 2 + ((data[i + 2] << 8) | data[i + 3]);
                }
            return false;
        }
        static int BigEndian(byte[] d, int at) { return (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3]; }
    }

    /// <summary>Keeps its arrays readable after UploadMeshData, so tests can count them.</summary>
    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// The mesh arrays are stored and handed back by reference, so changing a returned array
        /// changes the mesh; Unity's getters return copies.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Color[] colors { get; set; } = new Color[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount { get { return vertices.Length; } }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void MarkDynamic() { }
        public void Clear(bool keepVertexLayout) { vertices = new Vector3[0]; colors32 = new Color32[0]; colors = new Color[0]; uv = uv2 = new Vector2[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> values) { vertices = values.ToArray(); }
        public void SetColors(List<Color> values) { colors = values.ToArray(); }
        public void SetUVs(int channel, List<Vector2> values) { if (channel == 0) uv = values.ToArray(); else uv2 = values.ToArray(); }
        /// <summary>
        /// The submesh index and calculateBounds are ignored, so bounds keep their old value; Unity
        /// recalculates bounds when calculateBounds is true.
        /// </summary>
        public void SetTriangles(List<int> values, int submesh, bool calculateBounds) { triangles = values.ToArray(); }
        internal override void Rebuild()
        {
            vertices = (Vector3[])vertices.Clone(); colors32 = (Color32[])colors32.Clone(); colors = (Color[])colors.Clone();
            uv = (Vector2[])uv.Clone(); uv2 = (Vector2[])uv2.Clone(); triangles = (int[])triangles.Clone();
            name += "(Clone)";
        }
        internal static Mesh Cube()
        {
            var mesh = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            mesh.vertices = v.ToArray();
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return mesh;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class Collider : Component { public bool enabled { get; set; } = true; }
    public sealed class BoxCollider : Collider { }

    /// <summary>
    /// Placeholder bundle: a text file listing asset paths, one a line. A listed shader path loads
    /// as a supported Shader named after the file; anything else is not a bundle.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly HashSet<string> assets;
        AssetBundle(HashSet<string> assets) { this.assets = assets; }
        public static AssetBundle LoadFromFile(string path) { return File.Exists(path) ? LoadFromMemory(File.ReadAllBytes(path)) : null; }
        public static AssetBundle LoadFromMemory(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            var assets = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in Encoding.UTF8.GetString(data).Split('\n'))
            {
                string path = line.Trim();
                if (path.Length == 0) continue;
                if (!path.StartsWith("assets/", StringComparison.Ordinal)) return null;
                assets.Add(path);
            }
            return assets.Count == 0 ? null : new AssetBundle(assets);
        }
        public T LoadAsset<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Shader) || !assets.Contains(path)) return null;
            return (T)(Object)new Shader("GalacticDisk/" + Path.GetFileNameWithoutExtension(path));
        }
        /// <summary>
        /// unloadAllLoadedObjects is ignored and already loaded shaders stay as they are, while
        /// Unity destroys those assets when it is true.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { destroyed = true; }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeForwardAlpha = 10 }
    public enum IndexFormat { UInt16 = 0 }
    public enum ShadowCastingMode { Off = 0 }
    public enum LightProbeUsage { Off = 0 }
    public enum ReflectionProbeUsage { Off = 0 }

    /// <summary>One recorded DrawMesh, with a copy of the property block's values at record time.</summary>
    public sealed class DrawCall
    {
        public Mesh mesh; public Matrix4x4 matrix; public Material material; public int submesh, pass;
        public MaterialPropertyBlock properties;
    }

    public sealed class CommandBuffer
    {
        internal readonly List<DrawCall> draws = new List<DrawCall>();
        public string name { get; set; }
        /// <summary>Stand-in only: what the buffer would draw.</summary>
        public IList<DrawCall> Draws { get { return draws.AsReadOnly(); } }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
        {
            var copy = new MaterialPropertyBlock();
            if (properties != null) foreach (var pair in properties.values) copy.values[pair.Key] = pair.Value;
            draws.Add(new DrawCall { mesh = mesh, matrix = matrix, material = material, submesh = submeshIndex, pass = shaderPass, properties = copy });
        }
        public void Clear() { draws.Clear(); }
        public void Release() { draws.Clear(); }
    }
}
