/*
 * Tests the economy model directly, with no game session: bounty offers and deposits, shop stock
 * and pricing, the global refresh schedule, upgrade contributions, and saving and loading world
 * files. The constructor builds an ObjectDB from the game's items, points BepInEx's config path at
 * a temporary folder, binds the bounty catalog's settings there and initializes the buy catalog.
 * It then runs the schedule once at a fixed _now, which places the first global refresh 60 minutes
 * later. Every later call uses _now plus whole minutes, so due times can be compared exactly.
 * Dispose destroys the ObjectDB, restores the config path and deletes the folder.
 */
using System.Reflection;
using System.Xml.Serialization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BeltaRa.Tests
{
    // Shares ObjectDB, the catalogs' statics and BepInEx paths with the other game tests.
    [Collection("Game")]
    public sealed class EconomyTests : IDisposable
    {
        /// <summary>
        /// Player ids for two different players, so ownership of deposits and contributions can be
        /// checked between them.
        /// </summary>
        private const long Ann = 7, Bob = 8;
        private const string Woodland = "Woodland";
        private static readonly long Minute = TimeSpan.TicksPerMinute;
        /// <summary>
        /// A unique folder per test instance keeps each test's config files and saves apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "beltara-" + Guid.NewGuid().ToString("N"));
        private readonly string _configPath = Paths.ConfigPath;
        private readonly ObjectDB _db;
        private readonly EconomyState _state = new EconomyState();
        /// <summary>
        /// One fixed timestamp is used as "now" for the whole test, so schedule and cooldown checks
        /// do not depend on the real clock.
        /// </summary>
        private readonly long _now = DateTime.UtcNow.Ticks;

        public EconomyTests()
        {
            _db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            _db.m_items.AddRange(GameAssets.Items());
            // UpdateRegisters builds ObjectDB's lookups from the items just added, so later item
            // lookups can find them.
            _db.UpdateRegisters();
            Paths.ConfigPath = _dir;
            // The config is not saved on each bind, and the catalog statics take the defaults of
            // 25% and 60 minutes.
            var config = new ConfigFile(Path.Combine(_dir, "test.cfg"), false);
            BountyCatalog.GrandChance = config.Bind("General", "GrandCommissionChancePercent", 25);
            BountyCatalog.RefreshMinutes = config.Bind("General", "OfferRefreshMinutes", 60);
            MerchantBuyCatalog.Initialize();
            _state.Normalize();
            // Running the schedule once with a 60-minute period sets
            // NextGlobalOfferRefreshUtcTicks to _now + 60 minutes, as the schedule test checks.
            _state.AdvanceSchedule(_now, 60, out _);
        }

        public void Dispose()
        {
            UnityEngine.Object.DestroyImmediate(_db.gameObject);
            Paths.ConfigPath = _configPath;
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Refreshes Ann's offer at the merchant with a 30-minute cooldown, reads the assignment
        /// back as active and turns it into the contract spec the tests work with.
        /// </summary>
        private BountySpec Offer(string merchant, out AssignedContract assignment)
        {
            BountyOffers.RefreshOffer(_state, merchant, Ann, 30, _now, true);
            assignment = _state.ActiveBounty(merchant, Ann, _now, 30, false);
            return BountyCatalog.FromAssignment(assignment);
        }

        [Fact]
        public void BountyIsOfferedToAPlayerAndSettlesForItsReward()
        {
            BountySpec contract = Offer(Woodland, out AssignedContract offer);
            // A new offer expires at the next global refresh, not after its own fixed lifetime.
            Assert.Equal(_state.NextGlobalOfferRefreshUtcTicks, offer.ExpiresUtcTicks);
            Assert.InRange(contract.Items.Length, 2, 6);
            Assert.All(contract.Items, item => Assert.True(BountyCatalog.IsListedCommodity(Woodland, item.Prefab)));
            int[] all = contract.Items.Select(item => item.Amount).ToArray();
            int[] none = new int[all.Length];
            // With nothing deposited, an extra payment of zero is not exact. After all the amounts
            // are deposited, the same zero payment is exact.
            Assert.False(BountyValidation.HasExactPayment(offer, contract, none));
            _state.AdjustDeposit(offer, contract, all, "Ann", false);
            offer = _state.ActiveBounty(Woodland, Ann, _now, 30, false);
            Assert.True(BountyValidation.HasExactPayment(offer, contract, none));
            // Settlement is given a copy of the contract, and afterwards Ann has no assignment at
            // that merchant.
            _state.SettleBounty(offer, BountyOffer.Copy(contract), "Ann", false, _now);
            Assert.Null(_state.Assigned(Woodland, Ann));
            // Settling makes the single leaderboard entry, and its CoinsEarned equals the
            // contract's reward, which is also the Coins line among all the rewards.
            Assert.Equal(contract.RewardCoins, _state.Leaderboard.Single().CoinsEarned);
            Assert.Equal(contract.RewardCoins, BountyOffer.AllRewards(contract).Single(r => r.Prefab == "Coins").Amount);
            // The cooldown holds the next offer back until it runs out.
            Assert.False(BountyOffers.RefreshOffer(_state, Woodland, Ann, 30, _now + 29 * Minute, true));
            Assert.True(BountyOffers.RefreshOffer(_state, Woodland, Ann, 30, _now + 31 * Minute, true));
        }

        [Fact]
        public void BountyDepositsAreCappedByTheNeedAndWithdrawalsByWhatWasDeposited()
        {
            BountySpec contract = Offer(Woodland, out AssignedContract offer);
            int[] over = new int[contract.Items.Length];
            over[0] = contract.Items[0].Amount + 1;
            // A deposit one above the need is refused, and so is withdrawing 1 when nothing has
            // been deposited.
            Assert.False(BountyValidation.CanAdjustDeposit(offer, contract, over, false));
            over[0] = -1;
            Assert.False(BountyValidation.CanAdjustDeposit(offer, contract, over, false));
            over[0] = 1;
            _state.AdjustDeposit(offer, contract, over, "Ann", false);
            over[0] = -1;
            Assert.True(BountyValidation.CanAdjustDeposit(_state.Assigned(Woodland, Ann), contract, over, false));
            // Withdrawing returns the amount handed back in each slot, here 1 in slot 0, and it
            // leaves the assignment with no deposits.
            Assert.Equal(1, _state.AdjustDeposit(offer, contract, over, "Ann", false)[0]);
            Assert.False(_state.Assigned(Woodland, Ann).HasDeposits);
        }

        [Fact]
        public void PurchaseLowersStockAndItsSaleMovesPriceAndCapacityAtTheNextRefresh()
        {
            // A preview tier of 4 fixes the tier used for the discounted price, which is passed as
            // 4 below.
            _state.SetPreviewTier(Woodland, 4);
            BuyListing jam = MerchantBuyCatalog.Find(Woodland, "QueensJam");
            int price = MerchantBuyCatalog.DiscountedUnitPrice(jam, 4, _state);
            int full = _state.Stock(Woodland, jam.Prefab, jam.BaseStock);
            // Buying 2 and then full − 2 empties the whole stock, and the available stock drops
            // exactly by each purchase.
            foreach (int bought in new[] { 2, full - 2 })
            {
                // As the host commits a purchase: stock down by the amount, then the sale.
                int before = _state.Stock(Woodland, jam.Prefab, jam.BaseStock);
                _state.SetStock(Woodland, jam.Prefab, before - bought);
                _state.RecordShopSale(Woodland, jam.Prefab, bought);
                Assert.Equal(before - bought, _state.AvailableStock(Woodland, jam.Prefab, jam.BaseStock));
            }
            // Sales during a period do not change the price straight away.
            Assert.Equal(price, MerchantBuyCatalog.DiscountedUnitPrice(jam, 4, _state));
            // The price and capacity change only when the schedule is advanced to the due refresh.
            _state.AdvanceSchedule(_state.NextGlobalOfferRefreshUtcTicks, 60, out bool refreshed);
            Assert.True(refreshed);
            // Selling out above the usual rate raises the price and widens the refilled stock.
            Assert.True(MerchantBuyCatalog.DiscountedUnitPrice(jam, 4, _state) > price);
            Assert.True(_state.AvailableStock(Woodland, jam.Prefab, jam.BaseStock) > full);
        }

        [Fact]
        public void ScheduleRefillsStockAndDropsUnstartedOffersOnlyWhenDue()
        {
            BuyListing cone = MerchantBuyCatalog.Find(Woodland, "PineCone");
            int full = _state.Stock(Woodland, cone.Prefab, cone.BaseStock);
            _state.SetStock(Woodland, cone.Prefab, 0);
            // Woodland's offer is left untouched, while Agricultural's gets a deposit of 1 so that
            // it counts as started.
            Offer(Woodland, out _);
            BountySpec started = Offer("Agricultural", out AssignedContract assignment);
            int[] one = new int[started.Items.Length];
            one[0] = 1;
            _state.AdjustDeposit(assignment, started, one, "Ann", false);
            long due = _state.NextGlobalOfferRefreshUtcTicks;
            Assert.Equal(_now + 60 * Minute, due);
            // One tick before the due time nothing refreshes: the stock stays at 0 and the
            // unstarted offer remains.
            _state.AdvanceSchedule(due - 1, 60, out bool refreshed);
            Assert.False(refreshed);
            Assert.Equal(0, _state.AvailableStock(Woodland, cone.Prefab, cone.BaseStock));
            Assert.NotNull(_state.Assigned(Woodland, Ann));
            // At the due time the stock refills to full and the unstarted Woodland offer is
            // dropped. The started Agricultural offer is kept, and the next refresh moves forward
            // by exactly 60 minutes.
            _state.AdvanceSchedule(due, 60, out refreshed);
            Assert.True(refreshed);
            Assert.Equal(full, _state.AvailableStock(Woodland, cone.Prefab, cone.BaseStock));
            Assert.Null(_state.Assigned(Woodland, Ann));
            Assert.NotNull(_state.Assigned("Agricultural", Ann));
            Assert.Equal(due + 60 * Minute, _state.NextGlobalOfferRefreshUtcTicks);
        }

        [Fact]
        public void ContributionsCompleteAnUpgradeThatFinishesAfterConstruction()
        {
            MerchantState woodland = _state.FindMerchant(Woodland);
            // AdjustmentItems lists what Ann can contribute toward the tier-1 upgrade. Applying
            // exactly those amounts is what makes HasRequiredMaterials turn true.
            MerchantUpgradeResource[] needs = MerchantUpgradeCatalog.AdjustmentItems(_state, woodland, Ann, 1, false);
            string[] names = needs.Select(x => x.Prefab).ToArray();
            int[] amounts = needs.Select(x => x.Amount).ToArray();
            Assert.False(MerchantUpgradeCatalog.HasRequiredMaterials(_state, woodland));
            Assert.True(UpgradeContributions.Validate(_state, woodland, Ann, 1, names, amounts, false));
            UpgradeContributions.Apply(_state, woodland, Ann, names, amounts, false);
            Assert.True(MerchantUpgradeCatalog.HasRequiredMaterials(_state, woodland));
            // Starts the upgrade to tier 2 with 15 minutes of construction, counted from _now.
            _state.StartUpgrade(woodland, 2, Ann, "Ann", false, 15, _now);
            // One tick before 15 minutes the tier is still 1. At exactly 15 minutes it becomes 2,
            // the contributions are cleared and the leaderboard counts the upgrade start.
            _state.AdvanceSchedule(_now + 15 * Minute - 1, 60, out _);
            Assert.Equal(1, _state.Tier(Woodland));
            _state.AdvanceSchedule(_now + 15 * Minute, 60, out _);
            Assert.Equal(2, _state.Tier(Woodland));
            Assert.Empty(woodland.Contributions);
            Assert.Equal(1, _state.Leaderboard.Single().UpgradesStarted);
        }

        [Fact]
        public void ContributionsAreRefusedBeyondTheNeedForAnotherPlayersShareOrDuringConstruction()
        {
            MerchantState woodland = _state.FindMerchant(Woodland);
            MerchantUpgradeResource[] needs = MerchantUpgradeCatalog.AdjustmentItems(_state, woodland, Ann, 1, false);
            string[] names = needs.Select(x => x.Prefab).ToArray();
            // Builds an amount array with the given value in slot 0 and zero everywhere else, in
            // the order of names.
            int[] Line(int amount) { var line = new int[names.Length]; line[0] = amount; return line; }
            Assert.False(UpgradeContributions.Validate(_state, woodland, Ann, 1, names, Line(needs[0].Amount + 1), false));
            // The same names in reversed order are refused, so the names must match the order of
            // the needs.
            Assert.False(UpgradeContributions.Validate(_state, woodland, Ann, 1, names.Reverse().ToArray(), Line(1), false));
            UpgradeContributions.Apply(_state, woodland, Ann, names, Line(3), false);
            // Bob cannot withdraw from what Ann contributed.
            Assert.False(UpgradeContributions.Validate(_state, woodland, Bob, 1, names, Line(-1), false));
            // Ann withdraws 2 of her 3, and Apply returns the 2 handed back.
            Assert.Equal(2, UpgradeContributions.Apply(_state, woodland, Ann, names, Line(-2), false)[0]);
            _state.StartUpgrade(woodland, 2, Ann, "Ann", false, 15, _now);
            // Once construction has started, new contributions are refused.
            Assert.False(UpgradeContributions.Validate(_state, woodland, Ann, 1, names, Line(1), false));
        }

        /// <summary>
        /// Serializing both states to XML compares every saved field at once.
        /// </summary>
        private static string Xml(EconomyState state)
        {
            var text = new StringWriter();
            new XmlSerializer(typeof(EconomyState)).Serialize(text, state);
            return text.ToString();
        }

        [Fact]
        public void StateSavesToXmlAndLoadsBackEqual()
        {
            Offer(Woodland, out _);
            _state.SetStock(Woodland, "PineCone", 3);
            _state.SetPreviewTier("Industrial", 4);
            MerchantState woodland = _state.FindMerchant(Woodland);
            UpgradeContributions.Apply(_state, woodland, Ann, new[] { "Coins" }, new[] { 40 }, false);
            // World id 42 is saved and loaded through the same path, and the loaded state must
            // match in full, including the stock, the preview tier and Ann's 40 contributed Coins.
            WorldStorage.Save(42, _state);
            EconomyState loaded = WorldStorage.Load(42);
            Assert.Equal(Xml(_state), Xml(loaded));
            Assert.Equal(_state.Assigned(Woodland, Ann).RequirementsSnapshot, loaded.Assigned(Woodland, Ann).RequirementsSnapshot);
            Assert.Equal(3, loaded.AvailableStock(Woodland, "PineCone", 20));
            Assert.Equal(4, loaded.Tier("Industrial"));
            Assert.Equal(40, loaded.AvailableContribution(loaded.FindMerchant(Woodland), Ann, "Coins", false));
        }

        [Fact]
        public void BadSaveIsRefusedLeftAsItWasAndTheEconomyDisabled()
        {
            string path = WorldStorage.WorldPath(42);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A truncated document that makes the XML reader fail partway through loading.
            File.WriteAllText(path, "<EconomyState><Merchants>");
            Assert.ThrowsAny<InvalidOperationException>(() => WorldStorage.Load(42));
            var host = new GameObject("Plugin");
            // The GameObject is inactive, so adding Plugin does not run Unity's Awake; only the
            // Load called below runs.
            host.SetActive(false);
            Plugin plugin = host.AddComponent<Plugin>();
            // Plugin.Log is set through reflection only when it is still null, which gives Load
            // somewhere to log.
            if (Plugin.Log == null)
                typeof(Plugin).GetProperty("Log", BindingFlags.NonPublic | BindingFlags.Static)
                    .SetValue(null, BepInEx.Logging.Logger.CreateLogSource("EconomyTests"));
            typeof(Plugin).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, new object[] { 42L });
            // A failed load disables the plugin, leaves State null and does not overwrite the bad
            // file.
            Assert.False(plugin.enabled);
            Assert.Null(Plugin.State);
            Assert.Equal("<EconomyState><Merchants>", File.ReadAllText(path));
            UnityEngine.Object.DestroyImmediate(host);
            // A missing primary beside a backup is refused too, not replaced by a fresh economy.
            File.Move(path, path + ".bak");
            Assert.Throws<InvalidDataException>(() => WorldStorage.Load(42));
        }
    }
}
