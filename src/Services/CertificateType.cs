/*
 * Names which of two certificate forms is meant: plain certificate or PFX.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Styx.Token.UserManager.Services
{
    public enum CertificateType
    {
        Certificate,
        Pfx
    }
}
