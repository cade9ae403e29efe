/*
 * Keeps each player's bounty offer for each merchant current. RefreshOffers takes one timestamp
 * and calls RefreshOffer for every merchant type. RefreshOffer drops an undeposited assignment
 * that is invalid, stale or of the wrong tier. Then, unless a cooldown is running, it generates a
 * new bounty that expires at the next global refresh time. Both methods return whether any
 * assignment was removed or added.
 */
namespace BeltaRa
{
    internal static class BountyOffers
    {
        internal static bool RefreshOffers(EconomyState state, long player, int cooldownMinutes,
            bool requireRefreshSchedule = false, bool restrictionsRemoved = false)
        {
            if (state is null || player <= 0)
            {
                return false;
            }
            bool changed = false;
            long now = System.DateTime.UtcNow.Ticks;
            foreach (string merchant in EconomyState.Types)
            {
                // The |= keeps refreshing the remaining merchants after one has changed, and the
                // shared now keeps cooldowns and expiry records consistent within one pass.
                changed |= RefreshOffer(state, merchant, player, cooldownMinutes, now, requireRefreshSchedule, restrictionsRemoved);
            }
            return changed;
        }

        internal static bool RefreshOffer(EconomyState state, string merchant, long player, int cooldownMinutes, long now, bool requireRefreshSchedule, bool restrictionsRemoved = false)
        {
            if (state is null || player <= 0)
            {
                return false;
            }
            bool changed = false;
            MerchantState merchantState = state.FindMerchant(merchant);
            int highestTier = BountyCatalog.HighestEligibleTier(merchantState.Level, restrictionsRemoved);
            AssignedContract assignment = state.Assigned(merchant, player);
            // These three removal checks never touch an assignment that already holds deposits.
            if (assignment is not null && !assignment.HasDeposits &&
                (BountyCatalog.HasUnavailableOptionalContent(assignment) ||
                (assignment.Grand && !Tuning.Progression.HasGrandBounties(highestTier))))
            {
                state.ClearAssignment(merchant, player);
                assignment = null;
                changed = true;
            }
            // An offer is stale when its expiry no longer equals the current global refresh time.
            // With requireRefreshSchedule set, this check waits until a refresh time above zero
            // exists. Only this path records the offer as expired; the other two clear it without
            // a record.
            if (assignment is not null && !assignment.HasDeposits &&
                (!requireRefreshSchedule || state.NextGlobalOfferRefreshUtcTicks > 0) &&
                assignment.ExpiresUtcTicks != state.NextGlobalOfferRefreshUtcTicks)
            {
                state.RecordExpiredOffer(assignment, now);
                state.ClearAssignment(merchant, player);
                assignment = null;
                changed = true;
            }
            // The tier must equal the highest eligible tier exactly, so an offer made before a
            // merchant level change gets replaced.
            if (assignment is not null && !assignment.HasDeposits && assignment.Tier != highestTier)
            {
                state.ClearAssignment(merchant, player);
                assignment = null;
                changed = true;
            }
            // With restrictionsRemoved, the cooldown is ignored.
            if (assignment is not null || (!restrictionsRemoved && state.CooldownRemainingTicks(merchant, player, now, cooldownMinutes) > 0))
            {
                return changed;
            }
            // The guarantee counts only when this tier offers grand bounties, and it is consumed
            // only if the generated bounty actually came out grand.
            bool guaranteedGrand = merchantState.GuaranteeNextGrandCommission && Tuning.Progression.HasGrandBounties(highestTier);
            AssignedContract generated = BountyCatalog.GenerateBounty(state, merchant, player, highestTier, guaranteedGrand);
            if (generated is null)
            {
                return changed;
            }
            generated.ExpiresUtcTicks = state.NextGlobalOfferRefreshUtcTicks;
            state.AddAssignment(generated);
            if (guaranteedGrand && generated.Grand)
            {
                state.ConsumeGrandGuarantee(merchant);
            }
            return true;
        }
    }
}
