using UnityEngine;
using UnityEngine.UI;

namespace BeltaRa.Tests
{
    // The shop jobs run from the start as a player runs them, on a hosted world and on a client of a server.
    [Collection("Game")]
    public sealed class ShopTests : TempFolders
    {
        // A shop row as the screen prints it: name, price, then the stepper "input: "N" / stock" with its − and +.
        private sealed class Row
        {
            public int Input;
            public string Price, Field;
        }

        private static Row Find(string screen, string name)
        {
            Match m = Regex.Match(screen, $@"\n?\d+\. {name}\n(\d+)\. (.+)\n(\d+)\. (.+)\n");
            Assert.True(m.Success, name + " not on screen:\n" + screen);
            return new Row { Price = m.Groups[2].Value, Input = int.Parse(m.Groups[3].Value), Field = m.Groups[4].Value };
        }

        private static string Coins(Session s) => Regex.Match(s.Run("inventory"), @"Coins (\d+)").Groups[1].Value;

        private static string Await(Session s, string pattern, string line = "screen")
        {
            string last = "";
            for (int i = 0; i < 40 && !Regex.IsMatch(last, pattern); i++)
            {
                s.Run("wait 0.25");
                last = s.Run(line);
            }
            Assert.Matches(pattern, last);
            return last;
        }

        [Fact]
        public void HostBrowsesTheShopBuysWhatFitsAndIsRefusedWhatItCannotPay()
        {
            using (var s = new Session(new[] { "--data", Temp() }, TextWriter.Null))
            {
                s.Run("goto Woodland");
                s.Run("give Coins 20");
                s.Run("interact Woodland_Trader");
                string screen = s.Run("screen");
                // The tier-1 listings with price and stock, the wallet and the refresh timer.
                Assert.Contains(". Buy Materials\n", screen);
                Assert.Contains(". Refresh in 60 minutes\n", screen);
                Assert.Matches(@"\. 20\n\d+\. \[Reset\]", screen);
                Row cone = Find(screen, "Pine Cone");
                Assert.Equal("5", cone.Price);
                Assert.Equal("input: \"0\" / 23", cone.Field);
                Assert.Equal("input: \"0\" / 23", Find(screen, "Beech Seeds").Field);
                // A full inventory; two cones bought, they drop at the player's feet.
                Assert.Contains("Added 1550 Stone", s.Run("give Stone 1550"));
                s.Run($"click {cone.Input + 2}");
                s.Run($"click {cone.Input + 2}");
                s.Run("click Buy");
                Assert.Contains(". − 10\n", s.Run("screen"));
                s.Run("click Confirm");
                screen = s.Run("screen");
                Assert.Contains(". Cart purchase complete.\n", screen);
                Assert.Equal("input: \"0\" / 21", Find(screen, "Pine Cone").Field);
                Assert.Equal("10", Coins(s));
                Assert.Contains("Pine Cone x2", s.Run("hover PineCone"));
                // Too few coins: three cones cost 15 of 10; the wallet goes negative, Buy stays shut and nothing is taken.
                for (int i = 0; i < 3; i++) s.Run($"click {cone.Input + 2}");
                screen = s.Run("screen");
                Assert.Contains(". − 5\n", screen);
                Assert.Matches(@"\. \[Buy\] \(disabled\)", screen);
                s.Run("click Buy");
                Assert.DoesNotContain("[Confirm]", s.Run("screen"));
                Assert.Equal("10", Coins(s));
            }
        }

        [Fact]
        public void ClientBuysThroughTheServerIsRefusedWhenItsCoinsGoAndHearsTheRefresh()
        {
            string serverData = Temp(), clientData = Temp();
            using (var server = new ChildServer(serverData))
            {
                Match site = server.Site();
                using (var c = new Session(new[] { "--connect", "127.0.0.1:" + server.Port, "--data", clientData }, TextWriter.Null))
                {
                    c.Run($"goto {site.Groups[1].Value} {site.Groups[2].Value}");
                    c.Run("give Coins 100");
                    c.Run("interact Woodland_Trader");
                    Row cone = Find(Await(c, @"Pine Cone\n\d+\. 5\n"), "Pine Cone");
                    // A purchase on a client: BUY, PREPARED, COMMIT, COMPLETED, TX_ACK; the journal is gone once acknowledged.
                    c.Run($"click {cone.Input + 2}");
                    c.Run($"click {cone.Input + 2}");
                    c.Run("click Buy");
                    c.Run("click Confirm");
                    string screen = Await(c, @"\. Pine Cone\n\d+\. 5\n\d+\. input: ""0"" / 21\n");
                    Assert.Equal("90", Coins(c));
                    Assert.Contains("PineCone 2", c.Run("inventory"));
                    Assert.Empty(Directory.GetFiles(Path.Combine(clientData, "BeltaRa"), "payment_*"));
                    // Coins that leave between BUY and PREPARED: the payment is refused with the code's message, nothing
                    // is taken, the client aborts and the server gives the reserved stock back.
                    c.Run($"click {cone.Input + 2}");
                    c.Run("click Buy");
                    Engine.Roots.SelectMany(r => r.GetComponentsInChildren<Button>())
                        .First(b => b.isActiveAndEnabled && b.GetComponentsInChildren<Text>().Any(t => t.text == "Confirm")).onClick.Invoke();
                    Inventory bag = Player.m_localPlayer.GetInventory();
                    bag.RemoveItem(bag.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Coins"), 88);
                    screen = Await(c, @"Inventory changed; transaction cancelled\.");
                    Assert.Equal("2", Coins(c));
                    c.Run("key Escape");
                    c.Run("interact Woodland_Trader");
                    Assert.Equal("input: \"0\" / 21", Find(Await(c, @"Pine Cone\n\d+\. 5\n\d+\. input: ""0"" / 21\n"), "Pine Cone").Field);
                    // The server's admin sets OfferRefreshMinutes to 1; the stock refills and the notice reaches the client.
                    c.Run("key Escape");
                    string cfg = Path.Combine(serverData, "belbevan.yamm.cfg");
                    File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("OfferRefreshMinutes = 60", "OfferRefreshMinutes = 1"));
                    Assert.Contains("1. ORDERS REFRESHED\n2. New bounties are available from all merchants.", Await(c, "ORDERS REFRESHED"));
                    c.Run("interact Woodland_Trader");
                    Await(c, @"Pine Cone\n\d+\. 5\n\d+\. input: ""0"" / 23\n");
                    Assert.Matches(@"\. Refresh in (1 minute|\d+ seconds)\n", c.Run("screen"));
                }
            }
        }

        [Fact]
        public void StockReservedForAClientThatNeverCommitsIsReleasedWhenTheTransactionTimesOut()
        {
            using (var server = new ChildServer(Temp()))
            {
                Match site = server.Site();
                using (var c = new Session(new[] { "--connect", "127.0.0.1:" + server.Port, "--data", Temp() }, TextWriter.Null))
                {
                    c.Run($"goto {site.Groups[1].Value} {site.Groups[2].Value}");
                    c.Run("give Coins 100");
                    c.Run("interact Woodland_Trader");
                    Row cone = Find(Await(c, @"Pine Cone\n\d+\. 5\n\d+\. input: ""0"" / 23\n"), "Pine Cone");
                    c.Run($"click {cone.Input + 2}");
                    c.Run($"click {cone.Input + 2}");
                    c.Run("click Buy");
                    // BUY goes out at once; the client then runs no frame for longer than the server's 30 s hold, so
                    // its COMMIT comes too late: the server has released the stock, and the client is refunded.
                    Engine.Roots.SelectMany(r => r.GetComponentsInChildren<Button>())
                        .First(b => b.isActiveAndEnabled && b.GetComponentsInChildren<Text>().Any(t => t.text == "Confirm")).onClick.Invoke();
                    System.Threading.Thread.Sleep(32000);
                    Await(c, @"Coins 100\n", "inventory");
                    Assert.DoesNotContain("PineCone", c.Run("inventory"));
                    c.Run("key Escape");
                    c.Run("interact Woodland_Trader");
                    Await(c, @"Pine Cone\n\d+\. 5\n\d+\. input: ""0"" / 23\n");
                }
            }
        }

        [Fact]
        public void ThrivingMerchantsSalesMoveItsMarketAtTheScheduledRefresh()
        {
            string data = Temp();
            new Session(new[] { "--data", data }, TextWriter.Null).Quit();
            // The world as an admin leaves it: Woodland at tier 4 (the thriving economy), the last market update an hour
            // ago and the next scheduled refresh a few seconds away.
            string file = Directory.GetFiles(Path.Combine(data, "BeltaRa"), "world_*.xml").Single();
            long now = DateTime.UtcNow.Ticks;
            string xml = Regex.Replace(File.ReadAllText(file), @"(<Id>Woodland</Id>(?:(?!</MerchantState>).)*?<Level>)1<", "${1}4<", RegexOptions.Singleline);
            xml = Regex.Replace(xml, @"<NextGlobalOfferRefreshUtcTicks>\d+", "<NextGlobalOfferRefreshUtcTicks>" + (now + TimeSpan.TicksPerSecond * 8));
            xml = Regex.Replace(xml, @"<MarketUpdatedUtcTicks>\d+", "<MarketUpdatedUtcTicks>" + (now - TimeSpan.TicksPerHour));
            File.WriteAllText(file, xml);
            using (var s = new Session(new[] { "--data", data }, TextWriter.Null))
            {
                s.Run("goto Woodland");
                s.Run("give Coins 1000");
                s.Run("interact Woodland_Trader");
                // Tier-4 listings behind an unbeaten boss are marked unavailable; the tier's discount shows.
                string screen = s.Run("screen");
                Assert.Contains(". Buy Materials (6% discount)\n", screen);
                Assert.Matches(@"\. Queens Jam\n\d+\. \(Temporarily Unavailable\)\n", screen);
                s.Run("key Escape");
                s.Run("devcommands");
                s.Run("setkey defeated_bonemass");
                s.Run("interact Woodland_Trader");
                // Discounted price: 20 less 6% is 18.8, rounded up.
                Row jam = Find(s.Run("screen"), "Queens Jam");
                Assert.Equal("19", jam.Price);
                Assert.Equal("input: \"0\" / 12", jam.Field);
                Assert.DoesNotContain("Surtling Core", s.Run("screen"));
                s.Run($"fill {jam.Input} 12");
                s.Run("click Buy");
                s.Run("click Confirm");
                Assert.Matches(@"\. Queens Jam\n\d+\. 19\n\d+\. Sold out\n", s.Run("screen"));
                // The scheduled refresh shows its notice while the window is closed.
                s.Run("key Escape");
                Await(s, "ORDERS REFRESHED");
                s.Run("interact Woodland_Trader");
                screen = s.Run("screen");
                // 12 sold of 12 in an hour: the price rises by exp(0.625 × 0.08) to 20 and the stock capacity
                // follows the sales a third of the way (half-life 48 h × 0.04) to 13.
                jam = Find(screen, "Queens Jam");
                Assert.Equal("20", jam.Price);
                Assert.Equal("input: \"0\" / 13", jam.Field);
                // Premium listings rotated in for the new tier, and the next refresh is an hour away.
                Assert.Matches(@"\. (Surtling Core|Ymir Remains)\n", screen);
                Assert.Matches(@"\. Refresh in (1h 0m|60 minutes)\n", screen);
            }
        }
    }
}
