/*
 * Runs TokenLockoutService through a full lockout cycle for one random serial. Three wrong PINs
 * block the token for fifteen minutes, and the block survives the stored times being shifted. A
 * success then clears it, and a server-notified mark can be taken only once. The state lives under
 * a per-serial key in the current-user registry hive, which the finally block deletes.
 */
using System;
using Microsoft.Win32;
using Styx.Token.UserManager.Services;
using Xunit;

namespace Styx.Token.UserManager.Tests
{
    public class TokenLockoutTests
    {
        [Fact]
        public void WrongPinsBlockTheTokenUntilASuccess()
        {
            // A fresh GUID-based serial keeps this test from reading counters left by earlier
            // runs.
            var serial = "T" + Guid.NewGuid().ToString("N");
            try
            {
                var first = TokenLockoutService.RegisterWrongPin(serial);
                Assert.False(first.IsBlocked);
                Assert.Equal(1, first.WrongAttempts);
                Assert.Equal(2, first.AttemptsLeft);
                // The second wrong PIN leaves one attempt, and the third, below, reaches the limit
                // of three and blocks the token.
                Assert.Equal(1, TokenLockoutService.RegisterWrongPin(serial).AttemptsLeft);

                var blocked = TokenLockoutService.RegisterWrongPin(serial);
                Assert.True(blocked.IsBlocked);
                Assert.Equal(0, blocked.AttemptsLeft);
                Assert.Equal(15 * 60, blocked.RemainingSeconds);
                Assert.EndsWith("через 15 мин 0 сек.", TokenLockoutService.BlockMessage(blocked));
                // A default LockState has zero seconds remaining, yet the message still shows one
                // second.
                Assert.EndsWith("через 1 сек.", TokenLockoutService.BlockMessage(new TokenLockoutService.LockState()));

                var state = TokenLockoutService.GetState(serial);
                Assert.True(state.IsBlocked);
                Assert.InRange(state.RemainingSeconds, 1, 15 * 60);
                var any = TokenLockoutService.GetAnyActiveBlock();
                Assert.True(any.IsBlocked);
                Assert.True(any.RemainingSeconds >= state.RemainingSeconds);

                // The clock set back by an hour: the block keeps its 15 minutes, on every check.
                using (var rk = Registry.CurrentUser.OpenSubKey(@"Software\Styx\TokenManager\Lockout\" + serial, true))
                {
                    var hour = TimeSpan.FromHours(1).Ticks;
                    // Moving both stored tick values an hour ahead acts like the clock moving an
                    // hour back relative to them, so the remaining time must still be capped at 15
                    // minutes.
                    rk.SetValue("LastSeenTicks", (long)rk.GetValue("LastSeenTicks") + hour, RegistryValueKind.QWord);
                    rk.SetValue("BlockedUntilTicks", (long)rk.GetValue("BlockedUntilTicks") + hour, RegistryValueKind.QWord);
                }
                Assert.InRange(TokenLockoutService.GetState(serial).RemainingSeconds, 1, 15 * 60);
                Assert.InRange(TokenLockoutService.GetState(serial).RemainingSeconds, 1, 15 * 60);

                TokenLockoutService.ResetOnSuccess(serial);
                state = TokenLockoutService.GetState(serial);
                Assert.False(state.IsBlocked);
                Assert.Equal(3, state.AttemptsLeft);

                TokenLockoutService.MarkServerNotified(serial, "CERT1");
                Assert.Equal("CERT1", TokenLockoutService.TakeServerNotified(serial));
                // Taking the mark clears it, so a second take returns null.
                Assert.Null(TokenLockoutService.TakeServerNotified(serial));
            }
            finally
            {
                // Passing false means no exception is thrown if the key was never created.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Styx\TokenManager\Lockout\" + serial, false);
            }
        }
    }
}
