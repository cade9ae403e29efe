/*
 * Computes, for each of 64 to 256 evenly spaced rays around a centre, how far terrain must be
 * blended toward the centre's height so that blended slopes stay within limits, and then answers
 * width queries for any direction. Calculate samples the rays through NaturalTerrain.Sample and
 * finds each ray's first acceptable width with FindWidthIndex and Accept. It then alternates
 * SmoothWidths with re-checks, and Width interpolates the result by angle.
 */
using UnityEngine;

namespace MelteRo
{
    /// <summary>
    /// A baked, radial "distance to blend to target elevation" profile. For each of (up to)
    /// 256 rays from a centre this stores the distance over which the surrounding terrain
    /// can be blended toward the centre's elevation without any blended slope exceeding
    /// the larger of the allowed gradient and the slope already present along the ray.
    /// </summary>
    internal sealed class BlendProfile
    {
        internal const int MinimumDirections = 64, MaximumDirections = 256;
        const float DirectionSpacing = 6.0f;
        const float SampleSpacing = 2.0f;
        const int SmoothingPasses = 4;
        const float RoundingTolerance = 0.0001f;
        const float WidthTolerance = 0.001f;
        const float SlopeTolerance = 0.01f;
        const float MinimumStepLimit = 2.0f;
        readonly float[] _widths;
        internal readonly float Minimum, Maximum;
        internal readonly int UnresolvedDirections;
        /// <summary>
        /// Minimum starts at positive infinity and Maximum at zero, and the array is stored without
        /// copying.
        /// </summary>
        internal BlendProfile(float[] widths, int unresolved)
        {
            _widths = widths;
            Minimum = float.PositiveInfinity;
            foreach (float width in widths) { Minimum = Mathf.Min(Minimum, width); Maximum = Mathf.Max(Maximum, width); }
            UnresolvedDirections = unresolved;
        }
        /// <summary>
        /// Returns a copy, so callers cannot change the stored widths.
        /// </summary>
        public float[] GetWidths() { return (float[])_widths.Clone(); }
        internal float Width(float dx, float dz)
        {
            // Maps the direction into 0..2π with ray 0 along +x, matching the ray angles Calculate
            // used; dx=dz=0 gives angle 0 and so ray 0.
            float angle = Mathf.Atan2(dz, dx); if (angle < 0.0f) angle += 2.0f * Mathf.PI;
            float scaled = angle * _widths.Length / (2.0f * Mathf.PI);
            int i = Mathf.FloorToInt(scaled);
            // The modulo wraps the last ray back to ray 0. With 64 rays, an angle of 0.3 rad gives
            // scaled≈3.06, which blends 94% of ray 3 with 6% of ray 4.
            return Mathf.Lerp(_widths[i % _widths.Length], _widths[(i + 1) % _widths.Length], scaled - i);
        }
        internal static float Weight(float t)
        {
            // Smoothstep is flat at both ends, gives 0.156 at t=0.25, and is steepest at t=0.5,
            // where its rate is 1.5.
            t = Mathf.Clamp01(t); return t * t * (3.0f - 2.0f * t);
        }
        /// width = the first sample distance along the ray (sampled evenly from `radius` out
        /// to `radius + maximum`) at which blending toward `target` keeps every blended slope
        /// within max(gradient, the slope already there) + tolerance.
        internal static BlendProfile Calculate(Vector3 center, float radius, float gradient, float maximum, NaturalTerrain terrain)
        {
            // Uses one ray per 6m of circumference at the base radius, clamped to the allowed
            // range; radius 30 gives 32, which is raised to 64.
            int count = Mathf.Clamp(Mathf.CeilToInt(2.0f * Mathf.PI * radius / DirectionSpacing), MinimumDirections, MaximumDirections);
            // A maximum of 25 gives 13 steps of about 1.92m, so each ray holds 14 heights starting
            // at the rim.
            int steps = Mathf.Max(1, Mathf.CeilToInt(maximum / SampleSpacing));
            float spacing = maximum / steps;
            float[] widths = new float[count];
            float[][] rays = new float[count][];
            for (int i = 0; i < count; i++)
            {
                float angle = i * 2.0f * Mathf.PI / count, cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                float[] ray = rays[i] = new float[steps + 1];
                for (int j = 0; j <= steps; j++)
                {
                    float distance = radius + j * spacing;
                    ray[j] = terrain.Sample(center.x + cos * distance, center.z + sin * distance);
                }
                // Index 0 is the rim itself, so the search starts at 1; if no index passes, the
                // width becomes maximum.
                widths[i] = FindWidthIndex(ray, center.y, gradient, spacing, 1) * spacing;
            }
            // Smooth the demanded widths across neighbouring rays, then re-check each ray from
            // its smoothed width and widen it further where that width is still not acceptable.
            for (int pass = 0; pass < SmoothingPasses; pass++)
            {
                widths = SmoothWidths(widths, radius, maximum);
                bool changed = false;
                for (int i = 0; i < count; i++)
                {
                    // Smoothed widths fall between samples, so the re-check starts at the first
                    // sample at or beyond them. The tolerance stops a width that is an exact
                    // multiple of spacing from rounding up through float error.
                    int minimumIndex = Mathf.Clamp(Mathf.CeilToInt(widths[i] / spacing - RoundingTolerance), 1, steps);
                    int required = FindWidthIndex(rays[i], center.y, gradient, spacing, minimumIndex);
                    float requiredWidth = Mathf.Min(maximum, required * spacing);
                    if (requiredWidth > widths[i] + WidthTolerance) { widths[i] = requiredWidth; changed = true; }
                }
                if (!changed) break;
            }
            // Rays whose final smoothed width still fails Accept are only counted, not widened
            // again.
            widths = SmoothWidths(widths, radius, maximum);
            int unresolved = 0;
            for (int i = 0; i < count; i++) if (!Accept(rays[i], center.y, gradient, spacing, widths[i])) unresolved++;
            return new BlendProfile(widths, unresolved);
        }
        static int FindWidthIndex(float[] ray, float target, float gradient, float spacing, int start)
        {
            for (int i = start; i < ray.Length; i++)
                if (Accept(ray, target, gradient, spacing, i * spacing)) return i;
            return ray.Length - 1;
        }
        static bool Accept(float[] ray, float target, float gradient, float spacing, float width)
        {
            float previous = target;
            // Past the width the weight clamps to 1 and the blend equals the terrain, so later
            // samples need no check.
            int last = Mathf.Min(ray.Length - 1, Mathf.CeilToInt(width / spacing));
            for (int i = 1; i <= last; i++)
            {
                float blended = Mathf.Lerp(target, ray[i], Weight(i * spacing / width));
                float existing = Mathf.Abs(ray[i] - ray[i - 1]) / spacing;
                // previous starts at target, so the first step is measured from the centre's
                // elevation. A segment that is already steeper than gradient allows blended slopes
                // up to its own steepness.
                if (Mathf.Abs(blended - previous) / spacing > Mathf.Max(gradient, existing) + SlopeTolerance) return false;
                previous = blended;
            }
            return true;
        }
        static float[] SmoothWidths(float[] widths, float radius, float maximum)
        {
            int count = widths.Length;
            float[] expanded = new float[count];
            // Step is about half the arc between rays at the base radius, and at least 2m; it is
            // the most a width may fall per ray.
            float step = Mathf.Max(MinimumStepLimit, radius * Mathf.PI / count);
            for (int i = 0; i < count; i++)
            {
                float value = widths[i];
                for (int j = 0; j < count; j++)
                {
                    int distance = Mathf.Abs(i - j); distance = Mathf.Min(distance, count - distance);
                    // Circular distance makes the first and last rays neighbours. After this pass,
                    // no width drops by more than step between adjacent rays.
                    value = Mathf.Max(value, widths[j] - distance * step);
                }
                expanded[i] = value;
            }
            float[] output = new float[count];
            for (int i = 0; i < count; i++)
            {
                float average = (expanded[(i + count - 2) % count] + 2.0f * expanded[(i + count - 1) % count] + 3.0f * expanded[i] + 2.0f * expanded[(i + 1) % count] + expanded[(i + 2) % count]) / 9.0f;
                // The 1-2-3-2-1 average rounds corners, but taking the max means smoothing never
                // lowers a width; the result is capped at maximum.
                output[i] = Mathf.Min(maximum, Mathf.Max(expanded[i], average));
            }
            return output;
        }
    }
}
