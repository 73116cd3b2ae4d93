// Stand-in for the Unity engine (not the engine): UnityEvent and UnityAction, the listener lists behind UI callbacks.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Stub of UnityEvent with runtime listeners only, which are snapshotted before each call.
    /// </summary>
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    internal sealed class ListenerList<TCall> where TCall : Delegate
    {
        private readonly List<TCall> calls = new List<TCall>();

        public void Add(TCall call)
        {
            calls.Add(call);
        }

        public void Remove(TCall call)
        {
            calls.RemoveAll(c => c.Equals(call));
        }

        public TCall[] Snapshot()
        {
            return calls.ToArray();
        }
    }

    [Serializable]
    public class UnityEvent
    {
        private readonly ListenerList<UnityAction> listeners = new ListenerList<UnityAction>();

        public UnityEvent()
        {
        }

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            listeners.Remove(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.Snapshot()) call();
        }
    }

    [Serializable]
    public abstract class UnityEvent<T0>
    {
        private readonly ListenerList<UnityAction<T0>> listeners = new ListenerList<UnityAction<T0>>();

        internal UnityEvent()
        {
        }

        public void AddListener(UnityAction<T0> call)
        {
            listeners.Add(call);
        }

        /// <summary>
        /// Internal here, whereas Unity's UnityEvent&lt;T0&gt;.Invoke is public; this generic event
        /// also has no RemoveListener.
        /// </summary>
        internal void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.Snapshot()) call(arg0);
        }
    }
}
