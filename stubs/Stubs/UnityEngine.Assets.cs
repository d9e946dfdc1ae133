// Stand-in for Unity's textures, sprites, renderers, materials, render textures, fonts and asset
// bundles. Textures hold real RGBA32 pixels (bottom row first, as Unity reads them back); there is
// no GPU, so Graphics.Blit copies pixels and ReadPixels copies a region of the active render texture.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal byte[] pixels = new byte[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new byte[w * h * 4];
        }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored: every texture holds 4 bytes a pixel,
        /// unlike Unity, which sizes the data by the format and mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            Resize(width, height);
        }

        /// <summary>Copies a region of RenderTexture.active to (destX, destY) of this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(src.pixels, ((sy + y) * src.width + sx) * 4, pixels, ((destY + y) * width + destX) * 4, w * 4);
        }

        /// <summary>
        /// The body is empty here, unlike Unity's Apply, which uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public byte[] GetRawTextureData() => (byte[])pixels.Clone();
        /// <summary>
        /// Data that is too short or too long is cut silently to fit, unlike Unity, which reports
        /// an error when too little data is provided.
        /// </summary>
        public void LoadRawTextureData(byte[] data) => Buffer.BlockCopy(data, 0, pixels, 0, Math.Min(data.Length, pixels.Length));
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// The depth, format and readWrite arguments are ignored, and a new texture is made every
        /// time, unlike Unity, which reuses temporary render textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels, scaled by nearest neighbour to the destination's size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The source pixel is picked by integer division with no filtering, whatever
            // filterMode says. For example, with a source 4 wide and a destination 2 wide,
            // destination x=1 reads source x=1*4/2=2.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    Buffer.BlockCopy(source.pixels, (y * source.height / dest.height * source.width + x * source.width / dest.width) * 4,
                        dest.pixels, (y * dest.width + x) * 4, 4);
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the size from the PNG header; the pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted here, unlike Unity, which also loads JPG. The width and
            // height are read as big-endian numbers from the IHDR chunk at bytes 16 to 23.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            tex.Resize(w, h);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            // The extrude and meshType arguments are ignored.
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
            };
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        /// <summary>Stand-in only: a shader is reduced to the texture properties it declares.</summary>
        public Material(params string[] textureProperties)
        {
            foreach (string p in textureProperties) _textures[p] = null;
        }

        public bool HasProperty(string name) => _textures.ContainsKey(name);
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;
        /// <summary>
        /// A property that was not declared is added here, so HasProperty then returns true for it,
        /// unlike Unity, where HasProperty depends only on the shader.
        /// </summary>
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }

    public sealed class Font : Object
    {
        /// <summary>
        /// Only the first name is kept and size is ignored; no font is loaded from the system,
        /// unlike Unity.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames[0] };
    }

    /// <summary>
    /// No real bundle can be built here: a bundle is a text file whose first line is "UnityFS" and
    /// whose other lines each name one asset as "&lt;type&gt; &lt;name&gt;" (e.g. "TMP_FontAsset main").
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private string[] _lines;

        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file throws here, unlike Unity, which logs an error and returns null.
            string[] lines = File.ReadAllLines(path);
            return lines.Length > 0 && lines[0] == "UnityFS" ? new AssetBundle { _lines = lines } : null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return _lines.Skip(1).Select(l => l.Trim().Split(new[] { ' ' }, 2))
                .Where(p => p.Length == 2 && p[0] == typeof(T).Name)
                .Select(p => { var asset = (T)Activator.CreateInstance(typeof(T), true); asset.name = p[1]; return asset; })
                .ToArray();
        }

        /// <summary>
        /// The argument is ignored, unlike Unity, where true also destroys the assets loaded from
        /// the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name => Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(buildIndex));
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static string[] BuildScenes = { "Assets/Scenes/Main.unity" };
        private static int _active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static int sceneCountInBuildSettings => BuildScenes.Length;

        /// <summary>Stand-in only: the host sets the build's scene list.</summary>
        public static void SetBuildScenes(string[] scenePaths) => BuildScenes = scenePaths;

        public static Scene GetActiveScene() => new Scene { buildIndex = _active };

        /// <summary>Objects made so far stay, as DontDestroyOnLoad ones do.</summary>
        public static void LoadScene(int sceneBuildIndex)
        {
            // An index outside the build list is accepted here, and the scene's name then comes
            // out as "", unlike Unity, which reports an error. The sceneLoaded event also fires
            // inside this call rather than when the next frame starts.
            _active = sceneBuildIndex;
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) =>
            buildIndex >= 0 && buildIndex < SceneManager.BuildScenes.Length ? SceneManager.BuildScenes[buildIndex] : "";
    }
}

namespace UnityEngine.PlayerLoop
{
    /// <summary>Marker of the Update phase.</summary>
    public struct Update { }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    /// <summary>The host runs every system's updateDelegate once a frame.</summary>
    public static class PlayerLoop
    {
        /// <summary>
        /// The default loop holds only one Update system with no delegate, unlike Unity's full
        /// player loop, so a frame here runs nothing until SetPlayerLoop adds delegates.
        /// </summary>
        private static PlayerLoopSystem _current = new PlayerLoopSystem
        {
            subSystemList = new[] { new PlayerLoopSystem { type = typeof(global::UnityEngine.PlayerLoop.Update) } },
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => _current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => _current = loop;
    }
}
