/*
 * Keeps the catalog of items that merchants sell and lets a client take the server's values for
 * it. XmlFiles writes serialized records through a temporary file and can read them back, with a
 * ".bak" fallback; Commit undoes a change unless its save reports success. BuyListing holds one
 * listing, whose Prefab and Key are recomputed whenever its override changes. MerchantBuyCatalog
 * builds static lists and lookups in Initialize and packs the visible listings into a packet. The
 * receiving side reads that packet into snapshots, applies them to local listings matched by
 * merchant and default prefab, and then rebuilds the prefab indexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace BeltaRa
{
    internal static class XmlFiles
    {
        internal const string BackupSuffix = ".bak";

        /// <summary>
        /// Rollback runs when save returns false and also when change or save throws; in that case
        /// the exception still propagates after rollback.
        /// </summary>
        internal static bool Commit(Action change, Func<bool> save, Action rollback)
        {
            var committed = false;
            try {
                change();
                committed = save();
                return committed;
            } finally {
                if (!committed) rollback();
            }
        }

        /// <summary>
        /// "as T" gives null both for an empty record and for a record of another type, so both
        /// cases raise InvalidDataException; the stream is closed either way.
        /// </summary>
        internal static T Read<T>(string path, XmlSerializer serializer) where T : class
        {
            using (var stream = File.OpenRead(path)) {
                var record = serializer.Deserialize(stream) as T;
                if (record == null) throw new InvalidDataException("Save contains no record: " + path);
                return record;
            }
        }

        /// <summary>
        /// Returns false with error left null when no backup file exists, and false with the caught
        /// exception when one exists but cannot be read, so callers can tell a missing backup from
        /// a broken one.
        /// </summary>
        internal static bool TryReadBackup<T>(string path, XmlSerializer serializer, out T backup,
            out Exception error) where T : class
        {
            backup = null;
            error = null;
            string backupPath = path + BackupSuffix;
            if (!File.Exists(backupPath)) return false;
            try {
                backup = Read<T>(backupPath, serializer);
                return true;
            } catch (Exception e) {
                error = e;
                return false;
            }
        }

        /// <summary>
        /// Serializes into path + ".tmp" and flushes it to disk before it touches the target. An
        /// existing target is swapped out by File.Replace, and with keepBackup its previous content
        /// becomes path + ".bak", the file TryReadBackup reads. A new target is simply moved into
        /// place.
        /// </summary>
        internal static void Write<T>(string path, XmlSerializer serializer, T value, bool keepBackup = false)
        {
            // Creates the parent folder when it is missing, so the temporary FileStream can be
            // opened.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) {
                serializer.Serialize(stream, value);
                stream.Flush(true);
            }
            if (File.Exists(path)) {
                File.Replace(temporary, path, keepBackup ? path + BackupSuffix : null);
                return;
            }
            File.Move(temporary, path);
        }
    }

    internal sealed class BuyListing
    {
        internal string Merchant { get; }
        internal string DefaultPrefab { get; }
        private string PrefabOverride { get; set; }
        internal string Prefab { get; private set; }
        internal int UnlockTier { get; private set; }
        internal int BaseUnitPrice { get; private set; }
        internal int BaseStock { get; private set; }
        internal bool Premium { get; }
        internal bool Optional { get; }
        internal string Key { get; private set; }

        internal BuyListing(string merchant, string prefab, int tier, int price, int stock,
            bool premium, bool optional)
        {
            Merchant = merchant;
            DefaultPrefab = prefab;
            // Premium listings start with no override, so Prefab falls back to DefaultPrefab.
            // Ordinary listings store their own prefab as the override: it resolves to the same
            // value but is sent as a non-empty string in snapshots.
            SetPrefabOverride(premium ? null : prefab);
            UnlockTier = tier; BaseUnitPrice = price; BaseStock = stock; Premium = premium;
            Optional = optional;
        }

        /// <summary>
        /// Keeps Prefab and Key in step with the override. For example, merchant "Trader" with
        /// override " Wood " gives Prefab "Wood" and Key "Trader:Wood".
        /// </summary>
        private void SetPrefabOverride(string value)
        {
            PrefabOverride = value;
            Prefab = ResolvePrefab(DefaultPrefab, value);
            Key = Merchant + ":" + Prefab;
        }

        /// <summary>
        /// A null, empty or whitespace override falls back to the default; any other override is
        /// trimmed. ApplySnapshot uses the same rule, so the keys it announces match the Keys
        /// listings compute.
        /// </summary>
        internal static string ResolvePrefab(string defaultPrefab, string prefabOverride)
        {
            return string.IsNullOrWhiteSpace(prefabOverride) ? defaultPrefab : prefabOverride.Trim();
        }

        /// <summary>
        /// Clamps the tier to 1..Progression.MaximumTier, the price to
        /// 1..ShopLimits.MaximumUnitPrice and the stock to 0..ShopLimits.MaximumBaseStock; a price
        /// of 0 becomes 1 and a stock of -5 becomes 0. The Key may change here, so the caller has
        /// to reindex afterwards.
        /// </summary>
        internal void ApplyServerValues(string prefabOverride, int tier, int price, int stock)
        {
            SetPrefabOverride(prefabOverride);
            UnlockTier = Math.Max(1, Math.Min(Progression.MaximumTier, tier));
            BaseUnitPrice = Math.Max(1, Math.Min(ShopLimits.MaximumUnitPrice, price));
            BaseStock = Math.Max(0, Math.Min(ShopLimits.MaximumBaseStock, stock));
        }

        /// <summary>
        /// The field order must match the reads in the ListingSnapshot constructor. A null override
        /// is written as "", which ResolvePrefab treats as no override.
        /// </summary>
        internal void WriteSnapshot(ZPackage packet)
        {
            packet.Write(Merchant);
            packet.Write(DefaultPrefab);
            packet.Write(PrefabOverride ?? "");
            packet.Write(UnlockTier);
            packet.Write(BaseUnitPrice);
            packet.Write(BaseStock);
        }
    }

    internal static class MerchantBuyCatalog
    {
        /// <summary>
        /// Upper bound on the count read from a packet, checked before the snapshot array is
        /// allocated.
        /// </summary>
        private const int MaximumListings = 256;

        /// <summary>
        /// Master list in Initialize order; every lookup below is built from it.
        /// </summary>
        private static readonly List<BuyListing> Items = new List<BuyListing>();
        /// <summary>
        /// Keyed by the listing's current Key (merchant:resolved prefab); the first listing wins on
        /// duplicates. IndexPrefabs rebuilds it.
        /// </summary>
        private static readonly Dictionary<string, BuyListing> ByPrefab =
            new Dictionary<string, BuyListing>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by merchant:default prefab, which overrides never change, so a snapshot can still
        /// find the local listing after its prefab was replaced.
        /// </summary>
        private static readonly Dictionary<string, BuyListing> ByDefault =
            new Dictionary<string, BuyListing>(StringComparer.Ordinal);
        private static readonly Dictionary<string, BuyListing[]> ByMerchant =
            new Dictionary<string, BuyListing[]>(StringComparer.Ordinal);
        /// <summary>
        /// Keys already warned about. Initialize does not clear it, so each missing listing is
        /// logged at most once.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        /// <summary>
        /// Keys announced by the most recently applied snapshot; OfferedByServer checks optional
        /// listings against it.
        /// </summary>
        private static readonly HashSet<string> RemoteListings = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> PremiumExcludedFromOrdinary =
            new HashSet<string>(Tuning.Shop.OrdinaryExclusions, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One listing per resolved prefab, matched case-insensitively across all merchants, where
        /// the first listing in Items order wins.
        /// </summary>
        private static readonly Dictionary<string, BuyListing> ByCommodity =
            new Dictionary<string, BuyListing>(StringComparer.OrdinalIgnoreCase);

        internal static void WriteSnapshot(ZPackage packet)
        {
            // Materialized once, so the count written first always matches the entries that
            // follow.
            var all = All.ToArray();
            packet.Write(all.Length);
            foreach (var listing in all) listing.WriteSnapshot(packet);
        }

        /// <summary>
        /// Only parses the packet and leaves the catalog unchanged; a negative count or a count
        /// above MaximumListings throws before any entry is read.
        /// </summary>
        internal static ListingSnapshot[] ReadSnapshot(ZPackage packet)
        {
            int count = packet.ReadInt();
            if (count < 0 || count > MaximumListings) throw new InvalidDataException("Invalid buy catalog size");
            var result = new ListingSnapshot[count];
            for (int i = 0; i < count; i++) result[i] = new ListingSnapshot(packet);
            return result;
        }

        /// <summary>
        /// Every entry is recorded as announced under its resolved key, even entries with no local
        /// match. A local listing is found by merchant and default prefab, and an optional one
        /// takes the server values only when the server's prefab is registered here. Reindexing
        /// follows because Keys may have changed. RemoteListings is then replaced as a whole, so
        /// optional listings missing from this snapshot stop being offered on clients.
        /// </summary>
        internal static void ApplySnapshot(IEnumerable<ListingSnapshot> listings)
        {
            var announced = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in listings) {
                string prefab = BuyListing.ResolvePrefab(item.DefaultPrefab, item.PrefabOverride);
                announced.Add(item.Merchant + ":" + prefab);
                BuyListing listing;
                if (!ByDefault.TryGetValue(item.Merchant + ":" + item.DefaultPrefab, out listing)) continue;
                if (!listing.Optional || Compatibility.Registered(prefab))
                    listing.ApplyServerValues(item.PrefabOverride, item.UnlockTier,
                        item.BaseUnitPrice, item.BaseStock);
            }
            IndexPrefabs();
            RemoteListings.Clear();
            RemoteListings.UnionWith(announced);
        }

        /// <summary>
        /// Non-optional listings always pass. Optional ones pass with no network instance, on the
        /// server itself, or when the last snapshot announced their current Key.
        /// </summary>
        private static bool OfferedByServer(BuyListing listing)
        {
            return !listing.Optional || ZNet.instance == null || ZNet.instance.IsServer() ||
                RemoteListings.Contains(listing.Key);
        }

        internal static IEnumerable<BuyListing> All
        {
            // Hides optional listings whose prefab is not registered; non-optional listings are
            // always included.
            get { return Items.Where(x => !x.Optional || Compatibility.Registered(x.Prefab)); }
        }

        internal static BuyListing Listing(string merchant, string prefab, int tier, int price, int stock,
            bool premium = false, bool optional = false)
        {
            return new BuyListing(merchant, prefab, tier, price, stock, premium, optional);
        }

        internal static void Initialize()
        {
            RemoteListings.Clear();
            Items.Clear();
            // Premium tuning entries are always kept, and ordinary entries are dropped when their
            // prefab is in the exclusion set; the Monstrum listings are appended afterwards.
            Items.AddRange(Tuning.Shop.Items.Select(x => Listing(
                MerchantIdentity.Name(x.Merchant), x.Prefab, x.UnlockTier,
                x.BaseUnitPrice, x.BaseStock, x.Premium))
                .Where(x => x.Premium || !PremiumExcludedFromOrdinary.Contains(x.Prefab)));
            Items.AddRange(Monstrum.Listings());
            ByDefault.Clear();
            // When merchant:default prefab is duplicated, the first listing in Items order keeps
            // the key.
            foreach (var item in Items) {
                string key = item.Merchant + ":" + item.DefaultPrefab;
                if (!ByDefault.ContainsKey(key)) ByDefault.Add(key, item);
            }
            ByMerchant.Clear();
            // GroupBy keeps the order of first appearance and the Items order inside each group,
            // and its keys are distinct, so Add cannot collide.
            foreach (var group in Items.GroupBy(item => item.Merchant))
                ByMerchant.Add(group.Key, group.ToArray());
            IndexPrefabs();
        }

        internal static int CommodityBasePrice(string prefab)
        {
            BuyListing listing;
            // Returns 0 for an unknown prefab; the lookup ignores case and uses the first matching
            // listing of any merchant.
            return ByCommodity.TryGetValue(prefab, out listing) ? listing.BaseUnitPrice : 0;
        }

        private static void IndexPrefabs()
        {
            ByPrefab.Clear(); ByCommodity.Clear();
            // Grouping with the same case-insensitive comparer as ByCommodity keeps the keys
            // unique, so Add never meets a duplicate.
            foreach (var group in Items.GroupBy(x => x.Prefab, StringComparer.OrdinalIgnoreCase))
                ByCommodity.Add(group.Key, group.First());
            foreach (var item in Items)
                if (!ByPrefab.ContainsKey(item.Key)) ByPrefab.Add(item.Key, item);
        }

        /// <summary>
        /// Returns false without a warning before ObjectDB exists. Missing optional listings stay
        /// silent; missing required ones warn once per Key.
        /// </summary>
        internal static bool IsRegistered(BuyListing listing)
        {
            if (ObjectDB.instance == null) return false;
            bool registered = Compatibility.Registered(listing.Prefab);
            if (!registered && !listing.Optional && Warned.Add(listing.Key) && Plugin.Log != null)
                Plugin.Log.LogWarning("Buy item unavailable in ObjectDB: " + listing.Key +
                    "; skipping listing.");
            return registered;
        }

        internal static BuyListing Find(string merchant, string prefab)
        {
            BuyListing listing;
            // Matches the resolved prefab exactly, so after an override the default prefab no
            // longer finds the listing.
            return ByPrefab.TryGetValue(merchant + ":" + prefab, out listing) ? listing : null;
        }

        private static bool IsOffered(BuyListing listing, EconomyState state)
        {
            // Non-premium listings are always offered; a premium listing also needs a non-null
            // state that offers it.
            return !listing.Premium || (state != null && state.IsPremiumOffered(
                listing.Merchant, listing.Prefab));
        }

        internal static bool IsUnlocked(BuyListing listing, int merchantTier, EconomyState state)
        {
            // Checks only tier and offer, not stock, registration or server announcement; Eligible
            // applies those as well.
            return merchantTier >= listing.UnlockTier && IsOffered(listing, state);
        }

        internal static IEnumerable<BuyListing> Eligible(string merchant, int level, EconomyState state)
        {
            BuyListing[] listings;
            // A null or unknown merchant gives an empty sequence.
            if (merchant == null || !ByMerchant.TryGetValue(merchant, out listings))
                return Enumerable.Empty<BuyListing>();
            // Lazily evaluated, so the filters run again on every enumeration. IsRegistered comes
            // last and logs only for listings that pass the other filters; a listing with zero
            // base stock is excluded.
            return listings.Where(x => x.UnlockTier <= level && x.BaseStock > 0 &&
                OfferedByServer(x) &&
                IsOffered(x, state) && IsRegistered(x));
        }

        internal static int DiscountedUnitPrice(BuyListing listing, int merchantLevel, EconomyState state)
        {
            // Without state, the base price is cut by the discount percent and rounded up: base 25
            // with discount 10 gives 25 * 90 / 100 = 22.5, which becomes 23. The result then goes
            // through EconomyState.PositiveInt with int.MaxValue as its bound.
            if (state == null)
                return EconomyState.PositiveInt(
                    Math.Ceiling((double)listing.BaseUnitPrice * (100 - Tuning.Progression.PurchaseDiscount(merchantLevel)) / 100d), int.MaxValue);
            return state.ShopUnitPrice(listing, merchantLevel);
        }

        /// <summary>
        /// Holds raw, unclamped values from the packet; clamping happens in ApplyServerValues.
        /// </summary>
        internal sealed class ListingSnapshot
        {
            internal string Merchant { get; }
            internal string DefaultPrefab { get; }
            internal string PrefabOverride { get; }
            internal int UnlockTier { get; }
            internal int BaseUnitPrice { get; }
            internal int BaseStock { get; }

            internal ListingSnapshot(ZPackage packet)
            {
                Merchant = packet.ReadString();
                DefaultPrefab = packet.ReadString();
                PrefabOverride = packet.ReadString();
                UnlockTier = packet.ReadInt();
                BaseUnitPrice = packet.ReadInt();
                BaseStock = packet.ReadInt();
            }
        }
    }
}
