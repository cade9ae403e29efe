/*
 * Estimates terrain height at a point by blending the heights of the biomes found at the four
 * corners of its zone, and measures the height range over a disc, stopping early when the range
 * grows too large. Corner biomes are cached per zone. After the first lookup, repeated Sample
 * calls, such as those from PlatformRange or BlendProfile.Calculate, only query biome heights.
 */
using UnityEngine;

namespace MelteRo
{
    /// <summary>
    /// Samples natural terrain height by blending the biome heights of the four corners
    /// of the 64x64m zone that contains the sampled point.
    /// </summary>
    internal sealed class NaturalTerrain
    {
        internal const float ZoneWidth = 64.0f;
        internal const float ZoneHalfWidth = ZoneWidth * 0.5f;
        private const float SampleSpacing = 2.0f;
        private const int MinimumEdgeSamples = 8;
        private readonly WorldGenerator _world;
        private readonly System.Collections.Generic.Dictionary<Vector2s, Heightmap.Biome[]> _corners = new System.Collections.Generic.Dictionary<Vector2s, Heightmap.Biome[]>();
        internal NaturalTerrain(WorldGenerator world) { _world = world; }

        internal float Sample(float x, float z)
        {
            Vector2s zone = ZoneSystem.GetZone(new Vector3(x, 0.0f, z));
            Vector3 center = ZoneSystem.GetZonePos(zone);
            // The zone centre minus half the zone width gives the zone's minimum corner, which is
            // the origin for the blend weights below.
            float minX = center.x - ZoneHalfWidth, minZ = center.z - ZoneHalfWidth;
            Heightmap.Biome[] biomes;
            if (!_corners.TryGetValue(zone, out biomes))
            {
                // The order is (minX,minZ), (maxX,minZ), (minX,maxZ), (maxX,maxZ), which the
                // bilinear blend below relies on; entries stay cached for the life of the
                // instance.
                biomes = new[]
                {
                    _world.GetBiome(minX, minZ, 0.02f, false), _world.GetBiome(minX + ZoneWidth, minZ, 0.02f, false),
                    _world.GetBiome(minX, minZ + ZoneWidth, 0.02f, false), _world.GetBiome(minX + ZoneWidth, minZ + ZoneWidth, 0.02f, false)
                };
                _corners.Add(zone, biomes);
            }
            Color ignored;
            float first = _world.GetBiomeHeight(biomes[0], x, z, out ignored, false, true);
            // When all four corners share a biome, the blend would return this same height, so
            // three lookups are skipped.
            if (biomes[0] == biomes[1] && biomes[0] == biomes[2] && biomes[0] == biomes[3])
                return first;
            // SmoothStep eases the weights toward each edge; a point a quarter of the way across
            // gives 0.156, so the minimum-side biomes get about 84%.
            float u = Mathf.SmoothStep(0.0f, 1.0f, (x - minX) / ZoneWidth);
            float v = Mathf.SmoothStep(0.0f, 1.0f, (z - minZ) / ZoneWidth);
            float second = _world.GetBiomeHeight(biomes[1], x, z, out ignored, false, true);
            float third = _world.GetBiomeHeight(biomes[2], x, z, out ignored, false, true);
            float fourth = _world.GetBiomeHeight(biomes[3], x, z, out ignored, false, true);
            return Mathf.Lerp(Mathf.Lerp(first, second, u), Mathf.Lerp(third, fourth, u), v);
        }

        /// Returns false as soon as a 2m uniform sample leaves the requested elevation range.
        internal bool PlatformRange(Vector3 center, float radius, out float minimum, out float maximum,
            float limit = float.PositiveInfinity, bool sampleEdge = false)
        {
            float low = Sample(center.x, center.z), high = low;
            // The lambda updates the captured low and high, because out parameters cannot be
            // captured. It fails once the spread exceeds limit, which never happens at the default
            // of infinity.
            System.Func<float, float, bool> accept = (x, z) =>
            {
                float h = Sample(x, z); low = Mathf.Min(low, h); high = Mathf.Max(high, h);
                return high - low <= limit;
            };
            minimum = low; maximum = high;
            if (sampleEdge)
            {
                // Takes one edge sample per about 2m of circumference, with at least 8; radius 5
                // gives 16.
                int edgeSamples = Mathf.Max(MinimumEdgeSamples, Mathf.CeilToInt(2.0f * Mathf.PI * radius / SampleSpacing));
                for (int i = 0; i < edgeSamples; i++)
                {
                    float angle = i * 2.0f * Mathf.PI / edgeSamples;
                    if (!accept(center.x + radius * Mathf.Cos(angle), center.z + radius * Mathf.Sin(angle)))
                    {
                        minimum = low; maximum = high; return false;
                    }
                }
            }
            // The grid spacing divides radius evenly at no more than 2m. Radius 5 gives 3 steps of
            // about 1.67m over a 7x7 square, and corners outside the circle are skipped.
            int steps = Mathf.Max(1, Mathf.CeilToInt(radius / SampleSpacing));
            float spacing = radius / steps;
            for (int zi = -steps; zi <= steps; zi++)
            for (int xi = -steps; xi <= steps; xi++)
            {
                float dx = xi * spacing, dz = zi * spacing;
                if (dx * dx + dz * dz > radius * radius) continue;
                if (!accept(center.x + dx, center.z + dz))
                {
                    // On failure, the range reached so far is returned.
                    minimum = low; maximum = high; return false;
                }
            }
            minimum = low; maximum = high; return true;
        }
    }
}
