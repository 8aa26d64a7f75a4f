// Stand-in for the Unity engine's renderer (not the real engine): no pixels are drawn. Camera.Render
// marks its target texture as rendered and counts the renderers on its culling mask in its view;
// renderers measure a local box scaled by their transform; textures keep their pixels.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Bounds bounds => new Bounds(transform.TransformPoint(center), Collider.Abs(Vector3.Scale(size, transform.lossyScale)));
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public class LineRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class ParticleSystem : Component
    {
        internal bool playOnAwake = true;

        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) => _system = system;

            public bool playOnAwake
            {
                get => _system.playOnAwake;
                set => _system.playOnAwake = value;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(string name) => this.name = name;

        public Material(Material source)
        {
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
        }

        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetColor(string name, Color value) => _values[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        /// <summary>
        /// format and mipChain are ignored; only the size and a pixel array are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        /// <summary>
        /// Empty here; in Unity Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class RenderTexture : Texture
    {
        private bool _created;

        /// <summary>
        /// depth and format are ignored.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;
        // How many renderers the last Render() into this texture drew; -1 before any.
        public int RenderedCount { get; internal set; } = -1;

        public void Create() => _created = true;
        public bool IsCreated() => _created;

        public void Release()
        {
            _created = false;
            RenderedCount = -1;
        }

        protected internal override void OnDestroyed() => Release();
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool useOcclusionCulling { get; set; }
        public RenderTexture targetTexture { get; set; }

        // Counts the enabled renderers on the culling mask whose bounds centre is in view.
        public void Render()
        {
            int count = 0;
            foreach (var go in Engine.Objects.ToArray())
            {
                if (!go.activeInHierarchy || (cullingMask & (1 << go.layer)) == 0)
                    continue;
                foreach (var c in go.components)
                    if (c is Renderer r && r.enabled && InView(r.bounds.center))
                        count++;
            }
            if (targetTexture)
                targetTexture.RenderedCount = count;
        }

        // In front between the clip planes and within the field of view: vertical, and by aspect horizontal.
        private bool InView(Vector3 point)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return p.z >= nearClipPlane && p.z <= farClipPlane && Mathf.Abs(p.y) <= p.z * tan && Mathf.Abs(p.x) <= p.z * tan * aspect;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
    }

    public class Animator : Behaviour
    {
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }

        /// <summary>
        /// Does nothing in this stub; in Unity it advances the animation by deltaTime and can fire
        /// animation events.
        /// </summary>
        public void Update(float deltaTime)
        {
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; } = true;
        public static UnityEngine.Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
    }
}
