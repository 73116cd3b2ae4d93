// Stand-in for the Unity engine (not the engine): the base object with Unity's destroyed-is-null semantics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        private static int nextInstanceId;
        private int instanceId = ++nextInstanceId;
        private string objectName = string.Empty;
        internal bool destroyed;

        public string name
        {
            get { return this is Component component && !ReferenceEquals(component.gameObject, null) ? component.gameObject.name : objectName; }
            set
            {
                if (this is Component component && !ReferenceEquals(component.gameObject, null)) component.gameObject.name = value;
                else objectName = value ?? string.Empty;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextInstanceId;
            copy.destroyed = false;
            return copy;
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) Host.QueueDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity acts only on root GameObjects here and logs a warning for a child. This stub
            // instead marks the child's root as kept across scene loads.
            if (go != null) go.transform.root.gameObject.keptOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.CloneHierarchy();
            if (original is Component component) return (T)(Object)component.gameObject.CloneHierarchy().GetComponent(component.GetType());
            Object copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            T[] found = FindObjectsByType<T>(FindObjectsSortMode.None);
            return found.Length > 0 ? found[0] : null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> result = new List<T>();
            foreach (GameObject go in Host.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T asT) result.Add(asT);
                foreach (Component c in go.components)
                {
                    if (c is T t && !c.destroyed) result.Add(t);
                }
            }
            if (sortMode == FindObjectsSortMode.InstanceID) result.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return result.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = (T)Activator.CreateInstance(typeof(T), true);
            Behaviour.SendMessageTo(instance, "Awake");
            Behaviour.SendMessageTo(instance, "OnEnable");
            return instance;
        }
    }
}
