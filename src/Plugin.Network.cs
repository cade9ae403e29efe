/*
 * Runs the merchant economy between a remote client and the host over two routed RPCs. Clients
 * send requests through SendMerchantRequest or SendCommit and get replies on ReplyRpc.
 * ReceiveMerchantReply then dispatches each reply by its status and token. UpdateMerchantNetwork
 * is polled repeatedly: it registers the handlers whenever a new ZRoutedRpc instance appears,
 * resets client state on disconnect or world change, sends periodic Sync/Check polls, and expires
 * stale settlements. On the host it drops expired pending transactions. Payments are two-phase:
 * the server sends Prepared, and PreparePayment records a journal file before and after taking
 * items and then commits. UpdatePaymentRecovery reloads that journal to settle any interrupted
 * payment with the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Utils;
using UnityEngine;

namespace BeltaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Every reply starts with the status string and the token, in that order, and the
        /// remaining fields depend on the status. Each branch must read them in the same order the
        /// host wrote them, or the following fields shift.
        /// </summary>
        private void ReceiveMerchantReply(long sender, ZPackage pkg)
        {
            // Replies are only accepted on a remote client that knows its world and only from the
            // server peer, so another peer cannot drive this client's economy state.
            if (!RemoteClient || WorldUid == 0 || ZNet.instance?.GetServerPeer()?.m_uid != sender) return;
            // Declared outside the try block so the catch can tell whether a State snapshot was
            // being parsed when the failure happened.
            Reply status = Reply.Unknown;
            try
            {
                status = Protocol.ReadReply(pkg.ReadString());
                long token = pkg.ReadLong();
                if (status == Reply.State) { ReceiveStateSnapshot(pkg); return; }
                if (status == Reply.MailQuote)
                {
                    string merchant = pkg.ReadString();
                    // The distance arrives as text, so it is parsed with the invariant culture;
                    // this keeps "1.5" from failing or misreading on locales that use a comma
                    // separator.
                    float km = float.Parse(pkg.ReadString(), CultureInfo.InvariantCulture); int fee = pkg.ReadInt();
                    // Only the reply to the outstanding quote is used. Clearing the token means a
                    // repeated or late reply no longer matches, and the mail screen is only
                    // entered if the mailbox menu is still open.
                    if (token == _mailQuoteToken)
                    {
                        _mailQuoteToken = 0;
                        if (IsMenuOpen && IsMailbox) EnterMailMerchant(merchant, km, fee);
                    } return;
                }
                if (status == Reply.TxAcked) { FinishPaymentRecovery(token); return; }
                if (status == Reply.TxNotCommitted)
                {
                    // Only the token held in the payment journal can be rolled back here. The
                    // server reports that it never committed, so the items taken locally are
                    // returned from the journal and every piece of state tied to the token is
                    // released.
                    if (_paymentJournal?.Token != token) return;
                    _mailDispatches.Remove(token);
                    bool refunded = RefundPayment(token);
                    FinishSettlement(token, false);
                    if (token == _commissionDepositToken) _commissionDepositToken = 0;
                    CancelMailCheckout(token);
                    CartPurchaseError(token);
                    BuyFeedback(refunded ? "Uncommitted transaction recovered; payment returned." : "Recovery incomplete. Contact the server admin.", !refunded);
                    _nativeDirty = true;
                    return;
                }
                if (status == Reply.MailSent)
                {
                    // BeginPaymentOutcome decides whether this token's outcome is processed; when
                    // it declines, nothing else in the branch runs.
                    if (!BeginPaymentOutcome(token)) return;
                    CompletePaymentOutcome(token, true);
                    CompleteMailDispatch(token);
                    if (token == _mailCartToken) FinishMailCheckout();
                    _nextNetworkSync = 0;
                    return;
                }
                if (status == Reply.MailDiscarded)
                {
                    // The discard is only honoured if this client asked for it with this same
                    // token; otherwise the reply is ignored.
                    if (token == _mailClaimToken && _mailDiscardPending)
                    {
                        _mailClaimToken = 0;
                        _mailDiscardPending = false;
                        _mailSelected.Clear();
                        _mailMessage = null;
                        _nativeDirty = true;
                    } return;
                }
                if (status == Reply.MailOffer)
                {
                    string merchant = pkg.ReadString();
                    Packet.ReadAmounts(pkg, out string[] names, out int[] quantities, 2400, int.MaxValue);
                    // The payload is read first, but the offer is dropped if it answers an older
                    // claim or if a discard is already pending for the claim.
                    if (token != _mailClaimToken || _mailDiscardPending) return;
                    _mailClaimToken = 0;
                    // Names and quantities are paired by index into mail items.
                    AcceptMailOffer(merchant, names.Select((name, i) => new MailItem { Prefab = name, Amount = quantities[i] }).ToArray());
                    return;
                }
                if (status == Reply.MailAcked)
                {
                    CompleteMailReceipt(pkg.ReadString());
                    _nextNetworkSync = 0;
                    return;
                }
                if (status == Reply.Unchanged) return;
                if (status == Reply.Revision)
                {
                    int revision = pkg.ReadInt();
                    // The announcement must be newer than both the revision held locally and any
                    // revision already announced. Example: local 10, announced 12, incoming 11 is
                    // ignored; incoming 13 raises the mark and sets the next poll to run
                    // immediately.
                    if (RevisionOrder.IsNewer(revision, _clientRevision) && RevisionOrder.IsNewer(revision, _highestAnnouncedRevision))
                    {
                        _highestAnnouncedRevision = revision;
                        _nextNetworkSync = 0;
                    }
                    return;
                }
                if (status == Reply.StockRefreshNotice)
                {
                    long epoch = pkg.ReadLong();
                    // The epoch is the host's UTC tick count at broadcast time, so a repeated or
                    // older notice is not shown twice.
                    if (epoch > _lastStockNoticeEpoch)
                    {
                        _lastStockNoticeEpoch = epoch;
                        PushNotice(Notice.OrdersRefreshed, "New bounties are available from all merchants.", 5f);
                    }
                    return;
                }
                if (status == Reply.MerchantNotice)
                {
                    string merchant = pkg.ReadString();
                    int tier = pkg.ReadInt();
                    PushNotice(Notice.MerchantUpgraded, merchant + " has reached Tier " + ToRoman(tier), 6f);
                    _nextNetworkSync = 0;
                    return;
                }
                if (status == Reply.ContractChanged)
                {
                    // The server rejected a bounty because its contract changed. The payment is
                    // refunded before the settlement is closed.
                    _mailDispatches.Remove(token);
                    if (token == _commissionDepositToken) _commissionDepositToken = 0;
                    string merchant = pkg.ReadString();
                    bool refunded = RefundPayment(token);
                    FinishSettlement(token, false);
                    // A stale-offer dialog only replaces the settlement view when the player is
                    // still trading with the same merchant; otherwise a failed refund can only be
                    // logged.
                    if (!GalleryActive && _navigation.IsTrading && _merchant == merchant)
                    {
                        _navigation.Set(MenuDialog.Settlement, false);
                        _confirmedContract = null;
                        _confirmedAmounts = null;
                        _staleOfferRefundFailed = !refunded;
                        _navigation.Set(MenuDialog.StaleOffer, true);
                        _tradeMessage = null;
                        _nativeDirty = true;
                    }
                    else if (!refunded) Log.LogError("Bounty refund failed; contact the server admin.");
                    _nextNetworkSync = 0;
                    return;
                }
                if (status == Reply.Error)
                {
                    if (token == _commissionDepositToken) _commissionDepositToken = 0;
                    string message = pkg.ReadString();
                    ErrorCode code = (ErrorCode)pkg.ReadInt();
                    // Mail quote and claim errors clear both mail tokens and show the message in
                    // the mail screen.
                    if (token == _mailQuoteToken || token == _mailClaimToken)
                    {
                        _mailClaimToken = _mailQuoteToken = 0;
                        _mailDiscardPending = false;
                        _mailMessage = message;
                    }
                    CancelMailCheckout(token);
                    // The non-zero check keeps an error carrying token 0 from matching an idle
                    // reset token, which is also 0.
                    if (token == _resetRequestToken && token != 0)
                    {
                        _resetRequestToken = 0;
                        ReportAdminReset("Merchant reset rejected: " + message);
                        return;
                    }
                    // If this token's payment is already journaled as Paid, the items are gone and
                    // only the server knows whether it committed. Recovery is therefore triggered
                    // at once instead of closing the settlement. Settlements for tokens outside
                    // the journal are closed directly.
                    if (_paymentJournal?.Token == token && _paymentJournal.Status == PaymentStage.Paid)
                        _nextPaymentRecovery = 0f;
                    else if (_paymentJournal?.Token != token)
                    {
                        _mailDispatches.Remove(token);
                        FinishSettlement(token, false);
                    }
                    _tradeMessage = message;
                    _nextNetworkSync = 0;
                    _nativeDirty = true;
                    CartPurchaseError(token);
                    // Errors are shown to the player unless there is no state yet and the server
                    // is waiting for the character. In that case they are only logged, for tokens
                    // up to 3 or every twelfth token, to limit repeated warnings while polling.
                    if (State != null || code != ErrorCode.WaitingForCharacter) BuyFeedback(message, true);
                    else if (token <= 3 || token % 12 == 0) Log.LogWarning($"[ECON-NET] {message}");
                    return;
                }
                if (status == Reply.Prepared)
                {
                    // The server has reserved the request and lists what the client must pay. Each
                    // kind of request is checked against what the client expects before any
                    // inventory changes; a mismatch sends Abort.
                    Request prepared = Protocol.ReadRequest(pkg.ReadString());
                    Packet.ReadAmounts(pkg, out string[] paymentItems, out int[] paymentAmounts, 24, int.MaxValue);
                    // A Trade reply for a token that is neither the current settlement nor the
                    // journaled payment is aborted.
                    if (prepared == Request.Trade && token != _settlementToken)
                    {
                        if (_paymentJournal?.Token != token) { SendCommit(Request.Abort, token); return; }
                    }
                    // A mail cart must be paid with exactly the cart total plus the mail fee, in
                    // Coins.
                    if (prepared == Request.MailCart && (token != _mailCartToken || !MatchesPurchasePayment(paymentItems, paymentAmounts, _cartTotal + _mailFee)))
                    {
                        SendCommit(Request.Abort, token);
                        CancelMailCheckout(_mailCartToken);
                        BuyFeedback("Postal price changed. Review purchase.", true);
                        return;
                    }
                    if (prepared == Request.Buy)
                    {
                        bool current = _cartAwaiting && token == _cartRequestToken && _cartIndex < _cartOrders.Count;
                        // The cost is computed as long so a large unit price times quantity cannot
                        // overflow. Example: 250 × 12 = 3000, so the payment must be a single
                        // Coins entry of 3000.
                        long awaitingCost = current ? (long)_cartOrders[_cartIndex].UnitPrice * _cartOrders[_cartIndex].Quantity : 0;
                        if (!current || !MatchesPurchasePayment(paymentItems, paymentAmounts, awaitingCost))
                        {
                            SendCommit(Request.Abort, token);
                            BuyFeedback("Server price changed. Review purchase.", true);
                            CartPurchaseError(token);
                            _nextNetworkSync = 0;
                            return;
                        }
                    }
                    // If payment could not be taken, local tracking for the token is released. A
                    // token held in the journal keeps its settlement so that recovery can resolve
                    // it.
                    if (!PreparePayment(token, paymentItems, paymentAmounts))
                    {
                        if (_paymentJournal?.Token != token) FinishSettlement(token, false);
                        CancelMailCheckout(token);
                        if (token == _commissionDepositToken) _commissionDepositToken = 0;
                        _nativeDirty = true;
                        CartPurchaseError(token);
                    }
                    return;
                }
                if (status == Reply.UpgradesReset)
                {
                    // Only the client that asked for the reset refreshes and reports it; every
                    // client still marks the UI dirty and resyncs.
                    if (token == _resetRequestToken && token != 0)
                    {
                        _resetRequestToken = 0;
                        RefreshAfterMerchantReset();
                        ReportAdminReset("All merchant upgrades reset to Tier I.");
                    }
                    _nativeDirty = true;
                    _nextNetworkSync = 0;
                    return;
                }
                if (status == Reply.Upgraded)
                {
                    string merchant = pkg.ReadString();
                    _tradeMessage = null;
                    _nextNetworkSync = 0;
                    _nativeDirty = true;
                    return;
                }
                if (status == Reply.Completed)
                {
                    Request action = Protocol.ReadRequest(pkg.ReadString());
                    string merchant = pkg.ReadString();
                    string reward = pkg.ReadString();
                    int quantity = pkg.ReadInt();
                    int payment = pkg.ReadInt();
                    Packet.ReadAmounts(pkg, out string[] extra, out int[] extraAmounts, 24, 1000000);
                    // The same gate as MailSent: when BeginPaymentOutcome declines the token,
                    // nothing is delivered.
                    if (!BeginPaymentOutcome(token)) return;
                    bool awarded = true;
                    if (action == Request.Buy)
                    {
                        // A purchase delivers exactly the bought item. A failed delivery is logged
                        // for an admin, and the cart is told whether the award succeeded.
                        bool itemAwarded = DeliverReward(Player.m_localPlayer, reward, quantity);
                        if (!itemAwarded) Log.LogError($"PURCHASE AWARD FAILURE: {reward}; admin intervention required.");
                        else BuyFeedback($"Purchased {quantity} x {ItemLabel(reward)} for {payment} Coins.", false);
                        awarded = itemAwarded;
                        CompletePaymentOutcome(token, itemAwarded);
                        CartPurchaseComplete(token, reward, itemAwarded);
                    }
                    else if (action == Request.Trade)
                    {
                        FinishSettlement(token, true);
                        _confirmedContract = null;
                        _nativeDirty = true;
                        // Coins from the payment come first, followed by the extra items paired by
                        // index. Entries with zero or negative amounts are skipped during
                        // delivery.
                        RewardItemSpec[] rewards = new RewardItemSpec[] { new RewardItemSpec { Prefab = "Coins", Amount = payment } }
                            .Concat(extra.Select((name, i) => new RewardItemSpec { Prefab = name, Amount = extraAmounts[i] })).ToArray();
                        awarded = DeliverTransactionRewards(Player.m_localPlayer, rewards, "BOUNTY AWARD FAILURE: {0}");
                        _tradeMessage = null;
                    }
                    else if (action == Request.DepositCommission || action == Request.AdjustUpgrade)
                    {
                        bool commission = action == Request.DepositCommission;
                        if (commission) _commissionDepositToken = 0;
                        awarded = DeliverTransactionRewards(Player.m_localPlayer,
                            extra.Select((name, i) => new RewardItemSpec { Prefab = name, Amount = extraAmounts[i] }),
                            commission ? "BOUNTY WITHDRAWAL DELIVERY FAILURE: {0}" : "WITHDRAWAL DELIVERY FAILURE: {0}");
                        if (commission) _buyFeedback = null;
                        _tradeMessage = null;
                        _nativeDirty = true;
                    }
                    // Buy already recorded its outcome above, so only the other actions record it
                    // here. The mail dispatch is completed only after a successful award.
                    if (action != Request.Buy) CompletePaymentOutcome(token, awarded);
                    if (awarded) CompleteMailDispatch(token);
                    _nextNetworkSync = 0;
                }
            }
            catch (Exception exception)
            {
                // A snapshot that fails to parse forces a full Sync 3 seconds later instead of an
                // incremental Check.
                if (status == Reply.State) { _forceSnapshot = true; _nextNetworkSync = Time.unscaledTime + SyncRetrySeconds; }
                Log.LogError($"Merchant reply error: {exception}");
            }
        }
        /// <summary>
        /// Returns true only for a payment of exactly one Coins entry equal to the expected amount.
        /// An empty payment passes only when restrictions are removed and the amounts array is also
        /// empty. Example: expected 3000 accepts ["Coins"]/[3000] and rejects [2999] or any second
        /// item.
        /// </summary>
        private bool MatchesPurchasePayment(string[] items, int[] amounts, long expected)
        {
            if (items.Length == 0) return RestrictionsRemoved && amounts.Length == 0;
            return items.Length == 1 && amounts.Length == 1 && items[0] == "Coins" && amounts[0] == expected;
        }
        /// <summary>
        /// Reads fields in the order SendState writes them: world uid, revision, admin flag,
        /// compressed snapshot, buy catalog, a flag, then mail deadlines.
        /// </summary>
        private void ReceiveStateSnapshot(ZPackage pkg)
        {
            long uid = pkg.ReadLong();
            int revision = pkg.ReadInt();
            bool adminAvailable = pkg.ReadBool();
            if (uid != WorldUid) { Log.LogWarning($"[ECON-NET] State world mismatch: server={uid}, local={WorldUid}"); return; }
            // Once state exists, a snapshot older than the local revision is dropped.
            if (State != null && RevisionOrder.IsNewer(_clientRevision, revision)) return;
            // Any throw here or in the validation below propagates to ReceiveMerchantReply, which
            // forces a full Sync retry.
            EconomyState parsed = WorldStorage.DeserializeSnapshot(Encoding.UTF8.GetString(Utils.Decompress(pkg.ReadByteArray())));
            if (parsed.MarketTuning == null) throw new FormatException("Server market settings are missing.");
            parsed.MarketTuning.Validate();
            MerchantBuyCatalog.ListingSnapshot[] listings = MerchantBuyCatalog.ReadSnapshot(pkg);
            // Consumes the flag that SendState writes as true; its value is not used.
            pkg.ReadBool();
            List<MailParcel> parcels = ReadMailDeadlines(pkg);
            // -1 marks "no previous state", so the very first snapshot never counts as a merchant
            // reset.
            int previousResetSerial = State == null ? -1 : State.MerchantResetSerial;
            // Every part is parsed and the tuning is validated before the first apply, so a
            // malformed packet fails before any local state is replaced.
            MerchantBuyCatalog.ApplySnapshot(listings);
            parsed.Normalize();
            ApplyMailSnapshot(parcels);
            World.Accept(parsed);
            _clientRevision = revision;
            _nativeStatePending = true;
            _forceSnapshot = false;
            // The announced mark never falls below the applied revision. If a newer revision was
            // announced meanwhile, the next poll runs at once; otherwise it waits for the check
            // interval, or the retry interval while the server has not granted a requested admin
            // test.
            if (!RevisionOrder.IsNewer(_highestAnnouncedRevision, revision)) _highestAnnouncedRevision = revision;
            _nextNetworkSync = RevisionOrder.IsNewer(_highestAnnouncedRevision, revision) ? 0f
                : Time.unscaledTime + ((RestrictionsRequested && !adminAvailable) ? SyncRetrySeconds : SyncCheckSeconds);
            if (_remoteAdminTestAllowed != adminAvailable) _nativeDirty = true;
            _remoteAdminTestAllowed = adminAvailable;
            if (previousResetSerial >= 0 && previousResetSerial != State.MerchantResetSerial) RefreshAfterMerchantReset();
            // The displayed contract is refreshed from the new state, except while the settlement
            // dialog is open with a confirmed contract.
            if (!GalleryActive && _navigation.IsTrading && !_navigation.Has(MenuDialog.Settlement)) _contract = CurrentContract();
        }
        /// <summary>
        /// Attempts every positive-amount reward even after one fails, logs each failure with its
        /// prefab through the format string, and returns false if any delivery failed.
        /// </summary>
        private static bool DeliverTransactionRewards(Player player, IEnumerable<RewardItemSpec> rewards, string failure)
        {
            bool ok = true;
            foreach (RewardItemSpec reward in rewards)
            {
                if (reward.Amount <= 0) continue;
                if (!DeliverReward(player, reward)) { ok = false; Log.LogError(string.Format(failure, reward.Prefab)); }
            }
            return ok;
        }
        /// <summary>
        /// Callers may pass any token; only the active mail cart token stops the checkout.
        /// </summary>
        private void CancelMailCheckout(long token)
        {
            if (token != _mailCartToken) return;
            _mailCartToken = 0;
            StopCartCheckout();
        }
        /// <summary>
        /// Starts a bounty trade only if the contract and the outstanding amounts still match what
        /// the player confirmed; otherwise it shows the stale-offer dialog.
        /// </summary>
        private void BeginRemoteTrade()
        {
            if (!RemoteClient || !NetworkReady || _contract == null) return;
            if (!BountyOffer.SameContract(CurrentContract(), _confirmedContract)) { _navigation.Set(MenuDialog.StaleOffer, true); _nativeDirty = true; return; }
            TradeCheck check = CheckTrade();
            if (!check.Ready)
            {
                _tradeMessage = "Trade cancelled. " + TradeMessage(check);
                _nativeDirty = true;
                return;
            }
            AssignedContract assignment = CurrentAssignment();
            // The amount still owed for each item is recomputed against the current assignment and
            // must equal the confirmed amounts element by element.
            int[] amounts = _contract.Items.Select(item => BountyValidation.Outstanding(item, assignment)).ToArray();
            if (_confirmedAmounts == null || !_confirmedAmounts.SequenceEqual(amounts))
            {
                _navigation.Set(MenuDialog.StaleOffer, true);
                _nativeDirty = true;
                return;
            }
            // The token is predicted as the next sequence number because SendMerchantRequest
            // pre-increments _requestSequence. The settlement expires after 35 seconds, and
            // UpdateMerchantNetwork then aborts it.
            _settlementToken = _requestSequence + 1;
            _settlementExpires = Time.unscaledTime + 35f;
            SendMerchantRequest(MailMode ? Request.MailTrade : Request.Trade, _merchant, BountyOffer.Fingerprint(_confirmedContract), Postage, amounts);
            _tradeMessage = MailMode ? null : "Sending bounty to server...";
        }
        private static bool RestrictionsRequested => RemoveRestrictions.Value || Player.m_debugMode;
        /// <summary>
        /// Requesting is enough on the host. A remote client additionally needs the server's grant,
        /// which arrives in each State snapshot.
        /// </summary>
        private bool RestrictionsRemoved => RestrictionsRequested && (!RemoteClient || _remoteAdminTestAllowed);
        private bool RemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();
        private bool NetworkReady => ZNet.instance != null && ZRoutedRpc.instance != null;
        /// <summary>
        /// Called repeatedly. It tears everything down once when the network disappears, with
        /// _registeredRpc guarding the teardown, and rebuilds when a new ZRoutedRpc instance
        /// appears.
        /// </summary>
        private void UpdateMerchantNetwork()
        {
            if (!NetworkReady)
            {
                if (_registeredRpc != null)
                {
                    _registeredRpc = null;
                    World.Clear();
                    MerchantBuyCatalog.Initialize();
                    ResetClientSync();
                    _clientWorld = 0L;
                }
                return;
            }
            if (_registeredRpc != ZRoutedRpc.instance)
            {
                _registeredRpc = ZRoutedRpc.instance;
                _registeredRpc.Register<ZPackage>(RequestRpc, ReceiveMerchantRequest);
                _registeredRpc.Register<ZPackage>(ReplyRpc, ReceiveMerchantReply);
                ResetClientSync();
                _snapshotCache.Clear();
                MerchantBuyCatalog.Initialize();
                _pending.Clear();
                _requestLimiter.Clear();
                _nextPendingCleanup = 0f;
                // Raising the sequence to at least the current UTC tick count makes every new
                // token larger than any token issued earlier in this process.
                _requestSequence = Math.Max(_requestSequence, DateTime.UtcNow.Ticks);
                _commissionDepositToken = 0;
                ResetSettlement();
                _resetRequestToken = 0;
                _serverAdminRequested.Clear();
                if (RemoteClient) { _clientWorld = WorldUid; World.Clear(); }
            }
            long world = WorldUid;
            if (world == 0L) return;
            // Toggling restrictions revokes the admin grant until the server confirms it again,
            // and forces an immediate poll.
            if (_lastRestrictionsRequested != RestrictionsRequested)
            {
                _lastRestrictionsRequested = RestrictionsRequested;
                _nextNetworkSync = 0f;
                _remoteAdminTestAllowed = false;
                _nativeDirty = true;
            }
            if (RemoteClient)
            {
                if (Player.m_localPlayer == null) return;
                if (world != _clientWorld)
                {
                    MerchantBuyCatalog.Initialize();
                    ResetSettlement();
                    _clientWorld = world;
                    World.Clear();
                    ResetClientSync();
                }
                // An expired settlement is aborted unless its token is in the payment journal; in
                // that case the items were taken and recovery decides the outcome.
                if (_settlementToken != 0L && Time.unscaledTime >= _settlementExpires && _paymentJournal?.Token != _settlementToken)
                {
                    SendCommit(Request.Abort, _settlementToken);
                    FinishSettlement(_settlementToken, false);
                }
                if (Player.m_localPlayer != null && Time.unscaledTime >= _nextNetworkSync)
                {
                    // The next poll time is set before sending. A full Sync is used when there is
                    // no state or a snapshot is forced; otherwise Check carries the client
                    // revision.
                    _nextNetworkSync = Time.unscaledTime + (State == null || _forceSnapshot || RestrictionsRequested && !_remoteAdminTestAllowed ? SyncRetrySeconds : SyncCheckSeconds);
                    SendMerchantRequest(State == null || _forceSnapshot ? Request.Sync : Request.Check, "", "", _clientRevision, null);
                }
            }
            else if (World.IsHost(world) && _pending.Count > 0 && Time.unscaledTime >= _nextPendingCleanup)
            {
                // Host cleanup runs at most once per second. Expiry times are in UTC ticks, and
                // the expired entries are copied with ToArray so they can be removed while
                // iterating.
                _nextPendingCleanup = Time.unscaledTime + 1f;
                long now = DateTime.UtcNow.Ticks;
                foreach (PendingMerchantTransaction pending in _pending.Values.Where(p => p.Expires < now).ToArray())
                {
                    CancelReservation(pending);
                    _pending.Remove(pending.Peer);
                }
            }
        }
        /// <summary>
        /// Returns the client to a "no snapshot yet" state, so the next poll sends a full Sync
        /// immediately.
        /// </summary>
        private void ResetClientSync()
        {
            _nextNetworkSync = 0f;
            _clientRevision = 0;
            _forceSnapshot = false;
            _highestAnnouncedRevision = 0;
            _lastStockNoticeEpoch = 0L;
            _remoteAdminTestAllowed = false;
        }
        private void SendMerchantRequest(Request action, string merchant, string prefab, int count = 0, int[] amounts = null)
        {
            if (!RemoteClient || !NetworkReady || WorldUid == 0L) return;
            // Each request takes a fresh, increasing token, which later replies are matched
            // against.
            long token = ++_requestSequence;
            TrackMailDispatch(action, token);
            SendRequestPacket(action, token, merchant, prefab, count, amounts);
        }
        /// <summary>
        /// Commits and aborts reuse the server's token and do not advance the sequence.
        /// </summary>
        private void SendCommit(Request action, long token) => SendRequestPacket(action, token, "", "", 0, null);
        /// <summary>
        /// Wire layout: header with action and token, merchant, prefab, count, amount count
        /// followed by each amount, then the restrictions flag. The receiver must read in this
        /// order.
        /// </summary>
        private void SendRequestPacket(Request action, long token, string merchant, string prefab, int count, int[] amounts)
        {
            ZPackage package = Packet.Create(action, token);
            package.Write(merchant ?? "");
            package.Write(prefab ?? "");
            package.Write(count);
            package.Write(amounts != null ? amounts.Length : 0);
            if (amounts != null) foreach (int amount in amounts) package.Write(amount);
            package.Write(RestrictionsRequested);
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, new object[] { package });
        }
        /// <summary>
        /// Broadcast callers pass peer 0, which ZRoutedRpc treats as everybody.
        /// </summary>
        private void Respond(long peer, Reply status, long token, Action<ZPackage> payload = null)
        {
            ZPackage package = Packet.Create(status, token);
            payload?.Invoke(package);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, new object[] { package });
        }
        /// <summary>
        /// Writes the message before the code, matching the read order in the Error branch.
        /// </summary>
        private void Reject(long peer, long token, string message, ErrorCode code = ErrorCode.General)
        {
            Respond(peer, Reply.Error, token, p =>
            {
                p.Write(message);
                p.Write((int)code);
            });
        }
        private void RejectChangedCommission(long peer, long token, string merchant)
        {
            Respond(peer, Reply.ContractChanged, token, p => p.Write(merchant));
        }
        /// <summary>
        /// Only the host answers, and not while a save is pending. Peers whose player id cannot be
        /// resolved get no reply.
        /// </summary>
        private void SendState(long peer, long token)
        {
            if (!World.IsHost(WorldUid) || World.SavePending) return;
            ZNetPeer messagePeer = ZNet.instance.GetPeer(peer);
            if (messagePeer == null) return;
            long player = ResolvePeerPlayerID(messagePeer);
            if (player <= 0) return;
            Respond(peer, Reply.State, token, p =>
            {
                p.Write(World.HostUid);
                p.Write(World.Revision);
                p.Write(ServerAllowsAdminTest(messagePeer));
                // The compressed snapshot is cached per revision and player, so repeated polls at
                // the same revision reuse the bytes; NotifyEconomyChanged clears the cache.
                p.Write(_snapshotCache.Get(World.Revision, player, id => Utils.Compress(Encoding.UTF8.GetBytes(Snapshot.Serialize(State, id)))));
                MerchantBuyCatalog.WriteSnapshot(p);
                p.Write(true);
                WriteMailDeadlines(p, player);
            });
        }
        /// <summary>
        /// Host-side: invalidates cached snapshots and announces the new revision to every client,
        /// so clients behind it poll right away.
        /// </summary>
        private void NotifyEconomyChanged()
        {
            if (!NetworkReady || RemoteClient) return;
            _snapshotCache.Clear();
            Respond(0, Reply.Revision, 0, p => p.Write(World.Revision));
        }
        /// <summary>
        /// The admin test is granted only when the peer asked for it, this instance is the server,
        /// and the peer's host name is on the admin list.
        /// </summary>
        private bool ServerAllowsAdminTest(ZNetPeer peer)
        {
            return peer != null && peer.m_socket != null && _serverAdminRequested.Contains(peer.m_uid) &&
                ZNet.instance != null && ZNet.instance.IsServer() &&
                ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }
        private void BroadcastStockRefresh()
        {
            if (!NetworkReady || RemoteClient) return;
            Respond(0, Reply.StockRefreshNotice, 0, p => p.Write(DateTime.UtcNow.Ticks));
        }
        private void BroadcastUpgrade(string merchant, int tier)
        {
            if (!NetworkReady || RemoteClient) return;
            Respond(0, Reply.MerchantNotice, 0, p =>
            {
                p.Write(merchant);
                p.Write(tier);
            });
        }
        private AssignedContract ActivePurchaseCommission(string merchant, long player, long now, bool testMode)
        {
            return State?.ActiveBounty(merchant, player, now,
                ContractCooldownMinutes.Value, testMode);
        }
        private bool ItemRequestedByActiveCommission(string merchant, long player, string prefab, bool testMode)
        {
            BountySpec bounty = BountyCatalog.FromAssignment(
                ActivePurchaseCommission(merchant, player, DateTime.UtcNow.Ticks, testMode));
            return bounty?.Items != null && bounty.Items.Any(i => i != null && i.Prefab == prefab);
        }
        /// <summary>
        /// Falls back to the player id stored on the peer's character ZDO; returns 0 when neither
        /// source is available.
        /// </summary>
        private static long ResolvePeerPlayerID(ZNetPeer peer)
        {
            if (peer == null) return 0;
            if (peer.m_playerID > 0) return peer.m_playerID;
            if (peer.m_characterID.IsNone() || ZDOMan.instance == null) return 0;
            ZDO characterZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return characterZdo != null ? characterZdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }
        /// <summary>
        /// One journal file per mail world and player, under the world storage root.
        /// </summary>
        private string PaymentPath => Path.Combine(WorldStorage.Root, $"payment_{_mailWorld}_{_mailPlayer}.xml");
        private void ResetPaymentRecovery()
        {
            ResetHostPurchase();
            _paymentJournal = null;
            _paymentLoaded = _paymentBlocked = _resumeCartAfterRecovery = false;
            _nextPaymentRecovery = 0f;
        }
        /// <summary>
        /// A failed write sets the blocked flag, which stops PreparePayment from taking any further
        /// payment.
        /// </summary>
        private static bool SavePayment(string path, PaymentJournal journal, ref bool blocked)
        {
            try { XmlFiles.Write(path, PaymentXml, journal, false); return true; }
            catch (Exception exception)
            {
                blocked = true;
                Log.LogError($"Payment journal could not be saved: {exception}");
                return false;
            }
        }
        /// <summary>
        /// The host recovers purchases its own way. A client acts only once it has state for the
        /// same world its mail identity belongs to.
        /// </summary>
        private void UpdatePaymentRecovery()
        {
            if (!RemoteClient) { RecoverHostPurchase(); return; }
            if (!NetworkReady || State == null || _mailWorld == 0 || _mailPlayer == 0 || _clientWorld != _mailWorld) return;
            // The journal is loaded once. A journal left in any stage other than Paid or Applied
            // means an inventory change may have stopped midway, so payments stay blocked for
            // manual reconciliation.
            if (!_paymentLoaded)
            {
                _paymentLoaded = true;
                try
                {
                    if (File.Exists(PaymentPath)) _paymentJournal = XmlFiles.Read<PaymentJournal>(PaymentPath, PaymentXml);
                    _paymentBlocked = _paymentJournal != null && _paymentJournal.Status != PaymentStage.Paid && _paymentJournal.Status != PaymentStage.Applied;
                    if (_paymentBlocked) Log.LogWarning($"Interrupted inventory mutation requires reconciliation: {PaymentPath}");
                }
                catch (Exception exception) { _paymentBlocked = true; Log.LogError($"Payment journal unreadable: {exception}"); }
            }
            if (_paymentBlocked || _paymentJournal == null || Time.unscaledTime < _nextPaymentRecovery) return;
            if (_paymentJournal.Status != PaymentStage.Paid && _paymentJournal.Status != PaymentStage.Applied)
            {
                _paymentBlocked = true;
                Log.LogError($"Inventory mutation did not complete. Retained journal {PaymentPath}");
                return;
            }
            _nextPaymentRecovery = Time.unscaledTime + PaymentRecoverySeconds;
            // Applied asks the server to acknowledge (TxAck). Paid asks whether the server
            // committed (TxRecover). Either is retried every 5 seconds until a TxAcked or
            // TxNotCommitted reply arrives.
            SendCommit(_paymentJournal.Status == PaymentStage.Applied ? Request.TxAck : Request.TxRecover, _paymentJournal.Token);
        }
        /// <summary>
        /// Called when the server sends Prepared. Returns true only when Commit was sent. The
        /// journal is written as TakingPayment before inventory is touched, and as Paid afterwards,
        /// so an interruption at any point leaves a record.
        /// </summary>
        private bool PreparePayment(long token, string[] items, int[] amounts)
        {
            if (!_paymentLoaded) UpdatePaymentRecovery();
            if (!_paymentLoaded || _paymentBlocked) { SendCommit(Request.Abort, token); BuyFeedback("Transaction recovery requires attention.", true); return false; }
            if (_paymentJournal != null)
            {
                // A repeated Prepared for the already-paid token only resends Commit, so items are
                // never taken twice. A different token is aborted while the earlier payment is
                // still unresolved.
                if (_paymentJournal.Token == token && _paymentJournal.Status == PaymentStage.Paid) { SendCommit(Request.Commit, token); return true; }
                if (_paymentJournal.Token != token) { SendCommit(Request.Abort, token); BuyFeedback("Previous transaction is still being recovered.", true); }
                return false;
            }
            _paymentJournal = new PaymentJournal { Token = token, Status = PaymentStage.TakingPayment, Prefabs = items, Amounts = amounts };
            if (!SavePayment(PaymentPath, _paymentJournal, ref _paymentBlocked)) { SendCommit(Request.Abort, token); return false; }
            PaymentResult result = TakePayment(items, amounts);
            // An interrupted removal keeps the journal and blocks further payments. If the
            // inventory changed, the request is aborted and the journal deleted.
            if (result == PaymentResult.Interrupted)
            {
                _paymentBlocked = true;
                Log.LogError($"Inventory mutation did not complete. Retained journal {PaymentPath}");
                SendCommit(Request.Abort, token);
                BuyFeedback(PaymentInterrupted, true);
                return false;
            }
            if (result == PaymentResult.Changed)
            {
                SendCommit(Request.Abort, token);
                DeletePayment(PaymentPath, ref _paymentJournal, ref _paymentBlocked);
                BuyFeedback(PaymentChanged, true);
                return false;
            }
            _paymentJournal.Status = PaymentStage.Paid;
            if (!SavePayment(PaymentPath, _paymentJournal, ref _paymentBlocked)) return false;
            // Recovery is scheduled in case the Commit reply is lost; UpdatePaymentRecovery will
            // then ask the server with TxRecover.
            _nextPaymentRecovery = Time.unscaledTime + PaymentRecoverySeconds;
            SendCommit(Request.Commit, token);
            return true;
        }
    }
}
