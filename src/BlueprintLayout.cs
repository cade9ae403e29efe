/*
 * Finds a blueprint's trader and development markers and derives the stall's vertical offset from
 * them. For tier 0 it first recenters every piece horizontally, which modifies the caller's list,
 * so the markers are found at their shifted positions.
 */
using System.Collections.Generic;

namespace BeltaRa;

/// <summary>Native per-stage anchors: only the initial stage recenters its footprint.</summary>
internal sealed class BlueprintLayout
{
    internal StallBlueprints.BlueprintPiece Trader { get; }
    internal StallBlueprints.BlueprintPiece Development { get; }
    internal float AutomaticElevation { get; }
    internal UnityEngine.Vector3 CenterOffset { get; }

    internal BlueprintLayout(List<StallBlueprints.BlueprintPiece> pieces, string merchant, int tier)
    {
        if (tier == 0)
        {
            CenterOffset = StallBlueprints.CenterFootprint(pieces);
        }
        Trader = StallBlueprints.FindMarker(pieces, merchant, false);
        Development = StallBlueprints.FindMarker(pieces, merchant, true);
        var anchor = Development ?? Trader;
        // The development marker is preferred. For example, a marker at y = 1.5 gives -1.5, which
        // brings it level with the stall origin. With no marker at all, the offset is 0.
        AutomaticElevation = anchor == null ? 0 : -anchor.Position.y;
    }

    internal StallBlueprints.BlueprintPiece Marker(bool development) => development ? Development : Trader;

    internal UnityEngine.Vector3? Position(bool development, float correction)
    {
        var marker = Marker(development);
        // Returns null when the requested marker is absent. Otherwise it adds the automatic offset
        // plus the caller's correction to the marker's height.
        return marker == null ? (UnityEngine.Vector3?)null : marker.Position + UnityEngine.Vector3.up * (AutomaticElevation + correction);
    }
}
