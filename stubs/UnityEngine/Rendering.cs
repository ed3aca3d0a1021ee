/*
 * Stand-in for the Unity engine's rendering types. Nothing is drawn: Material is a property bag,
 * Renderer.material gives the renderer its own copy on first use (sharedMaterial does not), and
 * line, trail, particle and animator components hold the values the plugins scale.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                id = Ids.Count + 1;
                Ids[name] = id;
            }

            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties;

        public Material()
        {
            properties = new Dictionary<int, object>();
        }

        public Material(Material source)
        {
            properties = new Dictionary<int, object>(source.properties);
            name = source.name;
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public bool HasProperty(int id) => properties.ContainsKey(id);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int id, float value) => properties[id] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public float GetFloat(int id) => properties.TryGetValue(id, out object v) && v is float f ? f : 0f;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int id, Color value) => properties[id] = value;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int id) => properties.TryGetValue(id, out object v) && v is Color c ? c : default;

        /// <summary>
        /// The scale of the "_MainTex" texture; setting it also gives the material that property.
        /// </summary>
        public Vector2 mainTextureScale
        {
            get => properties.TryGetValue(Shader.PropertyToID("_MainTex"), out object v) && v is Vector2 s ? s : new Vector2(1f, 1f);
            set => properties[Shader.PropertyToID("_MainTex")] = value;
        }
    }

    public class Renderer : Component
    {
        private bool ownsMaterial;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }

        public Material material
        {
            get
            {
                if (!ownsMaterial && sharedMaterial != null)
                {
                    // Unity names such a copy with " (Instance)" added to the name; this stub
                    // keeps the source's name unchanged.
                    sharedMaterial = new Material(sharedMaterial);
                    ownsMaterial = true;
                }

                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                ownsMaterial = true;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
    }

    public class ParticleSystem : Component
    {
        private float simulationSpeed = 1f;

        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem owner;

            internal MainModule(ParticleSystem owner)
            {
                this.owner = owner;
            }

            public float simulationSpeed
            {
                get => owner.simulationSpeed;
                set => owner.simulationSpeed = value;
            }
        }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// textureFormat and mipChain are ignored here: the stub keeps one full-size array of
        /// colors and builds no mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4);
                    for (int i = 0; i < white.pixels.Length; i++)
                    {
                        white.pixels[i] = Color.white;
                    }
                }

                return white;
            }
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>
        /// Does nothing in this stub; Unity uploads the pixel changes to the GPU and acts on both
        /// arguments.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }
}
