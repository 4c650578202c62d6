/*
 * Holds one authentication outcome: success flag, token serial, certificate common name and time.
 */
using System;

namespace Styx.Token.UserManager.Authentication
{
    public partial class AuthenticationResult
    {
        public bool Success { get; set; }
        public string TokenSerialNumber { get; set; }
        public string CertificateCommonName { get; set; }

        public DateTime AuthenticationTime { get; set; }
    }
}
