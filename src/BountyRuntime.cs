/*
 * Checks deposit requests against an assigned contract and defines the result of a trade check.
 * Amount arrays line up with contract items by index. Outstanding, the count each item still
 * needs, bounds both exact payments and deposit adjustments.
 */
using System;
using System.Linq;

namespace BeltaRa
{
    internal static class BountyValidation
    {
        /// <summary>
        /// Example: an item needing 10 with 7 deposited has 3 outstanding. An over-deposit clamps
        /// to 0, and a null assignment counts as nothing deposited.
        /// </summary>
        internal static int Outstanding(BountyItem item, AssignedContract assignment)
            => Math.Max(0, item.Amount - (assignment?.Deposited(item.Prefab) ?? 0));

        /// <summary>
        /// True only when every amount is exactly what its item still needs, so the payment is all
        /// or nothing. A contract with no items never qualifies.
        /// </summary>
        internal static bool HasExactPayment(AssignedContract assignment, BountySpec contract, int[] amounts)
        {
            if (assignment is null || contract?.Items is null || amounts is null ||
                contract.Items.Length == 0 || amounts.Length != contract.Items.Length)
            {
                return false;
            }

            for (int i = 0; i < amounts.Length; i++)
            {
                BountyItem item = contract.Items[i];
                if (item is null || amounts[i] != Outstanding(item, assignment))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Negative amounts withdraw and positive amounts deposit. At least one amount must be
        /// nonzero. Prefabs must be distinct because deposits are looked up by prefab. Each amount
        /// must stay within ±1,000,000. A negative amount may not exceed the withdrawable deposit,
        /// and a positive one may not exceed the outstanding count.
        /// </summary>
        internal static bool CanAdjustDeposit(AssignedContract assignment, BountySpec contract, int[] amounts, bool test)
        {
            if (assignment is null || contract?.Items is null || amounts is null ||
                amounts.Length != contract.Items.Length || !amounts.Any(amount => amount != 0))
            {
                return false;
            }
            if (contract.Items.Any(item => item is null) ||
                contract.Items.Select(item => item.Prefab).Distinct(StringComparer.Ordinal).Count() != contract.Items.Length)
            {
                return false;
            }

            for (int i = 0; i < amounts.Length; i++)
            {
                BountyItem item = contract.Items[i];
                if (amounts[i] < -1000000 || amounts[i] > 1000000 ||
                    amounts[i] < -assignment.WithdrawableDeposit(item.Prefab, test) || amounts[i] > Outstanding(item, assignment))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// A status plus, depending on that status, the cooldown left or the prefab concerned.
    /// </summary>
    internal readonly struct TradeCheck
    {
        internal readonly TradeStatus Status;
        internal readonly long RemainingCooldownTicks;
        internal readonly string Prefab;
        internal bool Ready => Status == TradeStatus.Ready;
        internal TradeCheck(TradeStatus status, long remainingCooldownTicks = 0, string prefab = null)
        { Status = status; RemainingCooldownTicks = remainingCooldownTicks; Prefab = prefab; }
    }

    internal enum TradeStatus
    {
        Ready,
        Settling,
        Waiting,
        Incomplete,
        Cooldown,
        MissingItem,
        MissingReward,
        Postage
    }
}
