// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour (lifecycle messages, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer;
        internal bool activeSelfField = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public GameObject gameObject => this;
        public bool activeSelf { get => activeSelfField; internal set => activeSelfField = value; }
        public bool activeInHierarchy => activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            ChangeActive(() => activeSelfField = value);
        }

        // Runs a change of the hierarchy and sends OnEnable/OnDisable (and first Awake) where activeInHierarchy changed.
        internal void ChangeActive(Action change)
        {
            bool before = activeInHierarchy;
            change();
            bool after = activeInHierarchy;
            if (before == after) return;
            if (after) Activate(); else Deactivate();
        }
        internal void Activate()
        {
            if (!activeSelfField) return;
            foreach (var c in components.ToList()) if (c) c.Activate();
            foreach (var ch in transform.children.ToList()) ch.gameObject.Activate();
        }
        void Deactivate()
        {
            if (!activeSelfField) return;
            foreach (var c in components.ToList()) c.Deactivate();
            foreach (var ch in transform.children.ToList()) ch.gameObject.Deactivate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.components.OfType<T>());
            foreach (var ch in go.transform.children) Collect(ch.gameObject, list, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.components) if (c is T r) return r;
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToList()) ch.gameObject.DestroyNow();
            foreach (var c in components.ToList()) c.DestroyNow();
            transform.AttachTo(null);
            base.DestroyNow();
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        internal bool awoken, live;
        public GameObject gameObject { get => go; internal set => go = value; }
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        internal virtual bool enabledSelfValue => true;
        internal virtual void Send(string msg) { }
        internal void Activate()
        {
            if (!awoken) { awoken = true; Send("Awake"); if (destroyed) return; }
            if (enabledSelfValue && !live) { live = true; Send("OnEnable"); }
        }
        internal virtual void Deactivate() { if (live) { live = false; Send("OnDisable"); } }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            Deactivate();
            if (awoken) Send("OnDestroy");
            go.components.Remove(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        internal bool enabledSelf = true;
        internal override bool enabledSelfValue => enabledSelf;
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (awoken && !destroyed && go.activeInHierarchy) { if (value) Activate(); else Deactivate(); }
            }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal override void Send(string msg) => Messages.Send(this, msg);
        internal override void Deactivate()
        {
            base.Deactivate();
            if (!go.activeInHierarchy || destroyed) StopAllCoroutines();
        }
        internal override void DestroyNow() { StopAllCoroutines(); base.DestroyNow(); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!go.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            EngineLoop.coroutines.Add(c);
            c.Advance();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in EngineLoop.coroutines) if (c.owner == (object)this && c.stack.Contains(routine)) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in EngineLoop.coroutines) if (c.owner == (object)this) c.done = true; }
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int frame;
        internal float resumeAt;
        internal Coroutine waitFor;

        internal bool Ready => !done && frame < Time.frameCount && Time.time >= resumeAt && (waitFor == null || waitFor.done);

        // Runs the routine up to its next yield; nested IEnumerators run as part of it.
        internal void Advance()
        {
            frame = Time.frameCount; resumeAt = 0f; waitFor = null;
            try
            {
                while (!done && stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    switch (top.Current)
                    {
                        case IEnumerator e: stack.Push(e); continue;
                        case Coroutine c: waitFor = c; return;
                        case WaitForSeconds w: resumeAt = Time.time + w.seconds; return;
                        // Any other yielded value only waits for the next frame here, so objects
                        // Unity treats on their own terms, such as WaitForFixedUpdate or an
                        // AsyncOperation, resume one frame later.
                        default: return;
                    }
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            done = true;
        }
    }
}
