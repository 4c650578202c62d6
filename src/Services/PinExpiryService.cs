/*
 * Tracks how old each token's PIN is and decides when to warn that it will soon expire, storing
 * plain yyyy-MM-dd date strings under a per-token subkey of the current user's registry hive. A
 * token's age runs from its "changed" date. ShouldNotify seeds that date if it is missing, works
 * out the days left, and returns true only inside the warning window and at most once per calendar
 * day. The caller is expected to call MarkNotified after showing the warning, and RecordPinChanged
 * after a PIN change to restart the count. Every registry failure is swallowed, so reads fall back
 * to "no date" and writes are silently lost.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Styx.Token.UserManager.Services
{
    public static class PinExpiryService
    {
        /// <summary>
        /// Length of a PIN's life in days, counted from the stored "changed" date.
        /// </summary>
        public const int LifetimeDays = 90;
        /// <summary>
        /// Warnings start once days left drops to this value or below.
        /// </summary>
        public const int WarnWithinDays = 14;

        /// <summary>
        /// Each token gets its own subkey under this path in the current user's hive.
        /// </summary>
        private const string BaseKey = @"SOFTWARE\SyrerelTech\ActiveX\CASClient\PinExpiry";

        /// <summary>
        /// Deleting "notified" means an older notification date cannot hold back warnings for the
        /// new PIN.
        /// </summary>
        public static void RecordPinChanged(string tokenKey)
        {
            if (string.IsNullOrEmpty(tokenKey)) return;
            WriteDate(tokenKey, "changed", DateTime.Today);
            DeleteValue(tokenKey, "notified");
        }

        /// <summary>
        /// An existing date is left untouched, so a token seen for the first time gets the full
        /// lifetime from today.
        /// </summary>
        public static void EnsureBaseline(string tokenKey)
        {
            if (string.IsNullOrEmpty(tokenKey)) return;
            if (!ReadDate(tokenKey, "changed").HasValue)
                WriteDate(tokenKey, "changed", DateTime.Today);
        }

        /// <summary>
        /// Example: changed 80 days ago gives 90 - 80 = 10, and the value goes negative after
        /// expiry. A missing or unreadable date, including a null key that fails inside ReadDate,
        /// counts as today and gives 90.
        /// </summary>
        public static int DaysLeft(string tokenKey)
        {
            var changed = ReadDate(tokenKey, "changed") ?? DateTime.Today;
            int used = (DateTime.Today - changed.Date).Days;
            return LifetimeDays - used;
        }

        public static bool ShouldNotify(string tokenKey, out int daysLeft)
        {
            daysLeft = 0;
            if (string.IsNullOrEmpty(tokenKey)) return false;
            // Seeding first means a never-recorded token starts its 90 days now instead of reading
            // as already expired.
            EnsureBaseline(tokenKey);
            daysLeft = DaysLeft(tokenKey);

            // With 15 days left this returns false, and with 14 it goes on to the once-a-day
            // check.
            if (daysLeft > WarnWithinDays) return false;

            var last = ReadDate(tokenKey, "notified");
            // ShouldNotify never writes "notified" itself, so without a call to MarkNotified the
            // same warning repeats every time it is asked.
            if (last.HasValue && last.Value.Date == DateTime.Today) return false;

            return true;
        }

        public static void MarkNotified(string tokenKey)
        {
            if (string.IsNullOrEmpty(tokenKey)) return;
            WriteDate(tokenKey, "notified", DateTime.Today);
        }

        private static string Sanitize(string tokenKey)
        {
            // Backslashes become underscores so a token key cannot open nested subkeys below its
            // own.
            return tokenKey.Replace('\\', '_').Trim();
        }

        /// <summary>
        /// A writable open creates the key if it is missing. A read-only open returns null for a
        /// key that does not exist yet.
        /// </summary>
        private static RegistryKey OpenTokenKey(string tokenKey, bool writable)
        {
            var path = BaseKey + "\\" + Sanitize(tokenKey);
            return writable
                ? Registry.CurrentUser.CreateSubKey(path)
                : Registry.CurrentUser.OpenSubKey(path);
        }

        private static DateTime? ReadDate(string tokenKey, string name)
        {
            try
            {
                using (var k = OpenTokenKey(tokenKey, false))
                {
                    var raw = k?.GetValue(name) as string;
                    if (string.IsNullOrEmpty(raw)) return null;
                    // Only the exact invariant yyyy-MM-dd form parses. Any other stored text reads
                    // as null.
                    return DateTime.TryParseExact(raw, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? (DateTime?)d : null;
                }
            }
            catch { return null; }
        }

        private static void WriteDate(string tokenKey, string name, DateTime value)
        {
            try
            {
                using (var k = OpenTokenKey(tokenKey, true))
                    k?.SetValue(name, value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            catch { }
        }

        private static void DeleteValue(string tokenKey, string name)
        {
            try
            {
                using (var k = OpenTokenKey(tokenKey, true))
                    k?.DeleteValue(name, false);
            }
            catch { }
        }
    }
}
