/*
 * Builds the merchant menu's dialogs and rows: the bounty trade and upgrade confirmations, the
 * contribution picker, item and benefit rows, and the main window frame. Each builder adds UI
 * under the root Transform it is given, and its confirm button calls an action such as
 * ExecuteTrade, BeginUpgrade or ConfirmContributionPicker. Which dialog is open is held in
 * _navigation. Several builders close their own dialog and return when the menu state no longer
 * matches what the dialog was opened for. The picker edits a shared amounts array in place and
 * re-syncs its steppers, its confirm button and Add All after every change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using Jotunn.Managers;
using Jotunn.Utils;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.UI;
using static NorroLor.UI;

namespace BeltaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lists every contract item as a negative change and every reward as a positive one, so
        /// giving 20 Wood for 50 Coins becomes ("Wood", -20) and ("Coins", 50). With no contract
        /// the list holds no item rows, the title is "Bounty" and confirm is disabled; the
        /// &amp;&amp; means CheckTrade is only called when a contract exists.
        /// </summary>
        private void BuildNativeTradeConfirmation(Transform root)
        {
            var contract = _confirmedContract;
            var changes = new List<KeyValuePair<string, long>>();
            if (contract?.Items != null)
            {
                for (int i = 0; i < contract.Items.Length; i++)
                {
                    var item = contract.Items[i];
                    // Null entries are skipped, and the amount is negated so that a handed-over
                    // item reads as a loss.
                    if (item != null) changes.Add(new KeyValuePair<string, long>(item.Prefab, -item.Amount));
                }
            }

            foreach (var reward in BountyOffer.AllRewards(contract))
            {
                if (reward != null) changes.Add(new KeyValuePair<string, long>(reward.Prefab, reward.Amount));
            }

            NativeAccountingConfirmation(root, contract != null && contract.Grand ? "Grand Bounty" : "Bounty",
                changes, CancelTradeConfirmation, ExecuteTrade, contract != null && CheckTrade().Ready, true);
        }

        private void BuildNativeUpgradeConfirmation(Transform root)
        {
            var merchant = MenuState.FindMerchant(_merchant);
            var currentTier = merchant.Level;
            var nextTier = _confirmedUpgradeTarget;
            // Upgrading needs all four: a tier below the maximum, no construction running (end
            // ticks of zero), the next tier within the highest unlocked tier, and the required
            // materials. For example, at Level 2 with tier 2 as the highest unlocked, 3 <= 2 fails
            // and confirm stays disabled.
            bool ready = merchant.Level < Progression.MaximumTier && merchant.ConstructionEndsUtcTicks == 0 &&
                merchant.Level + 1 <= MenuHighestUnlockedTier() && MerchantUpgradeCatalog.HasRequiredMaterials(MenuState, merchant);
            // Only positive contributions are listed: Coins first, then the largest amount, then
            // by label ignoring case.
            var contributions = merchant.Contributions
                .Where(x => x != null && x.Amount > 0)
                .OrderBy(x => x.Prefab == "Coins" ? 0 : 1)
                .ThenByDescending(x => x.Amount)
                .ThenBy(x => ItemLabel(x.Prefab), StringComparer.OrdinalIgnoreCase).ToArray();
            int currentDiscount = Tuning.Progression.PurchaseDiscount(currentTier);
            int nextDiscount = Tuning.Progression.PurchaseDiscount(nextTier);
            int currentCommodityLimit = BountyCatalog.CommodityCount(_merchant, currentTier);
            int nextCommodityLimit = BountyCatalog.CommodityCount(_merchant, nextTier);
            // Three rows are always present (tier, commodities and construction time), plus one
            // per unlocked feature and one per contribution. A next tier with a discount and grand
            // bounties, plus two contributions, gives 3+1+1+0+0+2 = 7. This count must match the
            // addRow and item calls below, because it sets the scroll content height.
            int rowCount = 3 + (Tuning.Progression.HasGrandBounties(nextTier) ? 1 : 0) +
                (nextDiscount > 0 ? 1 : 0) + (Tuning.Progression.HasThrivingEconomy(nextTier) ? 1 : 0) +
                (Tuning.Progression.HasRemoteTrading(nextTier) ? 1 : 0) + contributions.Length;
            // The visible list is clamped to 72..450, while the unclamped height goes to AddScroll
            // as content height, so rows past the visible height scroll.
            float listHeight = Mathf.Clamp(rowCount * ShopRowHeight + 4f, 72f, 450f);
            float listY = 68.5f;
            float modalHeight = listY + listHeight + NativeDialogFooterHeight;
            var modal = AddModal(root, "Upgrade", new Rect(235f, 0f, ConfirmationWidth, modalHeight), false);
            var rows = AddScroll(modal, new Rect(NativeUpgradeRightPadding, listY,
                ConfirmationContentWidth, listHeight), rowCount * ShopRowHeight + 4f, "accounting_upgrade");
            int rowIndex = 0;
            // Each call places its row at 2 + rowIndex * ShopRowHeight and then advances rowIndex,
            // so the order of the calls is the vertical order. With an empty right value only the
            // left text is shown; otherwise it is "left  →  right", which AddBenefitRow splits at
            // the arrow.
            Action<string, string, string, string> addRow = (label, left, right, tooltip) =>
            {
                AddBenefitRow(rows, 4f, 2f + rowIndex * ShopRowHeight, ConfirmationRowWidth,
                    label, string.IsNullOrEmpty(right) ? left : left + "  →  " + right, tooltip);
                rowIndex++;
            };
            addRow("Bounty Tier", ToRoman(currentTier), ToRoman(nextTier), null);
            addRow("Unique Commodities", currentCommodityLimit.ToString("N0"), nextCommodityLimit.ToString("N0"), null);
            if (nextDiscount > 0)
                addRow("Purchase Discount", currentDiscount + "%", nextDiscount + "%", null);
            if (Tuning.Progression.HasGrandBounties(nextTier))
                addRow("Grand Bounties", UnlocksGrandBounties(currentTier, nextTier) ? "Unlocked" : "", null,
                    GrandBountiesDescription);
            if (Tuning.Progression.HasThrivingEconomy(nextTier))
                addRow("Thriving Economy", UnlocksThrivingEconomy(currentTier, nextTier) ? "Unlocked" : "", null, ThrivingEconomyDescription);
            if (Tuning.Progression.HasRemoteTrading(nextTier))
                addRow(MailOrderLabel, UnlocksMailOrders(currentTier, nextTier) ? "Unlocked" : "",
                    null, MailOrdersDescription);
            addRow("Construction Time", ConstructionDurationLabel(), null, null);
            // Contribution rows continue numbering after the benefit rows and show each amount as
            // a negative quantity.
            for (int i = 0; i < contributions.Length; i++)
            {
                var contribution = contributions[i];
                NativeConfirmationItem(rows, rowIndex++, contribution.Prefab,
                    NativeSignedQuantity(-contribution.Amount, true, "N0"));
            }

            // Cancel only hides the Upgrade dialog. Confirm runs BeginUpgrade and is enabled
            // according to ready.
            NativeDialogActions(modal, ConfirmationWidth, modalHeight,
                () => _navigation.Set(MenuDialog.Upgrade, false), BeginUpgrade, ready);
        }

        /// <summary>
        /// Folds the carried amount of each picker item into a 17/31 polynomial hash, in list
        /// order. Amounts 5 then 2 give (17*31+5)*31+2 = 16494. The int wraps on overflow in the
        /// default unchecked context. With no deposit contract outside development the result is
        /// just 17.
        /// </summary>
        private int ContributionInventory()
        {
            int hash = 17;
            if (IsDevelopment)
            {
                foreach (var item in _pickerItems) hash = hash * 31 + MenuInventoryAmount(item.Prefab);
            }
            else if (_commissionDepositContract?.Items != null)
            {
                foreach (var item in _commissionDepositContract.Items)
                {
                    if (item != null) hash = hash * 31 + MenuInventoryAmount(item.Prefab);
                }
            }

            return hash;
        }

        /// <summary>
        /// Serves two modes. In development it adjusts upgrade materials from _pickerItems using
        /// _selectedUpgradeAmounts; otherwise it deposits toward _commissionDepositContract using
        /// _commissionDepositAmounts. Before drawing, it checks that the state still matches what
        /// the picker was opened with.
        /// </summary>
        private void BuildContributionPicker(Transform root)
        {
            bool development = IsDevelopment;
            MerchantState merchant = null;
            BountySpec menuContract = null;
            AssignedContract assignment = null;
            if (development)
            {
                merchant = MenuState.FindMerchant(_merchant);
                // The picker closes if there is no local player, if the merchant's level differs
                // from the tier the picker was opened for, or if construction has started.
                if (Player.m_localPlayer == null || merchant.Level != _pickerTier ||
                    merchant.ConstructionEndsUtcTicks > 0)
                {
                    _navigation.Set(MenuDialog.Contributions, false);
                    return;
                }

                // The amounts and steppers are indexed by position, so the picker also closes when
                // the adjustable item list no longer matches _pickerItems prefab for prefab, in
                // order.
                if (!MerchantUpgradeCatalog.AdjustmentItems(MenuState, merchant,
                        Player.m_localPlayer.GetPlayerID(), merchant.Level, MenuRestrictionsRemoved)
                    .Select(x => x.Prefab).SequenceEqual(_pickerItems.Select(x => x.Prefab)))
                {
                    _navigation.Set(MenuDialog.Contributions, false);
                    return;
                }
            }
            else
            {
                menuContract = MenuContract();
                // If the offered contract changed, the picker is swapped for the stale-offer
                // dialog, built in place with its refund-failed flag reset.
                if (!BountyOffer.SameContract(menuContract, _commissionDepositContract))
                {
                    _navigation.Set(MenuDialog.Contributions, false);
                    _staleOfferRefundFailed = false;
                    _navigation.Set(MenuDialog.StaleOffer, true);
                    BuildNativeStaleOffer(root);
                    return;
                }

                // In mail mode, once deposit review is open, the same dialog slot shows the
                // deposit confirmation instead of the picker.
                if (_navigation.Has(MenuDialog.DepositReview) && MenuMailMode)
                {
                    BuildNativeCommissionDepositConfirmation(root, menuContract);
                    return;
                }

                assignment = MenuAssignment();
            }

            // Stores the inventory fingerprint taken at build time.
            _contributionInventory = ContributionInventory();
            var amounts = development ? _selectedUpgradeAmounts : _commissionDepositAmounts;
            // indices gives the display order: Coins first in development, contract order
            // otherwise. The steppers, minimums and caps arrays are indexed by item index, not by
            // row.
            int[] indices = (development
                ? Enumerable.Range(0, amounts.Length).OrderBy(PickerItemRank)
                : Enumerable.Range(0, amounts.Length)).ToArray();
            // Caps are computed once per build, so a later change in inventory needs a rebuild to
            // take effect.
            int[] caps = Enumerable.Range(0, amounts.Length)
                .Select(i => MenuContributionCap(merchant, menuContract, assignment, i, development)).ToArray();
            // Content height is one stride per item plus 4. The visible list is clamped to 92..388
            // and scrolls beyond that.
            float contentHeight = amounts.Length * ContributionStride + 4f;
            float listHeight = Mathf.Clamp(contentHeight, 92f, 388f);
            float modalHeight = 58f + listHeight + NativeDialogFooterHeight;
            var modal = AddModal(root, "Adjust Contributions", new Rect(18.5f, 0f,
                ContributionWidth, modalHeight), true);
            // confirm stays null until NativeDialogActions returns near the end, so SyncRows
            // checks it before use.
            Button confirm = null;
            Button addAll = null;
            var steppers = new NativeQuantityStepper[amounts.Length];
            var minimums = new int[amounts.Length];
            // Amounts are clamped between their row's minimum (a withdrawal) and their cap in
            // place. Confirm is enabled only while at least one amount is non-zero.
            void SyncRows()
            {
                bool ready = false;
                for (int n = 0; n < steppers.Length; n++)
                {
                    var stepper = steppers[n];
                    if (stepper == null) continue;
                    // The minimum is applied first and the cap second, so with a minimum of -3 and
                    // a cap of 10, an amount of 12 becomes 10 and -5 becomes -3. If a minimum ever
                    // exceeded its cap, the cap would win.
                    if (amounts[n] < minimums[n]) amounts[n] = minimums[n];
                    if (amounts[n] > caps[n]) amounts[n] = caps[n];
                    // The stepper is only written when its value differs from the stored amount.
                    if (stepper.Value != amounts[n]) stepper.Value = amounts[n];
                    ready |= amounts[n] != 0;
                }

                if (confirm != null) confirm.interactable = ready;
                RefreshContributionAddAll(addAll, amounts, caps);
            }

            void ResetAmounts()
            {
                // Zeroing every amount makes SyncRows disable confirm.
                for (int i = 0; i < amounts.Length; i++) amounts[i] = 0;
                SyncRows();
            }

            void AddAllAvailable()
            {
                // Each amount becomes the smaller of the row's cap and what it still needs, so a
                // cap of 40 with 25 outstanding gives 25. Any withdrawal entered on a row is
                // replaced.
                for (int i = 0; i < amounts.Length; i++)
                    amounts[i] = Math.Min(caps[i], NativeRemainingAllowed(merchant, menuContract, assignment, i, development));
                SyncRows();
            }

            NativeResetButton(modal, new Rect(559f, 15f, 43f, 35f), ResetAmounts);
            addAll = AddButton(modal, new Rect(608f, 15f, 194f, 35f), "Add All", AddAllAvailable);
            // The Add All button's image is handed to each row along with SyncRows.
            var addAllImage = addAll != null ? addAll.targetGraphic as Image : null;
            var scroll = AddScroll(modal, new Rect(NativeUpgradeRightPadding, 58f,
                ContributionListWidth, listHeight), contentHeight, development ? "contributions" : "commission_contributions",
                false, ScrollStyle.Contributions);
            for (int row = 0; row < indices.Length; row++)
            {
                int index = indices[row];
                string prefab = development ? _pickerItems[index].Prefab : menuContract.Items[index].Prefab;
                string name = development ? _pickerItems[index].Name : ItemLabel(prefab);
                // Already-given amounts come from the merchant in development and from the
                // assignment otherwise, or 0 when there is no assignment.
                int contributed = development ? MenuState.Contributed(merchant, prefab) : assignment?.Deposited(prefab) ?? 0;
                int target = development ? MerchantUpgradeCatalog.RequiredAmount(merchant.Level, prefab) : menuContract.Items[index].Amount;
                // The minimum is the negated withdrawable amount, so a row with nothing to
                // withdraw cannot go below zero.
                int minimum = development ? -UpgradeWithdrawalLimit(merchant, index) : -(assignment?.WithdrawableDeposit(prefab, MenuRestrictionsRemoved) ?? 0);
                minimums[index] = minimum;
                // The last argument marks the preferred item of a grand commission; it is always
                // false in development.
                steppers[index] = NativeContributionRow(scroll, row, prefab, name, contributed, target,
                    minimum, caps[index], amounts, index, SyncRows, addAllImage,
                    !development && menuContract.Grand && prefab == menuContract.PreferredPrefab);
            }

            // The initial interactable state is any non-zero amount. The SyncRows call after this
            // re-clamps the amounts and sets it again.
            confirm = NativeDialogActions(modal, ContributionWidth, modalHeight, () => CloseInfo(),
                () => ConfirmContributionPicker(development), amounts.Any(value => value != 0));
            SyncRows();
        }

        // Coins first; OrderBy is stable, so the other materials keep their catalog order.
        private int PickerItemRank(int index)
        {
            return _pickerItems[index].Prefab == "Coins" ? 0 : 1;
        }

        /// <summary>
        /// Development rows are capped by the upgrade limit for that index, and commission rows by
        /// the deposit limit of the matching contract item.
        /// </summary>
        private int MenuContributionCap(MerchantState merchant, BountySpec contract, AssignedContract assignment, int index, bool development)
        {
            return development ? UpgradeAmountLimit(merchant, index) : CommissionDepositLimit(contract.Items[index], assignment);
        }

        // What the row still needs, before the cap on what the player carries.
        private int NativeRemainingAllowed(MerchantState merchant, BountySpec contract, AssignedContract assignment, int index, bool development)
        {
            return development ? MerchantUpgradeCatalog.RemainingAmount(MenuState, merchant, _pickerItems[index].Prefab)
                : BountyValidation.Outstanding(contract.Items[index], assignment);
        }

        // Materials go in at once; a postal deposit is reviewed first, with its postage.
        private void ConfirmContributionPicker(bool development)
        {
            if (development)
            {
                _navigation.Set(MenuDialog.Contributions, false);
                SubmitMaterialAdjustments();
            }
            else if (MenuMailMode) _navigation.Set(MenuDialog.DepositReview, true);
            else SubmitCommissionDeposit();
        }

        /// <summary>
        /// Draws an icon (at most 31 px, centered vertically), a name and an optional right-aligned
        /// quantity. Rows under 330 px wide use a 110 px quantity column and 16 pt text instead of
        /// 136 and 17. For example, width 300 with right padding 9 gives quantityRight 181, name x
        /// 47 and name width 181-47-5 = 129. The grand color takes precedence over the fulfilled
        /// gray, and fulfilled rows strike through both texts.
        /// </summary>
        private static Transform AddItemRow(Transform parent, Rect rect, string prefab, string name, string quantity,
            bool fulfilled = false, float leftPadding = 7f, float rightPadding = 9f, bool grand = false)
        {
            var row = AddContainer(parent, rect, true).transform;
            float iconSize = Mathf.Min(31f, rect.height - 4f);
            AddIcon(row, new Rect(leftPadding, (rect.height - iconSize) / 2f, iconSize, iconSize), prefab);
            var color = grand ? NativeProgressColor : fulfilled ? NativeDisabledText : Color.white;
            bool narrow = rect.width < 330f;
            float quantityWidth = narrow ? 110f : 136f;
            float columnPadding = narrow ? 5f : 3f;
            float quantityRight = rect.width - quantityWidth - rightPadding;
            float nameX = leftPadding + 40f;
            var name_text = AddText(row, new Rect(nameX, 0f, Mathf.Max(1f, quantityRight - nameX - columnPadding), rect.height),
                name, narrow ? 16 : 17, false, color, TextAnchor.MiddleLeft);
            if (fulfilled) NativeStrikeText(name_text);
            if (!string.IsNullOrEmpty(quantity))
            {
                var quantity_text = AddText(row, new Rect(quantityRight, 0f, quantityWidth, rect.height),
                    quantity, narrow ? 16 : 17, false, color, TextAnchor.MiddleRight);
                if (fulfilled) NativeStrikeText(quantity_text);
            }

            return row;
        }

        /// <summary>
        /// Lays out the row from right to left. An info button, when there is a tooltip, takes 26
        /// px off valueRight. Then comes the new value, then the arrow and old value, and the label
        /// gets whatever width remains up to compactEnd.
        /// </summary>
        private void AddBenefitRow(Transform parent, float x, float y, float width, string label, string value,
            string tooltip = null)
        {
            int fontSize = width >= ConfirmationRowWidth ? 17 : 16;
            var row = AddContainer(parent, new Rect(x, y, width, 32f), true).transform;
            float valueRight = width - NativeUpgradeRightPadding;
            if (!string.IsNullOrEmpty(tooltip))
            {
                var info = NativeInfoButton(row, new Rect(valueRight - 18f, 7f, 18f, 18f));
                if (info != null)
                {
                    // The tooltip is parented to the scroll view's parent when there is one, so it
                    // sits outside the scrolled content.
                    var scroll = parent.GetComponentInParent<ScrollRect>();
                    var tooltipParent = scroll != null ? scroll.transform.parent : parent;
                    NativeFallbackTooltip(info.gameObject, tooltipParent, new Rect(0, 0, 320f, 42f),
                        tooltip, info.transform as RectTransform);
                }

                valueRight -= 26f;
            }

            float compactEnd = valueRight;
            if (!string.IsNullOrEmpty(value))
            {
                int arrow = value.IndexOf("→", StringComparison.Ordinal);
                // Without an arrow the whole value is treated as the new value. The arrow is one
                // character, so the text after it starts at arrow + 1.
                string after = arrow < 0 ? value : value.Substring(arrow + 1).Trim();
                var right = AddText(row, new Rect(0f, 0f, width, 32f), after, fontSize,
                    false, Color.white, TextAnchor.MiddleRight);
                float rightWidth = NativeBenefitTextWidth(right);
                float resultedStart = valueRight - rightWidth;
                SetRect(right.gameObject, new Rect(resultedStart - 4f, 0f, rightWidth + 4f, 32f));
                compactEnd = resultedStart - 10f;
                if (arrow >= 0)
                {
                    // The old value ends 72 px left of valueRight, leaving a slot for the arrow.
                    float previousEnd = valueRight - 72f;
                    string before = value.Substring(0, arrow).Trim();
                    var left = AddText(row, new Rect(0f, 0f, width, 32f), before, fontSize,
                        false, NativeOldValueColor, TextAnchor.MiddleRight);
                    float leftWidth = NativeBenefitTextWidth(left);
                    float leftStart = previousEnd - leftWidth;
                    SetRect(left.gameObject, new Rect(leftStart - 4f, 0f, leftWidth + 4f, 32f));
                    var arrowText = AddText(row, new Rect(0f, 0f, width, 32f), "→", fontSize,
                        false, Color.white, TextAnchor.MiddleCenter);
                    float arrowWidth = NativeBenefitTextWidth(arrowText) + 4f;
                    // The arrow is centered between the old value's end and the new value's start.
                    // With valueRight 500 and a new value 60 px wide, the start is 440, the old
                    // end is 428 and the center is 434.
                    float slotCenter = (previousEnd + resultedStart) * 0.5f;
                    SetRect(arrowText.gameObject, new Rect(slotCenter - arrowWidth * 0.5f, 0f, arrowWidth,
                        32f));
                    compactEnd = leftStart - 10f;
                }
            }

            const float nameStart = NativeUpgradeLeftPadding;
            var name = AddText(row, new Rect(nameStart, 0f, Mathf.Max(1f, compactEnd - nameStart), 32f),
                label, fontSize, false, null, TextAnchor.MiddleLeft);
            name.horizontalOverflow = HorizontalWrapMode.Overflow;
            name.resizeTextForBestFit = false;
            // The label keeps one line and steps its font down until it fits or reaches the
            // minimum size.
            while (name.fontSize > name.resizeTextMinSize && name.preferredWidth > name.rectTransform.rect.width)
                name.fontSize--;
        }

        /// <summary>
        /// Changes the text in place: best fit off, the maximum font size and overflow, so the
        /// returned width is the full unwrapped width at that size, rounded up.
        /// </summary>
        private static float NativeBenefitTextWidth(Text text)
        {
            text.resizeTextForBestFit = false;
            text.fontSize = text.resizeTextMaxSize;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return Mathf.Ceil(text.preferredWidth);
        }

        /// <summary>
        /// The mailbox has its own builder. Every other view gets a title and a close button, then
        /// stops with a connecting message while MenuState is null, and otherwise adds tier
        /// markers, the view body and a feedback line.
        /// </summary>
        private void BuildWindow(Transform root)
        {
            if (IsMailbox)
            {
                BuildMailbox(root);
                return;
            }

            string merchant = _merchant ?? "Merchant";
            var menuMerchant = IsLeaderboard || MenuState == null ? null : MenuState.FindMerchant(_merchant);
            // This flag is true only for the development view of a merchant at the maximum tier,
            // and it shifts the title, close button and message positions.
            bool development = IsDevelopment && menuMerchant != null && menuMerchant.Level >= Progression.MaximumTier;
            float titleX = IsDevelopment ? (development ? 205 : 83) : 17f;
            AddText(root, IsLeaderboard ? new Rect(78, 6, 704, 48) : new Rect(titleX, 6, 500, 48), IsLeaderboard ? "Leaderboard" : merchant, 30, true, NativeHeadingColor,
                IsLeaderboard ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft);
            bool dialogVisible = _navigation.ActiveDialog != MenuDialog.None;
            float closeX = IsDevelopment ? (development ? 608 : 720) : 792;
            // !dialogVisible is passed so that the close button's state depends on whether a
            // dialog is open.
            AddButton(root, new Rect(closeX, 14f, 50f, 38f), "X", () => CloseInfo(), !dialogVisible, true);
            if (MenuState == null)
            {
                AddText(root, new Rect(30, 110, 790, 100), "Connecting to the world economy server...", 21);
                return;
            }

            if (!IsLeaderboard && !IsDevelopment)
            {
                int currentTier = menuMerchant.Level;
                var resultLabel = AddText(root, new Rect(440, 48, 340, 19), "", 13,
                    false, NativeSecondaryText, TextAnchor.MiddleRight);
                // One marker per tier from 1 to MaximumTier, spaced 33 px apart starting at x 555,
                // all sharing one result label.
                for (int numeral = 1; numeral <= Progression.MaximumTier; numeral++)
                {
                    NativeTierMarker(root, new Rect(555 + (numeral - 1) * 33, 22.5f, 21f, 21f), numeral, currentTier, resultLabel);
                }
            }

            if (IsLeaderboard)
            {
                BuildNativeRanking(root);
            }
            else if (IsDevelopment)
            {
                BuildDevelopment(root, menuMerchant);
            }
            else
            {
                BuildTrading(root, menuMerchant);
            }

            if (!IsLeaderboard && !IsDevelopment)
            {
                // Kept in a field so RefreshPurchaseFeedback can update it without rebuilding the
                // window.
                _purchaseFeedback = AddText(root, new Rect(NativeUpgradeRightPadding, 628, 805, 24), "", 14, false, alignment: TextAnchor.MiddleLeft);
                RefreshPurchaseFeedback();
            }
            else if (IsDevelopment && !string.IsNullOrEmpty(_tradeMessage))
            {
                // The development message sits 3 px below the development frame, whose top depends
                // on the flag above.
                float messageY = (development ? 57 : 78) + DevelopmentFrameHeight(menuMerchant) + 3f;
                AddText(root, new Rect(development ? 205 : 85, messageY, development ? 450 : 690, 24), _tradeMessage, 15, false, alignment: TextAnchor.MiddleLeft);
            }
            BuildPrompt(root);
        }

        /// <summary>
        /// Buy feedback is shown until _buyFeedbackUntil in unscaled time. Once it expires it is
        /// cleared, along with _tradeMessage if that holds the same string, and the line falls back
        /// to the trade message. Red is used only for an active error. Text and color are written
        /// only when they change.
        /// </summary>
        private void RefreshPurchaseFeedback()
        {
            if (_purchaseFeedback == null) return;
            bool feedback = !string.IsNullOrEmpty(_buyFeedback) && Time.unscaledTime < _buyFeedbackUntil;
            if (!feedback && _buyFeedback != null)
            {
                if (_tradeMessage == _buyFeedback) _tradeMessage = null;
                _buyFeedback = null;
            }

            string text = feedback ? _buyFeedback : _tradeMessage ?? "";
            if (_purchaseFeedback.text != text) _purchaseFeedback.text = text;
            var color = feedback && _buyError ? NativeNegativeColor : Color.white;
            if (_purchaseFeedback.color != color) _purchaseFeedback.color = color;
        }

        private BountySpec MenuPurchaseContract(string merchant)
        {
            // In gallery mode the commission comes straight from the MenuState assignment.
            // Otherwise it needs State and a local player, and returns null without them.
            if (GalleryActive)
            {
                return BountyCatalog.FromAssignment(
                    MenuState.Assigned(merchant, Player.m_localPlayer.GetPlayerID()));
            }

            if (State == null || Player.m_localPlayer == null) return null;
            return BountyCatalog.FromAssignment(ActivePurchaseCommission(
                merchant, Player.m_localPlayer.GetPlayerID(), DateTime.UtcNow.Ticks, RestrictionsRemoved));
        }

        /// <summary>
        /// Returns whether any non-null item of the contract has exactly this prefab, and false for
        /// a null contract or item list.
        /// </summary>
        private static bool MenuItemRequested(BountySpec contract, string prefab)
        {
            if (contract?.Items == null) return false;
            foreach (var item in contract.Items)
            {
                if (item != null && item.Prefab == prefab) return true;
            }

            return false;
        }
    }
}
