/*
 * Predicts where a merchant's trader or development terminal sits without building the stall. It
 * follows the controller's choice of blueprint: the construction model while the upgrade target's
 * file exists, then tiers from the saved level downward. Each merchant and tier pair is parsed
 * once and its marker positions cached, including empty results for missing or invalid files.
 */
using System;
using System.Collections.Generic;

namespace BeltaRa;

internal static class TerminalLayout
{
    internal static bool TryPosition(MerchantState merchant, bool development, out UnityEngine.Vector3 position)
    {
        position = UnityEngine.Vector3.zero;
        // State 0 is tried only while an upgrade is pending and its target tier's blueprint file
        // exists.
        if (merchant.ConstructionEndsUtcTicks > 0 && merchant.ConstructionTargetLevel > merchant.Level)
        {
            string incoming = StallBlueprints.ForState(merchant.Id, merchant.ConstructionTargetLevel);
            if (StallBlueprints.Resolve(incoming) != null && TryMarker(merchant.Id, 0, development, out position))
            {
                return true;
            }
        }
        // A Level of 0 or less skips the loop, so the method returns false.
        for (int state = merchant.Level; state >= 1; state--)
        {
            if (TryMarker(merchant.Id, state, development, out position))
            {
                return true;
            }
        }
        return false;
    }

    private sealed class Layout
    {
        internal UnityEngine.Vector3? Trader;
        internal UnityEngine.Vector3? Development;
    }

    /// <summary>
    /// Keyed by merchant and tier. Nothing here removes entries, so a layout read once is reused
    /// from then on.
    /// </summary>
    private static readonly Dictionary<(string Merchant, int Tier), Layout> Layouts = new Dictionary<(string Merchant, int Tier), Layout>();

    private static bool TryMarker(string merchant, int tier, bool development, out UnityEngine.Vector3 position)
    {
        var key = (merchant, tier);
        if (!Layouts.TryGetValue(key, out Layout layout))
        {
            string file = StallBlueprints.ForState(merchant, tier);
            layout = Read(merchant, tier, file, StallBlueprints.Resolve(file));
            Layouts.Add(key, layout);
        }
        UnityEngine.Vector3? found = development ? layout.Development : layout.Trader;
        // The position is zero whenever the method returns false.
        position = found ?? UnityEngine.Vector3.zero;
        return found.HasValue;
    }

    private static Layout Read(string merchant, int tier, string file, string path)
    {
        var result = new Layout();
        if (path == null)
        {
            return result;
        }
        try
        {
            // A parse failure logs a warning and leaves both markers null. That result is cached
            // just like a missing file.
            var layout = new BlueprintLayout(StallBlueprints.Parse(path), merchant, tier);
            float correction = Elevation.Offset(file);
            result.Trader = layout.Position(false, correction);
            result.Development = layout.Position(true, correction);
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning($"Invalid stall blueprint '{path}': {error.Message}");
        }
        return result;
    }
}
