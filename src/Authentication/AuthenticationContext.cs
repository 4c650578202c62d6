/*
 * Carries one token authentication's state: token and slot, entered PIN, cancel, auto-login and
 * silent flags, an attempt counter and the result being built.
 */
using System.Security;

namespace Styx.Token.UserManager.Authentication
{
    public class AuthenticationContext
    {
        public TokenType TokenType { get; set; }
        public SlotDataNode SlotData { get; set; }
        public string Pin { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsAutoLogin { get; set; }
        public string TokenSerial { get; set; }
        public string ModuleName { get; set; }
        public bool Silent { get; set; }
        public int AttemptCount { get; set; }
        public int MaxAttempts { get; set; }

        public AuthenticationResult Result { get; set; }

        /// <summary>
        /// Starts at zero attempts with a limit of three and all flags off, and creates an empty
        /// Result so it is set from the start.
        /// </summary>
        public AuthenticationContext(TokenType tokenType)
        {
            TokenType = tokenType;
            Result = new AuthenticationResult();
            AttemptCount = 0;
            MaxAttempts = 3;
            IsAutoLogin = false;
            Silent = false;
        }

        // Безопасная очистка PIN
        public void ClearSensitiveData()
        {
            if (!string.IsNullOrEmpty(Pin))
            {
                // Overwrites the PIN string's characters in place through a pinned pointer, then
                // drops the reference; the project must allow unsafe code.
                unsafe
                {
                    fixed (char* ptr = Pin)
                    {
                        for (int i = 0; i < Pin.Length; i++)
                        {
                            ptr[i] = '\0';
                        }
                    }
                }
                Pin = null;
            }
        }
    }
}
