/*
 * Holds the economy's saved record types (merchants, contracts and their deposits, mail,
 * leaderboard counters, stock, market entries), and each record class has a Copy that also clones
 * its nested lists or arrays. Two index classes key records by a caller-supplied function; their
 * Import, Export and Copy each take a per-record copy function, so records moving in or out are
 * never shared with the source. WorldSession holds the live state with its host uid and a revision
 * number that a successful save can advance. WorldStorage reads and writes one XML file per world
 * uid, and WorldNotices turns repeated status checks into one-time signals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeltaRa
{
    /// <summary>
    /// The constructor always sets Success to true, so the only way to get Success false is
    /// default(WithdrawalResult), which also has RefundQuantity 0.
    /// </summary>
    internal readonly struct WithdrawalResult
    {
        internal bool Success { get; }
        internal int RefundQuantity { get; }
        internal WithdrawalResult(int quantity) { Success = true; RefundQuantity = quantity; }
    }
    internal static class PlayerRecords
    {
        /// <summary>
        /// Returns the given player's own records unchanged (the same instances), followed by new
        /// merged records for all other players. Those are grouped by merchant, tier and prefab,
        /// with Player set to 0 and the amounts summed. For example, player 5 with A/1/Wood 3 and
        /// players 7 and 9 with A/1/Wood 2 and 4 give the player-5 record, then one A/1/Wood record
        /// of 6 with Player 0. The source is enumerated twice, and LINQ's int Sum throws
        /// OverflowException if a total exceeds int.MaxValue.
        /// </summary>
        internal static IEnumerable<OwnedMerchantContribution> Contributions(IEnumerable<OwnedMerchantContribution> records, long player)
        {
            return records.Where(record => record.Player == player).Concat(records.Where(record => record.Player != player)
                .GroupBy(record => new { record.Merchant, record.Tier, record.Prefab })
                .Select(group => new OwnedMerchantContribution { Merchant = group.Key.Merchant, Tier = group.Key.Tier, Prefab = group.Key.Prefab, Player = 0, Amount = group.Sum(record => record.Amount) }));
        }
    }
    public sealed class MailItem
    {
        public string Prefab { get; set; }
        public int Amount { get; set; }
        /// <summary>
        /// A shallow clone is a full copy here, because both properties are immutable values.
        /// </summary>
        internal MailItem Copy() { return (MailItem)MemberwiseClone(); }
    }

    public sealed class MailParcel
    {
        public long Player { get; set; }
        public long Arrives { get; set; }
        public System.Collections.Generic.List<MailItem> Items { get; set; } = new System.Collections.Generic.List<MailItem>();
        /// <summary>
        /// The memberwise clone would share Items, so the list is rebuilt from item copies. Null
        /// items are dropped, and a null list becomes an empty one.
        /// </summary>
        internal MailParcel Copy()
        {
            var copy = (MailParcel)MemberwiseClone();
            copy.Items = StateRecords.CopyList(Items, item => item.Copy());
            return copy;
        }
    }
    public sealed class MailClaim
    {
        public long Player { get; set; }
        public string Id { get; set; }
        public System.Collections.Generic.List<MailItem> Items { get; set; } = new System.Collections.Generic.List<MailItem>();
        public string Selected { get; set; }
        internal MailClaim Copy()
        {
            var copy = (MailClaim)MemberwiseClone();
            copy.Items = StateRecords.CopyList(Items, item => item.Copy());
            return copy;
        }
    }
    public sealed class MailAcknowledgement
    {
        public long Player { get; set; }
        public string Id { get; set; }
        internal MailAcknowledgement Copy() { return (MailAcknowledgement)MemberwiseClone(); }
    }

    [System.Serializable]
    public sealed class CommodityMarketEntry
    {
        public string Prefab { get; set; }
        public double LogMultiplier { get; set; }
        public double BountyScale { get; set; } = 1;
        public double ShopScale { get; set; } = 1;
        public double PressureStreak { get; set; }
        public double Completed { get; set; }
        public double Expired { get; set; }
        public double Sold { get; set; }
        public double NormalSalesRate { get; set; }
        internal CommodityMarketEntry Copy() { return (CommodityMarketEntry)MemberwiseClone(); }
    }

    /// <summary>
    /// Maps each key to a list of records, for cases where several records share one key. An empty
    /// list is never kept: Remove and RemoveAll drop a key once its list empties, so Records and
    /// Matches see only non-empty groups.
    /// </summary>
    internal sealed class GroupedRecordIndex<TKey, TRecord>
        where TRecord : class
    {
        private readonly System.Collections.Generic.Dictionary<TKey, System.Collections.Generic.List<TRecord>> _entries;
        private readonly System.Func<TRecord, TKey> _key;

        /// <summary>
        /// Flattens all groups lazily, so the result reflects the index at the time it is
        /// enumerated. Changing the index while enumerating it makes the underlying enumeration
        /// throw.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<TRecord> Records { get { return _entries.Values.SelectMany(records => records); } }

        internal GroupedRecordIndex(System.Func<TRecord, TKey> key)
        {
            _key = key;
            _entries = new System.Collections.Generic.Dictionary<TKey, System.Collections.Generic.List<TRecord>>();
        }
        internal System.Collections.Generic.IReadOnlyList<TRecord> Matches(TKey key)
        {
            System.Collections.Generic.List<TRecord> records;
            // A hit returns the stored list itself, not a copy, so later Add or Remove calls show
            // through it. A miss returns the shared empty array.
            return _entries.TryGetValue(key, out records) ? records : System.Array.Empty<TRecord>();
        }
        internal void Add(TRecord record)
        {
            var key = _key(record);
            System.Collections.Generic.List<TRecord> records;
            // The first record for a key creates that key's list.
            if (!_entries.TryGetValue(key, out records)) _entries.Add(key, records = new System.Collections.Generic.List<TRecord>());
            records.Add(record);
        }
        internal void Remove(TRecord record)
        {
            var key = _key(record);
            // The dictionary indexer throws KeyNotFoundException if no record with this key was
            // ever added. List.Remove then removes only the first element equal to the record.
            var records = _entries[key];
            records.Remove(record);
            if (records.Count == 0) _entries.Remove(key);
        }
        internal void RemoveAll(System.Predicate<TRecord> match)
        {
            foreach (var records in _entries.Values) records.RemoveAll(match);
            // The keys are copied to an array first, because removing from a dictionary while
            // enumerating it throws.
            foreach (var key in _entries.Where(pair => pair.Value.Count == 0).Select(pair => pair.Key).ToArray()) _entries.Remove(key);
        }
        internal void Clear() { _entries.Clear(); }
        internal GroupedRecordIndex<TKey, TRecord> Copy(System.Func<TRecord, TRecord> copy)
        {
            var index = new GroupedRecordIndex<TKey, TRecord>(_key);
            // The copy reuses the same key function but gets new lists, with each record passed
            // through the copy delegate.
            foreach (var pair in _entries) index._entries.Add(pair.Key, pair.Value.Select(copy).ToList());
            return index;
        }
        internal TRecord[] Export(System.Func<TRecord, TRecord> copy) { return Records.Select(copy).ToArray(); }
        internal static GroupedRecordIndex<TKey, TRecord> Import(System.Collections.Generic.IEnumerable<TRecord> records, System.Func<TRecord, TKey> key, System.Func<TRecord, TRecord> copy)
        {
            var index = new GroupedRecordIndex<TKey, TRecord>(key);
            // Null sources and null records are skipped, and each kept record is copied before it
            // is stored. Because Dictionary rejects a null key, the key function must return a
            // non-null key for every record.
            if (records != null) foreach (var record in records) if (record != null) index.Add(copy(record));
            return index;
        }
    }

    /// <summary>
    /// Holds one record per key. Add rejects a duplicate key, while Set replaces the existing
    /// record.
    /// </summary>
    internal sealed class RecordIndex<TKey, TRecord>
        where TRecord : class
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TRecord> _entries;
        private readonly System.Func<TRecord, TKey> _key;

        internal System.Collections.Generic.IEnumerable<TRecord> Records { get { return _entries.Values; } }

        /// <summary>
        /// Passing a null comparer makes Dictionary use the default equality comparer for TKey.
        /// </summary>
        internal RecordIndex(System.Func<TRecord, TKey> key, System.Collections.Generic.IEqualityComparer<TKey> comparer = null)
        {
            _key = key;
            _entries = new System.Collections.Generic.Dictionary<TKey, TRecord>(comparer);
        }

        internal TRecord Find(TKey key)
        {
            TRecord record;
            return _entries.TryGetValue(key, out record) ? record : null;
        }
        /// <summary>
        /// Dictionary.Add throws ArgumentException when the key is already present.
        /// </summary>
        internal void Add(TRecord record) { _entries.Add(_key(record), record); }
        internal void Set(TRecord record) { _entries[_key(record)] = record; }
        internal void Remove(TKey key) { _entries.Remove(key); }
        internal void Clear() { _entries.Clear(); }
        internal int RemoveAll(System.Predicate<TRecord> match)
        {
            // The matching keys are collected before any removal so the dictionary is not changed
            // mid-enumeration. The return value is how many records were removed.
            var keys = _entries.Where(pair => match(pair.Value)).Select(pair => pair.Key).ToArray();
            foreach (var key in keys) _entries.Remove(key);
            return keys.Length;
        }
        internal RecordIndex<TKey, TRecord> Copy(System.Func<TRecord, TRecord> copy)
        {
            // Passing the existing comparer keeps key matching the same in the copy, for example a
            // case-insensitive string comparer.
            var index = new RecordIndex<TKey, TRecord>(_key, _entries.Comparer);
            foreach (var pair in _entries) index._entries.Add(pair.Key, copy(pair.Value));
            return index;
        }
        internal TRecord[] Export(System.Func<TRecord, TRecord> copy) { return Records.Select(copy).ToArray(); }
        internal static RecordIndex<TKey, TRecord> Import(System.Collections.Generic.IEnumerable<TRecord> records, System.Func<TRecord, TKey> key, System.Func<TRecord, TRecord> copy, System.Collections.Generic.IEqualityComparer<TKey> comparer = null)
        {
            var index = new RecordIndex<TKey, TRecord>(key, comparer);
            // This uses Add, so two imported records with the same key make Import throw instead
            // of keeping one of them.
            if (records != null) foreach (var record in records) if (record != null) index.Add(copy(record));
            return index;
        }
    }

    internal static class StateRecords
    {
        internal static System.Collections.Generic.List<T> CopyList<T>(System.Collections.Generic.IEnumerable<T> records, System.Func<T, T> copy) where T : class
        {
            // A null source gives an empty list rather than null. Null elements are filtered out
            // before copying.
            return (records == null ? null : records.Where(record => record != null).Select(copy).ToList()) ?? new System.Collections.Generic.List<T>();
        }
    }

    [System.Serializable]
    public class MerchantState
    {
        public string Id { get; set; }
        public bool GuaranteeNextGrandCommission { get; set; }
        public System.Collections.Generic.List<Contribution> Contributions { get; set; } = new System.Collections.Generic.List<Contribution>();
        public int Level { get; set; } = 1;
        public long ConstructionEndsUtcTicks { get; set; }
        public long ConstructionStartedUtcTicks { get; set; }
        public int ConstructionTargetLevel { get; set; }
        internal MerchantState Copy()
        {
            var copy = (MerchantState)MemberwiseClone();
            copy.Contributions = StateRecords.CopyList(Contributions, entry => entry.Copy());
            return copy;
        }
    }
    [System.Serializable]
    public class Contribution
    {
        public string Prefab { get; set; }
        public int Amount { get; set; }
        internal Contribution Copy() { return (Contribution)MemberwiseClone(); }
    }
    [System.Serializable]
    public class OwnedMerchantContribution
    {
        public string Merchant { get; set; }
        public string Prefab { get; set; }
        public long Player { get; set; }
        public int Tier { get; set; }
        public int Amount { get; set; }
        internal OwnedMerchantContribution Copy() { return (OwnedMerchantContribution)MemberwiseClone(); }
    }
    [System.Serializable]
    public class CompletedTrade
    {
        public string Merchant { get; set; }
        public long Player { get; set; }
        public long CompletedUtcTicks { get; set; }
        internal CompletedTrade Copy() { return (CompletedTrade)MemberwiseClone(); }
    }
    [System.Serializable]
    public class AssignedContract
    {
        public string Merchant { get; set; }
        public long Player { get; set; }
        public string ContractId { get; set; }
        public string PreferredPrefab { get; set; }
        public string RequirementsSnapshot { get; set; }
        public int RewardSnapshot { get; set; }
        public string ItemRewardsSnapshot { get; set; }
        public string CommodityValuesSnapshot { get; set; }
        public bool Grand { get; set; }
        public int Tier { get; set; }
        public System.Collections.Generic.List<ContractDeposit> Deposits { get; set; } = new System.Collections.Generic.List<ContractDeposit>();
        public long AssignedUtcTicks { get; set; }
        public long ExpiresUtcTicks { get; set; }
        public bool MarketViewed { get; set; }

        /// <summary>
        /// Uses checked addition, so a total above int.MaxValue throws OverflowException instead of
        /// wrapping.
        /// </summary>
        public int Deposited(string prefab) { int total = 0; foreach (var deposit in Deposits) if (deposit.Prefab == prefab) total = checked(total + deposit.Amount); return total; }

        /// <summary>
        /// Non-positive amounts are ignored. The amount is merged into the first deposit for the
        /// prefab, or into a new deposit if none exists, and Amount always grows.
        /// </summary>
        public void RecordDeposit(string prefab, int amount, bool refundable = false, bool test = false)
        {
            if (amount <= 0) return;
            var deposit = Deposits.FirstOrDefault(x => x.Prefab == prefab);
            if (deposit == null) { deposit = new ContractDeposit { Prefab = prefab }; Deposits.Add(deposit); }
            deposit.Amount += amount;
            // If refundable is true, only RefundableAmount grows, even when test is also set. A
            // deposit with neither flag adds to Amount alone and can never be withdrawn.
            if (refundable) deposit.RefundableAmount += amount; else if (test) deposit.TestAmount += amount;
        }

        /// <summary>
        /// For each deposit of the prefab, the withdrawable part is the refundable amount, plus the
        /// test amount when test is set, capped by Amount, with negatives treated as 0. For
        /// example, Amount 10, Refundable 3 and Test 4 give 3, or 7 with test. With Amount 5 and
        /// test, the result is capped at 5.
        /// </summary>
        public int WithdrawableDeposit(string prefab, bool test)
        {
            int total = 0;
            foreach (var deposit in Deposits) if (deposit.Prefab == prefab) { int refundable = Math.Max(0, deposit.RefundableAmount) + (test ? Math.Max(0, deposit.TestAmount) : 0); total = checked(total + Math.Min(Math.Max(0, deposit.Amount), refundable)); }
            return total;
        }

        /// <summary>
        /// Takes the amount out of matching deposits and returns only the part drawn from
        /// refundable balances. For example, with test set, Amount 10, Refundable 3, Test 4 and a
        /// withdrawal of 5: test takes 4 (Amount 6), refundable takes 1 (Amount 5, Refundable 2),
        /// and the method returns 1.
        /// </summary>
        public int WithdrawDeposit(string prefab, int amount, bool test)
        {
            // Checking against WithdrawableDeposit first means the loop below can always cover the
            // full amount.
            if (amount <= 0 || amount > WithdrawableDeposit(prefab, test)) throw new InvalidOperationException("Invalid bounty withdrawal.");
            int remaining = amount, refunded = 0;
            foreach (var deposit in Deposits.Where(x => x.Prefab == prefab))
            {
                if (remaining == 0) break;
                // With test set, each deposit's test balance is used before its refundable
                // balance, and the test part does not count toward the returned refund.
                if (test) { var testAmount = Math.Min(remaining, Math.Min(Math.Max(0, deposit.Amount), Math.Max(0, deposit.TestAmount))); deposit.TestAmount -= testAmount; deposit.Amount -= testAmount; remaining -= testAmount; }
                var refundable = Math.Min(remaining, Math.Min(Math.Max(0, deposit.Amount), Math.Max(0, deposit.RefundableAmount)));
                deposit.RefundableAmount -= refundable; deposit.Amount -= refundable; remaining -= refundable; refunded += refundable;
            }
            // Deposits emptied by the withdrawal are removed, so HasDeposits and later lookups
            // skip them.
            Deposits.RemoveAll(x => x.Amount <= 0);
            return refunded;
        }

        public bool HasDeposits { get { return Deposits.Any(x => x.Amount > 0); } }
        internal AssignedContract Copy()
        {
            var copy = (AssignedContract)MemberwiseClone();
            copy.Deposits = StateRecords.CopyList(Deposits, entry => entry.Copy());
            return copy;
        }
    }
    [System.Serializable]
    public class ContractDeposit
    {
        public string Prefab { get; set; }
        public int Amount { get; set; }
        public int RefundableAmount { get; set; }
        public int TestAmount { get; set; }
        internal ContractDeposit Copy() { return (ContractDeposit)MemberwiseClone(); }
    }
    [System.Serializable]
    public class TradedCommodityCounter
    {
        public string Prefab { get; set; }
        public long Amount { get; set; }
        internal TradedCommodityCounter Copy() { return (TradedCommodityCounter)MemberwiseClone(); }
    }
    [System.Serializable]
    public class MerchantLeaderboardEntry
    {
        public string Merchant { get; set; }
        public long Player { get; set; }
        public string PlayerName { get; set; }
        public long CoinsEarned { get; set; }
        public int Trades { get; set; }
        public int UpgradesStarted { get; set; }
        public long TradedItems { get; set; }
        public System.Collections.Generic.List<TradedCommodityCounter> TradedCommodities { get; set; } = new System.Collections.Generic.List<TradedCommodityCounter>();
        /// <summary>
        /// Uses checked addition, so a sum beyond long.MaxValue throws instead of wrapping.
        /// </summary>
        public long TradedCommodityAmount(string prefab) { long total = 0; foreach (var entry in TradedCommodities) if (entry.Prefab == prefab) total = checked(total + entry.Amount); return total; }
        /// <summary>
        /// Ignores a non-positive amount or an empty prefab. Otherwise it adds to the prefab's
        /// counter and to the TradedItems total together, so the two stay in step.
        /// </summary>
        public void RecordTradedCommodity(string prefab, int amount)
        {
            if (amount <= 0 || string.IsNullOrEmpty(prefab)) return;
            var entry = TradedCommodities.FirstOrDefault(x => x.Prefab == prefab);
            if (entry == null) { entry = new TradedCommodityCounter { Prefab = prefab }; TradedCommodities.Add(entry); }
            entry.Amount += amount; TradedItems += amount;
        }
        /// <summary>
        /// Removes up to amount from the prefab's counters, never taking more than a counter holds.
        /// For example, a counter of 3 and a removal of 5 take 3, lower TradedItems by 3 and delete
        /// the emptied counter.
        /// </summary>
        public void RemoveTradedCommodity(string prefab, int amount)
        {
            if (amount <= 0) return;
            long removed = 0;
            foreach (var entry in TradedCommodities.Where(x => x.Prefab == prefab))
            {
                var taken = Math.Min(Math.Max(0L, entry.Amount), amount - removed);
                entry.Amount -= taken; removed += taken; if (removed >= amount) break;
            }
            // TradedItems is floored at 0, so removal never makes the total negative.
            TradedItems = Math.Max(0, TradedItems - removed);
            TradedCommodities.RemoveAll(x => x.Amount <= 0);
        }
        internal MerchantLeaderboardEntry Copy()
        {
            var copy = (MerchantLeaderboardEntry)MemberwiseClone();
            copy.TradedCommodities = StateRecords.CopyList(TradedCommodities, entry => entry.Copy());
            return copy;
        }
    }
    [System.Serializable]
    public class MerchantStockEntry
    {
        public string Merchant { get; set; }
        public string Prefab { get; set; }
        public int Remaining { get; set; }
        public int Capacity { get; set; }
        public bool PremiumOffered { get; set; }
        internal MerchantStockEntry Copy() { return (MerchantStockEntry)MemberwiseClone(); }
    }
    public sealed class TransactionReceipt
    {
        public long Player { get; set; }
        public long Token { get; set; }
        public string Kind { get; set; }
        public string Merchant { get; set; }
        public string Prefab { get; set; }
        public int Count { get; set; }
        public int Coins { get; set; }
        public string[] Items { get; set; }
        public int[] Amounts { get; set; }
        /// <summary>
        /// Array.Clone gives new arrays, so changing a copy's Items or Amounts leaves the source
        /// unchanged.
        /// </summary>
        internal TransactionReceipt Copy() { var copy = (TransactionReceipt)MemberwiseClone(); copy.Items = Items == null ? null : (string[])Items.Clone(); copy.Amounts = Amounts == null ? null : (int[])Amounts.Clone(); return copy; }
    }
    public sealed class StockReservation
    {
        public long Player { get; set; }
        public long Token { get; set; }
        public long Epoch { get; set; }
        public string Merchant { get; set; }
        public System.Collections.Generic.List<MailItem> Items { get; set; } = new System.Collections.Generic.List<MailItem>();
        /// <summary>
        /// Null items are dropped and a null list becomes empty, matching the other list-owning
        /// records.
        /// </summary>
        internal StockReservation Copy() { var copy = (StockReservation)MemberwiseClone(); copy.Items = Items?.Where(item => item != null).Select(item => item.Copy()).ToList() ?? new System.Collections.Generic.List<MailItem>(); return copy; }
    }
    /// <summary>
    /// Holds the current world state. HostUid is set only by Open; Accept also stores a state but
    /// leaves HostUid at 0. Revision starts at 1 and resets to 1 on Clear.
    /// </summary>
    internal sealed class WorldSession<T> where T : class
    {
        internal T State { get; private set; }
        internal long HostUid { get; private set; }
        internal int Revision { get; private set; } = 1;
        internal bool SavePending { get; private set; }
        private bool _saveWarned;
        internal void Open(long uid, T state) { Clear(); HostUid = uid; State = state; }
        /// <summary>
        /// Clear leaves HostUid at 0, so after Accept, IsHost is false for every uid and TrySave
        /// returns false without writing.
        /// </summary>
        internal void Accept(T snapshot) { Clear(); State = snapshot; }
        /// <summary>
        /// Replaces only State and keeps the host, revision and save flags as they are.
        /// </summary>
        internal void Restore(T checkpoint) { State = checkpoint; }
        internal void Clear() { State = null; HostUid = 0; Revision = 1; SavePending = false; _saveWarned = false; }
        /// <summary>
        /// A uid of 0 never counts as host, even when HostUid is also 0.
        /// </summary>
        internal bool IsHost(long uid) { return State != null && HostUid != 0 && HostUid == uid; }
        internal void AdvanceRevision() { Revision++; }
        /// <summary>
        /// Writes the state only when the session is hosted. A thrown write marks SavePending and
        /// reports only the first failure until a later save succeeds.
        /// </summary>
        internal bool TrySave(System.Action<long, T> write, System.Action<System.Exception> report, bool publish = true)
        {
            if (!IsHost(HostUid)) return false;
            // The exception is passed to report only once per run of failures; a success clears
            // _saveWarned, so the next failure is reported again.
            try { write(HostUid, State); }
            catch (System.Exception exception) { SavePending = true; if (!_saveWarned) report(exception); _saveWarned = true; return false; }
            // An unpublished save still advances the revision if an earlier save had failed. For
            // example, a failed save followed by TrySave(publish: false) succeeding still raises
            // Revision by 1.
            if (publish || SavePending) AdvanceRevision();
            SavePending = false; _saveWarned = false;
            return true;
        }
    }
    internal sealed class WorldNotices
    {
        private readonly System.Collections.Generic.HashSet<System.ValueTuple<string, long>> _cooldowns = new System.Collections.Generic.HashSet<System.ValueTuple<string, long>>();
        private readonly System.Collections.Generic.Dictionary<string, int> _tiers = new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// If ready is false, the merchant-player pair is marked and false is returned. If ready is
        /// true, the method returns true only when the pair was marked, and it clears the mark, so
        /// the signal fires once per change from not ready to ready.
        /// </summary>
        internal bool BountyReady(string merchant, long player, bool ready) { var key = System.ValueTuple.Create(merchant, player); if (ready) return _cooldowns.Remove(key); _cooldowns.Add(key); return false; }
        /// <summary>
        /// The first tier seen for a merchant never counts as an increase. Every call stores the
        /// new tier, so after a drop from 3 to 1, a later 2 counts as an increase.
        /// </summary>
        internal bool TierIncreased(string merchant, int tier) { int previous; bool increased = _tiers.TryGetValue(merchant, out previous) && tier > previous; _tiers[merchant] = tier; return increased; }
        internal void ClearTiers() { _tiers.Clear(); }
        internal void Clear() { _cooldowns.Clear(); ClearTiers(); }
    }
    internal static class WorldStorage
    {
        internal static string Root { get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "BeltaRa"); } }
        internal static string WorldPath(long uid) { return System.IO.Path.Combine(Root, $"world_{uid}.xml"); }

        private static readonly System.Xml.Serialization.XmlSerializer Serializer = new System.Xml.Serialization.XmlSerializer(typeof(EconomyState));

        /// <summary>
        /// Creates the folder if needed, then reads the world file. If only the .bak file exists,
        /// it throws instead of returning a fresh EconomyState that could replace the saved
        /// economy; with neither file, it returns a new state.
        /// </summary>
        internal static EconomyState Load(long uid)
        {
            System.IO.Directory.CreateDirectory(Root);
            var path = WorldPath(uid);
            if (System.IO.File.Exists(path)) return XmlFiles.Read<EconomyState>(path, Serializer);
            if (System.IO.File.Exists(path + ".bak")) throw new System.IO.InvalidDataException($"Primary economy save is missing: {path}. A backup exists; refusing to create a new economy.");
            return new EconomyState();
        }
        /// <summary>
        /// Reports false with the error if the backup cannot be read, or if Normalize throws on the
        /// state read from it.
        /// </summary>
        internal static bool CheckBackup(long uid, out System.Exception error)
        {
            EconomyState state;
            if (!XmlFiles.TryReadBackup(WorldPath(uid), Serializer, out state, out error)) return false;
            try { state.Normalize(); return true; }
            catch (System.Exception exception) { error = exception; return false; }
        }
        /// <summary>
        /// Uses the full world serializer. Members missing from the XML, such as those the shared
        /// snapshot serializer ignores, keep the values they get when EconomyState is constructed.
        /// </summary>
        internal static EconomyState DeserializeSnapshot(string xml) { using (var reader = new System.IO.StringReader(xml)) return (EconomyState)Serializer.Deserialize(reader); }
        internal static void Save(long uid, EconomyState state) { XmlFiles.Write(WorldPath(uid), Serializer, state, true); }
    }
}
