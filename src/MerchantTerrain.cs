/*
 * Finds how high a figure can stand at a marker. It takes the generated ground height, then raises
 * it to any higher walkable, static collider found by a downward raycast.
 */
using UnityEngine;

namespace BeltaRa
{
    // Ground and standing height lookups around merchant markers.
    public sealed class MerchantTerrain : MonoBehaviour
    {
        private const int RaycastCapacity = 32;
        private const float RaycastOffset = 0.35f;
        private const float GroundSearchPadding = 0.5f;
        private const float MinimumGroundNormal = 0.5f;

        /// <summary>
        /// A shared hit buffer; hits beyond 32 are dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[RaycastCapacity];
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        internal static bool TryGround(Vector3 point, out float height)
        {
            return MelteRo.Generator.TryGround(point, out height);
        }

        // Highest walkable surface under the marker, ignoring loose bodies and merchant terminals.
        internal static bool TryStandingHeight(Vector3 marker, out float height)
        {
            if (!TryGround(marker, out height))
            {
                return false;
            }
            Vector3 origin = marker;
            // The ray starts 0.35 m above the higher of marker and ground and ends 0.5 m below the
            // ground. Example: marker at 10 and ground at 12 give an origin of 12.35 and a length
            // of 0.85.
            origin.y = Mathf.Max(marker.y, height) + RaycastOffset;
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, Hits, origin.y - height + GroundSearchPadding, GroundMask, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count; index++)
            {
                RaycastHit hit = Hits[index];
                Collider collider = hit.collider;
                // Skips colliders with a rigidbody, surfaces steeper than about 60° (normal.y <
                // 0.5) and colliders under a MerchantTerminal.
                if (collider != null && collider.attachedRigidbody == null && !(hit.normal.y < MinimumGroundNormal) && collider.GetComponentInParent<MerchantTerminal>() == null)
                {
                    // Keeps the highest accepted surface, never going below the ground height.
                    height = Mathf.Max(height, hit.point.y);
                }
            }
            return true;
        }
    }
}
