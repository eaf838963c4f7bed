// Stand-in for the Unity engine: the object model (objects, game objects, components, transforms, behaviours).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    public enum Space { World, Self }
    public enum PrimitiveType { Cube }

    public class Object
    {
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys the object at the end of the frame: until then it is still there and found.</summary>
        public static void Destroy(Object o) => Engine.doomed.Add(o);
        public static void DestroyImmediate(Object o) => Engine.Destroy(o);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only a GameObject original is copied, and the copy is cast back to T, so for a
            // component type the result cannot be the copied component; Unity clones that
            // component's whole GameObject and returns the new component.
            GameObject copy = Engine.Instantiate(original as GameObject, position, rotation);
            return copy as T;
        }

        public static T FindObjectOfType<T>() where T : Object =>
            Engine.ActiveObjects().SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene;
        bool active = true;

        public string tag = "Untagged";
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            Engine.Register(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            Engine.ActiveChanged(this, was);
        }

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            components.Add(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() =>
            Hierarchy().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (Transform child in transform)
                foreach (var g in child.gameObject.Hierarchy()) yield return g;
        }

        /// <summary>
        /// Matches the exact name only; Unity also reads a name containing '/' as a path through
        /// the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.ActiveObjects().FirstOrDefault(g => g.name == name);

        /// <summary>
        /// A tag no active object carries gives an empty array here, where Unity throws for a tag
        /// not defined in its tag settings.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.ActiveObjects().Where(g => g.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // Unity's primitive also gets a MeshFilter; here only a renderer and a box collider
            // are added.
            g.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
            g.AddComponent<BoxCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        GameObject owner;

        internal virtual void Attach(GameObject g) => owner = g;
        internal Component CloneRaw() => (Component)MemberwiseClone();

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.CompareTag(t);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag: setting it calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void Invoke(string methodName, float time) => Engine.Invoke(this, methodName, time);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitingOn;
        internal double resumeAt;
        internal bool done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public class Transform : Component, IEnumerable
    {
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;
        Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent => parentT;
        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);

        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetParent(Transform newParent)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = newParent;
            newParent?.children.Add(this);
            position = pos;
            rotation = rot;
            Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
            localScl = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        public void Rotate(float x, float y, float z, Space relativeTo)
        {
            Quaternion e = Quaternion.Euler(x, y, z);
            rotation = relativeTo == Space.World ? e * rotation : rotation * e;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }
}
