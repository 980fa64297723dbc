// Stand-in for UnityEngine.AnimationCurve and Keyframe of the Unity engine: a value over time
// given by keys. The engine blends keys along tangents; the stand-in blends them linearly.
using System;
using System.Linq;

namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe (float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; set; }

        public float value { get; set; }
    }

    public sealed class AnimationCurve
    {
        public AnimationCurve (params Keyframe[] keys)
        {
            this.keys = keys.OrderBy (key => key.time).ToArray ();
        }

        public Keyframe[] keys { get; private set; }

        public float Evaluate (float time)
        {
            return Gradient.Blend (keys.Select (key => Tuple.Create (key.time, key.value)).ToArray (), time);
        }
    }
}
