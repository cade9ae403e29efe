/*
 * Implements the commission contribution flow (picking per-item amounts, reviewing them, then
 * paying and persisting or sending a request), shared modal and dialog-button layout, and a
 * preview-only UI gallery. The gallery is opened by a console command, builds a synthetic economy
 * state per page in ShowGalleryPage, changes pages with Page Up/Down from UpdateGallery, and hands
 * screenshots to an export coroutine. OpenGallery saves the player's scroll positions, shop
 * amounts and leaderboard filters, and CloseGallery puts them back. The commission picker
 * snapshots the contract at open so that SubmitCommissionDeposit can detect a changed offer. The
 * remaining static helpers draw tier markers, gate rows, progress footers and coin amounts.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using NorroLor;

namespace BeltaRa;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Caps a contribution at what the commission still needs, and also at what the player holds
    /// unless menu restrictions are removed. Example: 24 outstanding with 10 in inventory gives 10,
    /// or 24 with restrictions removed.
    /// </summary>
    private int CommissionDepositLimit(BountyItem item, AssignedContract assignment)
    {
        var needed = BountyValidation.Outstanding(item, assignment);
        return MenuRestrictionsRemoved ? needed : Math.Min(needed, MenuInventoryAmount(item.Prefab));
    }
    /// <summary>
    /// Refuses while a deposit request is pending, a settlement is busy, or no assignment is shown.
    /// It stores a copy of the contract so a later submit can compare it with the live one. The
    /// amounts array starts at zero, one slot per contract item.
    /// </summary>
    private void OpenCommissionContributionPicker()
    {
        if (_commissionDepositToken != 0 || SettlementBusy || MenuAssignment() == null) return;
        _commissionDepositContract = BountyOffer.Copy(MenuContract());
        if (_commissionDepositContract == null) return;
        _commissionDepositAmounts = new int[_commissionDepositContract.Items.Length];
        _navigation.Set(MenuDialog.DepositReview, false);
        _tradeMessage = _buyFeedback = null;
        _navigation.Set(MenuDialog.Contributions, true);
    }
    /// <summary>
    /// The gallery's fake state must never reach payment or persistence, so submission is refused
    /// while the gallery is active.
    /// </summary>
    private void SubmitCommissionDeposit()
    {
        if (GalleryActive || _commissionDepositToken != 0 || SettlementBusy || State == null || Player.m_localPlayer == null)
            return;
        var contract = CurrentContract();
        var assignment = CurrentAssignment();
        // Works on a copy, so later edits in the picker cannot change what is validated, sent or
        // persisted.
        var amounts = (int[])_commissionDepositAmounts.Clone();
        // If the offer changed since the picker opened, or the adjustment is no longer valid, the
        // picker is swapped for the stale-offer dialog instead of submitting.
        if (!BountyOffer.SameContract(contract, _commissionDepositContract) ||
            !BountyValidation.CanAdjustDeposit(assignment, contract, amounts, RestrictionsRemoved))
        {
            _navigation.Set(MenuDialog.Contributions, false);
            _staleOfferRefundFailed = false;
            _navigation.Set(MenuDialog.StaleOffer, true);
            return;
        }
        // Inventory may have changed while the picker was open, so each amount is checked again
        // against its current limit. The dialogs stay open so the player can correct the amounts.
        if (Enumerable.Range(0, amounts.Length).Any(i => amounts[i] > CommissionDepositLimit(contract.Items[i], assignment)))
        {
            _tradeMessage = "Materials changed. Review your contribution.";
            return;
        }
        _navigation.Set(MenuDialog.DepositReview, false);
        _navigation.Set(MenuDialog.Contributions, false);
        
        // A remote client only sends the request, tagged with the snapshot's fingerprint. The
        // non-zero token then blocks any further submit, picker or gallery until it is cleared.
        if (RemoteClient)
        {
            if (!NetworkReady) return;
            SendMerchantRequest(MailMode ? Request.MailDepositCommission : Request.DepositCommission,
                _merchant, BountyOffer.Fingerprint(_commissionDepositContract), 0, amounts);
            _commissionDepositToken = _requestSequence;
            return;
        }
        // Only the host reaches this point and applies the deposit locally.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        if (MailMode) { var access = MailLocations.CheckAccess(State, _merchant, Player.m_localPlayer.transform.position, out _, out _, RestrictionsRemoved); if (access != null) { _tradeMessage = access; _nativeDirty = true; return; } }
        // Payment is taken before persisting. If the state write fails, the same items and amounts
        // are returned, so nothing is lost either way.
        TransactionPayment(new PendingMerchantTransaction { Kind = Request.DepositCommission, Items = contract.Items.Select(x => x.Prefab).ToArray(), Amounts = amounts, Free = RestrictionsRemoved },
            out var paymentItems, out var paymentAmounts);
        var payment = TakePayment(paymentItems, paymentAmounts);
        _tradeMessage = PaymentMessage(payment);
        if (payment != PaymentResult.Paid) return;
        int[] refunds = null;
        var committed = TryPersist(() => { refunds = State.AdjustDeposit(assignment, contract, amounts, Player.m_localPlayer.GetPlayerName(), RestrictionsRemoved); });
        if (!committed)
        {
            _tradeMessage = ReturnPayment(paymentItems, paymentAmounts);
            return;
        }
        // refunds is indexed like contract.Items, so refund i goes back as the prefab of item i.
        DeliverTransactionRewards(Player.m_localPlayer,
            refunds.Select((amount, i) => new RewardItemSpec { Prefab = contract.Items[i].Prefab, Amount = amount }),
            "BOUNTY WITHDRAWAL DELIVERY FAILURE: {0}");
        _tradeMessage = _buyFeedback = null;
        _nativeDirty = true;
    }
    /// <summary>
    /// Each amount is shown negated, so contributing 8 Feathers appears as -8 in the accounting
    /// list. Cancel closes only the review and leaves the picker open. Confirm is enabled only when
    /// at least one amount is non-zero and no request is pending.
    /// </summary>
    private void BuildNativeCommissionDepositConfirmation(Transform root, BountySpec contract)
    {
        var contributions = contract.Items.Select((item, i) =>
            new KeyValuePair<string, long>(item.Prefab, -_commissionDepositAmounts[i]));
        NativeAccountingConfirmation(root, "Confirm Contributions", contributions,
            () => _navigation.Set(MenuDialog.DepositReview, false),
            () => SubmitCommissionDeposit(),
            _commissionDepositAmounts.Any(n => n != 0) && _commissionDepositToken == 0);
    }
    /// <summary>
    /// Scene size falls back to 880x670 when no native root exists yet.
    /// </summary>
    private Transform AddModal(Transform root, string title, Rect rect, bool leftAlignedTitle = false)
    {
        var sceneWidth = _nativeRoot != null ? _nativeRoot.GetComponent<RectTransform>().sizeDelta.x : 880f;
        var sceneHeight = _nativeRoot != null ? _nativeRoot.GetComponent<RectTransform>().sizeDelta.y : 670f;
        var parent = root;
        // Centers the modal vertically. With a scene height of 670 and a modal height of 300, y is
        // 185 minus 10, which the non-mailbox branch adds back.
        rect.y = (sceneHeight - rect.height) / 2 - 10f;
        // Outside the mailbox, a full-scene shade that is a raycast target sits behind the modal
        // and swallows clicks meant for the page below. The modal is then parented to it, so x is
        // shifted by the shade's offset. For an 880 scene width the shade sits at x -10, and the
        // modal moves 10 right to keep its screen position.
        if (!IsMailbox)
        {
            var scrim = UI.AddContainer(root, new((860f - sceneWidth) / 2, -10, sceneWidth, sceneHeight), false);
            var shade = scrim.AddComponent<Image>();
            shade.color = UI.NativeModalShade;
            shade.raycastTarget = true;
            parent = scrim.transform;
            rect.x -= (860f - sceneWidth) / 2;
            rect.y += 10f;
        }
        var modal = GUIManager.Instance.CreateWoodpanel(parent, new(.5f, .5f), new(.5f, .5f), Vector2.zero, rect.width, rect.height, false);
        modal.name = "Economy_Modal";
        UI.SetRect(modal, rect);
        // A left-aligned title leaves 280 units free on the right for caller content. Only a
        // centered title gets the divider underneath.
        UI.AddText(modal.transform, new(NativeUpgradeRightPadding, 9, rect.width - (leftAlignedTitle ? 280 : 40), 49),
            title, 25, true, UI.NativeHeadingColor,
            leftAlignedTitle ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter);
        if (!leftAlignedTitle) UI.AddDivider(modal.transform, 22, 53, rect.width - 44);
        return modal.transform;
    }
    /// <summary>
    /// Draws one 240-wide button centered horizontally, with its bottom edge at the standard dialog
    /// padding.
    /// </summary>
    private Button NativeDialogSingleAction(Transform modal, float width, float height, System.Action action, string label = "Confirm") =>
        AddPrimaryButton(modal, new((width - 240) / 2, height - NativeDialogBottomPadding - NativeDialogButtonHeight, 240, NativeDialogButtonHeight), label, action);
    /// <summary>
    /// Splits the width minus 60 into two equal buttons, Cancel left and confirm right. For a width
    /// of 500 each is 220 wide and confirm starts at x 260. The confirm button is returned so
    /// callers can change it later.
    /// </summary>
    private Button NativeDialogActions(Transform modal, float width, float height, System.Action cancel, System.Action execute, bool enabled = true, string confirm = "Confirm")
    {
        var buttonWidth = (width - 60) / 2;
        var y = height - NativeDialogBottomPadding - NativeDialogButtonHeight;
        AddButton(modal, new(NativeUpgradeRightPadding, y, buttonWidth, NativeDialogButtonHeight), "Cancel", cancel, true, true, UI.ButtonKind.Normal);
        return AddPrimaryButton(modal, new(40 + buttonWidth, y, buttonWidth, NativeDialogButtonHeight), confirm, execute, enabled);
    }

    /// <summary>
    /// Gallery pages 18 to 20 count as postal previews.
    /// </summary>
    private bool GalleryPostal => GalleryActive && _galleryIndex is >= 18 and <= 20;
    private bool GalleryActive => _galleryState != null;

    private void OpenGalleryExportCommand(Terminal.ConsoleEventArgs args) => OpenGallery(args, true);

    /// <summary>
    /// Requires authorized RemoveRestrictions, a loaded and synchronized world, and no transaction,
    /// recovery or request still in flight. Otherwise the preview state could replace the menu
    /// while real work is pending.
    /// </summary>
    private void OpenGallery(Terminal.ConsoleEventArgs args, bool export)
    {
        if (!RestrictionsRemoved)
        {
            args.Context.AddString("UI gallery requires authorized RemoveRestrictions.");
            return;
        }
        if (!NativeMenuAvailable || State == null || WorldUid == 0 || Player.m_localPlayer == null || Hud.instance == null)
        {
            args.Context.AddString("Load a world and wait for economy synchronization first.");
            return;
        }
        if (_cartActive || _cartAwaiting || _paymentJournal != null || _paymentBlocked || _mailRecovery != null || _mailRecoveryBlocked || _hostPurchase != null || _hostPurchaseBlocked || _commissionDepositToken != 0 || _resetRequestToken != 0 || _mailClaimToken != 0 || _mailQuoteToken != 0 || _mailCartToken != 0 || SettlementBusy)
        {
            args.Context.AddString("Finish pending transactions before opening the gallery.");
            return;
        }
        // An open gallery is closed first, so the values saved below are the player's own and not
        // the previous gallery's.
        if (GalleryActive) CloseGallery();
        if (_nativeRoot != null) _nativeRoot.SetActive(false);
        ResetNativeMenu();
        _savedGalleryScroll = new(_nativeScrollPositions, StringComparer.Ordinal);
        _savedGalleryShop = new(_shopAmounts, StringComparer.Ordinal);
        _savedGallerySearch = _leaderSearch;
        _savedGalleryCommodity = _leaderCommodity;
        _savedGalleryCommodityTab = _leaderCommodities;
        _savedGallerySort = _leaderMetric;
        _savedGalleryDescending = _leaderSortDescending;
        _galleryWorld = WorldUid;
        // Remembers whether the console is visible; UpdateGallery then waits until the console is
        // closed before reacting to keys.
        _galleryAwaitConsole = Console.IsVisible();
        ShowGalleryPage(0);
        _galleryExportRequested = export;
        args.Context.AddString(export
            ? "Close the console with F5 to export all gallery screenshots. Esc cancels."
            : "UI gallery: close the console with F5. Page Down next, Page Up previous, Esc exits. Preview only.");
    }
    /// <summary>
    /// Runs each frame. It closes the gallery if restrictions, state, player or menu go away, or if
    /// the world changes.
    /// </summary>
    private void UpdateGallery()
    {
        if (!GalleryActive) return;
        if (!RestrictionsRemoved || State == null || ZNet.instance == null || Player.m_localPlayer == null ||
            WorldUid != _galleryWorld || !NativeMenuAvailable)
        {
            CloseGallery();
            return;
        }
        if (Console.IsVisible()) { _galleryAwaitConsole = true; return; }
        // Skips the frame in which the console closed, so the keypress that closed it is not read
        // as gallery input.
        if (_galleryAwaitConsole)
        {
            _galleryAwaitConsole = false;
            return;
        }
        if (_galleryExportRequested && !_galleryExportRunning)
        {
            _galleryExportRequested = false;
            _galleryExportRunning = true;
            // The coroutine gets the generation it was started with. CloseGallery increments the
            // counter, so after a close that value no longer matches.
            var generation = ++_galleryExportGeneration;
            StartCoroutine(ExportGalleryScreenshots(generation));
            return;
        }
        if (_galleryExportRunning) return;
        // Paging wraps around in both directions: Page Up on page 0 goes to GalleryPageCount - 1.
        if (Input.GetKeyDown(KeyCode.PageDown))
            ShowGalleryPage((_galleryIndex + 1) % GalleryPageCount);
        else if (Input.GetKeyDown(KeyCode.PageUp))
            ShowGalleryPage((_galleryIndex - 1 + GalleryPageCount) % GalleryPageCount);
    }
    /// <summary>
    /// Throws away the synthetic state and gallery-only inventory, then copies the saved
    /// dictionaries back into the live ones and restores the leaderboard filters. The saved copies
    /// are dropped after restoring, so a second close restores nothing.
    /// </summary>
    private void CloseGallery()
    {
        if (!GalleryActive) return;
        _galleryExportRequested = _galleryExportRunning = false;
        ++_galleryExportGeneration;
        if (_nativeRoot != null) _nativeRoot.SetActive(false);
        ResetNativeMenu();
        _galleryState = null;
        _galleryInventory.Clear();
        _nativeScrollPositions.Clear();
        if (_savedGalleryScroll != null)
            foreach (var pair in _savedGalleryScroll) _nativeScrollPositions[pair.Key] = pair.Value;
        _shopAmounts.Clear();
        if (_savedGalleryShop != null)
            foreach (var pair in _savedGalleryShop) _shopAmounts[pair.Key] = pair.Value;
        _leaderSearch = _savedGallerySearch;
        _leaderCommodity = _savedGalleryCommodity;
        _leaderCommodities = _savedGalleryCommodityTab;
        _leaderMetric = _savedGallerySort;
        _leaderSortDescending = _savedGalleryDescending;
        _savedGalleryScroll = null;
        _savedGalleryShop = null;
        _navigation.Open(MenuPage.None);
        _galleryMailSelected.Clear();
        ClearGalleryPrompts();
        _contract = null;
        _interactionAnchor = null;
        _nativeDirty = true;
        // Holds the camera for 0.15 s of unscaled time after closing.
        _cameraReleaseAt = Time.unscaledTime + .15f;
    }
    /// <summary>
    /// Reopens the current navigation page, clears confirmation fields and messages, and cancels
    /// the cart, so that no prompt carries over from the page shown before.
    /// </summary>
    private void ClearGalleryPrompts()
    {
        _navigation.Open(_navigation.Page);
        _staleOfferRefundFailed = false;
        _confirmedContract = null;
        _confirmedAmounts = null;
        _tradeMessage = _buyFeedback = null;
        CancelCart();
    }
    /// <summary>
    /// Each page is rebuilt from scratch: menu, selections, scroll, shop amounts, inventory and
    /// prompts are reset, and then only the state that page illustrates is added.
    /// </summary>
    private void ShowGalleryPage(int page)
    {
        if (_nativeBody != null) _nativeBody.SetActive(false);
        ResetNativeMenu();
        _galleryIndex = page;
        _galleryMailSelected.Clear();
        if (page == 17)
            _galleryMailSelected.UnionWith(new[] { "Coins", "Feathers" });
        _nativeScrollPositions.Clear();
        _shopAmounts.Clear();
        _galleryInventory.Clear();
        ClearGalleryPrompts();
        _interactionAnchor = null;
        _merchant = "Woodland";
        // "and" binds tighter than "or", so the development branch covers pages 4 through 8 plus
        // 12 and 14.
        if (page is 16 or 17 or 21) _navigation.Open(MenuPage.Mailbox);
        else if (page is 9 or 10) _navigation.Open(MenuPage.Leaderboard);
        else if (page is >= 4 and <= 8 or 12 or 14) _navigation.Open(MenuPage.Development);
        else _navigation.Open(MenuPage.Trading);
        _leaderCommodities = page == 10;
        _leaderMetric = _leaderCommodities ? LeaderMetric.Commodity : LeaderMetric.Coins;
        _leaderSortDescending = true;
        _leaderSearch = "";
        _leaderCommodity = _leaderCommodities ? "Feathers" : "";
        var now = DateTime.UtcNow.Ticks;
        var playerId = Player.m_localPlayer.GetPlayerID();
        _galleryState = new()
        {
            ConstructionMinutes = 15,
            NextGlobalOfferRefreshUtcTicks = now + TimeSpan.FromMinutes(42).Ticks
        };
        _galleryState.Normalize();
        // Page 8 and pages 16 and up use tier 7, and page 14 uses tier 6. Other pages use 3 or 4
        // depending on IsDevelopment, which is read after the navigation page above has been
        // opened.
        var merchantTier = page is 8 or >= 16 ? 7 : page == 14 ? 6 : IsDevelopment ? 3 : 4;
        _galleryState.SetPreviewTier(_merchant, merchantTier);
        if (page >= 16) _galleryState.SetPreviewTier("Agricultural", 7);
        var merchantState = _galleryState.FindMerchant(_merchant);
        // The first premium offer already unlocked at this level, with positive base stock and
        // registered, is stocked in full.
        var premium = MerchantBuyCatalog.All.FirstOrDefault(x => x.Merchant == _merchant &&
            x.Premium && x.UnlockTier <= merchantState.Level && x.BaseStock > 0 && MerchantBuyCatalog.IsRegistered(x));
        if (premium != null)
            _galleryState.AddStock(new MerchantStockEntry { Merchant = _merchant, Prefab = premium.Prefab,
                Remaining = premium.BaseStock, PremiumOffered = true });
        var assignment = new AssignedContract
        {
            Merchant = _merchant,
            Player = playerId,
            ContractId = "Woodland_Random_Preview",
            Tier = 2,
            RequirementsSnapshot = "Raspberry:36,Feathers:24,Resin:52",
            RewardSnapshot = 1100,
            ItemRewardsSnapshot = BountyCatalog.FormatRewards(BountyCatalog.MakeEnchantingRewards(2, false, 3, new(42))),
            CommodityValuesSnapshot = "1,1,1",
            AssignedUtcTicks = now,
            ExpiresUtcTicks = _galleryState.NextGlobalOfferRefreshUtcTicks
        };
        // Page 13 shows the grand commission variant. It has five requirements, and inventory for
        // the two extra items matches their amounts.
        if (page == 13)
        {
            _galleryState.SetPreviewTier(_merchant, Tuning.Progression.GrandTier);
            merchantState = _galleryState.FindMerchant(_merchant);
            assignment.Tier = merchantState.Level;
            assignment.Grand = true;
            assignment.PreferredPrefab = "Feathers";
            assignment.RequirementsSnapshot = "Raspberry:36,Resin:52,Honey:42,Blueberries:30,Feathers:24";
            assignment.CommodityValuesSnapshot = "1,1,1,1,1";
            _galleryInventory["Blueberries"] = 30;
            assignment.RewardSnapshot = 2600;
            assignment.ItemRewardsSnapshot = BountyCatalog.FormatRewards(BountyCatalog.MakeEnchantingRewards(assignment.Tier, true, 6, new(42)));
            _galleryInventory["Honey"] = 42;
        }
        var preview = BountyCatalog.FromAssignment(assignment);
        // Pages 1, 2 and 19 show a fully deposited commission. Pages 0, 13, 15 and 20 show a third
        // deposited, with integer division: 36, 24 and 52 become 12, 8 and 17.
        if (page is 1 or 2 or 19)
            foreach (var item in preview.Items) assignment.RecordDeposit(item.Prefab, item.Amount);
        else if (page is 0 or 13 or 15 or 20)
            foreach (var item in preview.Items) assignment.RecordDeposit(item.Prefab, item.Amount / 3);
        _galleryState.AddAssignment(assignment);
        // Page 0 shows one sold-out offer and one offer with up to 3 units preselected, capped by
        // its buy limit.
        if (page == 0)
        {
            var soldOut = MerchantBuyCatalog.Eligible(_merchant, merchantState.Level, MenuState)
                .FirstOrDefault(x => x.Prefab == "PineCone");
            if (soldOut != null) _galleryState.SetStock(_merchant, soldOut.Prefab, 0);
            var limited = MerchantBuyCatalog.Eligible(_merchant, merchantState.Level, MenuState)
                .FirstOrDefault(x => x.Prefab == "BirchSeeds");
            if (limited != null) _shopAmounts[limited.Key] = Math.Min(3, BuyLimit(limited));
        }
        _galleryInventory["Raspberry"] = 36;
        // On page 0, Feathers and Resin are held below what is still owed (10 held against 16
        // outstanding Feathers). This shows limited contributions.
        _galleryInventory["Feathers"] = page == 0 ? 10 : 24;
        _galleryInventory["Resin"] = page == 0 ? 19 : 52;
        _galleryInventory["Coins"] = 2950;
        _contract = MenuContract();
        // Pages 6, 7 and 12 fill each upgrade requirement completely. Other pages fill requirement
        // i with required/(i+2): a half, then a third, and so on. The player owns half of each
        // contribution and holds half the requirement in inventory. For a requirement of 40 at i
        // 0: 20 contributed, 10 owned, 20 held.
        if (IsDevelopment && merchantState.Level < 7)
        {
            var upgradeRequirements = MerchantUpgradeCatalog.ForLevel(merchantState.Level);
            for (var i = 0; i < upgradeRequirements.Length; i++)
            {
                var required = upgradeRequirements[i].Amount;
                var contribution = page is 6 or 7 or 12 ? required : required / (i + 2);
                _galleryState.AddContribution(merchantState, upgradeRequirements[i].Prefab, contribution);
                _galleryState.RecordOwnedContribution(_merchant, playerId, merchantState.Level,
                    upgradeRequirements[i].Prefab, contribution / 2);
                _galleryInventory[upgradeRequirements[i].Prefab] = required / 2;
            }
        }
        // Construction started 3 minutes ago and ends in 12. That matches the 15-minute
        // ConstructionMinutes, so the bar shows about 20%.
        if (page == 7) _galleryState.SetConstruction(_merchant, merchantState.Level + 1,
            now - TimeSpan.FromMinutes(3).Ticks, now + TimeSpan.FromMinutes(12).Ticks);
        if (page is 2 or 19) OpenTradeConfirmation();
        // Preselects up to 8 of the first item. Page 20 also opens the review dialog on top of the
        // picker.
        if (page is 15 or 20)
        {
            OpenCommissionContributionPicker();
            if (_commissionDepositAmounts.Length > 0)
                _commissionDepositAmounts[0] = Math.Min(8, CommissionDepositLimit(_commissionDepositContract.Items[0], MenuAssignment()));
            _navigation.Set(MenuDialog.DepositReview, page == 20);
        }
        // Spends a 2500 budget on up to three buyable offers, at most 12 units each. At a unit
        // price of 150 that is 12 units and 700 left. If nothing fits the budget, the cheapest
        // buyable offer gets one unit.
        if (page is 3 or 18)
        {
            var budget = 2500;
            foreach (var item in MerchantBuyCatalog.Eligible(_merchant, merchantState.Level, MenuState).Where(x => BuyLimit(x) > 0).Take(3))
            {
                var unit = Math.Max(1, MerchantBuyCatalog.DiscountedUnitPrice(item, merchantState.Level, MenuState));
                var quantity = Math.Min(Math.Min(12, BuyLimit(item)), budget / unit);
                _shopAmounts[item.Key] = quantity;
                budget -= quantity * unit;
            }
            var cart = SelectedCart(out var subtotal);
            if (cart.Count == 0)
            {
                var fallback = MerchantBuyCatalog.Eligible(_merchant, merchantState.Level, MenuState).Where(x => BuyLimit(x) > 0)
                    .OrderBy(x => MerchantBuyCatalog.DiscountedUnitPrice(x, merchantState.Level, MenuState)).FirstOrDefault();
                if (fallback != null) _shopAmounts[fallback.Key] = 1;
                cart = SelectedCart(out subtotal);
            }
            // Coins are raised to cover the cart subtotal plus postage and 500, never below 2950,
            // and clamped to the int range.
            _galleryInventory["Coins"] = (int)Math.Min(int.MaxValue, Math.Max(2950L, subtotal + Postage + 500));
            SetCartConfirmation(cart, subtotal);
        }
        if (page == 5) OpenContributionPicker();
        // Page 5 shows one positive and one negative amount, so the picker displays both a
        // contribution and a withdrawal.
        if (page == 5 && _selectedUpgradeAmounts.Length > 0)
        {
            _selectedUpgradeAmounts[0] = 20;
            if (_selectedUpgradeAmounts.Length > 1) _selectedUpgradeAmounts[1] = -10;
        }
        if (page == 6) OpenUpgradeConfirmation();
        if (page == 11) _navigation.Set(MenuDialog.StaleOffer, true);
        // Adds 15 rival entries. Merchants cycle through EconomyState.Types, and values fall
        // steadily: coins from 43850 to 9270 and trades from 38 to 10.
        if (IsLeaderboard)
        {
            var names = new[] { "Eirik", "Sigrid", "Astrid", "Leif", "Freya", "Runa", "Bjorn", "Ingrid", "Kari", "Torsten", "Hilda", "Liv", "Nils", "Sven", "Saga" };
            for (var i = 0; i < names.Length; i++)
            {
                var rival = new MerchantLeaderboardEntry
                {
                    Merchant = EconomyState.Types[i % EconomyState.Types.Length],
                    Player = i + 1,
                    PlayerName = names[i],
                    CoinsEarned = 43850 - i * 2470,
                    Trades = 38 - i * 2,
                    UpgradesStarted = i % 5
                };
                rival.RecordTradedCommodity("Feathers", 960 - i * 47);
                rival.RecordTradedCommodity("Resin", 2200 - i * 89);
                _galleryState.AddLeader(rival);
            }
        }
        _nativeDirty = true;
    }
    /// <summary>
    /// Turns off keyboard navigation, strips runtime click and edit listeners, disables repeat
    /// buttons, and makes inputs read-only. Inactive children are included. RemoveAllListeners does
    /// not affect listeners added in the inspector.
    /// </summary>
    private static void MakeGalleryReadOnly(GameObject root)
    {
        foreach (var selectable in root.GetComponentsInChildren<Selectable>(true))
        {
            var navigation = selectable.navigation;
            navigation.mode = Navigation.Mode.None;
            selectable.navigation = navigation;
        }
        foreach (var button in root.GetComponentsInChildren<Button>(true)) button.onClick.RemoveAllListeners();
        foreach (var button in root.GetComponentsInChildren<NativeRepeatButton>(true)) button.enabled = false;
        foreach (var input in root.GetComponentsInChildren<InputField>(true))
        {
            input.onValueChanged.RemoveAllListeners();
            input.onEndEdit.RemoveAllListeners();
            input.readOnly = true;
        }
    }
    /// <summary>
    /// A gate row has an optional 28-unit icon, a label that is dimmed and struck through once met,
    /// and a 21-unit tier disc on the right. For a row height of 32 the disc sits at y 5.5.
    /// </summary>
    private static void NativeGate(Transform parent, Rect rect, string label, bool met, string iconPrefab = null)
    {
        var row = UI.AddContainer(parent, rect).transform;
        if (!string.IsNullOrEmpty(iconPrefab))
            UI.AddIcon(row, new(7, 2, 28, 28), iconPrefab);
        var text = UI.AddText(row, new(47, 0, rect.width - 105, rect.height), label,
            17, false, met ? UI.NativeDisabledText : Color.white, TextAnchor.MiddleLeft);
        if (met) UI.NativeStrikeText(text);
        UI.NativeTierDisc(row, new(rect.width - 39 + 1.5F, (rect.height - 21) / 2,
            21, 21), met ? UI.NativeHeadingColor : UI.NativeInactiveTierColor, true);
    }
    /// <summary>
    /// The current tier gets the active color. Lower tiers get the heading color blended 22% toward
    /// the progress track, and higher tiers get the inactive color. A gold rim marks the current
    /// tier, and the next one as well when highlightNext is set. The transparent hit-area image
    /// lets the face receive pointer events for its tooltip.
    /// </summary>
    private static GameObject NativeMarkerFace(Transform parent, Rect rect, int tier, int current, bool highlightNext)
    {
        var target = UI.AddContainer(parent, rect, false);
        target.AddComponent<Image>().color = UI.NativeHitArea;
        var color = UI.NativeInactiveTierColor;
        if (tier == current) color = UI.NativeActiveTierColor;
        else if (tier < current) color = Color.Lerp(UI.NativeHeadingColor, UI.NativeProgressTrack, .22F);
        var goldRim = tier == current || (highlightNext && tier == current + 1);
        UI.NativeTierDisc(target.transform, new(0, 0, rect.width, rect.height), color, goldRim);
        return target;
    }
    /// <summary>
    /// The tooltip text is built in a lambda, so the commodity count uses _merchant as it is at the
    /// moment the tooltip is shown.
    /// </summary>
    private void NativeTierMarker(Transform parent, Rect rect, int tier, int current, Text hint, bool highlightNext = false) =>
        UI.NativeMarkerTooltip(NativeMarkerFace(parent, rect, tier, current, highlightNext), hint,
            () => "Tier " + ToRoman(tier) + "  " + BountyCatalog.CommodityCount(_merchant, tier) + " commodities");
    private void NativeProgressFooter(Transform parent, Rect rect, float ratio)
    {
        // The percentage is floored and capped at 99, so even a ratio of 1 reads "99% Complete".
        // The bar itself receives the unclamped ratio.
        UI.NativeProgress(parent, rect, ratio, Mathf.Min(99, Mathf.FloorToInt(Mathf.Clamp01(ratio) * 100)) + "% Complete");
    }
    /// <summary>
    /// Price layout: no background, a 14-unit coin on the right, and a right-aligned bold number.
    /// Total layout: no coin, with a "Total:" prefix in the coin's place. Any other layout gets a
    /// row fill and a 20-unit coin on the left. The amount uses N0 formatting, so group separators
    /// follow the current culture.
    /// </summary>
    private static NativeCoinAmount AddCoins(Transform parent, Rect rect, long amount, CoinAmountLayout layout)
    {
        var row = UI.AddContainer(parent, rect, false).transform;
        var priceLabel = layout == CoinAmountLayout.Price;
        var totalLabel = layout == CoinAmountLayout.Total;
        if (!priceLabel) UI.AddFill(row, new(0, 0, rect.width, rect.height), UI.NativeRowColor);
        var coinSize = priceLabel ? 14f : 20f;
        var iconX = priceLabel ? rect.width - 18 : 8;
        var labelX = priceLabel ? 4 : 34;
        var labelWidth = priceLabel ? rect.width - 26 : rect.width - labelX - 6;
        var icon = totalLabel ? null :
            UI.AddIcon(row, new(iconX, (rect.height - coinSize) / 2, coinSize, coinSize), "Coins");
        var prefix = totalLabel ? UI.AddText(row, new(iconX, 0, 50, rect.height), "Total:" , 18,
            false, Color.white, TextAnchor.MiddleCenter) : null;
        var label = UI.AddText(row, new(labelX, 0, labelWidth, rect.height), amount.ToString("N0"),
            totalLabel ? 18 : 16, false, Color.white,
            priceLabel ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter);
        if (priceLabel) label.font = GUIManager.Instance.AveriaSerifBold;
        var result = new NativeCoinAmount
        {
            Icon = icon, Label = label, Prefix = prefix, Bounds = rect, Layout = layout
        };
        // Applies the starting amount through Set, with false as the second argument.
        result.Set(amount, false);
        return result;
    }
}
