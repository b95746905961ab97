/*
 * Small numeric helpers: factors between degrees and radians, clock-style strings from
 * milliseconds, and clamping an int into a range.
 */
using System;

namespace ElmeTro.Utility
{
    public static class MathHelper
    {
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        /// <summary>
        /// Milliseconds as m:ss, e.g. 75000 gives "1:15".
        /// </summary>
        public static string FormatShortTime(int ms)
        {
            // Integer division drops the fraction, so 75999 ms still shows as 1:15.
            int seconds = ms / 1000;
            return (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>
        /// Milliseconds as mm:ss, rounded up to the next second, e.g. 600000 gives "10:00".
        /// </summary>
        public static string FormatTime(int ms)
        {
            // Adding 999 rounds up: 1 ms gives 00:01, while 0 stays 00:00.
            int seconds = (ms + 999) / 1000;
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        public static string FormatNumber(int value)
        {
            return value.ToString();
        }

        public static int NormalizeInt(int value, int min, int max)
        {
            // For example, 12 with the range 0 to 10 gives 10, and -3 gives 0.
            return value < min ? min : value > max ? max : value;
        }
    }
}
