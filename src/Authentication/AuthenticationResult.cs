using System;
using Styx.Token.UserManager.Services.Constants;

namespace Styx.Token.UserManager.Authentication
{
    public class AuthenticationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public AuthenticationErrorCode ErrorCode { get; set; }
        public bool IsDefaultPin { get; set; }
        public string TokenSerialNumber { get; set; }
        public string CertificateCommonName { get; set; }
        public DateTime AuthenticationTime { get; set; }
        public TokenType TokenType { get; set; }

        /// <summary>
        /// The time is local DateTime.Now, not UTC.
        /// </summary>
        public static AuthenticationResult CreateSuccess(TokenType tokenType, string serialNumber)
        {
            return new AuthenticationResult
            {
                Success = true,
                TokenSerialNumber = serialNumber,
                TokenType = tokenType,
                AuthenticationTime = DateTime.Now,
                ErrorCode = AuthenticationErrorCode.None
            };
        }

        /// <summary>
        /// TokenType keeps its default value and TokenSerialNumber stays null on failure and
        /// cancellation.
        /// </summary>
        public static AuthenticationResult CreateFailure(AuthenticationErrorCode errorCode, string errorMessage)
        {
            return new AuthenticationResult
            {
                Success = false,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
                AuthenticationTime = DateTime.Now
            };
        }

        public static AuthenticationResult CreateCancelled()
        {
            // A dedicated UserCancelled code lets callers tell a cancellation apart from a failed
            // login, since Success is false in both.
            return new AuthenticationResult
            {
                Success = false,
                ErrorCode = AuthenticationErrorCode.UserCancelled,
                ErrorMessage = "Операция отменена пользователем",
                AuthenticationTime = DateTime.Now
            };
        }
    }
}
