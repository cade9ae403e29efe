/*
 * Settles merchant bounties for the local player, registers the admin merchant-reset command,
 * binds the admin-only settings, and supplies the inventory helpers that pay for and deliver
 * items. OpenTradeConfirmation takes a copy of the current contract and its outstanding amounts.
 * ExecuteTrade checks that copy against fresh state, takes any postage, and commits the settlement
 * and any mail through a single TryPersist call. Only after that does it hand out rewards. The
 * settlement fields (_submittedBounty, _submittedMerchant, _settlementToken, _settlementCompleted)
 * back TradeSubmitted and SettlementBusy, which keep the same contract from being submitted twice.
 * DeliverItems, ConsumeLocal and ConsumeNetworkItems count items by shared name and by world
 * level, so paying and receiving follow the same matching rules.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static NorroLor.UI;

namespace BeltaRa
{
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [BepInPlugin("belbevan.yamm", "Yet Another Merchant Mod", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set to the request sequence plus one just before a remote reset request is sent.
        /// </summary>
        private long _resetRequestToken;
        /// <summary>
        /// Nonzero while a settlement is in flight. FinishSettlement only accepts a reply whose
        /// token equals this value.
        /// </summary>
        private long _settlementToken;
        private float _settlementExpires;
        /// <summary>
        /// This field and _submittedBounty record what ExecuteTrade submitted. TradeSubmitted
        /// compares them with the current merchant and contract.
        /// </summary>
        private string _submittedMerchant;
        private BountySpec _submittedBounty;
        /// <summary>
        /// Set once a settlement commits. Together with TradeSubmitted it keeps SettlementBusy true
        /// until the contract changes.
        /// </summary>
        private bool _settlementCompleted;
        private const string GeneralSection = "General";
        /// <summary>
        /// These static entries are assigned in BindSettings and are null until it runs.
        /// </summary>
        private static ConfigEntry<int> ContractCooldownMinutes;
        private static ConfigEntry<int> BuildMinutes;
        private static ConfigEntry<bool> RemoveRestrictions;

        private long _mailWorld, _mailPlayer;
        private float _nextMailUpdate;
        private const int MaximumParcels = 100;

        private MailRecovery _mailRecovery;
        private bool _mailRecoveryLoaded, _mailRecoveryBlocked;
        private float _nextMailRecovery;

        private static Sprite _refreshSprite, _journalSprite, _mailSprite;

        private bool _cartActive, _cartAwaiting;
        private long _cartRequestToken;
        private int _cartIndex;
        private long _cartTotal;
        private UnityEngine.UI.Button _nativeCartReset, _nativeCartConfirm;

        private int _pickerTier, _confirmedUpgradeTarget;
        private const float DevelopmentRowsY = 47f, DevelopmentSectionPadding = 12f;
        private const string GrandBountiesDescription = "Occasional larger bounties with better rewards.", MailOrdersDescription = "Buy goods and complete bounties remotely through a mailbox.";

        private BountySpec _commissionDepositContract;
        private long _commissionDepositToken;
        private const float NativeDialogBottomPadding = 27f, NativeDialogButtonHeight = 40f, NativeDialogContentGap = 14f, NativeDialogFooterHeight = 81f;

        private EconomyState _galleryState;
        private int _galleryIndex;
        private bool _galleryAwaitConsole, _galleryExportRequested, _galleryExportRunning;
        private int _galleryExportGeneration;
        private long _galleryWorld;
        private Dictionary<string, float> _savedGalleryScroll;
        private Dictionary<string, int> _savedGalleryShop;
        private string _savedGallerySearch, _savedGalleryCommodity;
        private bool _savedGalleryCommodityTab, _savedGalleryDescending;
        private LeaderMetric _savedGallerySort;
        private const int GalleryPageCount = 22;
        private bool _leaderPercent, _leaderCommodities;
        private static Sprite _nativeRavenContrast;
        private static bool _nativeRavenContrastAttempted;
        private LeaderMetric _leaderMetric;
        private Transform _nativeCommodityList;
        private Transform _nativeCommodityTableParent, _nativeCommodityTable;
        private bool _restoringCommodityScroll;
        private const string CommodityScrollId = "commodity_list";

        private const string MailOrderLabel = "Mail Orders";
        private bool _mailInbox;
        private int _mailFee;
        private float _mailKm;
        private long _mailQuoteToken, _mailCartToken, _mailClaimToken;
        private const float MailResponseTimeout = 10f;
        private float _mailClaimExpires;
        private float _mailQuoteExpires;
        private string _mailMessage;
        private MailItem[] _mailDiscard;
        private bool _mailDiscardPending;
        private float _cameraReleaseAt;

        private Transform _interactionAnchor;
        private bool _staleOfferRefundFailed;
        private string _tradeMessage;
        private string _merchant;
        private BountySpec _contract, _confirmedContract;
        private int[] _confirmedAmounts;

        private const string CoinSound = "sfx_coins_placed", UpgradeSound = "sfx_build_hammer_wood", FallbackSound = "sfx_gui_craftitem_end";
        private string _eventTitle, _eventDetail;
        private float _eventUntil;
        private const float ConfirmationWidth = 390f;
        /// <summary>
        /// Both widths derive from ConfirmationWidth: content is 390 - 40 = 350 and rows are 390 -
        /// 58 = 332.
        /// </summary>
        private const float ConfirmationContentWidth = ConfirmationWidth - 40f;
        private const float ConfirmationRowWidth = ConfirmationWidth - 58f;
        private const float NativeUpgradeLeftPadding = 12f, NativeUpgradeRightPadding = 20f;
        private const float ContributionWidth = 823f, ContributionStride = 44f, ContributionListWidth = 783f, ContributionRowWidth = 765f;
        private const float ShopRowHeight = 36f,ShopRowPitch=40f,ShopRowWidth=436f,ShopViewportHeight = 417f,ShopNameX=42f,ShopNameWidth=158f,ShopPriceX=208f,ShopCoinX=282f;
        private const float ShopFooterX=12f,ShopFooterWidth=214f,ShopFooterY=498f,ShopFooterHeight=43f,ShopMinusX=304f,ShopStepperWidth=128f;
        private GameObject _nativeRoot, _nativeBody, _nativeBackdrop, _nativeNotice;
        private InputField _nativeSearchField;
        private bool _nativeVisible;
        private float _nativeNextRefresh;
        private int _nativeAvailabilityFingerprint;
        private bool _nativeStatePending, _nativeStockDirty;
        private List<object> _nativeContent;
        private NativeProgressBar _nativeConstructionProgress;
        private Text _nativeRefreshTimer;
        private NativeCoinAmount _nativeWallet;
        private Text _nativeCommissionTimer;
        private NativeCoinAmount _nativeCartSummary;
        private Button _nativeCartButton;
        private Text _purchaseFeedback;
        private MenuPage _renderedPage;
        private MenuDialog _renderedDialog;
        private bool _renderedReview;
        private int? _contributionInventory;
        private string _nativeNoticeText;

        private const string RequestRpc = "YAMM_Request";
        private const string ReplyRpc = "YAMM_Reply";
        private ZRoutedRpc _registeredRpc;
        private long _clientWorld;
        private long _requestSequence;
        private float _nextNetworkSync, _nextPendingCleanup;
        private int _clientRevision;
        private bool _forceSnapshot;
        private bool _remoteAdminTestAllowed;
        private bool _lastRestrictionsRequested;

        private long _lastStockNoticeEpoch;
        private int _highestAnnouncedRevision;
        private const float SyncRetrySeconds = 3f, SyncCheckSeconds = 90f;
        private PaymentJournal _hostPurchase;
        private bool _hostPurchaseLoaded, _hostPurchaseBlocked;
        private float _nextHostRecovery;

        /// <summary>
        /// Shown when a commit fails and there is no postage to return.
        /// </summary>
        private const string SaveRejected = "Economy change could not be saved. No change committed.";
        private const string PaymentReturned = "Economy change could not be saved. Payment returned.";
        private const string RefundInterrupted = "Payment return interrupted. Contact admin; do not retry.";
        private const string PaymentInterrupted = "Inventory payment interrupted. Contact admin; do not retry.";
        private const string PaymentChanged = "Inventory changed; transaction cancelled.";
        private const float PaymentRecoverySeconds = 5f;
        private PaymentJournal _paymentJournal;
        private bool _paymentLoaded, _paymentBlocked, _resumeCartAfterRecovery;
        private float _nextPaymentRecovery;

        private float _nextWorldUpdate;
        private bool _stockNoticePending;
        private string _buyFeedback;
        private const float ErrorFeedbackSeconds = 2f;
        private const float SuccessFeedbackSeconds = 4.5f;
        private float _buyFeedbackUntil;
        private bool _buyError;

        /// <summary>
        /// True only when the submitted bounty matches the current contract by merchant, Id and
        /// AssignedUtcTicks. A reassigned offer with the same Id but a new assignment time does not
        /// count as submitted.
        /// </summary>
        private bool TradeSubmitted => !GalleryActive && _submittedBounty != null && _contract != null && _submittedMerchant == _merchant && _submittedBounty.Id == _contract.Id && _submittedBounty.AssignedUtcTicks == _contract.AssignedUtcTicks;
        /// <summary>
        /// Busy while a settlement token is outstanding. It also stays busy after completion for as
        /// long as the completed bounty is still the current contract, which blocks resubmitting
        /// it.
        /// </summary>
        private bool SettlementBusy => !GalleryActive && (_settlementToken != 0 || (_settlementCompleted && TradeSubmitted));
        /// <summary>
        /// Each command registers itself when constructed, so the instances are not kept.
        /// </summary>
        private void RegisterEconomyAdminCommands()
        {
            new Terminal.ConsoleCommand("yamm_ui_gallery", "Export all economy gallery screens to PNG files (authorized admin mode). Close F5 console to start.", OpenGalleryExportCommand, isNetwork: true);
            new Terminal.ConsoleCommand("yamm_reset_merchants", "Reset all merchant upgrades and deposits (admin test mode). Usage: yamm_reset_merchants", ResetMerchantsCommand, isNetwork: true);
        }
        /// <summary>
        /// Writes the message to the log, and also to the console when one exists.
        /// </summary>
        private static void ReportAdminReset(string message) { Log.LogInfo(message); Console.instance?.AddString(message); }
        /// <summary>
        /// Clears the cart, the open dialogs, the confirmed contract, the upgrade picker, the shop
        /// amounts and the cached notices after a reset. The contract is fetched again only while
        /// trading, because it was cleared just before.
        /// </summary>
        private void RefreshAfterMerchantReset()
        {
            if (GalleryActive) CloseGallery();
            CancelCart();
            _navigation.Set(MenuDialog.Settlement | MenuDialog.Upgrade | MenuDialog.Contributions, false);
            _contract = _confirmedContract = null; _confirmedAmounts = null; _confirmedUpgradeTarget = 0;
            _selectedUpgradeAmounts = Array.Empty<int>(); _pickerItems = Array.Empty<MerchantUpgradeResource>(); _tradeMessage = null;
            _shopAmounts.Clear();
            _nativeAvailabilityFingerprint = 0;
            _nativeDirty = true;
            _worldNotices.ClearTiers();
            InvalidateLeaderboardCache();
            if (_navigation.IsTrading) _contract = CurrentContract();
        }
        /// <summary>
        /// Refuses unless restrictions are removed. Any extra argument prints the warning text
        /// instead of resetting. Remote clients send a request, and only the server changes the
        /// state directly.
        /// </summary>
        private void ResetMerchantsCommand(Terminal.ConsoleEventArgs args)
        {
            if (!RestrictionsRemoved)
            {
                args.Context.AddString("Merchant reset requires authorized RemoveRestrictions. Enable it and allow economy synchronization first.");
                return;
            }
            if (args.Length != 1)
            {
                args.Context.AddString("Resets ALL merchant tiers, upgrade deposits and construction without refunds. Upgrade leaderboard counts reset; bounty deposits, normal stock and trade history are retained. Run: yamm_reset_merchants");
                return;
            }
            if (State == null || ZNet.instance == null) { args.Context.AddString("World economy is not loaded."); return; }
            if (RemoteClient)
            {
                if (!NetworkReady || Player.m_localPlayer == null) { args.Context.AddString("Economy connection is not ready."); return; }
                // Records the token expected for this request before SendMerchantRequest runs.
                _resetRequestToken = _requestSequence + 1;
                SendMerchantRequest(Request.ResetUpgrades, "", "", 0, null);
                args.Context.AddString("Merchant reset requested.");
                return;
            }
            // A process that is neither remote client nor server returns without a message.
            if (!ZNet.instance.IsServer()) return;
            // Refuses while any transaction is still pending, so the reset cannot interleave with
            // one.
            if (_pending.Count > 0) { args.Context.AddString("Finish pending transactions before resetting."); return; }
            // If TryPersist returns false, nothing past this point runs and local UI state is left
            // as it was.
            if (!TryPersist(State.ResetMerchantUpgrades, null)) { args.Context.AddString("Reset could not be saved. No changes committed. Check server log."); return; }
            RefreshAfterMerchantReset();
            args.Context.AddString("All merchant upgrades reset to Tier I.");
            Log.LogInfo("All merchant upgrades reset to Tier I.");
        }
        /// <summary>
        /// Forgets the submission only if it has not completed and no reply is awaited. Cancelling
        /// during an in-flight settlement keeps the tracking in place.
        /// </summary>
        private void CancelTradeConfirmation()
        {
            _navigation.Set(MenuDialog.Settlement, false);
            if (TradeSubmitted && !_settlementCompleted && _settlementToken == 0) _submittedBounty = null;
        }
        /// <summary>
        /// Returns every settlement field to its idle value, including the completed flag that
        /// SettlementBusy reads.
        /// </summary>
        private void ResetSettlement()
        {
            _settlementToken = 0;
            _settlementExpires = 0;
            _submittedBounty = null;
            _submittedMerchant = null;
            _settlementCompleted = false;
        }
        /// <summary>
        /// Ignores a zero token or one for an older request, so late replies cannot overwrite the
        /// current settlement.
        /// </summary>
        private void FinishSettlement(long token, bool completed)
        {
            if (token == 0 || token != _settlementToken) return;
            _settlementToken = 0;
            _settlementCompleted = completed;
            _nativeDirty = true;
        }
        /// <summary>
        /// Opens the settlement dialog only if CheckTrade is ready. It stores a copy of the
        /// contract and the per-item outstanding amounts, and ExecuteTrade later compares these
        /// with fresh values.
        /// </summary>
        private void OpenTradeConfirmation()
        {
            TradeCheck check = CheckTrade();
            if (!check.Ready)
            {
                _tradeMessage = "Trade unavailable " + TradeMessage(check);
                return;
            }
            _staleOfferRefundFailed = false;
            _confirmedContract = BountyOffer.Copy(_contract);
            // The dialog opens only when the copy is non-null. The outstanding amounts are
            // computed only in that case.
            _navigation.Set(MenuDialog.Settlement, _confirmedContract != null);
            if (_navigation.Has(MenuDialog.Settlement))
            {
                AssignedContract assignment = MenuAssignment();
                _confirmedAmounts = _confirmedContract.Items.Select(item => BountyValidation.Outstanding(item, assignment)).ToArray();
            }
        }
        private AssignedContract CurrentAssignment()
        {
            return State == null || Player.m_localPlayer == null ? null : State.Assigned(_merchant, Player.m_localPlayer.GetPlayerID());
        }
        /// <summary>
        /// On the host this may refresh the player's offer, saving if RefreshOffer reports a
        /// change. Remote clients skip the refresh and only read state. Returns null when the
        /// state, the local player or the network is missing.
        /// </summary>
        private BountySpec CurrentContract()
        {
            if (State == null || Player.m_localPlayer == null || ZNet.instance == null) return null;
            long player = Player.m_localPlayer.GetPlayerID();
            long now = DateTime.UtcNow.Ticks;
            if (!RemoteClient && BountyOffers.RefreshOffer(State, _merchant, player, ContractCooldownMinutes.Value, now, true, RestrictionsRemoved)) Save();
            return BountyCatalog.FromAssignment(ActivePurchaseCommission(_merchant, player, now, RestrictionsRemoved));
        }
        /// <summary>
        /// Returns the first failing condition in a fixed order: settling, waiting, no assignment,
        /// cooldown, then each item's registration and deposit, coin registration, reward
        /// registration, and postage. Cooldown is skipped when menu restrictions are removed, and
        /// it reports the remaining ticks.
        /// </summary>
        private TradeCheck CheckTrade()
        {
            if (SettlementBusy)
                return new TradeCheck(TradeStatus.Settling, 0, null);
            if (_commissionDepositToken != 0 || IsDevelopment || _contract == null || MenuState == null || ZNet.instance == null)
                return new TradeCheck(TradeStatus.Waiting, 0, null);
            Player local = Player.m_localPlayer;
            AssignedContract assignment = local == null ? null : MenuAssignment();
            if (assignment == null)
                return new TradeCheck(TradeStatus.Incomplete, 0, null);
            long left = MenuState.CooldownRemainingTicks(_merchant, local.GetPlayerID(), DateTime.UtcNow.Ticks, ContractCooldownMinutes.Value);
            if (!MenuRestrictionsRemoved && left > 0) return new TradeCheck(TradeStatus.Cooldown, left, null);
            foreach (BountyItem offered in _contract.Items)
            {
                if (!Compatibility.Registered(offered.Prefab))
                    return new TradeCheck(TradeStatus.MissingItem, 0, offered.Prefab);
                // Checks deposits item by item. A shortfall on any item reports Incomplete even if
                // later items are unregistered.
                if (assignment.Deposited(offered.Prefab) < offered.Amount) return new TradeCheck(TradeStatus.Incomplete, 0, null);
            }
            if (!Compatibility.Registered("Coins"))
                return new TradeCheck(TradeStatus.MissingReward, 0, "Coins");
            if (_contract.RewardItems != null)
            {
                foreach (RewardItemSpec reward in _contract.RewardItems)
                {
                    if (!Compatibility.Registered(reward.Prefab))
                        return new TradeCheck(TradeStatus.MissingReward, 0, reward.Prefab);
                }
            }
            // Being unable to pay postage is also reported as MissingReward.
            return new TradeCheck(CanPayPostage ? TradeStatus.Ready : TradeStatus.MissingReward, 0, null);
        }
        /// <summary>
        /// Settles the confirmed bounty. Remote clients go through BeginRemoteTrade. The host
        /// checks the contract again, checks the outstanding snapshot, takes any postage, persists,
        /// and then delivers rewards or dispatches mail.
        /// </summary>
        private void ExecuteTrade()
        {
            if (GalleryActive || !_navigation.Has(MenuDialog.Settlement) || _settlementToken != 0) return;
            _navigation.Set(MenuDialog.Settlement, false);
            // The submission is recorded before branching, so TradeSubmitted also holds on the
            // remote path.
            _submittedMerchant = _merchant;
            _submittedBounty = _confirmedContract;
            _settlementCompleted = false;
            _tradeMessage = _buyFeedback = null;
            if (RemoteClient) { BeginRemoteTrade(); return; }
            BountySpec current = State == null ? null : CurrentContract();
            // A contract that changed since confirmation replaces the stale copy and opens the
            // StaleOffer dialog before anything is consumed.
            if (State == null || !BountyOffer.SameContract(current, _confirmedContract))
            { _confirmedContract = null; _contract = current; _tradeMessage = "Bounty changed. No items consumed."; _navigation.Set(MenuDialog.StaleOffer, true); return; }
            TradeCheck check = CheckTrade();
            if (!check.Ready)
            { _tradeMessage = "Submission cancelled: " + TradeMessage(check); return; }
            Player player = Player.m_localPlayer;
            AssignedContract assignment = CurrentAssignment();
            if (assignment == null) return;
            // Outstanding amounts are recomputed and must equal the confirmed snapshot element by
            // element, otherwise the user has to review again.
            int[] outstanding = _contract.Items.Select(item => BountyValidation.Outstanding(item, assignment)).ToArray();
            if (_confirmedAmounts == null || !_confirmedAmounts.SequenceEqual(outstanding))
            { _tradeMessage = "Inventory or progress changed. Review and confirm again."; _confirmedContract = null; _confirmedAmounts = null; _navigation.Set(MenuDialog.StaleOffer, true); return; }
            // Settlement needs every outstanding amount to be zero and the deposits to match
            // exactly.
            if (outstanding.Any(amount => amount != 0) || !BountyValidation.HasExactPayment(assignment, _contract, outstanding))
            { _tradeMessage = TradeMessage(new TradeCheck(TradeStatus.Incomplete, 0, null)); return; }
            BountySpec payout = BountyOffer.Copy(_contract);
            int postage = 0;
            // Postage is taken before the commit, so a failed commit returns it below. With
            // restrictions removed, no payment is taken.
            if (MailMode)
            {
                if (!ValidateLocalPostage(out postage) || !CanQueueMail(player.GetPlayerID())) { _tradeMessage = "Postage unavailable or mailbox full."; return; }
                PaymentResult payment = RestrictionsRemoved ? PaymentResult.Paid : TakePayment(new[] { "Coins" }, new[] { postage });
                _tradeMessage = PaymentMessage(payment);
                if (payment != PaymentResult.Paid) return;
            }
            // Queuing the mail and settling the bounty run in one persist delegate, so either both
            // commit or neither does.
            bool committed = TryPersist(delegate
            {
                if (MailMode) QueueMail(player.GetPlayerID(), BountyOffer.AllRewards(payout), RestrictionsRemoved);
                State.SettleBounty(assignment, payout, player.GetPlayerName(), RestrictionsRemoved, DateTime.UtcNow.Ticks);
            }, null);
            if (!committed)
            { _tradeMessage = postage > 0 && !RestrictionsRemoved ? ReturnPayment(new[] { "Coins" }, new[] { postage }) : SaveRejected; return; }
            // Marked complete before delivery, so SettlementBusy blocks resubmission even if a
            // reward fails.
            _settlementCompleted = true;
            if (MailMode)
            { MailboxTerminal.Dispatch(); }
            else foreach (RewardItemSpec reward in BountyOffer.AllRewards(payout))
            {
                try
                {
                    // The first reward that fails or throws stops delivery with an error message.
                    // Later rewards are not attempted, and the method returns before the contract
                    // is refreshed.
                    if (DeliverReward(player, reward)) continue;
                    Log.LogError($"Cannot deliver reward {reward.Prefab}. Contract retained for recovery.");
                }
                catch (Exception e) { Log.LogError($"Reward delivery interrupted: {e}"); }
                _tradeMessage = "REWARD ERROR: Contact admin; do not resubmit."; return;
            }
            _confirmedContract = null;
            _contract = CurrentContract();
            _tradeMessage = null;
            _nativeDirty = true;
        }
        /// <summary>
        /// Negative input clamps to zero. Hours are total hours, not wrapped at a day, so 26 hours
        /// 3 minutes 4 seconds becomes "26:03:04".
        /// </summary>
        private static string FormatCooldown(long ticks)
        {
            TimeSpan t = TimeSpan.FromTicks(Math.Max(0L, ticks));
            return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
        }
        /// <summary>
        /// Binds the three settings. The cooldown and construction handlers act only on the server
        /// with a loaded state.
        /// </summary>
        private void BindSettings()
        {
            ContractCooldownMinutes = Config.Bind(GeneralSection, "CooldownMinutes", 30,
                new ConfigDescription("Per-player cooldown in minutes.", new AcceptableValueRange<int>(1, 1440), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ContractCooldownMinutes.SettingChanged += (_, __) =>
            {
                if (State == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // Saves only when ResetCooldownsForConfig reports that something changed.
                if (State.ResetCooldownsForConfig(ContractCooldownMinutes.Value)) Save();
            };
            BuildMinutes = Config.Bind(GeneralSection, "ConstructionMinutes", 15,
                new ConfigDescription("Construction duration in minutes for new upgrades.", new AcceptableValueRange<int>(1, 1440), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BuildMinutes.SettingChanged += (_, __) =>
            {
                if (State == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // The clamp keeps a construction time of at least one minute.
                State.ConstructionMinutes = Math.Max(1, BuildMinutes.Value);
                Save();
            };
            RemoveRestrictions = Config.Bind(GeneralSection, "RemoveRestrictions", false,
                "Remove gameplay restrictions for authorized administrators. Also active in Valheim Debug Mode.");
            RemoveRestrictions.SettingChanged += (_, __) =>
            {
                // Zeroing the next-sync time removes its delay, and the UI is marked for a
                // rebuild.
                _nextNetworkSync = 0f;
                _nativeDirty = true;
            };
        }
        /// <summary>
        /// Binds the grand-chance and refresh-interval settings directly onto BountyCatalog before
        /// the buy catalog is initialized.
        /// </summary>
        private void InitializeCatalogs()
        {
            BountyCatalog.GrandChance = Config.Bind(GeneralSection, "GrandCommissionChancePercent", 25,
                new ConfigDescription($"Chance of a Grand Bounty when assigning a new offer at merchant tier {Tuning.Progression.GrandTier} or higher.",
                    new AcceptableValueRange<int>(0, 100), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BountyCatalog.RefreshMinutes = Config.Bind(GeneralSection, "OfferRefreshMinutes", 60,
                new ConfigDescription("Minutes between global offer refreshes.", new AcceptableValueRange<int>(1, 1440), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MerchantBuyCatalog.Initialize();
            // When the interval changes, the host schedules the next refresh from now, drops
            // unstarted offers, refills buy stock, saves, and notifies players.
            BountyCatalog.RefreshMinutes.SettingChanged += (_, __) =>
            {
                if (State == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                State.NextGlobalOfferRefreshUtcTicks = DateTime.UtcNow.AddMinutes(BountyCatalog.RefreshMinutes.Value).Ticks;
                State.DropUnstarted();
                State.RefillBuyStock();
                Save();
                PushNotice(Notice.OrdersRefreshed, "Bounty refresh interval updated.", 5f);
                BroadcastStockRefresh();
            };
        }
        /// <summary>
        /// A null reward fails. Success means the full amount was delivered.
        /// </summary>
        private static bool DeliverReward(Player player, RewardItemSpec reward)
        {
            return reward != null && DeliverReward(player, reward.Prefab, reward.Amount);
        }
        private static bool DeliverReward(Player player, string prefab, int amount)
        {
            // A zero or negative amount returns false without delivering anything.
            return amount > 0 && DeliverItems(player, prefab, amount) == amount;
        }
        /// <summary>
        /// Fills the inventory in chunks no larger than one stack and the free room, recomputing
        /// the room each round, then drops the rest in front of the player. For example, 120 items
        /// with a stack size of 50 and room for 70 add 50; if room for 20 is then reported, 20 more
        /// are added and the last 50 are dropped. It throws if a checked add or a drop fails.
        /// </summary>
        private static int DeliverItems(Player player, string prefabName, int amount)
        {
            if (player == null || ObjectDB.instance == null || amount <= 0) return 0;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null) return 0;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return 0;
            ItemDrop.ItemData template = drop.m_itemData.Clone();
            template.m_dropPrefab = prefab;
            // Delivered items carry the current world level, so CountLocal counts them as payment
            // later.
            template.m_worldLevel = (byte)Game.m_worldLevel;
            int remaining = amount;
            int maxStack = Math.Max(1, template.m_shared.m_maxStackSize);
            while (remaining > 0)
            {
                // The cast cannot overflow because the value is bounded by remaining.
                int add = (int)Math.Min(GetInventoryCapacity(inventory, template, maxStack), Math.Min(remaining, maxStack));
                if (add == 0 || !inventory.CanAddItem(template, add)) break;
                ItemDrop.ItemData stack = template.Clone();
                stack.m_stack = add;
                if (!inventory.AddItem(stack)) throw new InvalidOperationException("Inventory changed during item delivery.");
                remaining -= add;
            }
            while (remaining > 0)
            {
                int dropAmount = Math.Min(remaining, maxStack);
                // Each stack drops 0.65 units ahead of the player and 0.6 units up.
                Vector3 dropPosition = player.transform.position + player.transform.forward * 0.65f + Vector3.up * 0.6f;
                ItemDrop dropped = ItemDrop.DropItem(template, dropAmount, dropPosition, Quaternion.identity);
                ZNetView view = dropped == null ? null : dropped.GetComponent<ZNetView>();
                // A drop counts only if it has a valid network view owned locally. Otherwise the
                // method throws instead of reporting a partial count.
                if (view == null || !view.IsValid() || !view.IsOwner())
                    throw new InvalidOperationException($"World item drop failed: {prefabName}");
                remaining -= dropAmount;
            }
            return amount - remaining;
        }
        /// <summary>
        /// Empty slots times the stack size, plus the free room on stacks with the same shared
        /// name, quality and world level. It uses long so large stack sizes cannot overflow.
        /// </summary>
        private static long GetInventoryCapacity(Inventory inventory, ItemDrop.ItemData template, int maximumStackSize)
        {
            long capacity = (long)Math.Max(0, inventory.GetEmptySlots()) * maximumStackSize;
            // With a stack size of 1 no partial stack can take more, so the scan is skipped.
            if (maximumStackSize == 1)
                return capacity;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_shared.m_name != template.m_shared.m_name || item.m_quality != template.m_quality || item.m_worldLevel != template.m_worldLevel) continue;
                capacity += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
            }
            return capacity;
        }
        /// <summary>
        /// Resolves the prefab to its shared name. Returns 0 when the player or the prefab's
        /// ItemDrop is missing.
        /// </summary>
        private static int InventoryAmount(string prefab)
        {
            Player player = Player.m_localPlayer;
            GameObject item = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
            return player == null || drop == null ? 0 : CountLocal(player.GetInventory(), drop.m_itemData.m_shared.m_name);
        }
        /// <summary>
        /// Counts only stacks at or above the current world level, the same filter ConsumeLocal
        /// uses.
        /// </summary>
        private static int CountLocal(Inventory inventory, string sharedName)
        {
            if (inventory == null) return 0;
            int count = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item != null && item.m_shared.m_name == sharedName && item.m_worldLevel >= Game.m_worldLevel) count += item.m_stack;
            return count;
        }
        /// <summary>
        /// Returns false without removing anything when there are too few items. The matching
        /// stacks are copied to an array first because removal changes the inventory.
        /// </summary>
        private static bool ConsumeLocal(Inventory inventory, string sharedName, int amount)
        {
            if (CountLocal(inventory, sharedName) < amount) return false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(item => item != null && item.m_shared.m_name == sharedName && item.m_worldLevel >= Game.m_worldLevel).ToArray())
            {
                if (amount <= 0) break;
                int remove = Math.Min(amount, item.m_stack);
                // A failed removal throws, since earlier stacks may already be gone.
                if (!inventory.RemoveItem(item, remove)) throw new InvalidOperationException($"Inventory payment was interrupted: {sharedName}.");
                amount -= remove;
            }
            if (amount != 0) throw new InvalidOperationException($"Inventory payment was interrupted: {sharedName}.");
            return true;
        }
        /// <summary>
        /// Takes parallel prefab and amount arrays. It first checks that every item resolves and is
        /// present in full, then consumes them in order.
        /// </summary>
        private bool ConsumeNetworkItems(string[] prefabs, int[] amounts)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null) return false;
            Inventory inventory = player.GetInventory();
            string[] shared = new string[prefabs.Length];
            for (int i = 0; i < prefabs.Length; i++)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(prefabs[i]);
                ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) return false;
                shared[i] = drop.m_itemData.m_shared.m_name;
                if (CountLocal(inventory, shared[i]) < amounts[i]) return false;
            }
            for (int i = 0; i < prefabs.Length; i++)
                if (amounts[i] > 0 && !ConsumeLocal(inventory, shared[i], amounts[i]))
                {
                    for (int done = 0; done < i; done++)
                        if (amounts[done] > 0 && !DeliverReward(player, prefabs[done], amounts[done])) throw new InvalidOperationException($"Inventory payment was interrupted: {prefabs[done]}.");
                    return false;
                }
            return true;
        }
        /// <summary>
        /// Tries every return even after a failure, logging each one. Returns false if any delivery
        /// failed.
        /// </summary>
        private bool ReturnNetworkItems(string[] prefabs, int[] amounts)
        {
            bool ok = true;
            for (int i = 0; i < prefabs.Length; i++)
                if (amounts[i] > 0 && !DeliverReward(Player.m_localPlayer, prefabs[i], amounts[i]))
                {
                    ok = false;
                    Log.LogError($"REFUND DELIVERY FAILURE: {prefabs[i]} x {amounts[i]}");
                }
            return ok;
        }
    }
}
