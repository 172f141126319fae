// Stand-in for the engine's scene and frame loop (lifecycle messages, cloning, destroys); not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class World
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(Object obj, float time)> pendingDestroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // The host's engine loop: frames of 1/60 s.
        public static void Step(float seconds)
        {
            // Every frame advances both clocks by 1/60 s and runs FixedUpdate exactly once, unlike
            // Unity, where the fixed and frame timesteps are separate and FixedUpdate can run zero
            // or several times in a frame. Step(0.1f) rounds 6 frames, and any positive time
            // shorter than half a frame still runs 1.
            int frames = Math.Max(seconds > 0f ? 1 : 0, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < frames; i++) Frame();
        }

        static void Frame()
        {
            Time.deltaTime = Time.fixedDeltaTime = FrameTime;
            Time.time += FrameTime;
            RunStarts();
            Broadcast("FixedUpdate");
            Physics.Simulate(FrameTime);
            RunStarts();
            Broadcast("Update");
            Broadcast("LateUpdate");
            Input.EndFrame();
            foreach (var d in pendingDestroys.ToList())
            {
                if (d.time > Time.time + 1e-4f) continue;
                pendingDestroys.Remove(d);
                if (d.obj) DestroyNow(d.obj);
            }
        }

        // What a new stage does: every live object goes.
        public static void Clear()
        {
            foreach (GameObject go in objects.ToList())
                if (!go.destroyed && go.transform.parent == null && go.inScene) DestroyNow(go);
            pendingDestroys.Clear();
        }

        internal static GameObject NewPrefab(string name) => new GameObject(name, false);

        internal static GameObject ClonePrefab(GameObject original, string name)
        {
            GameObject clone = CloneTree(original, false);
            clone.name = name;
            return clone;
        }

        static IEnumerable<Component> RunningBehaviours() =>
            objects.ToList().Where(o => o.Running).SelectMany(o => o.components.ToList())
                .Where(c => c is Behaviour b && b.enabled && c.awoken && !c.destroyed && c.go.Running);

        internal static IEnumerable<T> LiveComponents<T>() =>
            objects.ToList().Where(o => o.Running).SelectMany(o => o.components.OfType<T>().ToList())
                .Where(c => !((Component)(object)c).destroyed);

        static void RunStarts()
        {
            foreach (Component c in RunningBehaviours().Where(c => !c.started).ToList())
            {
                if (c.started || c.destroyed) continue;
                c.started = true;
                Call(c, "Start");
            }
        }

        static void Broadcast(string message)
        {
            foreach (Component c in RunningBehaviours().Where(c => c.started).ToList())
                if (!c.destroyed && c.go.Running && ((Behaviour)c).enabled) Call(c, message);
        }

        internal static void SendMessage(GameObject go, string method, object arg)
        {
            // A method that no component has is skipped silently, unlike Unity's SendMessage,
            // which by default logs an error when no receiver is found.
            if (!go || !go.Running) return;
            foreach (Component c in go.components.ToList())
                if (c is Behaviour b && b.enabled && c.awoken && !c.destroyed) Call(c, method, arg);
        }

        internal static void Call(object target, string method, params object[] args)
        {
            var key = (target.GetType(), method);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                // Only a message's own signature counts, not a public method of the same name.
                for (Type t = target.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == method && x.GetParameters().Length <= args.Length);
                messages[key] = m;
            }
            if (m == null) return;
            // An exception from a message is rethrown with its own stack trace and ends the rest
            // of the frame, unlike Unity, which logs it and goes on calling the other scripts.
            try { m.Invoke(target, m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        // Awake and OnEnable for a component newly added to, or brought into, the running scene.
        internal static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                Call(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.onEnabled && !c.destroyed) Enable(b);
        }

        internal static void Enable(Behaviour b) { b.onEnabled = true; Call(b, "OnEnable"); }
        internal static void Disable(Behaviour b) { if (!b.onEnabled) return; b.onEnabled = false; Call(b, "OnDisable"); }

        static IEnumerable<GameObject> Tree(GameObject root, bool activeOnly)
        {
            if (activeOnly && !root.activeSelf) yield break;
            yield return root;
            foreach (Transform child in root.transform.children.ToList())
                foreach (GameObject go in Tree(child.gameObject, activeOnly)) yield return go;
        }

        internal static void Activate(GameObject go)
        {
            foreach (GameObject o in Tree(go, true).ToList())
                foreach (Component c in o.components.ToList()) Wake(c);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (GameObject o in Tree(go, false).ToList())
                foreach (Component c in o.components.ToList()) if (c is Behaviour b) Disable(b);
        }

        internal static void ScheduleDestroy(Object obj, float t) => pendingDestroys.Add((obj, Time.time + t));

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                    foreach (Component c in go.components.ToList()) DestroyComponent(c);
                    go.transform.parentTransform?.children.Remove(go.transform);
                    go.destroyed = true;
                    objects.Remove(go);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.go.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && c.go.Running) Disable(b);
            if (c.awoken && c.go.IsLive) Call(c, "OnDestroy");
            c.destroyed = true;
        }

        internal static GameObject Instantiate(GameObject source, Transform parent, Vector3? position, Quaternion? rotation)
        {
            GameObject clone = CloneTree(source, parent == null);
            clone.name = source.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            if (clone.Running) Activate(clone);
            return clone;
        }

        // Builds the copy without messages; the caller decides where it lives.
        static GameObject CloneTree(GameObject source, bool live)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CreateCopies(source, null, map, live);
            foreach (var pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            return root;
        }

        static GameObject CreateCopies(GameObject source, Transform parent, Dictionary<Object, Object> map, bool live)
        {
            var go = new GameObject(source.name, live) { layer = source.layer };
            go.SetActive(source.activeSelf);
            map[source] = go;
            Transform t = go.transform, st = source.transform;
            map[st] = t;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            if (parent != null) { t.parentTransform = parent; parent.children.Add(t); }
            foreach (Component c in source.components.Skip(1).Where(c => !c.destroyed))
            {
                Component copy = go.AddComponentInternal((Component)Activator.CreateInstance(c.GetType()));
                map[c] = copy;
            }
            foreach (Transform child in st.children.ToList()) CreateCopies(child.gameObject, t, map, live);
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> serialised = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] SerialisedFields(Type type, bool all)
        {
            if (serialised.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((all || f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly)
                        list.Add(f);
            return serialised[type] = list.ToArray();
        }

        static readonly object Skip = new object();

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerialisedFields(from.GetType(), from.GetType().IsValueType))
            {
                object v = CopyValue(f.GetValue(from), map);
                if (v != Skip) f.SetValue(to, v);
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object c) ? c : o;
                case string _: case Type _: return v;
                case Array a:
                    Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) { object e = CopyValue(a.GetValue(i), map); if (e != Skip) copy.SetValue(e, i); }
                    return copy;
            }
            Type type = v.GetType();
            if (type.IsPrimitive || type.IsEnum) return v;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object e in (IList)v) { object ce = CopyValue(e, map); list.Add(ce == Skip ? null : ce); }
                return list;
            }
            if (type.IsValueType || type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type))
            {
                object copy = type.IsValueType ? v : Activator.CreateInstance(type);
                if (type.IsValueType && type.Namespace == "UnityEngine") return v;
                CopyFields(v, copy, map);
                return copy;
            }
            return Skip;
        }
    }
}
