namespace Styx.Token.UserManager.Services
{
    /// <summary>
    /// Keeps the PIN of the session for the token operations that follow a login.
    /// </summary>
    public class SecurityService
    {
        private string _pin;

        public void SetPin(string pin)
        {
            _pin = pin;
        }
    }
}
