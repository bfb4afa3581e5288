/*
 * Times named blocks of code and logs a warning when a run of a key takes longer than every
 * earlier run of that key in the current hour window. Profile gets or creates the one shared state
 * for a key, restarts its stopwatch and returns it, so disposing the result at the end of a using
 * block records the sample. Because there is one state per key, overlapping calls with the same
 * key restart the same stopwatch.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace DigitalRuby.IPBanProShared
{
    public static class CPUIncreaseProfiler
    {
        private static readonly ConcurrentDictionary<string, ProfileState> times = new ConcurrentDictionary<string, ProfileState>();

        public static IDisposable Profile(string key)
        {
            var state = times.GetOrAdd(key, (_key) => new ProfileState(key));
            state.Restart();
            return state;
        }

        private class ProfileState : IDisposable
        {
            private static readonly TimeSpan oneHour = TimeSpan.FromHours(1);
            private readonly string key;
            private long counter;
            private float maxTime;
            private readonly Stopwatch timer = new Stopwatch();
            private DateTime startDateTime = IPBanCore.IPBanService.UtcNow;

            public ProfileState(string key)
            {
                this.key = key;
            }

            public void Restart()
            {
                timer.Restart();
            }

            public void ProcessSample()
            {
                float elapsed = (float)timer.Elapsed.TotalSeconds;
                // Once an hour has passed since the window began, the maximum and the counter
                // start over, so the first two samples of the new window are ignored again.
                if (IPBanCore.IPBanService.UtcNow - startDateTime > oneHour)
                {
                    maxTime = 0.0f;
                    startDateTime = IPBanCore.IPBanService.UtcNow;
                    counter = 0;
                }
                // Example: samples one and two never log; a third of 0.5 secs beats a maxTime of 0
                // and logs; a fourth of 0.4 secs does not.
                if (Interlocked.Increment(ref counter) > 2 && elapsed > maxTime)
                {
                    maxTime = elapsed;
                    IPBanCore.Logger.Warn("Profile {0} took {1:0.000} secs", key, elapsed);
                }
            }

            public void Dispose()
            {
                ProcessSample();
            }
        }
    }
}
