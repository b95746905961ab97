using System;
using System.Diagnostics;

namespace ElmeTro.Utility
{
    /// <summary>
    /// The game clock in milliseconds. Now stays fixed for a frame until UpdateNow is called.
    /// </summary>
    public static class GameTime
    {
        private static readonly Stopwatch s_watch = Stopwatch.StartNew();
        private static long s_now;

        public static long Now
        {
            get { return s_now; }
        }

        public static void UpdateNow()
        {
            s_now = s_watch.ElapsedMilliseconds;
        }
    }

    /// <summary>
    /// The wall clock to the whole second, for what must survive a restart of the program
    /// (energy refill); the refill countdown changes once a second, not on every frame.
    /// </summary>
    public static class CustomDateTime
    {
        public static DateTime Now
        {
            get
            {
                DateTime now = DateTime.Now;
                return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, now.Kind);
            }
        }
    }
}
