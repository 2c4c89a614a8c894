// Stand-in for the engine's (UnityEngine's) meshes, materials, physics, audio, scenes and events.
// Only the members that src/ and the example call; nothing is drawn and no sound is made.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class Mesh : Object
    {
        List<Vector3> vertices = new();
        List<Vector2> uvs = new();
        List<int> triangles = new();

        public Bounds bounds { get; private set; }
        public void SetVertices(List<Vector3> v) => vertices = new(v);
        public void SetUVs(int channel, List<Vector2> uv) => uvs = new(uv);
        public void SetTriangles(List<int> t, int submesh) => triangles = new(t);
        public void RecalculateNormals() { } // normals serve only the renderer, which this stand-in has not
        public void RecalculateBounds()
        {
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        // The mesh's bounds in world space, as placed by `t`.
        internal Bounds WorldBounds(Transform t) => bounds.Transformed(t.localToWorldMatrix);
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public bool enabled = true;
        public Bounds bounds => GetComponent<MeshFilter>() is { sharedMesh: { } m } ? m.WorldBounds(transform) : new(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer { }
    public class Collider : Component { }
    public class MeshCollider : Collider { public Mesh sharedMesh; }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        // The nearest collider whose world bounds the ray enters within maxDistance; one the ray starts in is passed over.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            var d = direction.normalized;
            var best = float.PositiveInfinity;
            // Each collider is tested by the box around its mesh, not by its triangles as in
            // Unity.
            foreach (var c in Object.FindObjectsOfType<MeshCollider>().Where(c => c.sharedMesh))
            {
                var b = c.sharedMesh.WorldBounds(c.transform);
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                for (var i = 0; i < 3; i++)
                {
                    if (d[i] == 0f) { if (origin[i] < b.min[i] || origin[i] > b.max[i]) enter = float.PositiveInfinity; continue; }
                    float t1 = (b.min[i] - origin[i]) / d[i], t2 = (b.max[i] - origin[i]) / d[i];
                    enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                    exit = Mathf.Min(exit, Mathf.Max(t1, t2));
                }
                if (enter >= 0f && enter <= exit && enter <= maxDistance && enter < best) best = enter;
            }
            if (best == float.PositiveInfinity) return false;
            hit = new RaycastHit { point = origin + d * best, distance = best };
            return true;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader, where Unity's Shader.Find returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new();
        public Material(Shader shader) => name = shader.name;
        public Material(Material source) { name = source.name; properties = new(source.properties); }
        public void SetColor(string property, Color c) => properties[property] = c;
        public void SetTexture(string property, Texture t) => properties[property] = t;
        public Vector2 GetTextureOffset(string property) => properties.TryGetValue(property + "_ST", out var o) ? (Vector2)o : default;
        public void SetTextureOffset(string property, Vector2 offset) => properties[property + "_ST"] = offset;
    }

    public enum FilterMode { Point }
    public enum TextureWrapMode { Repeat }
    public class Texture : Object { }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) => pixels = new Color[width * height];
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply() { } // uploads to the graphics card, which this stand-in has not
    }

    public class AudioClip : Object
    {
        float[] samples;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = new float[lengthSamples * channels] };
        public void SetData(float[] data, int offsetSamples) => data.CopyTo(samples, offsetSamples);
    }

    public enum AudioRolloffMode { Linear }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float spatialBlend, volume = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        // What was played once, as no sound is made.
        public readonly List<AudioClip> playedOneShots = new();
        /// <summary>
        /// Play sets isPlaying whether or not the source is enabled, while Unity does not play a
        /// disabled source.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c) => playedOneShots.Add(c);
    }

    public class CharacterController : Component
    {
        /// <summary>
        /// The move ignores colliders, where Unity's CharacterController stops at them and slides
        /// along them.
        /// </summary>
        public void Move(Vector3 motion) => transform.position += motion;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public bool isLoaded { get; internal set; } }

    public static class SceneManager
    {
        static readonly HashSet<string> loaded = new();
        public static Scene GetSceneByName(string name) => new() { isLoaded = loaded.Contains(name) };
        /// <summary>
        /// The scene counts as loaded at once, where Unity's LoadScene completes in the next frame.
        /// </summary>
        public static void LoadScene(string name) => loaded.Add(name);
        public static void UnloadSceneAsync(string name) => loaded.Remove(name);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        // The scene's wiring of the event to other objects, apart from listeners added at run time.
        readonly List<(Object target, UnityAction<T0> call)> persistent = new();
        readonly List<UnityAction<T0>> listeners = new();

        public void AddPersistentListener(Object target, UnityAction<T0> call) => persistent.Add((target, call));
        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int index) => persistent[index].target;
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var p in persistent) p.call(arg0);
            foreach (var l in listeners.ToList()) l(arg0);
        }
    }
}
