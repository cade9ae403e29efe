/*
 * Helpers that treat a bounty contract as a value: they deep-copy it, hash its fields into a
 * SHA-256 fingerprint, compare two contracts field by field, flatten it into an object list, and
 * list its payouts with coins first. Fingerprint, SameContract and AppendContent walk the same
 * fields in the same order: id, assigned ticks, tier, grand flag, preferred prefab and coins, then
 * the length-prefixed items and rewards. All three read a null prefab as an empty string, so a
 * change to the contract's shape has to reach all three.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace BeltaRa
{
    internal static class BountyOffer
    {
        /// <summary>
        /// Returns a deep copy with new item and reward objects, so edits to the copy leave the
        /// source's arrays alone. A null spec, a null Items array or any null item gives null. A
        /// null RewardItems array becomes an empty array in the copy, so Fingerprint and
        /// SameContract accept the copy where they reject the source.
        /// </summary>
        internal static BountySpec Copy(BountySpec spec)
            => spec?.Items is null || spec.Items.Any(item => item is null)
            ? null
            : new BountySpec
            {
                Id = spec.Id,
                AssignedUtcTicks = spec.AssignedUtcTicks,
                Tier = spec.Tier,
                Grand = spec.Grand,
                RewardCoins = spec.RewardCoins,
                PreferredPrefab = spec.PreferredPrefab,
                Items = spec.Items
                    .Select(item => new BountyItem { Prefab = item.Prefab, Amount = item.Amount })
                    .ToArray(),
                RewardItems = spec.RewardItems is null
                    ? Array.Empty<RewardItemSpec>()
                    : spec.RewardItems.Select(reward => new RewardItemSpec { Prefab = reward.Prefab, Amount = reward.Amount }).ToArray(),
            };

        /// <summary>
        /// Serializes the contract with BinaryWriter and returns the Base64 SHA-256 of those bytes.
        /// Array lengths are written before their entries, so moving an entry from Items to
        /// RewardItems changes the hash. Returns an empty string when the spec, either array or the
        /// id is missing.
        /// </summary>
        internal static string Fingerprint(BountySpec spec)
        {
            if (spec?.Items is null || spec.RewardItems is null || string.IsNullOrEmpty(spec.Id))
            {
                return "";
            }

            using MemoryStream stream = new MemoryStream();
            using BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(spec.Id);
            writer.Write(spec.AssignedUtcTicks);
            writer.Write(spec.Tier);
            writer.Write(spec.Grand);
            writer.Write(spec.PreferredPrefab ?? "");
            writer.Write(spec.RewardCoins);
            writer.Write(spec.Items.Length);
            foreach (BountyItem item in spec.Items)
            {
                // A null entry aborts the whole fingerprint instead of being skipped, even after
                // earlier fields were written, so a partial contract gets no hash.
                if (item is null)
                {
                    return "";
                }

                writer.Write(item.Prefab ?? "");
                writer.Write(item.Amount);
            }
            writer.Write(spec.RewardItems.Length);
            foreach (RewardItemSpec reward in spec.RewardItems)
            {
                if (reward is null)
                {
                    return "";
                }

                writer.Write(reward.Prefab ?? "");
                writer.Write(reward.Amount);
            }
            using SHA256 sha = SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(stream.ToArray()));
        }

        /// <summary>
        /// Requires a non-empty expected value because Fingerprint returns "" for incomplete
        /// contracts, which would otherwise match an empty expectation.
        /// </summary>
        internal static bool Matches(BountySpec contract, string expected)
            => !string.IsNullOrEmpty(expected)
            && string.Equals(Fingerprint(contract), expected, StringComparison.Ordinal);

        /// <summary>
        /// Compares fields directly, with Fingerprint's completeness rules: an id, both arrays and
        /// no null entries, with a null prefab equal to an empty one. Items are compared by index,
        /// so the same items in a different order are not the same contract.
        /// </summary>
        internal static bool SameContract(BountySpec a, BountySpec b)
        {
            if (a?.Items is null || b?.Items is null || a.RewardItems is null || b.RewardItems is null ||
                string.IsNullOrEmpty(a.Id) || a.Id != b.Id || a.AssignedUtcTicks != b.AssignedUtcTicks ||
                a.Tier != b.Tier || a.Grand != b.Grand || a.RewardCoins != b.RewardCoins ||
                (a.PreferredPrefab ?? "") != (b.PreferredPrefab ?? ""))
            {
                return false;
            }
            if (a.Items.Length != b.Items.Length || a.RewardItems.Length != b.RewardItems.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Items.Length; i++)
            {
                if (a.Items[i] is null || b.Items[i] is null || (a.Items[i].Prefab ?? "") != (b.Items[i].Prefab ?? "") ||
                    a.Items[i].Amount != b.Items[i].Amount)
                {
                    return false;
                }
            }
            for (int i = 0; i < a.RewardItems.Length; i++)
            {
                if (a.RewardItems[i] is null || b.RewardItems[i] is null ||
                    (a.RewardItems[i].Prefab ?? "") != (b.RewardItems[i].Prefab ?? "") ||
                    a.RewardItems[i].Amount != b.RewardItems[i].Amount)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Appends a completeness flag and, only when it is true, the fields in Fingerprint's
        /// order. Example: a complete contract with two items and one reward adds 1 + 6 + 1 + 4 + 1
        /// + 2 = 15 entries, while an incomplete one adds just false.
        /// </summary>
        internal static void AppendContent(List<object> content, BountySpec spec)
        {
            bool complete = spec?.Items is not null && spec.RewardItems is not null &&
                !string.IsNullOrEmpty(spec.Id) && spec.Items.All(item => item is not null) &&
                spec.RewardItems.All(reward => reward is not null);
            content.Add(complete);
            if (!complete) return;
            content.Add(spec.Id);
            content.Add(spec.AssignedUtcTicks);
            content.Add(spec.Tier);
            content.Add(spec.Grand);
            content.Add(spec.PreferredPrefab ?? "");
            content.Add(spec.RewardCoins);
            content.Add(spec.Items.Length);
            foreach (BountyItem item in spec.Items) { content.Add(item.Prefab ?? ""); content.Add(item.Amount); }
            content.Add(spec.RewardItems.Length);
            foreach (RewardItemSpec reward in spec.RewardItems) { content.Add(reward.Prefab ?? ""); content.Add(reward.Amount); }
        }

        /// <summary>
        /// The Coins entry comes first even when RewardCoins is zero. The reward objects that
        /// follow are the spec's own instances, not copies. A null spec gives an empty array.
        /// </summary>
        internal static RewardItemSpec[] AllRewards(BountySpec spec)
        {
            if (spec is null)
            {
                return Array.Empty<RewardItemSpec>();
            }
            List<RewardItemSpec> result = new List<RewardItemSpec> { new RewardItemSpec { Prefab = "Coins", Amount = spec.RewardCoins } };
            if (spec.RewardItems is not null) result.AddRange(spec.RewardItems);
            return result.ToArray();
        }
    }
}
