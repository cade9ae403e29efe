/*
 * Smoke tests that a hosted world and a client of a separate server both open the same Woodland
 * shop. GameCollection sets up the "Game" collection with parallel running turned off, and every
 * class that starts the game joins it. StartTests takes its --data folders from Temp().
 */
namespace BeltaRa.Tests
{
    // Tests that start the stand-in game share its statics and Harmony's patches: one at a time, never beside others.
    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection
    {
    }

    [Collection("Game")]
    public sealed class StartTests : TempFolders
    {
        // The Woodland shop of the default world, as the start prints it.
        private static void AssertShop(string screen)
        {
            Assert.Contains(". Woodland\n", screen);
            Assert.Contains(". Buy Materials\n", screen);
            Assert.Contains(". Pine Cone\n", screen);
            Assert.Matches(@"\. \[Buy\]", screen);
        }

        [Fact]
        public void HostedWorldShowsATradersShop()
        {
            using (var session = new Session(new[] { "--data", Temp() }, TextWriter.Null))
            {
                // The merchant finder prints one "goto" line per site.
                Assert.Contains("Woodland Merchant: goto", session.Run("yamm_find_merchants"));
                session.Run("goto Woodland");
                Assert.Contains("Interact with Woodland Trader", session.Run("interact Woodland_Trader"));
                AssertShop(session.Run("screen"));
            }
        }

        [Fact]
        public void ClientOfAServerSeesTheSameShop()
        {
            using (var server = new ChildServer(Temp()))
            {
                // The site's x and z are taken from groups 1 and 2 of the server's report and used
                // for the goto below.
                Match site = server.Site();
                using (var client = new Session(new[] { "--connect", "127.0.0.1:" + server.Port, "--data", Temp() }, TextWriter.Null))
                {
                    client.Run($"goto {site.Groups[1].Value} {site.Groups[2].Value}");
                    Assert.Contains("Interact with Woodland Trader", client.Run("interact Woodland_Trader"));
                    AssertShop(client.Run("screen"));
                }
            }
        }
    }
}
