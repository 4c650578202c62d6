using System;
using System.Security.Cryptography.X509Certificates;

namespace Styx.Token.UserManager.Authentication
{
    /// <summary>
    /// Результат операции аутентификации токена
    /// </summary>
    public partial class AuthenticationResult
    {
        /// <summary>
        /// Указывает успешность операции
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Тип заблокированного токена (если обнаружен)
        /// </summary>
        public TokenType? LockedTokenType { get; set; }

        /// <summary>
        /// Серийный номер заблокированного токена
        /// </summary>
        public string LockedTokenSerial { get; set; }

        /// <summary>
        /// Код ошибки (если IsSuccess = false)
        /// </summary>
        public AuthenticationErrorCode ErrorCode { get; set; }

        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Тип токена использованного для аутентификации
        /// </summary>
        public TokenType? TokenType { get; set; }

        /// <summary>
        /// Серийный номер токена
        /// </summary>
        public string TokenSerial { get; set; }

        /// <summary>
        /// Флаг использования стандартного PIN кода
        /// </summary>
        public bool IsDefaultPin { get; set; }

        /// <summary>
        /// Создает успешный результат аутентификации
        /// </summary>
        public static AuthenticationResult CreateSuccess(TokenType tokenType, string serialNumber)
        {
            // ErrorCode stays None (0) on success, and ErrorMessage stays null.
            return new AuthenticationResult
            {
                IsSuccess = true,
                Success = true,
                TokenType = tokenType,
                TokenSerial = serialNumber,
                TokenSerialNumber = serialNumber,
                AuthenticationTime = DateTime.Now
            };
        }

        /// <summary>
        /// Создает результат с ошибкой
        /// </summary>
        public static AuthenticationResult CreateFailure(AuthenticationErrorCode errorCode, string errorMessage = null)
        {
            // Only null falls back to the default text for the code. An empty string is kept as it
            // is.
            return new AuthenticationResult
            {
                IsSuccess = false,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage ?? GetDefaultErrorMessage(errorCode),
                AuthenticationTime = DateTime.Now
            };
        }

        /// <summary>
        /// Создает результат отмены операции пользователем
        /// </summary>
        public static AuthenticationResult CreateCancelled()
        {
            // Cancellation carries a fixed message, and the default table below has no
            // UserCancelled entry.
            return new AuthenticationResult
            {
                IsSuccess = false,
                ErrorCode = AuthenticationErrorCode.UserCancelled,
                ErrorMessage = "Операция отменена пользователем",
                AuthenticationTime = DateTime.Now
            };
        }

        private static string GetDefaultErrorMessage(AuthenticationErrorCode errorCode)
        {
            // None, UserCancelled and UnknownError all fall through to the generic text.
            switch (errorCode)
            {
                case AuthenticationErrorCode.IncorrectPin:
                    return "Введен неверный PIN";
                case AuthenticationErrorCode.TokenNotFound:
                    return "Токен не найден";
                case AuthenticationErrorCode.LicenseValidationFailed:
                    return "Ошибка валидации лицензии CryptoPro";
                case AuthenticationErrorCode.SessionCreationFailed:
                    return "Ошибка создания сессии с токеном";
                case AuthenticationErrorCode.CertificateReadFailed:
                    return "Ошибка чтения сертификата с токена";
                case AuthenticationErrorCode.MaxAttemptsExceeded:
                    return "Превышено максимальное количество попыток";
                case AuthenticationErrorCode.AlreadyLoggedIn:
                    return "Токен уже аутентифицирован";
                default:
                    return "Неизвестная ошибка аутентификации";
            }
        }
    }

    /// <summary>
    /// Коды ошибок аутентификации
    /// </summary>
    public enum AuthenticationErrorCode
    {
        /// <summary>
        /// Нет ошибки
        /// </summary>
        None = 0,

        /// <summary>
        /// Операция отменена пользователем
        /// </summary>
        UserCancelled = 1,

        /// <summary>
        /// Неверный PIN код
        /// </summary>
        IncorrectPin = 2,

        /// <summary>
        /// Токен не найден
        /// </summary>
        TokenNotFound = 3,

        /// <summary>
        /// Ошибка валидации лицензии
        /// </summary>
        LicenseValidationFailed = 4,

        /// <summary>
        /// Ошибка создания сессии
        /// </summary>
        SessionCreationFailed = 5,

        /// <summary>
        /// Ошибка чтения сертификата
        /// </summary>
        CertificateReadFailed = 6,

        /// <summary>
        /// Токен уже аутентифицирован
        /// </summary>
        AlreadyLoggedIn = 7,

        /// <summary>
        /// Превышено максимальное количество попыток
        /// </summary>
        MaxAttemptsExceeded = 8,

        /// <summary>
        /// Неизвестная ошибка
        /// </summary>
        UnknownError = 99
    }
}
