namespace BeltaRa.Tests
{
    // The bounty jobs and optional-content rewards run from the start as a player runs them.
    [Collection("Game")]
    public sealed class BountyTests : TempFolders
    {
        private static readonly string[] Goods = { "Wood", "Resin", "Raspberry", "Feathers" };

        public override void Dispose()
        {
            GameAssets.Content = new string[0];
            base.Dispose();
        }

        // The bounty card as the screen prints it: each item with "deposited / required", then the coin reward.
        private static (string name, int amount)[] Items(string screen) =>
            Regex.Match(screen, @"\. (?:Grand )?Bounty\n((?:\d+\. .+\n\d+\. \d+ / \d+\n)+)").Groups[1].Value.Split('\n')
                .Where(l => l.Length > 0).Select(l => l.Substring(l.IndexOf(". ") + 2)).Chunk(2)
                .Select(p => (p[0], int.Parse(p[1].Split(" / ")[1]))).ToArray();

        private static int Reward(string screen) => int.Parse(Regex.Match(screen, @"\. Rewards\n\d+\. Coins\n\d+\. (\d+)\n").Groups[1].Value);

        private static int Count(Session s, string item) =>
            Regex.Matches(s.Run("inventory"), $@"^{item} (\d+)$", RegexOptions.Multiline).Sum(m => int.Parse(m.Groups[1].Value));

        private static string Await(Session s, string pattern)
        {
            string last = "";
            for (int i = 0; i < 40 && !Regex.IsMatch(last, pattern); i++)
            {
                s.Run("wait 0.25");
                last = s.Run("screen");
            }
            Assert.Matches(pattern, last);
            return last;
        }

        // The picker row's slider: its line number, for "slide N VALUE".
        private static string Slider(string screen, string item, string range) =>
            Regex.Match(screen, $@"\. {item}\n(\d+)\. slider: 0 \({Regex.Escape(range)}\)\n").Groups[1].Value;

        private static void Give(Session s, int each)
        {
            foreach (string item in Goods)
            {
                s.Run($"give {item} {each}");
            }
        }

        private static string WorldFile(string data) => Directory.GetFiles(Path.Combine(data, "BeltaRa"), "world_*.xml").Single();

        // A merchant's tier in the saved world, set as its upgrades would have left it.
        private static void SetLevel(string data, string merchant, int level)
        {
            string file = WorldFile(data);
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), $@"(<Id>{merchant}</Id>[\s\S]*?<Level>)\d+", "${1}" + level));
            File.Delete(file + ".bak");
        }

        [Fact]
        public void HostContributesWithdrawsSettlesAndIsToldWhenTheNextBountyIsReady()
        {
            string data = Temp();
            using (var s = new Session(new[] { "--data", data }, TextWriter.Null))
            {
                s.Run("goto Woodland");
                Give(s, 200);
                s.Run("interact Woodland_Trader");
                // A bounty that changes while the picker is open (a new refresh interval drops untouched offers) takes nothing.
                string cfg = Path.Combine(data, "belbevan.yamm.cfg");
                s.Run("click Adjust Contributions");
                s.Run("click Add All");
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("OfferRefreshMinutes = 60", "OfferRefreshMinutes = 30"));
                Await(s, @"\. Bounty Updated\n");
                s.Run("click Okay");
                Assert.All(Goods, g => Assert.Equal(200, Count(s, g)));
                // The player's bounty, its items and amounts, and the coin reward.
                string screen = s.Run("screen");
                (string name, int amount)[] items = Items(screen);
                Assert.InRange(items.Length, 2, 4);
                Assert.All(items, i => Assert.Contains(i.name, Goods));
                int reward = Reward(screen);
                Assert.True(reward > 0);
                Assert.Matches(@"\. 0% Complete\n", screen);
                (string first, int need) = items[0];

                // The picker caps each amount at what is still needed; nothing changed cannot be confirmed.
                s.Run("click Adjust Contributions");
                screen = s.Run("screen");
                Assert.Matches(@"\. \[Confirm\] \(disabled\)\n", screen);
                s.Run($"slide {Slider(screen, first, $"0..{need}")} 5");
                s.Run("click Confirm");
                Assert.Equal(195, Count(s, first));
                Assert.Contains($". 5 / {need}\n", s.Run("screen"));
                // A withdrawal returns what was deposited.
                s.Run("click Adjust Contributions");
                s.Run($"slide {Slider(s.Run("screen"), first, $"-5..{need - 5}")} -3");
                s.Run("click Confirm");
                Assert.Equal(198, Count(s, first));
                Assert.Contains($". 2 / {need}\n", s.Run("screen"));

                // Everything deposited, the bounty is settled for its reward and the cooldown starts.
                s.Run("click Adjust Contributions");
                s.Run("click Add All");
                s.Run("click Confirm");
                Assert.All(items, i => Assert.Equal(200 - i.amount, Count(s, i.name)));
                s.Run("click Settle Bounty");
                Assert.Contains($". Coins\n", Await(s, @"\. \[Confirm\]\n"));
                s.Run("click Confirm");
                Assert.Equal(reward, Count(s, "Coins"));
                Assert.Matches(@"\. Next bounty pending\n\d+\. 00:(29|30):\d\d\n", s.Run("screen"));
                s.Run("key Escape");
                s.Run("wait 1.2");
                string world = File.ReadAllText(WorldFile(data));
                Assert.Contains($"<CoinsEarned>{reward}</CoinsEarned>", world);
                Assert.Contains("<Trades>1</Trades>", world);

                // When the cooldown is over, the host's banner and the coin sound.
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("CooldownMinutes = 30", "CooldownMinutes = 1"));
                Assert.Contains("[Audio] sfx_coins", s.Run("wait 1.5"));
                Assert.Matches(@"\. BOUNTY READY\n\d+\. Woodland has a new order\.\n", s.Run("screen"));
            }
        }

        [Fact]
        public void MailboxDepositIsReviewedBeforeTheItemsGo()
        {
            // Bounty deposits through a mailbox: Woodland at the mail tier takes mail orders; its stall is placed once visited.
            string data = Temp();
            new Session(new[] { "--data", data }, TextWriter.Null).Quit();
            SetLevel(data, "Woodland", Tuning.Progression.MailTier);
            using (var s = new Session(new[] { "--data", data }, TextWriter.Null))
            {
                s.Run("goto Woodland");
                s.Run("interact Woodland_Trader");
                s.Run("key Escape");
                s.Run("goto 0 0");
                s.Run("give Bronze 2");
                s.Run("give Wood 10");
                Assert.Contains("Built", s.Run("build YAMM_Mailbox"));
                Give(s, 200);
                s.Run("interact YAMM_Mailbox");
                s.Run("click Woodland");
                (string name, int amount)[] items = Items(Await(s, @"\. \[Adjust Contributions\]\n"));
                s.Run("click Adjust Contributions");
                s.Run("click Add All");
                s.Run("click Confirm");
                string review = s.Run("screen");
                Assert.Contains(". Confirm Contributions\n", review);
                Assert.All(items, i => Assert.Contains($". {i.name}\n", review));
                // Nothing leaves the inventory until the review is confirmed.
                Assert.Equal(200, Count(s, items[0].name));
                s.Run("click Confirm");
                Assert.All(items, i => Assert.Equal(200 - i.amount, Count(s, i.name)));
            }
        }

        [Fact]
        public void ClientSettlesAndTheSameCharacterElsewhereSeesTheBountyUpdated()
        {
            // On a client: the bounty, all deposited, is handed in by the same character from another seat while
            // this one's settlement dialog is open; this one sees "Bounty Updated" and is paid nothing.
            var server = new ChildServer(Temp());
            Child other = null;
            try
            {
                string site = server.Site().Groups["at"].Value;
                using (var s = new Session(new[] { "--connect", "127.0.0.1:" + server.Port, "--data", Temp(), "--player", "Cy" }, TextWriter.Null))
                {
                    Give(s, 200);
                    s.Run("goto " + site);
                    s.Run("interact Woodland_Trader");
                    string screen = Await(s, @"\. \[Adjust Contributions\]\n");
                    int reward = Reward(screen);
                    s.Run("click Adjust Contributions");
                    s.Run("click Add All");
                    s.Run("click Confirm");
                    Await(s, @"\. \[Settle Bounty\]\n");
                    s.Run("click Settle Bounty");
                    Await(s, @"\. \[Confirm\]\n");
                    // The same character, on another seat, hands the bounty in first.
                    other = new Child("--connect", $"127.0.0.1:{server.Port}", "--data", Temp(), "--player", "Cy");
                    foreach (string line in new[] { "goto " + site, "interact Woodland_Trader", "wait 1.5", "click Settle Bounty", "click Confirm", "wait 0.5", "inventory" })
                    {
                        other.Send(line);
                    }
                    other.Process.StandardInput.Close();
                    for (int i = 0; i < 120 && !other.Process.HasExited; i++)
                    {
                        s.Run("wait 0.25");
                    }
                    Assert.Equal($"Coins {reward}", other.Await("^Coins "));
                    Await(s, @"\. Bounty Updated\n");
                    s.Run("click Okay");
                    s.Run("click Confirm");
                    Assert.Equal(0, Count(s, "Coins"));
                }
            }
            finally
            {
                foreach (Child p in new[] { other, server }.Where(p => p != null))
                {
                    p.Dispose();
                }
            }
        }

        // What the Woodland bounty pays besides coins, with that content's items present.
        private static string[] RewardItems(Session s)
        {
            s.Run("goto Woodland");
            s.Run("interact Woodland_Trader");
            string screen = s.Run("screen");
            s.Run("key Escape");
            string rewards = screen.Substring(screen.IndexOf(". Rewards\n"));
            return Regex.Matches(rewards.Substring(0, rewards.IndexOf("Complete")), @"\. ([A-Z][\w ]+)\n").Select(m => m.Groups[1].Value)
                .Where(n => n != "Rewards" && n != "Coins").ToArray();
        }

        [Fact]
        public void OptionalContentPaysAndSellsOnlyWhenItsItemsExist()
        {
            // Epic Loot's materials come before Jewelcrafting's gems; Monstrum's pelt joins the tier-2 Beastmaster's shop.
            string data = Temp();
            using (var s = new Session(new[] { "--data", data, "--content", "epicloot,jewelcrafting" }, TextWriter.Null))
            {
                string[] epic = RewardItems(s);
                Assert.Contains(epic, n => n.StartsWith("Dust "));
                Assert.All(epic, n => Assert.Matches(@"^(Dust|Essence|Reagent|Shard|Runestone) (Magic|Rare)$", n));
            }
            SetLevel(data, "Beastmaster", 2);
            using (var s = new Session(new[] { "--data", data, "--content", "jewelcrafting,monstrum" }, TextWriter.Null))
            {
                // The offer that paid Epic Loot materials is dropped and rolled again, with gems.
                string[] gems = RewardItems(s);
                Assert.NotEmpty(gems);
                Assert.All(gems, n => Assert.Matches(@"^Uncut (Red|Blue|Green) Stone$", n));
                s.Run("goto Beastmaster");
                s.Run("interact Beastmaster_Trader");
                Assert.Contains(". Black Bear Pelt TW\n", s.Run("screen"));
            }
            using (var s = new Session(new[] { "--data", data }, TextWriter.Null))
            {
                // Without the content, neither its rewards nor its goods.
                Assert.Empty(RewardItems(s));
                s.Run("goto Beastmaster");
                s.Run("interact Beastmaster_Trader");
                string screen = s.Run("screen");
                Assert.Contains(". Buy Materials (2% discount)\n", screen);
                Assert.DoesNotContain("Bear", screen);
            }
        }
    }
}
