// Stand-in for the Unity engine: only the members the plugin and the game's stand-in call.
// Clamp01 and Lerp keep one overload each, since the patches look them up by name.
using System;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

        public static float Lerp(float a, float b, float t) => LerpUnclamped(a, b, Clamp01(t));

        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Pow(float value, float power) => MathF.Pow(value, power);
    }
}
