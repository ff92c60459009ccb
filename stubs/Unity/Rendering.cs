// Stand-in for UnityEngine's pictures and materials: textures that keep their pixels, cameras that fill their target with
// their background colour at the end of each frame, material property bags, shaders read from .shader text, and renderers.
using System.IO.Compression;
using System.Text.RegularExpressions;
using BigGustave;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base, Overlay }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public int m_RendererIndex = -1;
        public CameraRenderType renderType { get; set; }
        public bool allowXRRendering { get; set; } = true;
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public void SetRenderer(int index) => m_RendererIndex = index;
    }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2 }
    public enum StereoTargetEyeMask { None, Left, Right, Both }

    public class Texture : Object
    {
        // Rows from the bottom, as Unity stores them.
        internal Color32[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int width, int height)
        {
            (this.width, this.height) = (width, height);
            pixels = new Color32[width * height];
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        /// <summary>
        /// format and mipChain are ignored; pixels are always kept as Color32 with no mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);
        public static Texture2D whiteTexture => white ??= WhiteTexture();
        public bool isReadable { get; private set; } = true;

        private static Texture2D WhiteTexture()
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            texture.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
            texture.Apply(false, true);
            return texture;
        }

        private Color32[] Readable() => isReadable ? pixels : throw new InvalidOperationException($"Texture '{name}' is not readable.");
        public Il2CppStructArray<Color32> GetPixels32() => (Color32[])Readable().Clone();
        public void SetPixels32(Color32[] colors) => colors.CopyTo(Readable(), 0);
        public void SetPixels(Color[] colors) => SetPixels32(colors.Select(color => (Color32)color).ToArray());
        /// <summary>
        /// Only honours makeNoLongerReadable: there is no upload, so pixel changes are seen by Blit
        /// at once, whereas Unity needs Apply before its GPU copy changes.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => isReadable &= !makeNoLongerReadable;

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active ?? throw new InvalidOperationException("No render texture is active.");
            Readable();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        internal void Load(byte[] png, bool markNonReadable)
        {
            var image = Png.Open(png);
            Resize(image.Width, image.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var pixel = image.GetPixel(x, height - 1 - y);
                    pixels[y * width + x] = new Color32(pixel.R, pixel.G, pixel.B, pixel.A);
                }
            isReadable = !markNonReadable;
        }

        internal byte[] Encode()
        {
            var builder = PngBuilder.Create(width, height, true);
            var colors = Readable();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var color = colors[y * width + x];
                    builder.SetPixel(new Pixel(color.r, color.g, color.b, color.a, false), x, height - 1 - y);
                }
            return builder.Save();
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => Resize(width, height);
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// Every call makes a new texture rather than reusing one from Unity's pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32) =>
            new(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }

    public static class Graphics
    {
        // Scales to the target by nearest sampling.
        public static void Blit(Texture source, RenderTexture target)
        {
            // The source's filterMode and readability are ignored, and RenderTexture.active is
            // left alone, whereas Unity's Blit makes the target active.
            for (int y = 0; y < target.height; y++)
                for (int x = 0; x < target.width; x++)
                    target.pixels[y * target.width + x] =
                        source.pixels[y * source.height / target.height * source.width + x * source.width / target.width];
        }
    }

    public static class ImageConversion
    {
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D texture) => texture.Encode();
        /// <summary>
        /// Decodes PNG only; JPEG or any other data makes the load fail and return false, where
        /// Unity also reads JPEG.
        /// </summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            try { texture.Load(data, markNonReadable); return true; }
            catch (Exception) { return false; }
        }
    }

    public sealed class Shader : Object
    {
        private static readonly string[] urp = { "_BaseMap", "_BaseColor", "_Cull", "_ZWrite", "_Surface", "_SrcBlend", "_DstBlend" };
        private static readonly Shader[] builtIn =
        {
            new("Universal Render Pipeline/Lit", urp.ToDictionary(p => p, p => (object)null), new[] { "ForwardLit", "DepthOnly", "DepthNormals" }),
            new("Universal Render Pipeline/Unlit", urp.ToDictionary(p => p, p => (object)null), new[] { "Unlit", "DepthOnly", "DepthNormals" }),
            new("UI/Default", new() { ["_MainTex"] = null, ["_Color"] = Color.white }, new[] { "Default" }),
        };
        // Each property with its default value, where it has one that is not a texture.
        internal readonly Dictionary<string, object> properties;
        internal readonly string[] passes;

        private Shader(string name, Dictionary<string, object> properties, string[] passes) =>
            (this.name, this.properties, this.passes) = (name, properties, passes);

        internal static Shader Parse(string text) => new(
            Regex.Match(text, "Shader\\s+\"([^\"]+)\"").Groups[1].Value,
            Regex.Matches(Regex.Match(text, "Properties\\s*\\{(.*?)\\n\\s*\\}", RegexOptions.Singleline).Groups[1].Value,
                "^\\s*(?:\\[[^\\]]*\\]\\s*)*(_\\w+)\\s*\\(\\s*\"[^\"]*\"\\s*,\\s*(\\w+)[^=]*=\\s*(.*)$", RegexOptions.Multiline)
                .ToDictionary(match => match.Groups[1].Value, match => Default(match.Groups[2].Value, match.Groups[3].Value)),
            Regex.Matches(text, "Name\\s+\"([^\"]+)\"").Select(match => match.Groups[1].Value).ToArray());

        private static object Default(string type, string value)
        {
            var numbers = Regex.Matches(value, "-?[0-9.]+").Select(match => float.Parse(match.Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return type switch
            {
                "Color" => new Color(numbers[0], numbers[1], numbers[2], numbers[3]),
                "Vector" => new Vector4(numbers[0], numbers[1], numbers[2], numbers[3]),
                "Float" or "Range" or "Int" => numbers[0],
                _ => null,
            };
        }

        public bool isSupported => true;
        /// <summary>
        /// Only the three shaders in builtIn are found; any other name gives null, where Unity
        /// finds any shader included in the build.
        /// </summary>
        public static Shader Find(string name) => builtIn.FirstOrDefault(shader => shader.name == name);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;

        public Material(Shader shader) =>
            (this.shader, values, keywords) = (shader, shader.properties.Where(p => p.Value != null).ToDictionary(p => p.Key, p => p.Value), new());
        public Material(Material source) => (shader, values, keywords, renderQueue, name) =
            (source.shader, new(source.values), new(source.keywords), source.renderQueue, source.name);

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// Always reads and writes _MainTex, so on a URP shader whose main texture is _BaseMap this
        /// misses it, unlike Unity, which follows the [MainTexture] attribute.
        /// </summary>
        public Texture mainTexture { get => Get<Texture>("_MainTex"); set => values["_MainTex"] = value; }
        /// <summary>
        /// Scale and offset sit under their own keys, not in _MainTex_ST, so setting that vector
        /// does not change them here, as it would in Unity.
        /// </summary>
        public Vector2 mainTextureScale { get => values.TryGetValue("_MainTex_Scale", out var v) ? (Vector2)v : new Vector2(1, 1); set => values["_MainTex_Scale"] = value; }
        public Vector2 mainTextureOffset { get => Get<Vector2>("_MainTex_Offset"); set => values["_MainTex_Offset"] = value; }

        private T Get<T>(string property) => values.TryGetValue(property, out var value) ? (T)value : default;
        public bool HasProperty(string property) => shader != null && shader.properties.ContainsKey(property);
        public int FindPass(string pass) => Array.IndexOf(shader.passes, pass);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetFloat(string property, float value) => values[property] = value;
        public float GetFloat(string property) => Get<float>(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => Get<Color>(property);
        public void SetVector(string property, Vector4 value) => values[property] = value;
        public Vector4 GetVector(string property) => Get<Vector4>(property);
        public void SetMatrix(string property, Matrix4x4 value) => values[property] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new();
        public bool isEmpty => values.Count == 0;
    }

    // The Viewfinder.Visuals resource is a zip of the shader sources here, where the game has an AssetBundle.
    public sealed class AssetBundle : Object
    {
        private ZipArchive zip;
        public static AssetBundle LoadFromMemory(byte[] binary) => new() { zip = new ZipArchive(new MemoryStream(binary)) };

        public Object LoadAsset(string name, Il2CppSystem.Type type)
        {
            var entry = zip.GetEntry(name);
            // Only shaders load; any other asset type gives null, unlike Unity.
            if (entry == null || type.SystemType != typeof(Shader)) return null;
            using var reader = new StreamReader(entry.Open());
            return Shader.Parse(reader.ReadToEnd());
        }

        /// <summary>
        /// unloadAllLoadedObjects is ignored: shaders already loaded stay alive, whereas Unity
        /// destroys them when it is true.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => zip.Dispose();
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => allCameras.FirstOrDefault(camera => camera.gameObject.tag == "MainCamera");
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(camera => camera.enabled).ToArray();

        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool stereoEnabled { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public bool orthographic { get; set; }
        public bool usePhysicalProperties { get; set; }
        public bool allowDynamicResolution { get; set; }
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public float fieldOfView { get; set; } = 60;
        public float aspect { get; set; } = 16f / 9f;
        public Rect rect { get; set; } = new(0, 0, 1, 1);
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public int cullingMask { get; set; } = ~0;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// Copies only these nine settings and leaves the transform alone; Unity copies every
        /// camera setting and also matches the other camera's transform.
        /// </summary>
        public void CopyFrom(Camera other) =>
            (backgroundColor, clearFlags, cullingMask, fieldOfView, nearClipPlane, farClipPlane, depth, targetTexture, stereoTargetEye) =
            (other.backgroundColor, other.clearFlags, other.cullingMask, other.fieldOfView, other.nearClipPlane, other.farClipPlane,
                other.depth, other.targetTexture, other.stereoTargetEye);
        public void ResetWorldToCameraMatrix() { }
        public void ResetProjectionMatrix() { }
        public void ResetCullingMatrix() { }

        // No renderer: a camera's picture is its background colour.
        internal static void RenderAll()
        {
            foreach (var camera in allCameras.Where(camera => camera.targetTexture != null))
                Array.Fill(camera.targetTexture.pixels, (Color32)camera.backgroundColor);
        }
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Behaviour
    {
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new();
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public bool isPartOfStaticBatch { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new(1, 1, 0, 0);
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds => Physics.WorldBounds(BoundsMesh?.bounds ?? default, transform);
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public void GetPropertyBlock(MaterialPropertyBlock block) => GetPropertyBlock(block, -1);
        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex) =>
            Copy(blocks.TryGetValue(materialIndex, out var set) ? set : new(), block);
        public void SetPropertyBlock(MaterialPropertyBlock block) => SetPropertyBlock(block, -1);
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) => Copy(block, blocks[materialIndex] = new());

        private static void Copy(MaterialPropertyBlock from, MaterialPropertyBlock to)
        {
            to.values.Clear();
            foreach (var pair in from.values) to.values.Add(pair.Key, pair.Value);
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        public int subMeshStartIndex { get; set; }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
        /// <summary>
        /// Copies the shared mesh as it is, with no bone or blend shape deformation, whereas Unity
        /// bakes the current pose.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int part = 0; part < sharedMesh.subMeshCount; part++) mesh.SetTriangles(sharedMesh.GetTriangles(part), part);
        }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        private LOD[] lods = Array.Empty<LOD>();
        /// <summary>
        /// Always empty, as nothing sets lods, unlike Unity, which returns the group's configured
        /// levels.
        /// </summary>
        public LOD[] GetLODs() => lods;
    }
}
