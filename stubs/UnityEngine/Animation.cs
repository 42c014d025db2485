// Stand-in for Unity's AnimationCurve (Hermite evaluation between keys, as Unity does).
using System;

namespace UnityEngine
{
    public partial struct Keyframe
    {
        /// <summary>
        /// Keeps keyframes sorted by time; Evaluate clamps outside them and blends neighbours by
        /// cubic Hermite.
        /// </summary>
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public partial class AnimationCurve
    {
        private Keyframe[] keyframes;
        public AnimationCurve(params Keyframe[] keys) { keyframes = (Keyframe[])keys.Clone(); Array.Sort(keyframes, (a, b) => a.time.CompareTo(b.time)); }
        public AnimationCurve() : this(new Keyframe[0]) { }
        public Keyframe[] keys { get => (Keyframe[])keyframes.Clone(); set { keyframes = (Keyframe[])value.Clone(); Array.Sort(keyframes, (a, b) => a.time.CompareTo(b.time)); } }
        public int length => keyframes.Length;
        public Keyframe this[int index] => keyframes[index];
        /// <summary>
        /// Added keys get zero tangents, unlike Unity's smoothed ones, and a repeated time adds a
        /// duplicate where Unity returns -1.
        /// </summary>
        public int AddKey(float time, float value)
        {
            var list = new System.Collections.Generic.List<Keyframe>(keyframes) { new Keyframe(time, value) };
            keys = list.ToArray();
            return Array.FindIndex(keyframes, k => k.time == time);
        }
        public float Evaluate(float time)
        {
            if (keyframes.Length == 0) return 0f;
            if (time <= keyframes[0].time) return keyframes[0].value;
            if (time >= keyframes[keyframes.Length - 1].time) return keyframes[keyframes.Length - 1].value;
            int i = 0;
            while (keyframes[i + 1].time < time) i++;
            Keyframe a = keyframes[i], b = keyframes[i + 1];
            float dt = b.time - a.time, t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * m1;
        }
    }
}
