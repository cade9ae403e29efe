/*
 * Looks up a per-blueprint height correction in the tuning table. File names match
 * case-insensitively, and unlisted blueprints get 0.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace BeltaRa;

internal static class Elevation
{
    internal static float Offset(string blueprint)
    {
        return Offsets.TryGetValue(blueprint, out float value) ? value : 0;
    }

    private static readonly Dictionary<string, float> Offsets = Tuning.Elevation.Stalls.ToDictionary(
        x => x.Blueprint, x => x.Offset, StringComparer.OrdinalIgnoreCase);
}
