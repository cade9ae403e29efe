/*
 * Keeps the whole persisted trading economy: merchants and their upgrade construction, contributed
 * materials with per-player ownership, shop stock and rotating premium offers, bounty assignments
 * with cooldowns, leaderboard tallies, mail parcels and claims, an adaptive commodity market, and
 * purchase receipts and reservations. Each collection lives in a private keyed index, and the
 * public array properties hand out and take in copies, so serialized arrays and live records stay
 * separate. AdvanceSchedule drives time: it finishes due constructions, starts the market clock,
 * and at each global refresh expires offers, recomputes market multipliers from the counts
 * gathered since the last refresh, and restocks shops. Checkpoint, the *Checkpoint methods and
 * XmlFiles.Commit pair each mutation with a restore step, so callers can undo changes when saving
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BeltaRa
{
    /// <summary>
    /// Serializable state; the public properties are the persisted surface, and the internal
    /// methods mutate the private indexes behind them.
    /// </summary>
    [Serializable]
    public class EconomyState
    {
        /// <summary>
        /// Merchant ids that Normalize guarantees a MerchantState for, so FindMerchant lookups on
        /// these ids succeed after normalization.
        /// </summary>
        public static readonly string[] Types = MerchantIdentity.Names();

        /// <summary>
        /// Tick at which the next global refresh fires; zero means unscheduled, and AdvanceSchedule
        /// then schedules one interval ahead without running a refresh.
        /// </summary>
        public long NextGlobalOfferRefreshUtcTicks { get; set; }
        public bool MailboxUnlocked { get; set; }
        public int ConstructionMinutes { get; set; }

        /// <summary>
        /// Per-player share of each merchant's contributed stock, grouped by merchant, tier and
        /// prefab; within a group, records differ only by Player.
        /// </summary>
        private GroupedRecordIndex<
            (string Merchant, int Tier, string Prefab),
            OwnedMerchantContribution> _ownedContributions =
            new GroupedRecordIndex<
                (string Merchant, int Tier, string Prefab),
                OwnedMerchantContribution>(ContributionKey);

        /// <summary>
        /// Shared key selector, used both for the initial index and when an imported array is
        /// rebuilt.
        /// </summary>
        private static (string Merchant, int Tier, string Prefab) ContributionKey(
            OwnedMerchantContribution entry)
        {
            return (entry.Merchant, entry.Tier, entry.Prefab);
        }

        public OwnedMerchantContribution[] OwnedContributions
        {
            get
            {
                return _ownedContributions.Export(entry => entry.Copy());
            }
            set
            {
                // Imports copies first, and the field is replaced only after the duplicate check
                // passes, so a rejected array leaves the current records untouched.
                var next = GroupedRecordIndex<
                    (string Merchant, int Tier, string Prefab),
                    OwnedMerchantContribution>.Import(value, ContributionKey,
                        entry => entry.Copy());
                // At most one record per player in a group is required, because
                // RecordOwnedContribution and AvailableContribution each act on the first or only
                // match for that player.
                if (next.Records
                    .GroupBy(entry => (entry.Merchant, entry.Tier, entry.Prefab, entry.Player))
                    .Any(group => group.Count() > 1))
                {
                    throw new FormatException("Duplicate owned contribution.");
                }
                _ownedContributions = next;
            }
        }
        /// <summary>
        /// Bumped by ResetMerchantUpgrades; it wraps from int.MaxValue to 1, so it never returns to
        /// zero.
        /// </summary>
        public int MerchantResetSerial { get; set; }
        /// <summary>
        /// Remaining purchasable units and capacity per merchant and prefab, plus the
        /// premium-offered flag for premium listings.
        /// </summary>
        private RecordIndex<(string Merchant, string Prefab), MerchantStockEntry> _stocks =
            new RecordIndex<(string Merchant, string Prefab), MerchantStockEntry>(
                entry => (entry.Merchant, entry.Prefab));
        public MerchantStockEntry[] MerchantStocks
        {
            get
            {
                return _stocks.Export(entry => entry.Copy());
            }
            set
            {
                _stocks = RecordIndex<
                    (string Merchant, string Prefab),
                    MerchantStockEntry>.Import(value,
                    entry => (entry.Merchant, entry.Prefab), entry => entry.Copy());
            }
        }
        /// <summary>
        /// Zero means premium offers have never been rotated; EnsurePremiumOffers relies on this,
        /// and the wrap in RotatePremiumOffers skips zero.
        /// </summary>
        public int PremiumOfferSerial { get; set; }
        /// <summary>
        /// Per merchant and player tallies of trades, coins, upgrades started and traded
        /// commodities.
        /// </summary>
        private RecordIndex<
            (string Merchant, long Player),
            MerchantLeaderboardEntry> _leaders =
            new RecordIndex<(string Merchant, long Player), MerchantLeaderboardEntry>(
                entry => (entry.Merchant, entry.Player));
        public MerchantLeaderboardEntry[] Leaderboard
        {
            get
            {
                return _leaders.Export(entry => entry.Copy());
            }
            set
            {
                _leaders = RecordIndex<
                    (string Merchant, long Player),
                    MerchantLeaderboardEntry>.Import(value,
                    entry => (entry.Merchant, entry.Player), entry => entry.Copy());
            }
        }

        /// <summary>
        /// Time of the last completed trade per merchant and player; CooldownRemainingTicks
        /// measures the cooldown from it.
        /// </summary>
        private RecordIndex<(string Merchant, long Player), CompletedTrade> _completed =
            new RecordIndex<(string Merchant, long Player), CompletedTrade>(
                entry => (entry.Merchant, entry.Player));
        public CompletedTrade[] CompletedTrades
        {
            get
            {
                return _completed.Export(entry => entry.Copy());
            }
            set
            {
                _completed = RecordIndex<
                    (string Merchant, long Player),
                    CompletedTrade>.Import(value,
                    entry => (entry.Merchant, entry.Player), entry => entry.Copy());
            }
        }

        /// <summary>
        /// Current bounty per merchant and player; Find returns the single assignment for that
        /// pair.
        /// </summary>
        private RecordIndex<(string Merchant, long Player), AssignedContract> _assignments =
            new RecordIndex<(string Merchant, long Player), AssignedContract>(
                entry => (entry.Merchant, entry.Player));
        public AssignedContract[] AssignedContracts
        {
            get
            {
                return _assignments.Export(entry => entry.Copy());
            }
            set
            {
                _assignments = RecordIndex<
                    (string Merchant, long Player),
                    AssignedContract>.Import(value,
                    entry => (entry.Merchant, entry.Player), entry => entry.Copy());
            }
        }

        /// <summary>
        /// Inclusive bounds for how many premium listings each merchant offers per rotation.
        /// </summary>
        private static readonly int MinimumPremiumOffers = Tuning.Shop.MinimumPremiumOffers;
        private static readonly int MaximumPremiumOffers = Tuning.Shop.MaximumPremiumOffers;
        /// <summary>
        /// The -1 default can never equal the Math.Max(0, …) value that ResetCooldownsForConfig
        /// compares against, so its first call always clears completions and stores the configured
        /// minutes.
        /// </summary>
        public int ContractCooldownConfigMinutes { get; set; } = -1;
        /// <summary>
        /// Ordinal keys, so merchant ids must match exactly, case included.
        /// </summary>
        private Dictionary<string, MerchantState> _merchants = new Dictionary<string, MerchantState>(StringComparer.Ordinal);
        public MerchantState[] Merchants
        {
            get
            {
                return _merchants.Values.Select(entry => entry.Copy()).ToArray();
            }
            set
            {
                // A null array imports as empty and null entries are dropped; ToDictionary throws
                // ArgumentException when two merchants share an Id.
                var next = (value ?? Array.Empty<MerchantState>())
                    .Where(entry => entry != null)
                    .ToDictionary(entry => entry.Id, entry => entry.Copy(),
                        StringComparer.Ordinal);
                // Each merchant may hold only one contribution row per prefab, since the
                // contribution lookups use FirstOrDefault on the prefab.
                if (next.Values.Any(merchant => merchant.Contributions.GroupBy(entry => entry.Prefab).Any(group => group.Count() > 1)))
                {
                    throw new FormatException("Duplicate merchant contribution.");
                }
                _merchants = next;
            }
        }
        /// <summary>
        /// Plain list, because a player can have many parcels at once, in arrival order of
        /// insertion.
        /// </summary>
        private List<MailParcel> _mail = new List<MailParcel>();
        /// <summary>
        /// At most one pending claim per player, keyed by player id.
        /// </summary>
        private RecordIndex<long, MailClaim> _claims =
            new RecordIndex<long, MailClaim>(entry => entry.Player);
        /// <summary>
        /// Holds the id of the last claim each player acknowledged, replaced when a new claim is
        /// consumed.
        /// </summary>
        private RecordIndex<long, MailAcknowledgement> _acknowledgements =
            new RecordIndex<long, MailAcknowledgement>(entry => entry.Player);

        /// <summary>
        /// Prefab keys ignore case, matching the case-insensitive grouping in RefreshMarket and
        /// RecordMarketOutcome.
        /// </summary>
        private RecordIndex<string, CommodityMarketEntry> _market = new RecordIndex<string, CommodityMarketEntry>(
            entry => entry.Prefab, StringComparer.OrdinalIgnoreCase);
        public MarketSettings MarketTuning { get; set; } = new MarketSettings();

        /// <summary>
        /// Receipts and reservations are both keyed by player and transaction token.
        /// </summary>
        private RecordIndex<(long Player, long Token), TransactionReceipt> _receipts =
            new RecordIndex<(long Player, long Token), TransactionReceipt>(
                entry => (entry.Player, entry.Token));

        private RecordIndex<(long Player, long Token), StockReservation> _reservations =
            new RecordIndex<(long Player, long Token), StockReservation>(
                entry => (entry.Player, entry.Token));

        /// <summary>
        /// Shallow clone whose assignments, completed trades and owned contributions are narrowed
        /// to one player; the setters import copies into new indexes, while every other field still
        /// refers to this instance's objects.
        /// </summary>
        internal EconomyState ForPlayer(long player)
        {
            var copy = (EconomyState)MemberwiseClone();
            copy.AssignedContracts = _assignments.Records
                .Where(record => record.Player == player).ToArray();
            copy.CompletedTrades = _completed.Records
                .Where(record => record.Player == player).ToArray();
            copy.OwnedContributions = PlayerRecords.Contributions(
                _ownedContributions.Records, player).ToArray();
            return copy;
        }
        public long LastTradeUtcTicks(string merchant, long player)
        {
            // Zero when no completion is stored, which CooldownRemainingTicks reads as no
            // cooldown.
            return _completed.Find((merchant, player))?.CompletedUtcTicks ?? 0L;
        }
        /// <summary>
        /// Example: with a 30-minute cooldown and the last trade 10 minutes before now, this
        /// returns 20 minutes in ticks; negative minutes count as zero, and a result never drops
        /// below zero.
        /// </summary>
        public long CooldownRemainingTicks(
            string merchant, long player, long nowUtcTicks, int minutes)
        {
            long last = LastTradeUtcTicks(merchant, player);
            if (last <= 0L) return 0L;
            long elapsed = nowUtcTicks - last;
            return Math.Max(0L, TimeSpan.FromMinutes(
                Math.Max(0, minutes)).Ticks - elapsed);
        }
        public void RecordCompletedTrade(string merchant, long player, long nowUtcTicks)
        {
            _completed.Set(new CompletedTrade
            {
                Merchant = merchant,
                Player = player,
                CompletedUtcTicks = nowUtcTicks
            });
        }
        /// <summary>
        /// Clears every recorded completion when the configured cooldown changes, so cooldowns from
        /// the old setting stop applying; returns false when the setting is unchanged.
        /// </summary>
        public bool ResetCooldownsForConfig(int newMinutes)
        {
            newMinutes = Math.Max(0, newMinutes);
            if (ContractCooldownConfigMinutes == newMinutes) return false;
            _completed.Clear();
            ContractCooldownConfigMinutes = newMinutes;
            return true;
        }
        /// <summary>
        /// Returns a copy; internal callers that must mutate the stored assignment use
        /// FindAssignment instead.
        /// </summary>
        public AssignedContract Assigned(string merchant, long player)
        {
            return FindAssignment(merchant, player)?.Copy();
        }
        private AssignedContract FindAssignment(string merchant, long player)
        {
            return _assignments.Find((merchant, player));
        }

        /// <summary>
        /// Outside test mode an active cooldown hides the bounty. An assignment with deposits
        /// outlives its expiry; one without deposits is hidden once ExpiresUtcTicks is at or before
        /// now.
        /// </summary>
        internal AssignedContract ActiveBounty(
            string merchant, long player, long now, int cooldownMinutes, bool testMode)
        {
            if (!testMode && CooldownRemainingTicks(
                merchant, player, now, cooldownMinutes) > 0L) return null;
            AssignedContract assignment = FindAssignment(merchant, player);
            if (assignment == null || !assignment.HasDeposits
                && assignment.ExpiresUtcTicks <= now) return null;
            return assignment.Copy();
        }

        /// <summary>
        /// Removes every assignment without deposits, expired or not.
        /// </summary>
        internal void DropUnstarted()
        {
            _assignments.RemoveAll(x => !x.HasDeposits);
        }

        internal void AddAssignment(AssignedContract assignment)
        {
            _assignments.Add(assignment.Copy());
        }

        /// <summary>
        /// Only undeposited assignments with a positive expiry at or before now are removed; a zero
        /// expiry never expires. Each removal first records a failed market outcome, and the result
        /// is true when at least one was removed.
        /// </summary>
        public bool ExpireAssignments(long now)
        {
            return _assignments.RemoveAll(x => {
                if (x.HasDeposits || x.ExpiresUtcTicks <= 0L
                    || x.ExpiresUtcTicks > now) return false;
                RecordExpiredOffer(x, now);
                return true;
            }) > 0;
        }

        public void ClearAssignment(string merchant, long player)
        {
            _assignments.Remove((merchant, player));
        }

        /// <summary>
        /// Test settlements skip the cooldown, market and leaderboard records, but the assignment
        /// is always cleared, after the outcome records that read it.
        /// </summary>
        internal void SettleBounty(
            AssignedContract assignment, BountySpec payout,
            string playerName, bool test, long now)
        {
            if (!test)
            {
                RecordCompletedTrade(assignment.Merchant, assignment.Player, now);
                RecordMarketOutcome(assignment, true);
                RecordSettlement(assignment.Merchant, assignment.Player,
                    playerName, payout.RewardCoins);
            }
            ClearAssignment(assignment.Merchant, assignment.Player);
        }

        /// <summary>
        /// Applies per-item deltas, where amounts is parallel to contract.Items: positive values
        /// deposit and negative values withdraw. The snapshot must match the live assignment's
        /// ContractId and AssignedUtcTicks, so a replaced contract is rejected. Returns the units
        /// actually withdrawn per item.
        /// </summary>
        internal int[] AdjustDeposit(
            AssignedContract snapshot, BountySpec contract,
            int[] amounts, string name, bool test)
        {
            AssignedContract assignment = FindAssignment(snapshot.Merchant, snapshot.Player);
            if (assignment == null || assignment.ContractId != snapshot.ContractId
                || assignment.AssignedUtcTicks != snapshot.AssignedUtcTicks)
                throw new InvalidOperationException("Invalid bounty withdrawal.");
            string merchant = assignment.Merchant;
            long player = assignment.Player;
            var withdrawn = new int[amounts.Length];
            // In test mode no leader is fetched up front, so deposits leave the leaderboard alone.
            MerchantLeaderboardEntry leader = test
                ? null
                : GetLeader(merchant, player, name);
            for (int i = 0; i < amounts.Length; i++)
            {
                var prefab = contract.Items[i].Prefab;
                if (amounts[i] > 0)
                {
                    assignment.RecordDeposit(prefab, amounts[i], !test, test);
                    leader?.RecordTradedCommodity(prefab, amounts[i]);
                }
                else if (amounts[i] < 0)
                {
                    withdrawn[i] = assignment.WithdrawDeposit(
                        prefab, -amounts[i], test);
                    // When no leader was fetched earlier, a withdrawal that removed units fetches
                    // or creates one to undo the traded tally.
                    if (withdrawn[i] > 0) (leader ?? GetLeader(
                        merchant, player, name)).RemoveTradedCommodity(
                        prefab, withdrawn[i]);
                }
            }
            return withdrawn;
        }
        /// <summary>
        /// Non-positive amounts are ignored; otherwise the player's record in the merchant, tier
        /// and prefab group grows, or a new one is created.
        /// </summary>
        public void RecordOwnedContribution(
            string merchant, long player, int tier, string prefab, int amount)
        {
            if (amount <= 0) return;
            OwnedMerchantContribution entry = _ownedContributions.Matches(
                (merchant, tier, prefab))
                .FirstOrDefault(x => x.Player == player);
            if (entry == null)
            {
                _ownedContributions.Add(new OwnedMerchantContribution
                {
                    Merchant = merchant,
                    Player = player,
                    Tier = tier,
                    Prefab = prefab,
                    Amount = amount
                });
                return;
            }
            entry.Amount += amount;
        }
        /// <summary>
        /// Convenience overload that discards the located owned record and stock row.
        /// </summary>
        internal int AvailableContribution(MerchantState merchant,
            long player, string prefab, bool includeUnowned)
        {
            OwnedMerchantContribution owned;
            Contribution stock;
            return AvailableContribution(merchant, player, prefab,
                includeUnowned, out owned, out stock);
        }
        /// <summary>
        /// Nothing is available at the maximum tier or while construction is scheduled. Otherwise
        /// it is the player's owned amount plus, when includeUnowned, the stock nobody owns, capped
        /// at the stock row. Example: stock 10, player A owns 3, B owns 4; for A with unowned that
        /// is min(10, 3 + 3) = 6, and without it is 3.
        /// </summary>
        private int AvailableContribution(MerchantState merchant,
            long player, string prefab, bool includeUnowned,
            out OwnedMerchantContribution owned, out Contribution stock)
        {
            owned = null;
            if (merchant.Level >= Progression.MaximumTier || merchant.ConstructionEndsUtcTicks != 0L)
            {
                stock = null;
                return 0;
            }
            stock = merchant.Contributions.FirstOrDefault(x => x.Prefab == prefab);
            if (stock == null) return 0;
            int ownedTotal = 0;
            foreach (var entry in _ownedContributions.Matches(
                (merchant.Id, merchant.Level, prefab)))
            {
                if (entry.Player == player) owned = entry;
                // The owned total is needed only for the unowned share; checked addition throws
                // OverflowException instead of wrapping.
                if (includeUnowned) ownedTotal = checked(ownedTotal + entry.Amount);
            }
            int mine = owned?.Amount ?? 0;
            return Math.Min(stock.Amount,
                mine + (includeUnowned ? Math.Max(0, stock.Amount - ownedTotal) : 0));
        }
        /// <summary>
        /// Rejects non-positive or excessive quantities with the default result. Units come from
        /// the unowned share first, then from the player's own record. Continuing the example, A
        /// taking 5 uses 3 unowned and 2 owned: stock 10 to 5, A's record 3 to 1; the result
        /// carries the 2 owned units.
        /// </summary>
        internal WithdrawalResult Withdraw(MerchantState merchant,
            long player, string prefab, int quantity, bool includeUnowned)
        {
            OwnedMerchantContribution owned;
            Contribution stock;
            int available = AvailableContribution(merchant, player, prefab,
                includeUnowned, out owned, out stock);
            if (quantity <= 0 || quantity > available) return default(WithdrawalResult);
            int mine = owned?.Amount ?? 0;
            int fromUnowned = includeUnowned ? Math.Max(0, available - mine) : 0;
            int fromOwned = quantity - Math.Min(quantity, fromUnowned);
            stock.Amount -= quantity;
            // Empty rows are removed so a prefab with no stock has no contribution row.
            if (stock.Amount == 0) merchant.Contributions.Remove(stock);
            // A positive fromOwned implies mine > 0, so owned is non-null here.
            if (fromOwned > 0)
            {
                owned.Amount -= fromOwned;
                if (owned.Amount == 0) _ownedContributions.Remove(owned);
            }
            return new WithdrawalResult(fromOwned);
        }

        public int Contributed(MerchantState merchant, string prefab)
        {
            return ContributionTotal(merchant, prefab);
        }

        /// <summary>
        /// Sums every row for the prefab with checked addition, so an overflow throws instead of
        /// wrapping.
        /// </summary>
        internal static int ContributionTotal(MerchantState merchant, string prefab)
        {
            int amount = 0;
            foreach (var item in merchant.Contributions)
            {
                if (item.Prefab != prefab) continue;
                amount = checked(amount + item.Amount);
            }
            return amount;
        }

        /// <summary>
        /// Non-positive amounts are ignored; otherwise the prefab's single row grows or is created.
        /// Ownership is recorded separately through RecordOwnedContribution.
        /// </summary>
        public void AddContribution(MerchantState merchant, string prefab, int amount)
        {
            if (amount <= 0) return;
            var existing = merchant.Contributions.FirstOrDefault(x => x.Prefab == prefab);
            if (existing == null)
            {
                merchant.Contributions.Add(new Contribution { Prefab = prefab, Amount = amount });
            }
            else
            {
                existing.Amount += amount;
            }
        }

        /// <summary>
        /// One-way switch: it turns on once any merchant's level grants remote trading and is never
        /// turned off here. Returns true only on that transition.
        /// </summary>
        internal bool UnlockMailbox()
        {
            if (MailboxUnlocked || !_merchants.Values.Any(m =>
                Tuning.Progression.HasRemoteTrading(m.Level))) return false;
            MailboxUnlocked = true;
            return true;
        }

        /// <summary>
        /// The mailbox check runs before levels drop to 1, so a mailbox earned at the old levels is
        /// kept. Premium rotation then sees tier 1 for every merchant, and undeposited assignments
        /// are dropped.
        /// </summary>
        internal void ResetMerchantUpgrades()
        {
            UnlockMailbox();
            foreach (var merchant in _merchants.Values)
            {
                merchant.Level = 1;
                merchant.ConstructionEndsUtcTicks = 0L;
                merchant.ConstructionStartedUtcTicks = 0L;
                merchant.ConstructionTargetLevel = 0;
                merchant.GuaranteeNextGrandCommission = false;
                merchant.Contributions.Clear();
            }
            _ownedContributions.Clear();
            foreach (var leader in _leaders.Records) leader.UpgradesStarted = 0;
            // Wraps to 1 rather than overflowing, keeping the serial non-zero.
            MerchantResetSerial = MerchantResetSerial == int.MaxValue
                ? 1
                : MerchantResetSerial + 1;
            RotatePremiumOffers();
            DropUnstarted();
        }

        /// <summary>
        /// Repairs loaded state: cleans the market, drops assignments without a contract id and
        /// completions without a time, adds any missing merchant from Types, and clamps each level
        /// to 1 through MaximumTier.
        /// </summary>
        public void Normalize()
        {
            NormalizeMarket();
            _assignments.RemoveAll(x => string.IsNullOrEmpty(x.ContractId));
            _completed.RemoveAll(x => x.CompletedUtcTicks <= 0L);
            foreach (string t in Types)
            {
                if (!_merchants.ContainsKey(t)) _merchants.Add(t, new MerchantState { Id = t });
            }
            foreach (var merchant in _merchants.Values)
            {
                merchant.Level = Math.Max(1, Math.Min(Progression.MaximumTier, merchant.Level));
            }
        }

        /// <summary>
        /// The Dictionary indexer throws KeyNotFoundException for an unknown id.
        /// </summary>
        internal MerchantState FindMerchant(string id)
        {
            return _merchants[id];
        }
        internal int Tier(string merchant)
        {
            return FindMerchant(merchant).Level;
        }

        internal void ConsumeGrandGuarantee(string merchant)
        {
            FindMerchant(merchant).GuaranteeNextGrandCommission = false;
        }
        /// <summary>
        /// Writes the level directly, with no clamp and no construction bookkeeping.
        /// </summary>
        internal void SetPreviewTier(string merchant, int tier)
        {
            FindMerchant(merchant).Level = tier;
        }

        internal void SetConstruction(string merchant, int target, long start,
            long end)
        {
            MerchantState merchantState = FindMerchant(merchant);
            merchantState.ConstructionTargetLevel = target;
            merchantState.ConstructionStartedUtcTicks = start;
            merchantState.ConstructionEndsUtcTicks = end;
        }

        /// <summary>
        /// Finishes every construction whose end time has passed. The level only rises, capped at
        /// MaximumTier, and the merchant's contributions and owned records are cleared because they
        /// were spent on the finished upgrade.
        /// </summary>
        private bool Advance(long now)
        {
            bool changed = false;
            foreach (var merchant in _merchants.Values)
            {
                if (merchant.ConstructionEndsUtcTicks > 0L
                    && merchant.ConstructionEndsUtcTicks <= now)
                {
                    int previous = merchant.Level;
                    merchant.Level = Math.Max(merchant.Level,
                        Math.Min(Progression.MaximumTier, merchant.ConstructionTargetLevel));
                    // Crossing into the grand-bounty tiers guarantees the next grand commission,
                    // unless an unexpired grand assignment for this merchant already exists.
                    if (!Tuning.Progression.HasGrandBounties(previous)
                        && Tuning.Progression.HasGrandBounties(merchant.Level))
                    {
                        merchant.GuaranteeNextGrandCommission = !_assignments.Records.Any(a =>
                            a.Merchant == merchant.Id && a.Grand && a.ExpiresUtcTicks > now);
                    }
                    merchant.ConstructionEndsUtcTicks = 0L;
                    merchant.ConstructionStartedUtcTicks = 0L;
                    merchant.ConstructionTargetLevel = 0;
                    merchant.Contributions.Clear();
                    _ownedContributions.RemoveAll(x => x.Merchant == merchant.Id);
                    changed = true;
                }
            }
            // The mailbox check runs on every call, and its result is combined with the
            // construction changes.
            return UnlockMailbox() | changed;
        }

        /// <summary>
        /// Copy for rollback. Most indexes get copied records, but completions, claims,
        /// acknowledgements, receipts and reservations get new indexes holding the same record
        /// objects, so those are preserved against additions and removals, not against in-place
        /// edits. MarketTuning is shared.
        /// </summary>
        internal EconomyState Checkpoint()
        {
            var copy = (EconomyState)MemberwiseClone();
            copy._ownedContributions = _ownedContributions.Copy(entry => entry.Copy());
            copy._stocks = _stocks.Copy(entry => entry.Copy());
            copy._leaders = _leaders.Copy(entry => entry.Copy());
            copy._completed = _completed.Copy(entry => entry);
            copy._assignments = _assignments.Copy(entry => entry.Copy());
            copy._market = _market.Copy(entry => entry.Copy());
            copy._merchants = _merchants.ToDictionary(entry => entry.Key,
                entry => entry.Value.Copy(), StringComparer.Ordinal);
            copy._mail = _mail.Select(entry => entry.Copy()).ToList();
            copy._claims = _claims.Copy(entry => entry);
            copy._acknowledgements = _acknowledgements.Copy(entry => entry);
            copy._receipts = _receipts.Copy(entry => entry);
            copy._reservations = _reservations.Copy(entry => entry);
            return copy;
        }

        /// <summary>
        /// In test mode construction ends at now, so the next Advance completes it at once;
        /// otherwise it lasts at least one minute. Only real player ids outside test mode count on
        /// the leaderboard.
        /// </summary>
        internal void StartUpgrade(MerchantState merchant, int target,
            long player, string playerName, bool test, int minutes, long now)
        {
            long end = test ? now : now + TimeSpan.FromMinutes(
                Math.Max(1, minutes)).Ticks;
            SetConstruction(merchant.Id, target, now, end);
            if (!test && player > 0L)
                RecordUpgrade(merchant.Id, player, playerName);
        }

        internal bool AdvanceSchedule(long now, int refreshMinutes,
            out bool refreshed)
        {
            // Constructions finish first, so the refresh below sees the new tiers through Tier and
            // MarketEnabled.
            bool changed = Advance(now);
            // An unset clock, or one in the future, is restarted before any refresh measures
            // elapsed time from it.
            if (MarketUpdatedUtcTicks <= 0L || MarketUpdatedUtcTicks > now)
            {
                InitializeMarketClock(now, refreshMinutes);
                changed = true;
            }
            refreshed = NextGlobalOfferRefreshUtcTicks > 0L
                && now >= NextGlobalOfferRefreshUtcTicks;
            if (refreshed)
            {
                // Expiry runs before RefreshMarket, so failures of offers expiring now are counted
                // in this refresh.
                ExpireAssignments(now);
                RefreshMarket(now);
                RefillBuyStock();
            }
            if (refreshed || NextGlobalOfferRefreshUtcTicks <= 0L)
            {
                // The next deadline is measured from now, not from the missed one. Example:
                // 60-minute refresh, due 10:00, checked at 10:05, next due 11:05; missed intervals
                // never stack.
                NextGlobalOfferRefreshUtcTicks = now
                    + TimeSpan.FromMinutes(refreshMinutes).Ticks;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Live records, not copies.
        /// </summary>
        internal IEnumerable<MerchantLeaderboardEntry> LeaderEntries
        {
            get { return _leaders.Records; }
        }

        /// <summary>
        /// Creates the entry on first use; an empty name leaves any stored name in place.
        /// </summary>
        private MerchantLeaderboardEntry GetLeader(string merchant, long player, string name)
        {
            MerchantLeaderboardEntry entry = _leaders.Find((merchant, player));
            if (entry == null)
            {
                entry = new MerchantLeaderboardEntry
                {
                    Merchant = merchant,
                    Player = player
                };
                _leaders.Add(entry);
            }
            if (!string.IsNullOrEmpty(name))
                entry.PlayerName = name;
            return entry;
        }

        private void RecordSettlement(string merchant, long player, string name, int coins)
        {
            MerchantLeaderboardEntry entry = GetLeader(merchant, player, name);
            entry.Trades++;
            entry.CoinsEarned += coins;
        }

        private void RecordUpgrade(string merchant, long player, string name)
        {
            GetLeader(merchant, player, name).UpgradesStarted++;
        }

        internal void AddLeader(MerchantLeaderboardEntry entry)
        {
            _leaders.Add(entry.Copy());
        }

        public MailParcel[] Mail
        {
            get { return _mail.Select(record => record.Copy()).ToArray(); }
            set
            {
                // Stores copies, so parcels in the assigned array are not the live ones.
                _mail = StateRecords.CopyList(value,
                    record => record.Copy());
            }
        }

        public MailClaim[] MailClaims
        {
            get { return _claims.Export(entry => entry.Copy()); }
            set { _claims = RecordIndex<long, MailClaim>.Import(value,
                entry => entry.Player, entry => entry.Copy()); }
        }

        public MailAcknowledgement[] MailAcknowledgements
        {
            get { return _acknowledgements.Export(entry => entry.Copy()); }
            set { _acknowledgements = RecordIndex<long, MailAcknowledgement>
                .Import(value, entry => entry.Player, entry => entry.Copy()); }
        }
        /// <summary>
        /// Live parcels, filtered lazily on enumeration.
        /// </summary>
        internal IEnumerable<MailParcel> Parcels(long player)
        {
            return _mail.Where(record => record.Player == player);
        }

        /// <summary>
        /// By default counts all of the player's parcels; with latestArrival, only those arriving
        /// at or before it.
        /// </summary>
        internal int CountParcels(long player, long latestArrival = long.MaxValue)
        {
            return _mail.Count(record => record.Player == player
                && record.Arrives <= latestArrival);
        }

        internal void AddParcel(MailParcel parcel)
        {
            _mail.Add(parcel);
        }

        internal bool HasClaim(long player)
        {
            return _claims.Find(player) != null;
        }

        /// <summary>
        /// A null id returns the player's claim whatever its id; otherwise the claim is returned
        /// only when the ids match.
        /// </summary>
        internal MailClaim Claim(long player, string id = null)
        {
            MailClaim claim = _claims.Find(player);
            return id == null || claim?.Id == id ? claim : null;
        }

        internal void AddClaim(MailClaim claim)
        {
            _claims.Add(claim);
        }

        /// <summary>
        /// Removes nothing unless the stored claim has this id.
        /// </summary>
        internal void RemoveClaim(long player, string id)
        {
            if (Claim(player, id) != null) _claims.Remove(player);
        }

        internal bool HasAcknowledgement(long player, string id)
        {
            // With no acknowledgement stored, this is true only for a null id.
            return _acknowledgements.Find(player)?.Id == id;
        }

        internal bool HasPendingMail(long now)
        {
            return _mail.Any(record => record.Arrives > now);
        }

        /// <summary>
        /// Makes every undelivered parcel of the given players arrive now, by setting Arrives to
        /// zero, then saves. The restore step puts back the deadlines captured in the same order.
        /// notified lists the affected players, empty when nothing was pending.
        /// </summary>
        internal bool ExpediteMail(HashSet<long> players, long now,
            Func<bool> save, out HashSet<long> notified)
        {
            MailParcel[] pending = _mail.Where(record => players.Contains(record.Player)
                && record.Arrives > now).ToArray();
            notified = new HashSet<long>(pending.Select(record => record.Player));
            if (pending.Length == 0) return false;
            long[] deadlines = pending.Select(record => record.Arrives).ToArray();
            return XmlFiles.Commit(() => {
                foreach (MailParcel parcel in pending) parcel.Arrives = 0L;
            }, save, () => {
                for (int i = 0; i < pending.Length; i++)
                    pending[i].Arrives = deadlines[i];
            });
        }

        /// <summary>
        /// All-or-nothing removal of requested item counts from the player's arrived parcels.
        /// Without a claim, only parcels holding a requested item are rewritten; with a claim,
        /// every arrived parcel is, and the claim is then consumed and acknowledged.
        /// </summary>
        internal bool RemoveParcelItems(long player, long now,
            Dictionary<string, int> requested, Func<bool> save, string claimId = null)
        {
            if (requested == null ||
                requested.Any(entry => string.IsNullOrEmpty(entry.Key) || entry.Value < 0) ||
                claimId != null && Claim(player, claimId) == null) return false;
            var retained = new List<MailParcel>(_mail.Count);
            var replacements = new List<MailParcel>();
            // Example: requesting Wood 5 from parcels holding Wood 3 then Wood 4 empties and drops
            // the first and leaves 2 in the second.
            var remaining = new Dictionary<string, int>(requested, StringComparer.Ordinal);
            foreach (MailParcel parcel in _mail)
            {
                if (parcel.Player != player || parcel.Arrives > now || claimId == null
                    && !parcel.Items.Any(item => item.Prefab != null
                        && requested.ContainsKey(item.Prefab) && item.Amount > 0))
                {
                    retained.Add(parcel);
                    continue;
                }
                MailParcel replacement = parcel.Copy();
                foreach (MailItem item in replacement.Items)
                {
                    int quantity;
                    if (item.Prefab == null || item.Amount <= 0
                        || !remaining.TryGetValue(item.Prefab, out quantity)
                        || quantity == 0) continue;
                    int taken = Math.Min(quantity, item.Amount);
                    item.Amount -= taken;
                    remaining[item.Prefab] = quantity - taken;
                }
                replacement.Items.RemoveAll(item => item.Amount <= 0);
                // Rewritten parcels that still hold items are appended after the untouched ones,
                // so they move to the end of the list.
                if (replacement.Items.Count > 0) replacements.Add(replacement);
            }
            // Any request not fully covered aborts before state changes.
            if (remaining.Values.Any(quantity => quantity != 0)) return false;
            var originalMail = _mail;
            var originalClaims = _claims;
            var originalAcks = _acknowledgements;
            return XmlFiles.Commit(() => {
                retained.AddRange(replacements);
                _mail = retained;
                if (claimId == null) return;
                // Claims and acknowledgements are edited on copies, so the restore step can put
                // the original indexes back unchanged.
                _claims = originalClaims.Copy(entry => entry);
                _claims.Remove(player);
                _acknowledgements = originalAcks.Copy(entry => entry);
                _acknowledgements.Set(new MailAcknowledgement { Player = player, Id = claimId });
            }, save, () => {
                _mail = originalMail;
                _claims = originalClaims;
                _acknowledgements = originalAcks;
            });
        }

        public CommodityMarketEntry[] CommodityMarket
        {
            get { return _market.Export(entry => entry.Copy()); }
            set { _market = RecordIndex<string, CommodityMarketEntry>.Import(value,
                entry => entry.Prefab, entry => entry.Copy(),
                StringComparer.OrdinalIgnoreCase); }
        }
        /// <summary>
        /// Start of the current market accumulation window; zero means unset.
        /// </summary>
        public long MarketUpdatedUtcTicks { get; set; }

        /// <summary>
        /// Requires both the global market switch and a tier with the thriving-economy feature.
        /// </summary>
        internal bool MarketEnabled(int tier)
        {
            return MarketTuning.Enabled && Tuning.Progression.HasThrivingEconomy(tier);
        }

        internal bool MarketEnabled(string merchant)
        {
            return MarketEnabled(Tier(merchant));
        }

        private CommodityMarketEntry MarketEntry(string prefab)
        {
            return _market.Find(prefab);
        }

        private CommodityMarketEntry EnsureMarketEntry(string prefab)
        {
            CommodityMarketEntry entry = MarketEntry(prefab);
            if (entry != null) return entry;
            entry = new CommodityMarketEntry { Prefab = prefab };
            _market.Add(entry);
            return entry;
        }

        private static double Clamp(double x, double lo, double hi)
        {
            return Math.Max(lo, Math.Min(hi, x));
        }

        private static double Factor(double x)
        {
            // Clamping the exponent keeps Math.Exp finite, since exp overflows to infinity just
            // above 709.
            return Math.Exp(Clamp(x, -700.0, 700.0));
        }

        private static double Decay(double dt, double halfLife)
        {
            // Example: dt equal to halfLife gives 0.5, twice halfLife gives 0.25. Weight is the
            // complement, the fraction moved toward a target.
            return Math.Pow(0.5, dt / halfLife);
        }

        private static double Weight(double dt, double halfLife)
        {
            return 1.0 - Decay(dt, halfLife);
        }

        private static double Valid(double x, double fallback = 0.0)
        {
            return MarketSettings.Finite(x) ? x : fallback;
        }

        private static double Scale(double x)
        {
            // NaN becomes 1, and everything else, infinities included, is clamped to 1e-9 through
            // 1e9.
            return Clamp(double.IsNaN(x) ? 1.0 : x, 1e-9, 1e9);
        }

        private double InitialMarketValue(int baseValue)
        {
            // A base value of exactly 1 is replaced by the configured low starting value; all
            // other base values are used as given.
            return baseValue == 1
                ? MarketTuning.InitialLowValue
                : baseValue;
        }

        private static int MarketBaseValue(string prefab)
        {
            // The bounty catalog value wins when positive; otherwise the shop's commodity base
            // price is used.
            int catalog = BountyCatalog.BaseUnitValue(prefab);
            return catalog > 0 ? catalog : MerchantBuyCatalog.CommodityBasePrice(prefab);
        }

        /// <summary>
        /// Raises the multiplier floor so value times factor stays at or above MinimumUnitValue.
        /// Example: MinimumMultiplier 0.25, MinimumUnitValue 2, base 4 gives max(0.25, 0.5) = 0.5.
        /// </summary>
        internal double MinimumMarketFactor(string prefab)
        {
            int value = MarketBaseValue(prefab);
            return value <= 0
                ? MarketTuning.MinimumMultiplier
                : Math.Max(MarketTuning.MinimumMultiplier,
                    MarketTuning.MinimumUnitValue / InitialMarketValue(value));
        }

        /// <summary>
        /// The log multiplier is clamped so its exponent stays between the prefab's floor factor
        /// and MaximumMultiplier.
        /// </summary>
        private double ClampMarketLog(string prefab, double log)
        {
            return Clamp(log, Math.Log(MinimumMarketFactor(prefab)),
                Math.Log(MarketTuning.MaximumMultiplier));
        }

        internal double MarketFactor(string prefab, int tier)
        {
            // A missing entry reads as log 0, which is then clamped, so a floor above 1 still
            // applies.
            return !MarketEnabled(tier)
                ? 1.0
                : Factor(ClampMarketLog(prefab, MarketEntry(prefab)?.LogMultiplier ?? 0.0));
        }

        internal double MarketValue(string prefab, int baseValue, int tier)
        {
            return !MarketEnabled(tier)
                ? baseValue
                : Math.Max(MarketTuning.MinimumUnitValue,
                    InitialMarketValue(baseValue) * MarketFactor(prefab, tier));
        }

        /// <summary>
        /// Rounds half away from zero and clamps to 1 through maximum. Example: 2.5 gives 3, 0.2
        /// gives 1.
        /// </summary>
        internal static int PositiveInt(double value,
            int maximum = int.MaxValue)
        {
            return (int)Math.Max(1.0, Math.Min(maximum,
                Math.Round(value, MidpointRounding.AwayFromZero)));
        }

        /// <summary>
        /// Applies the tier's percent discount and the shop price factor. With the market off, the
        /// result is that price rounded up. With it on, the market price is kept within a band
        /// around the factor-1 baseline, and the band always contains the baseline.
        /// </summary>
        internal int ShopUnitPrice(BuyListing listing, int level)
        {
            double discounted = listing.BaseUnitPrice
                * (100 - Tuning.Progression.PurchaseDiscount(level)) / 100.0
                * MarketTuning.ShopPriceFactor;
            if (!MarketEnabled(level))
                return PositiveInt(Math.Ceiling(discounted), int.MaxValue);
            int baseline = PositiveInt(Math.Ceiling(discounted
                * Clamp(1.0, MinimumMarketFactor(listing.Prefab),
                    MarketTuning.MaximumMultiplier)), int.MaxValue);
            double minimum = Math.Min(baseline, Math.Ceiling(
                baseline * MarketTuning.MinimumMultiplier));
            double maximum = Math.Max(baseline, Math.Floor(
                baseline * MarketTuning.MaximumMultiplier));
            // Example: base 100, discount 10 and price factor 1 give 90; a market factor of 1.5
            // and MaximumMultiplier 2 give ceil(135) = 135, inside the band up to 180.
            return PositiveInt(Clamp(Math.Ceiling(discounted * MarketFactor(
                listing.Prefab, level)), Math.Max(1.0, minimum),
                Math.Min((double)int.MaxValue, maximum)), int.MaxValue);
        }

        /// <summary>
        /// value / InitialMarketValue(value) is 1 except for base value 1, where it divides by the
        /// low starting value; the adaptive BountyScale then resizes the quantity.
        /// </summary>
        internal double BountyQuantityFactor(string prefab, int tier, int value)
        {
            return MarketTuning.BountySizeFactor * (!MarketEnabled(tier)
                ? 1.0
                : ((double)value / InitialMarketValue(value)) * (MarketEntry(prefab)?.BountyScale ?? 1.0));
        }

        internal double AdaptiveShopScale(string merchant, string prefab)
        {
            return MarketEnabled(merchant) ? MarketEntry(prefab)?.ShopScale ?? 1.0 : 1.0;
        }

        /// <summary>
        /// Counts a completion or expiry once per distinct prefab in the contract, ignoring case,
        /// and only for prefabs with a positive bounty value. Both the assignment's tier and the
        /// merchant's current tier must enable the market.
        /// </summary>
        internal void RecordMarketOutcome(AssignedContract assignment, bool success)
        {
            if (!MarketEnabled(assignment.Tier) || !MarketEnabled(assignment.Merchant))
                return;
            BountySpec contract = BountyCatalog.FromAssignment(assignment);
            if (contract?.Items == null) return;
            foreach (string prefab in contract.Items.Select(x => x.Prefab)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (BountyCatalog.BaseUnitValue(prefab) <= 0) continue;
                CommodityMarketEntry entry = EnsureMarketEntry(prefab);
                if (success) entry.Completed++;
                else entry.Expired++;
            }
        }

        internal void RecordShopSale(string merchant, string prefab, int amount)
        {
            if (amount <= 0 || !MarketEnabled(merchant)) return;
            EnsureMarketEntry(prefab).Sold += amount;
        }

        /// <summary>
        /// Captures a copy of the entry now; the returned restore removes whatever is there later
        /// and re-adds the copy, or leaves the prefab absent if it had no entry.
        /// </summary>
        internal Action MarketSaleCheckpoint(string prefab)
        {
            CommodityMarketEntry previous = MarketEntry(prefab)?.Copy();
            return () => {
                _market.Remove(prefab);
                if (previous != null) _market.Add(previous);
            };
        }

        /// <summary>
        /// A valid clock is kept. Otherwise it is backdated to the start of the current refresh
        /// interval, so the first refresh covers the full interval. Example: 60-minute refresh,
        /// next at 11:00, now 10:20 gives 10:00.
        /// </summary>
        internal void InitializeMarketClock(long now, int refreshMinutes)
        {
            if (MarketUpdatedUtcTicks > 0L && MarketUpdatedUtcTicks <= now) return;
            long previousRefresh = NextGlobalOfferRefreshUtcTicks
                - TimeSpan.FromMinutes(refreshMinutes).Ticks;
            MarketUpdatedUtcTicks = NextGlobalOfferRefreshUtcTicks > 0L
                && previousRefresh > 0L
                ? Math.Min(now, previousRefresh)
                : now;
        }

        /// <summary>
        /// The new settings are validated first. Market history is wiped when the enabled flag
        /// flips or the market is off, and the clock restarts; returns whether the flag flipped.
        /// </summary>
        internal bool InstallMarketTuning(MarketSettings settings)
        {
            settings.Validate();
            bool enabledChanged = MarketTuning.Enabled != settings.Enabled;
            MarketTuning = settings;
            if (enabledChanged || !settings.Enabled)
            {
                _market.Clear();
                MarketUpdatedUtcTicks = 0L;
            }
            return enabledChanged;
        }

        internal void RefreshMarket(long now)
        {
            var settings = MarketTuning;
            // Elapsed hours since the last refresh, at least one second, so Sold / dt below never
            // divides by zero.
            double dt = Math.Max(1.0 / 3600.0,
                TimeSpan.FromTicks(Math.Max(
                    0L, now - MarketUpdatedUtcTicks)).TotalHours);
            // The clock advances even when the market is disabled, so re-enabling starts a fresh
            // window.
            MarketUpdatedUtcTicks = now;
            if (!settings.Enabled) return;
            // Shop listings that count: market-enabled merchants, unlocked at the merchant's
            // current tier, and registered; grouped by prefab ignoring case.
            var catalog = MerchantBuyCatalog.All
                .Where(listing => MarketEnabled(listing.Merchant)
                    && listing.UnlockTier <= Tier(listing.Merchant)
                    && MerchantBuyCatalog.IsRegistered(listing))
                .GroupBy(listing => listing.Prefab, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.ToArray(),
                    StringComparer.OrdinalIgnoreCase);
            foreach (string prefab in catalog.Keys) EnsureMarketEntry(prefab);
            var contracts = new HashSet<string>(BountyCatalog.MarketPrefabs(this),
                StringComparer.OrdinalIgnoreCase);
            foreach (string prefab in contracts) EnsureMarketEntry(prefab);
            foreach (CommodityMarketEntry entry in _market.Records)
            {
                double total = entry.Completed + entry.Expired;
                bool contract = contracts.Contains(entry.Prefab);
                BuyListing[] listings;
                bool shop = catalog.TryGetValue(entry.Prefab, out listings);
                double capacity = 0, normalCapacity = 0;
                // Only premium listings currently offered add capacity, so an unrotated premium
                // item does not dilute demand.
                if (shop)
                    foreach (BuyListing listing in listings)
                        if (!listing.Premium
                            || IsPremiumOffered(listing.Merchant, listing.Prefab))
                        {
                            capacity += StockCapacity(listing.Merchant,
                                listing.Prefab, listing.BaseStock);
                            normalCapacity += listing.BaseStock
                                * settings.ShopStockFactor;
                        }
                // Positive when more contracts expired than completed, which pushes the price up;
                // scaled by ContractPressure.
                double contractSignal = contract && total > 0
                    ? (entry.Expired - entry.Completed) / total * settings.ContractPressure
                    : 0.0;
                // Sales above the expected rate for the window, relative to current capacity (at
                // least 1), push the price up. It uses the rate from before this refresh's update
                // below.
                double marketSignal = shop && capacity > 0 && entry.Sold > 0
                    ? (entry.Sold - entry.NormalSalesRate * dt)
                        / Math.Max(1.0, capacity)
                    : 0.0;
                // Moving average of sales per hour; each refresh moves it the Weight fraction of
                // the way toward the observed rate.
                entry.NormalSalesRate += Weight(dt, settings.RecoveryHours)
                    * ((entry.Sold / dt) - entry.NormalSalesRate);
                // Averages over the signals that apply to this prefab, and the clamp below limits
                // each refresh's step to the elapsed hours.
                double step = (contractSignal + marketSignal) / Math.Max(1,
                    (contract ? 1 : 0) + (shop ? 1 : 0));
                step = Clamp(step, -dt, dt);
                int direction = Math.Sign(step);
                // Consecutive steps in the same direction build a streak up to 1 that enlarges the
                // impulse; a reversal or zero step resets it. Example: streak 0.4, step 0.3 gives
                // impulse 0.3 × (InitialStep + 0.4 × StreakStep) and a new streak of 0.7.
                double streak = direction == Math.Sign(entry.PressureStreak)
                    ? Math.Abs(entry.PressureStreak) : 0.0;
                double impulse = step * (settings.InitialStep
                    + settings.StreakStep * Math.Min(1.0, streak));
                // The old log multiplier decays toward 0 with the RecoveryHours half-life before
                // the new impulse is added and the result clamped.
                entry.LogMultiplier = ClampMarketLog(entry.Prefab,
                    entry.LogMultiplier * Decay(dt, settings.RecoveryHours)
                    + settings.Sensitivity(entry.Prefab,
                        MarketBaseValue(entry.Prefab)) * impulse);
                entry.PressureStreak = direction * Math.Min(
                    1.0, streak + Math.Abs(step));
                double factor = Factor(entry.LogMultiplier);
                // Moves a scale toward its goal by the half-life weight; growth uses a half-life
                // stretched by CapacityExpansion, while shrinking uses RecoveryHours, with a floor
                // of 0.01 hours.
                Func<double, double, double> track = (old, goal) => Scale(old
                    + (goal - old) * Weight(dt,
                        Math.Max(0.01, settings.RecoveryHours * (goal >= old
                            ? settings.CapacityExpansion : 1.0))));
                // A higher price factor shrinks bounty sizes, with the exponent setting how
                // strongly.
                double desiredBounty = Scale(Math.Pow(Math.Max(1e-6,
                    1.0 / factor), settings.BountyCapacityResponse));
                // Sales above three quarters of normal capacity raise shop stock, clamped to 1
                // through 4 below.
                double desiredShop = normalCapacity <= 0
                    ? 1.0
                    : entry.Sold / (0.75 * normalCapacity);
                entry.BountyScale = track(entry.BountyScale, desiredBounty);
                entry.ShopScale = track(entry.ShopScale,
                    Clamp(Math.Max(1.0, desiredShop), 1.0, 4.0));
                // The window's counters reset, so the next refresh sees only new activity.
                entry.Sold = entry.Expired = entry.Completed = 0.0;
            }
        }

        /// <summary>
        /// Drops entries without a prefab, replaces non-finite numbers with defaults, and clamps
        /// each value into the range the market math expects.
        /// </summary>
        internal void NormalizeMarket()
        {
            _market.RemoveAll(x => string.IsNullOrEmpty(x.Prefab));
            foreach (CommodityMarketEntry entry in _market.Records)
            {
                entry.LogMultiplier = ClampMarketLog(
                    entry.Prefab, Valid(entry.LogMultiplier));
                entry.PressureStreak = Valid(entry.PressureStreak);
                entry.BountyScale = Scale(entry.BountyScale);
                entry.ShopScale = Clamp(Valid(entry.ShopScale, 1.0), 1.0, 4.0);
                entry.Completed = Math.Max(0.0, Valid(entry.Completed));
                entry.Expired = Math.Max(0.0, Valid(entry.Expired));
                entry.Sold = Math.Max(0.0, Valid(entry.Sold));
                entry.NormalSalesRate = Math.Max(0.0,
                    Valid(entry.NormalSalesRate));
            }
        }

        /// <summary>
        /// Counts a failed outcome only for an offer the player viewed in the market, left without
        /// deposits, that has truly expired and whose optional content is all available.
        /// </summary>
        internal void RecordExpiredOffer(AssignedContract offer, long now)
        {
            if (offer != null && offer.MarketViewed && !offer.HasDeposits
                && offer.ExpiresUtcTicks > 0L && offer.ExpiresUtcTicks <= now
                && !BountyCatalog.HasUnavailableOptionalContent(offer))
            {
                RecordMarketOutcome(offer, false);
            }
        }

        /// <summary>
        /// Flags an assignment as viewed once; the contract id must match and the offer must still
        /// be unexpired.
        /// </summary>
        internal bool MarkMarketViewed(string merchant, long player,
            string contractId, long now)
        {
            AssignedContract assignment = FindAssignment(merchant, player);
            if (assignment == null || assignment.MarketViewed
                || assignment.ContractId != contractId
                || assignment.ExpiresUtcTicks <= now) return false;
            assignment.MarketViewed = true;
            return true;
        }

        public bool IsPremiumOffered(string merchant, string prefab)
        {
            return FindStock(merchant, prefab)?.PremiumOffered ?? false;
        }

        private MerchantStockEntry FindStock(string merchant, string prefab)
        {
            return _stocks.Find((merchant, prefab));
        }

        /// <summary>
        /// Without a stock entry the capacity is computed fresh from the market scale; with one,
        /// the stored capacity is bounded.
        /// </summary>
        internal int StockCapacity(string merchant, string prefab, int baseCap)
        {
            MerchantStockEntry entry = FindStock(merchant, prefab);
            return entry == null
                ? DynamicCapacity(merchant, prefab, baseCap)
                : BoundedCapacity(merchant, prefab, baseCap, entry);
        }

        /// <summary>
        /// Premium items use the configured stock cap; other items use 4, matching the upper clamp
        /// on ShopScale. With the market off, capacity is never scaled.
        /// </summary>
        private double StockMultiplierLimit(string merchant, string prefab)
        {
            if (!MarketEnabled(merchant)) return 1.0;
            return MerchantBuyCatalog.Find(merchant, prefab)?.Premium ?? false
                ? MarketTuning.MaximumPremiumStockMultiplier
                : 4.0;
        }

        /// <summary>
        /// Example: base 10, stock factor 1, limit 4 gives 40; a non-positive base gives 0.
        /// </summary>
        private int MaximumStockCapacity(string merchant, string prefab, int baseCap)
        {
            return baseCap <= 0 ? 0 : PositiveInt(baseCap
                * MarketTuning.ShopStockFactor
                * StockMultiplierLimit(merchant, prefab));
        }

        /// <summary>
        /// Base stock scaled by the stock factor and adaptive shop scale, capped at the maximum,
        /// and at least 1 unless the base is non-positive.
        /// </summary>
        private int DynamicCapacity(string merchant, string prefab, int baseCap)
        {
            return baseCap <= 0 ? 0 : PositiveInt(Math.Min(
                baseCap * MarketTuning.ShopStockFactor
                    * AdaptiveShopScale(merchant, prefab),
                MaximumStockCapacity(merchant, prefab, baseCap)));
        }

        private int BoundedCapacity(string merchant, string prefab,
            int baseCap, MerchantStockEntry entry)
        {
            // Uses the stored capacity when positive, otherwise the raw base stock, and never
            // exceeds the current maximum.
            return Math.Min(entry.Capacity > 0 ? entry.Capacity
                : Math.Max(0, baseCap), MaximumStockCapacity(merchant, prefab, baseCap));
        }

        /// <summary>
        /// Re-bounds each catalogued stock entry; reset mode also cuts capacity down to today's
        /// dynamic value. Remaining is clamped into range, and the result reports whether anything
        /// changed.
        /// </summary>
        internal bool NormalizeStockLimits(bool resetMarketCapacity = false)
        {
            bool changed = false;
            foreach (MerchantStockEntry entry in _stocks.Records)
            {
                BuyListing listing = MerchantBuyCatalog.Find(
                    entry.Merchant, entry.Prefab);
                if (listing == null) continue;
                int capacity = BoundedCapacity(entry.Merchant,
                    entry.Prefab, listing.BaseStock, entry);
                if (resetMarketCapacity) capacity = Math.Min(capacity,
                    DynamicCapacity(entry.Merchant, entry.Prefab,
                        listing.BaseStock));
                int remaining = Math.Max(0, Math.Min(capacity, entry.Remaining));
                if (capacity == entry.Capacity && remaining == entry.Remaining)
                    continue;
                entry.Capacity = capacity;
                entry.Remaining = remaining;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Offered at the merchant's tier within the progression gate, and not requested by the
        /// player's bounty, as BuyLimit and CheckPurchase demand.
        /// </summary>
        internal bool IsListingAvailableTo(BuyListing listing, int tier, long player, BountySpec contract, int unlockedTier)
        {
            // A null contract, or one without items, hides nothing; otherwise any item with the
            // listing's prefab, compared case-sensitively, hides it.
            return listing.UnlockTier <= unlockedTier && MerchantBuyCatalog.IsUnlocked(listing, tier, this)
                && (contract?.Items == null || !contract.Items.Any(item => item != null && item.Prefab == listing.Prefab));
        }

        /// <summary>
        /// Read-only: an item never stocked reports its full dynamic capacity without creating an
        /// entry.
        /// </summary>
        internal int AvailableStock(string merchant, string prefab, int cap)
        {
            MerchantStockEntry entry = FindStock(merchant, prefab);
            if (entry == null) return DynamicCapacity(merchant, prefab, cap);
            int capacity = BoundedCapacity(merchant, prefab, cap, entry);
            return Math.Max(0, Math.Min(capacity, entry.Remaining));
        }

        /// <summary>
        /// Unlike AvailableStock, this creates the entry at full dynamic capacity on first access
        /// and stores the clamped remaining count.
        /// </summary>
        public int Stock(string merchant, string prefab, int cap)
        {
            MerchantStockEntry entry = FindStock(merchant, prefab);
            if (entry == null)
            {
                int capacity = DynamicCapacity(merchant, prefab, cap);
                entry = new MerchantStockEntry { Merchant = merchant, Prefab = prefab, Capacity = capacity, Remaining = capacity };
                _stocks.Add(entry);
            }
            int bounded = BoundedCapacity(merchant, prefab, cap, entry);
            entry.Remaining = Math.Max(0, Math.Min(bounded, entry.Remaining));
            return entry.Remaining;
        }

        public void SetStock(string merchant, string prefab, int amount)
        {
            // Negative amounts become zero; a new entry starts with capacity 0, which
            // BoundedCapacity treats as the base stock.
            EnsureStock(merchant, prefab).Remaining = Math.Max(0, amount);
        }

        internal void AddStock(MerchantStockEntry entry)
        {
            _stocks.Add(entry.Copy());
        }

        private MerchantStockEntry EnsureStock(string merchant, string prefab)
        {
            MerchantStockEntry entry = FindStock(merchant, prefab);
            if (entry == null)
            {
                entry = new MerchantStockEntry { Merchant = merchant, Prefab = prefab };
                _stocks.Add(entry);
            }
            return entry;
        }

        /// <summary>
        /// Captures remaining stock and the market entry; the restore step deletes an entry created
        /// since, or resets Remaining, and capacity is left as it is.
        /// </summary>
        internal Action PurchaseCheckpoint(string merchant, string prefab)
        {
            MerchantStockEntry entry = FindStock(merchant, prefab);
            int remaining = entry?.Remaining ?? 0;
            Action restoreMarket = MarketSaleCheckpoint(prefab);
            return () => {
                if (entry == null) _stocks.Remove((merchant, prefab));
                else entry.Remaining = remaining;
                restoreMarket();
            };
        }

        /// <summary>
        /// Recomputes capacity from the current market scale and fills stock to it.
        /// </summary>
        private MerchantStockEntry Restock(BuyListing listing)
        {
            int capacity = DynamicCapacity(
                listing.Merchant, listing.Prefab, listing.BaseStock);
            MerchantStockEntry entry = EnsureStock(
                listing.Merchant, listing.Prefab);
            entry.Capacity = capacity;
            entry.Remaining = capacity;
            return entry;
        }

        public bool EnsurePremiumOffers()
        {
            // Rotates only when no rotation has ever happened; returns true when it rotated.
            if (PremiumOfferSerial != 0) return false;
            RotatePremiumOffers();
            return true;
        }

        /// <summary>
        /// Clears every premium listing's stock and offered flag. Then each merchant offers a
        /// random count between the bounds, capped by how many listings are eligible at its tier.
        /// Chosen listings are restocked and flagged, and the serial advances.
        /// </summary>
        private void RotatePremiumOffers()
        {
            BuyListing[] premium = MerchantBuyCatalog.All.Where(x => x.Premium).ToArray();
            foreach (BuyListing listing in premium)
            {
                MerchantStockEntry stockState = EnsureStock(listing.Merchant, listing.Prefab);
                stockState.Remaining = 0;
                stockState.PremiumOffered = false;
            }
            // Seeded from a new Guid, so each rotation draws a different selection.
            var random = new Random(Guid.NewGuid().GetHashCode());
            foreach (IGrouping<string, BuyListing> group in premium.GroupBy(x => x.Merchant))
            {
                int tier = Tier(group.Key);
                var eligible = group.Where(x => x.UnlockTier <= tier
                    && x.BaseStock > 0
                    && (ObjectDB.instance == null
                        || MerchantBuyCatalog.IsRegistered(x))).ToList();
                int count = Math.Min(eligible.Count, random.Next(
                    MinimumPremiumOffers, MaximumPremiumOffers + 1));
                for (int i = 0; i < count; i++)
                {
                    int index = random.Next(eligible.Count);
                    BuyListing selected = eligible[index];
                    // Swap-remove: the last eligible listing fills the chosen slot, so no listing
                    // is picked twice and removal is constant time.
                    eligible[index] = eligible[eligible.Count - 1];
                    eligible.RemoveAt(eligible.Count - 1);
                    Restock(selected).PremiumOffered = true;
                }
            }
            PremiumOfferSerial = PremiumOfferSerial == int.MaxValue
                ? 1
                : PremiumOfferSerial + 1;
        }

        public void RefillBuyStock()
        {
            // Refills every regular listing; the rotation then refills the chosen premium ones.
            foreach (BuyListing listing in MerchantBuyCatalog.All.Where(x => !x.Premium))
            {
                Restock(listing);
            }
            RotatePremiumOffers();
        }

        public TransactionReceipt[] TransactionReceipts
        {
            get
            {
                return _receipts.Export(entry => entry.Copy());
            }
            set
            {
                _receipts = RecordIndex<(long Player, long Token), TransactionReceipt>
                    .Import(value, entry => (entry.Player, entry.Token),
                        entry => entry.Copy());
            }
        }

        public StockReservation[] StockReservations
        {
            get
            {
                return _reservations.Export(entry => entry.Copy());
            }
            set
            {
                _reservations = RecordIndex<(long Player, long Token), StockReservation>
                    .Import(value, entry => (entry.Player, entry.Token),
                        entry => entry.Copy());
            }
        }

        internal TransactionReceipt Receipt(long player, long token)
        {
            // Returns the live record, not a copy.
            return _receipts.Find((player, token));
        }

        internal void AddReceipt(TransactionReceipt receipt)
        {
            _receipts.Add(receipt.Copy());
        }

        internal void RemoveReceipt(long player, long token)
        {
            _receipts.Remove((player, token));
        }

        internal StockReservation Reservation(long player, long token)
        {
            return _reservations.Find((player, token));
        }

        internal void AddReservation(StockReservation reservation)
        {
            _reservations.Add(reservation.Copy());
        }

        internal void RemoveReservation(long player, long token)
        {
            _reservations.Remove((player, token));
        }

        internal void ClearReservations()
        {
            _reservations.Clear();
        }

        /// <summary>
        /// New indexes sharing the current records; the returned action swaps them back, undoing
        /// any additions or removals made since.
        /// </summary>
        internal Action ReceiptCheckpoint()
        {
            var receipts = _receipts.Copy(entry => entry);
            var reservations = _reservations.Copy(entry => entry);
            return () => {
                _receipts = receipts;
                _reservations = reservations;
            };
        }
    }
}
