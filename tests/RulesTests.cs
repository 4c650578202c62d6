/*
 * Checks the small rules other code leans on: the AuthenticationResult factories and their default
 * messages, and IsStandardPin. It also checks the default PIN list, the module id mapping and hex
 * parsing in SxUtils, and how ClearSensitiveData wipes a PIN.
 */
using System.Linq;
using Styx.Token.UserManager.Authentication;
using Styx.Token.UserManager.Authentication.Strategies;
using Styx.Token.UserManager.Common;
using Styx.Token.UserManager.Services;
using Xunit;

namespace Styx.Token.UserManager.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RulesTests
    {
        [Fact]
        public void AuthenticationResultFactoriesFallBackToDefaultMessages()
        {
            var ok = AuthenticationResult.CreateSuccess(TokenType.EPass, "SN1");
            // Success and IsSuccess, like TokenSerial and TokenSerialNumber, give the same value.
            Assert.True(ok.IsSuccess && ok.Success);
            Assert.Equal("SN1", ok.TokenSerial);
            Assert.Equal("SN1", ok.TokenSerialNumber);
            Assert.Equal(TokenType.EPass, ok.TokenType);
            Assert.Equal(AuthenticationErrorCode.None, ok.ErrorCode);
            Assert.Null(ok.ErrorMessage);
            Assert.NotEqual(default(System.DateTime), ok.AuthenticationTime);

            var wrongPin = AuthenticationResult.CreateFailure(AuthenticationErrorCode.IncorrectPin);
            Assert.False(wrongPin.IsSuccess || wrongPin.Success);
            Assert.Null(wrongPin.TokenType);
            Assert.Equal("Введен неверный PIN", wrongPin.ErrorMessage);
            Assert.Equal("Превышено максимальное количество попыток",
                AuthenticationResult.CreateFailure(AuthenticationErrorCode.MaxAttemptsExceeded).ErrorMessage);
            // Through CreateFailure, UserCancelled gets a different message from the one
            // CreateCancelled gives it.
            Assert.Equal("Неизвестная ошибка аутентификации",
                AuthenticationResult.CreateFailure(AuthenticationErrorCode.UserCancelled).ErrorMessage);
            // A message passed explicitly is kept even when it is empty, instead of the code's
            // default.
            Assert.Equal("", AuthenticationResult.CreateFailure(AuthenticationErrorCode.TokenNotFound, "").ErrorMessage);

            var cancelled = AuthenticationResult.CreateCancelled();
            Assert.False(cancelled.IsSuccess);
            Assert.Equal(AuthenticationErrorCode.UserCancelled, cancelled.ErrorCode);
            Assert.Equal("Операция отменена пользователем", cancelled.ErrorMessage);
        }

        [Fact]
        public void IsStandardPinWantsSixCharactersAnUpperCaseLetterAndASpecialCharacter()
        {
            // Null and empty give false without throwing.
            Assert.False(TokenConstants.Auth.IsStandardPin(null));
            Assert.False(TokenConstants.Auth.IsStandardPin(""));
            // The expected results come from these cases: a five-character PIN passes, and
            // upper-casing only the first letter of a passing PIN makes it fail.
            Assert.True(TokenConstants.Auth.IsStandardPin("Ab+12"));
            Assert.True(TokenConstants.Auth.IsStandardPin("abcde+"));
            Assert.True(TokenConstants.Auth.IsStandardPin("ABCDEF"));
            Assert.False(TokenConstants.Auth.IsStandardPin("Abcde+"));
            Assert.False(TokenConstants.Auth.IsStandardPin("Пароль*"));
        }

        [Fact]
        public void IsDefaultPinMatchesOnlyTheListedPinsExactly()
        {
            // IsDefaultPin needs no security service, so null is passed for it.
            var strategy = new EPassLoginStrategy(LoggingService.Instance, null, new SlotDataList());
            Assert.True(strategy.IsDefaultPin("123456"));
            Assert.True(strategy.IsDefaultPin("0000"));
            // A listed PIN with an extra digit does not match.
            Assert.False(strategy.IsDefaultPin("1234560"));
            Assert.False(strategy.IsDefaultPin("11111111"));
            Assert.False(strategy.IsDefaultPin(null));
        }

        [Fact]
        public void SxUtilsMapsModuleIdsBothWaysAndParsesHex()
        {
            foreach (var name in new[] { "iKey", "eToken", "ePass", "mToken", "OpenSC" })
                Assert.Equal(name, SxUtils.GetModuleNameById(SxUtils.GetModuleIdByName(name)));
            Assert.Equal(2u, SxUtils.GetModuleIdByName("ePass"));
            // Names match case-sensitively; a wrong-case name gives 0, the same as null.
            Assert.Equal(0u, SxUtils.GetModuleIdByName("epass"));
            Assert.Equal(0u, SxUtils.GetModuleIdByName(null));
            // Id 5 has no name and gives an empty string.
            Assert.Equal("", SxUtils.GetModuleNameById(5));

            Assert.Equal(new byte[] { 0x0A, 0x1B }, SxUtils.HexStringToByteArray("0A1B"));
            // Surrounding spaces are trimmed and lower-case digits are read.
            Assert.Equal(new byte[] { 0xAB, 0xCD }, SxUtils.HexStringToByteArray(" abcd "));
            // An odd digit count or a non-hex character gives an empty array, not an exception.
            Assert.Empty(SxUtils.HexStringToByteArray("ABC"));
            Assert.Empty(SxUtils.HexStringToByteArray("0G"));
            Assert.Empty(SxUtils.HexStringToByteArray(null));
        }

        [Fact]
        public void ClearSensitiveDataZeroesTheNonEmptyPinInPlace()
        {
            // A new string is built so the in-place wipe hits this copy and not the interned
            // literal, which other code using the same literal would otherwise see zeroed.
            var pin = new string("secret".ToCharArray());
            var context = new AuthenticationContext(TokenType.EPass) { Pin = pin };
            context.ClearSensitiveData();
            Assert.Null(context.Pin);
            // The old string's characters are overwritten with zeros, not just dropped.
            Assert.True(pin.All(c => c == '\0'));

            var empty = new AuthenticationContext(TokenType.EPass) { Pin = "" };
            empty.ClearSensitiveData();
            // An empty PIN is left as it is rather than set to null.
            Assert.Equal("", empty.Pin);
        }
    }
}
