/*
 * Runs the merchant menu's shopping cart and its development (upgrade) panel. For the cart,
 * ReadCart turns the per-listing amounts in _shopAmounts into stock-limited orders and a total.
 * RefreshCartFooter and OpenCartConfirmation use that result, and SetCartConfirmation copies the
 * orders into _cartOrders and opens the Cart dialog. StartCartCheckout then drives
 * AdvanceCartCheckout, which buys one order at a time; a remote client pauses after each order
 * until CartPurchaseComplete or CartPurchaseError arrives with the matching request token. For
 * development, the contribution picker, SubmitMaterialAdjustments and the
 * OpenUpgradeConfirmation/BeginUpgrade pair check a snapshot tier or target against current state
 * before sending a request or persisting locally. BuildDevelopment lays out the panel with the
 * height helpers, which must agree on row sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using NorroLor;

namespace BeltaRa
{
    public partial class Plugin
    {
        /// <summary>
        /// Without the refresh sprite the caption falls back to "↻" for refresh or "Reset"
        /// otherwise; with the sprite the caption is empty and the icon is drawn centred. The hover
        /// label shows the word in both cases.
        /// </summary>
        private Button NativeResetButton(Transform parent, Rect rect, Action reset, bool enabled = true, bool rebuild = true, bool refresh = false)
        {
            Sprite icon = UI.NativeSprite("refresh_icon", ref _refreshSprite);
            string reset_label = refresh ? "Refresh" : "Reset";
            Button button = AddButton(parent, rect, icon == null ? (refresh ? "↻" : reset_label) : "", reset, enabled, rebuild);
            if (button != null && icon != null)
            {
                // The icon is at most 8 units and shrinks when the shorter side minus 20 is
                // smaller. For example, a 40x30 rect gives min(8, 10) = 8, and a 40x24 rect gives
                // 4.
                float size = Mathf.Min(8f, Mathf.Min(rect.width, rect.height) - 20f);
                UI
                    .AddSprite(button.transform, new Rect((rect.width - size) / 2f, (rect.height - size) / 2f, size, size), icon)
                    .color = UI.NativeResetTint;
            }
            if (button != null)
            {
                UI.NativeHoverLabel(button, rect, reset_label);
            }
            return button;
        }
        /// <summary>
        /// Wrapper over ReadCart that keeps the order list and total and drops the item count.
        /// </summary>
        private List<CartOrder> SelectedCart(out long total)
        {
            List<CartOrder> orders = new();
            ReadCart(orders, out _, out total);
            return orders;
        }
        /// <summary>
        /// Walks every eligible listing for the current merchant and tier and keeps only those with
        /// a positive amount in _shopAmounts. Each kept amount is clamped to the stock limit, and
        /// count and total are summed. Without a menu state or a merchant, the outputs stay at
        /// zero.
        /// </summary>
        private void ReadCart(List<CartOrder> orders, out int count, out long total)
        {
            count = 0;
            total = 0;
            if (MenuState == null || string.IsNullOrEmpty(_merchant))
            {
                return;
            }
            int tier = MenuState.Tier(_merchant);
            // The purchase contract is read lazily, at most once per call, and only when some
            // listing actually has an amount selected.
            BountySpec contract = null;
            bool contract_read = false;
            foreach (BuyListing listing in MerchantBuyCatalog.Eligible(_merchant, tier, MenuState))
            {
                if (!_shopAmounts.TryGetValue(listing.Key, out int amount) || amount <= 0)
                {
                    continue;
                }
                if (!contract_read)
                {
                    contract = MenuPurchaseContract(_merchant);
                    contract_read = true;
                }
                // Items that the merchant's purchase contract requests are left out of the cart
                // entirely.
                if (MenuItemRequested(contract, listing.Prefab))
                {
                    continue;
                }
                int price = MerchantBuyCatalog.DiscountedUnitPrice(listing, tier, MenuState);
                // The available stock is passed through StockLimit together with the discounted
                // price; listings that end up at zero or below are dropped.
                int stock = StockLimit(MenuState.AvailableStock(listing.Merchant, listing.Prefab, listing.BaseStock), price);
                if (stock <= 0)
                {
                    continue;
                }
                // An amount above stock is cut to stock. For example, amount 5 with stock 3 at
                // price 40 adds 3 to count and 120 to total. The product is computed in long so
                // large prices do not wrap.
                int quantity = System.Math.Min(amount, stock);
                // checked makes an item count above int.MaxValue throw OverflowException instead
                // of wrapping.
                count = checked(count + quantity);
                total += (long)price * quantity;
                // orders may be null when a caller only needs the count and total, as
                // RefreshCartFooter does.
                orders?.Add(new CartOrder { Listing = listing, Quantity = quantity, UnitPrice = price });
            }
        }
        /// <summary>
        /// True while a local cart run is active, while a reply for a remote purchase is awaited,
        /// or while a mail checkout token is outstanding.
        /// </summary>
        private bool CheckoutBusy => _cartActive || _cartAwaiting || _mailCartToken != 0;
        /// <summary>
        /// Zeroes the amounts of the rows currently shown in _nativeStockRows. It is refused during
        /// checkout, while the Cart dialog is open, or in gallery mode.
        /// </summary>
        private void ResetCartSelection()
        {
            if (CheckoutBusy || _navigation.Has(MenuDialog.Cart) || GalleryActive)
            {
                return;
            }
            foreach (NativeStockRow row in _nativeStockRows)
            {
                _shopAmounts[row.Key] = 0;
            }
            RefreshShopStock(true);
        }
        private void RefreshCartFooter()
        {
            if (_nativeCartButton == null || MenuState == null)
            {
                return;
            }
            ReadCart(null, out int count, out long total);
            int coins = MenuInventoryAmount("Coins");
            // Postage is added only when something is in the cart, so an empty cart leaves the
            // wallet display at the plain coin count.
            if (count > 0)
            {
                total += Postage;
            }
            // Checkout needs items, a positive total that fits in int, and enough coins unless
            // restrictions are removed. For example, 480 in goods plus 30 postage against 500
            // coins gives 510 > 500, so the button is disabled.
            bool available = count > 0 && total > 0 && (MenuRestrictionsRemoved || total <= coins) && total <= int.MaxValue && !CheckoutBusy && !_navigation.Has(MenuDialog.Cart);
            UI.SetNativeButtonState(_nativeCartButton, available);
            UI.SetNativeButtonState(_nativeCartReset, count > 0 && !CheckoutBusy && !_navigation.Has(MenuDialog.Cart));
            // The wallet shows the balance after this purchase, which can go below zero while the
            // cart is unaffordable.
            _nativeWallet?.Set(MenuRestrictionsRemoved ? coins : coins - total);
            if (_navigation.Has(MenuDialog.Cart))
            {
                // While the dialog is open, its confirm button is judged on _cartTotal, the total
                // captured when the dialog opened, not on the total just read.
                RefreshPrimaryConfirm(_nativeCartConfirm, (MenuRestrictionsRemoved || _cartTotal + Postage <= coins) && !CheckoutBusy && CanPayPostage);
            }
            _nativeCartSummary?.Set(MenuRestrictionsRemoved ? 0 : total);
        }
        /// <summary>
        /// Runs a chain of guards before opening the confirmation. It returns silently when busy,
        /// when the dialog is already open, when a remote client's network is not ready, or when
        /// nothing is selected.
        /// </summary>
        private void OpenCartConfirmation()
        {
            if (CheckoutBusy || _navigation.Has(MenuDialog.Cart))
            {
                return;
            }

            if (RemoteClient && !NetworkReady)
            {
                return;
            }
            List<CartOrder> selected = SelectedCart(out long total);
            if (selected.Count == 0)
            {
                return;
            }
            // This total is goods only; it must fit in int before postage is considered.
            if (total <= 0 || total > int.MaxValue)
            {
                BuyFeedback("Cart total is too large.", true);
                return;
            }
            // When coins fall short, the footer is refreshed so the button state matches the
            // shortfall, and nothing opens.
            if (!MenuRestrictionsRemoved && total + Postage > MenuInventoryAmount("Coins"))
            {
                RefreshCartFooter();
                return;
            }

            // Every order is checked with CheckPurchase up front. The first status other than
            // Ready shows its message and aborts, so no dialog opens with an invalid line.
            foreach (CartOrder order in selected)
            {
                PurchaseStatus status = CheckPurchase(order.Listing, order.Quantity, out _);
                if (status != PurchaseStatus.Ready)
                {
                    BuyFeedback(PurchaseMessage(status), true);
                    return;
                }
            }
            GameObject coin_prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Coins");
            ItemDrop coin_drop = coin_prefab == null ? null : coin_prefab.GetComponent<ItemDrop>();
            // With restrictions in force, coin items are counted directly in the local player's
            // inventory by the coin prefab's shared name. This goods-only comparison is a second
            // check, on top of the MenuInventoryAmount check above.
            if (!MenuRestrictionsRemoved)
            {
                if (coin_drop == null ||
                    coin_drop.m_itemData == null ||
                    Player.m_localPlayer == null ||
                    CountLocal(Player.m_localPlayer.GetInventory(), coin_drop.m_itemData.m_shared.m_name) < total)
                {
                    RefreshCartFooter();
                    return;
                }
            }
            SetCartConfirmation(selected, total);
        }
        /// <summary>
        /// Copies the selection into _cartOrders so later changes to the caller's list cannot alter
        /// the checkout. The dialog opens only for a non-empty selection.
        /// </summary>
        private void SetCartConfirmation(List<CartOrder> selected, long total)
        {
            _cartOrders.Clear();
            _cartOrders.AddRange(selected);
            _cartTotal = total;
            _navigation.Set(MenuDialog.Cart, selected.Count > 0);
        }
        /// <summary>
        /// The dialog lists each order's prefab and quantity, plus a coin line of minus _cartTotal
        /// (0 when restrictions are removed). Cancel closes the dialog and confirm calls
        /// StartCartCheckout.
        /// </summary>
        private void BuildNativeCartConfirmation(Transform root)
        {
            bool confirm_available = MenuRestrictionsRemoved || !(_cartTotal + Postage > MenuInventoryAmount("Coins"));
            List<KeyValuePair<string, long>> accounts = _cartOrders.Select(x => new KeyValuePair<string, long>(x.Listing.Prefab, x.Quantity)).ToList();
            accounts.Add(new KeyValuePair<string, long>("Coins", MenuRestrictionsRemoved ? 0 : -_cartTotal));
            _nativeCartConfirm = NativeAccountingConfirmation(
                root,
                "Purchase",
                accounts,
                () => _navigation.Set(MenuDialog.Cart, false),
                StartCartCheckout,
                confirm_available && !CheckoutBusy,
                true);
        }
        /// <summary>
        /// Closes the dialog first, so it is gone even when the funds recheck fails. That recheck
        /// includes postage and guards against coins spent since the dialog opened. Mail mode hands
        /// the whole checkout to StartMailCheckout.
        /// </summary>
        private void StartCartCheckout()
        {
            if (GalleryActive || CheckoutBusy)
            {
                return;
            }
            _navigation.Set(MenuDialog.Cart, false);
            if (_cartOrders.Count == 0 || (!MenuRestrictionsRemoved && _cartTotal + Postage > MenuInventoryAmount("Coins")))
            {
                _nativeDirty = true;
                return;
            }
            if (MailMode)
            {
                StartMailCheckout();
                return;
            }
            // The index and flags are reset before the first AdvanceCartCheckout; otherwise a
            // left-over _cartAwaiting would stall the loop.
            _cartIndex = 0;
            _cartActive = true;
            _cartAwaiting = false;
            AdvanceCartCheckout();
        }
        /// <summary>
        /// Locally each purchase finishes inside the loop: the listing's amount is zeroed and the
        /// index moves on. For example, three local orders loop three times and then report
        /// completion. On a remote client the loop stops after sending one purchase, and
        /// CartPurchaseComplete resumes it.
        /// </summary>
        private void AdvanceCartCheckout()
        {
            while (_cartActive && !_cartAwaiting && _cartIndex < _cartOrders.Count)
            {
                CartOrder order = _cartOrders[_cartIndex];
                // A failed purchase ends the whole run; orders already bought stay bought.
                if (!ExecutePurchase(order.Listing, order.Quantity, order.UnitPrice))
                {
                    StopCartCheckout();
                    return;
                }
                if (RemoteClient)
                {
                    _cartAwaiting = true;
                    // The token is the current _requestSequence, and replies carrying any other
                    // token are ignored.
                    _cartRequestToken = _requestSequence;
                    return;
                }
                _shopAmounts[order.Listing.Key] = 0;
                _cartIndex++;
            }
            // Completion is reported only when the run is still active and every order has been
            // processed, not when it was paused or stopped.
            if (!_cartActive || _cartIndex < _cartOrders.Count)
            {
                return;
            }
            BuyFeedback("Cart purchase complete.", false);
            StopCartCheckout();
        }
        /// <summary>
        /// Handles a remote reply for the awaited order. Replies with a stale or unexpected token
        /// are dropped, and a reply for a different prefab or an undelivered item stops checkout
        /// with an error.
        /// </summary>
        private void CartPurchaseComplete(long token, string prefab, bool delivered)
        {
            if (!_cartAwaiting || token != _cartRequestToken)
            {
                return;
            }
            _cartAwaiting = false;
            if (_cartIndex < _cartOrders.Count)
            {
                CartOrder order = _cartOrders[_cartIndex];
                if (order.Listing.Prefab != prefab)
                {
                    BuyFeedback("Cart response does not match the selected item.", true);
                    StopCartCheckout();
                    return;
                }
                if (!delivered)
                {
                    BuyFeedback("An item could not be delivered. Stop checkout and contact the server admin.", true);
                    StopCartCheckout();
                    return;
                }
                _shopAmounts[order.Listing.Key] = 0;
                _cartIndex++;
            }
            // _cartActive may have been cleared by CancelCart while the request was pending; in
            // that case this reply ends the run through StopCartCheckout.
            if (_cartActive)
            {
                // While a payment journal exists, the next purchase is not sent;
                // _resumeCartAfterRecovery records that the cart should continue later.
                if (_paymentJournal != null)
                {
                    _resumeCartAfterRecovery = true;
                    _nativeDirty = true;
                    return;
                }
                AdvanceCartCheckout();
            }
            else
            {
                StopCartCheckout();
            }
            _nativeDirty = true;
        }
        /// <summary>
        /// Only an error carrying the awaited token stops the cart; other errors are ignored here.
        /// </summary>
        private void CartPurchaseError(long token)
        {
            if (!_cartAwaiting || token != _cartRequestToken)
            {
                return;
            }
            StopCartCheckout();
        }
        /// <summary>
        /// Clears every checkout field, so CheckoutBusy turns false unless a mail token is set.
        /// </summary>
        private void StopCartCheckout()
        {
            _cartActive = false;
            _cartAwaiting = false;
            _cartOrders.Clear();
            _cartIndex = 0;
            _nativeDirty = true;
        }
        /// <summary>
        /// If a remote reply is still pending or a mail checkout is open, the orders and index are
        /// kept so the reply can still be matched. CartPurchaseComplete then sees the inactive run
        /// and clears them.
        /// </summary>
        private void CancelCart()
        {
            _navigation.Set(MenuDialog.Cart, false);
            _cartActive = false;
            if (!_cartAwaiting && _mailCartToken == 0)
            {
                _cartOrders.Clear();
                _cartIndex = 0;
            }
            _nativeDirty = true;
        }
        /// <summary>
        /// Enabled when any row has a positive cap and an amount below it. For example, amounts {5,
        /// 0} with caps {5, 3} is enabled because of the second row.
        /// </summary>
        private static void RefreshContributionAddAll(Button button, int[] amounts, int[] caps)
        {
            bool available = false;
            for (int i = 0; i < amounts.Length; i++)
            {
                available |= caps[i] > 0 && amounts[i] < caps[i];
            }
            UI.SetNativeButtonState(button, available);
        }
        /// <summary>
        /// Builds one contribution row whose slider and stepper both write amounts[index]. The
        /// stored amount is clamped to [min, cap] first, so the row never shows a value outside the
        /// allowed range.
        /// </summary>
        private UI.NativeQuantityStepper NativeContributionRow(Transform rows, int rowIndex, string prefab, string name, int deposited, int required, int min, int cap, int[] amounts, int index, Action changed, Image artwork, bool grand = false)
        {
            amounts[index] = Mathf.Clamp(amounts[index], min, cap);
            Transform row = UI.AddContainer(rows, new Rect(4f, 2 + rowIndex * ContributionStride, ContributionRowWidth, 40f), true).transform;
            UI.AddIcon(row, new Rect(7f, 6f, 28f, 28f), prefab);
            UI.AddText(row, new Rect(47f, 0f, 209f, 40f), name, 17, false, grand ? UI.NativeProgressColor : Color.white, TextAnchor.MiddleLeft);
            // The slider's range reaches the remaining need even when the cap is smaller. For
            // example, deposited 40, required 100 and cap 25 give a range up to 60, bounded at 25.
            int max = Math.Max(cap, Math.Max(0, required - deposited));
            bool adjustable = cap > min;
            // The label shows deposited plus the chosen value, floored at zero. For example, value
            // -10 with 40 deposited reads "30 / 100".
            UI.NativeContributionSlider slider = UI.NativeBoundedSlider(row, new Rect(286f, 8f, 304f, 24f), min, max, cap, amounts[index], deposited >= required && required > 0, value => Math.Max(0, (long)deposited + value).ToString("N0") + " / " + required.ToString("N0"), rows.parent.parent, artwork, GalleryActive);
            // Stepper changes write the shared amounts array, move the slider and then notify
            // changed, so the caller can refresh totals such as the add-all button.
            UI.NativeQuantityStepper stepper = AddStepper(row, new Rect(614f, 6f, 144f, 28f), showStock: false, amounts[index], min, cap, adjustable, value =>
            {
                amounts[index] = value;
                slider.Set(value);
                changed?.Invoke();
            });
            if (!GalleryActive && adjustable)
            {
                // Slider values are rounded and clamped to [min, cap] before reaching the stepper,
                // so dragging into the range above cap cannot store more than cap.
                slider.Slider.onValueChanged.AddListener(value => stepper.Select(Mathf.Clamp(Mathf.RoundToInt(value), min, cap), true));
            }
            slider.Set(amounts[index]);
            return stepper;
        }
        /// <summary>
        /// Does nothing when the interactable state is unchanged, so caption colours are reset only
        /// when the button switches to enabled.
        /// </summary>
        private static void RefreshPrimaryConfirm(Button button, bool available)
        {
            if (button == null || button.interactable == available)
            {
                return;
            }
            UI.SetNativeButtonState(button, available);
            if (available)
            {
                foreach (Graphic caption in UI.ButtonCaptions(button))
                {
                    caption.color = UI.NativeHeadingColor;
                }
            }
        }
        /// <summary>
        /// The flag is inverted: removed restrictions ask Progression not to apply its gate.
        /// </summary>
        internal static int HighestUnlockedTier(bool restrictionsRemoved = false)
        {
            return Progression.HighestUnlockedTier(!restrictionsRemoved);
        }
        private string ConstructionDurationLabel()
        {
            if (MenuRestrictionsRemoved)
            {
                return "Instant";
            }
            int minutes = MenuState.ConstructionMinutes;
            // For example, 1 gives "1 minute", while 0 or 5 give the plural form.
            return minutes + (minutes == 1 ? " minute" : " minutes");
        }
        /// <summary>
        /// Captures the merchant's level as _pickerTier and loads the adjustment items for that
        /// level. A fresh zeroed amounts array is created for them, so selections never carry over
        /// between openings.
        /// </summary>
        private void OpenContributionPicker()
        {
            if (MenuState == null || Player.m_localPlayer == null)
            {
                return;
            }
            MerchantState merchant = MenuState.FindMerchant(_merchant);
            _pickerTier = merchant.Level;
            _navigation.Set(MenuDialog.Contributions, true);
            _pickerItems = MerchantUpgradeCatalog.AdjustmentItems(MenuState, merchant, Player.m_localPlayer.GetPlayerID(), merchant.Level, MenuRestrictionsRemoved);
            _selectedUpgradeAmounts = new int[_pickerItems.Length];
        }
        /// <summary>
        /// The remaining need is capped by what the player holds unless restrictions are removed.
        /// For example, 50 needed with 20 in inventory gives 20.
        /// </summary>
        private int UpgradeAmountLimit(MerchantState merchant, int i)
        {
            string prefab = _pickerItems[i].Prefab;
            int required = MerchantUpgradeCatalog.RemainingAmount(MenuState, merchant, prefab);
            return MenuRestrictionsRemoved ? required : Math.Min(required, MenuInventoryAmount(prefab));
        }
        private int UpgradeWithdrawalLimit(MerchantState merchant, int i)
        {
            return MenuState.AvailableContribution(merchant, Player.m_localPlayer.GetPlayerID(), _pickerItems[i].Prefab, MenuRestrictionsRemoved);
        }
        /// <summary>
        /// Sends or applies the picker's adjustments against authoritative State, re-validated
        /// against the tier captured when the picker opened. A remote client only sends the
        /// request; a server takes payment, persists, and delivers refunds.
        /// </summary>
        private void SubmitMaterialAdjustments()
        {
            if (GalleryActive)
            {
                return;
            }
            if (State == null || Player.m_localPlayer == null || ZNet.instance == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            MerchantState merchant = State.FindMerchant(_merchant);
            string[] names = _pickerItems.Select(x => x.Prefab).ToArray();
            // A copy is validated and used, so edits to the selection after this point cannot
            // change what is checked, paid or sent.
            int[] amounts = (int[])_selectedUpgradeAmounts.Clone();
            if (!UpgradeContributions.Validate(State, merchant, player.GetPlayerID(), _pickerTier, names, amounts, RestrictionsRemoved))
            {
                _tradeMessage = "Contribution records changed. Reopen the materials menu.";
                return;
            }
            if (RemoteClient)
            {
                // Item names travel as one '|'-joined string, in the same order as the amounts
                // array.
                SendMerchantRequest(Request.AdjustUpgrade, _merchant, string.Join("|", names), _pickerTier, amounts);
                _tradeMessage = "Submitting materials...";
                return;
            }
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            // Only positive entries are charged. For example, names {A, B, C} with amounts {5, -3,
            // 0} charge just A×5.
            string[] deposit_names = names.Where((_, i) => amounts[i] > 0).ToArray();
            int[] deposit_amounts = amounts.Where(n => n > 0).ToArray();
            if (!RestrictionsRemoved)
            {
                PaymentResult payment = TakePayment(deposit_names, deposit_amounts);
                _tradeMessage = PaymentMessage(payment);
                if (payment != PaymentResult.Paid)
                {
                    return;
                }
            }
            int[] refunds = null;
            // If saving fails after payment, the payment is returned; with restrictions removed
            // nothing was taken, so only the rejection message is set.
            if (!TryPersist(() => refunds = UpgradeContributions.Apply(State, merchant, player.GetPlayerID(), names, amounts, RestrictionsRemoved)))
            {
                _tradeMessage = RestrictionsRemoved ? SaveRejected : ReturnPayment(deposit_names, deposit_amounts);
                return;
            }
            // refunds lines up with names, one amount per item, and each is delivered to the
            // player as a reward item.
            DeliverTransactionRewards(player, names.Select((name, i) => new RewardItemSpec { Prefab = name, Amount = refunds[i] }), "WITHDRAWAL DELIVERY FAILURE: {0}");
            _tradeMessage = null;
        }
        private void OpenUpgradeConfirmation()
        {
            if (MenuState == null)
            {
                return;
            }
            MerchantState merchant = MenuState.FindMerchant(_merchant);
            if (merchant.Level >= Progression.MaximumTier || merchant.ConstructionEndsUtcTicks > 0)
            {
                return;
            }
            // The target is fixed now, so BeginUpgrade can detect a level change while the dialog
            // was open.
            _confirmedUpgradeTarget = merchant.Level + 1;
            _navigation.Set(MenuDialog.Upgrade, true);
        }
        /// <summary>
        /// True only when the stored target is a valid tier, is exactly one above the current
        /// level, and no construction is under way.
        /// </summary>
        private bool UpgradeConfirmationCurrent(MerchantState merchant)
        {
            return merchant != null &&
                _confirmedUpgradeTarget >= 2 &&
                _confirmedUpgradeTarget <= Progression.MaximumTier &&
                merchant.Level + 1 == _confirmedUpgradeTarget &&
                merchant.ConstructionEndsUtcTicks == 0;
        }
        private void BeginUpgrade()
        {
            if (GalleryActive)
            {
                return;
            }
            // The dialog closes before any check, so it does not stay open after a failed or stale
            // attempt.
            _navigation.Set(MenuDialog.Upgrade, false);
            if (State == null || ZNet.instance == null)
            {
                return;
            }
            MerchantState merchant = State.FindMerchant(_merchant);
            if (!UpgradeConfirmationCurrent(merchant))
            {
                _tradeMessage = "Merchant development changed. Review the current upgrade.";
                _nativeDirty = true;
                return;
            }
            if (RemoteClient)
            {
                SendMerchantRequest(Request.Upgrade, _merchant, "", _confirmedUpgradeTarget);
                return;
            }
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            // A locked tier sets a message naming its gate, while missing materials return without
            // a message.
            if (merchant.Level + 1 > HighestUnlockedTier(RestrictionsRemoved))
            {
                _tradeMessage = "Upgrade locked: requires " + Progression.GateLabel(merchant.Level + 1);
                return;
            }
            if (!MerchantUpgradeCatalog.HasRequiredMaterials(State, merchant))
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // Without a local player the upgrade is recorded with player id 0 and a null name.
            bool saved = TryPersist(() => State.StartUpgrade(merchant, _confirmedUpgradeTarget, player == null ? 0L : player.GetPlayerID(), player == null ? null : player.GetPlayerName(), RestrictionsRemoved, BuildMinutes.Value, DateTime.UtcNow.Ticks));
            _tradeMessage = saved ? null : SaveRejected;
            _nativeDirty = true;
        }
        /// <summary>
        /// Gives the elapsed share of construction, clamped to [0, 1]. For example, start 0, end
        /// 1000 and now 250 give 0.25; a zero or negative duration gives 1.
        /// </summary>
        private float ConstructionFraction(MerchantState merchant)
        {
            long start = merchant.ConstructionStartedUtcTicks;
            long duration = merchant.ConstructionEndsUtcTicks - start;
            return duration <= 0 ? 1f : Mathf.Clamp01((float)((double)(DateTime.UtcNow.Ticks - start) / duration));
        }
        private string ConstructionProgressLabel(MerchantState merchant)
        {
            return ShortRemaining(merchant.ConstructionEndsUtcTicks - DateTime.UtcNow.Ticks) + " remaining";
        }
        /// <summary>
        /// One row per resource plus the gate row, at 36 each plus 4, capped at 274. For example, 3
        /// resources give 148, and 8 would give 328, which is capped at 274 and scrolls.
        /// </summary>
        private static float DevelopmentRequirementsHeight(int tier)
        {
            return Mathf.Min(274, (MerchantUpgradeCatalog.ForLevel(tier).Length + 1) * 36 + 4);
        }
        private static float DevelopmentUnlockY(int tier, bool building)
        {
            // While building, the benefit rows sit at a fixed 132; otherwise they follow the
            // requirement list, a gap, the footer buttons and padding.
            return building
                ? 132f
                : DevelopmentRowsY + DevelopmentRequirementsHeight(tier) + 8f + ShopFooterHeight + 24f;
        }
        /// <summary>
        /// Must match the layout in BuildDevelopment. The maximum tier uses a fixed 262, and other
        /// tiers add a taller 68 block when the next tier brings grand bounties or a discount, plus
        /// one extra row for the thriving economy.
        /// </summary>
        private float DevelopmentFrameHeight(MerchantState merchant)
        {
            int tier = Mathf.Clamp(merchant.Level, 1, 7);
            if (tier == Progression.MaximumTier)
            {
                return 262f;
            }
            bool building = merchant.ConstructionEndsUtcTicks > 0;
            int target = tier + 1;
            return DevelopmentUnlockY(tier, building) +
                (building ? 0f : DevelopmentRowsY) +
                (Tuning.Progression.HasGrandBounties(target) || Tuning.Progression.PurchaseDiscount(target) > 0 ? 68f : 32f) +
                12f +
                (Tuning.Progression.HasThrivingEconomy(target) ? ShopRowHeight : 0f);
        }
        /// <summary>
        /// True only when the feature is off at the current tier and on at the target, which marks
        /// it "Unlocked" in the panel.
        /// </summary>
        private static bool UnlocksGrandBounties(int tier, int target)
        {
            return !Tuning.Progression.HasGrandBounties(tier) && Tuning.Progression.HasGrandBounties(target);
        }
        private static bool UnlocksThrivingEconomy(int tier, int target)
        {
            return !Tuning.Progression.HasThrivingEconomy(tier) && Tuning.Progression.HasThrivingEconomy(target);
        }
        private static bool UnlocksMailOrders(int tier, int target)
        {
            return !Tuning.Progression.HasRemoteTrading(tier) && Tuning.Progression.HasRemoteTrading(target);
        }
        private string ThrivingEconomyDescription => MenuState?.MarketTuning?.Enabled == false
            ? "Dynamic economy disabled by server configuration."
            : "Prices and quantities adapt to player supply and demand.";
        /// <summary>
        /// Two layouts share this method. The maximum tier shows a narrow panel with six fixed
        /// benefit rows, while other tiers show the heading, tier markers, requirements or
        /// construction progress, and then the benefit rows.
        /// </summary>
        private void BuildDevelopment(Transform root, MerchantState merchant)
        {
            int tier = Mathf.Clamp(merchant.Level, 1, 7);
            bool maximum = tier == Progression.MaximumTier;
            bool building = !maximum && merchant.ConstructionEndsUtcTicks > 0;
            int target = maximum ? tier : tier + 1;
            float width = maximum ? 450f : 694f;
            // The panel is centred in an 860-wide area.
            Rect rect = new Rect((860f - width) / 2f, maximum ? 57f : 78f, width, DevelopmentFrameHeight(merchant));
            Transform panel = UI.AddContainer(root, rect, false).transform;
            if (!maximum)
            {
                UI.AddText(panel, new Rect(15f, 5f, 163f, 34f), "Development", 24, true, UI.NativeHeadingColor, TextAnchor.MiddleLeft);
                UI.AddText(panel, new Rect(185f, 5f, 36f, 34f), ToRoman(tier), 24, true, UI.NativeHeadingColor, TextAnchor.MiddleCenter);
                UI.AddText(panel, new Rect(224f, 5f, 30f, 34f), "→", 22, false, UI.NativeHeadingColor, TextAnchor.MiddleCenter);
                UI.AddText(panel, new Rect(257f, 5f, 42f, 34f), ToRoman(target), 24, true, UI.NativeHeadingColor, TextAnchor.MiddleCenter);
            }
            Text progress_text = UI.AddText(panel, new Rect(width - 364f, maximum ? 22 : 29, 348f, 15f), "", 13, false, UI.NativeSecondaryText, TextAnchor.MiddleRight);
            if (!maximum)
            {
                for (int progression_tier = 1; progression_tier <= Progression.MaximumTier; progression_tier++)
                {
                    // Seven markers at most, spaced 33 apart, right-aligned in the heading.
                    NativeTierMarker(panel, new Rect(width - 246f + (progression_tier - 1) * 33, 11.5f, 21f, 21f), progression_tier, tier, progress_text);
                }
            }

            int unique = BountyCatalog.CommodityCount(_merchant, tier);
            int target_unique = BountyCatalog.CommodityCount(_merchant, target);
            int target_discount = Tuning.Progression.PurchaseDiscount(target);
            if (maximum)
            {
                for (int progression_tier = 1; progression_tier <= Progression.MaximumTier; progression_tier++)
                {
                    NativeTierMarker(panel, new Rect((width - 219f) / 2f + (progression_tier - 1) * 33f, 1.5f, 21f, 21f), progression_tier, tier, progress_text, false);
                }
                AddBenefitRow(panel, 15f, 38f, 420f, "Bounty Tier", ToRoman(tier));
                AddBenefitRow(panel, 15f, 74f, 420f, "Unique Commodities", unique.ToString("N0"));
                // At the maximum tier, target equals tier, so this is the current discount.
                AddBenefitRow(panel, 15f, 110f, 420f, "Purchase Discount", target_discount + "%");
                AddBenefitRow(panel, 15f, 146f, 420f, "Grand Bounties", "", GrandBountiesDescription);
                AddBenefitRow(panel, 15f, 182f, 420f, "Thriving Economy", "", ThrivingEconomyDescription);
                AddBenefitRow(panel, 15f, 218f, 420f, MailOrderLabel, "", MailOrdersDescription);
                return;
            }

            float unlock_y = DevelopmentUnlockY(tier, building);
            UI.AddOutlinedPanel(panel, new Rect(0f, 0f, width, rect.height));

            if (building)
            {
                Rect progress_rect = new Rect(15f, 64f, 664f, ShopFooterHeight);
                _nativeConstructionProgress = UI.NativeProgress(panel, progress_rect, ConstructionFraction(merchant), ConstructionProgressLabel(merchant));
            }
            else
            {
                bool materials = true;
                bool locked = target > MenuHighestUnlockedTier();
                float progress = 0;
                MerchantUpgradeResource[] resources = MerchantUpgradeCatalog.ForLevel(tier);
                // Coins are listed first; OrderBy is stable, so the other resources keep catalog
                // order.
                int[] order = Enumerable.OrderBy(Enumerable.Range(0, resources.Length), i => resources[i].Prefab == "Coins" ? 0 : 1).ToArray();
                float height = DevelopmentRequirementsHeight(tier);
                // The scroll content uses the uncapped row height, so it scrolls once the list
                // passes the 274 cap.
                Transform requirements_root = AddScroll(
                    panel,
                    new Rect(11f, DevelopmentRowsY, 671f, height),
                    (order.Length + 1) * 36 + 4,
                    "upgrade_" + _merchant,
                    false,
                    ScrollStyle.Default);
                // The gate row takes the first slot, which is why resource rows start at y 38.
                NativeGate(
                    requirements_root,
                    new Rect(4f, 2f, 653f, 32f),
                    Progression.GateLabel(target).Replace("defeating ", "Defeat "),
                    !locked,
                    Progression.GateTrophy(target));
                for (int row_index = 0; row_index < order.Length; row_index++)
                {
                    int resource_index = order[row_index];
                    int required = resources[resource_index].Amount;
                    int deposited = MenuState.Contributed(merchant, resources[resource_index].Prefab);
                    // Every resource must be fully met before the Upgrade button appears.
                    materials &= deposited >= required;
                    // Each resource adds its own filled share, and a zero requirement counts as
                    // full. For example, 50/100 and 30/30 give (0.5 + 1) / 2 = 0.75.
                    progress += required <= 0 ? 1 : Mathf.Clamp01((float)deposited / required);
                    AddItemRow(
                        requirements_root,
                        new Rect(4f, 38 + row_index * 36, 653f, 32f),
                        resources[resource_index].Prefab,
                        resources[resource_index].Name,
                        NativeRequirementQuantity(deposited, required),
                        deposited >= required,
                        7f,
                        9f,
                        false);
                }
                progress = resources.Length == 0 ? 1 : progress / resources.Length;
                float footer_y = DevelopmentRowsY + height + 8f;
                bool player_available = Player.m_localPlayer != null;
                AddButton(panel, new Rect(15f, footer_y, 327f, ShopFooterHeight), "Adjust Contributions", OpenContributionPicker, player_available, rebuild: true, UI.ButtonKind.Normal);
                if (materials)
                {
                    // Shown once all materials are in, but disabled while the target tier's gate
                    // is locked.
                    AddPrimaryButton(panel, new Rect(350f, footer_y, 329f, ShopFooterHeight), "Upgrade", OpenUpgradeConfirmation, player_available && !locked);
                }
                else
                {
                    NativeProgressFooter(panel, new Rect(350f, footer_y, 329f, ShopFooterHeight), progress);
                }
            }
            // When not building, the rows are raised by 4 units.
            float benefits_y = building ? unlock_y : unlock_y - 4f;
            AddBenefitRow(panel, 15f, benefits_y, 327f, "Unique Commodities", unique.ToString("N0") + "  →  " + target_unique.ToString("N0"));
            AddBenefitRow(panel, 350f, benefits_y, 329f, "Bounty Tier", ToRoman(tier) + "  →  " + ToRoman(target));
            float discount_y = benefits_y + ShopRowHeight;
            if (target_discount > 0)
            {
                AddBenefitRow(panel, 15f, discount_y, 327f, "Purchase Discount", Tuning.Progression.PurchaseDiscount(tier) + "%  →  " + target_discount + "%");
            }
            if (Tuning.Progression.HasGrandBounties(target))
            {
                AddBenefitRow(panel, 350f, discount_y, 329f, "Grand Bounties", UnlocksGrandBounties(tier, target) ? "Unlocked" : "", GrandBountiesDescription);
            }
            if (Tuning.Progression.HasThrivingEconomy(target))
            {
                discount_y += ShopRowHeight;
                // The economy row shares its line with mail orders when both apply; otherwise it
                // is centred in the panel.
                bool split_row = Tuning.Progression.HasRemoteTrading(target);
                float economy_width = split_row ? 327f : 329f;
                float economy_x = split_row ? 15f : (width - economy_width) / 2f;
                AddBenefitRow(panel, economy_x, discount_y, economy_width, "Thriving Economy", UnlocksThrivingEconomy(tier, target) ? "Unlocked" : "", ThrivingEconomyDescription);
                if (split_row)
                {
                    AddBenefitRow(panel, 350f, discount_y, 329f, MailOrderLabel, UnlocksMailOrders(tier, target) ? "Unlocked" : "", MailOrdersDescription);
                }
            }
        }
    }
}
