// Stand-in for the Unity engine: objects, components, the transform hierarchy and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>Takes effect at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) Engine.QueueDestroy(obj);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            // Only behaviours are searched, so a Transform or another plain component is never
            // found by this stub, unlike Unity, which finds any loaded object of the requested
            // type.
            foreach (Behaviour b in Engine.Behaviours)
            {
                if (b is T match && !b.destroyed && b.gameObject.activeInHierarchy) return match;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();
        bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            _components.Add(transform);
            Engine.Roots.Add(this);
            foreach (Type t in components)
            {
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
            }
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            _components.Add(component);
            if (component is Behaviour behaviour)
            {
                Engine.Behaviours.Add(behaviour);
                if (activeInHierarchy) behaviour.Activate();
            }
            return component;
        }

        public T GetComponent<T>() => (T)(object)_components.FirstOrDefault(c => c is T && !c.destroyed);

        public T[] GetComponents<T>() => _components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();

        public static GameObject Find(string name)
        {
            foreach (GameObject root in Engine.Roots.ToList())
            {
                Transform found = FindActive(root.transform, name);
                if (found != null) return found.gameObject;
            }
            return null;
        }

        static Transform FindActive(Transform t, string name)
        {
            if (!t.gameObject.activeSelf || t.gameObject.destroyed) return null;
            if (t.name == name) return t;
            foreach (Transform child in t.children)
            {
                Transform found = FindActive(child, name);
                if (found != null) return found;
            }
            return null;
        }

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy) transform.PropagateActive(activeInHierarchy);
        }

        internal IEnumerable<Component> Components => _components;
    }

    public class Component : Object
    {
        GameObject _gameObject;

        public GameObject gameObject
        {
            get => _gameObject;
            internal set => _gameObject = value;
        }

        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.FindInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool awoken, started;

        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Engine.Call(this, "Awake");
            }
        }

        internal virtual void Deactivate() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in coroutines.ToList()) co.Stop();
        }

        internal override void Deactivate()
        {
            base.Deactivate();
            StopAllCoroutines();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;

        // Layout state; a RectTransform exposes it. A plain Transform keeps the defaults.
        internal Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        internal Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        internal Vector2 pivotValue = new Vector2(0.5f, 0.5f);
        internal Vector2 anchoredPositionValue;
        internal Vector2 sizeDeltaValue = new Vector2(100f, 100f);

        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent => _parent;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored and the local values are kept as they are, so the object
        /// moves with its new parent; Unity, when given true, adjusts the local values so that the
        /// world position stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            bool wasActive = gameObject.activeInHierarchy;
            DetachFromParent();
            _parent = newParent;
            if (_parent != null) _parent.children.Add(this);
            else Engine.Roots.Add(gameObject);
            if (wasActive != gameObject.activeInHierarchy) PropagateActive(gameObject.activeInHierarchy);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part && !c.gameObject.destroyed);
                if (current == null) return null;
            }
            return current;
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetSiblingIndex(int index)
        {
            // A transform without a parent is left where it is, unlike Unity, which also reorders
            // root objects within their scene.
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Mathf.Clamp(index, 0, _parent.children.Count), this);
        }

        internal T FindInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            T own = gameObject.GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in children)
            {
                T found = child.FindInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        internal void PropagateActive(bool active)
        {
            foreach (Behaviour b in gameObject.Components.OfType<Behaviour>().ToList())
            {
                if (active) b.Activate();
                else b.Deactivate();
            }
            foreach (Transform child in children.ToList())
            {
                if (child.gameObject.activeSelf) child.PropagateActive(active);
            }
        }

        internal void DetachFromParent()
        {
            if (_parent != null) _parent.children.Remove(this);
            else Engine.Roots.Remove(gameObject);
        }

        // ---- Geometry: every rect is laid out from its parent's, the root from the screen. ----

        internal Rect ParentRect => _parent != null ? _parent.LocalRect : new Rect(0f, 0f, Engine.ScreenWidth, Engine.ScreenHeight);

        internal Vector2 Size
        {
            get
            {
                Rect p = ParentRect;
                return new Vector2(p.width * (anchorMaxValue.x - anchorMinValue.x) + sizeDeltaValue.x,
                                   p.height * (anchorMaxValue.y - anchorMinValue.y) + sizeDeltaValue.y);
            }
        }

        internal Rect LocalRect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Where this transform's pivot sits in its parent's local space.</summary>
        internal Vector2 PivotInParent
        {
            get
            {
                Rect p = ParentRect;
                Vector2 anchorRef = new Vector2(
                    p.xMin + p.width * Mathf.Lerp(anchorMinValue.x, anchorMaxValue.x, pivotValue.x),
                    p.yMin + p.height * Mathf.Lerp(anchorMinValue.y, anchorMaxValue.y, pivotValue.y));
                return anchorRef + anchoredPositionValue;
            }
        }

        float Angle => localRotation.eulerAngles.z * Mathf.Deg2Rad;

        internal Vector2 LocalToParent(Vector2 p)
        {
            p = new Vector2(p.x * localScale.x, p.y * localScale.y);
            float c = Mathf.Cos(Angle), s = Mathf.Sin(Angle);
            return PivotInParent + new Vector2(p.x * c - p.y * s, p.x * s + p.y * c);
        }

        internal Vector2 ParentToLocal(Vector2 p)
        {
            p -= PivotInParent;
            float c = Mathf.Cos(-Angle), s = Mathf.Sin(-Angle);
            p = new Vector2(p.x * c - p.y * s, p.x * s + p.y * c);
            return new Vector2(p.x / localScale.x, p.y / localScale.y);
        }

        /// <summary>Screen point of a point given in this transform's local space.</summary>
        public Vector2 LocalToScreen(Vector2 p)
        {
            for (Transform t = this; t != null; t = t._parent) p = t.LocalToParent(p);
            return p;
        }

        public Vector2 ScreenToLocal(Vector2 p)
        {
            if (_parent != null) p = _parent.ScreenToLocal(p);
            return ParentToLocal(p);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        public Vector2 anchoredPosition { get => anchoredPositionValue; set => anchoredPositionValue = value; }
        public Vector2 sizeDelta { get => sizeDeltaValue; set => sizeDeltaValue = value; }
        public Rect rect => LocalRect;

        public Vector2 offsetMin
        {
            get => anchoredPositionValue - Vector2.Scale(sizeDeltaValue, pivotValue);
            set
            {
                Vector2 max = offsetMax;
                SetOffsets(value, max);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPositionValue + Vector2.Scale(sizeDeltaValue, Vector2.one - pivotValue);
            set
            {
                Vector2 min = offsetMin;
                SetOffsets(min, value);
            }
        }

        void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDeltaValue = max - min;
            anchoredPositionValue = min + Vector2.Scale(sizeDeltaValue, pivotValue);
        }
    }

    public class Coroutine
    {
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _waitingOn;
        int _resumeFrame;
        float _resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal bool Finished { get; private set; }

        internal void Stop()
        {
            Finished = true;
            _stack.Clear();
            _owner.coroutines.Remove(this);
        }

        internal bool Ready
        {
            get
            {
                if (Finished || Time.frameCount < _resumeFrame) return false;
                switch (_waitingOn)
                {
                    case WaitForSeconds _: return Time.time >= _resumeTime - 1e-5f;
                    case WaitUntil until: return until.predicate();
                    default: return true;
                }
            }
        }

        /// <summary>Runs the routine until its next yield.</summary>
        internal void Step()
        {
            while (!Finished)
            {
                if (_stack.Count == 0)
                {
                    Stop();
                    return;
                }
                IEnumerator top = _stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                    Stop();
                    return;
                }
                if (Finished) return;
                if (!moved)
                {
                    _stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                _waitingOn = current;
                _resumeFrame = Time.frameCount + 1;
                if (current is WaitForSeconds wait) _resumeTime = Time.time + wait.seconds;
                return;
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped, unlike Unity's HeaderAttribute, which keeps it in its header
        /// field.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TextAreaAttribute : Attribute { }
}
