global using System;
global using System.Diagnostics;
global using System.IO;
global using System.Linq;
global using System.Text.RegularExpressions;
global using Example;
global using Xunit;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace BeltaRa.Tests
{
    // A test class's own temporary folders, deleted with it.
    public abstract class TempFolders : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "beltara-" + Guid.NewGuid().ToString("N"));

        internal string Temp() => Path.Combine(_root, Guid.NewGuid().ToString("N"));

        public virtual void Dispose()
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }
    }

    // A run of the start in its own process: fed lines on standard input, its output read line by line.
    internal class Child : IDisposable
    {
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private readonly ConcurrentQueue<string> _all = new ConcurrentQueue<string>();
        internal readonly Process Process;

        internal Child(params string[] args)
        {
            string example = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(example);
            foreach (string arg in args) info.ArgumentList.Add(arg);
            Process = new Process { StartInfo = info };
            Process.OutputDataReceived += (_, e) => { if (e.Data != null) { _lines.Add(e.Data); _all.Enqueue(e.Data); } };
            Process.Start();
            Process.BeginOutputReadLine();
        }

        // A hosted world on that data folder that runs these lines and quits; returns all it printed.
        internal static string Run(string data, params string[] lines)
        {
            using (var child = new Child("--data", data))
            {
                foreach (string line in lines) child.Send(line);
                child.Process.StandardInput.Close();
                Assert.True(child.Process.WaitForExit(60000), "the start did not quit");
                child.Process.WaitForExit();
                return string.Join("\n", child._all);
            }
        }

        internal void Send(string line) => Process.StandardInput.WriteLine(line);

        internal string Await(string pattern, double seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (_lines.TryTake(out string line, TimeSpan.FromSeconds(Math.Max(0, seconds - watch.Elapsed.TotalSeconds))))
            {
                if (Regex.IsMatch(line, pattern)) return line;
            }
            throw new TimeoutException("No line matched " + pattern + ":\n" + string.Join("\n", _all.TakeLast(40)));
        }

        public void Dispose()
        {
            if (!Process.HasExited) Process.Kill(true);
            Process.WaitForExit(10000);
            Process.Dispose();
        }
    }

    // A dedicated server in its own process, on a free port.
    internal sealed class ChildServer : Child
    {
        internal readonly int Port;

        internal ChildServer(string data) : this(FreePort(), data)
        {
        }

        private ChildServer(int port, string data) : base("--server", port.ToString(), "--data", data) => Port = port;

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Once ready, the merchants' list line that matches, as "goto X Z": X in group 1, Z in 2, "X Z" in "at".
        internal Match Site(string pattern = "^Woodland Merchant: goto")
        {
            Await("^Ready: dedicated server");
            Send("yamm_find_merchants");
            return Regex.Match(Await(pattern), @"goto (?<at>(\S+) (\S+))");
        }
    }
}
