// Stand-in for the Unity engine (not the engine): game objects, their components and activation.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        private bool activeSelfState = true;
        private Transform ownTransform;

        public GameObject(string name) : this(name, new Type[0])
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            foreach (Type type in components)
            {
                if (typeof(Transform).IsAssignableFrom(type)) transformType = type;
            }
            ownTransform = (Transform)Activator.CreateInstance(transformType, true);
            ownTransform.Attach(this);
            this.components.Add(ownTransform);
            Host.RegisterRoot(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform
        {
            get { return ownTransform; }
        }

        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Unlike Unity, where layer is a public property, this stub keeps it internal.
        /// </summary>
        internal int layer { get; set; }

        public bool activeSelf
        {
            get { return activeSelfState; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfState) return false;
                Transform parent = ownTransform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfState == value) return;
            List<GameObject> before = new List<GameObject>();
            CollectActive(this, before);
            activeSelfState = value;
            if (value)
            {
                List<GameObject> now = new List<GameObject>();
                CollectActive(this, now);
                foreach (GameObject go in now) go.OnBecameActive();
            }
            else
            {
                foreach (GameObject go in before) go.OnBecameInactive();
            }
        }

        private static void CollectActive(GameObject go, List<GameObject> list)
        {
            if (!go.activeInHierarchy) return;
            list.Add(go);
            for (int i = 0; i < go.ownTransform.childCount; i++) CollectActive(go.ownTransform.GetChild(i).gameObject, list);
        }

        internal void OnBecameActive()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b && !c.destroyed && activeInHierarchy) b.Activate();
            }
        }

        internal void OnBecameInactive()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b && !c.destroyed) b.Deactivate();
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (required != null && GetComponent(required) == null) AddComponent(required);
                }
            }
            if (typeof(Transform).IsAssignableFrom(componentType)) return ownTransform;
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            components.Add(component);
            if (component is Behaviour behaviour)
            {
                Host.RegisterBehaviour(behaviour);
                if (activeInHierarchy) behaviour.Activate();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed) return t;
            }
            return default(T);
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            }
            return null;
        }

        internal T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed) result.Add(t);
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>();
            CollectInChildren(this, includeInactive, result);
            return result.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.GetComponents<T>());
            for (int i = 0; i < go.ownTransform.childCount; i++) CollectInChildren(go.ownTransform.GetChild(i).gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = ownTransform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public static GameObject Find(string name)
        {
            string[] path = name.Split('/');
            bool rooted = name.StartsWith("/");
            foreach (GameObject go in Host.AllGameObjects())
            {
                if (!go.activeInHierarchy || go.name != path[path.Length - 1]) continue;
                Transform t = go.transform;
                bool match = true;
                for (int i = path.Length - 2; i >= 0 && match; i--)
                {
                    if (path[i].Length == 0) continue;
                    t = t.parent;
                    match = t != null && t.name == path[i];
                }
                if (match && rooted && t.parent != null) match = false;
                if (match) return go;
            }
            return null;
        }

        internal GameObject CloneHierarchy()
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CloneInto(null, map);
            foreach (Object clone in map.Values)
            {
                if (!(clone is Component component) || clone is Transform) continue;
                foreach (FieldInfo field in AllFields(component.GetType()))
                {
                    // Only fields whose value is itself an Object are pointed at the matching
                    // clone. Unity's instantiation also remaps references held inside serialized
                    // lists and arrays.
                    if (field.GetValue(component) is Object referenced && map.TryGetValue(referenced, out Object mapped)) field.SetValue(component, mapped);
                }
            }
            copy.name = name + "(Clone)";
            copy.transform.SetPositionAndRotation(transform.position, transform.rotation);
            copy.ActivateTree();
            return copy;
        }

        private GameObject CloneInto(Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(name, ownTransform.GetType());
            copy.tag = tag;
            copy.layer = layer;
            copy.activeSelfState = activeSelfState;
            map[this] = copy;
            map[ownTransform] = copy.ownTransform;
            copy.ownTransform.CopyLocalFrom(ownTransform);
            if (parent != null) copy.ownTransform.SetParent(parent, false);
            foreach (Component c in components)
            {
                if (c is Transform || c.destroyed) continue;
                Component clone = (Component)c.CloneObject();
                clone.Attach(copy);
                if (clone is Behaviour b) b.ResetLifecycle();
                copy.components.Add(clone);
                map[c] = clone;
            }
            for (int i = 0; i < ownTransform.childCount; i++) ownTransform.GetChild(i).gameObject.CloneInto(copy.ownTransform, map);
            return copy;
        }

        private void ActivateTree()
        {
            foreach (Component c in components)
            {
                if (c is Behaviour b) Host.RegisterBehaviour(b);
            }
            if (activeInHierarchy) OnBecameActive();
            for (int i = 0; i < ownTransform.childCount; i++) ownTransform.GetChild(i).gameObject.ActivateTree();
        }

        internal static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) OnBecameInactive();
            for (int i = ownTransform.childCount - 1; i >= 0; i--) ownTransform.GetChild(i).gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            ownTransform.DetachFromParent();
            Host.UnregisterRoot(this);
            destroyed = true;
        }

        internal void RemoveComponent(Component component)
        {
            components.Remove(component);
        }
    }
}
