/*
 * Glue for optional content. It covers gem rewards, the Monstrum commodity and shop tables, checks
 * that a prefab is registered, and progression tiers read from world global keys.
 * Compatibility.Roll uses the Epic Loot rewards when that roll returned entries or any Dust prefab
 * is registered. It falls back to gems only when both fail.
 */
using System;
using System.Linq;

namespace BeltaRa
{
    internal static class Jewelcrafting
    {
        /// <summary>
        /// Draws count gems uniformly, with replacement, from the registered gem prefabs and merges
        /// repeats. Example: draws A, A, B yield A 2 and B 1. A count of zero or no registered gems
        /// gives an empty array.
        /// </summary>
        internal static RewardItemSpec[] Rewards(int tier, bool grand, Random random)
        {
            string[] available = Tuning.Jewelcrafting.Gems.Where(Compatibility.Registered).ToArray();
            if (available.Length == 0) return Array.Empty<RewardItemSpec>();
            Tuning.GemTier row = Tuning.Jewelcrafting.ByTier[Math.Max(1, Math.Min(Progression.MaximumTier, tier))];
            int count = grand ? row.Grand : row.Standard;
            var quantities = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                string prefab = available[random.Next(available.Length)];
                quantities.TryGetValue(prefab, out int current);
                quantities[prefab] = current + 1;
            }
            return quantities.Select(x => new RewardItemSpec { Prefab = x.Key, Amount = x.Value }).ToArray();
        }
    }

    internal static class Monstrum
    {
        internal static BountyCatalog.Commodity[] Commodities()
            => Tuning.Monstrum.Items.Select(item => new BountyCatalog.Commodity(
                MerchantIdentity.Name(item.Merchant), item.Prefab, item.UnlockTier, item.BaseQuantity,
                item.MaxTierQuantity, item.GrandQuantityCap, item.CoinsPerUnit, item.GrandOnly, true)).ToArray();
        /// <summary>
        /// Only items with positive BaseStock get a listing, and every listing is non-premium and
        /// optional.
        /// </summary>
        internal static BuyListing[] Listings()
            => Tuning.Monstrum.Items.Where(item => item.BaseStock > 0)
                .Select(item => MerchantBuyCatalog.Listing(MerchantIdentity.Name(item.Merchant), item.Prefab,
                    item.UnlockTier, item.BaseUnitPrice, item.BaseStock, premium: false, optional: true))
                .ToArray();
    }

    internal static class Compatibility
    {
        /// <summary>
        /// True only when the item database exists and has a prefab of that name with an ItemDrop
        /// component. Before the database is loaded, every name reports false.
        /// </summary>
        internal static bool Registered(string name)
        {
            UnityEngine.GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
            return prefab != null && prefab.GetComponent<ItemDrop>() != null;
        }
        internal static RewardItemSpec[] Roll(int tier, bool grand, int units, System.Random random)
        {
            RewardItemSpec[] epic = EpicLoot.Rewards(tier, grand, units, random);
            return epic.Length > 0 || EpicLoot.Present ? epic : Jewelcrafting.Rewards(tier, grand, random);
        }
        /// <summary>
        /// Drops null entries, amounts of zero or less and unregistered prefabs. A null array gives
        /// an empty one.
        /// </summary>
        internal static RewardItemSpec[] Available(RewardItemSpec[] rewards)
            => rewards?.Where(r => r is not null && r.Amount > 0 && Registered(r.Prefab)).ToArray() ?? Array.Empty<RewardItemSpec>();
    }

    internal static class Progression
    {
        internal const int MaximumTier = 7;
        /// <summary>
        /// Without a key requirement every tier is open. Otherwise Gates is sorted by tier, so
        /// scanning from the end returns the highest tier whose global key is set. The result is 1
        /// when no key is set or the zone system is not loaded.
        /// </summary>
        internal static int HighestUnlockedTier(bool requiresKey)
        {
            if (!requiresKey) return MaximumTier;
            if (ZoneSystem.instance == null) return 1;
            for (int index = Gates.Length - 1; index >= 0; index--)
                if (ZoneSystem.instance.GetGlobalKey(Gates[index].Key)) return Gates[index].Tier;
            return 1;
        }
        private static Tuning.GateDefinition ForTier(int tier)
        {
            foreach (Tuning.GateDefinition gate in Gates)
                if (gate.Tier == tier) return gate;
            return null;
        }
        /// <summary>
        /// Falls back to generic wording when no gate is defined for the tier.
        /// </summary>
        internal static string GateLabel(int tier)
        {
            Tuning.GateDefinition gate = ForTier(tier);
            return gate is not null ? "defeating " + gate.Boss : "world progression";
        }
        internal static string GateTrophy(int tier)
        {
            // An empty trophy name becomes null, so callers test only for null.
            string trophy = ForTier(tier)?.Trophy;
            return string.IsNullOrEmpty(trophy) ? null : trophy;
        }
        private static readonly Tuning.GateDefinition[] Gates
            = Tuning.Progression.Gates.OrderBy(gate => gate.Tier).ToArray();
    }
}
