// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour): only the members this project, its example and its tests call. Destroy is
// immediate, and the host drives frames with SendMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // equality is Unity's: a destroyed object equals null
    public class Object
    {
        private static int s_nextId;
        private int _id = ++s_nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => _id;

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object
        {
            // A shallow copy: a cloned GameObject shares the original's component list and runs no
            // Awake, whereas Unity copies every component onto a new object and wakes it.
            var copy = (T)original.MemberwiseClone();
            copy._id = ++s_nextId;
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            obj.OnDestroyed();
            obj.destroyed = true;
        }

        internal virtual void OnDestroyed() { }
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            _components.Add(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => GetComponentsInChildren<T>(true).FirstOrDefault();

        // The stand-in has no transform hierarchy: an object's own components are all it holds.
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            _components.Where(c => c != null).OfType<T>().ToArray();

        public void SendMessage(string methodName)
        {
            // A message no component handles passes silently here; Unity's default SendMessage
            // logs an error.
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.Call(methodName);
        }

        internal void Remove(Component c) => _components.Remove(c);

        // As in Unity, every OnDestroy runs while the object's components are all still there.
        internal override void OnDestroyed()
        {
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.Call("OnDestroy");
            foreach (var c in _components) c.destroyed = true;
            _components.Clear();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroyed() => gameObject.Remove(this);
    }

    public class MonoBehaviour : Component
    {
        // Unity finds message methods by name, whatever their access.
        internal void Call(string methodName)
        {
            for (var t = GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }

        internal override void OnDestroyed()
        {
            Call("OnDestroy");
            base.OnDestroyed();
        }
    }
}
