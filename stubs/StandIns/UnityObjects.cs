/*
 * Stand-in for the Unity engine's object model, with no renderer: game objects holding components
 * in a transform hierarchy, Instantiate's deep copy, behaviours woken and ticked by a player-loop
 * step, and the sprite, texture, material, collider and animator components as plain data. PNG
 * images are decoded with StbImageSharp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using StbImageSharp;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static GameObject Instantiate(GameObject original, Transform parent) { return Cloner.Clone(original, parent); }

        // There are no scenes here to unload, so every object already lives for the session.
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Unity's ToString appends the type in parentheses, as in "Hero (UnityEngine.GameObject)";
        /// this stub gives the bare name.
        /// </summary>
        public override string ToString() { return name; }
    }

    public sealed class GameObject : Object
    {
        // Every object made, so the player-loop step can reach the live ones.
        internal static readonly List<GameObject> All = new List<GameObject>();
        private List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            All.Add(this);
        }

        public static GameObject Find(string name) { return All.FirstOrDefault(g => g.activeInHierarchy && g.name == name); }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            _components.Add(c);
            if (activeInHierarchy) PlayerLoop.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() { return _components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        // Depth first: this object's components, then each child's in order.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(_components.OfType<T>());
            foreach (Transform child in transform) child.gameObject.Collect(found, includeInactive);
        }

        internal IEnumerable<Component> Components => _components;
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject go) { _gameObject = go; }
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }
        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
    }

    public class MonoBehaviour : Component { }

    public sealed class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;
        public IEnumerator GetEnumerator() { return _children.GetEnumerator(); }

        // Scale, then turn, then move, then the parent's own matrix (row vectors).
        private N.Matrix4x4 LocalToWorld
        {
            get
            {
                N.Matrix4x4 local = N.Matrix4x4.CreateScale(localScale.ToNumerics())
                    * N.Matrix4x4.CreateFromQuaternion(localRotation.ToNumerics())
                    * N.Matrix4x4.CreateTranslation(localPosition.ToNumerics());
                return _parent == null ? local : local * _parent.LocalToWorld;
            }
        }

        public Vector3 position
        {
            get => Vector3.From(LocalToWorld.Translation);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            N.Matrix4x4.Invert(LocalToWorld, out N.Matrix4x4 inverse);
            return Vector3.From(N.Vector3.Transform(position.ToNumerics(), inverse));
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        internal void ForgetParent() { _parent = null; }
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mip-chain arguments are ignored: the buffer is always four bytes per
            // pixel with no mip levels, while Unity sizes it by the format and builds mips when
            // asked.
            Reinitialize(width, height, new byte[width * height * 4]);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal byte[] Pixels { get; private set; }

        internal void Reinitialize(int w, int h, byte[] rgba) { width = w; height = h; Pixels = rgba; }
    }

    public static class ImageConversion
    {
        // Replaces the texture's size and pixels with the decoded image; data that isn't an image
        // leaves the texture as it was and answers false.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                // markNonReadable is ignored, so the pixels stay readable; Unity frees the
                // CPU-side copy when it is true.
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.Reinitialize(image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }     // in pixels from the rect's corner
        public float pixelsPerUnit { get; private set; }
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite: " + rect + " lies outside the " + texture.width + "x" + texture.height + " texture.");
            // extrude and meshType are ignored, as the stub builds no sprite mesh.
            return new Sprite { rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, texture = texture };
        }
    }

    public sealed class Material : Object
    {
        public Material(string name) { this.name = name; }
    }

    public sealed class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Material sharedMaterial { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
    }

    public sealed class BoxCollider2D : Component
    {
        public Vector2 offset { get; set; }
        public Vector2 size { get; set; } = new Vector2(1f, 1f);
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public bool isLooping { get; set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        // Whole passes plus the fraction of the current one; it keeps growing past 1.
        public float normalizedTime { get; internal set; }
        public bool loop { get; internal set; }
    }

    public sealed class Animator : Component
    {
        // The states of the controller, one clip each, as the game's asset would hold them.
        public List<AnimationClip> clips = new List<AnimationClip>();
        private AnimationClip _current;
        private float _time;

        // Starts the named state from its beginning unless it is already playing; an unknown name
        // changes nothing.
        public void Play(string stateName)
        {
            AnimationClip clip = clips.FirstOrDefault(c => c.name == stateName);
            if (clip == null || clip == _current) return;
            _current = clip;
            _time = 0f;
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            return _current == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = _current } };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (_current == null) return new AnimatorStateInfo();
            return new AnimatorStateInfo { normalizedTime = _current.length > 0f ? _time / _current.length : 0f, loop = _current.isLooping };
        }

        internal void Advance(float deltaTime) { if (_current != null) _time += deltaTime; }
    }

    // Instantiate: copies every object and component of the hierarchy field by field.
    internal static class Cloner
    {
        public static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (GameObject go in original.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject))
            {
                map[go] = RuntimeHelpers.GetUninitializedObject(typeof(GameObject));
                foreach (Component c in go.Components) map[c] = RuntimeHelpers.GetUninitializedObject(c.GetType());
            }
            foreach (KeyValuePair<object, object> pair in map.ToList()) CopyFields(pair.Key, pair.Value, map);

            var root = (GameObject)map[original];
            root.name = original.name + "(Clone)";
            // The copied root still names the original's parent, which never listed it as a child.
            root.transform.ForgetParent();
            root.transform.SetParent(parent, false);
            GameObject.All.AddRange(map.Values.OfType<GameObject>());
            if (root.activeInHierarchy)
                foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(false)) PlayerLoop.Call(mb, "Awake");
            return root;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // Every instance field is copied, private and unserialized ones too, and
            // GetUninitializedObject skipped constructors and field initializers; Unity's
            // Instantiate runs those and copies only serialized fields.
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Copy(f.GetValue(from), map));
        }

        // Objects of the hierarchy become their copies; lists, arrays and [Serializable] objects
        // are copied once each, so what was shared stays shared; anything else is kept.
        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            // Unity serializes [Serializable] objects inline, so an object shared by two fields
            // becomes two separate copies after Instantiate; this map keeps it shared instead.
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Object || v is Delegate) return v;
            Type t = v.GetType();
            if (v is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                map[v] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                map[v] = copy;
                foreach (object item in (IList)v) copy.Add(Copy(item, map));
                return copy;
            }
            // Dictionaries and other System types apart from lists and arrays keep pointing at the
            // original's object, where Unity does not serialize them and the clone keeps whatever
            // its own initializer made.
            if (!t.IsDefined(typeof(SerializableAttribute), false) || (t.Namespace ?? "").StartsWith("System")) return v;
            object clone = RuntimeHelpers.GetUninitializedObject(t);
            map[v] = clone;
            CopyFields(v, clone, map);
            return clone;
        }
    }

    // One frame of the engine's loop, which the host and the tests drive by hand.
    public static class PlayerLoop
    {
        /// <summary>
        /// No OnEnable, Start or FixedUpdate is ever sent in this stub, unlike Unity, which calls
        /// Start once before a behaviour's first Update.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            var live = GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).ToList();
            // Unity advances animators after Update and before LateUpdate; here they move first,
            // so Update already sees this frame's time.
            foreach (Animator a in live.OfType<Animator>()) a.Advance(deltaTime);
            var behaviours = live.OfType<MonoBehaviour>().ToList();
            // An object switched off part way through the frame misses the rest of it.
            foreach (MonoBehaviour mb in behaviours) if (mb.gameObject.activeInHierarchy) Call(mb, "Update");
            foreach (MonoBehaviour mb in behaviours) if (mb.gameObject.activeInHierarchy) Call(mb, "LateUpdate");
        }

        // The engine finds these messages by name, private ones included.
        internal static void Call(Component c, string message)
        {
            for (Type t = c.GetType(); t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }
}
