// Part of the stand-in engine: holders for audio, animation, particles, physics and terrain. They keep the values set and the state read back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // ---------------- audio ----------------
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

    public sealed class AudioClip : Object
    {
        float[] m_Data;
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public bool isReadyToPlay => true;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        /// <summary>
        /// Unlike Unity, which streams a clip by calling the reader callback over and over in
        /// chunks, this stub calls pcmreadercallback only once, on the whole buffer, and ignores
        /// stream and pcmsetpositioncallback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            var c = new AudioClip { name = name, samples = lengthSamples, channels = Math.Max(1, channels), frequency = Math.Max(1, frequency) };
            c.m_Data = new float[Math.Max(0, lengthSamples) * c.channels];
            pcmreadercallback?.Invoke(c.m_Data);
            return c;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) { int j = offsetSamples * channels + i; data[i] = m_Data != null && j < m_Data.Length ? m_Data[j] : 0; }
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (m_Data == null) return false;
            for (int i = 0; i < data.Length && offsetSamples * channels + i < m_Data.Length; i++) m_Data[offsetSamples * channels + i] = data[i];
            return true;
        }
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
    }

    public class AudioSource : Behaviour
    {
        bool m_Playing, m_Paused;
        float m_StartTime, m_Offset;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        [Obsolete] public float pan { get => panStereo; set => panStereo = value; }
        public float spatialBlend { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        float Elapsed => (Time.unscaledTime - m_StartTime) * Math.Abs(pitch) + m_Offset;
        /// <summary>Playing until the clip's length has passed (forever when looping).</summary>
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || m_Paused) return false;
                if (clip == null) return false;
                if (!loop && Elapsed >= clip.length) { m_Playing = false; return false; }
                return true;
            }
        }
        public float time
        {
            get
            {
                if (clip == null || clip.length <= 0) return 0;
                if (!m_Playing) return m_Offset;
                if (m_Paused) return m_Offset;
                float t = Elapsed;
                return loop ? t % clip.length : Math.Min(t, clip.length);
            }
            set { m_Offset = Math.Max(0, value); m_StartTime = Time.unscaledTime; }
        }
        public int timeSamples { get => clip != null ? (int)(time * clip.frequency) : 0; set { if (clip != null) time = (float)value / clip.frequency; } }

        public void Play() { m_Playing = true; m_Paused = false; m_StartTime = Time.unscaledTime; m_Offset = 0; }
        /// <summary>
        /// Unity delays the start by the given number of samples, but here the delay is ignored and
        /// the source starts at once.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { Play(); m_StartTime = Time.unscaledTime + delay; }
        /// <summary>
        /// Unity starts the source at the given dspTime, but here it starts at once.
        /// </summary>
        public void PlayScheduled(double time) => Play();
        public void SetScheduledEndTime(double time) { }
        public void SetScheduledStartTime(double time) { }
        public void Stop() { m_Playing = false; m_Paused = false; m_Offset = 0; }
        public void Pause() { if (m_Playing && !m_Paused) { m_Offset = time; m_Paused = true; } }
        public void UnPause() { if (m_Paused) { m_Paused = false; m_StartTime = Time.unscaledTime; } }
        /// <summary>
        /// Unity plays the clip once over whatever the source is playing, but here nothing plays
        /// and isPlaying does not change.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
        /// <summary>
        /// Unity fills the buffer with the samples being played, but here it is always filled with
        /// zeros.
        /// </summary>
        public void GetOutputData(float[] samples, int channel) { Array.Clear(samples, 0, samples.Length); }
        /// <summary>
        /// Unity fills the buffer with the current spectrum, but here it is always filled with
        /// zeros.
        /// </summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) { Array.Clear(samples, 0, samples.Length); }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => new AnimationCurve();

        internal override void EngineEnabled() { if (playOnAwake && clip != null && !m_Playing) Play(); }
        internal override void EngineDisabled() { Stop(); }
    }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public static void GetOutputData(float[] samples, int channel) { Array.Clear(samples, 0, samples.Length); }
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) { Array.Clear(samples, 0, samples.Length); }
    }

    public class AudioReverbZone : Behaviour { }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000; }
    public class AudioHighPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000; }
    public class AudioEchoFilter : Behaviour { public float delay { get; set; } = 500; public float wetMix { get; set; } = 1; public float dryMix { get; set; } = 1; }
    public class AudioReverbFilter : Behaviour { }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
        public static double dspTime => Time.unscaledTime;
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = 1024; numBuffers = 4; }
    }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public static class Microphone
    {
        public static string[] devices => new string[0];
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) => AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
        public static void End(string deviceName) { }
        public static bool IsRecording(string deviceName) => false;
        public static int GetPosition(string deviceName) => 0;
    }

    // ---------------- animation ----------------
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum QueueMode { CompleteOthers = 0, PlayNow = 2 }
    public enum AnimationBlendMode { Blend = 0, Additive = 1 }
    public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1 }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
        public float time { get; set; }
        public SendMessageOptions messageOptions { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        readonly List<AnimationEvent> m_Events = new List<AnimationEvent>();
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; } = true;
        public bool empty => true;
        public Bounds localBounds { get; set; }
        public AnimationEvent[] events { get => m_Events.ToArray(); set { m_Events.Clear(); m_Events.AddRange(value ?? new AnimationEvent[0]); } }
        public void AddEvent(AnimationEvent evt) => m_Events.Add(evt);
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            if (curve != null && curve.length > 0) length = Math.Max(length, curve[curve.length - 1].time);
        }
        public void ClearCurves() { }
        public void EnsureQuaternionContinuity() { }
        public void SampleAnimation(GameObject go, float time) { }
    }

    public sealed class AnimationState : TrackedReference
    {
        internal Animation m_Owner;
        internal float m_StartTime;
        internal bool m_Playing;
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public float speed { get; set; } = 1f;
        public int layer { get; set; }
        public AnimationBlendMode blendMode { get; set; }
        public float length => clip != null ? clip.length : 0;
        public float time
        {
            get => m_Playing ? (Time.time - m_StartTime) * speed : m_Time;
            set { m_Time = value; m_StartTime = Time.time - (speed != 0 ? value / speed : 0); }
        }
        float m_Time;
        public float normalizedTime { get => length > 0 ? time / length : 0; set => time = value * length; }
        public float normalizedSpeed { get => length > 0 ? speed / length : 0; set => speed = value * length; }
        public void AddMixingTransform(Transform mix) { }
        public void AddMixingTransform(Transform mix, bool recursive) { }
        public void RemoveMixingTransform(Transform mix) { }
        internal bool Finished
        {
            get
            {
                WrapMode mode = wrapMode != WrapMode.Default ? wrapMode : m_Owner.wrapMode;
                return mode != WrapMode.Loop && mode != WrapMode.PingPong && mode != WrapMode.ClampForever && Math.Abs(time) >= length;
            }
        }
    }

    public class TrackedReference
    {
        public static implicit operator bool(TrackedReference exists) => exists != null;
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> m_States = new List<AnimationState>();
        AnimationClip m_Clip;
        public AnimationClip clip { get => m_Clip; set { m_Clip = value; if (value != null && this[value.name] == null) AddClip(value, value.name); } }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public bool animatePhysics { get; set; }
        public AnimationCullingType cullingType { get; set; }
        public Bounds localBounds { get; set; }
        public bool isPlaying => m_States.Any(s => s.m_Playing && !s.Finished);
        public AnimationState this[string name] => m_States.FirstOrDefault(s => s.name == name);
        public int GetClipCount() => m_States.Count;
        public void AddClip(AnimationClip clip, string newName)
        {
            var existing = this[newName];
            if (existing != null) m_States.Remove(existing);
            m_States.Add(new AnimationState { m_Owner = this, clip = clip, name = newName });
        }
        public void AddClip(AnimationClip clip, string newName, int firstFrame, int lastFrame) => AddClip(clip, newName);
        public void AddClip(AnimationClip clip, string newName, int firstFrame, int lastFrame, bool addLoopFrame) => AddClip(clip, newName);
        public void RemoveClip(string clipName) => m_States.RemoveAll(s => s.name == clipName);
        public void RemoveClip(AnimationClip clip) => m_States.RemoveAll(s => s.clip == clip);
        public AnimationClip GetClip(string name) => this[name]?.clip;
        public bool IsPlaying(string name) { var s = this[name]; return s != null && s.m_Playing && !s.Finished; }
        public bool Play() => m_Clip != null ? Play(m_Clip.name) : (m_States.Count > 0 && Play(m_States[0].name));
        public bool Play(PlayMode mode) => Play();
        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);
        public bool Play(string animation, PlayMode mode)
        {
            var s = this[animation];
            if (s == null) { Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!"); return false; }
            foreach (var o in m_States) if (o != s && (mode == PlayMode.StopAll || o.layer == s.layer)) { o.m_Playing = false; o.enabled = false; }
            s.enabled = true; s.m_Playing = true; s.time = 0;
            return true;
        }
        /// <summary>
        /// Unity fades over fadeLength, but every CrossFade and Blend overload here switches at
        /// once through Play, and targetWeight is ignored.
        /// </summary>
        public void CrossFade(string animation) => Play(animation);
        public void CrossFade(string animation, float fadeLength) => Play(animation);
        public void CrossFade(string animation, float fadeLength, PlayMode mode) => Play(animation, mode);
        public void Blend(string animation) => Play(animation);
        public void Blend(string animation, float targetWeight) => Play(animation);
        public void Blend(string animation, float targetWeight, float fadeLength) => Play(animation);
        public AnimationState PlayQueued(string animation) => PlayQueued(animation, QueueMode.CompleteOthers);
        public AnimationState PlayQueued(string animation, QueueMode queue) { Play(animation); return this[animation]; }
        public AnimationState PlayQueued(string animation, QueueMode queue, PlayMode mode) { Play(animation, mode); return this[animation]; }
        public AnimationState CrossFadeQueued(string animation) => PlayQueued(animation);
        public AnimationState CrossFadeQueued(string animation, float fadeLength) => PlayQueued(animation);
        public AnimationState CrossFadeQueued(string animation, float fadeLength, QueueMode queue) => PlayQueued(animation, queue);
        public void Stop() { foreach (var s in m_States) { s.m_Playing = false; s.enabled = false; s.time = 0; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.m_Playing = false; s.enabled = false; s.time = 0; } }
        public void Rewind() { foreach (var s in m_States) s.time = 0; }
        public void Rewind(string name) { var s = this[name]; if (s != null) s.time = 0; }
        public void Sample() { }
        public void SyncLayer(int layer) { }
        public IEnumerator GetEnumerator() => m_States.ToList().GetEnumerator();
        internal override void EngineEnabled() { if (playAutomatically && m_Clip != null && !isPlaying) Play(); }
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public struct AnimatorStateInfo
    {
        internal int m_Name, m_Path; internal float m_NormalizedTime, m_Length, m_Speed; internal bool m_Loop;
        public int fullPathHash => m_Path;
        public int nameHash => m_Path;
        public int shortNameHash => m_Name;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public float speedMultiplier => 1f;
        public int tagHash => 0;
        public bool loop => m_Loop;
        public bool IsName(string name) => Animator.StringToHash(name) == m_Name || Animator.StringToHash(name) == m_Path;
        public bool IsTag(string tag) => false;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> m_Params = new Dictionary<int, object>();
        readonly Dictionary<int, (int state, float start)> m_Layers = new Dictionary<int, (int, float)>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public Avatar avatar { get; set; }
        public bool isInitialized => true;
        public bool hasBoundPlayables => runtimeAnimatorController != null;
        public int layerCount => Math.Max(1, m_Layers.Count);
        /// <summary>
        /// This hash is not the one Unity computes, so an id taken from Unity will not match a name
        /// hashed here.
        /// </summary>
        public static int StringToHash(string name)
        {
            unchecked { int h = 0; foreach (char c in name ?? "") h = h * 31 + c; return h; }
        }
        T Get<T>(int id, T fallback) => m_Params.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public void SetFloat(string name, float value) => m_Params[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_Params[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => Get(StringToHash(name), 0f);
        public float GetFloat(int id) => Get(id, 0f);
        public void SetInteger(string name, int value) => m_Params[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_Params[id] = value;
        public int GetInteger(string name) => Get(StringToHash(name), 0);
        public int GetInteger(int id) => Get(id, 0);
        public void SetBool(string name, bool value) => m_Params[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_Params[id] = value;
        public bool GetBool(string name) => Get(StringToHash(name), false);
        public bool GetBool(int id) => Get(id, false);
        public void SetTrigger(string name) => m_Params[StringToHash(name)] = true;
        public void SetTrigger(int id) => m_Params[id] = true;
        public void ResetTrigger(string name) => m_Params[StringToHash(name)] = false;
        public void ResetTrigger(int id) => m_Params[id] = false;
        public void Play(string stateName) => Play(StringToHash(stateName), -1, 0);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, 0);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer, float normalizedTime) => m_Layers[Math.Max(0, layer)] = (stateNameHash, Time.time - normalizedTime);
        /// <summary>
        /// Unity blends into the state over the given duration, but here the state switches at once
        /// and IsInTransition stays false.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => Play(stateName, layer);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTime) => Play(stateName, layer, normalizedTime);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Play(stateName);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            m_Layers.TryGetValue(layerIndex, out var s);
            return new AnimatorStateInfo { m_Name = s.state, m_Path = s.state, m_Length = 1f, m_Speed = speed, m_NormalizedTime = (Time.time - s.start) * speed };
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public float GetLayerWeight(int layerIndex) => 1f;
        public void SetLayerWeight(int layerIndex, float weight) { }
        /// <summary>
        /// Unity returns -1 for a layer name it does not know, but this stub returns 0 for any
        /// name.
        /// </summary>
        public int GetLayerIndex(string layerName) => 0;
        public string GetLayerName(int layerIndex) => "Base Layer";
        public void Rebind() { m_Params.Clear(); m_Layers.Clear(); }
        public void Update(float deltaTime) { }
        public void StopPlayback() { }
        public void StartPlayback() { }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        // Inverse kinematics targets (kept; no skeleton is solved).
        internal float m_LookAtWeight; internal Vector3 m_LookAtPosition;
        public void SetLookAtWeight(float weight) => m_LookAtWeight = weight;
        public void SetLookAtWeight(float weight, float bodyWeight) => m_LookAtWeight = weight;
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight) => m_LookAtWeight = weight;
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight) => m_LookAtWeight = weight;
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight) => m_LookAtWeight = weight;
        public void SetLookAtPosition(Vector3 lookAtPosition) => m_LookAtPosition = lookAtPosition;
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { }
    }
    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }
    public sealed class Avatar : Object { public bool isValid => true; public bool isHuman => false; }
    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftHand = 17, RightHand = 18 }

    // ---------------- particles ----------------
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float minParticleSize { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
    }

    public sealed partial class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set { constantMax = value; constantMin = value; } }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get => curve; set => curve = value; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curve = max; }
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Curve: return (curve?.Evaluate(time) ?? 0) * curveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves: return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0, curve?.Evaluate(time) ?? 0, lerpFactor) * curveMultiplier;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    default: return constantMax;
                }
            }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set { colorMax = value; colorMin = value; } }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Gradient: return gradientMax?.Evaluate(time) ?? Color.white;
                    case ParticleSystemGradientMode.TwoGradients: return Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    default: return colorMax;
                }
            }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public short minCount { get => (short)count.constantMin; set => count = new MinMaxCurve(value, maxCount); }
            public short maxCount { get => (short)count.constantMax; set => count = new MinMaxCurve(minCount, value); }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public Burst(float time, short count) : this() { this.time = time; this.count = count; }
            public Burst(float time, short minCount, short maxCount) : this() { this.time = time; count = new MinMaxCurve(minCount, maxCount); }
            public Burst(float time, MinMaxCurve count) : this() { this.time = time; this.count = count; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 animatedVelocity => Vector3.zero;
            public Vector3 totalVelocity => velocity;
            public float remainingLifetime { get; set; }
            [Obsolete] public float lifetime { get => remainingLifetime; set => remainingLifetime = value; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            [Obsolete] public Color32 color { get => startColor; set => startColor = value; }
            public float startSize { get; set; }
            [Obsolete] public float size { get => startSize; set => startSize = value; }
            public Vector3 startSize3D { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public Vector3 axisOfRotation { get; set; }
            public uint randomSeed { get; set; }
            [Obsolete] public float randomValue { get; set; }
            public float GetCurrentSize(ParticleSystem system) => startSize;
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
    }

    public sealed partial class ParticleSystem
    {
        // State
        bool m_Playing, m_Paused, m_Emitting;
        float m_Time;
        readonly List<Particle> m_Particles = new List<Particle>();

        // Values shared by the modules.
        internal float m_Duration = 5f, m_StartDelay, m_GravityModifier, m_SimulationSpeed = 1f, m_StartRotation;
        internal bool m_Loop = true, m_PlayOnAwake = true, m_Prewarm;
        internal MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotationCurve = 0f, m_GravityCurve = 0f;
        internal MinMaxGradient m_StartColor = Color.white;
        internal int m_MaxParticles = 1000;
        internal ParticleSystemSimulationSpace m_SimulationSpace;
        internal ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemStopAction m_StopAction;
        internal bool m_EmissionEnabled = true;
        internal MinMaxCurve m_RateOverTime = 10f, m_RateOverDistance = 0f;
        internal readonly List<Burst> m_Bursts = new List<Burst>();
        internal uint m_Seed;
        internal bool m_AutoSeed = true;
        readonly Dictionary<Type, object> m_ModuleState = new Dictionary<Type, object>();
        internal T ModuleState<T>() where T : class, new() { if (!m_ModuleState.TryGetValue(typeof(T), out var o)) m_ModuleState[typeof(T)] = o = new T(); return (T)o; }

        public bool isPlaying => m_Playing && !m_Paused;
        public bool isPaused => m_Paused;
        public bool isStopped => !m_Playing && !m_Paused;
        public bool isEmitting => m_Playing && !m_Paused && m_Emitting;
        public int particleCount => m_Particles.Count;
        public float time { get => m_Time; set => m_Time = Math.Max(0, value); }
        public float totalTime => m_Time;
        public uint randomSeed { get => m_Seed; set => m_Seed = value; }
        public bool useAutoRandomSeed { get => m_AutoSeed; set => m_AutoSeed = value; }
        public bool proceduralSimulationSupported => true;

        // Properties of older engine versions, kept in the same values as the modules.
        [Obsolete] public bool enableEmission { get => m_EmissionEnabled; set => m_EmissionEnabled = value; }
        [Obsolete] public float emissionRate { get => m_RateOverTime.constantMax; set => m_RateOverTime = value; }
        [Obsolete] public float startSpeed { get => m_StartSpeed.constantMax; set => m_StartSpeed = value; }
        [Obsolete] public float startSize { get => m_StartSize.constantMax; set => m_StartSize = value; }
        [Obsolete] public Color startColor { get => m_StartColor.colorMax; set => m_StartColor = value; }
        [Obsolete] public float startRotation { get => m_StartRotationCurve.constantMax; set => m_StartRotationCurve = value; }
        [Obsolete] public float startLifetime { get => m_StartLifetime.constantMax; set => m_StartLifetime = value; }
        [Obsolete] public float startDelay { get => m_StartDelay; set => m_StartDelay = value; }
        [Obsolete] public float gravityModifier { get => m_GravityModifier; set { m_GravityModifier = value; m_GravityCurve = value; } }
        [Obsolete] public int maxParticles { get => m_MaxParticles; set => m_MaxParticles = value; }
        [Obsolete] public ParticleSystemSimulationSpace simulationSpace { get => m_SimulationSpace; set => m_SimulationSpace = value; }
        [Obsolete] public ParticleSystemScalingMode scalingMode { get => m_ScalingMode; set => m_ScalingMode = value; }
        [Obsolete] public float playbackSpeed { get => m_SimulationSpeed; set => m_SimulationSpeed = value; }
        [Obsolete] public bool loop { get => m_Loop; set => m_Loop = value; }
        [Obsolete] public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public float duration => m_Duration;

        IEnumerable<ParticleSystem> WithChildren(bool withChildren) =>
            withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in WithChildren(withChildren)) { if (!p.m_Paused) p.m_Time = 0; p.m_Playing = true; p.m_Paused = false; p.m_Emitting = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in WithChildren(withChildren))
            {
                p.m_Emitting = false; p.m_Paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear || p.m_Particles.Count == 0) { p.m_Particles.Clear(); p.m_Playing = false; p.m_Time = 0; }
            }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var p in WithChildren(withChildren)) if (p.m_Playing) p.m_Paused = true; }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in WithChildren(withChildren)) p.m_Particles.Clear(); }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => WithChildren(withChildren).Any(p => (p.m_Playing && (p.m_Emitting && (p.m_Loop || p.m_Time < p.m_Duration))) || p.m_Particles.Count > 0);
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var p in WithChildren(withChildren))
            {
                if (restart) { p.m_Particles.Clear(); p.m_Time = 0; }
                p.m_Playing = true; p.m_Paused = true; p.m_Emitting = true;
                p.Step(t);
            }
        }
        /// <summary>
        /// Unity places and aims new particles by the shape module, but here each particle starts
        /// at the origin or the transform, with a random direction on the unit sphere. The shape
        /// settings are stored but never read.
        /// </summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
            {
                float r = Random.value;
                m_Particles.Add(new Particle
                {
                    position = m_SimulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    velocity = Random.onUnitSphere * m_StartSpeed.Evaluate(0, r),
                    startLifetime = m_StartLifetime.Evaluate(0, r),
                    remainingLifetime = m_StartLifetime.Evaluate(0, r),
                    startSize = m_StartSize.Evaluate(0, r),
                    startColor = m_StartColor.Evaluate(0, r),
                    randomSeed = (uint)Random.Range(0, int.MaxValue),
                });
            }
        }
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
                m_Particles.Add(new Particle
                {
                    position = emitParams.position, velocity = emitParams.velocity,
                    startLifetime = emitParams.startLifetime > 0 ? emitParams.startLifetime : m_StartLifetime.constantMax,
                    remainingLifetime = emitParams.startLifetime > 0 ? emitParams.startLifetime : m_StartLifetime.constantMax,
                    startSize = emitParams.startSize > 0 ? emitParams.startSize : m_StartSize.constantMax,
                    startColor = emitParams.startColor,
                });
        }
        [Obsolete] public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color) =>
            Emit(new EmitParams { position = position, velocity = velocity, startSize = size, startLifetime = lifetime, startColor = color }, 1);
        public int GetParticles(Particle[] particles) { int n = Math.Min(particles.Length, m_Particles.Count); m_Particles.CopyTo(0, particles, 0, n); return n; }
        /// <summary>
        /// Unity copies at most size particles, but here size is ignored and the copy is limited
        /// only by the array length.
        /// </summary>
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles);
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size) { m_Particles.Clear(); m_Particles.AddRange(particles.Take(Math.Min(size, particles.Length))); }

        float m_EmitDebt;
        /// <summary>Advances the system: ages particles, moves them, emits at the rate over time.</summary>
        internal void Step(float dt)
        {
            if (!m_Playing || dt <= 0) return;
            dt *= m_SimulationSpeed;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                var p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0) { m_Particles.RemoveAt(i); continue; }
                p.velocity += Physics.gravity * m_GravityModifier * dt;
                p.position += p.velocity * dt;
                m_Particles[i] = p;
            }
            float before = m_Time;
            m_Time += dt;
            if (m_Emitting && m_EmissionEnabled && m_Time >= m_StartDelay)
            {
                if (!m_Loop && m_Time - m_StartDelay > m_Duration) m_Emitting = false;
                else
                {
                    m_EmitDebt += m_RateOverTime.Evaluate(m_Duration > 0 ? ((m_Time - m_StartDelay) % m_Duration) / m_Duration : 0) * dt;
                    int n = (int)m_EmitDebt; m_EmitDebt -= n;
                    if (n > 0) Emit(n);
                    foreach (var b in m_Bursts)
                    {
                        float local = m_Duration > 0 ? (before - m_StartDelay) % m_Duration : 0;
                        if (local <= b.time && local + dt > b.time) Emit((int)b.count.Evaluate(0, Random.value));
                    }
                }
            }
            if (!m_Emitting && m_Particles.Count == 0 && m_Playing && !m_Paused)
            {
                m_Playing = false;
                if (m_StopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
                else if (m_StopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
            }
        }
        internal static void StepAll(float dt)
        {
            foreach (ParticleSystem p in Runtime.FindObjects(typeof(ParticleSystem), false).ToList())
                if (!p.m_Paused) p.Step(dt);
        }
        internal override void EngineEnabled() { if (m_PlayOnAwake && !m_Playing) Play(false); }

        // Modules: views onto the system's values, as in the engine.
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public TrailModule trails => new TrailModule(this);

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool prewarm { get => s.m_Prewarm; set => s.m_Prewarm = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public MinMaxCurve startDelay { get => s.m_StartDelay; set => s.m_StartDelay = value.constantMax; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public float startLifetimeMultiplier { get => s.m_StartLifetime.constantMax; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public float startSpeedMultiplier { get => s.m_StartSpeed.constantMax; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public float startSizeMultiplier { get => s.m_StartSize.constantMax; set => s.m_StartSize = value; }
            public MinMaxCurve startRotation { get => s.m_StartRotationCurve; set => s.m_StartRotationCurve = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityCurve; set { s.m_GravityCurve = value; s.m_GravityModifier = value.constantMax; } }
            public float gravityModifierMultiplier { get => s.m_GravityModifier; set { s.m_GravityModifier = value; s.m_GravityCurve = value; } }
            public float simulationSpeed { get => s.m_SimulationSpeed; set => s.m_SimulationSpeed = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_ScalingMode; set => s.m_ScalingMode = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
            public ParticleSystemStopAction stopAction { get => s.m_StopAction; set => s.m_StopAction = value; }
            public Transform customSimulationSpace { get; set; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.m_RateOverTime.constantMax; set => s.m_RateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.m_RateOverDistance; set => s.m_RateOverDistance = value; }
            [Obsolete] public MinMaxCurve rate { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
            public int burstCount { get => s.m_Bursts.Count; set { while (s.m_Bursts.Count > value) s.m_Bursts.RemoveAt(s.m_Bursts.Count - 1); while (s.m_Bursts.Count < value) s.m_Bursts.Add(default); } }
            public void SetBursts(Burst[] bursts) { s.m_Bursts.Clear(); s.m_Bursts.AddRange(bursts); }
            public void SetBursts(Burst[] bursts, int size) { s.m_Bursts.Clear(); s.m_Bursts.AddRange(bursts.Take(size)); }
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, s.m_Bursts.Count); s.m_Bursts.CopyTo(0, bursts, 0, n); return n; }
            public void SetBurst(int index, Burst burst) => s.m_Bursts[index] = burst;
            public Burst GetBurst(int index) => s.m_Bursts[index];
        }

        internal class ShapeState { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1, angle = 25, arc = 360, radiusThickness = 1; public Vector3 scale = Vector3.one, position, rotation; public Mesh mesh; public bool randomDirection; }
        public struct ShapeModule
        {
            readonly ShapeState st;
            internal ShapeModule(ParticleSystem s) { st = s.ModuleState<ShapeState>(); }
            public bool enabled { get => st.enabled; set => st.enabled = value; }
            public ParticleSystemShapeType shapeType { get => st.shapeType; set => st.shapeType = value; }
            public float radius { get => st.radius; set => st.radius = value; }
            public float radiusThickness { get => st.radiusThickness; set => st.radiusThickness = value; }
            public float angle { get => st.angle; set => st.angle = value; }
            public float arc { get => st.arc; set => st.arc = value; }
            public Vector3 scale { get => st.scale; set => st.scale = value; }
            public Vector3 position { get => st.position; set => st.position = value; }
            public Vector3 rotation { get => st.rotation; set => st.rotation = value; }
            [Obsolete] public Vector3 box { get => st.scale; set => st.scale = value; }
            public Mesh mesh { get => st.mesh; set => st.mesh = value; }
            [Obsolete] public bool randomDirection { get => st.randomDirection; set => st.randomDirection = value; }
        }

        internal class ColorState { public bool enabled; public MinMaxGradient color = Color.white; }
        public struct ColorOverLifetimeModule
        {
            readonly ColorState st;
            internal ColorOverLifetimeModule(ParticleSystem s) { st = s.ModuleState<ColorState>(); }
            public bool enabled { get => st.enabled; set => st.enabled = value; }
            public MinMaxGradient color { get => st.color; set => st.color = value; }
        }

        internal class SizeState { public bool enabled, separateAxes; public MinMaxCurve size = 1f, x = 1f, y = 1f, z = 1f; public float sizeMultiplier = 1; }
        public struct SizeOverLifetimeModule
        {
            readonly SizeState st;
            internal SizeOverLifetimeModule(ParticleSystem s) { st = s.ModuleState<SizeState>(); }
            public bool enabled { get => st.enabled; set => st.enabled = value; }
            public MinMaxCurve size { get => st.size; set => st.size = value; }
            public float sizeMultiplier { get => st.sizeMultiplier; set => st.sizeMultiplier = value; }
            public bool separateAxes { get => st.separateAxes; set => st.separateAxes = value; }
            public MinMaxCurve x { get => st.x; set => st.x = value; }
            public MinMaxCurve y { get => st.y; set => st.y = value; }
            public MinMaxCurve z { get => st.z; set => st.z = value; }
        }

        internal class VelocityState { public bool enabled; public MinMaxCurve x = 0f, y = 0f, z = 0f, speedModifier = 1f; public ParticleSystemSimulationSpace space; }
        public struct VelocityOverLifetimeModule
        {
            readonly VelocityState st;
            internal VelocityOverLifetimeModule(ParticleSystem s) { st = s.ModuleState<VelocityState>(); }
            public bool enabled { get => st.enabled; set => st.enabled = value; }
            public MinMaxCurve x { get => st.x; set => st.x = value; }
            public MinMaxCurve y { get => st.y; set => st.y = value; }
            public MinMaxCurve z { get => st.z; set => st.z = value; }
            public MinMaxCurve speedModifier { get => st.speedModifier; set => st.speedModifier = value; }
            public ParticleSystemSimulationSpace space { get => st.space; set => st.space = value; }
        }

        internal class RotationState { public bool enabled, separateAxes; public MinMaxCurve x = 0f, y = 0f, z = 0f; }
        public struct RotationOverLifetimeModule
        {
            readonly RotationState st;
            internal RotationOverLifetimeModule(ParticleSystem s) { st = s.ModuleState<RotationState>(); }
            public bool enabled { get => st.enabled; set => st.enabled = value; }
            public bool separateAxes { get => st.separateAxes; set => st.separateAxes = value; }
            public MinMaxCurve x { get => st.x; set => st.x = value; }
            public MinMaxCurve y { get => st.y; set => st.y = value; }
            public MinMaxCurve z { get => st.z; set => st.z = value; }
        }

        internal class NoiseState { public bool enabled; public MinMaxCurve strength = 1f; public float frequency = 0.5f, scrollSpeedMultiplier; }
        public struct NoiseModule
        {
            readonly NoiseState st;
            internal NoiseModule(ParticleSystem s) { st = s.ModuleState<NoiseState>(); }
            public bool enabled { get => st.enabled; set => st.enabled = value; }
            public MinMaxCurve strength { get => st.strength; set => st.strength = value; }
            public float frequency { get => st.frequency; set => st.frequency = value; }
        }

        internal class SheetState { public bool enabled; public int numTilesX = 1, numTilesY = 1; public MinMaxCurve frameOverTime = 0f; }
        public struct TextureSheetAnimationModule
        {
            readonly SheetState st;
            internal TextureSheetAnimationModule(ParticleSystem s) { st = s.ModuleState<SheetState>(); }
            public bool enabled { get => st.enabled; set => st.enabled = value; }
            public int numTilesX { get => st.numTilesX; set => st.numTilesX = value; }
            public int numTilesY { get => st.numTilesY; set => st.numTilesY = value; }
            public MinMaxCurve frameOverTime { get => st.frameOverTime; set => st.frameOverTime = value; }
        }

        internal class TrailState { public bool enabled; public MinMaxCurve lifetime = 1f; public float ratio = 1; }
        public struct TrailModule
        {
            readonly TrailState st;
            internal TrailModule(ParticleSystem s) { st = s.ModuleState<TrailState>(); }
            public bool enabled { get => st.enabled; set => st.enabled = value; }
            public MinMaxCurve lifetime { get => st.lifetime; set => st.lifetime = value; }
            public float ratio { get => st.ratio; set => st.ratio = value; }
        }
    }

    // ---------------- physics ----------------
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum PhysicMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public float sleepThreshold { get; set; } = 0.005f;
        bool m_Sleeping;
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: velocity += force / mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                default: velocity += force; break;
            }
        }
        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z));
        public void AddForce(float x, float y, float z, ForceMode mode) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 force) => AddForce(transform.TransformDirection(force));
        public void AddRelativeForce(Vector3 force, ForceMode mode) => AddForce(transform.TransformDirection(force), mode);
        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);
        public void AddTorque(Vector3 torque, ForceMode mode) { if (!isKinematic) angularVelocity += mode == ForceMode.Force ? torque / mass * Time.fixedDeltaTime : torque; }
        public void AddRelativeTorque(Vector3 torque) => AddTorque(transform.TransformDirection(torque));
        public void AddRelativeTorque(Vector3 torque, ForceMode mode) => AddTorque(transform.TransformDirection(torque), mode);
        /// <summary>
        /// Unity also adds torque when the point is off the centre of mass, but here position is
        /// ignored and only linear velocity changes.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForce(force);
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) => AddForce(force, mode);
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius) => AddExplosionForce(explosionForce, explosionPosition, explosionRadius, 0, ForceMode.Force);
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier) => AddExplosionForce(explosionForce, explosionPosition, explosionRadius, upwardsModifier, ForceMode.Force);
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
        {
            Vector3 d = position - explosionPosition;
            float dist = d.magnitude;
            if (explosionRadius > 0 && dist > explosionRadius) return;
            float falloff = explosionRadius > 0 ? 1 - dist / explosionRadius : 1;
            AddForce(d.normalized * explosionForce * falloff + Vector3.up * upwardsModifier, mode);
        }
        /// <summary>
        /// Unity adds the spin of the body at that point, but here angular velocity is ignored and
        /// every point gets the body's velocity.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity;
        public void Sleep() => m_Sleeping = true;
        public void WakeUp() => m_Sleeping = false;
        public bool IsSleeping() => m_Sleeping;

        /// <summary>Moves the body by its velocity each physics step (gravity and drag), without collisions.</summary>
        internal void Step(float dt)
        {
            if (isKinematic || m_Sleeping) return;
            if (useGravity) velocity += Physics.gravity * dt;
            velocity *= 1f / (1f + drag * dt);
            angularVelocity *= 1f / (1f + angularDrag * dt);
            transform.position += velocity * dt;
            if (!freezeRotation && angularVelocity.sqrMagnitude > 0)
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * Mathf.Rad2Deg * dt, angularVelocity.normalized) * transform.rotation;
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float gravityScale { get; set; } = 1f;
        public bool isKinematic { get; set; }
        /// <summary>
        /// Unity divides the force by the body's mass, but this stub has no mass and adds force *
        /// fixedDeltaTime directly.
        /// </summary>
        public void AddForce(Vector2 force) => velocity += force * Time.fixedDeltaTime;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds;
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                Vector3 e = lb.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        /// <summary>
        /// Unity hits the collider's real shape and returns its surface normal. Here the hit is
        /// taken on the world bounding box and the normal is always the reverse of the ray
        /// direction.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!bounds.IntersectRay(ray, out float d) || d > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(d), distance = d, normal = -ray.direction, m_Collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds
        {
            get { var s = Vector3.one * radius * 2; s[direction] = Math.Max(height, radius * 2); return new Bounds(center, s); }
        }
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }
    public class WheelCollider : Collider { public float radius { get; set; } = 0.5f; public float motorTorque { get; set; } public float brakeTorque { get; set; } public float steerAngle { get; set; } }

    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool detectCollisions { get; set; } = true;
        public bool enableOverlapRecovery { get; set; } = true;
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        internal override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2, height, radius * 2));
        /// <summary>
        /// Unity stops the move against any collider, but here the only obstacle is the world plane
        /// y = 0 or the active terrain. Sides and Above are never set.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 before = transform.position;
            Vector3 target = before + motion;
            // Ground is the plane y = 0 of the world, or terrain where there is one.
            float ground = Terrain.activeTerrain != null ? Terrain.activeTerrain.SampleHeight(target) + Terrain.activeTerrain.transform.position.y : 0f;
            float bottom = target.y + center.y - height / 2;
            collisionFlags = CollisionFlags.None;
            if (bottom <= ground) { target.y += ground - bottom; collisionFlags |= CollisionFlags.Below; }
            isGrounded = (collisionFlags & CollisionFlags.Below) != 0;
            transform.position = target;
            velocity = Time.deltaTime > 0 ? (target - before) / Time.deltaTime : Vector3.zero;
            return collisionFlags;
        }
        public bool SimpleMove(Vector3 speed)
        {
            Move((speed + Physics.gravity) * Time.deltaTime);
            return isGrounded;
        }
    }

    public class Collider2D : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        /// <summary>
        /// Unity derives bounds from the collider's size, radius and offset, but here it is always
        /// a unit box at the transform position.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public bool OverlapPoint(Vector2 point) => bounds.Contains(point);
    }
    public class BoxCollider2D : Collider2D { public Vector2 size { get; set; } = Vector2.one; }
    public class CircleCollider2D : Collider2D { public float radius { get; set; } = 0.5f; }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
        public float separation { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] m_Contacts = new ContactPoint[0];
        public Vector3 relativeVelocity { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public ContactPoint[] contacts => m_Contacts;
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
        public Vector3 impulse => Vector3.zero;
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public int triangleIndex => -1;
        public Vector2 textureCoord => Vector2.zero;
        public Vector2 textureCoord2 => Vector2.zero;
        public Vector2 lightmapCoord => Vector2.zero;
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public struct RaycastHit2D
    {
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public Collider2D collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    /// <summary>Queries against the colliders' world bounds (boxes); bodies move by their velocity.</summary>
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSimulation { get; set; } = true;
        public static float bounceThreshold { get; set; } = 2f;
        public static int defaultSolverIterations { get; set; } = 6;

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q) =>
            Runtime.FindObjects(typeof(Collider), false).Cast<Collider>()
                .Where(c => c.enabled && ((1 << c.gameObject.layer) & layerMask) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)));

        public static bool Raycast(Vector3 origin, Vector3 direction) => Raycast(new Ray(origin, direction), out _, Mathf.Infinity, DefaultRaycastLayers);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(new Ray(origin, direction), out _, maxDistance, DefaultRaycastLayers);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(new Ray(origin, direction), out hitInfo, Mathf.Infinity, DefaultRaycastLayers);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, DefaultRaycastLayers);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);
        public static bool Raycast(Ray ray) => Raycast(ray, out _, Mathf.Infinity, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, float maxDistance) => Raycast(ray, out _, maxDistance, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, float maxDistance, int layerMask) => Raycast(ray, out _, maxDistance, layerMask);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, Mathf.Infinity, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, q);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
        public static RaycastHit[] RaycastAll(Ray ray) => RaycastAll(ray, Mathf.Infinity, DefaultRaycastLayers);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => RaycastAll(ray, maxDistance, DefaultRaycastLayers);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => RaycastAll(ray, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, q))
                if (c.Raycast(ray, out var hit, maxDistance)) list.Add(hit);
            return list.ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction) => RaycastAll(new Ray(origin, direction));
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => RaycastAll(new Ray(origin, direction), maxDistance);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => RaycastAll(new Ray(origin, direction), maxDistance, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end) => Raycast(start, end - start, (end - start).magnitude);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) => Raycast(start, end - start, out hitInfo, (end - start).magnitude);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Raycast(start, end - start, (end - start).magnitude, layerMask);
        /// <summary>
        /// Unity sweeps a sphere of the given radius, but both SphereCast overloads ignore radius
        /// and cast a thin ray.
        /// </summary>
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance) => Raycast(ray, out hitInfo, maxDistance);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(origin, direction, out hitInfo, maxDistance);
        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Colliders(layerMask, q).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => Colliders(AllLayers, QueryTriggerInteraction.UseGlobal).Where(c => c.bounds.Intersects(new Bounds(center, halfExtents * 2))).ToArray();
        public static bool CheckSphere(Vector3 position, float radius) => OverlapSphere(position, radius).Length > 0;
        /// <summary>
        /// Unity stops the pair (or the two layers) from colliding, but these calls have no effect
        /// and GetIgnoreLayerCollision always returns false.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b) { }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore) { }
        public static void IgnoreLayerCollision(int layer1, int layer2) { }
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore) { }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
        public static void Simulate(float step) => StepAll(step);

        internal static void StepAll(float dt)
        {
            foreach (Rigidbody rb in Runtime.FindObjects(typeof(Rigidbody), false).ToList()) rb.Step(dt);
            Triggers();
            Physics2D.Triggers();
        }

        static HashSet<(Collider, Collider)> s_Touching = new HashSet<(Collider, Collider)>();

        /// <summary>OnTriggerEnter(other) to both objects when a trigger starts to overlap another collider and one of them has a Rigidbody.</summary>
        static void Triggers()
        {
            // Unity also sends OnTriggerStay and OnTriggerExit, but this stub sends only
            // OnTriggerEnter and never sends OnCollision messages.
            var all = Colliders(AllLayers, QueryTriggerInteraction.Collide).Where(c => c.gameObject.activeInHierarchy).ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    Collider a = all[i], b = all[j];
                    if (a.gameObject == b.gameObject || !(a.isTrigger || b.isTrigger) || (a.attachedRigidbody == null && b.attachedRigidbody == null) || !a.bounds.Intersects(b.bounds)) continue;
                    now.Add((a, b));
                    if (s_Touching.Contains((a, b))) continue;
                    Runtime.SendMessageTo(a.gameObject, "OnTriggerEnter", b);
                    Runtime.SendMessageTo(b.gameObject, "OnTriggerEnter", a);
                }
            s_Touching = now;
        }
    }

    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0, -9.81f);
        /// <summary>
        /// Unity casts against the 2D colliders, but both overloads return a default hit, which
        /// converts to false.
        /// </summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) => default;
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance) => default;
        public static Collider2D OverlapPoint(Vector2 point) => Runtime.FindObjects(typeof(Collider2D), false).Cast<Collider2D>().FirstOrDefault(c => c.OverlapPoint(point));

        static HashSet<(Collider2D, Collider2D)> s_Touching = new HashSet<(Collider2D, Collider2D)>();

        /// <summary>OnTriggerEnter2D(other) to both objects when a trigger starts to overlap another collider in x and y and one of them has a Rigidbody2D.</summary>
        internal static void Triggers()
        {
            var all = Runtime.FindObjects(typeof(Collider2D), false).Cast<Collider2D>().Where(c => c.enabled && c.gameObject.activeInHierarchy).ToList();
            var now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    Collider2D a = all[i], b = all[j];
                    Bounds ab = a.bounds, bb = b.bounds;
                    if (a.gameObject == b.gameObject || !(a.isTrigger || b.isTrigger) || (a.attachedRigidbody == null && b.attachedRigidbody == null)
                        || ab.min.x > bb.max.x || bb.min.x > ab.max.x || ab.min.y > bb.max.y || bb.min.y > ab.max.y) continue;
                    now.Add((a, b));
                    if (s_Touching.Contains((a, b))) continue;
                    Runtime.SendMessageTo(a.gameObject, "OnTriggerEnter2D", b);
                    Runtime.SendMessageTo(b.gameObject, "OnTriggerEnter2D", a);
                }
            s_Touching = now;
        }
    }

    // ---------------- terrain ----------------
    public sealed class TerrainData : Object
    {
        float[,] m_Heights = new float[33, 33];
        public int heightmapResolution { get => m_Heights.GetLength(0); set => m_Heights = new float[value, value]; }
        public int heightmapWidth => m_Heights.GetLength(1);
        public int heightmapHeight => m_Heights.GetLength(0);
        public Vector3 size { get; set; } = new Vector3(1000, 600, 1000);
        public Vector3 heightmapScale => new Vector3(size.x / Math.Max(1, heightmapWidth - 1), size.y, size.z / Math.Max(1, heightmapHeight - 1));
        public int alphamapResolution { get; set; } = 512;
        public int alphamapLayers => 1;
        public int detailResolution { get; set; } = 1024;
        public float wavingGrassStrength { get; set; } = 0.5f;
        public float wavingGrassAmount { get; set; } = 0.5f;
        public float wavingGrassSpeed { get; set; } = 0.5f;
        public Color wavingGrassTint { get; set; } = Color.white;
        public TreeInstance[] treeInstances { get; set; } = new TreeInstance[0];
        public int treeInstanceCount => treeInstances.Length;
        public TreePrototype[] treePrototypes { get; set; } = new TreePrototype[0];
        public DetailPrototype[] detailPrototypes { get; set; } = new DetailPrototype[0];
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var r = new float[height, width];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) r[y, x] = m_Heights[yBase + y, xBase + x];
            return r;
        }
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++) for (int x = 0; x < heights.GetLength(1); x++)
                if (yBase + y < heightmapHeight && xBase + x < heightmapWidth) m_Heights[yBase + y, xBase + x] = heights[y, x];
        }
        public float GetHeight(int x, int y) => m_Heights[Mathf.Clamp(y, 0, heightmapHeight - 1), Mathf.Clamp(x, 0, heightmapWidth - 1)] * size.y;
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = x * (heightmapWidth - 1), fy = y * (heightmapHeight - 1);
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            float a = Mathf.Lerp(GetHeight(x0, y0), GetHeight(x0 + 1, y0), tx), b = Mathf.Lerp(GetHeight(x0, y0 + 1), GetHeight(x0 + 1, y0 + 1), tx);
            return Mathf.Lerp(a, b, ty);
        }
        /// <summary>
        /// Unity computes the normal and steepness from the heights, but here they are always up
        /// and 0. Alphamap and detail layers are empty arrays, and their setters store nothing.
        /// </summary>
        public Vector3 GetInterpolatedNormal(float x, float y) => Vector3.up;
        public float GetSteepness(float x, float y) => 0;
        public float[,,] GetAlphamaps(int x, int y, int width, int height) => new float[height, width, 1];
        public void SetAlphamaps(int x, int y, float[,,] map) { }
        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer) => new int[height, width];
        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details) { }
        public void RefreshPrototypes() { }
    }
    public struct TreeInstance { public Vector3 position; public float widthScale, heightScale, rotation; public Color32 color, lightmapColor; public int prototypeIndex; }
    public sealed class TreePrototype { public GameObject prefab { get; set; } public float bendFactor { get; set; } }
    public sealed class DetailPrototype { public GameObject prototype { get; set; } public Texture2D prototypeTexture { get; set; } public float minWidth { get; set; } = 1; public float maxWidth { get; set; } = 2; public float minHeight { get; set; } = 1; public float maxHeight { get; set; } = 2; public Color healthyColor { get; set; } = Color.white; public Color dryColor { get; set; } = Color.white; }
    public enum TerrainRenderFlags { heightmap = 1, trees = 2, details = 4, all = 7 }

    public sealed class Terrain : Behaviour
    {
        public static Terrain activeTerrain => Runtime.FindObjects(typeof(Terrain), false).Cast<Terrain>().FirstOrDefault();
        public static Terrain[] activeTerrains => Runtime.FindObjects(typeof(Terrain), false).Cast<Terrain>().ToArray();
        public TerrainData terrainData { get; set; } = new TerrainData();
        public float treeDistance { get; set; } = 5000;
        public float treeBillboardDistance { get; set; } = 50;
        public float treeCrossFadeLength { get; set; } = 5;
        public int treeMaximumFullLODCount { get; set; } = 50;
        public float detailObjectDistance { get; set; } = 80;
        public float detailObjectDensity { get; set; } = 1;
        public float heightmapPixelError { get; set; } = 5;
        public float basemapDistance { get; set; } = 1000;
        public bool castShadows { get; set; } = true;
        public bool drawTreesAndFoliage { get; set; } = true;
        public bool drawHeightmap { get; set; } = true;
        public Material materialTemplate { get; set; }
        public TerrainRenderFlags editorRenderFlags { get; set; } = TerrainRenderFlags.all;
        public float SampleHeight(Vector3 worldPosition)
        {
            var d = terrainData; var local = worldPosition - transform.position;
            return d.GetInterpolatedHeight(Mathf.Clamp01(local.x / d.size.x), Mathf.Clamp01(local.z / d.size.z));
        }
        public void Flush() { }
        public void SetNeighbors(Terrain left, Terrain top, Terrain right, Terrain bottom) { }
        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var go = new GameObject("Terrain");
            go.AddComponent<Terrain>().terrainData = assignTerrain;
            go.AddComponent<TerrainCollider>().terrainData = assignTerrain;
            return go;
        }
    }

    public sealed class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        internal override Bounds LocalBounds => terrainData != null ? new Bounds(terrainData.size / 2, terrainData.size) : base.LocalBounds;
    }

    public sealed class WindZone : Component
    {
        public float windMain { get; set; } = 1;
        public float windTurbulence { get; set; } = 1;
        public float windPulseMagnitude { get; set; } = 0.5f;
        public float windPulseFrequency { get; set; } = 0.01f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_Params = new Dictionary<string, float>();
        /// <summary>
        /// Unity returns false when no exposed parameter has that name, but here any name is stored
        /// and true is returned.
        /// </summary>
        public bool SetFloat(string name, float value) { m_Params[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_Params.TryGetValue(name, out value);
        public bool ClearFloat(string name) => m_Params.Remove(name);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => new AudioMixerGroup[0];
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
}
