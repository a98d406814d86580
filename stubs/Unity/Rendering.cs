// Stand-in for the Unity engine's rendering types (textures, sprites, materials, cameras, lights,
// renderers, meshes, LODs, animators and the post-processing bloom settings), written from this
// plug-in's calls; not the real engine. Nothing is drawn: textures hold their pixels, Blit and
// ReadPixels copy them, and a camera render only clears its target to the background colour.

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's texture, sprite, material, camera, renderer and bloom types with plain C#
    /// state: textures share one bottom-up pixel array that pixel reads, Blit, ReadPixels and the
    /// PNG loader fill, while most other members only store what they are given.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    /// <summary>A grid of pixels, row 0 at the bottom.</summary>
    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        int widthValue, heightValue;

        public int width => widthValue;
        public int height => heightValue;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h) { widthValue = w; heightValue = h; pixels = new Color[w * h]; }
        internal Color Pixel(int x, int y)
        {
            // Coordinates are always clamped here, whatever wrapMode says; Unity repeats
            // out-of-range coordinates when the wrap mode is Repeat, which is also this stub's
            // default.
            x = Math.Max(0, Math.Min(width - 1, x)); y = Math.Max(0, Math.Min(height - 1, y));
            return pixels[y * width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        bool readable = true;

        /// <summary>
        /// Format and mipChain are ignored, so no mip levels are made, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        void CheckReadable() { if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable."); }

        public Color GetPixel(int x, int y) { CheckReadable(); return Pixel(x, y); }
        public Color32[] GetPixels32() { CheckReadable(); return pixels.Select(c => (Color32)c).ToArray(); }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels: wrong number of pixels.");
            colors.CopyTo(pixels, 0);
        }
        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: wrong number of pixels.");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }
        /// <summary>Reads a block of RenderTexture.active into this texture at destX, destY.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            var from = RenderTexture.active;
            // Unity reads from the screen when no RenderTexture is active; this stub throws
            // instead.
            if (!from) throw new InvalidOperationException("ReadPixels: no active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }
        /// <summary>Counts the uploads (Apply calls).</summary>
        public uint updateCount { get; private set; }
        /// <summary>Uploads the pixels; after makeNoLongerReadable they can no longer be read or set.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            updateCount++;
            if (makeNoLongerReadable) readable = false;
        }

        internal void Load(int w, int h, Color[] colors, bool markNonReadable)
        {
            Resize(w, h);
            colors.CopyTo(pixels, 0);
            readable = !markNonReadable;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) => Resize(width, height);

        /// <summary>
        /// Frees nothing here; in Unity it releases the texture's GPU memory.
        /// </summary>
        public void Release() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (active == temp) active = null;
            // Destroys the texture at once, where Unity returns it to the pool for reuse.
            DestroyImmediate(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, reading source at uv * scale + offset (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Samples the nearest pixel with clamping and ignores the source's filterMode and
            // wrapMode, unlike Unity, which draws through a GPU material that filters by those
            // settings.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x, v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    dest.pixels[y * dest.width + x] = source.Pixel((int)Math.Floor(u * source.width), (int)Math.Floor(v * source.height));
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes a PNG (8 bits per channel: grey, grey+alpha, RGB or RGBA, not interlaced) into
        /// the texture, which takes the image's size. False for data it cannot read.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Accepts less than Unity: no JPEG, no palette PNGs, no 1, 2, 4 or 16-bit depths and
            // no interlacing, all of which Unity's LoadImage decodes.
            try
            {
                var png = Png.Decode(data);
                if (png == null) return false;
                tex.Load(png.Item1, png.Item2, png.Item3, markNonReadable);
                return true;
            }
            catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                return false;
            }
        }
    }

    static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        static int Int(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        /// <summary>Width, height and the pixels bottom row first; null for an unsupported PNG.</summary>
        internal static Tuple<int, int, Color[]> Decode(byte[] d)
        {
            if (d == null || d.Length < 33 || !d.Take(8).SequenceEqual(Signature)) return null;
            int w = 0, h = 0, channels = 0;
            var idat = new MemoryStream();
            for (int i = 8; i + 8 <= d.Length;)
            {
                int len = Int(d, i);
                string type = System.Text.Encoding.ASCII.GetString(d, i + 4, 4);
                if (type == "IHDR")
                {
                    w = Int(d, i + 8); h = Int(d, i + 12);
                    byte depth = d[i + 16], color = d[i + 17], interlace = d[i + 20];
                    channels = color == 0 ? 1 : color == 2 ? 3 : color == 4 ? 2 : color == 6 ? 4 : 0;
                    if (depth != 8 || channels == 0 || interlace != 0 || w <= 0 || h <= 0) return null;
                }
                else if (type == "IDAT") idat.Write(d, i + 8, len);
                else if (type == "IEND") break;
                i += 12 + len;
            }
            if (channels == 0) return null;
            // The zlib stream: a 2-byte header, then deflate data.
            idat.Position = 2;
            var raw = new MemoryStream();
            using (var inflate = new DeflateStream(idat, CompressionMode.Decompress)) inflate.CopyTo(raw);
            var bytes = raw.ToArray();
            int stride = w * channels;
            if (bytes.Length < h * (stride + 1)) return null;
            var prev = new byte[stride];
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                int start = y * (stride + 1);
                byte filter = bytes[start];
                var line = new byte[stride];
                Array.Copy(bytes, start + 1, line, 0, stride);
                Unfilter(filter, line, prev, channels);
                int row = h - 1 - y;
                for (int x = 0; x < w; x++)
                {
                    int p = x * channels;
                    byte r, g, b, a = 255;
                    if (channels <= 2) { r = g = b = line[p]; if (channels == 2) a = line[p + 1]; }
                    else { r = line[p]; g = line[p + 1]; b = line[p + 2]; if (channels == 4) a = line[p + 3]; }
                    pixels[row * w + x] = new Color32(r, g, b, a);
                }
                prev = line;
            }
            return Tuple.Create(w, h, pixels);
        }

        static void Unfilter(byte filter, byte[] line, byte[] prev, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int add;
                switch (filter)
                {
                    case 0: add = 0; break;
                    case 1: add = a; break;
                    case 2: add = b; break;
                    case 3: add = (a + b) / 2; break;
                    case 4:
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        add = pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                        break;
                    default: throw new InvalidDataException("Unknown PNG filter " + filter);
                }
                line[i] = (byte)(line[i] + add);
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>The sprite's area on its texture (the stand-in does not pack, so equal to rect).</summary>
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            // Pivot and pixelsPerUnit are dropped, unlike Unity, where the sprite keeps them.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        /// <summary>Every name finds a shader; the same name gives the same shader.</summary>
        public static Shader Find(string name)
        {
            // Unity returns null for a name with no shader; here any name creates one.
            if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>A shader and the named colours and textures set on it.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var c in source.colors) colors[c.Key] = c.Value;
            foreach (var t in source.textures) textures[t.Key] = t.Value;
        }

        public Shader shader { get; set; }
        /// <summary>The "_Color" property.</summary>
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : Color.white;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        /// <summary>
        /// Only properties set or copied count; Unity asks the shader, so a property the shader
        /// declares counts before any value is set.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name) || textures.ContainsKey(name);
        public string[] GetTexturePropertyNames() => textures.Keys.ToArray();
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>A perspective camera looking along its transform's forward.</summary>
    public sealed class Camera : Behaviour
    {
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public float farClipPlane { get; set; } = 1000f;
        [field: SerializeField] public int cullingMask { get; set; } = -1;
        [field: SerializeField] public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        [field: SerializeField] public Color backgroundColor { get; set; }
        [field: SerializeField] public bool allowHDR { get; set; }
        [field: SerializeField] public bool allowMSAA { get; set; }
        [field: SerializeField] public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        /// <summary>Draws nothing; a solid-colour camera clears its target texture.</summary>
        public void Render()
        {
            if (targetTexture && clearFlags == CameraClearFlags.SolidColor)
                for (int i = 0; i < targetTexture.pixels.Length; i++) targetTexture.pixels[i] = backgroundColor;
        }

        /// <summary>Pixels from the bottom left of the screen (or target texture); z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            float w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height;
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float focal = h * 0.5f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(w * 0.5f + p.x / p.z * focal, h * 0.5f + p.y / p.z * focal, p.z);
        }
    }

    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public int cullingMask { get; set; } = -1;
    }

    /// <summary>A local-space box, read by renderers for their bounds.</summary>
    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField] Material[] materials = new Material[0];
        [field: SerializeField] public bool enabled { get; set; } = true;

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }

        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>The world box around the mesh's local bounds; an empty box at the position without a mesh.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                var local = mesh.bounds; var m = transform.localToWorldMatrix;
                var box = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    box.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return box;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public sealed class ParticleSystem : Component { }
    public sealed class ParticleSystemRenderer : Renderer { }

    /// <summary>A line through its positions; the stand-in keeps them for a run to read.</summary>
    public sealed class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] positions = new Vector3[0];
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => positions.Length;
            set { var p = positions; Array.Resize(ref p, Math.Max(0, value)); positions = p; }
        }
        /// <summary>Sets the first positions.Length points (up to positionCount).</summary>
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < this.positions.Length; i++) this.positions[i] = positions[i];
        }
        public Vector3 GetPosition(int index) => positions[index];
    }

    public struct LOD
    {
        public Renderer[] renderers;
        public LOD(Renderer[] renderers) { this.renderers = renderers; }
    }

    /// <summary>Levels of detail, the most detailed first.</summary>
    public sealed class LODGroup : Component
    {
        [SerializeField] Renderer[][] levels = new Renderer[0][];
        public LOD[] GetLODs() => levels.Select(r => new LOD(r)).ToArray();
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    /// <summary>Plays no clips: an update or a trigger moves nothing.</summary>
    public sealed class Animator : Behaviour
    {
        [field: SerializeField] public AnimatorCullingMode cullingMode { get; set; }
        public void Update(float deltaTime) { }
        public void SetTrigger(string name) { }
    }

    public sealed class AudioSource : Behaviour { }
}

namespace UnityEngine.PostProcessing
{
    public sealed class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    public sealed class PostProcessingProfile : ScriptableObject
    {
        public BloomModel bloom = new BloomModel();
    }

    [Serializable]
    public sealed class BloomModel
    {
        [Serializable]
        public struct LensDirtSettings
        {
            public float intensity;
        }

        [Serializable]
        public struct Settings
        {
            public LensDirtSettings lensDirt;
        }

        public Settings settings;
    }
}
