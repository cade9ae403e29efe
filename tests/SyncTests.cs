/*
 * Checks that merchant sites, their flattened terrain, their map pins and the saved economy hold
 * together on a hosted world, across restarts and between a server and its clients. SyncTests also
 * holds helpers that the network tests reuse: NearestSite finds a merchant's location, Ground and
 * Profile sample ground heights along rays around it, and FirstStock and ScreenAfter pull values
 * out of screen text. ServerFixture starts one dedicated server for a whole test class and hands
 * out client Sessions, each with its own data folder. SyncNetworkTests uses it for terrain
 * matching, version refusal, purchase sync and recovery after a crash.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Xml.Serialization;
using HarmonyLib;
using UnityEngine;

namespace BeltaRa.Tests
{
    // Sites, terrain, pins and saves on a hosted world.
    [Collection("Game")]
    public sealed class SyncTests : TempFolders
    {
        /// <summary>
        /// Each name picks out locations whose prefab is "YAMM_Location_" plus that name.
        /// </summary>
        internal static readonly string[] Merchants = { "Woodland", "Agricultural", "Beastmaster", "Mountaineer", "Industrial" };
        /// <summary>
        /// Orders the merchant's locations by distance from the local player; First throws when the
        /// world has none.
        /// </summary>
        internal static Vector3 NearestSite(string merchant) =>
            ZoneSystem.instance.GetLocationList().Where(l => l.m_location?.m_prefabName == "YAMM_Location_" + merchant)
                .Select(l => l.m_position).OrderBy(p => Vector3.Distance(p, Player.m_localPlayer.transform.position)).First();

        /// <summary>
        /// Samples the ground at a point on a circle; 0 degrees points along +x and 90 along +z, so
        /// radius 10 at 90 degrees reads the point (0, 0, 10) away from the centre.
        /// </summary>
        internal static float Ground(Vector3 center, float radius, float degrees)
        {
            float a = degrees * Mathf.Deg2Rad;
            return ZoneSystem.instance.GetGroundHeight(center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
        }

        // Heights along eight rays from the site's centre, every 2 m out to 170 m.
        internal static float[] Profile(Vector3 center) =>
            Enumerable.Range(0, 8).SelectMany(ray => Enumerable.Range(0, 86).Select(step => Ground(center, step * 2f, ray * 45f))).ToArray();

        // The stepper of the shop's first row, "input: "0" / STOCK".
        internal static int FirstStock(string screen) => int.Parse(Regex.Match(screen, "input: \"\\d+\" / (\\d+)").Groups[1].Value);

        [Fact]
        public void NewWorldHoldsEachMerchantsSitesWithPinsFlatGroundAndNoBuilding()
        {
            using (var session = new Session(new[] { "--data", Temp() }, TextWriter.Null))
            {
                string found = session.Run("yamm_find_merchants");
                foreach (string merchant in Merchants)
                {
                    List<ZoneSystem.LocationInstance> sites = ZoneSystem.instance.GetLocationList()
                        .Where(l => l.m_location?.m_prefabName == "YAMM_Location_" + merchant).ToList();
                    Assert.NotEmpty(sites);
                    // Each site must have exactly one "goto" line in the finder's output.
                    Assert.Equal(sites.Count, Regex.Matches(found, "^" + merchant + " Merchant: goto -?\\d+ -?\\d+", RegexOptions.Multiline).Count);
                    // Every site lies in the biome that MerchantDefinitions gives for its
                    // merchant.
                    Assert.All(sites, s => Assert.Equal(MerchantDefinitions.Biome(merchant), WorldGenerator.instance.GetBiome(s.m_position)));
                }
                session.Run("goto Woodland");
                Vector3 site = NearestSite("Woodland");
                // The pin is shown with the merchant's name and the site's rounded x and z.
                Assert.Contains($"Woodland (None) at {site.x:0} {site.z:0}", session.Run("pins"));
                // Flat over the platform (radius 12), then a blend without cliffs back to the natural ground by 150 m.
                float level = Ground(site, 0f, 0f);
                // Each of the eight rays must be level to two decimals out to 11 m; from 12 m to
                // 160 m, samples one metre apart may differ by less than 1 m.
                for (int ray = 0; ray < 8; ray++)
                {
                    for (float r = 0f; r <= 11f; r += 1f)
                    {
                        Assert.Equal(level, Ground(site, r, ray * 45f), 2);
                    }
                    for (float r = 12f; r < 160f; r += 1f)
                    {
                        Assert.True(Math.Abs(Ground(site, r + 1f, ray * 45f) - Ground(site, r, ray * 45f)) < 1f, $"step at {r} m");
                    }
                    // 155 m out along the same bearing, turned about the y axis, the ground must
                    // equal the generator's own height.
                    Vector3 far = site + Quaternion.Euler(0f, ray * 45f, 0f) * new Vector3(0f, 0f, 155f);
                    Assert.Equal(WorldGenerator.instance.GetHeight(far), ZoneSystem.instance.GetGroundHeight(far), 2);
                }
                // No active Beech1 stands within 12 m of the site's centre, measured flat on x and
                // z.
                Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(),
                    g => g.name == "Beech1" && g.activeInHierarchy && new Vector3(g.transform.position.x - site.x, 0f, g.transform.position.z - site.z).magnitude < 12f);
                session.Run("give Wood 2");
                // Building is refused near the site even though the materials are there.
                Assert.Contains("Could not build wood_pole2", session.Run("build wood_pole2"));
            }
        }

        // Screen lines ("N. ...") printed after the last line that holds the mark.
        internal static string ScreenAfter(string output, string mark) =>
            string.Join("\n", output.Substring(output.LastIndexOf(mark, StringComparison.Ordinal)).Split('\n').Where(l => Regex.IsMatch(l, @"^\d+\. ")));

        [Fact]
        public void EconomyAndSiteTerrainComeBackAfterRestartAndABadSaveIsLeftAlone()
        {
            // Each run is its own process, as a quit and a restart are.
            string data = Temp();
            // Each Child.Run is its own process, and only the screen lines after the last "Clicked
            // [Confirm]" are kept.
            string before = ScreenAfter(Child.Run(data, "give Coins 100", "goto Woodland", "interact Woodland_Trader", "screen",
                "click 22", "click Buy", "click Confirm", "screen"), "Clicked [Confirm]");
            // The row's stepper is back at 0 after the purchase.
            Assert.Matches("input: \"0\" / \\d+", before);
            // Single() also asserts that exactly one economy save and exactly one terrain file
            // exist.
            string save = Directory.GetFiles(Path.Combine(data, "BeltaRa"), "world_*.xml").Single();
            string terrain = Directory.GetFiles(Path.Combine(data, "MelteRo"), "world_*.terrain").Single();
            Assert.True(File.Exists(save + ".bak"));
            byte[] sites = File.ReadAllBytes(terrain);
            string after = ScreenAfter(Child.Run(data, "goto Woodland", "interact Woodland_Trader", "screen"), "Interact with");
            // Tiers, bounty and stock as they were (the timer and the purchase message aside).
            string Kept(string screen) => string.Join("\n", screen.Split('\n').Where(l => !l.Contains("Refresh in") && !l.Contains("complete")));
            // The reloaded shop screen matches the one before the restart, apart from lines that
            // change with time or with the purchase.
            Assert.Equal(Kept(before), Kept(after));
            // The site file was read back, not rebuilt and saved again.
            Assert.Equal(sites, File.ReadAllBytes(terrain));
            Assert.False(File.Exists(terrain + ".bak"));
            // Corrupted XML makes the next start report Economy DISABLED and leaves the broken
            // file exactly as it was written.
            File.WriteAllText(save, "<EconomyState><Broken");
            Assert.Contains("Economy DISABLED", Child.Run(data, "wait 1.5"));
            Assert.Equal("<EconomyState><Broken", File.ReadAllText(save));
        }

        [Fact]
        public void RevisionsCompareAcrossTheWrap()
        {
            Assert.True(RevisionOrder.IsNewer(6, 5));
            Assert.False(RevisionOrder.IsNewer(5, 5));
            Assert.False(RevisionOrder.IsNewer(4, 5));
            // A revision that rolled over from int.MaxValue to int.MinValue still counts as newer,
            // and not the other way round.
            Assert.True(RevisionOrder.IsNewer(int.MinValue, int.MaxValue));
            Assert.False(RevisionOrder.IsNewer(int.MaxValue, int.MinValue));
        }

        [Fact]
        public void SnapshotHoldsOnlyThatPlayersContractsAndNoMail()
        {
            var state = new EconomyState();
            state.AssignedContracts = new[]
            {
                new AssignedContract { Merchant = "Woodland", Player = 7, ContractId = "ann" },
                new AssignedContract { Merchant = "Woodland", Player = 8, ContractId = "bob" },
            };
            state.Mail = new[] { new MailParcel { Player = 7 } };
            // The snapshot for player 7 is read back with a plain XmlSerializer.
            var read = (EconomyState)new XmlSerializer(typeof(EconomyState)).Deserialize(new StringReader(Snapshot.Serialize(state, 7)));
            Assert.Equal("ann", Assert.Single(read.AssignedContracts).ContractId);
            // Mail may read back as null, so an empty array stands for it.
            Assert.Empty(read.Mail ?? Array.Empty<MailParcel>());
            // Serializing leaves the state's own contracts untouched.
            Assert.Equal(2, state.AssignedContracts.Length);
        }

        [Fact]
        public void JournalStagesRoundTripAndAStrangeStageReadsUnknown()
        {
            var xml = new XmlSerializer(typeof(PaymentJournal));
            // Every real stage must survive a round trip through XML.
            foreach (PaymentStage stage in new[] { PaymentStage.TakingPayment, PaymentStage.Paid, PaymentStage.ApplyingOutcome, PaymentStage.Applied })
            {
                var writer = new StringWriter();
                xml.Serialize(writer, new PaymentJournal { Token = 5, Status = stage });
                Assert.Equal(stage, ((PaymentJournal)xml.Deserialize(new StringReader(writer.ToString()))).Status);
            }
            // A Stage string that matches no stage reads as Unknown, and Unknown can't be
            // assigned.
            Assert.Equal(PaymentStage.Unknown, new PaymentJournal { Stage = "Refunded" }.Status);
            Assert.Throws<ArgumentOutOfRangeException>(() => new PaymentJournal().Status = PaymentStage.Unknown);
        }
    }

    // A dedicated server in its own process for the client jobs.
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// One temporary root holds the server's folder and every client's folder, so Dispose
        /// clears them all together.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "beltara-net-" + Guid.NewGuid().ToString("N"));
        internal readonly ChildServer Server;
        internal readonly Vector3 Site;

        public ServerFixture()
        {
            Server = new ChildServer(Path.Combine(Root, "server"));
            Match site = Server.Site();
            // The site's x and z from the server's report; y stays 0 because only Goto uses them.
            Site = new Vector3(float.Parse(site.Groups[1].Value), 0f, float.Parse(site.Groups[2].Value));
        }

        /// <summary>
        /// Each player name gets its own data folder under Root, and output is thrown away unless a
        /// writer is passed in.
        /// </summary>
        internal Session Client(string player, TextWriter output = null) =>
            new Session(new[] { "--connect", "127.0.0.1:" + Port, "--data", Path.Combine(Root, player), "--player", player }, output ?? TextWriter.Null);

        internal int Port => Server.Port;

        internal string Goto => $"goto {Site.x} {Site.z}";

        /// <summary>
        /// Stops the server before deleting the folders that it writes to.
        /// </summary>
        public void Dispose()
        {
            Server.Dispose();
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }

    [Collection("Game")]
    public sealed class SyncNetworkTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _net;

        public SyncNetworkTests(ServerFixture net) => _net = net;

        [Fact]
        public void ClientTerrainNearASiteMatchesTheServers()
        {
            // The server-side heights come from a hosted session in its own folder, sampled around
            // the nearest Woodland site.
            float[] server;
            string hosted = Path.Combine(_net.Root, "hosted");
            using (var session = new Session(new[] { "--data", hosted }, TextWriter.Null))
            {
                session.Run(_net.Goto);
                server = SyncTests.Profile(SyncTests.NearestSite("Woodland"));
            }
            using (Session client = _net.Client("Terra"))
            {
                client.Run(_net.Goto);
                // The client locates the site from its location icons, taking the one nearest the
                // server's reported site, and compares each sample to two decimals.
                Vector3 site = ZoneSystem.instance.m_locationIcons.Keys.OrderBy(p => Vector3.Distance(p, _net.Site)).First();
                float[] heights = SyncTests.Profile(site);
                for (int i = 0; i < server.Length; i++)
                {
                    Assert.Equal(server[i], heights[i], 2);
                }
            }
        }

        [Fact]
        public void ClientOfAnotherVersionIsRefused()
        {
            // This client's own handshake sends another version, as a build of another version would.
            var harmony = new Harmony("sync-tests.version");
            // The transpiler swaps every "1.0.0" string load in Handshake.SendPacket for "0.9.0".
            harmony.Patch(AccessTools.Method(typeof(Handshake), "SendPacket"), transpiler: new HarmonyMethod(typeof(SyncNetworkTests), nameof(OtherVersion)));
            try
            {
                var log = new StringWriter();
                using (_net.Client("Olden", log))
                {
                }
                // The client's log must show the refused start, and the server must log the
                // mismatch within 10 seconds.
                Assert.Contains("Start failed: ErrorVersion", log.ToString());
                _net.Server.Await("Economy version mismatch. Local=1.0.0, remote=0.9.0", 10);
            }
            finally
            {
                // Removing the patch in finally lets later clients send the real version again.
                harmony.UnpatchAll("sync-tests.version");
            }
        }

        private static IEnumerable<CodeInstruction> OtherVersion(IEnumerable<CodeInstruction> code) =>
            code.Select(i => i.opcode == OpCodes.Ldstr && (string)i.operand == "1.0.0" ? new CodeInstruction(OpCodes.Ldstr, "0.9.0") : i);

        // Opens the Woodland shop of the server's site and returns the first row's stock.
        private int OpenShop(Session client)
        {
            // Walks to the site, opens the trader, and reads the first row's stock from the
            // screen.
            client.Run(_net.Goto);
            client.Run("interact Woodland_Trader");
            return SyncTests.FirstStock(client.Run("screen"));
        }

        [Fact]
        public void ClientSeesAnotherClientsPurchaseAtItsNextSync()
        {
            using (Session watcher = _net.Client("Watcher"))
            {
                int stock = OpenShop(watcher);
                // The buyer is a separate process, so its purchase reaches the watcher only
                // through the server.
                using (var buyer = new Child("--connect", "127.0.0.1:" + _net.Port, "--data", Path.Combine(_net.Root, "Buyer"), "--player", "Buyer"))
                {
                    foreach (string line in new[] { "give Coins 100", _net.Goto, "interact Woodland_Trader", "click 22", "click Buy", "click Confirm", "screen" })
                        buyer.Send(line);
                    buyer.Await("Purchased 1 x|purchase complete");
                }
                var watch = Stopwatch.StartNew();
                // Checks every half second, for up to 10 seconds, until the watcher's first row
                // shows one less.
                while (SyncTests.FirstStock(watcher.Run("screen")) != stock - 1 && watch.Elapsed.TotalSeconds < 10)
                {
                    watcher.Run("wait 0.5");
                }
                Assert.Equal(stock - 1, SyncTests.FirstStock(watcher.Run("screen")));
            }
        }

        [Fact]
        public void ClientKilledAfterPayingGetsItsGoodsOrItsPaymentOnReconnect()
        {
            string data = Path.Combine(_net.Root, "Crash");
            string journal = null;
            // The buyer is a separate process so that it can be killed partway through paying.
            using (var buyer = new Child("--connect", "127.0.0.1:" + _net.Port, "--data", data, "--player", "Crash"))
            {
                foreach (string line in new[] { "give Coins 100", _net.Goto, "interact Woodland_Trader", "click 22", "click Buy" })
                    buyer.Send(line);
                buyer.Await("Clicked \\[Buy\\]");
                buyer.Send("click Confirm");
                // Killed as soon as the journal says the payment was taken.
                var watch = Stopwatch.StartNew();
                // Watches the buyer's payment journal and kills the whole process tree once the
                // file reads <Stage>Paid</Stage>.
                while (watch.Elapsed.TotalSeconds < 20)
                {
                    journal = Directory.Exists(Path.Combine(data, "BeltaRa")) ? Directory.GetFiles(Path.Combine(data, "BeltaRa"), "payment_*.xml").FirstOrDefault() : null;
                    if (journal != null && File.ReadAllText(journal).Contains("<Stage>Paid</Stage>"))
                    {
                        buyer.Process.Kill(true);
                        break;
                    }
                }
                Assert.True(buyer.Process.WaitForExit(10000));
            }
            // A journal must have been seen, or the crash never happened after payment.
            Assert.NotNull(journal);
            var log = new StringWriter();
            using (Session client = _net.Client("Crash", log))
            {
                // A commit the server never got is refunded once its pending transaction expires (30 s).
                var watch = Stopwatch.StartNew();
                // Reconnects as the same player with the same folder and waits up to 45 seconds
                // for the journal file to disappear.
                while (File.Exists(journal) && watch.Elapsed.TotalSeconds < 45)
                {
                    client.Run("wait 0.5");
                }
                Assert.False(File.Exists(journal));
                string inventory = client.Run("inventory");
                // Either the goods or the refund must show in the inventory; the log is added to
                // the failure message.
                Assert.True(Regex.IsMatch(inventory, @"(?m)^(PineCone 1|Coins 5)\r?$"), inventory + log);
            }
        }
    }
}
