// Stand-in for UnityEngine's Animator and its controller, avatar, clip and state info: named layers, states and parameters, no poses; not Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object { }
    public class Avatar : Object { }

    public class AnimationClip : Object
    {
        public float length { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public int fullPathHash { get; internal set; }
        public float length { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float speed { get; internal set; }
    }

    public class Animator : Behaviour
    {
        // The controller's shape (kept through Instantiate); a state with `next` moves on to it when it ends.
        [Serializable] internal class StateDef { public string name, next; public float length = 1f; }
        [Serializable] internal class LayerDef { public string name; public float weight; public List<StateDef> states = new List<StateDef>(); }
        [SerializeField] internal List<LayerDef> layerDefs = new List<LayerDef>();

        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public bool applyRootMotion;
        public float speed = 1f;

        // Run-time state, fresh on each copy.
        class Live { public float weight, time; public StateDef state; }
        Live[] live = new Live[0];
        readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();

        internal int AddLayer(string name, float weight) { layerDefs.Add(new LayerDef { name = name, weight = weight }); return layerDefs.Count - 1; }
        internal void AddState(int layer, string name, float length, string next = null) =>
            layerDefs[layer].states.Add(new StateDef { name = name, length = length > 0f ? length : 1f, next = next });

        Live[] Layers
        {
            get
            {
                if (live.Length != layerDefs.Count)
                {
                    var a = new Live[layerDefs.Count];
                    for (int i = 0; i < a.Length; i++)
                        a[i] = i < live.Length ? live[i] : new Live { weight = layerDefs[i].weight, state = layerDefs[i].states.Count > 0 ? layerDefs[i].states[0] : null };
                    live = a;
                }
                return live;
            }
        }

        bool Valid(int layer) => layer >= 0 && layer < layerDefs.Count;

        // FNV-1a over the name's UTF-8 bytes.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) h = (h ^ b) * 16777619;
            return unchecked((int)h);
        }

        public int layerCount => layerDefs.Count;
        public string GetLayerName(int layer) => Valid(layer) ? layerDefs[layer].name : null;
        public int GetLayerIndex(string layerName) => layerDefs.FindIndex(l => l.name == layerName);
        public float GetLayerWeight(int layer) => Valid(layer) ? Layers[layer].weight : 0f;
        public void SetLayerWeight(int layer, float weight) { if (Valid(layer)) Layers[layer].weight = weight; }

        /// <summary>
        /// Any name is accepted, and bools and floats share one table (a bool is stored as 1 or 0),
        /// so GetFloat after SetBool on the same name gives 1, and an unknown name reads as 0;
        /// Unity keeps typed parameters declared by the controller and warns when a name does not
        /// exist.
        /// </summary>
        public void SetFloat(string name, float value) => parameters[name] = value;
        public float GetFloat(string name) => parameters.TryGetValue(name, out var v) ? v : 0f;
        public void SetBool(string name, bool value) => parameters[name] = value ? 1f : 0f;
        public bool GetBool(string name) => GetFloat(name) != 0f;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            GoTo(stateName, layer, float.IsInfinity(normalizedTime) ? 0f : normalizedTime, 0f);

        // Transitions are not blended: the state changes at once (IsInTransition stays false).
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) =>
            GoTo(stateName, layer, 0f, fixedTimeOffset);

        void GoTo(string stateName, int layer, float normalized, float seconds)
        {
            // Layer -1: the first layer that has the state, else the first layer.
            if (layer < 0) { layer = layerDefs.FindIndex(l => l.states.Exists(s => s.name == stateName)); if (layer < 0) layer = 0; }
            if (!Valid(layer)) return; // no controller layers: nothing to play
            var def = layerDefs[layer];
            var state = def.states.Find(s => s.name == stateName);
            if (state == null)
            {
                // A layer built with no state list takes any state name.
                if (def.states.Count > 0) { Debug.LogWarning($"Animator {name}: state '{stateName}' not found on layer '{def.name}'."); return; }
                state = new StateDef { name = stateName };
            }
            var l = Layers[layer];
            l.state = state;
            l.time = normalized + seconds / state.length;
        }

        public bool IsInTransition(int layer) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            if (!Valid(layer) || Layers[layer].state == null) return default;
            var l = Layers[layer];
            string layerName = layerDefs[layer].name;
            return new AnimatorStateInfo
            {
                length = l.state.length, normalizedTime = l.time, speed = speed,
                shortNameHash = StringToHash(l.state.name), fullPathHash = StringToHash(layerName + "." + l.state.name)
            };
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer)
        {
            if (!Valid(layer) || Layers[layer].state == null) return new AnimatorClipInfo[0];
            var s = Layers[layer].state;
            if (!clips.TryGetValue(s.name, out var clip) || clip == null) clips[s.name] = clip = new AnimationClip { name = s.name, length = s.length };
            return new[] { new AnimatorClipInfo { clip = clip, weight = 1f } };
        }

        public void Update(float deltaTime)
        {
            for (int i = 0; i < Layers.Length; i++)
            {
                var l = live[i];
                if (l.state == null) continue;
                l.time += deltaTime * speed / l.state.length;
                if (l.state.next != null && l.time >= 1f)
                {
                    var next = layerDefs[i].states.Find(s => s.name == l.state.next);
                    if (next != null) { l.state = next; l.time = 0f; }
                }
            }
        }

        // The engine advances live, enabled animators once a frame.
        void LateUpdate() => Update(Time.deltaTime);
    }
}
