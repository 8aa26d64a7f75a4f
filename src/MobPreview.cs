/*
 * Builds stripped, frozen clones of creature prefabs on a hidden layer and renders them with a
 * private camera into RenderTextures, either as cached square thumbnails or as one live, turning
 * preview. Thumbnails are queued by a "name#level" key, and Update, called each frame, renders at
 * most one per frame; the live model is rebuilt only when its prefab or level changes. Both paths
 * use Build, which clones and measures, and Render, which frames the bounding sphere and swaps
 * global render settings around one camera render. ReleaseAll frees every texture, material and
 * the rig.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MorphMod
{
    // Renders scale-accurate model portraits off-screen: the clone goes on its own private layer
    // in a lit rig far from the action, gets framed by its bounds, and is rendered into a
    // RenderTexture. Animators are frozen (fireEvents off) and evaluated once so the preview
    // fires no animation events.
    internal static class MobPreview
    {
        /// <summary>
        /// Thumbnails are square, this many pixels on each side.
        /// </summary>
        private const int ThumbSize = 96;
        /// <summary>
        /// Vertical field of view in degrees; Render derives the framing distance from it.
        /// </summary>
        private const float Fov = 26f;

        /// <summary>
        /// Both stages sit high above the world and apart from each other, so live and thumbnail
        /// clones are built at separate spots.
        /// </summary>
        private static readonly Vector3 StagePosition = new Vector3(0f, 9000f, 0f);
        private static readonly Vector3 ThumbStagePosition = new Vector3(400f, 9000f, 0f);
        /// <summary>
        /// Stays -1 until EnsureRig picks the preview layer; the choice then holds for the session,
        /// even across ReleaseAll.
        /// </summary>
        private static int _layer = -1;

        /// <summary>
        /// Finished thumbnails keyed by prefab name, '#', and level, e.g. "A#3".
        /// </summary>
        private static readonly Dictionary<string, RenderTexture> Thumbs = new Dictionary<string, RenderTexture>();
        /// <summary>
        /// Queued mirrors the keys in Pending so GetThumbnail can refuse duplicates without
        /// scanning the queue.
        /// </summary>
        private static readonly Queue<KeyValuePair<string, GameObject>> Pending = new Queue<KeyValuePair<string, GameObject>>();
        private static readonly HashSet<string> Queued = new HashSet<string>();
        /// <summary>
        /// Keys whose build produced no model; they are not retried until ReleaseAll clears this
        /// set.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();
        /// <summary>
        /// Per-level material copies from ApplyLevelLook, kept so ReleaseAll can destroy them.
        /// </summary>
        private static readonly List<Material> CreatedMaterials = new List<Material>();

        private static Camera _camera;
        private static GameObject _rig;
        private static GameObject _liveModel;
        private static GameObject _livePrefab;
        private static int _liveLevel;
        /// <summary>
        /// Starts at the same -30 degrees the thumbnails use.
        /// </summary>
        private static float _yaw = -30f;
        private static float _liveRadius;
        private static Vector3 _liveCenter;
        private static RenderTexture _liveTexture;
        /// <summary>
        /// Far in the past so auto-rotation starts at once, since Update waits for more than 2
        /// seconds after the last drag.
        /// </summary>
        private static float _lastDrag = -10f;

        /// <summary>
        /// Returns the cached thumbnail when it exists and its GPU memory is still created;
        /// otherwise queues one render and returns null, so callers keep asking each frame until
        /// Update has produced it. A lost texture is queued again, while a failed key keeps
        /// returning null.
        /// </summary>
        internal static Texture GetThumbnail(GameObject prefab, int level)
        {
            if (!prefab) return null;
            var key = prefab.name + "#" + level;
            if (Thumbs.TryGetValue(key, out var texture) && texture && texture.IsCreated()) return texture;
            if (Failed.Contains(key) || Queued.Contains(key)) return null;
            Queued.Add(key);
            Pending.Enqueue(new KeyValuePair<string, GameObject>(key, prefab));
            return null;
        }

        /// <summary>
        /// Keeps a single live model: a change of prefab or level, or a destroyed model, rebuilds
        /// it at StagePosition, and a size change replaces the texture. Returns null when the build
        /// failed, and from then on for that key until ReleaseAll.
        /// </summary>
        internal static Texture GetLive(GameObject prefab, int level, int width, int height)
        {
            if (!prefab || Failed.Contains(prefab.name + "#" + level)) return null;
            if (_livePrefab != prefab || _liveLevel != level || !_liveModel)
            {
                DestroyLive();
                _livePrefab = prefab;
                _liveLevel = level;
                _liveModel = Build(prefab, level, StagePosition, out _liveCenter, out _liveRadius);
                if (!_liveModel) Failed.Add(prefab.name + "#" + level);
            }
            if (!_liveTexture || _liveTexture.width != width || _liveTexture.height != height)
            {
                ReleaseTexture(ref _liveTexture);
                _liveTexture = NewTexture(width, height);
            }
            return _liveModel ? _liveTexture : null;
        }

        /// <summary>
        /// Each unit of horizontal delta turns the model 0.6 degrees the other way, e.g. a delta of
        /// 50 turns it 30 degrees; the timestamp pauses auto-rotation for 2 seconds.
        /// </summary>
        internal static void Drag(float deltaX)
        {
            _yaw -= deltaX * 0.6f;
            _lastDrag = Time.unscaledTime;
        }

        // Called every frame: renders one queued thumbnail and keeps the live preview turning.
        internal static void Update()
        {
            // With the menu closed the live clone is destroyed and pending jobs dropped, but
            // finished thumbnails stay cached for the next opening.
            if (!MobMenu.IsOpen)
            {
                DestroyLive();
                if (Pending.Count > 0) ClearQueue();
                return;
            }
            // One thumbnail per frame spreads the cost of cloning and rendering; removing the key
            // from Queued lets GetThumbnail request it again if its texture is later lost.
            if (Pending.Count > 0)
            {
                var job = Pending.Dequeue();
                Queued.Remove(job.Key);
                RenderThumbnail(job.Key, job.Value);
            }
            if (_liveModel && _liveTexture)
            {
                // After 2 idle seconds the model turns at 20 degrees per real-time second,
                // regardless of the game's time scale.
                if (Time.unscaledTime - _lastDrag > 2f) _yaw += Time.unscaledDeltaTime * 20f;
                _liveModel.transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
                Render(_liveModel, _liveCenter, _liveRadius, _liveTexture, Styles.PreviewBackground);
            }
        }

        /// <summary>
        /// Frees everything this class created; clearing Failed lets earlier failures be tried
        /// again, and resetting _camera makes EnsureRig rebuild the rig on next use.
        /// </summary>
        internal static void ReleaseAll()
        {
            DestroyLive();
            ClearQueue();
            foreach (var tex in Thumbs.Values)
            {
                if (tex)
                {
                    tex.Release();
                    UnityEngine.Object.Destroy(tex);
                }
            }
            Thumbs.Clear();
            Failed.Clear();
            ReleaseTexture(ref _liveTexture);
            foreach (var material in CreatedMaterials)
            {
                if (material) UnityEngine.Object.Destroy(material);
            }
            CreatedMaterials.Clear();
            if (_rig) UnityEngine.Object.Destroy(_rig);
            _rig = null;
            _camera = null;
        }

        private static void ClearQueue()
        {
            Pending.Clear();
            Queued.Clear();
        }

        /// <summary>
        /// Leaves _liveTexture in place so GetLive can reuse it when the requested size is
        /// unchanged.
        /// </summary>
        private static void DestroyLive()
        {
            if (_liveModel) UnityEngine.Object.Destroy(_liveModel);
            _liveModel = null;
            _livePrefab = null;
        }

        private static void RenderThumbnail(string key, GameObject prefab)
        {
            if (!prefab) return;
            // The level is read back from after the last '#', so a prefab name containing '#'
            // still parses: "A#B#4" gives 4.
            var levelText = key.Substring(key.LastIndexOf('#') + 1);
            var level = int.Parse(levelText);
            var model = Build(prefab, level, ThumbStagePosition, out var center, out var radius);
            if (!model)
            {
                Failed.Add(key);
                return;
            }
            model.transform.rotation = Quaternion.Euler(0f, -30f, 0f);
            var texture = NewTexture(ThumbSize, ThumbSize);
            Render(model, center, radius, texture, Styles.ThumbBackground);
            // DestroyImmediate removes the clone within this call rather than at frame end, so it
            // does not linger on the preview layer.
            UnityEngine.Object.DestroyImmediate(model);
            // A key re-queued after its texture was lost still has the old entry, which is
            // released before being replaced.
            if (Thumbs.TryGetValue(key, out var old) && old)
            {
                old.Release();
                UnityEngine.Object.Destroy(old);
            }
            Thumbs[key] = texture;
        }

        private static bool EnsureRig()
        {
            // Builds the rig once and reuses it; the camera stays disabled so it only draws on the
            // explicit Render calls.
            if (_camera) return true;
            if (_layer < 0)
            {
                // Prefer an unnamed high layer: physics culling, raycasts and the UI all leave it alone.
                for (var i = 31; i >= 8 && _layer < 0; i--)
                {
                    if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) _layer = i;
                }
                // If every layer from 8 to 31 is named, layer 31 is shared anyway.
                if (_layer < 0) _layer = 31;
            }
            _rig = new GameObject("MorphMod_PreviewRig");
            // Keeps the rig across scene loads; only ReleaseAll removes it.
            UnityEngine.Object.DontDestroyOnLoad(_rig);
            _rig.transform.position = StagePosition;
            _camera = _rig.AddComponent<Camera>();
            _camera.enabled = false;
            // Culling to the one layer keeps the rest of the scene out of the preview.
            _camera.cullingMask = 1 << _layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _camera.fieldOfView = Fov;
            _camera.nearClipPlane = 0.05f;
            _camera.farClipPlane = 1000f;
            _camera.allowHDR = false;
            _camera.allowMSAA = true;
            _camera.useOcclusionCulling = false;
            AddLight("Key", Quaternion.Euler(35f, -35f, 0f), new Color(1f, 0.96f, 0.9f), 1.15f);
            AddLight("Fill", Quaternion.Euler(15f, 150f, 0f), new Color(0.75f, 0.8f, 1f), 0.45f);
            AddLight("Rim", Quaternion.Euler(-10f, 180f, 0f), new Color(0.95f, 0.6f, 1f), 0.35f);
            return true;
        }

        // Lights are parented to the rig so they stay put while the model turns.
        private static void AddLight(string name, Quaternion rotation, Color color, float intensity)
        {
            var go = new GameObject("MorphMod_Preview" + name);
            go.transform.SetParent(_rig.transform, false);
            go.transform.rotation = rotation;
            var light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            // Limiting each light to the preview layer keeps it from lighting the game world.
            light.cullingMask = 1 << _layer;
        }

        private static RenderTexture NewTexture(int width, int height)
        {
            // 24-bit depth and 4x MSAA; HideAndDontSave keeps the texture out of the hierarchy and
            // scene saving, so ReleaseAll or ReleaseTexture must free it.
            var texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            texture.antiAliasing = 4;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.name = "MorphMod_Preview";
            texture.Create();
            return texture;
        }

        private static void ReleaseTexture(ref RenderTexture tex)
        {
            if (tex)
            {
                tex.Release();
                UnityEngine.Object.Destroy(tex);
            }
            tex = null;
        }

        // The camera looks along -z, tilted slightly down, from a distance at which the model's
        // bounding sphere fits both the vertical and the horizontal field of view.
        private static void Render(GameObject model, Vector3 center, float radius, RenderTexture target, Color background)
        {
            if (!EnsureRig() || !target) return;
            var aspect = (float)target.width / target.height;
            var halfVertical = Fov * 0.5f * Mathf.Deg2Rad;
            // A sphere of radius r fills a half-angle a at distance r / sin(a): with Fov 26, a is
            // 13 degrees and radius 1 needs about 4.44.
            var distVertical = radius / Mathf.Sin(halfVertical);
            // The horizontal half-angle follows from the aspect: at aspect 2, atan(tan 13° × 2) is
            // about 24.8 degrees, needing only about 2.39, so the vertical 4.44 wins and the 2%
            // margin makes it about 4.53.
            var distHorizontal = radius / Mathf.Sin(Mathf.Atan(Mathf.Tan(halfVertical) * aspect));
            var distance = Mathf.Max(distVertical, distHorizontal) * 1.02f;
            var focus = model.transform.position + model.transform.rotation * center;
            // Yaw 180 with a 12-degree pitch points the view along -z and slightly down, so the
            // camera sits above and on the +z side of the focus.
            var direction = (Quaternion.Euler(12f, 180f, 0f) * Vector3.forward);
            _camera.transform.position = focus - direction * distance;
            _camera.transform.rotation = Quaternion.LookRotation(direction);
            // The far plane reaches well past the back of the bounding sphere.
            _camera.farClipPlane = distance + radius * 4f + 10f;
            _camera.aspect = aspect;
            _camera.targetTexture = target;
            _camera.backgroundColor = background;
            // Global fog and ambient settings are saved, overridden for a neutral fog-free look,
            // and restored in finally even when rendering throws, so the game's own lighting is
            // left as it was.
            var fog = RenderSettings.fog;
            var ambientMode = RenderSettings.ambientMode;
            var ambientLight = RenderSettings.ambientLight;
            var ambientIntensity = RenderSettings.ambientIntensity;
            try
            {
                RenderSettings.fog = false;
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.42f, 0.42f, 0.46f);
                RenderSettings.ambientIntensity = 1f;
                _camera.Render();
            }
            catch (Exception ex)
            {
                MorphModPlugin.LogWarning("Preview render failed: " + ex.Message);
            }
            finally
            {
                RenderSettings.fog = fog;
                RenderSettings.ambientMode = ambientMode;
                RenderSettings.ambientLight = ambientLight;
                RenderSettings.ambientIntensity = ambientIntensity;
                // Detaching the target keeps the camera from referring to a texture that may later
                // be released.
                _camera.targetTexture = null;
            }
        }

        // Clone the prefab, strip everything that could do something, apply the creature-level
        // look, freeze the animators, and measure the result. Returns null when nothing usable
        // came out.
        private static GameObject Build(GameObject prefab, int level, Vector3 position, out Vector3 center, out float radius)
        {
            // Out parameters must be set on every return path, including the failure ones.
            center = Vector3.up;
            radius = 1f;
            if (!EnsureRig()) return null;
            // The extra parent hides the prefab's own position from the measurement; the clone
            // is activated before measuring because inactive hierarchies expose no renderers.
            var root = new GameObject("MorphMod_PreviewModel");
            // Instantiating under an inactive root keeps the clone inactive in the hierarchy, so
            // its scripts do not wake before Strip has removed or disabled them.
            root.SetActive(false);
            try
            {
                var clone = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                // The level look is applied before Strip, while the clone's components are still
                // intact.
                ApplyLevelLook(clone, level);
                Strip(clone);
                SetLayer(root.transform, _layer);
                root.transform.position = position;
                root.SetActive(true);
                foreach (var animator in root.GetComponentsInChildren<Animator>())
                {
                    // AlwaysAnimate stops culling from skipping the pose evaluation on a model no
                    // game camera sees.
                    animator.fireEvents = false;
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    // One evaluation pass puts the clone into its start pose.
                    animator.Update(0f);
                }
                if (!MeasureBounds(root, out var bounds))
                {
                    UnityEngine.Object.DestroyImmediate(root);
                    return null;
                }
                // The center is stored relative to the unturned root; Render turns it with the model
                // when the model is rotated around the root's position.
                center = bounds.center - root.transform.position;
                // The radius is the half-diagonal of the box, floored at 0.2: extents (0.5, 1,
                // 0.5) give about 1.22.
                radius = Mathf.Max(0.2f, bounds.extents.magnitude);
                return root;
            }
            catch (Exception ex)
            {
                // Any exception while cloning or stripping destroys the partial root and reports
                // failure, which both callers record in Failed.
                MorphModPlugin.LogWarning("Preview of " + prefab.name + " failed: " + ex.Message);
                UnityEngine.Object.DestroyImmediate(root);
                return null;
            }
        }

        // Creatures with LevelEffects change their look per level: a scale, a hue/saturation/value
        // shift of the main material, an optional emissive color, and extra attached objects.
        private static void ApplyLevelLook(GameObject clone, int level)
        {
            var effects = clone.GetComponentInChildren<LevelEffects>(true);
            // Level 1 or below keeps the prefab's look; level n reads setup n - 2, so level 2
            // takes the first entry and level 3 needs at least two entries, otherwise nothing
            // changes.
            if (!effects || level <= 1 || effects.m_levelSetups == null || effects.m_levelSetups.Count < level - 1) return;
            var setup = effects.m_levelSetups[level - 2];
            // The setup scale replaces, rather than multiplies, the local scale of the object
            // holding LevelEffects.
            effects.transform.localScale = Vector3.one * setup.m_scale;
            if (effects.m_mainRender)
            {
                var materials = effects.m_mainRender.sharedMaterials;
                if (materials.Length > 0 && materials[0])
                {
                    // A private copy: mutating the prefab's own material would recolor the game's look.
                    var variant = new Material(materials[0]);
                    variant.hideFlags = HideFlags.HideAndDontSave;
                    variant.SetFloat("_Hue", setup.m_hue);
                    variant.SetFloat("_Saturation", setup.m_saturation);
                    variant.SetFloat("_Value", setup.m_value);
                    if (setup.m_setEmissiveColor) variant.SetColor("_EmissionColor", setup.m_emissiveColor);
                    materials[0] = variant;
                    effects.m_mainRender.sharedMaterials = materials;
                    CreatedMaterials.Add(variant);
                }
            }
            // The base extra object is hidden and the level's own one shown.
            if (effects.m_baseEnableObject) effects.m_baseEnableObject.SetActive(false);
            if (setup.m_enableObject) setup.m_enableObject.SetActive(true);
        }

        private static void Strip(GameObject clone)
        {
            // Physics, collisions, lights, sound and effect renderers are switched off so the
            // clone cannot move, collide, emit sound or draw effects.
            foreach (var body in clone.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.useGravity = false;
            }
            foreach (var collider in clone.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (var light in clone.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (var audio in clone.GetComponentsInChildren<AudioSource>(true))
            {
                audio.playOnAwake = false;
                audio.enabled = false;
            }
            foreach (var effect in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = effect.main;
                main.playOnAwake = false;
                var rendererComponent = effect.GetComponent<Renderer>();
                if (rendererComponent) rendererComponent.enabled = false;
            }
            foreach (var trail in clone.GetComponentsInChildren<TrailRenderer>(true)) trail.enabled = false;
            foreach (var line in clone.GetComponentsInChildren<LineRenderer>(true)) line.enabled = false;
            // Each round gathers every type named by a RequireComponent on a remaining behaviour
            // and destroys each behaviour not matching one, since destroying a required component
            // fails. A chain unwinds one link per round: if A requires B, round 1 destroys A and
            // keeps B, round 2 destroys B. After 8 rounds any survivors are only disabled.
            var monos = new List<MonoBehaviour>(clone.GetComponentsInChildren<MonoBehaviour>(true));
            for (var round = 0; round < 8 && monos.Count > 0; round++)
            {
                var required = new HashSet<Type>();
                foreach (var mono in monos)
                {
                    if (!mono) continue;
                    foreach (RequireComponent attribute in mono.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                    {
                        if (attribute.m_Type0 != null) required.Add(attribute.m_Type0);
                        if (attribute.m_Type1 != null) required.Add(attribute.m_Type1);
                        if (attribute.m_Type2 != null) required.Add(attribute.m_Type2);
                    }
                }
                for (var i = monos.Count - 1; i >= 0; i--)
                {
                    var mono = monos[i];
                    if (!mono)
                    {
                        monos.RemoveAt(i);
                        continue;
                    }
                    if (IsRequired(mono.GetType(), required)) continue;
                    UnityEngine.Object.DestroyImmediate(mono);
                    monos.RemoveAt(i);
                }
            }
            foreach (var mono in monos)
            {
                if (mono) mono.enabled = false;
            }
        }

        /// <summary>
        /// Matches subclasses too: a requirement of type T protects every behaviour whose type
        /// derives from T.
        /// </summary>
        private static bool IsRequired(Type type, HashSet<Type> required)
        {
            foreach (var entry in required)
            {
                if (entry.IsAssignableFrom(type)) return true;
            }
            return false;
        }

        /// <summary>
        /// Recurses through inactive children as well, so objects enabled later still land on the
        /// preview layer.
        /// </summary>
        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (var i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        // World-space bounds over every enabled renderer, skipping VFX renderers, empty bounds
        // and runaway sizes.
        private static bool MeasureBounds(GameObject root, out Bounds bounds)
        {
            bounds = default(Bounds);
            var found = false;
            // Without the includeInactive flag only renderers on active objects are counted.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled) continue;
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) continue;
                // Keeps the skinned mesh updating although no game camera sees it, so its bounds
                // follow the pose.
                if (renderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
                var current = renderer.bounds;
                // A box whose size has length under 0.01 (squared under 0.0001) or over 200 is
                // ignored, so a degenerate or oversized renderer cannot distort the framing.
                if (current.size.sqrMagnitude < 0.0001f || current.size.magnitude > 200f) continue;
                if (!found)
                {
                    bounds = current;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(current);
                }
            }
            // False when nothing qualified, which Build treats as failure.
            return found;
        }
    }
}
