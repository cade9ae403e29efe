/*
 * Fixed-window rate limiter per peer: each peer id may make up to 120 allowed calls per window of
 * WindowTicks, measured in whatever tick unit the caller passes as now. Idle entries are swept out
 * every ExpiryTicks.
 */
using System.Collections.Generic;

namespace BeltaRa
{
    internal sealed class RequestLimiter
    {
        internal const int MaximumRequests = 120;
        internal const long WindowTicks = 100000000L;
        private const long ExpiryTicks = 600000000L;
        private readonly Dictionary<long, Window> _windows = new Dictionary<long, Window>();
        private long _nextCleanup;

        internal bool Allow(long peer, long now)
        {
            // Because _nextCleanup starts at 0, the first call with a non-negative now sweeps, and
            // later sweeps happen at most once per ExpiryTicks.
            if (now >= _nextCleanup)
            {
                // Keys are collected first, because removing entries from a Dictionary while
                // enumerating it throws.
                var expired = new List<long>();
                foreach (KeyValuePair<long, Window> entry in _windows)
                {
                    if (now - entry.Value.Started >= ExpiryTicks)
                    {
                        expired.Add(entry.Key);
                    }
                }
                foreach (long key in expired)
                {
                    _windows.Remove(key);
                }
                _nextCleanup = now + ExpiryTicks;
            }

            Window window;
            if (!_windows.TryGetValue(peer, out window))
            {
                window = new Window { Started = now };
                _windows.Add(peer, window);
            }
            // The window restarts when it has elapsed or when the clock went backwards; for
            // example, Started 500 and now 400 starts a new window.
            if (now < window.Started || now - window.Started >= WindowTicks)
            {
                window.Started = now;
                window.Count = 0;
            }
            // In one window the first 120 calls return true and the 121st returns false; rejected
            // calls do not raise Count.
            if (window.Count >= MaximumRequests)
            {
                return false;
            }
            window.Count++;
            return true;
        }

        internal void Clear()
        {
            _windows.Clear();
            // Zeroing _nextCleanup makes the next Allow call sweep again.
            _nextCleanup = 0L;
        }

        private sealed class Window
        {
            internal long Started;
            internal int Count;
        }
    }
}
