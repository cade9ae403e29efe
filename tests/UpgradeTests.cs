/*
 * Drives the game through text commands sent to a Session, or to a ChildServer with client
 * Sessions, and checks how a merchant is developed: materials are deposited, a boss key opens the
 * gate, construction is timed, a tier-up notice appears, and a reset is allowed only by config.
 * Each test gets its own data directory under a root that belongs to this instance, and Dispose
 * deletes that root. Near finds scene objects by their distance from the local player, so each
 * lookup depends on an earlier goto having moved the player to the site. The last test checks that
 * a connected client cannot build the stall piece and that a client's upgrade is still started by
 * the server.
 */
using UnityEngine;

namespace BeltaRa.Tests
{
    // Merchant development, the stall that follows its tier and its protection, the trader's look and speech.
    [Collection("Game")]
    public sealed class UpgradeTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps parallel or leftover runs apart, and because every Temp
        /// directory sits below this root, one recursive delete cleans them all.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "beltara-upgrade-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Returns a new directory and, if cfg is given, writes it as the body of a [General]
        /// section; for example, Temp("ConstructionMinutes = 1") writes
        /// "[General]\nConstructionMinutes = 1\n" to belbevan.yamm.cfg. With null, no config file
        /// is written.
        /// </summary>
        private string Temp(string cfg = null)
        {
            string dir = Path.Combine(_root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (cfg != null) File.WriteAllText(Path.Combine(dir, "belbevan.yamm.cfg"), "[General]\n" + cfg + "\n");
            return dir;
        }

        public void Dispose()
        {
            // The Exists check stops Dispose from throwing when no test ever called Temp.
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        // The nearest active object of that name, as the start's goto finds it.
        private static GameObject Near(string name)
        {
            // Needs a spawned local player, so Near can only be called inside a running session.
            Vector3 me = Player.m_localPlayer.transform.position;
            // FindObjectsOfTypeAll also returns inactive objects, so the activeInHierarchy filter
            // keeps only live ones; if none match, the result is null, and the Assert.NotNull
            // checks depend on that.
            return Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.activeInHierarchy && g.name == name)
                .OrderBy(g => Vector3.Distance(g.transform.position, me)).FirstOrDefault();
        }

        [Fact]
        public void DevelopmentDepositsUpgradesAndResets()
        {
            // One construction minute is what makes the confirm dialog below show "1 minute".
            string data = Temp("ConstructionMinutes = 1");
            using (var s = new Session(new[] { "--data", data }, TextWriter.Null))
            {
                s.Run("goto Woodland");
                Assert.Contains("Interact with Woodland Development", s.Run("interact Woodland_Development"));
                string page = s.Run("screen");
                Assert.Contains(". Defeat Eikthyr\n", page);
                Assert.Contains(". 0 / 100\n", page);
                Assert.Contains(". Purchase Discount\n", page);
                s.Run("give Coins 100");
                s.Run("give Wood 40");
                s.Run("give Stone 20");
                s.Run("click Adjust Contributions");
                s.Run("click Add All");
                s.Run("click Confirm");
                // Add All followed by Confirm takes every item that was given, so the inventory
                // ends up empty.
                Assert.Contains("(empty)", s.Run("inventory"));
                // All materials are in, but the boss gate is still locked.
                Assert.Contains(". [Upgrade] (disabled)\n", s.Run("screen"));
                s.Run("devcommands");
                s.Run("setkey defeated_eikthyr");
                s.Run("wait 1");
                s.Run("click Upgrade");
                Assert.Contains(". 1 minute\n", s.Run("screen"));
                s.Run("click Confirm");
                Assert.Contains("remaining", s.Run("screen"));
                s.Run("wait 1.2");
                Assert.NotNull(Near("StallBlueprint_merchant_under_construction"));
                // The minute of construction is over at once.
                Plugin.State.FindMerchant("Woodland").ConstructionEndsUtcTicks = DateTime.UtcNow.Ticks;
                // Escape closes the panel, and the two-second wait lets the plugin see that the
                // timer has run out, raise the notice and swap the stall to its tier 2 blueprint.
                s.Run("key Escape");
                s.Run("wait 2");
                string notice = s.Run("screen");
                Assert.Contains("MERCHANT UPGRADED", notice);
                Assert.Contains("Woodland has reached Tier II", notice);
                Assert.NotNull(Near("StallBlueprint_woodland_tier2"));

                // While RemoveRestrictions is false the reset is refused, and the next line proves
                // the level stayed at 2.
                Assert.Contains("requires authorized RemoveRestrictions", s.Run("yamm_reset_merchants"));
                Assert.Equal(2, Plugin.State.FindMerchant("Woodland").Level);
                string cfg = Path.Combine(data, "belbevan.yamm.cfg");
                // The Replace only changes something if the file holds the line
                // "RemoveRestrictions = false"; the half-second wait gives the change time to be
                // read back before the reset is retried.
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("RemoveRestrictions = false", "RemoveRestrictions = true"));
                s.Run("wait 0.5");
                Assert.Contains("All merchant upgrades reset to Tier I.", s.Run("yamm_reset_merchants"));
                Assert.Equal(1, Plugin.State.FindMerchant("Woodland").Level);
            }
        }

        [Fact]
        public void StallIsBuiltProtectedAndItsTraderDressedAndSpeaking()
        {
            using (var s = new Session(new[] { "--data", Temp() }, TextWriter.Null))
            {
                // With no config, an offline local player is allowed to build the stall piece.
                Assert.Contains("Built YAMM_Merchant_Woodland", s.Run("build YAMM_Merchant_Woodland"));
                s.Run("goto Woodland");
                s.Run("wait 3");
                GameObject stall = Near("StallBlueprint_woodland_tier1");
                Assert.NotNull(stall);
                // The paint string lives on the ZDO of the parent's ZNetView, not on the blueprint
                // object.
                Assert.NotEmpty(stall.transform.parent.GetComponent<ZNetView>().GetZDO().GetString("yamm_stall_paint"));

                // Each spawned part is a networked object of its own that refuses harm and use.
                GameObject floor = Near("wood_floor");
                Assert.True(StallInteractables.IsManaged(floor.GetComponent<ZNetView>().GetZDO()));
                WearNTear wear = floor.GetComponent<WearNTear>();
                // Damage, removal and wear are sent straight to the handlers with sender 0, and
                // the floor has to survive all three.
                wear.RPC_Damage(0L, new HitData { m_damage = 1000f });
                wear.RPC_Remove(0L);
                wear.UpdateWear(0f);
                s.Run("wait 0.1");
                // Unity's overloaded null check turns false once an object is destroyed, so this
                // catches a floor that was removed.
                Assert.True(floor != null && floor.activeInHierarchy);
                Assert.False(floor.GetComponent<Piece>().CanBeRemoved());
                Container chest = Near("piece_chest_wood").GetComponent<Container>();
                Assert.False(chest.Interact(Player.m_localPlayer, false, false));
                Assert.Equal("", chest.GetHoverText());
                Bed bed = Near("bed").GetComponent<Bed>();
                Assert.False(bed.Interact(Player.m_localPlayer, false, false));
                Assert.Equal("", bed.GetHoverText());
                Fireplace fire = Near("fire_pit").GetComponent<Fireplace>();
                // Runs one update so that IsBurning reflects fuel that never runs out.
                fire.UpdateFireplace();
                Assert.True(fire.m_infiniteFuel && !fire.m_canTurnOff && fire.IsBurning());

                // Skips the controllers whose Upgrade is set, so the figure checked is the
                // trader's own.
                Transform figure = Resources.FindObjectsOfTypeAll<MerchantVisualController>()
                    .First(v => v.isActiveAndEnabled && v.MerchantId == "Woodland" && !v.Upgrade).transform.Find("MerchantFigure");
                Assert.NotNull(figure.Find("ArmorLeatherChest"));
                Assert.NotNull(figure.Find("AxeBronze"));
                s.Run("interact Woodland_Trader");
                string said = s.Run("key Escape");
                // Passes if the text after closing the trader contains any one of Woodland's
                // dialogue lines.
                Assert.Contains(Tuning.Dialogue.Lines[MerchantId.Woodland], line => said.Contains("[Woodland Trader] " + line));
            }
        }

        [Fact]
        public void ClientsAreRefusedTheStallPieceAndUpgradeThroughTheServer()
        {
            using (var server = new ChildServer(Temp("RemoveRestrictions = true")))
            {
                // One 60 s bound for both lines.
                var watch = Stopwatch.StartNew();
                // The time already spent here is subtracted from the 60 seconds given to the
                // second Await.
                server.Await("^Ready: dedicated server");
                server.Send("devcommands");
                server.Send("setkey defeated_eikthyr");
                server.Send("yamm_find_merchants");
                // Captures the two tokens after "goto" from the server's find output, and both
                // clients reuse them to travel to the site.
                Match site = Regex.Match(server.Await("^Woodland Merchant: goto", 60 - watch.Elapsed.TotalSeconds), @"goto (\S+ \S+)");
                using (var client = new Session(new[] { "--connect", "127.0.0.1:" + server.Port, "--data", Temp() }, TextWriter.Null))
                {
                    // A client that joins without --admin cannot build the stall piece, and after
                    // a refresh the piece is not in its build list either.
                    Assert.Contains("Could not build", client.Run("build YAMM_Merchant_Woodland"));
                    Player.m_localPlayer.UpdateAvailablePiecesList();
                    Assert.DoesNotContain(Player.m_localPlayer.m_buildPieces.m_availablePieces, p => p.name.StartsWith("YAMM_Merchant_"));
                    // The server's boss key opens the gate; the materials go to the server, which starts the construction.
                    client.Run("goto " + site.Groups[1].Value);
                    client.Run("interact Woodland_Development");
                    client.Run("give Coins 100");
                    client.Run("give Wood 40");
                    client.Run("give Stone 20");
                    client.Run("click Adjust Contributions");
                    client.Run("click Add All");
                    client.Run("click Confirm");
                    // The wait lets the deposit reach the server and come back before the
                    // inventory is checked.
                    client.Run("wait 0.5");
                    Assert.Contains("(empty)", client.Run("inventory"));
                    client.Run("click Upgrade");
                    client.Run("click Confirm");
                    client.Run("wait 0.5");
                    // Seeing the remaining time shows the server accepted the upgrade that the
                    // client requested.
                    Assert.Contains(" remaining\n", client.Run("screen"));
                }
                // Only this second client passes --admin, and the reset then succeeds on the
                // server.
                using (var client = new Session(new[] { "--connect", "127.0.0.1:" + server.Port, "--admin", "--data", Temp("RemoveRestrictions = true") }, TextWriter.Null))
                {
                    client.Run("goto " + site.Groups[1].Value);
                    // The wait's output is appended so the check still passes if the reply comes
                    // in during the wait.
                    Assert.Contains("All merchant upgrades reset to Tier I.", client.Run("yamm_reset_merchants") + client.Run("wait 0.5"));
                    client.Run("interact Woodland_Development");
                    client.Run("click Adjust Contributions");
                    client.Run("click Add All");
                    client.Run("click Confirm");
                    client.Run("wait 0.5");
                    client.Run("click Upgrade");
                    client.Run("click Confirm");
                    client.Run("key Escape");
                    // This wait is enough for the notice only if construction ends within it.
                    client.Run("wait 1.5");
                    string notice = client.Run("screen");
                    Assert.Contains("MERCHANT UPGRADED", notice);
                    Assert.Contains("Woodland has reached Tier II", notice);
                }
            }
        }
    }
}
