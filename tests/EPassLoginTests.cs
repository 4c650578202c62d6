/*
 * Runs EPassLoginStrategy against a token the SoftHsm helper provides: interactive logins with
 * empty, wrong and right PINs, then automatic login from a PIN file. Each test logs the token out
 * at its end, since both tests share it.
 */
using System;
using System.IO;
using Styx.Token.UserManager.Authentication;
using Styx.Token.UserManager.Authentication.Strategies;
using Styx.Token.UserManager.Services;
using Xunit;

namespace Styx.Token.UserManager.Tests
{
    /// <summary>Logins on one SoftHSM2 token; the tests of one class run one at a time.</summary>
    public class EPassLoginTests
    {
        private static AuthenticationContext Context(SlotDataNode node, string pin)
        {
            return new AuthenticationContext(TokenType.EPass) { SlotData = node, Pin = pin };
        }

        [Fact]
        public void AuthenticateLogsInWithThePin()
        {
            var slots = SoftHsm.TokenSlots(out var node);
            var strategy = new EPassLoginStrategy(LoggingService.Instance, new SecurityService(), slots);
            Assert.True(strategy.IsTokenAvailable());

            // An empty PIN counts as a wrong PIN, and the node gets no session.
            var empty = strategy.Authenticate(Context(node, ""));
            Assert.Equal(AuthenticationErrorCode.IncorrectPin, empty.ErrorCode);
            Assert.Null(node.Session);

            var wrong = strategy.Authenticate(Context(node, "654321"));
            Assert.Equal(AuthenticationErrorCode.IncorrectPin, wrong.ErrorCode);
            Assert.Equal("Пароль неверный", wrong.ErrorMessage);

            var ok = strategy.Authenticate(Context(node, SoftHsm.Pin));
            Assert.True(ok.IsSuccess, ok.ErrorMessage);
            Assert.False(string.IsNullOrEmpty(ok.TokenSerial));
            Assert.Equal(node.TokenSerial, ok.TokenSerial);
            // The right PIN here is also one the strategy lists as a default PIN.
            Assert.True(ok.IsDefaultPin);
            // The node keeps the PIN's SHA-256 hash, not the PIN itself.
            Assert.Equal(LicenseManager.ComputeSHA256(SoftHsm.Pin), node.PIN);

            // Already logged in: the strategy logs out and tries again.
            var again = strategy.Authenticate(Context(node, SoftHsm.Pin));
            Assert.True(again.IsSuccess, again.ErrorMessage);

            var info = strategy.GetDisplayInfo(Context(node, null));
            Assert.Equal("ePass", info.ModuleName);
            Assert.Equal(node.TokenSerial, info.TokenSerial);
            node.Session.Logout();
        }

        [Fact]
        public void TryAutoLoginUsesTheStoredPin()
        {
            var pinDir = Path.Combine(Path.GetTempPath(), "styxext-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pinDir);
            // The strategy looks for stored PINs in the folder this variable names; a fresh folder
            // starts with none.
            Environment.SetEnvironmentVariable("STYXEXT_PIN_DIR", pinDir);
            var slots = SoftHsm.TokenSlots(out var node);
            var strategy = new EPassLoginStrategy(LoggingService.Instance, new SecurityService(), slots);

            Assert.Equal("PIN not stored for autologin", strategy.TryAutoLogin(Context(node, null)).ErrorMessage);

            // The file is named by the token type id and the serial re-encoded as upper-case hex:
            // a serial 0a1b gives 0A-1B from BitConverter and 0A1B once the dashes go.
            var pinFile = Path.Combine(pinDir, node.TokenTypeID + "_"
                + BitConverter.ToString(SxUtils.HexStringToByteArray(node.TokenSerial)).Replace("-", ""));
            File.WriteAllText(pinFile, "000000");
            // A stored but wrong PIN brings the PKCS#11 error text into the message.
            Assert.Equal("Autologin failed: Method C_Login returned CKR_PIN_INCORRECT",
                strategy.TryAutoLogin(Context(node, null)).ErrorMessage);

            File.WriteAllText(pinFile, SoftHsm.Pin);
            var ok = strategy.TryAutoLogin(Context(node, null));
            Assert.True(ok.IsSuccess, ok.ErrorMessage);
            Assert.Equal(node.TokenSerial, ok.TokenSerial);
            Assert.True(ok.IsDefaultPin);
            node.Session.Logout();
        }
    }
}
