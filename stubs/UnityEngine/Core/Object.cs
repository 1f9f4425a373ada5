// Stand-in for Unity's object model (UnityEngine): Object with fake null, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, attributes, LayerMask.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only None and HideAndDontSave of Unity's HideFlags members are defined in this stub; Unity's
    /// other flags do not exist here.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextId;
        // Every live object, by instance id (what the Find functions search).
        internal static readonly Dictionary<int, Object> Live = new Dictionary<int, Object>();
        // Live objects by type, rebuilt when an object was born or died since (LiveVersion).
        private static readonly Dictionary<Type, (int version, List<Object> all)> ByType = new Dictionary<Type, (int, List<Object>)>();
        internal static int LiveVersion;

        private int _id;
        private string _name = "";
        internal bool destroyed;

        public Object()
        {
            _id = ++_nextId;
            Live[_id] = this;
            LiveVersion++;
        }

        public string name
        {
            get => this is Component c ? c.gameObject.name : _name;
            set { if (this is Component c) c.gameObject.name = value; else _name = value ?? ""; }
        }
        /// <summary>
        /// In this stub hideFlags is only stored and nothing reads it. Unity uses it to hide
        /// objects from the hierarchy and inspector and to keep them from being saved.
        /// </summary>
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if ((object)b == null) return !Alive(a);
            if ((object)a == null) return !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Alive(obj)) Engine.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) obj.DestroyNow();
        }

        // Runs the destroy messages and marks the object dead (overridden by the kinds that own others).
        internal virtual void DestroyNow() => Kill();
        internal void Kill()
        {
            destroyed = true;
            Live.Remove(_id);
            LiveVersion++;
        }

        /// <summary>
        /// Unity honours DontDestroyOnLoad only for root objects and warns when given a child. This
        /// stub instead moves the whole root of the target's hierarchy into the DontDestroyOnLoad
        /// scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (Object o in Found(typeof(T), false, false)) return (T)o;
            return null;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<Object> found = Found(typeof(T), inactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID);
            var result = new T[found.Count];
            for (int i = 0; i < result.Length; i++) result[i] = (T)found[i];
            return result;
        }
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive inactive, FindObjectsSortMode sortMode)
            => Found(type, inactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID).ToArray();

        private static List<Object> Found(Type type, bool includeInactive, bool sorted)
        {
            if (!ByType.TryGetValue(type, out var known) || known.version != LiveVersion)
            {
                var all = new List<Object>();
                foreach (Object o in Live.Values) if (type.IsInstanceOfType(o)) all.Add(o);
                ByType[type] = known = (LiveVersion, all);
            }
            var list = new List<Object>();
            foreach (Object o in known.all)
            {
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go != null && !includeInactive && !go.activeInHierarchy) continue;
                list.Add(o);
            }
            if (sorted) list.Sort((a, b) => a._id.CompareTo(b._id));
            return list;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, false, (position, rotation));

        private static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy._id = ++_nextId;
                Live[copy._id] = copy;
                LiveVersion++;
                copy._name = original._name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(srcGo, map);
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            clone.name = srcGo.name + "(Clone)";
            Transform t = clone.transform;
            if (pose.HasValue)
            {
                if (parent != null) t.SetParentSilently(parent, false);
                t.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            }
            else if (parent != null)
            {
                if (worldStays) t.SetPositionAndRotation(srcGo.transform.position, srcGo.transform.rotation);
                t.SetParentSilently(parent, worldStays);
            }
            Engine.Awaken(clone);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, sceneHandle = src.sceneHandle };
            go.SetActiveSilently(src.activeSelf);
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            map[st] = t;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            foreach (Component c in src.components)
                if (!(c is Transform)) map[c] = go.AddComponentSilently(c.GetType());
            for (int i = 0; i < st.childCount; i++)
                CloneTree(st.GetChild(i).gameObject, map).transform.SetParentSilently(t, false);
            return go;
        }

        // Copies the serialized state (public and [SerializeField] fields; every field of the engine's own
        // kinds), pointing references into the cloned tree at their clones.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabledSilently = b.enabled;
            for (Type type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
            {
                bool engineType = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!engineType && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    object v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                    f.SetValue(to, v);
                }
            }
        }
    }

    public class GameObject : Object
    {
        // Every live GameObject in creation order (roots and children).
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        internal int sceneHandle = SceneManager.ActiveHandle;

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            components.Add(new Transform { owner = this, awoken = true });
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any int is stored in this stub, while Unity rejects a layer outside 0 to 31 with an
        /// error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, while Unity throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }
        internal void SetActiveSilently(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = AddComponentSilently(type);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        internal Component AddComponentSilently(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.Add(mb);
            return c;
        }

        public T GetComponent<T>() => (T)(object)FindComponent(typeof(T));
        private Component FindComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive, false);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, results, includeInactive, false);
        }
        private static void Collect<T>(GameObject go, List<T> list, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
                if (c is T t && !c.destroyed)
                {
                    list.Add(t);
                    if (firstOnly) return;
                }
            Transform tr = go.transform;
            for (int i = 0; i < tr.childCount && !(firstOnly && list.Count > 0); i++)
                Collect(tr.GetChild(i).gameObject, list, includeInactive, firstOnly);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Engine.ActiveChanged(this, false);
            _activeSelf = false;
            Transform t = transform;
            while (t.childCount > 0) t.GetChild(t.childCount - 1).gameObject.DestroyNow();
            for (int i = components.Count - 1; i > 0; i--) components[i].DestroyNow();
            t.SetParentSilently(null, false);
            t.Kill();
            All.Remove(this);
            Kill();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        /// <summary>
        /// In this stub an undefined tag simply compares false, where Unity logs an error for it.
        /// </summary>
        public bool CompareTag(string t) => owner.tag == t;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted.");
                return;
            }
            if (this is Behaviour b && b.enabled && awoken && owner.activeInHierarchy) Engine.Send(b, Engine.Msg.OnDisable);
            if (awoken) Engine.Send(this, Engine.Msg.OnDestroy);
            if (this is MonoBehaviour mb) Engine.Remove(mb);
            owner.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledSilently = true;
        public bool enabled
        {
            get => enabledSilently;
            set
            {
                if (enabledSilently == value) return;
                enabledSilently = value;
                if (awoken && !destroyed && owner.activeInHierarchy) Engine.Send(this, value ? Engine.Msg.OnEnable : Engine.Msg.OnDisable);
            }
        }
        public bool isActiveAndEnabled => enabledSilently && !destroyed && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal int order;
        internal int guiDepth;

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!isActiveAndEnabled)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Send(so, Engine.Msg.Awake);
            Engine.Send(so, Engine.Msg.OnEnable);
            return so;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            Engine.Send(this, Engine.Msg.OnDisable);
            Engine.Send(this, Engine.Msg.OnDestroy);
            base.DestroyNow();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public struct LayerMask
    {
        // The project's layer table: Unity's built-in layers, then the layers the game defines.
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            string[] known = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", "Player", "PlayerHitbox",
                "Enemy", "EnemyHitbox", "PickableItem", "Projectile", "AttackHitbox", "IgnoreProjectile", "Player Limits",
                "Companion", "DiggableTerrain", "Interactable", "EquippedTools", "Destructible", "Chest", "PlayerBag", "Shield",
                "UIDamage", "DoorTrigger", "VFXMineImpact", "CharacterSelection", "PostProcessVolume", "HideForLocal" };
            Array.Copy(known, Names, known.Length);
        }

        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }
}
