using System;
using UnityEngine;

namespace UniversalIVAEditor
{
    // Pure geometry and value transforms used by pointer input. Keeping the side effects outside
    // this file makes the gesture algorithms deterministic and unit-testable.
    public static class ManipulationMath
    {
        // Distance from a screen point to the visible segment, not merely to its infinite line.
        public static float ScreenSegmentDistance(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 segment = b - a;
            // A segment shorter than about 0.03 px is treated as the point a, avoiding division by
            // near zero. Clamping keeps the nearest point between the endpoints.
            float t = segment.sqrMagnitude < 0.001f ? 0
                : Mathf.Clamp01(Vector2.Dot(point - a, segment) / segment.sqrMagnitude);
            return Vector2.Distance(point, a + segment * t);
        }

        public static float Snap(float value, float step, bool enabled)
        {
            // step must be nonzero when enabled. Midpoints round outward, so 2.5 with step 1 gives
            // 3, and -2.5 gives -3.
            return enabled ? (float)Math.Round(value / step, MidpointRounding.AwayFromZero) * step : value;
        }

        // Pixels map through a bounded multiplicative curve so zoom direction is intuitive and one
        // long drag cannot underflow or overflow a particular scalar.
        public static float ScaleFactor(float pixels, float step, bool snap)
        {
            // Each 100 pixels multiplies by e. The exponent is clamped to ±13, so the factor stays
            // between about e^-13 and e^13.
            float raw = (float)Math.Exp(Math.Max(-13, Math.Min(13, pixels * 0.01f)));
            // The floor prevents snapping a small factor to zero, which would collapse the scaled
            // value.
            return Math.Max(0.001f, Snap(raw, step, snap));
        }

        // Scale is cumulative from the value at DragBegin. Snapping each frame's delta instead
        // would compound rounding errors into a different final value.
        public static float ScaleValue(float initial, float factor)
        {
            // The product is taken in double, then clamped so the result stays positive and finite
            // as a float.
            return (float)Math.Max(float.Epsilon, Math.Min(float.MaxValue, initial * (double)factor));
        }

        // Prevent a rotation from crossing +-180 degrees as one large jump.
        public static float AngleDelta(float previous, float current)
        {
            // Normalizes into [-180, 180]. Example: from 170 to -170 gives +20 rather than -340.
            float delta = current - previous;
            while (delta > 180) delta -= 360;
            while (delta < -180) delta += 360;
            return delta;
        }
    }
}
