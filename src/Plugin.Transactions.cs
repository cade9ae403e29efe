/*
 * Runs the host side of the merchant economy: it commits merchant transactions that clients have
 * already paid for, keeps a staged payment journal for refunds, and tracks stock reservations and
 * transaction receipts. It also loads, saves and schedules the per-world economy state and checks
 * local purchases. A client request is looked up in `_pending`, checked again against live state,
 * and applied through `CommitOutcome` and `TryPersist`. That produces a receipt, which is resent
 * on retry and removed only when the client acknowledges it. World changes go through
 * `Save`/`SaveJournal`, which refuse to write unless this instance is the host of the current
 * world.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GuiText = TMPro.TextMeshProUGUI;
using GuiInput = TMPro.TMP_InputField;

namespace BeltaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Moves the journal to ApplyingOutcome and saves it before the caller returns any items,
        /// so an interruption leaves a durable record of the refund in progress. It returns true
        /// only for a matching, unblocked journal in the Paid stage. An Applied journal means the
        /// outcome already happened, so only the TxAck is sent again and false stops a second
        /// payout.
        /// </summary>
        private bool BeginPaymentOutcome(long token)
        {
            if (_paymentJournal == null || _paymentJournal.Token != token || _paymentBlocked)
                return false;

            if (_paymentJournal.Status == PaymentStage.Applied)
            {
                SendCommit(Request.TxAck, token);
                return false;
            }

            if (_paymentJournal.Status != PaymentStage.Paid)
                return false;

            _paymentJournal.Status = PaymentStage.ApplyingOutcome;
            return SavePayment(PaymentPath, _paymentJournal, ref _paymentBlocked);
        }

        /// <summary>
        /// A failed payout blocks further journal work and keeps the file for manual inspection. A
        /// success is marked Applied, and the acknowledgement is sent only after that stage is
        /// saved.
        /// </summary>
        private void CompletePaymentOutcome(long token, bool succeeded)
        {
            if (_paymentJournal == null || _paymentJournal.Token != token)
                return;

            if (!succeeded)
            {
                _paymentBlocked = true;
                Log.LogError($"Transaction payout/refund failed; retained journal {PaymentPath}");
                return;
            }

            _paymentJournal.Status = PaymentStage.Applied;
            if (SavePayment(PaymentPath, _paymentJournal, ref _paymentBlocked))
                SendCommit(Request.TxAck, token);
        }

        /// <summary>
        /// Returns true when no journal matches the token, because there is nothing to refund. If
        /// `BeginPaymentOutcome` declines, the result is true unless the journal is blocked. For
        /// example, an already Applied journal resends its ack and counts as refunded.
        /// </summary>
        private bool RefundPayment(long token)
        {
            if (_paymentJournal == null || _paymentJournal.Token != token)
                return true;
            if (!BeginPaymentOutcome(token))
                return !_paymentBlocked;
            bool ok = ReturnNetworkItems(_paymentJournal.Prefabs, _paymentJournal.Amounts);
            CompletePaymentOutcome(token, ok);
            return ok;
        }

        /// <summary>
        /// The journal reference is cleared only after the delete succeeds, so a failed delete
        /// keeps the journal in memory and sets the blocked flag.
        /// </summary>
        private static bool DeletePayment(string path, ref PaymentJournal journal, ref bool blocked)
        {
            try
            {
                File.Delete(path);
                journal = null;
                return true;
            }
            catch (Exception ex)
            {
                blocked = true;
                Log.LogError($"Payment journal cleanup failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Runs only for an Applied journal with this token. If the delete failed,
        /// `_paymentJournal` stays non-null and recovery stops before the cart is resumed.
        /// </summary>
        private void FinishPaymentRecovery(long token)
        {
            if (_paymentJournal == null || _paymentJournal.Token != token || _paymentJournal.Status != PaymentStage.Applied)
                return;

            DeletePayment(PaymentPath, ref _paymentJournal, ref _paymentBlocked);
            if (_paymentJournal != null)
                return;

            // The resume flag is read and reset before `AdvanceCartCheckout` runs, so one recovery
            // resumes the cart at most once.
            bool resume = _resumeCartAfterRecovery;
            _resumeCartAfterRecovery = false;
            if (resume && _cartActive)
                AdvanceCartCheckout();
            _nativeDirty = true;
        }

        /// <summary>
        /// Buy transactions roll back through narrow checkpoints: the receipt list plus the
        /// market-sale record for the bought prefab. Every other kind passes a null restore, so
        /// `TryPersist` takes a full state checkpoint. The receipt is captured from inside the
        /// apply closure.
        /// </summary>
        private void CommitOutcome(PendingMerchantTransaction tx, Func<TransactionReceipt> apply)
        {
            TransactionReceipt receipt = null;
            Action restore = null;
            if (tx.Kind == Request.Buy)
            {
                EconomyState state = State;
                Action receiptCheckpoint = state.ReceiptCheckpoint();
                Action stockCheckpoint = state.MarketSaleCheckpoint(tx.Prefab);
                restore = () => { receiptCheckpoint(); stockCheckpoint(); };
            }
            // When persisting fails, the reserved stock is released and the client is told the
            // save was rejected, so no receipt is sent.
            if (!TryPersist(() => { receipt = apply(); }, restore))
            {
                CancelReservation(tx);
                Reject(tx.Peer, tx.Token, SaveRejected);
                return;
            }
            SendTransactionReceipt(tx.Peer, receipt);
            if (tx.Postage > 0)
                SendState(tx.Peer, tx.Token);
        }

        /// <summary>
        /// Commits a client's earlier request only after checking it again against live state.
        /// Every rejection path except the upgrade and commission ones also releases the reserved
        /// stock.
        /// </summary>
        private void CommitMerchantRequest(long sender, long token, ZNetPeer peer)
        {
            // An existing receipt means this token was already committed, so the receipt is resent
            // and nothing is applied twice.
            TransactionReceipt receipt = State.Receipt(peer.m_playerID, token);
            if (receipt != null)
            {
                SendTransactionReceipt(sender, receipt);
                return;
            }

            PendingMerchantTransaction tx;
            // The pending entry is keyed by sender, and both its token and its player must match
            // the request.
            if (!_pending.TryGetValue(sender, out tx) || tx.Token != token || tx.Player != peer.m_playerID)
            {
                Reject(sender, token, "Transaction expired. Reopen the merchant.");
                return;
            }
            if (tx.Expires < DateTime.UtcNow.Ticks)
            {
                CancelReservation(tx);
                _pending.Remove(sender);
                Reject(sender, token, "Transaction expired. Reopen the merchant.");
                return;
            }
            // The entry is removed before the remaining checks, so each pending token can reach
            // commit at most once.
            _pending.Remove(sender);

            if (tx.Free && !ServerAllowsAdminTest(peer))
            {
                CancelReservation(tx);
                Reject(sender, token, "Restriction override authorization changed. Review the transaction.");
                return;
            }
            // `CheckAccess` returns a non-null value when mailbox access is refused.
            if (tx.ViaMailbox && MailLocations.CheckAccess(State, tx.Merchant, peer, tx.Free) != null)
            {
                CancelReservation(tx);
                Reject(sender, token, "Mailbox access changed; materials returned.");
                return;
            }
            // Distance is checked only for direct, in-person kinds that use neither a mailbox nor
            // postage.
            if (!tx.ViaMailbox && tx.Postage == 0 && MerchantAccess.IsDirect(tx.Kind) &&
                !MerchantAccess.CanInteract(peer, tx.Merchant, tx.Kind))
            {
                CancelReservation(tx);
                Reject(sender, token, "Merchant is too far away; payment returned.");
                return;
            }
            // Postal requests must pass postage validation again, and the player's mail queue must
            // still have room.
            if (tx.Postage > 0)
            {
                int revalidatedPostage;
                if (!ValidatePostalRequest(peer, tx.Merchant, tx.Postage, out revalidatedPostage) || !CanQueueMail(tx.Player))
                {
                    CancelReservation(tx);
                    Reject(sender, token, "Postage changed or mailbox full; payment returned.");
                    return;
                }
            }

            if (tx.Kind == Request.MailCart)
            {
                CommitOutcome(tx, () =>
                {
                    CompleteMailCart(tx.Player, tx.Cart, tx.Free);
                    return RecordReceipt(tx);
                });
            }
            else if (tx.Kind == Request.Buy)
            {
                // Free (admin test) purchases record no shop sale, and their receipt shows zero
                // coins.
                CommitOutcome(tx, () =>
                {
                    if (!tx.Free)
                        State.RecordShopSale(tx.Merchant, tx.Prefab, tx.Quantity);
                    return RecordReceipt(tx, tx.Prefab, tx.Quantity, tx.Free ? 0 : tx.Coins,
                        new[] { tx.Prefab }, new[] { tx.Quantity });
                });
            }
            else if (tx.Kind == Request.AdjustUpgrade)
            {
                // The contribution ledger and admin authorization are checked again. The receipt
                // records the amounts `Apply` actually contributed, which may differ from those
                // requested.
                MerchantState ledger = State.FindMerchant(tx.Merchant);
                if (tx.Free && !ServerAllowsAdminTest(peer) ||
                    !UpgradeContributions.Validate(State, ledger, tx.Player, tx.Tier, tx.Items, tx.Amounts, tx.Free))
                {
                    Reject(sender, token, "Contribution records changed; materials returned.");
                    return;
                }
                CommitOutcome(tx, () =>
                {
                    int[] contributed = UpgradeContributions.Apply(State, ledger, tx.Player, tx.Items, tx.Amounts, tx.Free);
                    return RecordReceipt(tx, items: tx.Items, amounts: contributed);
                });
            }
            else if (tx.Kind == Request.DepositCommission)
            {
                // The commission is fetched fresh. The request's Free flag must equal the current
                // admin state, and its fingerprint must match. Its item prefabs must match the
                // contract in the same order, because `SequenceEqual` is order-sensitive.
                bool adminTest = ServerAllowsAdminTest(peer);
                var live = ActivePurchaseCommission(tx.Merchant, tx.Player, DateTime.UtcNow.Ticks, adminTest);
                var current = BountyCatalog.FromAssignment(live);
                if (tx.Free != adminTest ||
                    !BountyOffer.Matches(current, tx.ContractFingerprint) ||
                    !BountyValidation.CanAdjustDeposit(live, current, tx.Amounts, tx.Free) ||
                    !current.Items.Select(i => i.Prefab).SequenceEqual(tx.Items))
                {
                    RejectChangedCommission(sender, token, tx.Merchant);
                    return;
                }
                CommitOutcome(tx, () =>
                {
                    int[] newlyDeposited = State.AdjustDeposit(live, current, tx.Amounts, peer.m_playerName, tx.Free);
                    return RecordReceipt(tx, items: tx.Items, amounts: newlyDeposited);
                });
            }
            else if (tx.Kind == Request.Trade)
            {
                // Settlement requires an exact payment and all request amounts to be zero. An
                // admin authorization change is reported separately so the client can review the
                // bounty.
                bool adminTest = ServerAllowsAdminTest(peer);
                var authorizedCommission = ActivePurchaseCommission(tx.Merchant, tx.Player, DateTime.UtcNow.Ticks, adminTest);
                var settling = BountyCatalog.FromAssignment(authorizedCommission);
                if (!BountyOffer.Matches(settling, tx.ContractFingerprint) ||
                    !BountyValidation.HasExactPayment(authorizedCommission, settling, tx.Amounts) ||
                    tx.Amounts.Any(n => n != 0) ||
                    !settling.Items.Select(i => i.Prefab).SequenceEqual(tx.Items))
                {
                    RejectChangedCommission(sender, token, tx.Merchant);
                    return;
                }
                if (tx.Free != adminTest)
                {
                    Reject(sender, token, "Admin test authorization changed. Review the bounty.");
                    return;
                }
                CommitOutcome(tx, () =>
                {
                    // With postage the rewards are mailed, so the receipt carries no coins or
                    // items. Without postage the receipt lists the reward coins and items, and its
                    // count is 1 for a Grand contract.
                    var contract = BountyOffer.Copy(settling);
                    State.SettleBounty(authorizedCommission, contract, peer.m_playerName, tx.Free, DateTime.UtcNow.Ticks);
                    if (tx.Postage > 0)
                        QueueMail(tx.Player, BountyOffer.AllRewards(contract), adminTest);
                    return RecordReceipt(tx, count: contract.Grand ? 1 : 0, coins: tx.Postage > 0 ? 0 : contract.RewardCoins,
                        items: tx.Postage > 0 ? Array.Empty<string>() : contract.RewardItems.Select(r => r.Prefab).ToArray(),
                        amounts: tx.Postage > 0 ? Array.Empty<int>() : contract.RewardItems.Select(r => r.Amount).ToArray());
                });
            }
        }

        /// <summary>
        /// A Buy reserves its single prefab and quantity, while other kinds reserve each cart line.
        /// The stock epoch is stored so that release can tell whether the reservation is stale.
        /// </summary>
        private void RecordStockReservation(PendingMerchantTransaction tx)
        {
            var items = tx.Kind != Request.Buy
                ? tx.Cart.Select(order => new MailItem { Prefab = order.Listing.Prefab, Amount = order.Quantity }).ToList()
                : new List<MailItem> { new MailItem { Prefab = tx.Prefab, Amount = tx.Quantity } };
            State.AddReservation(new StockReservation
            {
                Player = tx.Player, Token = tx.Token, Merchant = tx.Merchant,
                Epoch = tx.StockEpoch, Items = items
            });
        }

        /// <summary>
        /// A reservation from an earlier epoch is dropped without touching stock. Otherwise each
        /// item is added back and capped at capacity, with the sum done in long so it cannot
        /// overflow an int. For example, capacity 20, stock 15 and amount 10 give min(20, 25) = 20.
        /// Items whose listing is not found are skipped.
        /// </summary>
        private void ReleaseReservation(StockReservation reservation)
        {
            if (reservation.Epoch != State.NextGlobalOfferRefreshUtcTicks)
                return;
            foreach (var item in reservation.Items)
            {
                BuyListing listing = MerchantBuyCatalog.Find(reservation.Merchant, item.Prefab);
                if (listing != null)
                {
                    State.SetStock(listing.Merchant, listing.Prefab, (int)Math.Min(
                        State.StockCapacity(listing.Merchant, listing.Prefab, listing.BaseStock),
                        (long)State.Stock(listing.Merchant, listing.Prefab, listing.BaseStock) + item.Amount));
                }
            }
        }

        /// <summary>
        /// Returns the stock, removes the reservation and saves. It does nothing when no
        /// reservation exists for this player and token.
        /// </summary>
        private void CancelReservation(PendingMerchantTransaction tx)
        {
            StockReservation reservation = State.Reservation(tx.Player, tx.Token);
            if (reservation == null)
                return;
            ReleaseReservation(reservation);
            State.RemoveReservation(tx.Player, tx.Token);
            Save();
        }

        /// <summary>
        /// Returns true when reservations existed, so `Load` knows to save. Null entries are
        /// skipped but still cleared.
        /// </summary>
        private bool RestoreAbandonedReservations()
        {
            var reservations = State.StockReservations;
            if (reservations.Length == 0)
                return false;
            foreach (var reservation in reservations)
                if (reservation != null)
                    ReleaseReservation(reservation);
            // A restart cannot reach whichever client holds the previous token.
            State.ClearReservations();
            return true;
        }

        /// <summary>
        /// Null prefab, items and amounts become empty values. Removing the reservation inside the
        /// same change that adds the receipt means the saved state holds one or the other, never
        /// both.
        /// </summary>
        private TransactionReceipt RecordReceipt(PendingMerchantTransaction tx, string prefab = "",
            int count = 0, int coins = 0, string[] items = null, int[] amounts = null)
        {
            var receipt = new TransactionReceipt {
                Player = tx.Player, Token = tx.Token, Kind = Protocol.Name(tx.Kind),
                Merchant = tx.Merchant, Prefab = prefab ?? "", Count = count, Coins = coins,
                Items = items ?? Array.Empty<string>(), Amounts = amounts ?? Array.Empty<int>()
            };
            State.RemoveReservation(tx.Player, tx.Token);
            State.AddReceipt(receipt);
            return receipt;
        }

        /// <summary>
        /// A mail cart receipt gets only a MailSent reply with the token. Every other kind gets a
        /// Completed reply whose fields are written in this fixed order.
        /// </summary>
        private void SendTransactionReceipt(long peer, TransactionReceipt receipt)
        {
            if (Protocol.ReadRequest(receipt.Kind) == Request.MailCart)
            {
                Respond(peer, Reply.MailSent, receipt.Token);
                return;
            }
            Respond(peer, Reply.Completed, receipt.Token, p =>
            {
                p.Write(receipt.Kind);
                p.Write(receipt.Merchant);
                p.Write(receipt.Prefab);
                p.Write(receipt.Count);
                p.Write(receipt.Coins);
                Packet.WriteAmounts(p, receipt.Items, receipt.Amounts);
            });
        }

        /// <summary>
        /// Answers a client asking about a token: a saved receipt is resent. Otherwise any pending
        /// entries for that player and token are cancelled, and the client is told the transaction
        /// was not committed.
        /// </summary>
        private void RecoverTransaction(long peer, long player, long token)
        {
            TransactionReceipt receipt = State.Receipt(player, token);
            if (receipt != null)
            {
                SendTransactionReceipt(peer, receipt);
                return;
            }
            // `ToArray` takes a snapshot so entries can be removed from `_pending` while looping.
            foreach (var tx in _pending.Values.Where(t => t.Player == player && t.Token == token).ToArray())
            {
                CancelReservation(tx);
                _pending.Remove(tx.Peer);
            }
            Respond(peer, Reply.TxNotCommitted, token);
        }

        /// <summary>
        /// A missing receipt counts as acknowledged, so repeated acks succeed. If the journal save
        /// fails, the receipt is put back in memory and false is returned.
        /// </summary>
        private bool AcknowledgeReceipt(long player, long token)
        {
            TransactionReceipt receipt = State.Receipt(player, token);
            if (receipt == null)
                return true;
            State.RemoveReceipt(player, token);
            if (SaveJournal()) return true;
            State.AddReceipt(receipt);
            return false;
        }

        private void AcknowledgeTransaction(long peer, long player, long token)
        {
            // No reply is sent when the acknowledgement could not be saved, so the client can ask
            // again.
            if (AcknowledgeReceipt(player, token)) Respond(peer, Reply.TxAcked, token, null);
        }

        /// <summary>
        /// Only the host of the current world, with a live network instance, may persist. When no
        /// rollback is given, a full state checkpoint is taken and restored through
        /// `World.Restore`. `XmlFiles.Commit` gets the change, `Save`, and a rollback that also
        /// sets `_nativeDirty`. Exceptions are logged and return false.
        /// </summary>
        private bool TryPersist(Action change, Action rollback = null)
        {
            if (ZNet.instance == null || RemoteClient || !World.IsHost(WorldUid)) return false;
            try
            {
                if (rollback == null)
                {
                    EconomyState checkpoint = State.Checkpoint();
                    rollback = () => World.Restore(checkpoint);
                }
                return XmlFiles.Commit(change, Save, () => { rollback(); _nativeDirty = true; });
            }
            catch (Exception ex)
            {
                Log.LogError($"Economy change could not be committed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Host-side purchase commit: stock drops by the receipt count, a shop sale is recorded
        /// unless restrictions are removed, and the receipt is added. The rollback removes that
        /// receipt and restores the purchase checkpoint for this merchant and prefab.
        /// </summary>
        private bool PersistPurchase(BuyListing listing, TransactionReceipt receipt)
        {
            if (ZNet.instance == null || RemoteClient || !World.IsHost(WorldUid)) return false;
            Action restore = State.PurchaseCheckpoint(listing.Merchant, listing.Prefab);
            return XmlFiles.Commit(() =>
            {
                int stock = State.Stock(listing.Merchant, listing.Prefab, listing.BaseStock);
                State.SetStock(listing.Merchant, listing.Prefab, stock - receipt.Count);
                if (!RestrictionsRemoved)
                    State.RecordShopSale(listing.Merchant, listing.Prefab, receipt.Count);
                State.AddReceipt(receipt);
            }, Save, () => { State.RemoveReceipt(receipt.Player, receipt.Token); restore(); _nativeDirty = true; });
        }

        /// <summary>
        /// Maps the result of consuming items: true gives Paid, false gives Changed, and an
        /// exception gives Interrupted.
        /// </summary>
        private PaymentResult TakePayment(string[] prefabs, int[] amounts)
        {
            try
            {
                return ConsumeNetworkItems(prefabs, amounts) ? PaymentResult.Paid : PaymentResult.Changed;
            }
            catch (Exception ex)
            {
                Log.LogError($"Economy change could not be committed: {ex}");
                return PaymentResult.Interrupted;
            }
        }

        /// <summary>
        /// Paid maps to null, meaning no message to show. Any value outside the three known results
        /// throws.
        /// </summary>
        private static string PaymentMessage(PaymentResult result)
        {
            switch (result)
            {
                case PaymentResult.Paid:
                    return null;
                case PaymentResult.Changed:
                    return PaymentChanged;
                case PaymentResult.Interrupted:
                    return PaymentInterrupted;
                default:
                    throw new ArgumentOutOfRangeException(nameof(result));
            }
        }

        /// <summary>
        /// Returns the message to show: PaymentReturned on success, or RefundInterrupted on a false
        /// result or an exception.
        /// </summary>
        private string ReturnPayment(string[] prefabs, int[] amounts)
        {
            try
            {
                return ReturnNetworkItems(prefabs, amounts) ? PaymentReturned : RefundInterrupted;
            }
            catch (Exception ex)
            {
                Log.LogError($"Payment return interrupted after an unsuccessful economy change: {ex}");
                return RefundInterrupted;
            }
        }
        internal static EconomyState State { get { return World.State; } }
        /// <summary>
        /// Zero when there is no network instance or no loaded world. Other members treat zero as
        /// "no world".
        /// </summary>
        internal static long WorldUid { get { return ZNet.instance == null ? 0 : (ZNet.World?.m_uid ?? 0); } }
        /// <summary>
        /// The mailbox needs unlocked state or removed restrictions, plus a nonzero world. A remote
        /// client compares against `_clientWorld` and a host against `World.HostUid`.
        /// </summary>
        internal bool MailboxAvailable
        {
            get
            {
                return State != null && (State.MailboxUnlocked || RestrictionsRemoved) &&
                    WorldUid != 0 && (RemoteClient ? _clientWorld : World.HostUid) == WorldUid;
            }
        }
        /// <summary>
        /// Runs on each call but does its scheduled work at most once per second of unscaled time.
        /// Without a network instance the world is cleared, and non-servers do nothing. A host
        /// whose world changed loads the new one and skips the throttle.
        /// </summary>
        private void UpdateWorld()
        {
            if (ZNet.instance == null)
            {
                World.Clear();
                _nextWorldUpdate = 0f;
                return;
            }
            if (!ZNet.instance.IsServer()) return;
            long uid = WorldUid;
            if (uid == 0) return;
            if (!World.IsHost(uid))
            {
                Load(uid);
                _nextWorldUpdate = 0f;
            }
            if (State == null || Time.unscaledTime < _nextWorldUpdate) return;
            _nextWorldUpdate = Time.unscaledTime + 1f;
            long now = DateTime.UtcNow.Ticks;
            bool stockExpired;
            // An expired stock flag is OR-ed into `_stockNoticePending`. If the save below fails,
            // the method returns early and the notice waits for a later tick that saves
            // successfully.
            bool offerRefreshed = State.AdvanceSchedule(now, BountyCatalog.RefreshMinutes.Value, out stockExpired);
            _stockNoticePending |= stockExpired;
            if (offerRefreshed || World.SavePending)
            {
                if (!Save()) return;
            }
            if (_stockNoticePending)
            {
                _stockNoticePending = false;
                PushNotice(Notice.OrdersRefreshed, "New bounties are available from all merchants.", 5f);
                BroadcastStockRefresh();
            }
            NotifyWorldProgress(now);
        }

        /// <summary>
        /// Bounty-ready notices are checked only for a local player and only while restrictions are
        /// in force. Tier notices are checked for every merchant type. Each notice is pushed only
        /// when `_worldNotices` reports true for that type.
        /// </summary>
        private void NotifyWorldProgress(long now)
        {
            if (Player.m_localPlayer != null && !RestrictionsRemoved)
            {
                long playerId = Player.m_localPlayer.GetPlayerID();
                foreach (string type in EconomyState.Types)
                {
                    bool cooldownReady = State.CooldownRemainingTicks(type, playerId, now, ContractCooldownMinutes.Value) <= 0;
                    if (_worldNotices.BountyReady(type, playerId, cooldownReady))
                        PushNotice(Notice.BountyReady, $"{type} has a new order.", SuccessFeedbackSeconds);
                }
            }
            foreach (string type in EconomyState.Types)
            {
                int tier = State.Tier(type);
                if (_worldNotices.TierIncreased(type, tier))
                {
                    BroadcastUpgrade(type, tier);
                    PushNotice(Notice.MerchantUpgraded, $"{type} has reached Tier {ToRoman(tier)}", 6f);
                }
            }
        }

        /// <summary>
        /// Loads a world's economy, then migrates and normalizes it in this order, and saves once
        /// only if any step reported a change. Caches, notices and pending transactions from the
        /// previous world are cleared. Construction time is kept at 1 minute or more.
        /// </summary>
        private void Load(long uid)
        {
            _stockNoticePending = false;
            try
            {
                World.Open(uid, WorldStorage.Load(uid));
                MarketSettings settings = MarketSettings.Load(WorldStorage.Root);
                bool migrated = State.InstallMarketTuning(settings);
                State.Normalize();
                bool normalizedStockLimits = State.NormalizeStockLimits(migrated);
                bool mailboxUnlocked = State.UnlockMailbox();
                bool reservationsRestored = RestoreAbandonedReservations();
                bool added = State.EnsurePremiumOffers();
                State.ConstructionMinutes = Math.Max(1, BuildMinutes.Value);
                _snapshotCache.Clear();
                _worldNotices.Clear();
                _pending.Clear();
                bool cooldownsReset = State.ResetCooldownsForConfig(ContractCooldownMinutes.Value);
                if (migrated || cooldownsReset || added || reservationsRestored || mailboxUnlocked || normalizedStockLimits)
                    Save();
            }
            catch (Exception ex)
            {
                // On any load failure the world state is cleared and the component disabled, which
                // in Unity stops its update callbacks. The advice about a readable backup is
                // logged, with no automatic restore.
                string path = WorldStorage.WorldPath(uid);
                Log.LogError($"Failed to load {path}. Economy DISABLED to avoid overwriting saved progress: {ex}");
                string backup = path + ".bak";
                Exception backupError;
                if (WorldStorage.CheckBackup(uid, out backupError))
                    Log.LogWarning($"A readable economy backup exists at {backup}. Stop the game/server, preserve the primary and journals, then copy the backup to {path} only after checking for transactions since the backup. Automatic rollback is unsafe.");
                else if (backupError != null)
                    Log.LogWarning($"Economy backup {backup} is unreadable: {backupError}");
                World.Clear();
                enabled = false;
            }
        }

        /// <summary>
        /// Saves and publishes the change. `SaveJournal` saves the same state without publishing.
        /// </summary>
        internal bool Save()
        {
            return SaveState(true);
        }

        private bool SaveJournal()
        {
            return SaveState(false);
        }

        /// <summary>
        /// Refuses for remote clients and for non-hosts while a network instance exists.
        /// `World.SavePending` is read before `TrySave` runs, so an earlier unpublished change
        /// still triggers notification. A notification failure is logged but the save still counts
        /// as successful.
        /// </summary>
        private bool SaveState(bool publish)
        {
            if (RemoteClient || ZNet.instance != null && !World.IsHost(WorldUid))
                return false;
            bool notify = publish || World.SavePending;
            if (!World.TrySave(WorldStorage.Save, ex => Log.LogError($"Economy save failed: {ex}"), publish))
                return false;
            if (!notify)
                return true;
            try
            {
                NotifyEconomyChanged();
            }
            catch (Exception ex)
            {
                Log.LogError($"Economy state saved but notification failed: {ex}");
            }
            return true;
        }

        /// <summary>
        /// Saves before the native menu, generation and handshake resources are disposed.
        /// </summary>
        private void OnDestroy()
        {
            Save();
            DisposeNativeMenu();
            MerchantGeneration.Dispose();
            Handshake.Dispose();
        }

        private void OnApplicationQuit() { Save(); }

        /// <summary>
        /// Errors stay on screen for `ErrorFeedbackSeconds`, successes for
        /// `SuccessFeedbackSeconds`.
        /// </summary>
        private void BuyFeedback(string message, bool error = true)
        {
            _buyFeedback = message;
            _buyError = error;
            _buyFeedbackUntil = Time.unscaledTime + (error ? ErrorFeedbackSeconds : SuccessFeedbackSeconds);
        }
        private bool CanBuyHere
        {
            get { return State != null && Player.m_localPlayer != null && ZNet.instance != null; }
        }

        /// <summary>
        /// Only the host refreshes offers for the local player, and it saves only when
        /// `RefreshOffers` reports a change.
        /// </summary>
        private void EnsurePlayerCommissionAssignments()
        {
            if (!CanBuyHere || RemoteClient)
                return;
            if (BountyOffers.RefreshOffers(State, Player.m_localPlayer.GetPlayerID(), ContractCooldownMinutes.Value, true, RestrictionsRemoved))
                Save();
        }

        private bool ItemRequestedByCurrentCommission(string merchant, string prefab)
        {
            return State != null && Player.m_localPlayer != null &&
                ItemRequestedByActiveCommission(merchant, Player.m_localPlayer.GetPlayerID(), prefab, RestrictionsRemoved);
        }
        /// <summary>
        /// Checks run in order and the first failure decides the status. The total is computed in
        /// long, so for example 50000 × 50000 = 2,500,000,000 exceeds int.MaxValue and returns
        /// QuantityTooLarge. With restrictions removed no coins are needed. Otherwise the local
        /// inventory is counted by the Coins prefab's shared name.
        /// </summary>
        private PurchaseStatus CheckPurchase(BuyListing listing, int quantity, out int unitPrice)
        {
            unitPrice = 0;
            if (!CanBuyHere) return PurchaseStatus.Waiting;
            if (listing == null || listing.Merchant != _merchant || quantity <= 0 ||
                !MerchantBuyCatalog.IsRegistered(listing))
                return PurchaseStatus.InvalidListing;
            int tier = State.Tier(_merchant);
            if (!MerchantBuyCatalog.IsUnlocked(listing, tier, State)) return PurchaseStatus.NotOffered;
            if (ItemRequestedByCurrentCommission(listing.Merchant, listing.Prefab))
                return PurchaseStatus.BountyReserved;
            if (State.AvailableStock(listing.Merchant, listing.Prefab, listing.BaseStock) < quantity)
                return PurchaseStatus.OutOfStock;
            unitPrice = MerchantBuyCatalog.DiscountedUnitPrice(listing, tier, State);
            long total = (long)unitPrice * quantity;
            if (total > int.MaxValue) return PurchaseStatus.QuantityTooLarge;
            if (RestrictionsRemoved) return PurchaseStatus.Ready;
            GameObject coin = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Coins");
            ItemDrop coinDrop = coin == null ? null : coin.GetComponent<ItemDrop>();
            if (coinDrop == null || coinDrop.m_itemData == null) return PurchaseStatus.MissingCoins;
            long inventoryCoins = CountLocal(Player.m_localPlayer.GetInventory(), coinDrop.m_itemData.m_shared.m_name);
            return inventoryCoins < total ? PurchaseStatus.InsufficientCoins : PurchaseStatus.Ready;
        }

        /// <summary>
        /// The server's version of the purchase check, for a given player. It caps quantity at
        /// 10000, requires positive base stock, and skips the coin check and overflow check.
        /// </summary>
        private PurchaseStatus ValidateOrder(BuyListing listing, int quantity, long player, bool unrestricted, out int unit)
        {
            unit = 0;
            if (listing == null || quantity <= 0 || quantity > 10000 || !MerchantBuyCatalog.IsRegistered(listing) ||
                listing.BaseStock <= 0) return PurchaseStatus.InvalidListing;
            int tier = State.Tier(listing.Merchant);
            if (!MerchantBuyCatalog.IsUnlocked(listing, tier, State)) return PurchaseStatus.NotOffered;
            if (ItemRequestedByActiveCommission(listing.Merchant, player, listing.Prefab, unrestricted))
                return PurchaseStatus.BountyReserved;
            if (State.AvailableStock(listing.Merchant, listing.Prefab, listing.BaseStock) < quantity)
                return PurchaseStatus.OutOfStock;
            unit = MerchantBuyCatalog.DiscountedUnitPrice(listing, tier, State);
            return PurchaseStatus.Ready;
        }

        /// <summary>
        /// The expected unit price must equal the current price, so a price change forces a cart
        /// review. A remote client only submits the request. The host computes coins with checked
        /// multiplication after `CheckPurchase` has already rejected totals above int.MaxValue.
        /// </summary>
        private bool ExecutePurchase(BuyListing listing, int count, int expectedUnit)
        {
            if (GalleryActive)
                return false;
            EnsurePlayerCommissionAssignments();
            int unit;
            PurchaseStatus status = CheckPurchase(listing, count, out unit);
            if (status != PurchaseStatus.Ready)
            {
                BuyFeedback(PurchaseMessage(status), true);
                return false;
            }
            if (unit != expectedUnit)
            {
                BuyFeedback("Prices changed. Review your cart.");
                return false;
            }
            if (RemoteClient)
            {
                if (!NetworkReady)
                {
                    BuyFeedback(PurchaseMessage(PurchaseStatus.Waiting), true);
                    return false;
                }
                SendMerchantRequest(Request.Buy, listing.Merchant, listing.Prefab, count, new[] { expectedUnit });
                BuyFeedback("Purchase submitted to server.", error: false);
                return true;
            }
            int coins = (RestrictionsRemoved) ? 0 : checked(unit * count);
            var hostStatus = PurchaseHost(listing, count, coins);
            if (hostStatus == HostPurchaseStatus.Delivered) BuyFeedback("Purchased " + count + " × " + listing.Prefab + " for " + coins + " Coins.", error: false);
            else BuyFeedback(HostPurchaseMessage(hostStatus));
            return hostStatus == HostPurchaseStatus.Delivered;
        }

        /// <summary>
        /// One journal file per world and player, named from `_mailWorld` and `_mailPlayer`.
        /// </summary>
        private string HostPurchasePath { get { return Path.Combine(WorldStorage.Root, "purchase_" + _mailWorld + "_" + _mailPlayer + ".xml"); } }
        /// <summary>
        /// True only on a server hosting the world recorded in `_mailWorld`, with a local player
        /// whose ID matches `_mailPlayer`.
        /// </summary>
        private bool HasHostContext
        {
            get
            {
                return ZNet.instance != null && ZNet.instance.IsServer() &&
                    _mailWorld != 0 && _mailWorld == WorldUid && World.IsHost(_mailWorld) &&
                    Player.m_localPlayer != null && _mailPlayer != 0 && _mailPlayer == Player.m_localPlayer.GetPlayerID();
            }
        }
        private void ResetHostPurchase()
        {
            _hostPurchase = null;
            _hostPurchaseLoaded = false;
            _hostPurchaseBlocked = false;
            _nextHostRecovery = 0f;
        }
        /// <summary>
        /// True means no outstanding host purchase journal. The loaded flag is set before reading,
        /// so a failure is not retried until `ResetHostPurchase`. Any journal file that exists
        /// blocks further purchases whatever its stage, and an unreadable one blocks them too.
        /// </summary>
        private bool LoadHostPurchase()
        {
            if (!HasHostContext || _hostPurchaseBlocked) return false;
            if (_hostPurchaseLoaded) return true;
            _hostPurchaseLoaded = true;
            try
            {
                if (!File.Exists(HostPurchasePath))
                    return true;
                _hostPurchase = XmlFiles.Read<PaymentJournal>(HostPurchasePath, PaymentXml);
                BlockHostPurchase();
                return false;
            }
            catch (Exception ex)
            {
                _hostPurchaseBlocked = true;
                Log.LogError($"Payment journal unreadable: {ex}");
                return false;
            }
        }
        /// <summary>
        /// Blocks host purchases and logs the journal path and stage so they can be reconciled
        /// manually.
        /// </summary>
        private void BlockHostPurchase()
        {
            _hostPurchaseBlocked = true;
            Log.LogWarning($"Host purchase journal {HostPurchasePath} (stage {_hostPurchase?.Stage}) requires " +
                "reconciliation. Inspect the world receipt and character inventory before changing the journal; " +
                "automatic replay across game saves is unsafe.");
        }
    }
}
