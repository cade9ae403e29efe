/*
 * Runs the mailbox for a merchant plugin: players buy postal carts that arrive as timed parcels,
 * then claim, collect or discard the items once they have arrived. On the host, carts are checked
 * against current prices and stock, paid for, and saved together with the stock reservation before
 * any mail is queued. Collection is two-phase: a claim fixes the offered items, and the client
 * keeps an XML journal of what it stored before it acknowledges. The host removes only the amounts
 * acknowledged. Remote clients work from a parcel snapshot. UpdateMail, called repeatedly, resets
 * state when the world or player changes, retries recovery and expires pending requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using NorroLor;
using Object = UnityEngine.Object;

namespace BeltaRa {
    public partial class Plugin: BaseUnityPlugin {
        /// <summary>
        /// Discards exact amounts of arrived items without a claim. It rejects any request with
        /// empty or duplicate names, non-positive amounts, mismatched arrays or more than 2400
        /// entries, and any request made while the player has an open claim, so a discard cannot
        /// remove items a collection has already offered.
        /// </summary>
        private bool TryDiscardMail(long player, string[] names, int[] amounts) {
            if (names == null || amounts == null || names.Length == 0 || names.Length != amounts.Length ||
                names.Length > 2400 || State == null || names.Any(string.IsNullOrEmpty) ||
                amounts.Any(amount => amount <= 0) ||
                names.Distinct(StringComparer.Ordinal).Count() != names.Length || State.HasClaim(player)) return false;
            var requested = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < names.Length; i++) requested.Add(names[i], amounts[i]);
            long now = DateTime.UtcNow.Ticks;
            // Available counts are summed across every arrived parcel, restricted to the requested
            // prefabs. For example, parcels holding 3 and 4 Wood give 7, so a request for 8 Wood
            // fails.
            var available = ReadyMailGroups(PlayerMail(player), now).Where(group =>
                requested.ContainsKey(group.Key))
                .ToDictionary(group => group.Key, group => group.Sum(item => (long)item.Amount),
                StringComparer.Ordinal);
            if (requested.Any(pair => !available.TryGetValue(pair.Key, out long count) || pair.Value > count))
                return false;
            // A null claim id marks this removal as a discard rather than a claim completion.
            return State.RemoveParcelItems(player, now, requested, Save, null);
        }
        /// <summary>
        /// Starts or resumes a collection. A null or empty selection means every ready item;
        /// otherwise it is a '|'-separated list of prefabs. Selected names over 100 characters, or
        /// more than 2400 names, are rejected.
        /// </summary>
        private bool TryBeginMailClaim(long player, string selected, out MailClaim claim) {
            claim = null;
            bool all = string.IsNullOrEmpty(selected);
            string[] parts = all ? Array.Empty<string>() : selected.Split('|');
            if (parts.Length > 2400 ||
                parts.Any(name => string.IsNullOrEmpty(name) || name.Length > 100)) return false;
            var selection = new HashSet<string>(parts, StringComparer.Ordinal);
            claim = State.Claim(player, null);
            // An open claim is returned again rather than replaced, but only if its items all fall
            // within the current selection. A different selection fails until that claim is
            // completed.
            if (claim != null) return all || claim.Items.All(item => selection.Contains(item.Prefab));
            // Only prefabs the compatibility layer has registered are offered, and at most 2400
            // rows, so the claim never lists items the client cannot receive.
            List<MailItem> items = ReadyItems(PlayerMail(player))
                .Where(item => Compatibility.Registered(item.Prefab) && (all || selection.Contains(item.Prefab)))
                .Take(2400).ToList();
            if (items.Count == 0) return false;
            claim = new MailClaim { Player = player, Id = Guid.NewGuid().ToString("N"), Selected = selected,
                Items = items };
            // The claim has to be saved before it is handed out. If saving fails it is withdrawn,
            // so no unsaved claim can be acknowledged.
            State.AddClaim(claim);
            if (Save()) return true;
            State.RemoveClaim(claim.Player, claim.Id);
            claim = null;
            return false;
        }
        /// <summary>
        /// Applies a client's acknowledgement. A recorded acknowledgement for the id returns true,
        /// so repeated acks after a lost reply do no harm.
        /// </summary>
        private bool TryCompleteClaim(long player, string id, int[] delivered) {
            if (string.IsNullOrEmpty(id)) return false;
            if (State.HasAcknowledgement(player, id)) return true;
            MailClaim claim = State.Claim(player, id);
            // delivered is matched to the claim's items by index, so its length must equal the
            // claim's item count.
            if (claim == null || delivered == null || delivered.Length != claim.Items.Count) return false;
            long now = DateTime.UtcNow.Ticks;
            var available = ReadyMailGroups(PlayerMail(player), now).ToDictionary(
                group => group.Key, group => group.Sum(item => (long)item.Amount), StringComparer.Ordinal);
            var totals = new Dictionary<string, int>(StringComparer.Ordinal);
            // Each delivered amount must be between 0 and the claimed amount, and must not exceed
            // what is still in the arrived parcels now. A prefab appearing twice in the claim
            // makes the whole ack fail.
            for (int i = 0; i < delivered.Length; i++) {
                MailItem item = claim.Items[i];
                if (item == null || string.IsNullOrEmpty(item.Prefab) || delivered[i] < 0 ||
                    delivered[i] > item.Amount || totals.ContainsKey(item.Prefab)) return false;
                available.TryGetValue(item.Prefab, out long remaining);
                if (delivered[i] > remaining) return false;
                totals.Add(item.Prefab, delivered[i]);
            }
            return State.RemoveParcelItems(player, now, totals, Save, id);
        }
        /// <summary>
        /// Prices a cart on the host. input holds pairs (quantity, quoted unit price) for each
        /// name, so 3 names need 6 values. Any price mismatch, duplicate name, invalid order or a
        /// full mailbox rejects the whole cart.
        /// </summary>
        private bool TryMailCart(string merchant, long player, string[] names, int[] input, int fee, bool test,
            out CartOrder[] orders, out int total) {
            orders = null;
            total = 0;
            if (!CanQueueMail(player) || names.Length == 0 || names.Length > 24 || names.Distinct(
                StringComparer.Ordinal).Count() != names.Length || input.Length != names.Length * 2) return false;
            var requested = new List<CartOrder>();
            long grand = fee;
            for (int i = 0; i < names.Length; i++) {
                BuyListing listing = MerchantBuyCatalog.Find(merchant, names[i]);
                int quantity = input[i * 2];
                int quoted = input[i * 2 + 1];
                if (ValidateOrder(listing, quantity, player, test, out int price) != PurchaseStatus.Ready)
                    return false;
                if (quoted != price) return false;
                // The total is kept as a long and capped at 1,000,000 coins including postage.
                // Example: fee 12 with 10 × 50 and 2 × 300 gives 1112. Because of the cap, the
                // later cast to int cannot overflow.
                grand += (long)quantity * price;
                if (grand > 1000000L) return false;
                requested.Add(new CartOrder { Listing = listing, Quantity = quantity, UnitPrice = price });
            }
            orders = requested.ToArray();
            total = (int)grand;
            return true;
        }
        /// <summary>
        /// Lowers each listing's stock by the ordered quantity. BaseStock is used when no stock
        /// value is stored yet.
        /// </summary>
        private void ReserveMailCart(IEnumerable<CartOrder> orders) {
            foreach (CartOrder order in orders) State.SetStock(order.Listing.Merchant, order.Listing.Prefab,
                State.Stock(order.Listing.Merchant, order.Listing.Prefab, order.Listing.BaseStock) - order.Quantity);
        }
        /// <summary>
        /// Queues one parcel for the whole cart. Sales are recorded only for normal purchases, not
        /// for instant (restriction-free) ones.
        /// </summary>
        private void CompleteMailCart(long player, IEnumerable<CartOrder> orders, bool instant) {
            QueueMail(player, orders.Select(o => new RewardItemSpec { Prefab = o.Listing.Prefab,
                Amount = o.Quantity }), instant);
            if (!instant) foreach (CartOrder order in orders) {
                State.RecordShopSale(order.Listing.Merchant, order.Listing.Prefab, order.Quantity);
            }
        }
        /// <summary>
        /// Checks out the cart. A non-zero _mailCartToken means a remote checkout is still waiting,
        /// so a second one is refused. The coin check is skipped when menu restrictions are
        /// removed.
        /// </summary>
        private void StartMailCheckout() {
            if (_mailCartToken != 0 || _cartOrders.Count == 0 ||
                !MenuRestrictionsRemoved && _cartTotal + Postage > MenuInventoryAmount("Coins")) return;
            string[] names = _cartOrders.Select(order => order.Listing.Prefab).ToArray();
            int[] input = _cartOrders.SelectMany(order => new[] { order.Quantity, order.UnitPrice }).ToArray();
            if (names.Length > 24 || _cartTotal + Postage > 1000000L) {
                BuyFeedback("Postal cart is too large. Split your order.", true);
                return;
            }
            // Remote clients only send the request. The current request sequence is stored as the
            // token so that the reply can be matched to this checkout.
            if (RemoteClient) {
                if (!NetworkReady) return;
                SendMerchantRequest(Request.MailCart, _merchant, string.Join("|", names), Postage, input);
                _mailCartToken = _requestSequence;
                _cartActive = true;
                return;
            }
            if (!ValidateLocalPostage(out int fee)) return;
            long player = Player.m_localPlayer.GetPlayerID();
            if (!TryMailCart(_merchant, player, names, input, fee,
                RestrictionsRemoved, out CartOrder[] orders, out int total)) {
                BuyFeedback("Cart or stock changed. Review purchase.", true);
                return;
            }
            // The host path takes the coins first, then saves the stock reservation and the parcel
            // in one persist step. If the save is rejected, the payment is returned, so coins are
            // never lost for an order that was not saved.
            PaymentResult payment = RestrictionsRemoved ? PaymentResult.Paid : TakePayment(
                new[] { "Coins" }, new[] { total });
            if (payment != PaymentResult.Paid) { BuyFeedback(PaymentMessage(payment), true); return; }
            bool saved = TryPersist(() => {
                ReserveMailCart(orders);
                CompleteMailCart(player, orders, RestrictionsRemoved);
            }, null);
            if (!saved) {
                BuyFeedback(RestrictionsRemoved ? SaveRejected : ReturnPayment(
                    new[] { "Coins" }, new[] { total }), true);
                return;
            }
            MailboxTerminal.Dispatch();
            FinishMailCheckout();
        }
        /// <summary>
        /// Resets the cart after a checkout succeeds: it clears the pending token, sets the
        /// quantity fields of the bought listings to zero and marks the native UI for redraw.
        /// </summary>
        private void FinishMailCheckout() {
            _mailCartToken = 0L;
            foreach (CartOrder order in _cartOrders) _shopAmounts[order.Listing.Key] = 0;
            StopCartCheckout();
            _buyFeedback = _tradeMessage = null;
            _nativeDirty = true;
        }
        /// <summary>
        /// Returns null when a quote is available and an error text otherwise. km and coins receive
        /// the distance and the postage.
        /// </summary>
        private static string QuotePostage(string merchant, Vector3 position, out float km, out int coins,
            bool restrictionsRemoved = false) {
            return MailLocations.QuotePostage(State, merchant, position, MinimumPostage, PostagePerKilometre,
                out km, out coins, restrictionsRemoved);
        }
        /// <summary>
        /// Outside mail mode there is no postage, so the fee is 0. In mail mode the fresh quote
        /// must match _mailFee, the fee the player last saw, or the purchase stops.
        /// </summary>
        private bool ValidateLocalPostage(out int fee) {
            fee = 0;
            if (!MailMode) return true;
            if (Player.m_localPlayer == null || QuotePostage(_merchant, Player.m_localPlayer.transform.position,
                out _, out fee, RestrictionsRemoved) != null || fee != _mailFee) {
                BuyFeedback("Postage changed or merchant unavailable. Reopen mailbox.", true);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Server-side postage check: the fee is quoted from the peer's position, using the
        /// admin-test allowance, and must equal the fee the client sent.
        /// </summary>
        private bool ValidatePostalRequest(ZNetPeer peer, string merchant, int quoted, out int fee) {
            fee = 0;
            return MailLocations.TryPeerPosition(peer, out Vector3 position) && QuotePostage(merchant,
                position, out _, out fee, ServerAllowsAdminTest(peer)) == null && fee == quoted;
        }
        /// <summary>
        /// Builds the combined cost of a pending transaction as parallel name and amount arrays.
        /// Free transactions cost nothing.
        /// </summary>
        private static void TransactionPayment(PendingMerchantTransaction tx, out string[] names,
            out int[] amounts) {
            var payment = new Dictionary<string, int>(StringComparer.Ordinal);
            if (!tx.Free && tx.Kind != Request.MailCart) for (int i = 0; i < tx.Items.Length; i++)
                if (tx.Amounts[i] > 0) payment[tx.Items[i]] = tx.Amounts[i];
            // Mail carts charge their coin total; other transactions charge their items plus
            // postage. Postage adds to any Coins item, so 10 Coins plus postage 3 gives 13.
            int required = tx.Free ? 0 : tx.Kind == Request.MailCart ? tx.Coins : tx.Postage;
            if (required > 0) payment["Coins"] = (payment.TryGetValue("Coins", out int c) ? c : 0) + required;
            names = payment.Keys.ToArray();
            amounts = names.Select(name => payment[name]).ToArray();
        }
        private IEnumerable<MailParcel> PlayerMail(long player) {
            return State == null ? Enumerable.Empty<MailParcel>() : State.Parcels(player);
        }
        /// <summary>
        /// long.MaxValue as the time bound counts every parcel, arrived or not, against
        /// MaximumParcels.
        /// </summary>
        private bool CanQueueMail(long player) {
            return State != null && State.CountParcels(player, long.MaxValue) < MaximumParcels;
        }
        /// <summary>
        /// Null rewards and non-positive amounts are dropped, and an empty result queues nothing.
        /// An instant parcel gets Arrives 0, so it is ready at once; otherwise it arrives
        /// DeliveryMinutes from now.
        /// </summary>
        private void QueueMail(long player, IEnumerable<RewardItemSpec> rewards, bool instant) {
            var items = rewards.Where(reward => reward != null && reward.Amount > 0)
                .Select(reward => new MailItem { Prefab = reward.Prefab, Amount = reward.Amount }).ToList();
            if (items.Count == 0) return;
            State.AddParcel(new MailParcel { Player = player,
                Arrives = instant ? 0L : DateTime.UtcNow.AddMinutes(DeliveryMinutes).Ticks, Items = items });
        }
        /// <summary>
        /// On the hosting server, makes pending mail arrive at once for accounts allowed admin
        /// testing: the local player if restrictions were requested, and each ready peer that
        /// passes the admin-test check.
        /// </summary>
        private void UpdateAdminMail() {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !World.IsHost(WorldUid)) return;
            long now = DateTime.UtcNow.Ticks;
            if (!State.HasPendingMail(now)) return;
            var players = new HashSet<long>();
            if (Player.m_localPlayer != null && RestrictionsRequested) {
                long id = Player.m_localPlayer.GetPlayerID();
                if (id != 0) players.Add(id);
            }
            var connected = new List<ZNetPeer>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
                if (peer == null || !peer.IsReady() || !ServerAllowsAdminTest(peer)) continue;
                long id = ResolvePeerPlayerID(peer);
                if (id <= 0) continue;
                // The resolved id is stored on the peer so that the changed-player set can be
                // matched to connections below.
                peer.m_playerID = id;
                players.Add(id);
                connected.Add(peer);
            }
            if (players.Count == 0 || !State.ExpediteMail(players, now, Save, out var changed)) return;
            // Only peers whose mail actually changed are sent a fresh state.
            if (NetworkReady) foreach (ZNetPeer peer in connected)
                if (changed.Contains(peer.m_playerID)) SendState(peer.m_uid, 0L);
        }
        /// <summary>
        /// Counts all parcels, arrived or not: the snapshot for remote clients, the saved state on
        /// the host.
        /// </summary>
        private int MailCount {
            get {
                if (Player.m_localPlayer == null || State == null) return 0;
                return RemoteClient ? _remoteMail.Count :
                    State.CountParcels(Player.m_localPlayer.GetPlayerID(), long.MaxValue);
            }
        }
        internal int ReadyMail {
            get {
                if (Player.m_localPlayer == null || State == null) return 0;
                return RemoteClient ? _remoteMail.Count(parcel => parcel.Arrives <= DateTime.UtcNow.Ticks) :
                    State.CountParcels(Player.m_localPlayer.GetPlayerID(), DateTime.UtcNow.Ticks);
            }
        }
        /// <summary>
        /// Remembers tokens of postal requests so that their replies can trigger the mailbox
        /// dispatch effect. At most 32 are kept; the lowest token is dropped first.
        /// </summary>
        private void TrackMailDispatch(Request action, long token) {
            if (!Protocol.IsPostal(action)) return;
            if (_mailDispatches.Count >= 32) _mailDispatches.Remove(_mailDispatches.Min());
            _mailDispatches.Add(token);
        }
        private void CompleteMailDispatch(long token) {
            if (_mailDispatches.Remove(token)) MailboxTerminal.Dispatch();
        }
        /// <summary>
        /// Per-frame mail upkeep. When the world or local player changes, every mail cache, pending
        /// token, journal and open mailbox view is reset, so nothing leaks between accounts.
        /// </summary>
        private void UpdateMail() {
            long world = WorldUid;
            long player = world == 0 || Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetPlayerID();
            if (world != _mailWorld || player != _mailPlayer) {
                _mailWorld = world; _mailPlayer = player; _remoteMail.Clear();
                _mailReceipt.Clear();
                if (IsMailbox || _navigation.Page == MenuPage.PostalTrade) CloseMerchantWindow();
                _mailInbox = false; _mailDiscard = null; _mailSelected.Clear();
                _mailDiscardPending = false; ResetMailRecovery(); ResetPaymentRecovery();
                _mailCartToken = _mailClaimToken = _mailQuoteToken = 0L; MailPresence.Reset();
                _mailDispatches.Clear();
                _nextMailUpdate = 0; _nextNetworkSync = 0;
            }
            // The rest runs at most every half second.
            if (Time.unscaledTime < _nextMailUpdate) return;
            _nextMailUpdate = Time.unscaledTime + 0.5f;
            // The account is ready only when this client's state belongs to the current world: the
            // synced world for remote clients, the host world otherwise.
            bool accountReady = world != 0 && player != 0 && State != null &&
                (RemoteClient ? _clientWorld == world : World.HostUid == world);
            // MailPresence.Ready below zero means mail has not been observed yet, so an open
            // mailbox redraws on the first reading.
            if (accountReady && MailPresence.Ready < 0 && MailPresence.Observe(ReadyMail, MailCount) &&
                IsMailbox) _nativeDirty = true;
            UpdateMailRecovery(); UpdatePaymentRecovery(); UpdateAdminMail();
            if (_mailQuoteToken != 0 && Time.unscaledTime >= _mailQuoteExpires) {
                _mailQuoteToken = 0L; _mailMessage = "Merchant request timed out. Select the merchant again.";
                _nativeDirty = true;
            }
            // A claim or discard reply that never arrives clears the token. For a discard, the
            // next network sync is forced so the mailbox shows the real state before a retry.
            if (_mailClaimToken != 0 && Time.unscaledTime >= _mailClaimExpires) {
                _mailClaimToken = 0L;
                if (_mailDiscardPending) {
                    _mailDiscardPending = false;
                    _mailMessage = "Discard response timed out. Review the mailbox before retrying.";
                    _nextNetworkSync = 0;
                }
                _nativeDirty = true;
            }
            if (!accountReady) return;
            if (MailPresence.Observe(ReadyMail, MailCount) && IsMailbox) _nativeDirty = true;
        }
        /// <summary>
        /// Merges arrived items per prefab, then sorts by the game's item type and by name so rows
        /// keep a steady order.
        /// </summary>
        private MailItem[] ReadyItems(IEnumerable<MailParcel> parcels) {
            long now = DateTime.UtcNow.Ticks;
            return ReadyMailGroups(parcels, now).Select(group => new MailItem { Prefab = group.Key,
                Amount = group.Sum(item => item.Amount) })
                .OrderBy(item => (int)CategorizeByClass(item.Prefab)).ThenBy(item => item.Prefab).ToArray();
        }
        // The game's item class of the prefab, None when it is not registered.
        private static ItemDrop.ItemData.ItemType CategorizeByClass(string prefab) {
            GameObject item = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
            return drop == null ? ItemDrop.ItemData.ItemType.None : drop.m_itemData.m_shared.m_itemType;
        }
        // One row per prefab across all parcels that have arrived.
        private static IEnumerable<IGrouping<string, MailItem>> ReadyMailGroups(IEnumerable<MailParcel> parcels,
            long now) {
            return parcels.Where(parcel => parcel.Arrives <= now && parcel.Items != null)
                .SelectMany(parcel => parcel.Items)
                .Where(item => item != null && !string.IsNullOrEmpty(item.Prefab) && item.Amount > 0)
                .GroupBy(item => item.Prefab, StringComparer.Ordinal);
        }
        /// <summary>
        /// Remote clients show their snapshot, the host its own saved parcels for the current mail
        /// player.
        /// </summary>
        private MailItem[] VisibleMail() {
            return ReadyItems(RemoteClient ? (IEnumerable<MailParcel>)_remoteMail : PlayerMail(_mailPlayer));
        }
        // Remote snapshots carry each parcel's deadline alongside its items.
        private void WriteMailDeadlines(ZPackage package, long player) {
            MailParcel[] parcels = PlayerMail(player).ToArray();
            package.Write(parcels.Length);
            foreach (MailParcel parcel in parcels) {
                package.Write(parcel.Arrives);
                MailItem[] items = parcel.Items.Where(i => i != null && i.Amount > 0).ToArray();
                Packet.WriteAmounts(package, items.Select(i => i.Prefab).ToArray(),
                    items.Select(i => i.Amount).ToArray());
            }
        }
        private static List<MailParcel> ReadMailDeadlines(ZPackage package) {
            int count = package.ReadInt();
            // A count outside 0 to MaximumParcels throws before anything is allocated.
            if (count < 0 || count > MaximumParcels) throw new InvalidDataException("Invalid mail count");
            var parcels = new List<MailParcel>();
            for (int i = 0; i < count; i++) {
                long arrives = package.ReadLong();
                Packet.ReadAmounts(package, out var names, out var amounts,
                    256, int.MaxValue);
                parcels.Add(new MailParcel { Arrives = arrives,
                    Items = names.Select((name, index) => new MailItem { Prefab = name, Amount = amounts[index] })
                        .ToList() });
            }
            return parcels;
        }
        /// <summary>
        /// Replaces the whole remote snapshot; nothing is merged.
        /// </summary>
        private void ApplyMailSnapshot(IEnumerable<MailParcel> parcels) {
            _remoteMail.Clear();
            _remoteMail.AddRange(parcels);
        }
        // The journal records each offered item and how much of it was stored, so an
        // interrupted collection can be acknowledged on a later retry.
        private string MailRecoveryPath {
            get {
                // One journal per world and player, so a journal is never applied to another
                // account.
                return Path.Combine(WorldStorage.Root, "mail_" + _mailWorld + "_" + _mailPlayer + ".xml");
            }
        }
        private void ResetMailRecovery() {
            _mailRecovery = null; _mailRecoveryLoaded = _mailRecoveryBlocked = false;
            _nextMailRecovery = 0f;
        }
        /// <summary>
        /// A journal that cannot be written blocks recovery, because items must not be stored
        /// without a record of them.
        /// </summary>
        private bool PersistMailRecovery() {
            try {
                XmlFiles.Write(MailRecoveryPath, MailRecoveryXml, _mailRecovery, false);
                return true;
            } catch (Exception error) {
                Log.LogError("Mail recovery journal could not be saved: " + error);
                _mailRecoveryBlocked = true;
                return false;
            }
        }
        /// <summary>
        /// Loads the journal once per account. A journal that exists but is not marked Applied
        /// means storing was interrupted part-way, so recovery is blocked instead of giving the
        /// items again.
        /// </summary>
        private void UpdateMailRecovery() {
            if (_mailWorld == 0 || _mailPlayer == 0 || State == null ||
                (RemoteClient ? _clientWorld != _mailWorld : World.HostUid != _mailWorld)) return;
            if (!_mailRecoveryLoaded) {
                _mailRecoveryLoaded = true;
                try {
                    if (File.Exists(MailRecoveryPath))
                        using (var stream = File.OpenRead(MailRecoveryPath))
                            _mailRecovery = (MailRecovery)MailRecoveryXml.Deserialize(stream);
                    _mailRecoveryBlocked = _mailRecovery != null && !_mailRecovery.Applied;
                } catch (Exception error) {
                    _mailRecoveryBlocked = true;
                    Log.LogError("Mail recovery journal unreadable: " + error);
                }
            }
            // An applied journal is acknowledged again every 5 seconds until CompleteMailReceipt
            // deletes it.
            if (_mailRecoveryBlocked || _mailRecovery == null || !_mailRecovery.Applied ||
                Time.unscaledTime < _nextMailRecovery) return;
            _nextMailRecovery = Time.unscaledTime + 5f;
            AcknowledgeMail();
        }
        /// <summary>
        /// Receives a claim offer from the host. The journal is written with zero delivered before
        /// any item is stored, and written again once storing is done, so a crash leaves a record
        /// in either state.
        /// </summary>
        private void AcceptMailOffer(string id, MailItem[] items) {
            if (!_mailRecoveryLoaded) UpdateMailRecovery();
            if (_mailRecoveryBlocked || !_mailRecoveryLoaded || _mailWorld == 0 || _mailPlayer == 0) return;
            // While a journal exists, other offers are ignored. The same applied offer arriving
            // again only triggers a new acknowledgement.
            if (_mailRecovery != null) {
                if (_mailRecovery.Id == id && _mailRecovery.Applied) AcknowledgeMail();
                return;
            }
            _mailRecovery = new MailRecovery { Id = id, Items = items,
                Delivered = new int[items.Length] };
            if (!PersistMailRecovery()) return;
            try {
                // Each slot records how much actually fit in the inventory, which may be less than
                // offered; those amounts are what the host later removes.
                for (int i = 0; i < items.Length; i++) _mailRecovery.Delivered[i] = StoreMailItem(items[i]);
                _mailRecovery.Applied = true;
                if (!PersistMailRecovery()) return;
                AcknowledgeMail();
            } catch (Exception error) {
                _mailRecoveryBlocked = true;
                Log.LogError("Mail collection interrupted. Reconcile journal " + MailRecoveryPath + ": " + error);
            }
        }
        private static int StoreMailItem(MailItem item) {
            return item == null ? 0 : DeliverItems(Player.m_localPlayer, item.Prefab, item.Amount);
        }
        /// <summary>
        /// Remote clients send the journal's id and delivered amounts as a MailAck request. On the
        /// host the claim is completed directly and, if it succeeds, the receipt is applied.
        /// </summary>
        private void AcknowledgeMail() {
            if (_mailRecovery == null || !_mailRecovery.Applied || _mailRecoveryBlocked) return;
            if (RemoteClient) {
                if (NetworkReady) SendMerchantRequest(Request.MailAck, EconomyState.Types.First(), _mailRecovery.Id, 0,
                    _mailRecovery.Delivered);
                return;
            }
            bool claimed = TryCompleteClaim(_mailPlayer, _mailRecovery.Id, _mailRecovery.Delivered);
            if (claimed) CompleteMailReceipt(_mailRecovery.Id);
        }
        /// <summary>
        /// The journal file is deleted before the receipt is counted. If deletion fails, recovery
        /// is blocked and the receipt is not counted.
        /// </summary>
        private void CompleteMailReceipt(string id) {
            if (_mailRecovery == null || _mailRecovery.Id != id || !_mailRecovery.Applied) return;
            try { File.Delete(MailRecoveryPath); } catch (Exception error) {
                _mailRecoveryBlocked = true; Log.LogError("Mail journal cleanup failed: " + error);
                return;
            }
            // Adds the delivered amounts to the running receipt per prefab. Slots where nothing
            // was stored are skipped.
            for (int i = 0; i < _mailRecovery.Items.Length; i++) {
                int amount = _mailRecovery.Delivered[i];
                if (amount <= 0) continue;
                string prefab = _mailRecovery.Items[i].Prefab;
                _mailReceipt.TryGetValue(prefab, out long total); _mailReceipt[prefab] = total + amount;
            }
            _mailRecovery = null; _mailSelected.Clear();
            _nativeScrollPositions.Remove("accounting_Mail Received");
            // The message appears only when the receipt is still empty, that is, when nothing at
            // all has been delivered for this account.
            _mailMessage = _mailReceipt.Count > 0 ? null : "No selected items could be delivered.";
            _nativeDirty = true;
        }
        /// <summary>
        /// Adds a standard button with heading-coloured captions. Disabled buttons keep the default
        /// look, and pulseCaption adds a pulse towards white on each caption.
        /// </summary>
        private Button AddPrimaryButton(Transform parent, Rect rect, string caption, Action handler,
            bool enabled = true, bool pulseCaption = false) {
            Button button = AddButton(parent, rect, caption, handler, enabled, true, UI.ButtonKind.Normal);
            if (button == null || !enabled) return button;
            foreach (Graphic g in UI.ButtonCaptions(button)) {
                g.color = UI.NativeHeadingColor;
                if (pulseCaption) {
                    NativePulseGraphic pulse = g.gameObject.AddComponent<NativePulseGraphic>();
                    pulse.Target = g;
                    pulse.BaseColor = UI.NativeHeadingColor;
                    pulse.PulseColor = Color.white;
                    pulse.Speed = 0.714285714f;
                }
            }
            return button;
        }
    }
}
