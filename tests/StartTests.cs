using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Example;
using Xunit;

namespace BeltaRa.Tests
{
    // Tests that start the stand-in game share its statics and Harmony's patches: one at a time, never beside others.
    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection
    {
    }

    [Collection("Game")]
    public sealed class StartTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "beltara-start-" + Guid.NewGuid().ToString("N"));

        private string Temp() => Path.Combine(_root, Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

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
                Assert.Contains("Woodland Merchant: goto", session.Run("yamm_find_merchants"));
                session.Run("goto Woodland");
                Assert.Contains("Interact with Woodland Trader", session.Run("interact Woodland_Trader"));
                AssertShop(session.Run("screen"));
            }
        }

        [Fact]
        public void ClientOfAServerSeesTheSameShop()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string example = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var lines = new BlockingCollection<string>();
            var server = new Process { StartInfo = new ProcessStartInfo("dotnet", $"\"{example}\" --server {port} --data \"{Temp()}\"")
                { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false } };
            server.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            server.Start();
            server.BeginOutputReadLine();
            try
            {
                string Await(string pattern)
                {
                    var watch = Stopwatch.StartNew();
                    while (lines.TryTake(out string line, TimeSpan.FromSeconds(Math.Max(0, 60 - watch.Elapsed.TotalSeconds))))
                    {
                        if (Regex.IsMatch(line, pattern)) return line;
                    }
                    throw new TimeoutException("The server did not print " + pattern);
                }
                Await("^Ready: dedicated server");
                server.StandardInput.WriteLine("yamm_find_merchants");
                Match site = Regex.Match(Await("^Woodland Merchant: goto"), @"goto (\S+) (\S+)");
                using (var client = new Session(new[] { "--connect", "127.0.0.1:" + port, "--data", Temp() }, TextWriter.Null))
                {
                    client.Run($"goto {site.Groups[1].Value} {site.Groups[2].Value}");
                    Assert.Contains("Interact with Woodland Trader", client.Run("interact Woodland_Trader"));
                    AssertShop(client.Run("screen"));
                }
            }
            finally
            {
                server.Kill(true);
                server.WaitForExit(10000);
            }
        }
    }
}
