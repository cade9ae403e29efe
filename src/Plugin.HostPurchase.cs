/*
 * Runs the host's own purchases through a payment journal saved to disk before each stage, so an
 * interrupted purchase can be resumed. PurchaseHost records the journal, takes the coins, marks it
 * Paid and stores a receipt in the world state. FinishHostPurchase then delivers the item, or
 * returns the coins when no receipt was stored. AcknowledgeHostPurchase deletes the journal once
 * the receipt is acknowledged, and RecoverHostPurchase resumes a leftover journal at a throttled
 * rate. These methods share _hostPurchase, _hostPurchaseBlocked and World.SavePending, and Awake
 * and Update wire the plugin's subsystems into the game loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UI = NorroLor.UI;
using UnityEngine.UI;
using System.Reflection.Emit;

namespace BeltaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake before any other initialisation runs.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        /// <summary>
        /// Assigned from the plugin's Logger at the start of Awake, so later setup steps can log.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Read once from Tuning when the type is initialised; later changes to Tuning are not seen
        /// here.
        /// </summary>
        private static readonly int MinimumPostage = Tuning.Mail.MinimumPostage;
        private static readonly int PostagePerKilometre = Tuning.Mail.PostagePerKilometre;
        private static readonly int DeliveryMinutes = Tuning.Mail.DeliveryMinutes;
        /// <summary>
        /// Built once and reused for every MailRecovery read or write.
        /// </summary>
        private static readonly XmlSerializer MailRecoveryXml = new XmlSerializer(typeof(MailRecovery));
        /// <summary>
        /// A single shared instance, so successive dialogue picks come from one random sequence.
        /// </summary>
        private static readonly System.Random DialogueRng = new System.Random();
        private static readonly string[] GalleryScreenshotNames =
        {
            "Commission_Incomplete",
            "Commission_Complete",
            "Trade",
            "Purchase",
            "Development_Locked",
            "Development_Materials",
            "Upgrade",
            "Construction",
            "Fully_Developed",
            "Leaderboard_Overview",
            "Leaderboard_Commodities",
            "Contract_Updated",
            "Development_Ready",
            "Grand_Commission",
            "Development_Tier_VII",
            "Commission_Materials",
            "Mail_Box",
            "Mail_Selection",
            "Mail_Purchase",
            "Mail_Bounty",
            "Mail_Contributions",
            "Mail_Received"
        };
        /// <summary>
        /// Serializer for PaymentJournal, the type of the purchase journal built in PurchaseHost.
        /// </summary>
        private static readonly XmlSerializer PaymentXml = new XmlSerializer(typeof(PaymentJournal));
        private readonly List<MailParcel> _remoteMail = new List<MailParcel>();
        internal MailPresence MailPresence { get; } = new MailPresence();
        private readonly HashSet<long> _mailDispatches = new HashSet<long>();
        private readonly List<CartOrder> _cartOrders = new List<CartOrder>();
        /// <summary>
        /// Starts as an empty array rather than null, so length checks and loops work before it is
        /// sized.
        /// </summary>
        private int[] _selectedUpgradeAmounts = Array.Empty<int>();
        private MerchantUpgradeResource[] _pickerItems = Array.Empty<MerchantUpgradeResource>();
        private int[] _commissionDepositAmounts = Array.Empty<int>();
        /// <summary>
        /// Ordinal comparison matches prefab keys character by character, independent of culture.
        /// </summary>
        private readonly Dictionary<string, int> _galleryInventory = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly MailItem[] _galleryMail =
        {
            new MailItem { Prefab = "Coins", Amount = 1100 },
            new MailItem { Prefab = "Feathers", Amount = 24 },
            new MailItem { Prefab = "Resin", Amount = 52 }
        };
        private readonly HashSet<string> _galleryMailSelected = new HashSet<string>(StringComparer.Ordinal);
        private bool _leaderSortDescending = true;
        private string _leaderCommodity = "";
        private string _leaderSearch = "";
        private readonly List<NativeCommodityOptionRow> _nativeCommodityOptions = new List<NativeCommodityOptionRow>();
        private readonly HashSet<string> _mailSelected = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _mailReceipt = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly MenuNavigation _navigation = new MenuNavigation();
        private readonly List<NativeStockRow> _nativeStockRows = new List<NativeStockRow>();
        /// <summary>
        /// Starts true so the first RefreshNativeMenu builds the menu.
        /// </summary>
        private bool _nativeDirty = true;
        /// <summary>
        /// Starts at -1, so a first state revision of zero or more reads as a change.
        /// </summary>
        private int _nativeStateRevision = -1;
        private readonly Dictionary<string, float> _nativeScrollPositions = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _shopAmounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<InputField> _nativeQuantityFields = new List<InputField>();
        private readonly RequestLimiter _requestLimiter = new RequestLimiter();
        private readonly SnapshotCache _snapshotCache = new SnapshotCache();
        private readonly Dictionary<long, PendingMerchantTransaction> _pending =
            new Dictionary<long, PendingMerchantTransaction>();
        private readonly HashSet<long> _serverAdminRequested = new HashSet<long>();
        private readonly WorldNotices _worldNotices = new WorldNotices();
        /// <summary>
        /// Static, so every plugin instance sees the same world session and its SavePending flag.
        /// </summary>
        private static readonly WorldSession<EconomyState> World = new WorldSession<EconomyState>();
        /// <summary>
        /// When restrictions are removed the tier is never looked up; otherwise remote trading
        /// depends on the merchant's current tier.
        /// </summary>
        private bool CanTradeRemotely(string merchant) => MenuRestrictionsRemoved ||
            Tuning.Progression.HasRemoteTrading(MenuState.Tier(merchant));
        /// <summary>
        /// Switches the mail view to the inbox and clears any message being shown.
        /// </summary>
        private void ShowMailInbox()
        {
            _mailInbox = true;
            _mailMessage = null;
        }
        /// <summary>
        /// Journal stages advance TakingPayment, Paid, ApplyingOutcome, Applied, and each is saved
        /// before the step it guards. Pending means try again later; Blocked means the journal
        /// needs attention.
        /// </summary>
        private HostPurchaseStatus PurchaseHost(BuyListing listing, int quantity, int price)
        {
            if (!HasHostContext)
            {
                return HostPurchaseStatus.Pending;
            }
            if (!LoadHostPurchase())
            {
                return HostPurchaseStatus.Blocked;
            }
            // Only one journal may exist at a time, and none is started while a world save is
            // still in progress.
            if (_hostPurchase != null || World.SavePending)
            {
                return HostPurchaseStatus.Pending;
            }
            // Tokens start from UTC ticks and only rise: if _requestSequence is 5 and ticks are
            // 638000000000000000, the token is that tick count plus one.
            _requestSequence = Math.Max(_requestSequence, DateTime.UtcNow.Ticks);
            long token = ++_requestSequence;
            // Skips any token this player already holds a receipt for, so FinishHostPurchase
            // cannot match an old receipt.
            while (State.Receipt(_mailPlayer, token) != null)
            {
                token = ++_requestSequence;
            }
            // Written before coins are taken, so a crash during payment leaves a record; a price
            // of 0 records no prefabs and no amounts.
            _hostPurchase = new PaymentJournal
            {
                Token = token,
                Status = PaymentStage.TakingPayment,
                Prefabs = price == 0 ? Array.Empty<string>() : new[] { "Coins" },
                Amounts = price == 0 ? Array.Empty<int>() : new[] { price }
            };
            // If this first save fails, no coins have been taken yet.
            if (!SavePayment(HostPurchasePath, _hostPurchase, ref _hostPurchaseBlocked))
            {
                return HostPurchaseStatus.Blocked;
            }

            PaymentResult payment = TakePayment(_hostPurchase.Prefabs, _hostPurchase.Amounts);
            // Payment may be partly taken, so the journal is blocked rather than deleted.
            if (payment == PaymentResult.Interrupted)
            {
                BlockHostPurchase();
                return HostPurchaseStatus.Blocked;
            }
            // The journal is removed and the caller is told the payment changed; if removal fails
            // the purchase is blocked.
            if (payment == PaymentResult.Changed)
            {
                return DeletePayment(HostPurchasePath, ref _hostPurchase, ref _hostPurchaseBlocked)
                    ? HostPurchaseStatus.PaymentChanged
                    : HostPurchaseStatus.Blocked;
            }
            // Saved as Paid before the world changes, so recovery knows the coins are gone.
            _hostPurchase.Status = PaymentStage.Paid;
            if (!SavePayment(HostPurchasePath, _hostPurchase, ref _hostPurchaseBlocked))
            {
                return HostPurchaseStatus.Blocked;
            }
            // The receipt carries the journal token; FinishHostPurchase finds it through
            // State.Receipt to choose between delivering and refunding.
            TransactionReceipt receipt = new TransactionReceipt
            {
                Player = _mailPlayer,
                Token = token,
                Kind = Protocol.Name(Request.Buy),
                Merchant = listing.Merchant,
                Prefab = listing.Prefab,
                Count = quantity,
                Coins = price,
                Items = new[] { listing.Prefab },
                Amounts = new[] { quantity }
            };
            try
            {
                // When nothing was persisted and no save is pending, FinishHostPurchase finds no
                // receipt and returns the coins.
                if (!PersistPurchase(listing, receipt))
                {
                    return World.SavePending ? HostPurchaseStatus.Pending : FinishHostPurchase();
                }
            }
            catch (Exception error)
            {
                // The journal stays Paid but blocked, so no automatic recovery delivers or
                // refunds.
                BlockHostPurchase();
                Log.LogError($"Economy change could not be committed: {error}");
                return HostPurchaseStatus.Blocked;
            }
            return FinishHostPurchase();
        }
        /// <summary>
        /// Called repeatedly; resumes a journal left by an earlier session or a failed step.
        /// </summary>
        private void RecoverHostPurchase()
        {
            // Does nothing in gallery mode or when no journal is loaded.
            if (GalleryActive || !LoadHostPurchase() || _hostPurchase == null)
            {
                return;
            }
            if (World.SavePending || Time.unscaledTime < _nextHostRecovery)
            {
                return;
            }
            // Startup, hot-load, and login may race; throttle duplicate recovery attempts.
            _nextHostRecovery = Time.unscaledTime + PaymentRecoverySeconds;
            // Applied means delivery already happened, so only the acknowledgement and journal
            // deletion remain.
            if (_hostPurchase.Status == PaymentStage.Applied)
            {
                AcknowledgeHostPurchase();
                return;
            }
            // A Retry result already pushed the next attempt back inside FinishHostPurchase; only
            // final outcomes give feedback.
            HostPurchaseStatus status = FinishHostPurchase();
            if (status == HostPurchaseStatus.Refunded || status == HostPurchaseStatus.Delivered)
            {
                BuyFeedback(
                    status == HostPurchaseStatus.Delivered
                        ? "Pending purchase delivered."
                        : PaymentReturned,
                    status != HostPurchaseStatus.Delivered);
                _nativeDirty = true;
            }
        }
        private HostPurchaseStatus FinishHostPurchase()
        {
            // Returns Pending instead of Blocked, so callers keep waiting for host context or a
            // world save to finish.
            if (!HasHostContext || World.SavePending || _hostPurchase == null)
            {
                return HostPurchaseStatus.Pending;
            }
            // A journal still in TakingPayment or ApplyingOutcome blocks here, because whether
            // coins were taken or items delivered cannot be known.
            if (_hostPurchaseBlocked || _hostPurchase.Status != PaymentStage.Paid)
            {
                return HostPurchaseStatus.Blocked;
            }
            // A free purchase has no amounts, so paid is 0.
            int paid = _hostPurchase.Amounts.Length == 0 ? 0 : _hostPurchase.Amounts[0];
            // Recover a gold change already applied to the loaded world.
            TransactionReceipt receipt = State.Receipt(_mailPlayer, _hostPurchase.Token);
            // A receipt that disagrees with the journal blocks: a journal paid 150 with a receipt
            // for 120 coins is never delivered.
            if (receipt != null &&
                (Protocol.ReadRequest(receipt.Kind) != Request.Buy || receipt.Coins != paid ||
                string.IsNullOrEmpty(receipt.Prefab) || receipt.Count <= 0))
            {
                BlockHostPurchase();
                return HostPurchaseStatus.Blocked;
            }
            // With no receipt the purchase never reached the world, so the coins come back: paid
            // 150 gives 150 Coins.
            string reward = receipt == null ? "Coins" : receipt.Prefab;
            int quantity = receipt == null ? paid : receipt.Count;
            // Waits until the reward prefab is registered and the local inventory exists.
            if (!Compatibility.Registered(reward) || Player.m_localPlayer.GetInventory() == null)
            {
                return HostPurchaseStatus.Pending;
            }
            // Saved before delivery, so a crash mid-delivery leaves ApplyingOutcome, which the
            // Paid check above then blocks.
            _hostPurchase.Status = PaymentStage.ApplyingOutcome;
            if (!SavePayment(HostPurchasePath, _hostPurchase, ref _hostPurchaseBlocked))
            {
                return HostPurchaseStatus.Blocked;
            }
            try
            {
                // A quantity of 0, as in a free purchase with no receipt, skips delivery. A failed
                // delivery goes back to Paid and waits PaymentRecoverySeconds.
                if (quantity > 0 && !DeliverReward(Player.m_localPlayer, reward, quantity))
                {
                    _hostPurchase.Status = PaymentStage.Paid;
                    _nextHostRecovery = Time.unscaledTime + PaymentRecoverySeconds;
                    return SavePayment(HostPurchasePath, _hostPurchase, ref _hostPurchaseBlocked)
                        ? HostPurchaseStatus.Retry
                        : HostPurchaseStatus.Blocked;
                }
            }
            catch (Exception error)
            {
                // The item may be partly delivered, so the journal is blocked instead of retried.
                BlockHostPurchase();
                Log.LogError(
                    $"Purchase delivery interrupted after payment; inspect inventory and ground drops before recovery: {error}");
                return HostPurchaseStatus.Blocked;
            }
            // Marked Applied before acknowledging, so a failed acknowledgement never leads to a
            // second delivery.
            _hostPurchase.Status = PaymentStage.Applied;
            if (!SavePayment(HostPurchasePath, _hostPurchase, ref _hostPurchaseBlocked))
            {
                return HostPurchaseStatus.Blocked;
            }
            AcknowledgeHostPurchase();
            // Delivered means the item arrived; Refunded means the coins were returned.
            return receipt != null ? HostPurchaseStatus.Delivered : HostPurchaseStatus.Refunded;
        }
        /// <summary>
        /// Deletes the journal only after the receipt is acknowledged; otherwise it stays Applied
        /// and RecoverHostPurchase tries again later.
        /// </summary>
        private void AcknowledgeHostPurchase()
        {
            if (!AcknowledgeReceipt(_mailPlayer, _hostPurchase.Token))
            {
                return;
            }
            DeletePayment(HostPurchasePath, ref _hostPurchase, ref _hostPurchaseBlocked);
        }
        /// <summary>
        /// Pending, Retry and Delivered fall to the default text.
        /// </summary>
        private static string HostPurchaseMessage(HostPurchaseStatus status)
        {
            switch (status)
            {
                case HostPurchaseStatus.Refunded:
                    return PaymentReturned;
                case HostPurchaseStatus.PaymentChanged:
                    return PaymentChanged;
                case HostPurchaseStatus.Blocked:
                    return "Purchase recovery requires attention. Check the log before retrying.";
                default:
                    return "Purchase recovery pending. Wait for the previous transaction to finish.";
            }
        }

        /// <summary>
        /// Tuning is checked before settings are bound, and Harmony patches are applied last, after
        /// every subsystem is initialised.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Tuning.Check(Progression.MaximumTier);
            BindSettings();
            MelteRo.Generator.Initialize(null);
            MerchantGeneration.Initialize();
            Handshake.Initialize();
            RegisterEconomyAdminCommands();
            InitializeNativeMenu();
            InitializeCatalogs();
            new Harmony("belbevan.yamm").PatchAll();
        }

        /// <summary>
        /// Mail and the merchant network update before the menu refreshes, so a refresh in the same
        /// frame sees their changes.
        /// </summary>
        private void Update()
        {
            UpdateMail();
            UpdateMerchantNetwork();
            UpdateGallery();
            CheckInteractionDistance();
            // Set again every frame while the menu is open, so the 0.12 second delay never runs
            // out until it closes.
            if (IsMenuOpen && Player.m_localPlayer != null)
            {
                // Keyboard-bound impulses are consumed even when look input is disabled.
                PlayerController.SetTakeInputDelay(0.12f);
            }
            RefreshNativeMenu();
            UpdateWorld();
            MailboxUnlock.Update();
        }

        /// <summary>
        /// One cart line; the total is Quantity times UnitPrice.
        /// </summary>
        private sealed class CartOrder
        {
            internal BuyListing Listing;
            internal int Quantity;
            internal int UnitPrice;
        }

        private sealed class NativeCoinAmount
        {
            internal Image Icon;
            internal Text Label;
            internal Text Prefix;
            internal Rect Bounds;
            internal CoinAmountLayout Layout;

            /// <summary>
            /// Formats the amount with a sign and thousands separators, dims it if requested, then
            /// lays out by Layout; other layouts keep their current positions.
            /// </summary>
            internal void Set(long amount, bool dimmed = false)
            {
                string text = UI.NativeSignedQuantity(amount, true, "N0");
                // Leaves the text unchanged when equal, avoiding a needless text rebuild.
                if (Label.text != text)
                {
                    Label.text = text;
                }
                Label.supportRichText = true;
                Label.color = dimmed ? UI.NativeDisabledText : Color.white;
                if (Icon != null)
                {
                    Icon.color = dimmed ? UI.NativeDimIcon : Color.white;
                }
                if (Layout == CoinAmountLayout.Total && Prefix != null)
                {
                    // Centres the prefix and total together: width 200, prefix 40 and label 50
                    // give widths 44 and 54, the prefix at x 47 and the label at x 99.
                    float prefixWidth = Prefix.preferredWidth + 4f;
                    float totalWidth = Mathf.Clamp(Label.preferredWidth + 4f, 18f, Bounds.width - prefixWidth - 8f - 12f);
                    float totalLeft = (Bounds.width - prefixWidth - 8f - totalWidth) / 2f;
                    UI.SetRect(Prefix.gameObject, new Rect(totalLeft, 0f, prefixWidth, Bounds.height));
                    UI.SetRect(Label.gameObject, new Rect(totalLeft + prefixWidth + 8f, 0f, totalWidth, Bounds.height));
                    return;
                }
                // Wallet, and Total without a prefix, reach the icon layout below.
                if (Layout != CoinAmountLayout.Total && Layout != CoinAmountLayout.Wallet)
                {
                    return;
                }
                // Centres a 28-pixel icon and the label together: width 160 and label 60 give a
                // width of 64, the icon at x 30 and the label at x 66.
                float labelWidth = Mathf.Min(Label.preferredWidth + 4f, Bounds.width - 28f - 8f - 8f);
                Label.resizeTextMinSize = 8;
                Label.horizontalOverflow = HorizontalWrapMode.Wrap;
                float left = (Bounds.width - 28f - 8f - labelWidth) / 2f;
                if (Icon != null)
                {
                    UI.SetRect(Icon.gameObject, new Rect(left, (Bounds.height - 28f) / 2f, 28f, 28f));
                }
                UI.SetRect(Label.gameObject, new Rect(left + 28f + 8f, 0f, labelWidth, Bounds.height));
            }
        }

        private sealed class LeaderboardRow
        {
            internal string Name;
            internal string Favourite;
            internal long Coins;
            internal long Items;
            internal long Trades;
            internal long Upgrades;
            internal long Selected;
        }

        private sealed class NativeCommodityOptionRow
        {
            internal GameObject Element;
            internal Image Surface;
            internal Text Label;
            internal string Prefab;
            internal string Name;
        }

        private sealed class NativeStockRow
        {
            internal BuyListing Listing;
            internal string Key;
            internal GameObject Container;
            internal GameObject Details;
            internal Text Name;
            internal Image Icon;
            internal NativeCoinAmount Price;
            internal Text Unavailable;
            internal Text SoldOut;
            internal UI.NativeQuantityStepper Stepper;
        }

        /// <summary>
        /// Holds one merchant request with its peer, player, token, expiry and stock epoch, plus
        /// the cart, postage and mailbox details it carries.
        /// </summary>
        private sealed class PendingMerchantTransaction
        {
            internal long Peer;
            internal long Player;
            internal long Token;
            internal long Expires;
            internal long StockEpoch;
            internal Request Kind;
            internal string Merchant;
            internal string Prefab;
            internal string ContractFingerprint;
            internal int Quantity;
            internal int Coins;
            internal int Tier;
            internal int Postage;
            internal CartOrder[] Cart;
            internal bool Free;
            internal bool ViaMailbox;
            internal string[] Items;
            internal int[] Amounts;
        }
    }
}
