namespace Styx.Token.UserManager.Services
{
    public static class EpassPinHashHelper
    {
        /// <summary>
        /// What a SlotDataNode keeps of the PIN: its SHA-256, in lower-case hex.
        /// </summary>
        public static string ComputeStoredPinHash(string pin)
        {
            return LicenseManager.ComputeSHA256(pin);
        }
    }
}
