// Stand-in for the Unity engine: animation curves (not Unity itself; see README).
using System;

namespace UnityEngine
{
    [Serializable]
    public class AnimationCurve
    {
        // One key: time, value and the slopes coming in and going out.
        private struct Key
        {
            public float time;
            public float value;
            public float inTangent;
            public float outTangent;

            public Key(float time, float value, float inTangent, float outTangent)
            {
                this.time = time;
                this.value = value;
                this.inTangent = inTangent;
                this.outTangent = outTangent;
            }
        }

        private Key[] keys = new Key[0];

        // A curve from (timeStart, valueStart) to (timeEnd, valueEnd), flat at both ends.
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            AnimationCurve curve = new AnimationCurve();
            if (timeStart == timeEnd)
            {
                curve.keys = new[] { new Key(timeStart, valueStart, 0f, 0f) };
            }
            else
            {
                curve.keys = new[] { new Key(timeStart, valueStart, 0f, 0f), new Key(timeEnd, valueEnd, 0f, 0f) };
            }

            return curve;
        }

        public int length => keys.Length;

        // Hermite interpolation between the keys around time; held flat before the first and after the last.
        public float Evaluate(float time)
        {
            if (keys.Length == 0)
            {
                return 0f;
            }

            if (time <= keys[0].time)
            {
                return keys[0].value;
            }

            Key last = keys[keys.Length - 1];
            if (time >= last.time)
            {
                return last.value;
            }

            int i = 1;
            while (keys[i].time < time)
            {
                i++;
            }

            Key a = keys[i - 1];
            Key b = keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f || float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
            {
                return a.value;
            }

            float s = (time - a.time) / dt;
            float s2 = s * s;
            float s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }
    }
}
