/*
 * Describes what a merchant needs to level up and checks players adding or withdrawing upgrade
 * materials. Stages holds one material list per starting level, ordered by FromTier, and
 * Requirements indexes the same lists by prefab. Level n reads entry n-1, and MaximumTier has no
 * upgrade. Validate must accept a request before Apply runs it, because Apply treats a failed
 * withdrawal as a broken invariant and throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeltaRa
{
    internal sealed class MerchantUpgradeResource
    {
        internal readonly string Prefab;
        internal readonly string Name;
        internal readonly int Amount;
        internal MerchantUpgradeResource(string prefab, string name, int amount)
        { Prefab = prefab; Name = name; Amount = amount; }
    }

    internal static class MerchantUpgradeCatalog
    {
        /// <summary>
        /// Expects a level from 1 to MaximumTier. The top level returns an empty list.
        /// </summary>
        internal static MerchantUpgradeResource[] ForLevel(int currentTier)
            => currentTier == Progression.MaximumTier
                ? Array.Empty<MerchantUpgradeResource>() : Stages[currentTier - 1];

        /// <summary>
        /// Zero means the prefab is not needed at this level, either because the tier is the
        /// maximum or because the stage does not list it. RemainingAmount and AdjustmentItems both
        /// rely on that zero.
        /// </summary>
        internal static int RequiredAmount(int tier, string prefab)
            => tier < Progression.MaximumTier && Requirements[tier - 1].TryGetValue(prefab, out MerchantUpgradeResource resource)
            ? resource.Amount : 0;

        /// <summary>
        /// Example: 50 required with 35 contributed leaves 15, and an over-contribution clamps to
        /// 0.
        /// </summary>
        internal static int RemainingAmount(EconomyState state, MerchantState merchant, string prefab)
        {
            int required = RequiredAmount(merchant.Level, prefab);
            return required == 0 ? 0 : Math.Max(0, required - state.Contributed(merchant, prefab));
        }

        internal static bool HasRequiredMaterials(EconomyState state, MerchantState merchant)
            => merchant.Level < Progression.MaximumTier &&
                ForLevel(merchant.Level).All(resource => state.Contributed(merchant, resource.Prefab) >= resource.Amount);

        /// <summary>
        /// Lists the rows a player may adjust. The current stage's materials come first, in table
        /// order. Then come, sorted by ordinal prefab, any previously contributed prefabs this tier
        /// no longer requires that the player can still withdraw. Those extra rows have amount 0,
        /// so Validate allows only withdrawals for them.
        /// </summary>
        internal static MerchantUpgradeResource[] AdjustmentItems(EconomyState state, MerchantState merchant, long player, int tier, bool test)
        {
            MerchantUpgradeResource[] current = ForLevel(tier);
            IEnumerable<MerchantUpgradeResource> completed = merchant.Contributions
                .Select(x => x.Prefab).Distinct(StringComparer.Ordinal)
                .Where(prefab => RequiredAmount(tier, prefab) == 0 &&
                    state.AvailableContribution(merchant, player, prefab, test) > 0)
                .OrderBy(prefab => prefab, StringComparer.Ordinal)
                .Select(prefab => new MerchantUpgradeResource(prefab, prefab, 0));
            return current.Concat(completed).ToArray();
        }

        private static readonly MerchantUpgradeResource[][] Stages = Tuning.Upgrades.Stages
            .OrderBy(x => x.FromTier)
            .Select(x => x.Materials.Select(m => new MerchantUpgradeResource(m.Prefab, m.Name, m.Amount)).ToArray())
            .ToArray();

        private static readonly Dictionary<string, MerchantUpgradeResource>[] Requirements
            = Stages.Select(stage => stage.ToDictionary(resource => resource.Prefab, StringComparer.Ordinal)).ToArray();
    }

    internal static class UpgradeContributions
    {
        internal static bool Validate(EconomyState state, MerchantState merchant, long player, int tier,
            string[] names, int[] amounts, bool test)
        {
            // Rejects a request for any level but the merchant's current one. It also rejects the
            // top tier, an upgrade under construction, arrays that are missing, mismatched, empty
            // or longer than 24, and requests whose amounts are all zero.
            if (merchant is null || merchant.Level != tier || tier < 1 || tier >= Progression.MaximumTier ||
                merchant.ConstructionEndsUtcTicks != 0 || names is null || amounts is null || names.Length != amounts.Length ||
                names.Length == 0 || names.Length > 24 ||
                !amounts.Any(n => n != 0))
            {
                return false;
            }

            MerchantUpgradeResource[] resources = MerchantUpgradeCatalog.AdjustmentItems(state, merchant, player, tier, test);
            // Names must match AdjustmentItems exactly, in the same order, so amounts line up with
            // rows by index.
            if (!names.SequenceEqual(resources.Select(x => x.Prefab)))
            {
                return false;
            }
            for (int i = 0; i < names.Length; i++)
            {
                int amount = amounts[i];
                if (amount < -1000000 || amount > 1000000)
                {
                    return false;
                }
                // A deposit is capped by what the stage still needs, and a withdrawal by what this
                // player can take back.
                if (amount > 0 && amount > Math.Max(0, resources[i].Amount - state.Contributed(merchant, names[i])) ||
                    amount < 0 && -amount > state.AvailableContribution(merchant, player, names[i], test))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs each row in order. A negative amount withdraws and stores its refund at the row's
        /// index. A positive amount adds to the merchant's pool and, outside test mode, records the
        /// player's share. Zero rows are skipped and refund 0.
        /// </summary>
        internal static int[] Apply(EconomyState state, MerchantState merchant, long player,
            string[] names, int[] amounts, bool test)
        {
            int[] refunded = new int[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                int amount = amounts[i];
                if (amount < 0)
                {
                    WithdrawalResult result = state.Withdraw(merchant, player, names[i], -amount, test);
                    if (!result.Success)
                    {
                        throw new InvalidOperationException("Validated withdrawal failed: " + names[i]);
                    }
                    refunded[i] = result.RefundQuantity;
                }
                else if (amount > 0)
                {
                    state.AddContribution(merchant, names[i], amount);
                    if (!test)
                    {
                        state.RecordOwnedContribution(merchant.Id, player, merchant.Level, names[i], amount);
                    }
                }
            }
            return refunded;
        }
    }
}
