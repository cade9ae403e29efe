/*
 * Drives the mail feature end to end through text commands on an in-process game session, with one
 * extra test against a separate server process. MailWorld is built once and shared by every
 * MailTests test. Its constructor takes a fresh world up through the merchant tiers, records the
 * screens of a refused and an accepted mailbox build, and leaves the player beside the mailbox
 * with test mode off. Each test starts from that shared state once Close has shut any open window.
 * Because the tests share one inventory and one Plugin.State, they compare counts before and after
 * instead of assuming absolute values, and they restore anything that later tests would see.
 */
using UnityEngine;

namespace BeltaRa.Tests
{
    // A hosted world where the Woodland merchant reached the mail tier (test mode, contributions and an instant
    // upgrade through the Development page, tier by tier, then test mode off) and a mailbox was built beside it.
    public sealed class MailWorld : IDisposable
    {
        // That many upgrades, as an admin does in test mode; the lines end back beside the Woodland stall.
        internal static string[] Upgrades(int count) => Enumerable.Repeat(new[]
        {
            "interact Woodland Development", "click Adjust Contributions", "click Add All", "click Confirm", "wait 1",
            "click Upgrade", "click Confirm", "wait 1", "key Escape",
        }, count).SelectMany(lines => lines).ToArray();

        // From Tier I to the mail tier.
        internal static readonly string[] Upgrade = new[] { "devcommands", "debugmode" }
            .Concat(Upgrades(Tuning.Progression.MailTier - 1)).Append("debugmode").ToArray();

        /// <summary>
        /// A fresh temporary folder for each fixture, passed as --data so this world's saves stay
        /// apart from every other run; Dispose removes it.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "beltara-mail-" + Guid.NewGuid().ToString("N"));
        internal readonly Session Session;
        internal readonly string Locked, Development, Built;
        internal readonly int WoodBefore, WoodAfter;

        /// <summary>
        /// The order of steps matters. The build is tried one tier below the mail tier so that it
        /// fails into Locked, and the Development page is read at that same tier before the last
        /// upgrade. Only then is the mailbox built, with test mode off.
        /// </summary>
        public MailWorld()
        {
            // Output goes to TextWriter.Null; results are read only from what Run returns.
            Session = new Session(new[] { "--data", _data }, TextWriter.Null);
            // Each "debugmode" toggles test mode, so this first one switches it on for the instant
            // upgrades.
            Run("yamm_find_merchants", "goto Woodland", "devcommands", "debugmode");
            Run(Upgrades(Tuning.Progression.MailTier - 2));
            // One tier below the mail tier, out of test mode.
            Locked = Run("debugmode", "goto -1289 -1450", "give Wood 20", "give Bronze 5", "build YAMM_Mailbox");
            // The trailing "debugmode" switches test mode back on, because the toggle on the
            // Locked line turned it off and the upgrade below needs it.
            Development = Run("interact Woodland Development", "screen", "key Escape", "debugmode");
            Run(Upgrades(1));
            // Toggles test mode off again, so the build and every test run as an ordinary player.
            Run("debugmode");
            // WoodBefore and WoodAfter bracket only the successful build, so their difference is
            // the Wood that the mailbox cost.
            WoodBefore = Count("Wood");
            Built = Run("goto -1289 -1450", "build YAMM_Mailbox");
            WoodAfter = Count("Wood");
        }

        /// <summary>
        /// Quits the session, then deletes its data folder recursively; the Exists check keeps a
        /// folder that was never created from raising an error.
        /// </summary>
        public void Dispose()
        {
            Session.Quit();
            if (Directory.Exists(_data)) Directory.Delete(_data, true);
        }

        /// <summary>
        /// The local player's id, which keys that player's parcels and acknowledgements in
        /// Plugin.State.
        /// </summary>
        internal static long Me => Player.m_localPlayer.GetPlayerID();

        /// <summary>
        /// Runs the lines in order and joins every output, so one result holds the screens of all
        /// the steps.
        /// </summary>
        internal string Run(params string[] lines) => string.Concat(lines.Select(Session.Run));

        /// <summary>
        /// Sums every inventory line that reads exactly "item N", so split stacks add up and a
        /// missing item gives 0; for example, "Wood 50" and "Wood 30" give 80. The item name goes
        /// into the pattern unescaped.
        /// </summary>
        internal int Count(string item) => Regex.Matches(Session.Run("inventory"), "^" + item + @" (\d+)$", RegexOptions.Multiline)
            .Sum(m => int.Parse(m.Groups[1].Value));

        // The number printed on the line after the one that reads label.
        internal static int After(string screen, string label) =>
            int.Parse(Regex.Match(screen, @"\. " + Regex.Escape(label) + @"\n\d+\. [−-]? ?([\d,]+)").Groups[1].Value.Replace(",", ""));

        // Escape peels the open windows one at a time.
        internal void Close() => Close(Session);

        /// <summary>
        /// Sends at most five Escapes and stops as soon as Plugin.IsInfoOpen is false, so a closed
        /// screen costs nothing and a window that won't close can't loop forever.
        /// </summary>
        internal static void Close(Session session)
        {
            for (int i = 0; i < 5 && Plugin.IsInfoOpen; i++)
            {
                session.Run("key Escape");
            }
        }

        /// <summary>
        /// Puts a parcel straight into the state with Arrives 0, which counts as already arrived,
        /// without going through a postal order.
        /// </summary>
        internal void Arrive(string item, int amount) =>
            Plugin.State.AddParcel(new MailParcel { Player = Me, Arrives = 0, Items = { new MailItem { Prefab = item, Amount = amount } } });
    }

    /// <summary>
    /// Joins the Game collection so it never runs beside other game tests; IClassFixture gives all
    /// these tests the one MailWorld.
    /// </summary>
    [Collection("Game")]
    public sealed class MailTests : IClassFixture<MailWorld>
    {
        private readonly MailWorld _world;

        public MailTests(MailWorld world)
        {
            _world = world;
            // Every test begins with no window open, whatever the previous test left on screen.
            _world.Close();
        }

        /// <summary>
        /// Opens the mailbox, picks the Woodland merchant's postal page and returns that screen.
        /// </summary>
        private string OpenPostal() => _world.Run("interact YAMM_Mailbox", "click Woodland", "screen");

        [Fact]
        public void MailboxPieceIsLockedUntilTheMailTierThenCostsItsMaterials()
        {
            // Replays the results that the fixture recorded while it was being built.
            Assert.Contains("Could not build YAMM_Mailbox", _world.Locked);
            Assert.Matches(@"\. Unlocked\n\d+\. Mail Orders\n", _world.Development);
            Assert.Contains("Built YAMM_Mailbox", _world.Built);
            // The Wood removed by the build must equal the Wood entry of Tuning.Mail.Materials.
            Assert.Equal(Tuning.Mail.Materials.First(m => m.Prefab == "Wood").Amount, _world.WoodBefore - _world.WoodAfter);
        }

        [Fact]
        public void MailboxListsMailMerchantsAndQuotesPostageOnThePostalPage()
        {
            string mailbox = _world.Run("interact YAMM_Mailbox", "screen");
            Assert.Contains(". Mail Box\n", mailbox);
            // Woodland is listed because the fixture upgraded it; Agricultural never was, so it
            // must be absent.
            Assert.Contains(". [Woodland]\n", mailbox);
            Assert.DoesNotContain("[Agricultural]", mailbox);
            Assert.Contains(". Buy Materials", _world.Run("click Woodland", "screen"));
            // One unit goes in the cart; the confirmation shows a distance under one kilometre and
            // 5 coins of postage.
            string confirm = _world.Run("click +", "click Buy", "screen");
            Assert.Matches(@"\. Postage \(0\.\d+ km\)\n\d+\. − 5 coins\n", confirm);
        }

        [Fact]
        public void PostalCartPaysGoodsAndPostageAndTheParcelArrivesAfterTheDeliveryTime()
        {
            // Coins are topped up and then counted, so the check below holds whatever earlier
            // tests spent.
            _world.Run("give Coins 100");
            int coins = _world.Count("Coins");
            OpenPostal();
            // One unit at 5 coins plus 5 coins of postage gives a Total of 10.
            int total = MailWorld.After(_world.Run("click +", "screen"), "Total:");
            Assert.Equal(5 + 5, total);
            // Taken just before the purchase, so the parcel's arrival must fall between now +
            // DeliveryMinutes and five seconds after that.
            long now = DateTime.UtcNow.Ticks;
            _world.Run("click Buy", "click Confirm");
            Assert.Equal(coins - total, _world.Count("Coins"));
            // The newest parcel is the one just bought, holding only the first row's PineCone.
            MailParcel parcel = Plugin.State.Parcels(MailWorld.Me).Last();
            Assert.Equal("PineCone", parcel.Items.Single().Prefab);
            Assert.InRange(parcel.Arrives - now, TimeSpan.FromMinutes(Tuning.Mail.DeliveryMinutes).Ticks, TimeSpan.FromMinutes(Tuning.Mail.DeliveryMinutes).Ticks + TimeSpan.TicksPerSecond * 5);
        }

        [Fact]
        public void BountyIsDepositedAndSettledByMailAndTheRewardIsMailed()
        {
            // Ample stacks so that Add All can fill the bounty's contributions from the inventory.
            foreach (string item in new[] { "Wood", "Resin", "Raspberry", "Feathers", "Blueberries", "Honey", "RoundLog" })
            {
                _world.Run($"give {item} 100");
            }
            _world.Run("give Coins 20");
            // The parcel count before settling, so exactly one new parcel can be shown afterwards.
            int parcels = Plugin.State.CountParcels(MailWorld.Me);
            // The reward is read from the Coins line of the postal page before the bounty is
            // settled.
            int reward = MailWorld.After(OpenPostal(), "Coins");
            Assert.Contains("[Settle Bounty]", _world.Run("click Adjust Contributions", "click Add All", "click Confirm", "click Confirm", "screen"));
            int coins = _world.Count("Coins");
            // Settling by mail leaves a "Next bounty pending" screen.
            Assert.Contains("Next bounty pending", _world.Run("click Settle Bounty", "click Confirm", "screen"));
            // Settling costs 5 coins, and the reward does not reach the inventory directly.
            Assert.Equal(coins - 5, _world.Count("Coins"));
            MailParcel parcel = Plugin.State.Parcels(MailWorld.Me).Last();
            Assert.Equal(parcels + 1, Plugin.State.CountParcels(MailWorld.Me));
            // The mailed parcel's Coins amount equals the reward that the postal page quoted.
            Assert.Equal(reward, parcel.Items.Single(i => i.Prefab == "Coins").Amount);
        }

        [Fact]
        public void ArrivedMailIsCollectedThroughTheJournalAndAcknowledged()
        {
            // Arrives at once; the journal lists it as "Thistle | 7".
            _world.Arrive("Thistle", 7);
            int before = _world.Count("Thistle");
            Assert.Contains("Thistle | 7", _world.Run("interact YAMM_Mailbox", "click Open Mail", "screen"));
            string receipt = _world.Run("click Thistle", "click Collect", "screen");
            Assert.Matches(@"\. Mail Received\n\d+\. Thistle\n\d+\. 7\n", receipt);
            Assert.Equal(before + 7, _world.Count("Thistle"));
            // Once collected, no Thistle remains in any of the player's parcels and an
            // acknowledgement is recorded for the player.
            Assert.DoesNotContain(Plugin.State.Parcels(MailWorld.Me).SelectMany(p => p.Items), i => i.Prefab == "Thistle");
            Assert.Contains(Plugin.State.MailAcknowledgements, a => a.Player == MailWorld.Me);
            // No "mail_*" file may remain in the BeltaRa config folder once the collection is
            // complete.
            Assert.Empty(Directory.GetFiles(Path.Combine(BepInEx.Paths.ConfigPath, "BeltaRa"), "mail_*"));
        }

        [Fact]
        public void SelectedMailIsDiscardedAfterTheConfirmation()
        {
            _world.Arrive("Flint", 4);
            _world.Run("interact YAMM_Mailbox", "click Open Mail", "click Flint");
            string confirm = _world.Run("click Discard", "screen");
            Assert.Contains("These items will be permanently lost.", confirm);
            Assert.Contains("Flint", confirm);
            _world.Run("click Discard");
            Assert.DoesNotContain(Plugin.State.Parcels(MailWorld.Me).SelectMany(p => p.Items), i => i.Prefab == "Flint");
            // Discarded mail never reaches the inventory.
            Assert.Equal(0, _world.Count("Flint"));
        }

        [Fact]
        public void RavenPerchesOnTheMailboxWhileMailWaits()
        {
            _world.Arrive("Feathers", 1);
            // The wait gives the mailbox time to react to the waiting parcel; FindObjectsOfTypeAll
            // also returns inactive objects.
            _world.Run("wait 1.5");
            Assert.Contains(Resources.FindObjectsOfTypeAll<MailboxTerminal>(), m => m.transform.Find("LocalMailBird") != null);
        }

        [Fact]
        public void AdminTestModeMakesMailInstantAndFree()
        {
            long id = MailWorld.Me;
            // Due in an hour, so only test mode can make it ready at once.
            Plugin.State.AddParcel(new MailParcel { Player = id, Arrives = DateTime.UtcNow.AddHours(1).Ticks, Items = { new MailItem { Prefab = "Honey", Amount = 1 } } });
            try
            {
                // The toggle turns test mode on; the finally block closes any window and toggles
                // it off again so that later tests run as an ordinary player.
                _world.Run("debugmode", "wait 1");
                Assert.False(Plugin.State.HasPendingMail(DateTime.UtcNow.Ticks));
                _world.Run("give Coins 20");
                int coins = _world.Count("Coins");
                OpenPostal();
                _world.Run("click +", "click Buy", "click Confirm");
                // In test mode the order is free and its parcel's Arrives is 0, that is, already
                // there.
                Assert.Equal(coins, _world.Count("Coins"));
                Assert.Equal(0, Plugin.State.Parcels(id).Last().Arrives);
            }
            finally
            {
                _world.Close();
                _world.Run("debugmode");
            }
        }

        [Fact]
        public void PostageIsTheMinimumOrTheDistanceChargeAndNeedsANearbyMailbox()
        {
            Vector3 here = Player.m_localPlayer.transform.position;
            // QuotePostage returns null on success and fills km and fee; with a minimum of 5 and
            // 10 per km, a distance of about 0.08 km gives ceil(0.8) = 1, below the minimum, so
            // the fee is 5.
            Assert.Null(MailLocations.QuotePostage(Plugin.State, "Woodland", here, 5, 10, out float km, out int fee));
            Assert.InRange(km, 0.07f, 0.1f);
            Assert.Equal(5, fee);
            // With no minimum and 1000 per km, the same 0.08 km gives a fee of 80, equal to
            // ceil(km × 1000).
            Assert.Null(MailLocations.QuotePostage(Plugin.State, "Woodland", here, 0, 1000, out km, out fee));
            Assert.Equal((int)Math.Ceiling(km * 1000), fee);
            // Ten metres further east is too far from the mailbox, so an error message comes back
            // in place of null.
            Assert.StartsWith("Move closer to the mailbox.", MailLocations.QuotePostage(Plugin.State, "Woodland", here + new Vector3(10, 0, 0), 5, 10, out _, out _));
            Assert.Equal("This merchant has not unlocked Mail Orders.", MailLocations.QuotePostage(Plugin.State, "Agricultural", here, 5, 10, out _, out _));
        }

        [Fact]
        public void AFullMailboxRefusesAPostalOrder()
        {
            // The Mail array is kept aside and put back in the finally block, so the filler
            // parcels don't reach other tests.
            MailParcel[] saved = Plugin.State.Mail;
            try
            {
                // Tops the player up to 100 parcels that never arrive (Arrives = long.MaxValue),
                // starting from however many are already there.
                for (int i = Plugin.State.CountParcels(MailWorld.Me); i < 100; i++)
                {
                    Plugin.State.AddParcel(new MailParcel { Player = MailWorld.Me, Arrives = long.MaxValue, Items = { new MailItem { Prefab = "Resin", Amount = 1 } } });
                }
                _world.Run("give Coins 20");
                int coins = _world.Count("Coins");
                OpenPostal();
                // The full mailbox refuses the order at Confirm, and no coins are taken.
                Assert.Contains("Cart or stock changed. Review purchase.", _world.Run("click +", "click Buy", "click Confirm", "screen"));
                Assert.Equal(coins, _world.Count("Coins"));
            }
            finally
            {
                Plugin.State.Mail = saved;
            }
        }

        [Fact]
        public void ParcelsAreReadyOnlyFromTheirArrivalTime()
        {
            // A bare EconomyState with no game, where "now" can be chosen freely.
            var state = new EconomyState();
            long now = DateTime.UtcNow.Ticks;
            state.AddParcel(new MailParcel { Player = 1, Arrives = now + TimeSpan.TicksPerMinute, Items = { new MailItem { Prefab = "Resin", Amount = 1 } } });
            state.AddParcel(new MailParcel { Player = 1, Arrives = 0, Items = { new MailItem { Prefab = "Wood", Amount = 1 } } });
            // At now only the Arrives 0 parcel counts; one minute later both do.
            Assert.Equal(1, state.CountParcels(1, now));
            Assert.Equal(2, state.CountParcels(1, now + TimeSpan.TicksPerMinute));
            Assert.True(state.HasPendingMail(now));
            // With player 1 in the set and a callback that returns true, ExpediteMail makes the
            // pending parcel ready and reports player 1 as notified.
            Assert.True(state.ExpediteMail(new System.Collections.Generic.HashSet<long> { 1 }, now, () => true, out var notified));
            Assert.Equal(new[] { 1L }, notified);
            Assert.Equal(2, state.CountParcels(1, now));
        }
    }

    /// <summary>
    /// Uses its own server and client data under one root, not the shared MailWorld.
    /// </summary>
    [Collection("Game")]
    public sealed class MailClientTests
    {
        // The client's side of the mail: a quote (MAIL_QUOTE), a paid postal cart (MAIL_CART), delivery made instant
        // by test mode for an admin, collection (MAIL_CLAIM, MAIL_ACK) and discarding (MAIL_DISCARD) through a server.
        [Fact]
        public void ClientSendsCollectsAndDiscardsMailThroughTheServer()
        {
            // The server's data goes in "s" and the client's in "c", both under this root so that
            // one delete clears them.
            string root = Path.Combine(Path.GetTempPath(), "beltara-mailc-" + Guid.NewGuid().ToString("N"));
            var server = new ChildServer(Path.Combine(root, "s"));
            try
            {
                // The two groups of the Woodland line's goto give the site's x and z.
                Match site = server.Site("^Woodland Merchant: goto -1289");
                int x = int.Parse(site.Groups[1].Value), z = int.Parse(site.Groups[2].Value);
                // --admin lets this client use test mode, which both the upgrades and the instant
                // delivery below rely on.
                using (var client = new Session(new[] { "--connect", "127.0.0.1:" + server.Port, "--admin", "--data", Path.Combine(root, "c") }, TextWriter.Null))
                {
                    string Run(params string[] steps) => string.Concat(steps.Select(client.Run));
                    Run($"goto {x} {z}");
                    Run(MailWorld.Upgrade);
                    // The mailbox goes 86 m along z from the site, with its materials and 20 coins
                    // to pay the order.
                    Assert.Contains("Built YAMM_Mailbox", Run($"goto {x} {z + 86}", "give Wood 10", "give Bronze 2", "give Coins 20", "wait 1", "build YAMM_Mailbox"));
                    string shop = Run("interact YAMM_Mailbox", "click Woodland", "wait 1", "screen");
                    Assert.Contains(". Buy Materials", shop);
                    // One of each seed: the Pine Cone's [+] comes first, the Beech Seeds' one after that name.
                    string beech = Regex.Match(shop.Substring(shop.IndexOf(". Beech Seeds\n", StringComparison.Ordinal)), @"(\d+)\. \[\+\]").Groups[1].Value;
                    // A cart of one Pine Cone and one Beech Seeds carries 5 coins of postage.
                    Assert.Contains("− 5 coins", Run("click +", "click " + beech, "click Buy", "screen"));
                    Run("click Confirm", "wait 1");
                    // 7 coins left out of 20 means 13 were paid for both seeds and the postage
                    // together.
                    Assert.Matches("(?m)^Coins 7$", Run("inventory"));
                    MailWorld.Close(client);
                    // Test mode on plus a wait makes both parcels arrive; only the Pine Cone is
                    // collected.
                    Run("debugmode", "wait 4", "interact YAMM_Mailbox", "click Open Mail", "click Pine Cone", "click Collect", "wait 1");
                    Assert.Matches("(?m)^PineCone 1$", Run("inventory"));
                    MailWorld.Close(client);
                    // Two Discards: the first asks for confirmation and the second removes the
                    // Beech Seeds.
                    Run("interact YAMM_Mailbox", "click Open Mail", "click Beech Seeds", "click Discard", "click Discard", "wait 1");
                    Assert.Contains("No arrived items.", Run("screen"));
                    Assert.DoesNotMatch("(?m)^BeechSeeds", Run("inventory"));
                }
            }
            finally
            {
                // The server is disposed before its folder is deleted.
                server.Dispose();
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }
    }
}
