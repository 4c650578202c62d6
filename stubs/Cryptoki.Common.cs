// Stand-in for Styx.Cryptoki.Common, the maker's PKCS#11 types: the user types, return values and
// exception that this project uses, over NuGet Pkcs11Interop's.
using System;

namespace Styx.Cryptoki.Common
{
    public enum CKU : ulong
    {
        USER = 1
    }

    /// <summary>PKCS#11 return values; any other value comes through as its number.</summary>
    public enum CKRV : ulong
    {
        CKR_PIN_INCORRECT = 0xA0
    }

    /// <summary>A PKCS#11 call that failed, with Pkcs11Interop's message, such as "Method C_Login returned CKR_PIN_INCORRECT".</summary>
    public class Pkcs11Exception : Exception
    {
        public Pkcs11Exception(string message, CKRV rv) : base(message)
        {
            RV = rv;
        }

        public CKRV RV { get; }

        internal static T Guard<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Net.Pkcs11Interop.Common.Pkcs11Exception ex)
            {
                throw new Pkcs11Exception(ex.Message, (CKRV)ex.RV);
            }
        }

        internal static void Guard(Action call)
        {
            Guard(() => { call(); return true; });
        }
    }
}
