/*
 * Implements ILoginStrategy for PKCS#11 tokens described by a SlotDataNode, whose Session field is
 * shared, mutable state. Both login paths first call EnsureEPassSession to reuse or open a session
 * on the node's slot, then call Session.Login as CKU.USER. TryAutoLogin gets the PIN from the
 * native store: it calls SxU_ChkPIN, then SxU_DecPIN, both keyed by the token type ID and the
 * serial decoded from hex. Authenticate uses context.Pin inside a retry loop that handles only the
 * already-logged-in case. On success, both paths store a PIN hash on the node, pass the plain PIN
 * to SecurityService, and return a result flagged by IsDefaultPin; failures come back as
 * AuthenticationResult values rather than exceptions.
 */
using System;
using Styx.Cryptoki.Common;
using Styx.Token.UserManager.Authentication;
using Styx.Token.UserManager.Authentication.Strategies;
using Styx.Token.UserManager.Services;
using Styx.Token.UserManager.Common;

namespace Styx.Token.UserManager.Authentication.Strategies
{
    /// <summary>
    /// Стратегия аутентификации для ePass токенов (PKCS#11)
    /// </summary>
    public class EPassLoginStrategy : ILoginStrategy
    {
        private readonly LoggingService _logger;
        /// <summary>
        /// May be null, because the constructor does not check it; every use goes through ?. so the
        /// PIN hand-off is skipped when it is absent.
        /// </summary>
        private readonly SecurityService _securityService;
        /// <summary>
        /// Used only by IsTokenAvailable; the login paths work on context.SlotData instead.
        /// </summary>
        private readonly SlotDataList _slotDataList;

        public TokenType TokenType => TokenType.EPass;

        /// <summary>
        /// logger and slotDataList throw ArgumentNullException when null, but securityService is
        /// accepted as null.
        /// </summary>
        public EPassLoginStrategy(LoggingService logger, SecurityService securityService, SlotDataList slotDataList)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _securityService = securityService;
            _slotDataList = slotDataList ?? throw new ArgumentNullException(nameof(slotDataList));
        }

        /// <summary>
        /// Проверяет доступность ePass токенов
        /// </summary>
        public bool IsTokenAvailable()
        {
            try
            {
                // Availability depends only on the list having at least one entry; what the
                // entries are is not inspected.
                return _slotDataList != null && _slotDataList.Count > 0;
            }
            catch (Exception ex)
            {
                // A failure while reading the list is logged and reported as "not available"
                // instead of being thrown to the caller.
                _logger.LogError("Error checking ePass token availability", ex);
                return false;
            }
        }

        /// <summary>
        /// Открывает сессию PKCS#11 через <c>Slot.OpenSession</c>, если она ещё не была открыта.
        /// </summary>
        private AuthenticationResult EnsureEPassSession(SlotDataNode slotData, string contextLabel)
        {
            // Returns null to mean "session ready, go on"; any non-null value is a finished
            // failure result that the caller returns unchanged. An existing session is reused
            // without checking its state.
            if (slotData.Session != null)
                return null;

            if (slotData.Slot == null)
            {
                return AuthenticationResult.CreateFailure(
                    AuthenticationErrorCode.TokenNotFound,
                    "PKCS#11 slot not available for " + contextLabel);
            }

            try
            {
                // The new session is stored on the shared node, so later logins and any other code
                // holding the same node use this session.
                slotData.Session = slotData.Slot.OpenSession(false);
                _logger.LogInfo("[EPASS_LOGIN] Opened new PKCS#11 session for " + contextLabel);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError("[EPASS_LOGIN] C_OpenSession failed (" + contextLabel + ")", ex);
                // A failure to open the session is reported as TokenNotFound, with the exception
                // text appended for the log and the UI.
                return AuthenticationResult.CreateFailure(
                    AuthenticationErrorCode.TokenNotFound,
                    "Session not initialized for " + contextLabel + ": " + ex.Message);
            }
        }

        public AuthenticationResult TryAutoLogin(AuthenticationContext context)
        {
            try
            {
                if (context.SlotData == null)
                {
                    return AuthenticationResult.CreateFailure(
                        AuthenticationErrorCode.TokenNotFound,
                        "SlotData is required for ePass autologin");
                }

                SlotDataNode slotData = context.SlotData;

                // A session must exist before Login is called further down; without one,
                // slotData.Session would be null there.
                var sessionFail = EnsureEPassSession(slotData, "ePass autologin");
                if (sessionFail != null)
                    return sessionFail;

                // TokenSerial is hex text, so "0A1B", for example, becomes the two bytes 0x0A and
                // 0x1B, and the length 2 is passed as the count.
                byte[] serialBytes = SxUtils.HexStringToByteArray(slotData.TokenSerial);
                // Any non-zero status is treated as "no stored PIN", so autologin stops before any
                // decryption is tried.
                uint pinCheck = CNGUnsafe.SxU_ChkPIN(
                    slotData.TokenTypeID,
                    serialBytes,
                    (uint)serialBytes.Length);

                if (pinCheck != 0)
                {
                    return AuthenticationResult.CreateFailure(
                        AuthenticationErrorCode.UnknownError,
                        "PIN not stored for autologin");
                }

                byte[] decPin = new byte[31]; // SX_PIN_LENGTH
                // On input this is 0; SxU_DecPIN writes back the number of PIN bytes it placed in
                // decPin, and the decoding below relies on that count.
                uint pinBufLen = 0;
                uint decResult = CNGUnsafe.SxU_DecPIN(
                    slotData.TokenTypeID,
                    serialBytes,
                    (uint)serialBytes.Length,
                    decPin,
                    (uint)decPin.Length,
                    ref pinBufLen);

                // Only the status and the length are logged, never the PIN itself.
                _logger.LogInfo($"SxU_DecPIN: {decResult}, pinLength: {pinBufLen}");

                if (decResult != 0)
                {
                    return AuthenticationResult.CreateFailure(
                        AuthenticationErrorCode.UnknownError,
                        "Failed to decrypt stored PIN");
                }

                // Only the first pinBufLen bytes are decoded, so the unused tail of the 31-byte
                // buffer is ignored; for example, a length of 6 gives a 6-character ASCII PIN. A
                // length over 31 makes GetString throw, and the outer catch turns that into
                // UnknownError.
                string pin = System.Text.Encoding.UTF8.GetString(decPin, 0, (int)pinBufLen);

                // --- PKCS#11 Login ---
                slotData.Session.Login(CKU.USER, pin);

                // The node keeps only a hash of the PIN; the plain PIN goes only to the security
                // service.
                slotData.PIN = EpassPinHashHelper.ComputeStoredPinHash(pin);
                _securityService?.SetPin(pin);

                var result = AuthenticationResult.CreateSuccess(TokenType.EPass, slotData.TokenSerial);
                result.IsDefaultPin = IsDefaultPin(pin);

                _logger.LogInfo("ePass autologin successful");
                return result;
            }
            catch (Exception ex)
            {
                // Every failure here, including a wrong stored PIN rejected by Login, becomes
                // UnknownError; this path has no IncorrectPin mapping.
                _logger.LogError("ERROR ePass autologin", ex);
                return AuthenticationResult.CreateFailure(
                    AuthenticationErrorCode.UnknownError,
                    "Autologin failed: " + ex.Message);
            }
        }

        public AuthenticationResult Authenticate(AuthenticationContext context)
        {
            try
            {
                if (context.SlotData == null)
                {
                    return AuthenticationResult.CreateFailure(
                        AuthenticationErrorCode.TokenNotFound,
                        "SlotData is required for ePass authentication");
                }

                // An empty or null PIN is rejected before any session is opened, so this check has
                // no side effects on the slot.
                if (string.IsNullOrEmpty(context.Pin))
                {
                    return AuthenticationResult.CreateFailure(
                        AuthenticationErrorCode.IncorrectPin,
                        "PIN is required");
                }

                SlotDataNode slotData = context.SlotData;

                var sessionFailAuth = EnsureEPassSession(slotData, "ePass authentication");
                if (sessionFailAuth != null)
                    return sessionFailAuth;

                // GetSessionInfo throwing here ends in the outer catch as UnknownError. The PIN
                // length is logged, not its value.
                _logger.LogInfo($"[EPASS_LOGIN] Session state: {slotData.Session.GetSessionInfo().State}, PIN length: {context.Pin?.Length ?? -1}");

                // --- PKCS#11 Login with Retry Logic --- 
                int maxRetries = 3;
                // Only the already-logged-in case loops; every other outcome returns on its first
                // pass. Trace: attempt 1 reports already logged in, Logout runs, and attempt 2
                // succeeds, giving success. If all three attempts report already logged in,
                // control falls out to MaxAttemptsExceeded.
                for (int i = 0; i < maxRetries; i++)
                {
                    try
                    {
                        slotData.Session.Login(CKU.USER, context.Pin);
                        _logger.LogInfo("[EPASS_LOGIN] Session.Login succeeded");

                        // This is the same post-login storage as in autologin, so both paths leave
                        // the node and the security service in the same state.
                        slotData.PIN = EpassPinHashHelper.ComputeStoredPinHash(context.Pin);
                        _securityService?.SetPin(context.Pin);

                        var result = AuthenticationResult.CreateSuccess(TokenType.EPass, slotData.TokenSerial);
                        result.IsDefaultPin = IsDefaultPin(context.Pin);
                        return result;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("[EPASS_LOGIN] Session.Login (PKCS#11): " + ex.Message);

                        // This is an exact string comparison against the constant, so any change
                        // in the exception's wording disables the logout-and-retry path. If Logout
                        // itself throws, the outer catch handles it.
                        if (ex.Message == Common.TokenConstants.ErrorMessages.CKR_USER_ALREADY_LOGGED_IN)
                        {
                            _logger.LogWarning("User already logged in, logging out and retrying");
                            slotData.Session.Logout();
                            continue; // Повторная попытка после logout
                        }

                        // A wrong PIN is recognised either by the exact message text or by the
                        // Pkcs11Exception return value; both are compared as uint.
                        if (ex.Message == Common.TokenConstants.ErrorMessages.CKR_PIN_INCORRECT ||
                            (ex is Pkcs11Exception pkcs11Ex && (uint)pkcs11Ex.RV == (uint)CKRV.CKR_PIN_INCORRECT))
                        {
                            return AuthenticationResult.CreateFailure(
                                AuthenticationErrorCode.IncorrectPin,
                                "Пароль неверный");
                        }

                        // Для любой другой ошибки - сразу возвращаем её
                        _logger.LogError("ERROR ePass PKCS#11 C_Login", ex);
                        // Any other error ends the loop at once, with no retry.
                        return AuthenticationResult.CreateFailure(
                            AuthenticationErrorCode.UnknownError,
                            ex.Message ?? "C_Login failed");
                    }
                }

                // Если все попытки исчерпаны
                return AuthenticationResult.CreateFailure(
                    AuthenticationErrorCode.MaxAttemptsExceeded,
                    "Maximum login attempts exceeded");
            }
            catch (Exception ex)
            {
                _logger.LogError("ERROR ePass authentication (outer)", ex);
                return AuthenticationResult.CreateFailure(
                    AuthenticationErrorCode.UnknownError,
                    "Authentication failed: " + ex.Message);
            }
        }

        public TokenDisplayInfo GetDisplayInfo(AuthenticationContext context)
        {
            // With no slot data, fixed placeholder text is returned instead of throwing.
            if (context.SlotData == null)
            {
                return new TokenDisplayInfo
                {
                    TokenTypeName = "ePass Токен",
                    TokenSerial = "Не определен",
                    ModuleName = "ePass",
                    Description = "PKCS#11 Token"
                };
            }

            // TokenTypeName and ModuleName both take the module name here.
            return new TokenDisplayInfo
            {
                TokenTypeName = context.SlotData.ModuleName,
                TokenSerial = context.SlotData.TokenSerial,
                ModuleName = context.SlotData.ModuleName,
                Description = "PKCS#11 Token"
            };
        }

        /// <summary>
        /// Exact, case-sensitive match against a fixed list that is rebuilt on each call. "1234"
        /// returns true, "4321" false and null false. This check is separate from
        /// TokenConstants.Auth.IsStandardPin: "abcdef" is not default here but counts as standard
        /// there.
        /// </summary>
        public bool IsDefaultPin(string pin)
        {
            var defaultPins = new System.Collections.Generic.List<string>
            {
                "0000", "00000", "000000", "0000000",
                "1111", "11111", "111111", "1111111",
                "1234", "12345", "123456", "1234567", "12345678"
            };

            return defaultPins.Contains(pin);
        }
    }

    /// <summary>
    /// Информация для отображения типа токена
    /// </summary>
    public class TokenDisplayInfo
    {
        /// <summary>
        /// Plain data holder filled by GetDisplayInfo; nothing checks its values.
        /// </summary>
        public string TokenTypeName { get; set; }
        public string TokenSerial { get; set; }
        public string ModuleName { get; set; }
        public string Description { get; set; }
    }
}
