// Stand-in for Unity's assets (UnityEngine): textures, sprites, fonts, text assets, render
// textures and asset bundles. Textures are blank placeholders: they keep their size and settings,
// not pixels. A texture's name is what the host's `screen` shows for a picture drawn with it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixels(Color[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// Reads the active render texture: blank here, named as it is.
        public void ReadPixels(Rect source, int destX, int destY) => name = RenderTexture.active ? RenderTexture.active.name : name;
    }

    public class RenderTexture : Texture
    {
        /// A target of no particular size (the example host's off-screen HUD uses one).
        public RenderTexture() { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

        public static RenderTexture active { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// The corners of its part of the texture, in 0-1 texture coordinates.
        public Vector2[] uv
        {
            get
            {
                float w = texture ? texture.width : 1, h = texture ? texture.height : 1;
                var r = textureRect;
                return new[]
                {
                    new Vector2(r.x / w, r.yMax / h), new Vector2(r.xMax / w, r.yMax / h),
                    new Vector2(r.x / w, r.y / h), new Vector2(r.xMax / w, r.y / h),
                };
            }
        }

        /// Named after its texture, as a sprite made from a whole texture is.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, textureRect = rect, name = texture ? texture.name : "" };
    }

    public class Font : Object { }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }

        public string text { get; }
    }

    /// A bundle of assets loaded into the process; the game's content may load some.
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private readonly string[] _assets;

        internal AssetBundle(string name, bool scenes, params string[] assetNames)
        {
            this.name = name;
            isStreamedSceneAssetBundle = scenes;
            _assets = assetNames;
            Loaded.Add(this);
        }

        public bool isStreamedSceneAssetBundle { get; }

        public string[] GetAllAssetNames() => (string[])_assets.Clone();

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.ToArray();
    }
}
