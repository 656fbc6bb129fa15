// Stand-in for UnityEngine.Events (UnityEngine.CoreModule): an event that calls its listeners.
using System;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private Action _listeners;
        public void AddListener(Action call) => _listeners += call;
        public void RemoveListener(Action call) => _listeners -= call;
        public void Invoke() => _listeners?.Invoke();
    }
}
