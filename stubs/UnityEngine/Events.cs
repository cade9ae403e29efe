// Stand-in for UnityEngine.Events: UnityEvent and UnityAction with runtime listeners.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Only runtime listeners exist; Unity's events also invoke persistent listeners set in the
    /// Inspector.
    /// </summary>
    public abstract class UnityEventBase
    {
        internal readonly List<System.Delegate> m_calls = new List<System.Delegate>();

        public void RemoveAllListeners() { m_calls.Clear(); }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { m_calls.Add(call); }
        public void RemoveListener(UnityAction call) { m_calls.Remove(call); }

        public void Invoke()
        {
            foreach (UnityAction call in m_calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { m_calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { m_calls.Remove(call); }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_calls.ToArray()) call(arg0);
        }
    }
}
