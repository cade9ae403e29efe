/*
 * Builds bounty rewards from material prefabs named as a family plus a rarity suffix. Rewards
 * reads per-tier base quantities and a rarity roll from the tuning table and rescales them by the
 * bounty's unit count. It then keeps only entries with a positive amount and a registered prefab.
 * Present reports whether any Dust prefab is registered, and Compatibility uses that to choose
 * between these rewards and gems.
 */
using System;
using System.Linq;

namespace BeltaRa
{
    internal static class EpicLoot
    {
        private const string Dust = "Dust";
        private const string Essence = "Essence";
        private const string Reagent = "Reagent";
        private const string Shard = "Shard";
        private const string Runestone = "Runestone";
        private static readonly string[] MaterialFamilies = { Dust, Essence, Reagent };
        private static readonly string[] RewardFamilies = { Dust, Essence, Reagent, Shard, Runestone };
        /// <summary>
        /// One Dust name per rarity. Present checks these names against the item database.
        /// </summary>
        private static readonly string[] DustPrefabs = Enum.GetValues(typeof(EpicRarity)).Cast<EpicRarity>().Select(rarity => Dust + EpicRarityNames.Suffix(rarity)).ToArray();
        internal static bool Present => DustPrefabs.Any(Compatibility.Registered);

        internal static RewardItemSpec[] Rewards(int tier, bool grand, int units, Random rng)
            => Compatibility.Available(ScaleEnchantingRewards(MakeBaseRewards(tier, grand, rng), units, rng));

        /// <summary>
        /// The tier is clamped to 1..MaximumTier before the table lookup. A single roll picks the
        /// rarity for every family: with a BonusChance of 25, rng.Next(100) values 0 to 24 select
        /// BonusRarity. Families with a quantity of zero or less are left out, and the rest keep
        /// RewardFamilies order.
        /// </summary>
        private static RewardItemSpec[] MakeBaseRewards(int tier, bool grand, Random rng)
        {
            int clamped = Math.Max(1, Math.Min(Progression.MaximumTier, tier));
            Tuning.EpicLootTier row = Tuning.EpicLoot.ByTier[clamped];
            Tuning.EpicLootAmounts amounts = grand ? row.Grand : row.Standard;
            int[] quantities = { amounts.Dust, amounts.Essence, amounts.Reagent, amounts.Shard, amounts.Runestone };
            string suffix = EpicRarityNames.Suffix(rng.Next(100) < row.BonusChance ? row.BonusRarity : row.Rarity);
            var rewards = new System.Collections.Generic.List<RewardItemSpec>(RewardFamilies.Length);
            for (int i = 0; i < RewardFamilies.Length; i++)
            {
                if (quantities[i] > 0)
                {
                    rewards.Add(new RewardItemSpec { Prefab = RewardFamilies[i] + suffix, Amount = quantities[i] });
                }
            }
            return rewards.ToArray();
        }

        /// <summary>
        /// Splits units, clamped to 1..16, into enchanting and augmenting by coin flips. Each
        /// material family gets the larger of its baseline amount times units, capped at
        /// int.MaxValue, and the sum of the per-operation floors. Families missing from the
        /// baseline still get the floor. Baseline Shard and Runestone amounts are dropped; instead
        /// there is one Runestone per enchant and one Shard per augment. Example: Dust 2, units 4,
        /// 3 enchants and 1 augment, with floors 5 and 3, give Dust max(8, 18) = 18.
        /// </summary>
        private static RewardItemSpec[] ScaleEnchantingRewards(RewardItemSpec[] baseline, int units, Random rng)
        {
            if (baseline.Length == 0) return Array.Empty<RewardItemSpec>();
            units = Math.Max(1, Math.Min(16, units));
            // The rarity is read back from the first entry's Dust name. When Dust was not first,
            // the baseline is returned unscaled.
            string rarity = baseline[0].Prefab.StartsWith(Dust, StringComparison.Ordinal) ? baseline[0].Prefab.Substring(Dust.Length) : "";
            if (string.IsNullOrEmpty(rarity)) return baseline;
            int enchanting = 0, augmenting = 0;
            for (int i = 0; i < units; i++) if (rng.Next(2) == 0) enchanting++; else augmenting++;
            int enchantingFloor = Tuning.EpicLoot.EnchantingMaterials * enchanting;
            int augmentingFloor = Tuning.EpicLoot.AugmentingMaterials * augmenting;
            var rewards = new System.Collections.Generic.List<RewardItemSpec>(RewardFamilies.Length);
            foreach (string family in MaterialFamilies)
            {
                RewardItemSpec original = baseline.FirstOrDefault(r => r.Prefab == family + rarity);
                int fromLineItems = original is null ? 0 : (int)Math.Min(int.MaxValue, (long)original.Amount * units);
                rewards.Add(new RewardItemSpec { Prefab = family + rarity, Amount = Math.Max(fromLineItems, enchantingFloor + augmentingFloor) });
            }
            if (enchanting > 0) rewards.Add(new RewardItemSpec { Prefab = Runestone + rarity, Amount = enchanting });
            if (augmenting > 0) rewards.Add(new RewardItemSpec { Prefab = Shard + rarity, Amount = augmenting });
            return rewards.ToArray();
        }
    }

    internal static class EpicRarityNames
    {
        /// <summary>
        /// Parse and Suffix map rarity names and enum values in both directions, and an unknown
        /// input throws instead of falling back to a default.
        /// </summary>
        internal static EpicRarity Parse(string name) => name switch
        {
            "Magic" => EpicRarity.Magic,
            "Rare" => EpicRarity.Rare,
            "Epic" => EpicRarity.Epic,
            "Legendary" => EpicRarity.Legendary,
            "Mythic" => EpicRarity.Mythic,
            "Ancient" => EpicRarity.Ancient,
            _ => throw new FormatException($"Unknown Epic Loot rarity: {name}")
        };

        internal static string Suffix(EpicRarity rarity) => rarity switch
        {
            EpicRarity.Magic => "Magic",
            EpicRarity.Rare => "Rare",
            EpicRarity.Epic => "Epic",
            EpicRarity.Legendary => "Legendary",
            EpicRarity.Mythic => "Mythic",
            EpicRarity.Ancient => "Ancient",
            _ => throw new ArgumentOutOfRangeException(nameof(rarity))
        };
    }

    internal enum EpicRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary,
        Mythic,
        Ancient
    }
}
