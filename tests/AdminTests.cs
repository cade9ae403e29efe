/*
 * Runs whole-game scenarios through a text-driven Session and checks the screen text each command
 * returns. Sessions read and write a temporary data folder, and the tests change settings by
 * rewriting that folder's config file while the session runs. Rows and Line turn numbered screen
 * output into something assertions and clicks can use. Plugin.State, Plugin.Instance and Harmony's
 * patch registry are static, so each test relies on the "Game" collection to keep other game tests
 * from running alongside it.
 */
using HarmonyLib;
using UnityEngine;

namespace BeltaRa.Tests
{
    // The leaderboard, the UI gallery, admin test mode, the settings and the window, as the start runs them.
    [Collection("Game")]
    public sealed class AdminTests : TempFolders
    {
        // The screen's lines without their numbers, joined by '|', so rows read as "rank|name|coins|...".
        private static string Rows(string screen) => string.Join("|", screen.Split('\n').Select(l => Regex.Replace(l.Trim(), @"^\d+\. ", "")));

        // The number of the first screen line that holds that text.
        private static int Line(string screen, string text) => int.Parse(screen.Split('\n').First(l => l.Contains(text)).Split('.')[0]);

        /// <summary>
        /// The config file lives directly in the session's data folder, so each test's Temp()
        /// folder has its own copy.
        /// </summary>
        private static string Cfg(string data) => Path.Combine(data, "belbevan.yamm.cfg");

        /// <summary>
        /// Rewrites every line that starts with "key = " in multiline mode and leaves the file
        /// unchanged when the key is absent; callers then wait or pump frames so the running plugin
        /// reads the change.
        /// </summary>
        private static void Set(string data, string key, string value) =>
            File.WriteAllText(Cfg(data), Regex.Replace(File.ReadAllText(Cfg(data)), "(?m)^" + key + " = .*$", key + " = " + value));

        /// <summary>
        /// Builds an entry that has exactly one upgrade started and one commodity record; the
        /// amount given is the value that shows in the items column of the board.
        /// </summary>
        private static MerchantLeaderboardEntry Leader(long player, string name, string merchant, long coins, int trades, string commodity, int amount)
        {
            var entry = new MerchantLeaderboardEntry { Merchant = merchant, Player = player, PlayerName = name, CoinsEarned = coins, Trades = trades, UpgradesStarted = 1 };
            entry.RecordTradedCommodity(commodity, amount);
            return entry;
        }

        [Fact]
        public void LeaderboardRanksPlayersByTheChosenMetric()
        {
            // Each session gets a fresh temporary data folder, and its console output is thrown
            // away because the tests read results from Run's return value.
            using (var session = new Session(new[] { "--data", Temp() }, TextWriter.Null))
            {
                session.Run("give Wood 20");
                Assert.Contains("Built YAMM_Leaderboard", session.Run("build YAMM_Leaderboard"));
                // The entries go straight into the shared state without any trading, so the board
                // shows exactly these three players.
                Plugin.State.AddLeader(Leader(1, "Alice", "Woodland", 300, 2, "Wood", 5));
                Plugin.State.AddLeader(Leader(2, "Bob", "Industrial", 100, 1, "Stone", 50));
                Plugin.State.AddLeader(Leader(3, "Carol", "Agricultural", 200, 3, "Wood", 20));
                Assert.Contains("Interact with Economy Leaderboard", session.Run("interact YAMM_Leaderboard"));
                // Coins, highest first, each row with its rank, items, bounties, upgrades and favourite merchant.
                Assert.Contains("|1|Alice|300|5|2|1|Woodland|2|Carol|200|20|3|1|Agricultural|3|Bob|100|50|1|1|Industrial|", Rows(session.Run("screen")));
                // The first click on Items sorts by item count, highest first: Bob with 50, then
                // Carol with 20, then Alice with 5.
                session.Run("click Items");
                Assert.Matches(@"\|1\|Bob\|100\|50\|.*\|2\|Carol\|.*\|3\|Alice\|", Rows(session.Run("screen")));
                // A second click on the same column reverses the order: Alice with 5, Carol with
                // 20, Bob with 50.
                session.Run("click Items");
                Assert.Matches(@"\|1\|Alice\|.*\|2\|Carol\|.*\|3\|Bob\|", Rows(session.Run("screen")));
                // Switching to percentages shows each value as a share of the column total:
                // Alice's coins are 300/600 = 50%, her items 5/75 = 6.7%, her trades 2/6 = 33.3%
                // and her upgrades 1/3 = 33.3%.
                session.Run("click %");
                Assert.Contains("|Alice|50%|6.7%|33.3%|33.3%|Woodland|", Rows(session.Run("screen")));
                session.Run("click Commodities");
                string all = Rows(session.Run("screen"));
                // Over all commodities, each share is a player's amount out of the 75 traded
                // items: Bob 50/75 = 66.7%, Carol 20/75 = 26.7%, Alice 5/75 = 6.7%.
                Assert.Matches(@"\|All Commodities\|.*\|1\|Bob\|66.7%\|2\|Carol\|26.7%\|3\|Alice\|6.7%\|", all);
                // The filter input's line number is looked up again because the screen changed.
                // Typing "Sto" narrows the commodity list to Stone and drops Wood.
                session.Run($"fill {Line(session.Run("screen"), "input:")} Sto");
                string stone = Rows(session.Run("screen"));
                Assert.Contains("|[Stone]|", stone);
                Assert.DoesNotContain("|[Wood]|", stone);
                session.Run("click Stone");
                // Only Bob traded Stone, so he holds 50/50 = 100% and the ranking still continues
                // to a second row.
                Assert.Matches(@"\|1\|Bob\|100%\|2\|", Rows(session.Run("screen")));
            }
        }

        [Fact]
        public void GalleryNeedsRemoveRestrictionsAndExportsEveryPage()
        {
            string data = Temp();
            using (var session = new Session(new[] { "--data", data }, TextWriter.Null))
            {
                // RemoveRestrictions starts out false, as the settings test confirms, so the
                // gallery is refused at first.
                Assert.Contains("UI gallery requires authorized RemoveRestrictions.", session.Run("yamm_ui_gallery"));
                Set(data, "RemoveRestrictions", "true");
                // The short wait lets the running plugin pick up the rewritten config before the
                // command is tried again.
                session.Run("wait 0.2");
                Assert.Contains("Close the console with F5", session.Run("yamm_ui_gallery"));
                // The gallery's reply asks for the console to be closed with F5; capture goes
                // ahead only after these key presses.
                session.Run("key F5");
                session.Run("key F5");
                string folder = Path.Combine(data, "BeltaRa", "UI Gallery");
                var watch = Stopwatch.StartNew();
                // Polls in half-second game waits until the completion message appears or 30
                // seconds of real time pass. A timeout is not an error here; the assertions that
                // follow fail instead.
                while (!session.Run("wait 0.5").Contains("Gallery screenshots saved") && watch.Elapsed.TotalSeconds < 30)
                {
                }
                // The export writes one subfolder per run, so Single requires exactly one run's
                // output, with 22 pages numbered from 01 to 22.
                string[] files = Directory.GetFiles(Directory.GetDirectories(folder).Single(), "*.jpg");
                Assert.Equal(22, files.Length);
                Assert.Contains(files, f => f.EndsWith("01_Commission_Incomplete.jpg"));
                Assert.Contains(files, f => f.EndsWith("22_Mail_Received.jpg"));
                // After the capture, the gallery leaves nothing open on screen.
                Assert.Equal("(nothing on screen)\n", session.Run("screen"));
            }
        }

        [Fact]
        public void SettingsTakeEffectWhileRunning()
        {
            string data = Temp();
            using (var session = new Session(new[] { "--data", data }, TextWriter.Null))
            {
                // Awake ran to its end: every setting written, the commands registered, the patches applied.
                string cfg = File.ReadAllText(Cfg(data));
                // Each default appears in the file, which shows the plugin wrote every setting at
                // start-up.
                foreach (string key in new[] { "CooldownMinutes = 30", "ConstructionMinutes = 15", "RemoveRestrictions = false", "GrandCommissionChancePercent = 25", "OfferRefreshMinutes = 60" })
                    Assert.Contains(key, cfg);
                string help = session.Run("help");
                Assert.Contains("yamm_find_merchants", help);
                Assert.Contains("yamm_reset_merchants", help);
                Assert.Contains("yamm_ui_gallery", help);
                // At least one ZNetScene method carries a Harmony patch owned by the plugin's id.
                Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("belbevan.yamm") && m.DeclaringType == typeof(ZNetScene));
                session.Run("goto Woodland");
                session.Run("interact Woodland_Trader");
                // The merchant window shows the time to the next offer refresh, which uses the
                // default of 60 minutes.
                Assert.Contains(". Refresh in 60 minutes\n", session.Run("screen"));
                Set(data, "OfferRefreshMinutes", "90");
                Set(data, "ConstructionMinutes", "7");
                Set(data, "CooldownMinutes", "20");
                // The half-second wait lets the plugin reload all three changed settings together.
                session.Run("wait 0.5");
                // With 90 minutes, the remaining time is over an hour, so it shows as hours and
                // minutes; the minute part depends on how much time has passed.
                Assert.Matches(@"\. Refresh in 1h \d+m\n", session.Run("screen"));
                // The construction time is copied into the live economy state, not only kept in
                // the config.
                Assert.Equal(7, Plugin.State.ConstructionMinutes);
                // Quitting saves the world file. The cooldown setting is stored there under its
                // own element name, ContractCooldownConfigMinutes.
                session.Quit();
                string world = File.ReadAllText(Directory.GetFiles(Path.Combine(data, "BeltaRa"), "world_*.xml").Single());
                Assert.Contains("<ConstructionMinutes>7</ConstructionMinutes>", world);
                Assert.Contains("<ContractCooldownConfigMinutes>20</ContractCooldownConfigMinutes>", world);
            }
        }

        [Fact]
        public void WindowClosesOneLayerAtATimeAndHoldsThePlayer()
        {
            using (var session = new Session(new[] { "--data", Temp() }, TextWriter.Null))
            {
                session.Run("give Coins 100");
                session.Run("goto Woodland");
                session.Run("interact Woodland_Trader");
                // The stepper clamps to the stock and the total follows it.
                int stepper = Line(session.Run("screen"), "input:");
                // 99 is more than the stock, so the stepper clamps to the stock; the pattern shows
                // the same number on both sides of the slash, and the total is non-zero.
                session.Run($"fill {stepper} 99");
                Assert.Matches(@"\. input: ""(\d+)"" / \1\n(.*\n)*\d+\. Total:\n\d+\. [1-9]", session.Run("screen"));
                // A negative amount clamps to 0, and the total drops to 0 with it.
                session.Run($"fill {stepper} -3");
                Assert.Matches(@"\. input: ""0"" / \d+\n(.*\n)*\d+\. Total:\n\d+\. 0\n", session.Run("screen"));
                session.Run($"click {stepper + 2}");
                session.Run("click Buy");
                Assert.Contains(". [Confirm]\n", session.Run("screen"));
                // Escape closes only the confirmation layer on top and leaves the Buy Materials
                // shop open beneath it.
                session.Run("key Escape");
                string shop = session.Run("screen");
                Assert.DoesNotContain("[Confirm]", shop);
                Assert.Contains(". Buy Materials\n", shop);
                // Open, the player neither moves nor looks, and the cursor is free.
                Vector3 at = Player.m_localPlayer.transform.position;
                // While the window is open, movement input does not move the player, and the
                // cursor stays unlocked.
                session.Run("key W");
                Assert.Equal(at, Player.m_localPlayer.transform.position);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                // The X button closes the whole window at once, not just one layer.
                session.Run("click X");
                Assert.Equal("(nothing on screen)\n", session.Run("screen"));
                session.Run("interact Woodland_Trader");
                // When the shop is the only layer, Escape closes it.
                session.Run("key Escape");
                Assert.Equal("(nothing on screen)\n", session.Run("screen"));
                session.Run("interact Woodland_Trader");
                // Moving the player 7 units away closes the window with no input. Afterwards W
                // moves the player again, so the hold on movement has been lifted.
                session.Run($"goto {at.x + 7} {at.z}");
                Assert.Equal("(nothing on screen)\n", session.Run("screen"));
                session.Run("key W");
                Assert.NotEqual(at.x + 7, Player.m_localPlayer.transform.position.x);
            }
        }

        [Fact]
        public void OnlyAnAdminClientIsGrantedRemoveRestrictions()
        {
            string serverData = Temp();
            using (var server = new ChildServer(serverData))
            {
                // The two groups from the server's Site match are used as the x and z coordinates
                // the admin client walks to.
                Match site = server.Site();
                foreach (bool admin in new[] { true, false })
                {
                    string data = Temp();
                    Directory.CreateDirectory(data);
                    // Both clients ask for RemoveRestrictions locally, so whether it applies
                    // depends only on the server granting it to the admin client.
                    File.WriteAllText(Cfg(data), "[General]\nRemoveRestrictions = true\n");
                    // The guest gets an empty string in place of --admin, which keeps the argument
                    // array the same length in both runs.
                    string[] args = { "--connect", "127.0.0.1:" + server.Port, "--data", data, "--player", admin ? "Admin" : "Guest", admin ? "--admin" : "" };
                    using (var client = new Session(args, TextWriter.Null))
                    {
                        if (admin)
                        {
                            // Without a coin, the granted admin buys for free.
                            client.Run($"goto {site.Groups[1].Value} {site.Groups[2].Value}");
                            client.Run("interact Woodland_Trader");
                            // The admin has no coins, so the PineCone that ends up in the
                            // inventory shows the purchase was free.
                            client.Run("click 22");
                            client.Run("click Buy");
                            client.Run("click Confirm");
                            client.Run("wait 1");
                            Assert.Equal("PineCone 1\n", client.Run("inventory"));
                            // The server's admin-only settings reach the client when they change.
                            Set(serverData, "OfferRefreshMinutes", "45");
                            var wait = Stopwatch.StartNew();
                            while (Plugin.Instance.Config.Bind("General", "OfferRefreshMinutes", 60).Value != 45 && wait.Elapsed.TotalSeconds < 10) client.Frame();
                            Assert.Equal(45, Plugin.Instance.Config.Bind("General", "OfferRefreshMinutes", 60).Value);
                        }
                        else
                        {
                            // A sync round later, the guest still is not granted.
                            client.Run("wait 3.5");
                        }
                        // Only the admin client gets past the gallery's permission check.
                        Assert.Equal(admin, !client.Run("yamm_ui_gallery").Contains("requires authorized RemoveRestrictions"));
                    }
                }
            }
        }
    }
}
