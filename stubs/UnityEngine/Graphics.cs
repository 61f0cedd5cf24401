// Stand-in for the Unity engine's textures, sprites, materials, renderers and meshes: they
// hold the data the plugin sets; nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum LineTextureMode { Stretch }
    public enum LineAlignment { View }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = Color.white;
                }

                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < _pixels.Length && i < colors.Length; i++) _pixels[i] = colors[i];
        }

        /// <summary>Reads RGBA32 bytes; like the engine, too little data is an error.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length < _pixels.Length * 4)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }

            for (int i = 0; i < _pixels.Length; i++)
            {
                _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            }
        }

        /// <summary>
        /// This does nothing here. Unity's Apply uploads the pixels to the GPU, and with
        /// makeNoLongerReadable true it frees the CPU copy so later reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, textureRect = rect };
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>The engine has every shader asked for.</summary>
        public static Shader Find(string name)
        {
            // Any name gives a new shader here, while Unity's Shader.Find returns null for a
            // shader it can't find.
            return new Shader { name = name };
        }
    }

    public sealed class Material : Object
    {
        /// <summary>
        /// The shader argument is ignored here; Unity's material keeps it as its shader.
        /// </summary>
        public Material(Shader shader)
        {
        }

        public int renderQueue { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Mesh : Object
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>
        /// Here this is a plain property. Unity's getter instead makes and assigns a per-renderer
        /// copy of the shared material on first access.
        /// </summary>
        public Material material { get; set; }
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public bool useWorldSpace { get; set; }
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public void SetPosition(int index, Vector3 position)
        {
            _positions[index] = position;
        }
    }

    public enum QueryTriggerInteraction { Collide }

    /// <summary>A collider is a point at its transform's position.</summary>
    public class Collider : Component
    {
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The layer mask and trigger setting are ignored, and each collider counts as a point,
            // so only its transform's position is tested. Unity tests the collider's actual shape
            // against the sphere.
            return Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => (c.transform.position - position).sqrMagnitude <= radius * radius).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }
    }
}
