/*
 * Counts wrong PIN entries for each token serial and blocks further attempts for a set number of
 * minutes once a configured limit is reached, keeping the counters in the current user's registry
 * so they outlast a restart. RegisterWrongPin adds to the count or starts a block. GetState and
 * GetAnyActiveBlock read through Compute, which also undoes a wall clock set back, clears blocks
 * that have run out, and merges in an in-process Stopwatch deadline that keeps a block running
 * even if the clock jumps forward. Every public method runs under one shared lock, and registry
 * errors are swallowed in favour of default results. A separate one-shot value passes a
 * certificate serial number between callers.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace Styx.Token.UserManager.Services
{
    public static class TokenLockoutService
    {
        /// <summary>
        /// Snapshot returned to callers. While blocked, AttemptsLeft is 0 and RemainingSeconds is
        /// at least 1.
        /// </summary>
        public sealed class LockState
        {
            public bool IsBlocked;
            public int RemainingSeconds;
            public int WrongAttempts;
            public int AttemptsLeft;
            public int MaxAttempts;
            public int BlockMinutes;
        }

        /// <summary>
        /// Serializes the registry read-modify-write sequences and access to _monoDeadline, which
        /// is a plain Dictionary.
        /// </summary>
        private static readonly object _lock = new object();
        private const string RegBase = @"Software\Styx\TokenManager\Lockout";

        /// <summary>
        /// Block deadlines in Stopwatch ticks, keyed by the SafeKey form of the serial. They live
        /// only for this process and ignore wall clock changes.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, long> _monoDeadline =
            new System.Collections.Generic.Dictionary<string, long>();

        /// <summary>
        /// A missing, non-numeric, zero or negative setting falls back to 3.
        /// </summary>
        public static int MaxAttempts()
        {
            int n;
            if (!int.TryParse(ConfigurationManager.AppSettings["pinMaxAttempts"], out n) || n <= 0)
                return 3;
            return n;
        }

        /// <summary>
        /// A missing, non-numeric, zero or negative setting falls back to 15 minutes.
        /// </summary>
        public static int BlockMinutes()
        {
            int n;
            if (!int.TryParse(ConfigurationManager.AppSettings["pinBlockMinutes"], out n) || n <= 0)
                return 15;
            return n;
        }

        public static string BlockMessage(LockState st)
        {
            // Remaining time is raised to at least 1 second. 125 seconds is shown as 2 minutes 5
            // seconds, and 45 seconds as seconds only.
            var rem = st.RemainingSeconds > 0 ? st.RemainingSeconds : 1;
            var mins = rem / 60;
            var secs = rem % 60;
            var timeStr = mins > 0 ? mins + " мин " + secs + " сек" : secs + " сек";
            return "Попытки ввода PIN исчерпаны. Вход временно заблокирован.\n" +
                   "Повторить попытку можно через " + timeStr + ".";
        }

        public static LockState GetState(string serial)
        {
            lock (_lock)
            {
                var key = SafeKey(serial);
                try
                {
                    // CreateSubKey makes the key on first use, so an unknown serial reads as
                    // unblocked with a zero count.
                    using (var rk = Registry.CurrentUser.CreateSubKey(RegBase + "\\" + key))
                        return Compute(rk, key);
                }
                catch
                {
                    // When the registry cannot be used, the token is reported as unblocked with
                    // the full number of attempts.
                    return new LockState { MaxAttempts = MaxAttempts(), BlockMinutes = BlockMinutes(), AttemptsLeft = MaxAttempts() };
                }
            }
        }

        public static LockState RegisterWrongPin(string serial)
        {
            lock (_lock)
            {
                var key = SafeKey(serial);
                // If the registry write fails, this result comes back unblocked with AttemptsLeft
                // still at its default of 0.
                var result = new LockState { MaxAttempts = MaxAttempts(), BlockMinutes = BlockMinutes() };
                try
                {
                    using (var rk = Registry.CurrentUser.CreateSubKey(RegBase + "\\" + key))
                    {
                        var now = DateTime.UtcNow.Ticks;
                        var n = ReadInt(rk, "WrongAttempts", 0) + 1;
                        var max = MaxAttempts();
                        // Example with max 3: the first two wrong entries leave 2 and then 1
                        // attempts, and the third starts the block.
                        if (n >= max)
                        {
                            var totalMinutes = BlockMinutes();
                            var blockedUntil = now + TimeSpan.FromMinutes(totalMinutes).Ticks;
                            // The count goes back to 0 when the block starts, so after it ends the
                            // user again has the full number of attempts.
                            rk.SetValue("WrongAttempts", 0, RegistryValueKind.DWord);
                            rk.SetValue("BlockedUntilTicks", blockedUntil, RegistryValueKind.QWord);
                            rk.SetValue("BlockedAtTicks", now, RegistryValueKind.QWord);
                            rk.SetValue("LastSeenTicks", now, RegistryValueKind.QWord);
                            // Example: 15 minutes gives 900 seconds times Stopwatch.Frequency
                            // ticks beyond the current timestamp.
                            _monoDeadline[key] = Stopwatch.GetTimestamp()
                                + (long)(totalMinutes * 60.0 * Stopwatch.Frequency);
                            result.IsBlocked = true;
                            // The full block length is reported directly instead of being
                            // recomputed from the stored values.
                            result.RemainingSeconds = totalMinutes * 60;
                            result.AttemptsLeft = 0;
                        }
                        else
                        {
                            rk.SetValue("WrongAttempts", n, RegistryValueKind.DWord);
                            rk.SetValue("LastSeenTicks", now, RegistryValueKind.QWord);
                            result.WrongAttempts = n;
                            result.AttemptsLeft = Math.Max(0, max - n);
                        }
                    }
                }
                catch { }
                return result;
            }
        }

        public static void ResetOnSuccess(string serial)
        {
            lock (_lock)
            {
                var key = SafeKey(serial);
                // LastSeenTicks is left in place, so the clock-back reference still holds after a
                // successful entry.
                _monoDeadline.Remove(key);
                try
                {
                    using (var rk = Registry.CurrentUser.CreateSubKey(RegBase + "\\" + key))
                    {
                        rk.SetValue("WrongAttempts", 0, RegistryValueKind.DWord);
                        rk.SetValue("BlockedUntilTicks", 0L, RegistryValueKind.QWord);
                    }
                }
                catch { }
            }
        }

        public static void MarkServerNotified(string serial, string certSn)
        {
            lock (_lock)
                try
                {
                    using (var rk = Registry.CurrentUser.CreateSubKey(RegBase + "\\" + SafeKey(serial)))
                        rk.SetValue("ServerNotifiedCertSn", certSn ?? "", RegistryValueKind.String);
                }
                catch { }
        }

        /// <summary>
        /// Reads the stored serial number and deletes it, so a second call returns null until
        /// MarkServerNotified runs again.
        /// </summary>
        public static string TakeServerNotified(string serial)
        {
            lock (_lock)
                try
                {
                    using (var rk = Registry.CurrentUser.CreateSubKey(RegBase + "\\" + SafeKey(serial)))
                    {
                        var cur = rk.GetValue("ServerNotifiedCertSn")?.ToString();
                        if (!string.IsNullOrEmpty(cur))
                            rk.DeleteValue("ServerNotifiedCertSn", false);
                        return string.IsNullOrEmpty(cur) ? null : cur;
                    }
                }
                catch { return null; }
        }

        /// <summary>
        /// Of all blocked tokens this returns the one with the longest wait. It returns null when
        /// none are blocked, when the base key is missing, or on error.
        /// </summary>
        public static LockState GetAnyActiveBlock()
        {
            lock (_lock)
            {
                LockState worst = null;
                try
                {
                    using (var baseKey = Registry.CurrentUser.OpenSubKey(RegBase))
                    {
                        if (baseKey == null)
                            return null;
                        foreach (var subName in baseKey.GetSubKeyNames())
                        {
                            // Opened writable because Compute may adjust or clear the stored
                            // values.
                            using (var rk = Registry.CurrentUser.OpenSubKey(RegBase + "\\" + subName, true))
                            {
                                if (rk == null)
                                    continue;
                                var st = Compute(rk, subName);
                                if (!st.IsBlocked)
                                    continue;
                                if (worst == null || st.RemainingSeconds > worst.RemainingSeconds)
                                    worst = st;
                            }
                        }
                    }
                }
                catch { }
                return worst;
            }
        }

        /// <summary>
        /// monoKey must equal the subkey name, which is the SafeKey form, so that the in-process
        /// deadline matches what RegisterWrongPin stored.
        /// </summary>
        private static LockState Compute(RegistryKey rk, string monoKey)
        {
            var result = new LockState { MaxAttempts = MaxAttempts(), BlockMinutes = BlockMinutes() };
            var now = DateTime.UtcNow.Ticks;

            var n = ReadInt(rk, "WrongAttempts", 0);
            var until = ReadLong(rk, "BlockedUntilTicks", 0L);
            var lastSeen = ReadLong(rk, "LastSeenTicks", 0L);

            // If the wall clock is now more than 5 seconds behind the last time this key was seen,
            // the clock was set back. The block end is moved back by the same amount, so the
            // remaining wait is unchanged. Example: last seen at 12:00 with the block ending at
            // 12:10, clock set to 11:00, so the end becomes 11:10. Last seen moves back with it,
            // so the shift is made once.
            if (lastSeen > 0 && now < lastSeen - TimeSpan.FromSeconds(5).Ticks && until > 0)
            {
                until -= lastSeen - now;
                rk.SetValue("BlockedUntilTicks", until, RegistryValueKind.QWord);
                rk.SetValue("LastSeenTicks", now, RegistryValueKind.QWord);
            }
            // Otherwise it only moves forward, and only after 10 seconds have passed, which keeps
            // registry writes rare. A clock set back with no block leaves the higher reference in
            // place.
            if (now > lastSeen + TimeSpan.FromSeconds(10).Ticks)
                rk.SetValue("LastSeenTicks", now, RegistryValueKind.QWord);

            var regBlocked = until > 0 && now < until;
            // Rounded up, so 1.5 seconds left is reported as 2 and any remainder shows as at least
            // 1.
            long regRem = regBlocked ? (long)Math.Ceiling((until - now) / (double)TimeSpan.TicksPerSecond) : 0;

            long monoRem = 0;
            if (_monoDeadline.TryGetValue(monoKey, out var deadline))
            {
                var mono = Stopwatch.GetTimestamp();
                if (mono < deadline)
                    monoRem = (long)((deadline - mono) / (double)Stopwatch.Frequency);
                else
                    _monoDeadline.Remove(monoKey);
            }

            if (regBlocked || monoRem > 0)
            {
                result.IsBlocked = true;
                result.WrongAttempts = n;
                result.AttemptsLeft = 0;
                // Blocked if either clock says so, and the longer of the two remaining times wins.
                result.RemainingSeconds = (int)Math.Max(1, Math.Max(regRem, monoRem));
            }
            else
            {
                // A block that has run out is cleared here, so the next wrong entry starts
                // counting again from 1.
                if (until > 0)
                {
                    rk.SetValue("WrongAttempts", 0, RegistryValueKind.DWord);
                    rk.SetValue("BlockedUntilTicks", 0L, RegistryValueKind.QWord);
                    n = 0;
                }
                result.WrongAttempts = n;
                result.AttemptsLeft = Math.Max(0, MaxAttempts() - n);
            }
            return result;
        }

        private static string SafeKey(string serial)
        {
            // A null or empty serial, or one made only of whitespace, shares the DEFAULT key.
            if (string.IsNullOrEmpty(serial))
                return "DEFAULT";
            var sb = new StringBuilder(serial.Length);
            // Every character that is not a letter or digit becomes an underscore, so AB-12 is
            // stored as AB_12.
            foreach (var c in serial.Trim())
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            var s = sb.ToString();
            return s.Length == 0 ? "DEFAULT" : s;
        }

        private static int ReadInt(RegistryKey rk, string name, int def)
        {
            var v = rk.GetValue(name);
            if (v == null)
                return def;
            // Convert accepts either a DWord or numeric text. A missing value or one that cannot
            // be converted yields the default.
            try { return Convert.ToInt32(v); } catch { return def; }
        }

        private static long ReadLong(RegistryKey rk, string name, long def)
        {
            var v = rk.GetValue(name);
            if (v == null)
                return def;
            try { return Convert.ToInt64(v); } catch { return def; }
        }
    }
}
