// Stand-in for UnityEngine.Events: UnityEvent with runtime listeners.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Keeps only runtime listeners and calls a snapshot of them on Invoke; persistent listeners
    /// set up in the inspector are not modelled here.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        // A copy made by Instantiate keeps no runtime listeners, as in the engine.
        internal UnityEventBase CloneEmpty() { return (UnityEventBase)System.Activator.CreateInstance(GetType()); }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { m_calls.Add(call); }
        public void RemoveAllListeners() { m_calls.Clear(); }

        public void Invoke()
        {
            foreach (var call in m_calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { m_calls.Add(call); }
        public void RemoveAllListeners() { m_calls.Clear(); }

        public void Invoke(T0 arg0)
        {
            foreach (var call in m_calls.ToArray()) call(arg0);
        }
    }
}
