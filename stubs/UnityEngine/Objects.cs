// Stand-in for Unity's object model: Object lifetime (deferred Destroy, destroyed objects compare
// equal to null), GameObject, components, the Transform hierarchy and MonoBehaviour messages found
// by name, as the engine documents them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Cube = 3 }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        static readonly List<Object> pending = new List<Object>();
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }

        static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) && !Alive(b)) return true;
            return ReferenceEquals(a, b) && Alive(a);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }
        public override bool Equals(object other) { return other is Object ? this == (Object)other : other == null && !Alive(this); }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        /// <summary>Takes effect at the end of the current frame.</summary>
        public static void Destroy(Object obj) { if (Alive(obj) && !pending.Contains(obj)) pending.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }
        internal static void FlushDestroyed()
        {
            var now = pending.ToArray(); pending.Clear();
            foreach (Object obj in now) DestroyImmediate(obj);
        }
        /// <summary>
        /// The root of the given object's hierarchy is marked as kept, whereas Unity accepts only
        /// root objects and components on them, and warns when given a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.persistent = true;
        }
        /// <summary>
        /// GameObject, Component and Transform keep the base Rebuild, so Instantiate throws for
        /// them here, whereas Unity copies any object, copies a GameObject's whole hierarchy, and
        /// names the copy with a (Clone) suffix.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy.id = ++nextId;
            copy.Rebuild();
            return copy;
        }
        // A shallow copy would share the original's identity and arrays; each type fixes its own.
        internal virtual void Rebuild() { throw new NotSupportedException("Instantiate of " + GetType().Name); }

        public static Object FindObjectOfType(Type type)
        {
            Object[] found = FindObjectsOfType(type);
            return found.Length > 0 ? found[0] : null;
        }
        /// <summary>Active objects' enabled components only, as the engine does.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            // Only components are searched, so FindObjectsOfType(typeof(GameObject)) returns
            // nothing here, whereas Unity returns the active GameObjects and other loaded object
            // types as well.
            var found = new List<Object>();
            foreach (GameObject go in GameObject.all.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (type.IsInstanceOfType(c) && (!(c is Behaviour) || ((Behaviour)c).enabled)) found.Add(c);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        internal int sceneHandle = SceneManagement.SceneManager.handle;
        bool active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public SceneManagement.Scene scene { get { return new SceneManagement.Scene(persistent || transform.root.gameObject.persistent || sceneHandle == SceneManagement.SceneManager.handle); } }
        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Behaviours(true);
            var was = new bool[before.Count];
            for (int i = 0; i < before.Count; i++) was[i] = before[i].isActiveAndEnabled;
            active = value;
            for (int i = 0; i < before.Count; i++) before[i].Changed(was[i]);
        }
        internal List<Behaviour> Behaviours(bool children)
        {
            var list = new List<Behaviour>();
            foreach (Component c in components) if (c is Behaviour) list.Add((Behaviour)c);
            if (children) foreach (Transform child in transform.children) list.AddRange(child.gameObject.Behaviours(true));
            return list;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            var behaviour = component as MonoBehaviour;
            if (behaviour != null && activeInHierarchy) behaviour.Awaken();
            return component;
        }
        public T GetComponent<T>() where T : class { return GetComponent(typeof(T)) as T; }
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (c is T) list.Add(c as T);
            foreach (Transform child in transform.children) child.gameObject.Collect(list, includeInactive);
        }

        /// <summary>Active objects only.</summary>
        public static GameObject Find(string name)
        {
            // The whole name is compared here, whereas Unity also reads a name containing '/' as a
            // path through the hierarchy.
            foreach (GameObject go in all) if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            if (activeInHierarchy) foreach (Behaviour b in Behaviours(false)) if (b.enabled) b.Disabled();
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour) ((MonoBehaviour)c).Destroyed();
            foreach (Component c in components) c.destroyed = true;
            transform.SetParent(null, false);
            all.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        internal override void DestroyNow()
        {
            // Destroying a Transform destroys its whole GameObject here, whereas Unity refuses to
            // destroy a Transform component and logs an error.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            var behaviour = this as Behaviour;
            if (behaviour != null && behaviour.isActiveAndEnabled) behaviour.Disabled();
            if (this is MonoBehaviour) ((MonoBehaviour)this).Destroyed();
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get { return isEnabled; }
            set { if (isEnabled == value) return; bool was = isActiveAndEnabled; isEnabled = value; Changed(was); }
        }
        public bool isActiveAndEnabled { get { return isEnabled && !destroyed && gameObject.activeInHierarchy; } }
        internal void Changed(bool was)
        {
            if (!was && isActiveAndEnabled) Enabled();
            else if (was && !isActiveAndEnabled) Disabled();
        }
        internal virtual void Enabled() { }
        internal virtual void Disabled() { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; private set; }
    }

    /// <summary>Messages are found by name on the script's own type and its bases, private ones too.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal bool awake, started;
        internal int order;

        internal void Awaken()
        {
            if (awake) return;
            awake = true;
            var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(GetType(), typeof(DefaultExecutionOrder));
            order = attribute == null ? 0 : attribute.order;
            live.Add(this);
            Send("Awake");
            if (isActiveAndEnabled) Send("OnEnable");
        }
        internal override void Enabled() { if (!awake) Awaken(); else Send("OnEnable"); }
        internal override void Disabled() { if (awake) Send("OnDisable"); }
        internal void Destroyed() { live.Remove(this); if (awake) Send("OnDestroy"); }

        internal void Send(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try { method.Invoke(this, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    return;
                }
            }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 lossyScale
        {
            get { Vector3 p = parentTransform == null ? Vector3.one : parentTransform.lossyScale; return Vector3.Scale(p, localScale); }
        }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // Nothing here stops a transform from becoming its own parent or the child of one of
            // its descendants, which Unity refuses.
            if (newParent == parentTransform) return;
            Vector3 worldPosition = position, worldScale = lossyScale; Quaternion worldRotation = rotation;
            var behaviours = gameObject.Behaviours(true);
            var was = new bool[behaviours.Count];
            for (int i = 0; i < behaviours.Count; i++) was[i] = behaviours[i].isActiveAndEnabled;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition; rotation = worldRotation;
                Vector3 p = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, p.x), Divide(worldScale.y, p.y), Divide(worldScale.z, p.z));
            }
            for (int i = 0; i < behaviours.Count; i++) behaviours[i].Changed(was[i]);
        }
        static float Divide(float a, float b) { return b == 0 ? 0 : a / b; }
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == ancestor) return true;
            return false;
        }
    }

    /// <summary>
    /// These four attributes drop their arguments, whereas Unity's keep them in public fields
    /// (header, tooltip, min, and min with max).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(bool loaded) { isLoaded = loaded; }
        public bool isLoaded { get; private set; }
    }

    public static class SceneManager
    {
        internal static int handle;
        /// <summary>Unloads every object not kept by DontDestroyOnLoad, then starts the new scene.</summary>
        public static void LoadScene(string sceneName)
        {
            // This acts at once and ignores sceneName, whereas Unity loads the named scene from
            // the build and finishes the load in the next frame rather than inside the call.
            foreach (GameObject go in GameObject.all.ToArray())
                if (go.transform.parent == null && !go.persistent) Object.DestroyImmediate(go);
            handle++;
        }
    }
}
