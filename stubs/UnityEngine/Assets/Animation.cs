// Stand-in for Unity's UnityEngine (not the real engine): animation assets and an Animator that holds
// its parameter values, the triggers set and the state it plays (one state per clip, on layer 0), calling the
// playing clips' events as their times pass; the clips hold the rest pose, which a humanoid's animator writes
// back on its bones each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54,
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, Fixed, UnscaledTime }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class AnimationEvent
    {
        public float time;
        public string functionName;
        public string stringParameter;
        public Object objectReferenceParameter;
    }

    public class AnimationClip : Object
    {
        /// <summary>Seconds (settable in the stand-in; Unity reads it from the clip's curves).</summary>
        public float length { get; set; }
        public bool humanMotion { get; set; }
        public bool legacy { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    /// <summary>Holds the human bone map: each human bone's transform name in the rig.</summary>
    public class Avatar : Object
    {
        public bool isHuman => HumanBones.Count > 0;
        public bool isValid { get; set; } = true;
        /// <summary>Stand-in: human bone → name of the transform under the Animator.</summary>
        public Dictionary<HumanBodyBones, string> HumanBones { get; set; } = new Dictionary<HumanBodyBones, string>();
    }

    /// <summary>
    /// Stand-in data (Unity builds controllers in its editor): <see cref="Clips"/>, each the motion of a state of
    /// that name on the first layer, the first being the entry state; <see cref="Layers"/>; <see cref="Parameters"/>;
    /// <see cref="TriggerStates"/>, trigger name → state entered when the trigger is set.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] Clips = new AnimationClip[0];
        public string[] Layers = { "Base Layer" };
        public AnimatorControllerParameter[] Parameters = new AnimatorControllerParameter[0];
        public Dictionary<string, string> TriggerStates = new Dictionary<string, string>();

        public virtual AnimationClip[] animationClips => (AnimationClip[])Clips.Clone();
        /// <summary>The controller whose states are played (the base of an override).</summary>
        internal virtual RuntimeAnimatorController States => this;
        /// <summary>The clip played in place of a state's own clip.</summary>
        internal virtual AnimationClip Resolve(AnimationClip clip) => clip;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) => runtimeAnimatorController = controller;

        internal override RuntimeAnimatorController States => runtimeAnimatorController?.States;
        internal override AnimationClip Resolve(AnimationClip clip) =>
            _overrides.TryGetValue(clip, out var over) ? over : runtimeAnimatorController != null ? runtimeAnimatorController.Resolve(clip) : clip;

        /// <summary>The base controller's clips, each replaced by its override.</summary>
        public override AnimationClip[] animationClips =>
            States == null ? new AnimationClip[0] : States.Clips.Select(Resolve).ToArray();

        /// <summary>The clip played for <paramref name="clip"/>; setting null or the clip itself removes the override.</summary>
        public AnimationClip this[AnimationClip clip]
        {
            get => Resolve(clip);
            set
            {
                if (value == null || value == clip) _overrides.Remove(clip);
                else _overrides[clip] = value;
            }
        }

        /// <summary>By the name of the base controller's clip.</summary>
        public AnimationClip this[string name]
        {
            get => this[Original(name)];
            set => this[Original(name)] = value;
        }

        AnimationClip Original(string name) => States?.Clips.FirstOrDefault(c => c != null && c.name == name);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float length { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController _controller;
        Dictionary<string, float> _floats;
        Dictionary<string, bool> _bools;
        List<string> _fired;
        float _speed = 1f, _stamp;
        // Layer 0's state: the state's own clip (null before the entry state), its time, and a cross-fade's target.
        AnimationClip _state, _next, _triggered;
        float _time, _nextTime, _fade, _fadeLeft;
        // The playing clips' events whose times have passed, called at the next update.
        List<AnimationEvent> _events;

        internal static readonly List<Animator> s_all = new List<Animator>();
        Transform[] _bones;
        Vector3[] _restPosition;
        Quaternion[] _restRotation;

        public Animator() => s_all.Add(this);
        internal override void Fresh() { base.Fresh(); s_all.Add(this); }

        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        /// <summary>No playable graphs exist in the stand-in.</summary>
        public bool hasBoundPlayables => false;

        /// <summary>Stand-in: every trigger set, by name, in order.</summary>
        public List<string> TriggersFired => _fired ??= new List<string>();

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set { _controller = value; Restart(); }
        }

        public float speed { get => _speed; set { Advance(); _speed = value; } }

        RuntimeAnimatorController States => _controller?.States;
        public int layerCount => States != null ? States.Layers.Length : 0;
        public string GetLayerName(int layerIndex) => States.Layers[layerIndex];
        public AnimatorControllerParameter[] parameters => States != null ? (AnimatorControllerParameter[])States.Parameters.Clone() : new AnimatorControllerParameter[0];
        public int parameterCount => States != null ? States.Parameters.Length : 0;

        /// <summary>Unity's name hash: the CRC-32 of the UTF-8 name.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return (int)~crc;
        }

        public void SetFloat(string name, float value) => (_floats ??= new Dictionary<string, float>())[name] = value;
        public void SetBool(string name, bool value) => (_bools ??= new Dictionary<string, bool>())[name] = value;

        /// <summary>Records the trigger; if the controller maps it to a state, that state starts at the animator's
        /// next update, as in Unity.</summary>
        public void SetTrigger(string name)
        {
            TriggersFired.Add(name);
            if (States != null && States.TriggerStates.TryGetValue(name, out var state) && Find(StringToHash(state)) is { } clip)
                _triggered = clip;
        }

        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && Find(stateID) != null;

        public bool IsInTransition(int layerIndex) { Advance(); return layerIndex == 0 && _next != null; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Advance();
            return layerIndex == 0 && _state != null ? Info(_state, _time) : default;
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            Advance();
            if (layerIndex != 0 || _state == null) return new AnimatorClipInfo[0];
            return new[] { new AnimatorClipInfo { clip = _controller.Resolve(_state), weight = _next != null ? _fadeLeft / _fade : 1f } };
        }

        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            clips.AddRange(GetCurrentAnimatorClipInfo(layerIndex));
        }

        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            Advance();
            clips.Clear();
            if (layerIndex == 0 && _next != null)
                clips.Add(new AnimatorClipInfo { clip = _controller.Resolve(_next), weight = 1f - _fadeLeft / _fade });
        }

        /// <summary>Bone of the human map, found by name under this animator; null for a generic rig.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            isHuman && avatar.HumanBones.TryGetValue(humanBoneId, out var bone) ? Search(transform, bone) : null;

        static Transform Search(Transform at, string name)
        {
            if (at.name == name) return at;
            for (var i = 0; i < at.childCount; i++)
                if (Search(at.GetChild(i), name) is { } found) return found;
            return null;
        }

        /// <summary>Plays the state at <paramref name="normalizedTime"/>; hash 0 means the current state.</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            Advance();
            var clip = stateNameHash == 0 ? _state : Find(stateNameHash);
            if (clip != null) Enter(clip, normalizedTime * clip.length);
        }

        /// <summary>Cross-fade over a share of the current state's length.</summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration) => CrossFade(StringToHash(stateName), normalizedTransitionDuration);

        public void CrossFade(int stateHashName, float normalizedTransitionDuration)
        {
            Advance();
            CrossFadeInFixedTime(stateHashName, normalizedTransitionDuration * (_state != null ? _state.length : 0f), 0, 0f);
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset)
        {
            Advance();
            var clip = Find(stateHashName);
            if (clip == null) return;
            if (fixedTransitionDuration <= 0f || _state == null) { Enter(clip, fixedTimeOffset); return; }
            _next = clip;
            _nextTime = fixedTimeOffset;
            _fade = _fadeLeft = fixedTransitionDuration;
        }

        /// <summary>Stand-in: run by Frames between Update and LateUpdate; a triggered state starts, the events passed
        /// are called, and the human bones go back to the pose they had on the first run (the clips' pose), as an
        /// animator writes its pose every frame.</summary>
        internal void WritePose()
        {
            if (!isActiveAndEnabled) return;
            StartTriggered();
            Advance();
            CallEvents();
            if (!isHuman || _controller == null) return;
            if (_bones == null)
            {
                _bones = avatar.HumanBones.Keys.Select(GetBoneTransform).Where(b => b != null).ToArray();
                _restPosition = _bones.Select(b => b.localPosition).ToArray();
                _restRotation = _bones.Select(b => b.localRotation).ToArray();
            }
            for (var i = 0; i < _bones.Length; i++)
                if (_bones[i] != null) { _bones[i].localPosition = _restPosition[i]; _bones[i].localRotation = _restRotation[i]; }
        }

        /// <summary>Stand-in: a triggered state starts; run by Frames after the physics step too, as the characters'
        /// animators evaluate with it.</summary>
        internal void StartTriggered()
        {
            if (_triggered == null) return;
            Advance();
            Enter(_triggered, 0f);
            _triggered = null;
        }

        /// <summary>Back to the entry state with every parameter at its default.</summary>
        public void Rebind()
        {
            _floats = null; _bools = null;
            Restart();
        }

        void Restart()
        {
            _state = _next = _triggered = null;
            _events = null;
            _stamp = Time.time;
        }

        // A state is found by its name's hash or by its full path ("Layer.Name").
        AnimationClip Find(int hash) => States?.Clips.FirstOrDefault(c => c != null &&
            (StringToHash(c.name) == hash || StringToHash(States.Layers[0] + "." + c.name) == hash));

        AnimatorStateInfo Info(AnimationClip state, float time)
        {
            var length = _controller.Resolve(state).length;
            return new AnimatorStateInfo
            {
                fullPathHash = StringToHash(States.Layers[0] + "." + state.name),
                shortNameHash = StringToHash(state.name),
                length = length,
                normalizedTime = length > 0f ? time / length : 0f,
            };
        }

        void Enter(AnimationClip state, float time)
        {
            _state = state;
            _time = time;
            _next = null;
        }

        /// <summary>Moves the states on by the game time passed since the last look, at <see cref="speed"/>.
        /// A state other than the entry one goes back to the entry state when its clip has played out.</summary>
        void Advance()
        {
            var dt = (Time.time - _stamp) * _speed;
            _stamp = Time.time;
            var entry = States != null && States.Clips.Length > 0 ? States.Clips[0] : null;
            if (_state == null) { if (entry != null) Enter(entry, 0f); return; }
            if (!isActiveAndEnabled || dt <= 0f) return;
            Passed(_state, _time, _time += dt);
            if (_next != null)
            {
                Passed(_next, _nextTime, _nextTime += dt);
                _fadeLeft -= dt;
                if (_fadeLeft > 0f) return;
                Enter(_next, _nextTime);
            }
            var length = _controller.Resolve(_state).length;
            if (_state != entry && length > 0f && _time >= length) Enter(entry, 0f);
        }

        /// <summary>Keeps the events of the clip the state plays whose times lie in (from, to].</summary>
        void Passed(AnimationClip state, float from, float to)
        {
            foreach (var e in _controller.Resolve(state).events)
                if (e.time > from && e.time <= to) (_events ??= new List<AnimationEvent>()).Add(e);
        }

        /// <summary>Each event calls its function on every MonoBehaviour of this object that has one, with the event
        /// if the function takes it (Unity's SendMessage).</summary>
        void CallEvents()
        {
            if (_events == null || _events.Count == 0) return;
            var events = _events.ToArray();
            _events.Clear();
            foreach (var e in events)
                foreach (var b in GetComponents<MonoBehaviour>())
                {
                    var method = b.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name == e.functionName && m.GetParameters().Length <= 1);
                    if (method == null) continue;
                    try { method.Invoke(b, method.GetParameters().Length == 1 ? new object[] { e } : null); }
                    catch (TargetInvocationException x) { Debug.LogException(x.InnerException ?? x); }
                }
        }
    }
}
