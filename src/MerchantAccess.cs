/*
 * Distance rules for merchant requests. The squared constants are the ranges squared (5²=25,
 * 30²=900), so comparisons avoid square roots.
 */
using UnityEngine;

namespace BeltaRa
{
    // Range checks for merchant requests.
    internal static class MerchantAccess
    {
        internal const float InteractionRange = 5f;
        internal const float InteractionRangeSquared = 25f;
        internal const float SiteRange = 30f;
        internal const float SiteRangeSquared = 900f;

        internal static bool NearUnloadedTerminal(Vector3 position, Vector3 terminal)
        {
            Vector3 offset = position - terminal;
            // A 5 m horizontal circle plus at most 7 m of height difference. For example, offset
            // (3,6,4) gives 9+16=25, which is within 25, and 6 is within 7, so the result is true.
            return offset.x * offset.x + offset.z * offset.z <= InteractionRangeSquared && Mathf.Abs(offset.y) <= 7f;
        }

        internal static bool IsDirect(Request action)
        {
            // Depends on the Request values from DirectBrowse through DirectSettle being
            // contiguous.
            return action >= Request.DirectBrowse && action <= Request.DirectSettle;
        }

        internal static bool IsDevelopment(Request action)
        {
            return action == Request.AdjustUpgrade || action == Request.Upgrade;
        }

        internal static bool CanInteract(ZNetPeer peer, string merchant, Request action)
        {
            Vector3 position;
            // Fails when the peer's position cannot be found.
            return MailLocations.TryPeerPosition(peer, out position) && MailLocations.NearMerchantTerminal(merchant, position, IsDevelopment(action));
        }
    }
}
