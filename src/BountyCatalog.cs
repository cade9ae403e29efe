/*
 * Builds randomized merchant delivery contracts from one static commodity table and stores them as
 * text snapshots that can be read back later. The table is built once from Tuning data plus the
 * Monstrum entries, then indexed two ways: by merchant and unlock tier, and by merchant:prefab.
 * GenerateBounty first sorts eligible commodities into standard and grand-only pools. It then
 * picks items by market-weighted chance and sizes their quantities from a random coin budget.
 * Finally it applies market quantity factors and packs the requirements, rewards and per-unit
 * values into comma-separated strings. The Format and Parse pairs round-trip those strings, and
 * FromAssignment rebuilds a BountySpec from them, returning null when a snapshot is malformed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BeltaRa
{
    internal static class BountyCatalog
    {
        /// <summary>
        /// Caps the budget-filling rounds in AllocateRewardBudget, so the loop ends even when floor
        /// rounding keeps leaving coins unspent.
        /// </summary>
        private const int MaximumAllocationPasses = 16;
        /// <summary>
        /// Percent compared against Random.Next(100): 0 means no grand bounties and 100 or more
        /// means every eligible tier rolls grand.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> GrandChance;
        /// <summary>
        /// Contract lifetime in minutes, added to the assignment time to set ExpiresUtcTicks.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> RefreshMinutes;
        /// <summary>
        /// One merchant's offer of one prefab. Its quantity grows from BaseQuantity at UnlockTier
        /// to MaxTierQuantity at the top tier, and it carries a grand cap and a coin value per
        /// unit. Entries built from Tuning data have Optional false, because that constructor call
        /// omits the argument.
        /// </summary>
        internal sealed class Commodity
        {
            internal readonly string Merchant;
            internal readonly string Prefab;
            internal readonly int UnlockTier;
            internal readonly int BaseQuantity;
            internal readonly int MaxTierQuantity;
            internal readonly int GrandQuantityCap;
            internal readonly int CoinsPerUnit;
            internal readonly bool GrandOnly;
            internal readonly bool Optional;
            internal Commodity(string merchant, string prefab, int tier, int baseQuantity, int maxTierQuantity, int grandQuantityCap, int coinsPerUnit, bool grandOnly, bool optional = false) { Merchant = merchant; Prefab = prefab; UnlockTier = tier; BaseQuantity = baseQuantity; MaxTierQuantity = maxTierQuantity; GrandQuantityCap = grandQuantityCap; CoinsPerUnit = coinsPerUnit; GrandOnly = grandOnly; Optional = optional; }
        }

        /// <summary>
        /// Tuning entries get their merchant key from MerchantIdentity.Name, and the Monstrum
        /// entries are appended after them. That order matters for BaseValues, which takes the
        /// first entry it finds for each prefab.
        /// </summary>
        private static readonly Commodity[] Commodities = Tuning.Commodities.Items
            .Select(x => new Commodity(MerchantIdentity.Name(x.Merchant), x.Prefab, x.UnlockTier, x.BaseQuantity, x.MaxTierQuantity, x.GrandQuantityCap, x.CoinsPerUnit, x.GrandOnly))
            .Concat(Monstrum.Commodities()).ToArray();

        /// <summary>
        /// ToDictionary throws on a repeated key, and keys compare case-insensitively, so the
        /// combined table must not list the same merchant and prefab twice or type initialization
        /// fails.
        /// </summary>
        private static readonly Dictionary<string, Commodity> Balance = Commodities.ToDictionary(x => x.Merchant + ":" + x.Prefab, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per merchant, slot tier-1 holds the commodities that unlock exactly at that tier.
        /// Entries with an UnlockTier outside 1..MaximumTier land in no slot; for example,
        /// MaximumTier 5 gives slots 0 to 4.
        /// </summary>
        private static readonly Dictionary<string, Commodity[][]> TierLists = Commodities
            .GroupBy(x => x.Merchant).ToDictionary(group => group.Key, group => Enumerable.Range(1, Progression.MaximumTier)
                .Select(tier => group.Where(x => x.UnlockTier == tier).ToArray()).ToArray());

        /// <summary>
        /// A commodity counts when its merchant's level, clamped by HighestEligibleTier, has the
        /// market enabled and has unlocked it. Grand-only items also need the level to allow grand
        /// bounties, and the prefab must be registered. Prefabs shared by several merchants are
        /// returned once, ignoring case.
        /// </summary>
        internal static IEnumerable<string> MarketPrefabs(EconomyState state)
        {
            return Commodities.Where(x =>
            {
                int level = state.Tier(x.Merchant);
                int tier = HighestEligibleTier(level);
                return state.MarketEnabled(tier) && x.UnlockTier <= tier && (!x.GrandOnly || Tuning.Progression.HasGrandBounties(level)) && Compatibility.Registered(x.Prefab);
            })
                .Select(x => x.Prefab).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clamps into 1..MaximumTier and also to the plugin's highest unlocked tier. For example,
        /// MaximumTier 5, unlocked 3 and level 4 give 3, while level 0 gives 1.
        /// </summary>
        internal static int HighestEligibleTier(int level, bool restrictionsRemoved = false)
        {
            return Math.Max(1, Math.Min(Progression.MaximumTier, Math.Min(level, Plugin.HighestUnlockedTier(restrictionsRemoved))));
        }

        /// <summary>
        /// Returns null for an unknown merchant, too few standard candidates, or a total price
        /// above int range. A grand bounty uses GrandSlots: its last slot is the preferred one,
        /// which may draw grand-only items, and the slot before it is the rare slot. A standard
        /// bounty makes its last slot the rare one.
        /// </summary>
        internal static AssignedContract GenerateBounty(EconomyState state, string merchant, long player, int tier, bool forceGrand = false)
        {
            if (!TierLists.TryGetValue(merchant, out Commodity[][] bands)) return null;
            BuildEligibleCommodityPools(state, merchant, tier, bands, out List<Commodity> standard, out List<Commodity> grandCommodities);
            // forceGrand skips the chance roll but not the tier check.
            var grand = Tuning.Progression.HasGrandBounties(tier) && (forceGrand || Random.Next(100) < GrandChance.Value);
            Tuning.BountyTier range = Tuning.BountyRewards.ByTier[tier];
            int itemCount = grand ? range.GrandSlots : range.StandardSlots;
            // Each pick removes one item from standard or grandOnly, and selection can always fall
            // back to standard, so this count guards every slot.
            if (standard.Count < itemCount) return null;

            BountyItem[] items = new BountyItem[itemCount];
            int[] unitValues = new int[itemCount], itemCaps = new int[itemCount];
            var hasTrophy = false;
            var hasBulkItem = false;
            for (int i = 0; i < itemCount; i++)
            {
                var preferredSlot = grand && i == itemCount - 1;
                var rareSlot = grand ? i == itemCount - 2 : i == itemCount - 1;
                // Bulk is requested only in the rare slot and only if no earlier pick was a bulk
                // item.
                Commodity selected = SelectBountyCommodity(state, tier, standard, grandCommodities, preferredSlot, hasTrophy, rareSlot && !hasBulkItem);
                string prefab = selected.Prefab;
                int unitValue = selected.CoinsPerUnit;
                var trophy = Prefabs.IsTrophy(selected.Prefab);
                hasTrophy |= trophy;
                hasBulkItem |= unitValue <= Tuning.BountyRewards.BulkValueLimit;
                var rareQuantity = trophy || unitValue >= Tuning.BountyRewards.RareValueThreshold;
                // Cheap non-trophy items start at 1; trophies and valuable items start at the
                // tier-scaled quantity. AllocateRewardBudget later resets every amount to 1 but
                // uses this starting value as the base for its rarity caps.
                int amount = !rareQuantity && unitValue < Tuning.BountyRewards.VeryRareValueThreshold ? 1 : RareQuantity(selected, tier, preferredSlot);
                unitValues[i] = unitValue;
                // Only a rare item in the preferred slot is held to GrandQuantityCap;
                // AllocateRewardBudget tightens every cap further.
                itemCaps[i] = preferredSlot && rareQuantity ? selected.GrandQuantityCap : MaximumBountyQuantity;
                items[i] = new BountyItem { Prefab = prefab, Amount = amount };
            }

            AllocateRewardBudget(items, unitValues, itemCaps, tier, grand);
            double price = 0;
            for (int i = 0; i < items.Length; i++)
            {
                int requestedQuantity = items[i].Amount;
                int unitValue = unitValues[i];
                // The market factor changes the delivered quantity, but the price uses
                // requestedQuantity, so the coin reward stays as budgeted. The stored unit value
                // is then spread over the new amount. Example: 10 requested at 5 coins with payout
                // factor 1 and market factor 1.5 gives amount 15, adds 50 to price and gives a
                // unit value of 50/15 before PositiveInt.
                double marketFactor = state.BountyQuantityFactor(items[i].Prefab, tier, unitValue);
                double payoutFactor = state.MarketTuning.BountyPayoutFactor;
                items[i].Amount = EconomyState.PositiveInt(requestedQuantity * marketFactor, itemCaps[i]);
                price += (double)requestedQuantity * unitValue * payoutFactor;
                unitValues[i] = EconomyState.PositiveInt((double)requestedQuantity * unitValue * payoutFactor / items[i].Amount);
            }

            // The sum is held as a double so the range check can happen before the conversion to
            // int.
            if (price > int.MaxValue) return null;
            var reward = EconomyState.PositiveInt(price);
            var assigned = DateTime.UtcNow.Ticks;
            // The "N" format writes the GUID as 32 hex digits with no hyphens.
            var id = merchant + "_Random_" + Guid.NewGuid().ToString("N");
            var generated = new BountySpec { Id = id, Tier = tier, Grand = grand, Items = items, RewardCoins = reward, PreferredPrefab = grand ? items[itemCount - 1].Prefab : null };
            // One reward unit per required item, plus one extra for a grand bounty.
            var rewards = MakeEnchantingRewards(tier, grand, items.Length + (grand ? 1 : 0));
            return new AssignedContract { Merchant = merchant, Player = player, ContractId = id, Grand = grand,
                RequirementsSnapshot = FormatRequirements(generated), RewardSnapshot = reward, ItemRewardsSnapshot = FormatRewards(rewards),
                CommodityValuesSnapshot = string.Join(",", unitValues.Select(x => x.ToString())),
                Tier = tier, PreferredPrefab = generated.PreferredPrefab, AssignedUtcTicks = assigned, ExpiresUtcTicks = assigned + TimeSpan.FromMinutes(RefreshMinutes.Value).Ticks };
        }

        /// <summary>
        /// Walks the bands for tiers 1..tier, so tier must not exceed the band count. Unregistered
        /// prefabs are skipped, and a warning is logged once per merchant:prefab unless the entry
        /// is Optional. Items whose market value is below 1 or above int range are dropped, and the
        /// rest are split by GrandOnly.
        /// </summary>
        private static void BuildEligibleCommodityPools(EconomyState state, string merchant, int tier, Commodity[][] bands, out List<Commodity> standard, out List<Commodity> grandOnly)
        {
            standard = new List<Commodity>();
            grandOnly = new List<Commodity>();
            var eligiblePrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < tier; index++)
            {
                foreach (Commodity entry in bands[index])
                {
                    string prefab = entry.Prefab;
                    if (!eligiblePrefabs.Add(prefab)) continue;
                    if (!Compatibility.Registered(prefab)) { if (!entry.Optional && MissingWarnings.Add(merchant + ":" + prefab) && Plugin.Log != null) Plugin.Log.LogWarning("Contract item not registered in ObjectDB (no substitution): " + merchant + " tier " + (index + 1) + " " + prefab); continue; }
                    double price = state.MarketValue(prefab, entry.CoinsPerUnit, tier);
                    if (price < 1 || price > int.MaxValue) continue;
                    if (entry.GrandOnly) grandOnly.Add(entry);
                    else standard.Add(entry);
                }
            }
        }

        /// <summary>
        /// Once a trophy is chosen, later standard picks exclude trophies. needsBulk narrows the
        /// pool to non-trophy items at or under BulkValueLimit when any exist. If filtering empties
        /// the pool, the whole standard list is used instead. The chosen item is removed from its
        /// source list, so it cannot repeat in this bounty.
        /// </summary>
        private static Commodity SelectBountyCommodity(EconomyState state, int tier, List<Commodity> standard,
            List<Commodity> grandOnly, bool preferredSlot, bool hasTrophy, bool needsBulk)
        {
            List<Commodity> pool = hasTrophy ? standard.Where(item => !Prefabs.IsTrophy(item.Prefab)).ToList() : standard;
            if (needsBulk)
            {
                var bulkSafe = pool.Where(item => !Prefabs.IsTrophy(item.Prefab)
                    && item.CoinsPerUnit <= Tuning.BountyRewards.BulkValueLimit).ToList();
                if (bulkSafe.Count > 0) pool = bulkSafe;
            }
            if (pool.Count == 0) pool = standard;

            var grandCandidates = preferredSlot ? grandOnly : null;
            int selectedIndex = SelectMarketWeightedIndex(state, tier, pool, grandCandidates);
            // The weighted index runs over pool first and then grandOnly, so indices past
            // pool.Count point into grandOnly.
            if (selectedIndex >= pool.Count)
            {
                int grandIndex = selectedIndex - pool.Count;
                Commodity selectedGrandCommodity = grandOnly[grandIndex];
                grandOnly.RemoveAt(grandIndex);
                return selectedGrandCommodity;
            }
            Commodity selected = pool[selectedIndex];
            standard.Remove(selected);
            return selected;
        }

        /// <summary>
        /// Roulette pick weighted by MarketFactor, with each weight divided by the largest.
        /// Example: factors 2, 1, 1 become 1, 0.5, 0.5 with total 2. A cursor of 1.2 drops to 0.2
        /// and then to -0.3, giving index 1. The final return catches floating-point leftovers.
        /// </summary>
        private static int SelectMarketWeightedIndex(EconomyState state, int tier, List<Commodity> standard,
            List<Commodity> grandCandidates)
        {
            int count = standard.Count + (grandCandidates?.Count ?? 0);
            double[] weights = new double[count];
            double maxWeight = 0;
            for (int index = 0; index < count; index++)
            {
                weights[index] = state.MarketFactor((index < standard.Count
                    ? standard[index] : grandCandidates[index - standard.Count]).Prefab, tier);
                maxWeight = Math.Max(maxWeight, weights[index]);
            }

            double total = 0;
            for (int index = 0; index < count; index++) total += weights[index] / maxWeight;
            double cursor = Random.NextDouble() * total;
            for (int index = 0; index < count; index++)
            {
                cursor -= weights[index] / maxWeight;
                if (cursor < 0) return index;
            }
            return count - 1;
        }

        /// <summary>
        /// Draws a budget from MinimumReward+BudgetPadding to MaximumReward inclusive (Next's upper
        /// bound is exclusive) and scales it with GrandAmount for grand bounties. It then caps each
        /// item by rarity relative to its starting amount, resets every amount to 1 and spends what
        /// remains in proportional passes.
        /// </summary>
        private static void AllocateRewardBudget(BountyItem[] items, int[] unitValues, int[] itemCaps, int tier, bool grand)
        {
            Tuning.BountyTier range = Tuning.BountyRewards.ByTier[tier];
            long budget = Random.Next(range.MinimumReward + Tuning.BountyRewards.BudgetPadding,
                range.MaximumReward + 1);
            if (grand) budget = Tuning.GrandAmount(budget);
            int itemCount = items.Length;
            int[] maximumByRarity = new int[itemCount];
            double[] preferences = new double[itemCount];
            long cost = 0;
            // amount 1 is always allowed, so generation cannot land on zero
            for (int i = 0; i < itemCount; i++)
            {
                int unitValue = unitValues[i];
                int amount = items[i].Amount;
                // The first matching rarity rule sets the cap: trophies keep their starting
                // amount, and very rare or rare items multiply it. For example, a start of 4 with
                // multiplier 3 caps the item at 12.
                long cap = Math.Min(MaximumBountyQuantity, itemCaps[i]);
                if (Prefabs.IsTrophy(items[i].Prefab)) cap = Math.Min(cap, amount);
                else if (unitValue >= Tuning.BountyRewards.VeryRareValueThreshold)
                    cap = Math.Min(cap, (long)amount * Tuning.BountyRewards.VeryRareQuantityMultiplier);
                else if (unitValue >= Tuning.BountyRewards.RareValueThreshold)
                    cap = Math.Min(cap, (long)amount * Tuning.BountyRewards.RareQuantityMultiplier);
                maximumByRarity[i] = (int)cap;
                // The tightened caps are written back, so GenerateBounty's market-factor step
                // clamps to them.
                itemCaps[i] = maximumByRarity[i];
                items[i].Amount = 1;
                // The weight is 1 divided by the square root of the unit value, so cheap items get
                // more coins but less than in proportion. The preferred grand slot is multiplied
                // by PreferredWeight. For example, unit values 4 and 100 give weights 0.5 and 0.1.
                preferences[i] = (grand && i == itemCount - 1 ? Tuning.BountyRewards.PreferredWeight : 1)
                    / Math.Sqrt(unitValue);
                // Cost starts at one unit of every item; if that already meets the budget, no pass
                // runs.
                cost += unitValue;
            }

            // Each pass shares the remainder among items that are below their cap and can afford
            // one unit, and each takes floor(share/unitValue) units. Example: remaining 100 and
            // weights 0.5 and 0.1 give shares 83 and 16. With unit values 4 and 100 the gains are
            // 20 and 0, so cost rises by 80.
            for (int pass = 0; pass < MaximumAllocationPasses && cost < budget; pass++)
            {
                long remaining = budget - cost;
                double preferenceTotal = 0;
                for (int j = 0; j < itemCount; j++)
                    if (items[j].Amount < maximumByRarity[j] && unitValues[j] <= remaining)
                        preferenceTotal += preferences[j];
                if (preferenceTotal <= 0) break;
                long pass_delta = 0;
                for (int i = 0; i < itemCount; i++)
                {
                    int unitValue = unitValues[i];
                    if (items[i].Amount >= maximumByRarity[i] || unitValue > remaining) continue;
                    long share = (long)Math.Floor(remaining * preferences[i] / preferenceTotal);
                    long gain = Math.Min((long)maximumByRarity[i] - items[i].Amount, share / unitValue);
                    if (gain <= 0) continue;
                    items[i].Amount += (int)gain;
                    pass_delta += gain * unitValue;
                }
                // When rounding stalls every item, the cheapest affordable item takes as many
                // units as fit. Since it can afford a unit and is below its cap, it gains at least
                // one unit, so the pass makes progress.
                if (pass_delta == 0)
                {
                    int cheapest = -1;
                    for (int k = 0; k < itemCount; k++)
                        if (items[k].Amount < maximumByRarity[k] && unitValues[k] <= remaining)
                            if (cheapest < 0 || unitValues[k] < unitValues[cheapest]) cheapest = k;
                    if (cheapest < 0) break;
                    int unitValue = unitValues[cheapest];
                    long gain = Math.Min((long)maximumByRarity[cheapest] - items[cheapest].Amount,
                        remaining / unitValue);
                    items[cheapest].Amount += (int)gain;
                    pass_delta = gain * unitValue;
                }
                cost += pass_delta;
            }
        }

        /// <summary>
        /// Distinct prefabs sorted ignoring case; Optional entries appear only when registered.
        /// </summary>
        internal static string[] ListedCommodities()
        {
            return Commodities.Where(x => !x.Optional || Compatibility.Registered(x.Prefab)).Select(x => x.Prefab).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Non-optional entries count as listed even when unregistered; only Optional ones need
        /// registration.
        /// </summary>
        internal static bool IsListedCommodity(string merchant, string prefab)
        {
            return !string.IsNullOrEmpty(merchant) && !string.IsNullOrEmpty(prefab)
                && TierLists.ContainsKey(merchant)
                && Balance.TryGetValue(merchant + ":" + prefab, out Commodity entry)
                && (!entry.Optional || Compatibility.Registered(entry.Prefab));
        }

        /// <summary>
        /// Reads CommodityValuesSnapshot. Any problem, such as a blank string, the wrong count or a
        /// non-positive or non-integer part, yields count ones and never a partial result. For
        /// example, "5,abc" with count 2 gives [1,1].
        /// </summary>
        public static int[] ParseCommodityValues(string value, int count)
        {
            if (string.IsNullOrWhiteSpace(value)) return Enumerable.Repeat(1, count).ToArray();
            string[] parts = value.Split(',');
            if (parts.Length != count) return Enumerable.Repeat(1, count).ToArray();
            var result = new int[count];
            for (int i = 0; i < count; i++)
                if (!int.TryParse(parts[i], out result[i]) || result[i] <= 0) return Enumerable.Repeat(1, count).ToArray();
            return result;
        }

        internal static RewardItemSpec[] MakeEnchantingRewards(int tier, bool grand, int rewardUnits, System.Random rng = null)
        {
            // A caller-supplied generator takes precedence over the shared one.
            return Compatibility.Roll(tier, grand, rewardUnits, rng ?? Random);
        }

        /// <summary>
        /// Reports false before ObjectDB exists. Otherwise it reports true when a requirement is an
        /// unregistered Optional commodity of this merchant, or any reward prefab is unregistered.
        /// Snapshots that fail to parse skip their check.
        /// </summary>
        internal static bool HasUnavailableOptionalContent(AssignedContract assignment)
        {
            if (assignment == null || ObjectDB.instance == null) return false;
            BountyItem[] required = ParseItems(assignment.RequirementsSnapshot);
            if (required != null && required.Any(item => Balance.TryGetValue(assignment.Merchant + ":" + item.Prefab, out Commodity entry)
                && entry.Optional && !Compatibility.Registered(item.Prefab))) return true;
            RewardItemSpec[] rewards = ParseRewards(assignment.ItemRewardsSnapshot);
            return rewards != null && rewards.Any(reward => !Compatibility.Registered(reward.Prefab));
        }

        public static string FormatRewards(RewardItemSpec[] items)
        {
            // Writes "prefab:amount" pairs joined by commas, which ParseRewards reads back; null
            // becomes an empty string.
            return items == null ? "" : string.Join(",", items.Select(i => i.Prefab + ":" + i.Amount));
        }

        /// <summary>
        /// A blank snapshot gives an empty array, but any malformed entry makes the whole result
        /// null, which FromAssignment treats as a corrupt contract. Splitting on every colon means
        /// a prefab name containing ':' is rejected.
        /// </summary>
        public static RewardItemSpec[] ParseRewards(string snapshot)
        {
            if (string.IsNullOrWhiteSpace(snapshot)) return Array.Empty<RewardItemSpec>();
            var result = new List<RewardItemSpec>();
            foreach (string entry in snapshot.Split(','))
            {
                var parts = entry.Trim().Split(':');
                if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || !int.TryParse(parts[1], out int amount) || amount <= 0) return null;
                result.Add(new RewardItemSpec { Prefab = parts[0], Amount = amount });
            }
            return result.ToArray();
        }

        public static string FormatRequirements(BountySpec spec)
        {
            // Uses the same pair format, read back by ParseItems.
            return spec == null ? "" : string.Join(",", spec.Items.Select(i => i.Prefab + ":" + i.Amount));
        }

        /// <summary>
        /// Returns null when the requirements fail to parse, the coin reward is not positive, or
        /// the reward snapshot is malformed. Reward items are then filtered through
        /// Compatibility.Available. The merchant, expiry and commodity values are not carried over.
        /// </summary>
        public static BountySpec FromAssignment(AssignedContract assignment)
        {
            if (assignment == null) return null;
            var result = new BountySpec { Id = assignment.ContractId };
            var parsed = ParseItems(assignment.RequirementsSnapshot);
            if (parsed == null || assignment.RewardSnapshot <= 0) return null;
            result.AssignedUtcTicks = assignment.AssignedUtcTicks;
            result.Items = parsed;
            result.RewardCoins = assignment.RewardSnapshot;
            result.RewardItems = ParseRewards(assignment.ItemRewardsSnapshot);
            if (result.RewardItems == null) return null;
            result.RewardItems = Compatibility.Available(result.RewardItems);
            result.Grand = assignment.Grand;
            result.Tier = assignment.Tier;
            result.PreferredPrefab = assignment.PreferredPrefab;
            return result;
        }

        /// <summary>
        /// Accepts 2 to 6 entries with distinct names (ignoring case) and amounts of at least 1. It
        /// splits at the last colon, so unlike ParseRewards a prefab may contain ':'. For example,
        /// "Wood:10,Stone:5" parses, but "Wood:10" alone is rejected.
        /// </summary>
        private static BountyItem[] ParseItems(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var entries = value.Split(',');
            if (entries.Length < 2 || entries.Length > 6) return null;
            var items = new List<BountyItem>();
            var prefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in entries)
            {
                int separator = entry.LastIndexOf(':');
                if (separator < 1) return null;
                string prefab = entry.Substring(0, separator).Trim();
                if (!prefabs.Add(prefab) || !int.TryParse(entry.Substring(separator + 1).Trim(), out int amount) || amount < 1) return null;
                items.Add(new BountyItem { Prefab = prefab, Amount = amount });
            }
            return items.ToArray();
        }

        internal static int CommodityCount(string merchant, int tier)
        {
            if (string.IsNullOrEmpty(merchant) || !TierLists.TryGetValue(merchant, out Commodity[][] bands)) return 0;
            // The tier is clamped to between 1 and the band count, so tier 0 counts the first band
            // only.
            return bands.Take(Math.Max(1, Math.Min(tier, bands.Length))).SelectMany(band => band).Select(item => item.Prefab)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count(prefab => IsListedCommodity(merchant, prefab));
        }

        /// <summary>
        /// Interpolates linearly from BaseQuantity at UnlockTier to MaxTierQuantity at MaximumTier,
        /// rounding halves away from zero, and clamps to 1..MaximumBountyQuantity. Example: base 2,
        /// max 10, unlock 1, MaximumTier 5 and merchant tier 3 give 2+round(8*2/4) = 6.
        /// </summary>
        private static int ScaledQuantity(Commodity entry, int merchantTier)
        {
            int numerator = Math.Max(0, Math.Min(Progression.MaximumTier, merchantTier) - entry.UnlockTier);
            int denominator = Math.Max(1, Progression.MaximumTier - entry.UnlockTier);
            long range = (long)entry.MaxTierQuantity - entry.BaseQuantity;
            int raw = entry.UnlockTier == Progression.MaximumTier ? entry.BaseQuantity : entry.BaseQuantity + (int)Math.Round(range * (double)numerator / denominator, MidpointRounding.AwayFromZero);
            return Math.Max(1, Math.Min(MaximumBountyQuantity, raw));
        }

        /// <summary>
        /// Callers pass preferredSlot as grand; only that slot applies GrandAmount and then
        /// GrandQuantityCap.
        /// </summary>
        private static int RareQuantity(Commodity entry, int merchantTier, bool grand)
        {
            int scaled = ScaledQuantity(entry, merchantTier);
            if (!grand) return scaled;
            long multiplied = Tuning.GrandAmount(scaled);
            return Math.Max(1, Math.Min(MaximumBountyQuantity, (int)Math.Min((long)entry.GrandQuantityCap, multiplied)));
        }

        /// <summary>
        /// Ceiling on any single item's quantity during generation.
        /// </summary>
        private const int MaximumBountyQuantity = 100000;
        private static readonly System.Random Random = new System.Random();
        /// <summary>
        /// Holds merchant:prefab keys already warned about; it uses the default case-sensitive
        /// comparer.
        /// </summary>
        private static readonly HashSet<string> MissingWarnings = new HashSet<string>();
        /// <summary>
        /// Built on first use; for each prefab, ignoring case, the first commodity in table order
        /// supplies the value.
        /// </summary>
        private static readonly Lazy<Dictionary<string, int>> BaseValues = new Lazy<Dictionary<string, int>>(() =>
            Commodities.GroupBy(x => x.Prefab, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First().CoinsPerUnit, StringComparer.OrdinalIgnoreCase));
        /// <summary>
        /// Unknown prefabs give 0.
        /// </summary>
        internal static int BaseUnitValue(string prefab) { return BaseValues.Value.TryGetValue(prefab, out int value) ? value : 0; }
    }

    /// <summary>
    /// One required delivery line; GenerateBounty rewrites Amount several times before it is final.
    /// </summary>
    internal sealed class BountyItem { public string Prefab; public int Amount; }
    internal sealed class RewardItemSpec { public string Prefab; public int Amount; }

    internal sealed class BountySpec
    {
        public string Id; public long AssignedUtcTicks; public int Tier; public bool Grand;
        public BountyItem[] Items; public int RewardCoins; public string PreferredPrefab;
        /// <summary>
        /// Starts as an empty array, so a spec built without rewards still has a non-null list.
        /// </summary>
        public RewardItemSpec[] RewardItems = Array.Empty<RewardItemSpec>();
    }
}
