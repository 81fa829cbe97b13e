// Stand-in for Unity's audio, animation and particle classes (UnityEngine): they keep their state and play nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        float m_Started = float.NegativeInfinity;
        public AudioClip clip;
        public bool loop;
        public float volume = 1;
        public AudioClip lastOneShot;

        public bool isPlaying { get { return clip != null && (loop || Time.time < m_Started + clip.length); } }
        public void Play() { m_Started = Time.time; }
        public void Stop() { m_Started = float.NegativeInfinity; }
        /// <summary>
        /// Only records the clip as lastOneShot, and the volume scale is ignored. Nothing is heard
        /// and isPlaying does not change, whereas Unity plays the clip over whatever is playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { lastOneShot = clip; }
    }

    public class AnimationClip : Object
    {
        public float length;
    }

    public class AnimationState
    {
        public string name;
        public AnimationClip clip;
        public float speed = 1;
        public float time;
        public float length { get { return clip.length; } }
    }

    public class Animation : Behaviour
    {
        public AnimationClip clip;
        public List<AnimationClip> clips = new List<AnimationClip>();
        readonly Dictionary<string, AnimationState> m_States = new Dictionary<string, AnimationState>();
        string m_Playing;

        public AnimationState this[string name]
        {
            get
            {
                AnimationState s;
                if (m_States.TryGetValue(name, out s)) return s;
                var c = clips.Find(x => x.name == name) ?? (clip != null && clip.name == name ? clip : null);
                if (c == null) return null;
                return m_States[name] = new AnimationState { name = name, clip = c };
            }
        }
        /// <summary>
        /// Stays true once any Play succeeds, because nothing clears m_Playing and no state's time
        /// advances. In Unity a clip that does not loop stops at its end, and isPlaying then turns
        /// false.
        /// </summary>
        public bool isPlaying { get { return m_Playing != null; } }
        public bool IsPlaying(string name) { return m_Playing == name; }
        public bool Play() { return clip != null && Play(clip.name); }
        public bool Play(string name)
        {
            if (this[name] == null) return false;
            m_Playing = name;
            return true;
        }
        public void Rewind() { foreach (var s in m_States.Values) s.time = 0; }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
        public Keyframe(float time, float value) : this(time, value, 0, 0) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys = new Keyframe[0];
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public int length { get { return keys.Length; } }

        // Hermite interpolation between the keys by their tangents, clamped outside them.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe k0 = keys[i - 1], k1 = keys[i];
                if (time > k1.time) continue;
                float dt = k1.time - k0.time, t = (time - k0.time) / dt, t2 = t * t, t3 = t2 * t;
                return (2 * t3 - 3 * t2 + 1) * k0.value + (t3 - 2 * t2 + t) * k0.outTangent * dt + (t3 - t2) * k1.inTangent * dt + (3 * t2 - 2 * t3) * k1.value;
            }
            return keys[keys.Length - 1].value;
        }
    }

    public class ParticleSystem : Component
    {
        public float duration = 1;
        public float startLifetime = 1;
        public float time;
        public void Stop() { }
        public void Clear() { }
        /// <summary>
        /// Only resets time, and time never advances afterwards; Unity advances it each frame while
        /// the system plays.
        /// </summary>
        public void Play(bool withChildren) { time = 0; }
    }

    public class ParticleEmitter : Component
    {
        public float maxEnergy = 1;
        public void ClearParticles() { }
        public void Simulate(float deltaTime) { }
    }
}
