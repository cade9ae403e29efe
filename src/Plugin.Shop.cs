/*
 * Builds and keeps current the merchant trading page of a uGUI window placed under Jotunn's custom
 * GUI front. The page has a bounty card with requirement and reward lists, and a shop card with
 * buyable listings and a cart. Each RefreshNativeMenu call is the driver: it creates or shows the
 * root, checks the state revision, and rebuilds the whole window when _nativeDirty is set or the
 * page or dialog changed. Otherwise it refreshes only the shop rows in place through
 * RefreshShopStock, and updates timer texts at most every 0.35 s. BuildShopRow records every row
 * in _nativeStockRows for later refreshes. ResetNativeMenu destroys the objects and clears every
 * cached reference.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BeltaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lays out the bounty card on the left and the shop card on the right of root, then fills
        /// in the shop rows' real stock, prices and cart totals through RefreshShopStock. Fields
        /// such as _nativeCommissionTimer, _nativeRefreshTimer, _nativeWallet and _nativeCartButton
        /// are set here so later refreshes can update them without a rebuild.
        /// </summary>
        private void BuildTrading(Transform root, MerchantState merchant)
        {
            // Outside gallery mode, player commission assignments are ensured before the cooldown
            // and contract below are read.
            if (!GalleryActive)
                EnsurePlayerCommissionAssignments();
            Transform commissionCard = NorroLor.UI.AddOutlinedPanel(root, new Rect(17f, 78f, 344f, 549f)).transform;
            Transform shopCard = NorroLor.UI.AddContainer(root, new Rect(373f, 78f, 470f, 549f), false).transform;
            // A separate outlined panel is drawn on exactly the shop container's rect.
            NorroLor.UI.AddOutlinedPanel(root, new Rect(373f, 78f, 470f, 549f));
            long playerId = Player.m_localPlayer.GetPlayerID();
            // Remaining cooldown in ticks for this merchant and player; a positive value means the
            // next bounty is still pending.
            long commissionCooldown = MenuState.CooldownRemainingTicks(_merchant, playerId, DateTime.UtcNow.Ticks, ContractCooldownMinutes.Value);
            // The contract is reselected only while the settlement dialog is closed, so the bounty
            // being settled cannot change under an open settlement.
            if (!_navigation.Has(MenuDialog.Settlement))
                _contract = MenuContract();
            BountySpec contract = _contract;
            // A bounty is shown when the cooldown has elapsed or restrictions are removed, and
            // only if the contract and its item list exist. The heading then reads "Grand Bounty"
            // or "Bounty", else "Bounties".
            bool hasCommission = commissionCooldown <= 0 || MenuRestrictionsRemoved;
            hasCommission &= contract != null && contract.Items != null;
            NorroLor.UI.AddText(commissionCard, new Rect(13f, 5f, 308f, 34f), hasCommission ? (contract.Grand ? "Grand Bounty" : "Bounty") : "Bounties", 26, true, NorroLor.UI.NativeHeadingColor, TextAnchor.MiddleLeft);
            // The viewed flag is set once per assignment, and only when the assignment matches the
            // displayed contract. A remote client asks the host, while the host marks it itself
            // and saves only when MarkMarketViewed reports a change.
            if (hasCommission && !GalleryActive && !MenuRestrictionsRemoved)
            {
                AssignedContract viewedAssignment = CurrentAssignment();
                if (viewedAssignment != null && !viewedAssignment.MarketViewed && viewedAssignment.ContractId == contract.Id)
                {
                    if (RemoteClient)
                        SendMerchantRequest(Request.ViewBounty, _merchant, contract.Id, 0, null);
                    else if (State.MarkMarketViewed(_merchant, playerId, contract.Id, DateTime.UtcNow.Ticks))
                        Save();
                }
            }
            // The timer text is kept in a field so RefreshTimedControls can count it down without
            // a rebuild.
            if (commissionCooldown > 0 && !MenuRestrictionsRemoved)
            {
                NorroLor.UI.AddText(commissionCard, new Rect(18f, 112f, 308f, 42f), "Next bounty pending", 21, true, null, TextAnchor.MiddleLeft);
                _nativeCommissionTimer = NorroLor.UI.AddText(commissionCard, new Rect(18f, 165f, 308f, 35f), FormatCooldown(commissionCooldown), 24, true, null, TextAnchor.MiddleLeft);
            }
            else if (!hasCommission)
            {
                NorroLor.UI.AddText(commissionCard, new Rect(18f, 102f, 308f, 55f), "No bounty available.", 19, false, null, TextAnchor.MiddleLeft);
            }
            else
            {
                int uniqueCount = contract.Items.Length;
                // Rewards that are null or have no positive amount are dropped before sizing and
                // drawing.
                RewardItemSpec[] rewardItems = contract.RewardItems == null ? Array.Empty<RewardItemSpec>() : contract.RewardItems.Where(delegate(RewardItemSpec x) { return x != null && x.Amount > 0; }).ToArray();
                float viewportHeight = 336f, footerTop = ShopFooterY;
                // One row more than the reward items, because the coins row always comes first.
                float rewardReserve = (rewardItems.Length + 1) * ShopRowHeight + 4f;
                float requirementContent = uniqueCount * ShopRowHeight + 4f;
                float commissionTop = 63f;
                // The requirement list is capped so at least min(rewardReserve, 76) of the 336
                // viewport stays for rewards, and rewards get the rest up to their reserve.
                // Example: requirementContent 500 and rewardReserve 120 give requirementHeight
                // min(500, 260) = 260 and rewardHeight min(120, 76) = 76.
                float requirementHeight = Mathf.Min(requirementContent, viewportHeight - Mathf.Min(rewardReserve, 76f));
                float rewardHeight = Mathf.Min(rewardReserve, viewportHeight - requirementHeight);
                Transform commissionRows = AddScroll(commissionCard, new Rect(11f, commissionTop, 318f, requirementHeight), requirementContent, "commission_" + _merchant, false, ScrollStyle.Default);
                AssignedContract activeAssignment = MenuAssignment();
                // complete starts true, and any null item or any under-deposited item clears it.
                int requiredTotal = 0, depositedRequired = 0; bool complete = true;
                for (int i = 0; i < uniqueCount; i++)
                {
                    BountyItem item = contract.Items[i];
                    // A null item leaves its row slot empty, because later rows keep their index
                    // i, and it blocks completion.
                    if (item == null)
                    {
                        complete = false;
                        continue;
                    }
                    // With no active assignment every item counts as zero deposited.
                    int deposited = activeAssignment?.Deposited(item.Prefab) ?? 0;
                    complete &= deposited >= item.Amount;
                    requiredTotal += item.Amount;
                    // Each item's deposit is capped at its required amount, so surplus on one item
                    // cannot raise progress. Example: amounts 10 and 20 with deposits 15 and 5
                    // give 10 + 5 = 15 of 30, a fraction of 0.5.
                    depositedRequired += Math.Min(deposited, item.Amount);
                    // For a grand contract the preferred prefab shows a raw "deposited / amount"
                    // count and is highlighted, while other items use NativeRequirementQuantity.
                    AddItemRow(commissionRows, new Rect(4f, 2f + ShopRowHeight * i, 301f, 32f), item.Prefab, ItemLabel(item.Prefab), contract.Grand && item.Prefab == contract.PreferredPrefab ? deposited.ToString("N0") + " / " + item.Amount.ToString("N0") : NativeRequirementQuantity(deposited, item.Amount), deposited >= item.Amount, 7f, 9f, contract.Grand && item.Prefab == contract.PreferredPrefab);
                }
                // The contributions button sits 8 units below the requirement list, so its
                // position follows the list's capped height.
                float footerButtonTop = commissionTop + requirementHeight + 8f;
                // The button is plain once complete and primary-styled while deposits are still
                // needed. Either way it is disabled while a deposit token is pending or settlement
                // is busy.
                if (complete)
                    AddButton(commissionCard, new Rect(15f, footerButtonTop, 314f, ShopFooterHeight), "Adjust Contributions", OpenCommissionContributionPicker, _commissionDepositToken == 0 && !SettlementBusy);
                else
                    AddPrimaryButton(commissionCard, new Rect(15f, footerButtonTop, 314f, ShopFooterHeight), "Adjust Contributions", OpenCommissionContributionPicker, _commissionDepositToken == 0 && !SettlementBusy, false);
                // The rewards header follows the contributions button, and the reward rows start
                // 30 units below the header.
                float rewardHeaderTop = footerButtonTop + ShopFooterHeight + 8f, rewardRowsTop = rewardHeaderTop + 30f;
                NorroLor.UI.AddText(commissionCard, new Rect(15f, rewardHeaderTop, 308f, 30f), "Rewards", 24, true, NorroLor.UI.NativeHeadingColor, TextAnchor.MiddleLeft);
                Transform rewardRows = AddScroll(commissionCard, new Rect(11f, rewardRowsTop, 318f, rewardHeight), rewardReserve, "rewards_" + _merchant, false, ScrollStyle.Default);
                // The coins row is at y = 2, and item rewards start at y = 38 below it.
                AddItemRow(rewardRows, new Rect(4f, 2f, 301f, 32f), "Coins", "Coins", contract.RewardCoins.ToString("N0"), false, 7f, 9f, false);
                for (int i = 0; i < rewardItems.Length; i++)
                {
                    RewardItemSpec reward = rewardItems[i];
                    AddItemRow(rewardRows, new Rect(4f, 38f + i * ShopRowHeight, 301f, 32f), reward.Prefab, ItemLabel(reward.Prefab), reward.Amount.ToString("N0"), false, 7f, 9f, false);
                }
                // With nothing required the fraction is 0, which avoids a division by zero.
                float fraction = requiredTotal <= 0 ? 0f : (float)depositedRequired / requiredTotal;
                // The settle button sits at the fixed footer position and needs no pending deposit
                // and a ready CheckTrade. An incomplete bounty shows a progress bar there instead.
                if (complete)
                    AddPrimaryButton(commissionCard, new Rect(15f, footerTop, 314f, ShopFooterHeight), "Settle Bounty", OpenTradeConfirmation, _commissionDepositToken == 0 && CheckTrade().Ready, !_navigation.Has(MenuDialog.Settlement) && !TradeSubmitted);
                else
                    NativeProgressFooter(commissionCard, new Rect(15f, footerTop, 314f, ShopFooterHeight), fraction);
            }

            // The discount percentage comes from the merchant level and appears in the heading
            // only when positive.
            int discount = Tuning.Progression.PurchaseDiscount(merchant.Level);
            NorroLor.UI.AddText(shopCard, new Rect(12f, 5f, 320f, 34f), discount > 0 ? "Buy Materials (" + discount + "% discount)" : "Buy Materials", 23, true, NorroLor.UI.NativeHeadingColor, TextAnchor.MiddleLeft);
            // Clamped to zero so an overdue refresh shows no negative time.
            long refreshRemaining = Math.Max(0L, MenuState.NextGlobalOfferRefreshUtcTicks - DateTime.UtcNow.Ticks);
            _nativeRefreshTimer = NorroLor.UI.AddText(shopCard, new Rect(12f, 40f, 242f, 27f), "Refresh in " + ShortRemaining(refreshRemaining), 15, false, null, TextAnchor.MiddleLeft);
            float shopRight = 302f;
            _nativeWallet = AddCoins(shopCard, new Rect(shopRight, 34f, 146f, 33f), MenuInventoryAmount("Coins"), CoinAmountLayout.Wallet);
            // The cart reset button is placed 10 units left of the wallet and is 31 units wide.
            _nativeCartReset = NativeResetButton(shopCard, new Rect(shopRight - 10f - 31f, 35f, 31f, 31f), ResetCartSelection, false, false, false);

            // Content height is one row pitch per eligible listing plus 4 units of padding.
            BuyListing[] listings = MerchantBuyCatalog.Eligible(_merchant, merchant.Level, MenuState).ToArray();
            Transform shopRows = AddScroll(shopCard, new Rect(8f, 72f, 454f, ShopViewportHeight), listings.Length * ShopRowPitch + 4f, "shop_" + _merchant, false, ScrollStyle.Shop);
            for (int shopRowIndex = 0; shopRowIndex < listings.Length; shopRowIndex++)
                BuildShopRow(shopRows, shopCard, listings[shopRowIndex], shopRowIndex);
            // The cart summary starts at 0 and the Buy button disabled, and RefreshShopStock below
            // sets their real state.
            _nativeCartSummary = AddCoins(shopCard, new Rect(20f, 501f, 198f, 37f), 0, CoinAmountLayout.Total);
            _nativeCartButton = AddButton(shopCard, new Rect(244f, ShopFooterY, ShopFooterWidth, ShopFooterHeight), "Buy", OpenCartConfirmation, false, true, NorroLor.UI.ButtonKind.Normal);
            RefreshShopStock();
        }

        // The highest tier whose progression gate is open.
        private int UnlockedListingTier() => MenuHighestUnlockedTier();

        /// <summary>
        /// Returns how many units of a listing can be bought. The result is 0 when state or listing
        /// is missing, when the merchant's purchase contract already requests the item, or when the
        /// listing is locked at the merchant's tier. Otherwise available stock is passed through
        /// StockLimit.
        /// </summary>
        private int BuyLimit(BuyListing listing)
        {
            if (MenuState == null || listing == null || MenuItemRequested(MenuPurchaseContract(listing.Merchant), listing.Prefab))
                return 0;
            int tier = MenuState.Tier(listing.Merchant);
            if (!MerchantBuyCatalog.IsUnlocked(listing, tier, MenuState))
                return 0;
            int unit = MerchantBuyCatalog.DiscountedUnitPrice(listing, tier, MenuState);
            return StockLimit(MenuState.AvailableStock(listing.Merchant, listing.Prefab, listing.BaseStock), unit);
        }

        /// <summary>
        /// Caps a purchasable amount at 10000 and at int.MaxValue / unit, so amount times unit
        /// price cannot overflow an int. Units below 1 count as 1, and negative stock gives 0.
        /// Example: stock 50000 at unit 300000 gives min(10000, 7158) = 7158.
        /// </summary>
        private static int StockLimit(int stock, int unit)
        {
            return Math.Max(0, Math.Min(Math.Min(stock, 10000), int.MaxValue / Math.Max(1, unit)));
        }

        /// <summary>
        /// Updates existing shop rows in place instead of rebuilding them: order, dimming, labels,
        /// prices and stepper ranges. forceText is passed through to the steppers.
        /// </summary>
        private void RefreshShopStock(bool forceText = false)
        {
            if (MenuState == null || IsDevelopment || IsLeaderboard)
                return;
            // Without rows only the cart footer needs updating.
            if (_nativeStockRows.Count == 0)
            {
                RefreshCartFooter();
                return;
            }
            // Every row is taken to belong to the first row's merchant, so tier and purchase
            // contract are read once.
            string merchant = _nativeStockRows[0].Listing.Merchant;
            int tier = MenuState.Tier(merchant);
            BountySpec contract = MenuPurchaseContract(merchant);
            int visibleRow = 0;
            // Each row is classified first: it is blocked when there is no local player or the
            // listing is not available to this player, and blocked rows get zero stock. Rows then
            // sort as in stock, then sold out, then blocked; OrderBy is stable, so catalog order
            // holds within each group.
            foreach (var ordered in _nativeStockRows.Select(delegate(NativeStockRow candidate)
            {
                bool unavailable = Player.m_localPlayer == null || !MenuState.IsListingAvailableTo(candidate.Listing, tier, Player.m_localPlayer.GetPlayerID(), contract, UnlockedListingTier());
                int stock = unavailable ? 0 : MenuState.AvailableStock(candidate.Listing.Merchant, candidate.Listing.Prefab, candidate.Listing.BaseStock);
                return new { Row = candidate, Blocked = unavailable, Stock = stock };
            }).OrderBy(entry => entry.Blocked ? 2 : entry.Stock <= 0 ? 1 : 0))
            {
                NativeStockRow row = ordered.Row;
                if (row.Container == null)
                    continue;
                // Rows are repositioned in sorted order, and rows without a container use no slot.
                NorroLor.UI.SetRect(row.Container, new Rect(4f, 4f + visibleRow++ * ShopRowPitch, ShopRowWidth, ShopRowHeight));
                bool unavailable = ordered.Blocked;
                int stock = ordered.Stock;
                // Sold out means available but with no stock left, and both sold-out and blocked
                // rows are drawn as inactive.
                bool sold = !unavailable && stock <= 0;
                bool inactive = unavailable || sold;
                // Price, stepper and "Sold out" are children of Details, so hiding Details for a
                // blocked row hides them all, while the unavailable label sits on the row itself.
                if (row.Details != null)
                    row.Details.SetActive(!unavailable);
                if (row.Stepper != null)
                    row.Stepper.Root.SetActive(!inactive);
                if (row.Unavailable != null)
                    row.Unavailable.gameObject.SetActive(unavailable);
                if (row.SoldOut != null)
                    row.SoldOut.gameObject.SetActive(sold);
                if (row.Name != null)
                    row.Name.color = inactive ? NorroLor.UI.NativeDisabledText : Color.white;
                if (row.Icon != null)
                    row.Icon.color = inactive ? NorroLor.UI.NativeDimIcon : Color.white;
                var image = row.Container.GetComponent<Image>();
                if (image != null)
                    image.color = inactive ? NorroLor.UI.NativeDimRowColor : NorroLor.UI.NativeRowColor;
                int unit = MerchantBuyCatalog.DiscountedUnitPrice(row.Listing, tier, MenuState);
                // Blocked or locked listings get a limit of 0.
                int limit = !unavailable && MerchantBuyCatalog.IsUnlocked(row.Listing, tier, MenuState)
                    ? StockLimit(stock, unit)
                    : 0;
                int amount;
                if (!_shopAmounts.TryGetValue(row.Key, out amount))
                    amount = 0;
                // The stored cart amount is clamped into 0..limit and written back, so falling
                // stock also lowers the cart. Example: 8 selected and stock drops to 5, so the
                // cart holds 5.
                amount = Mathf.Clamp(amount, 0, limit);
                _shopAmounts[row.Key] = amount;
                if (row.Price != null)
                    row.Price.Set(unit, inactive);
                if (row.Stepper != null)
                    row.Stepper.Set(amount, 0, limit, limit > 0 && !CheckoutBusy, forceText);
            }
            RefreshCartFooter();
        }

        /// <summary>
        /// Shortens an item name to fit 155 units, dropping one character per pass and appending an
        /// ellipsis, and puts the full name in a tooltip. Best fit and rich text are turned off and
        /// overflow is allowed, so preferredWidth measures the raw single-line text. Names that
        /// already fit get no tooltip.
        /// </summary>
        private static void NativeFitShopName(Text label, Transform panel)
        {
            string full = label.text;
            label.resizeTextForBestFit = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.supportRichText = false;
            float width = label.preferredWidth;
            if (width <= 155f)
                return;
            int end = full.Length;
            do
            {
                end--;
                label.text = full.Substring(0, end).TrimEnd() + "…";
            }
            while (end > 0 && label.preferredWidth > 155f);
            // raycastTarget must be on for hover to reach the label. The native tooltip is tried
            // first, and the fallback is sized to the untruncated width plus 18, clamped to
            // 120..440.
            label.raycastTarget = true;
            if (NorroLor.UI.TryNativeTooltip(label.gameObject, full))
                return;
            float tooltipWidth = Mathf.Clamp(width + 18f, 120f, 440f);
            NorroLor.UI.NativeFallbackTooltip(label.gameObject, panel, new Rect(8f, 40f, tooltipWidth, ShopRowHeight), full, label.rectTransform);
        }

        /// <summary>
        /// Creates one shop row with placeholder values: price 0, a disabled 0..0 stepper, and
        /// hidden unavailable and sold-out labels. The real values come from the next
        /// RefreshShopStock, using the NativeStockRow recorded at the end.
        /// </summary>
        private void BuildShopRow(Transform rows, Transform panel, BuyListing listing, int index)
        {
            string key = listing.Key;
            var container = NorroLor.UI.AddContainer(rows, new Rect(4f, 4f + index * ShopRowPitch, ShopRowWidth, ShopRowHeight), true);
            Transform parent = container.transform;
            Image icon = NorroLor.UI.AddIcon(parent, new Rect(7f, 4f, 28f, 28f), listing.Prefab);
            Text name = NorroLor.UI.AddText(parent, new Rect(ShopNameX, 0f, ShopNameWidth, ShopRowHeight), ItemLabel(listing.Prefab), 16, false, null, TextAnchor.MiddleLeft);
            if (listing.Premium)
                name.fontStyle = FontStyle.Italic;
            NativeFitShopName(name, panel);
            var details = NorroLor.UI.AddContainer(parent, new Rect(0f, 0f, ShopRowWidth, ShopRowHeight), false);
            NativeCoinAmount price = AddCoins(details.transform, new Rect(204f, 0f, 96f, ShopRowHeight), 0, CoinAmountLayout.Price);
            Text withdrawn = NorroLor.UI.AddText(parent, new Rect(ShopPriceX, 0f, 220f, ShopRowHeight), "(Temporarily Unavailable)", 14, false, NorroLor.UI.NativeSecondaryText, TextAnchor.MiddleRight);
            withdrawn.fontStyle = FontStyle.Italic;
            withdrawn.gameObject.SetActive(false);
            Text soldOut = NorroLor.UI.AddText(details.transform, new Rect(ShopMinusX, 0f, 129f, ShopRowHeight), "Sold out", 15, false, NorroLor.UI.NativeSecondaryText, TextAnchor.MiddleCenter);
            soldOut.fontStyle = FontStyle.Italic;
            soldOut.gameObject.SetActive(false);
            var stepper = AddStepper(details.transform, new Rect(ShopMinusX, 4f, ShopStepperWidth, 28f), true, 0, 0, 0, false, delegate(int value)
            {
                // Stepper changes are ignored during checkout. Otherwise the amount is stored
                // under the listing key, which RefreshShopStock later clamps, and the cart footer
                // is recomputed.
                if (CheckoutBusy)
                    return;
                _shopAmounts[key] = value;
                RefreshCartFooter();
            });
            _nativeStockRows.Add(new NativeStockRow { Listing = listing, Key = key, Container = container, Details = details, Name = name, Icon = icon, Price = price, Unavailable = withdrawn, SoldOut = soldOut, Stepper = stepper });
        }

        /// <summary>
        /// Creates a scroll view and returns its content transform. Style sets the row height used
        /// as the scroll step and the maximum scroll speed. The position is remembered in
        /// _nativeScrollPositions under id and restored when the window is rebuilt, except for
        /// commodity lists.
        /// </summary>
        private Transform AddScroll(Transform parent, Rect rect, float contentHeight, string id, bool backgroundVisible = true, ScrollStyle style = ScrollStyle.Default)
        {
            float rowHeight;
            switch (style)
            {
                case ScrollStyle.Shop: rowHeight = ShopRowPitch; break;
                case ScrollStyle.Contributions: rowHeight = ContributionStride; break;
                case ScrollStyle.Ranking: rowHeight = 35f; break;
                case ScrollStyle.CommodityList: rowHeight = 26f; break;
                default: rowHeight = 36f; break;
            }
            float maximumSpeed;
            switch (style)
            {
                case ScrollStyle.Ranking:
                case ScrollStyle.CommodityList:
                    maximumSpeed = 20f;
                    break;
                default:
                    maximumSpeed = 6f;
                    break;
            }
            var scroll = NorroLor.UI.CreateScroll(parent, rect, contentHeight, backgroundVisible, rowHeight, maximumSpeed, style == ScrollStyle.Shop);
            scroll.gameObject.name = "Economy_Scroll_" + id;
            // Callers put the merchant in the id, so each merchant's lists keep their own
            // remembered positions.
            if (style != ScrollStyle.CommodityList)
            {
                float remembered;
                if (_nativeScrollPositions.TryGetValue(id, out remembered))
                    scroll.verticalNormalizedPosition = remembered;
                scroll.onValueChanged.AddListener(delegate { _nativeScrollPositions[id] = scroll.verticalNormalizedPosition; });
            }
            return scroll.content;
        }

        /// <summary>
        /// Wraps the click handler so that, when rebuild is true, a click also sets _nativeDirty
        /// and the next RefreshWindowContent rebuilds the window. In gallery mode, or with a null
        /// handler, the button gets no action.
        /// </summary>
        private UnityEngine.UI.Button AddButton(Transform parent, Rect rect, string caption, Action handler, bool enabled = true, bool rebuild = true, NorroLor.UI.ButtonKind kind = NorroLor.UI.ButtonKind.Normal)
        {
            Action wrapped = null;
            if (handler != null && !GalleryActive)
            {
                wrapped = delegate
                {
                    handler();
                    if (rebuild)
                        _nativeDirty = true;
                };
            }
            return NorroLor.UI.CreateButton(parent, rect, caption, wrapped, enabled, kind != NorroLor.UI.ButtonKind.Normal && !rebuild, kind);
        }

        private NorroLor.UI.NativeQuantityStepper AddStepper(Transform parent, Rect rect, bool showStock, int amount, int minimum, int maximum, bool enabled, Action<int> changed)
        {
            // The input field is registered so RefreshWindowContent can see it has focus and hold
            // off a rebuild while the player types.
            var stepper = NorroLor.UI.CreateStepper(parent, rect, showStock, amount, minimum, maximum, enabled, changed, GalleryActive);
            _nativeQuantityFields.Add(stepper.Field);
            return stepper;
        }

        private bool NativeMenuAvailable
        {
            // Requires a non-headless instance with GUIManager and its CustomGUIFront present.
            get { return !GUIManager.IsHeadless() && GUIManager.Instance != null && GUIManager.CustomGUIFront != null; }
        }

        private void InitializeNativeMenu()
        {
            // When Jotunn recreates the custom GUI, the stale window is dropped and a rebuild is
            // flagged.
            GUIManager.OnCustomGUIAvailable += ResetNativeMenu;
        }

        private void ResetNativeMenu()
        {
            // The root is deactivated before Destroy because Unity destroys objects only at the
            // end of the frame, so it would otherwise stay visible until then.
            if (_nativeRoot != null)
            {
                _nativeRoot.SetActive(false);
                Destroy(_nativeRoot);
            }
            if (_nativeNotice != null)
                Destroy(_nativeNotice);
            _nativeRoot = null;
            _nativeBackdrop = null;
            _nativeBody = null;
            _nativeNotice = null;
            ClearNativeContentReferences();
            _nativeVisible = false;
            _nativeContent = null;
            _nativeStockDirty = false;
            // _nativeDirty is set so the next open builds fresh content.
            _nativeDirty = true;
            _nativeNoticeText = null;
        }

        /// <summary>
        /// Drops references to components of the destroyed window. The null checks in
        /// RefreshTimedControls and the empty _nativeStockRows check in RefreshShopStock then skip
        /// them until the next rebuild.
        /// </summary>
        private void ClearNativeContentReferences()
        {
            _nativeSearchField = null;
            _nativeCommodityList = null;
            _nativeCommodityTableParent = null;
            _nativeCommodityTable = null;
            _nativeCommodityOptions.Clear();
            _nativeRefreshTimer = null;
            _nativeWallet = null;
            _nativeCommissionTimer = null;
            _nativeConstructionProgress = null;
            _nativeCartSummary = null;
            _nativeCartButton = null;
            _nativeCartReset = null;
            _purchaseFeedback = null;
            _nativeCartConfirm = null;
            _contributionInventory = null;
            _nativeQuantityFields.Clear();
            _nativeStockRows.Clear();
        }

        private void DisposeNativeMenu()
        {
            // Unsubscribes first, so a GUI recreation during teardown cannot call ResetNativeMenu
            // again.
            GUIManager.OnCustomGUIAvailable -= ResetNativeMenu;
            ResetNativeMenu();
        }

        private void RefreshNativeMenu()
        {
            // If the GUI front has disappeared, any existing window is torn down.
            if (!NativeMenuAvailable)
            {
                if (_nativeRoot != null)
                    ResetNativeMenu();
                return;
            }
            // The window is open only while the menu is open and both a local player and the HUD
            // exist.
            bool open = IsMenuOpen && Player.m_localPlayer != null && Hud.instance != null;
            UpdateWindowVisibility(open);
            ObserveMenuRevision(open);
            if (open)
            {
                RefreshWindowContent();
                FitWindow();
                RefreshPurchaseFeedback();
                // Timer texts and fingerprint checks are throttled to every 0.35 s of unscaled
                // time, so they keep running when the time scale changes.
                if (!GalleryActive && Time.unscaledTime >= _nativeNextRefresh)
                {
                    _nativeNextRefresh = Time.unscaledTime + 0.35f;
                    RefreshTimedControls();
                }
            }
            // Notices are rendered even when the window is closed.
            RenderNativeNotice();
        }

        /// <summary>
        /// The root is created lazily on first open. Every open or close change sets _nativeDirty,
        /// so reopening always rebuilds.
        /// </summary>
        private void UpdateWindowVisibility(bool open)
        {
            if (open && _nativeRoot == null)
                CreateNativeRoot();
            if (_nativeRoot != null && _nativeRoot.activeSelf != open)
                _nativeRoot.SetActive(open);
            if (open != _nativeVisible)
            {
                _nativeVisible = open;
                _nativeDirty = true;
            }
        }

        /// <summary>
        /// Compares the current state revision, the client's copy on a remote client and the
        /// world's otherwise, with the last one seen. On a change while the window is open and
        /// clean, differing menu content forces a full rebuild. Unchanged content on the trading
        /// page asks only for a stock refresh.
        /// </summary>
        private void ObserveMenuRevision(bool open)
        {
            int revision = RemoteClient ? _clientRevision : World.Revision;
            if (GalleryActive || (!_nativeStatePending && _nativeStateRevision == revision))
                return;
            _nativeStatePending = false;
            _nativeStateRevision = revision;
            // The revision is still recorded while closed, because reopening sets _nativeDirty
            // anyway.
            if (!open || _nativeDirty)
                return;
            if (_nativeContent == null || !_nativeContent.SequenceEqual(ReadMenuContent()))
                _nativeDirty = true;
            else if (_navigation.IsTrading)
                _nativeStockDirty = true;
        }

        /// <summary>
        /// A page, dialog or deposit-review change rebuilds at once. A content-only rebuild, and
        /// the in-place stock refresh, wait while the mouse button is held or a search or quantity
        /// field has focus, so the player's drag or typing is not interrupted. In gallery mode the
        /// rebuild runs at once.
        /// </summary>
        private void RefreshWindowContent()
        {
            bool structural = _renderedPage != _navigation.Page || _renderedDialog != _navigation.ActiveDialog || _renderedReview != _navigation.Has(MenuDialog.DepositReview);
            bool editing = Input.GetMouseButton(0) || (_nativeSearchField != null && _nativeSearchField.isFocused) || _nativeQuantityFields.Any(delegate(InputField field) { return field != null && field.isFocused; });
            if (_nativeDirty || structural)
            {
                if (GalleryActive || structural || !editing)
                {
                    _nativeDirty = false;
                    _nativeStockDirty = false;
                    RebuildNativeWindow();
                    return;
                }
            }
            if (_nativeStockDirty && !_nativeDirty && !editing)
            {
                _nativeStockDirty = false;
                RefreshShopStock();
            }
        }

        private void RefreshTimedControls()
        {
            if (_nativeRefreshTimer != null && State != null)
                _nativeRefreshTimer.text = "Refresh in " + ShortRemaining(Math.Max(0L, State.NextGlobalOfferRefreshUtcTicks - DateTime.UtcNow.Ticks));
            if (_nativeCommissionTimer != null && State != null && Player.m_localPlayer != null)
                _nativeCommissionTimer.text = FormatCooldown(State.CooldownRemainingTicks(_merchant, Player.m_localPlayer.GetPlayerID(), DateTime.UtcNow.Ticks, ContractCooldownMinutes.Value));
            if (_nativeConstructionProgress != null && State != null)
            {
                MerchantState progress = State.FindMerchant(_merchant);
                _nativeConstructionProgress.Set(ConstructionFraction(progress), ConstructionProgressLabel(progress));
            }
            RefreshCartFooter();
            // On the contributions dialog, outside deposit review, a change in the inventory
            // signature forces a rebuild.
            if (_contributionInventory.HasValue && _navigation.ActiveDialog == MenuDialog.Contributions && !_navigation.Has(MenuDialog.DepositReview) && _contributionInventory.Value != ContributionInventory())
                _nativeDirty = true;
            // The availability fingerprint is checked only on the main view with no dialog open,
            // and a change triggers a rebuild.
            if (State != null && !IsMailbox && !IsLeaderboard && _navigation.ActiveDialog == MenuDialog.None)
            {
                int fingerprint = AvailabilityFingerprint();
                if (fingerprint != _nativeAvailabilityFingerprint)
                {
                    _nativeAvailabilityFingerprint = fingerprint;
                    _nativeDirty = true;
                }
            }
        }

        /// <summary>
        /// Scales the window to fit its parent, keeping 40 units of horizontal and 60 of vertical
        /// margin, and capped at 1.16. Example: 880x700 in 1280x720 gives min(1280/920, 720/760) =
        /// 0.947; in 1920x1080 it gives 1.16. The scale is assigned only when it changes.
        /// </summary>
        private void FitWindow()
        {
            if (_nativeRoot == null)
                return;
            RectTransform rect = _nativeRoot.GetComponent<RectTransform>();
            RectTransform front = rect.parent as RectTransform;
            // Skipped until the parent has a positive size.
            if (front == null || front.rect.width <= 0f || front.rect.height <= 0f)
                return;
            float scale = Mathf.Min(1.16f, Mathf.Min(front.rect.width / (rect.rect.width + 40f), front.rect.height / (rect.rect.height + 60f)));
            Vector3 target = Vector3.one * scale;
            if (rect.localScale != target)
                rect.localScale = target;
        }

        /// <summary>
        /// The root copies the parent's layer, is centered by pivot and anchors, and is 880x700,
        /// the size FitWindow scales from.
        /// </summary>
        private void CreateNativeRoot()
        {
            Transform parent = GUIManager.CustomGUIFront.transform;
            _nativeRoot = new GameObject("Economy_Window", typeof(RectTransform));
            _nativeRoot.layer = parent.gameObject.layer;
            _nativeRoot.transform.SetParent(parent, false);
            RectTransform rect = _nativeRoot.GetComponent<RectTransform>();
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(880f, 700f);
        }
    }
}
