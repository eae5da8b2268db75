// Stand-in for the Android device (Unity's AndroidJavaClass and AndroidJavaObject): nothing is called on a
// device; each call is logged and kept in AndroidJavaObject.calls for a test to read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AndroidJavaObject : IDisposable
    {
        /// <summary>Stand-in only: every call made, as "object.method(arguments)".</summary>
        public static readonly List<string> calls = new List<string>();

        protected readonly string className;

        public AndroidJavaObject(string className) { this.className = className; }

        public T GetStatic<T>(string fieldName)
        {
            Record("get " + fieldName);
            return (T)Activator.CreateInstance(typeof(T), className + "." + fieldName);
        }

        public void Call(string methodName, params object[] args) { Record(methodName + "(" + string.Join(", ", args) + ")"); }
        public void CallStatic(string methodName, params object[] args) { Record(methodName + "(" + string.Join(", ", args) + ")"); }

        private void Record(string call)
        {
            lock (calls) calls.Add(className + "." + call);
            Debug.Log("[device] " + className + "." + call);
        }

        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
