// Stand-in for Styx.Cryptoki, the maker's PKCS#11 wrapper: only the members this project calls,
// handing on to NuGet Pkcs11Interop. Its errors come out as Styx.Cryptoki.Common.Pkcs11Exception.
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using CKU = Styx.Cryptoki.Common.CKU;
using Pkcs11Exception = Styx.Cryptoki.Common.Pkcs11Exception;

namespace Styx.Cryptoki
{
    /// <summary>A loaded PKCS#11 module.</summary>
    public class Pkcs11
    {
        private readonly IPkcs11Library _library;

        public Pkcs11(string libraryPath)
        {
            var factories = new Pkcs11InteropFactories();
            _library = Pkcs11Exception.Guard(() =>
                factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded));
            // The same module loaded again gives the same handle, which identifies the module.
            LowLevelPkcs11 = new LowLevelPkcs11(UnmanagedLibrary.Load(libraryPath));
        }

        public LowLevelPkcs11 LowLevelPkcs11 { get; }

        public List<Slot> GetSlotList(bool tokenPresent)
        {
            var type = tokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent;
            return Pkcs11Exception.Guard(() => _library.GetSlotList(type)).Select(s => new Slot(s)).ToList();
        }

        /// <summary>The slot with this id, or null when the module has none.</summary>
        public Slot GetSlotById(uint slotId)
        {
            return GetSlotList(false).FirstOrDefault(s => s.SlotId == slotId);
        }
    }

    public class LowLevelPkcs11
    {
        internal LowLevelPkcs11(System.IntPtr libraryHandle)
        {
            LibraryHandle = libraryHandle;
        }

        public System.IntPtr LibraryHandle { get; }
    }

    public class Slot
    {
        private readonly ISlot _slot;

        internal Slot(ISlot slot)
        {
            _slot = slot;
        }

        public ulong SlotId => _slot.SlotId;

        public ITokenInfo GetTokenInfo()
        {
            return Pkcs11Exception.Guard(() => _slot.GetTokenInfo());
        }

        public Session OpenSession(bool readOnly)
        {
            var type = readOnly ? SessionType.ReadOnly : SessionType.ReadWrite;
            return new Session(Pkcs11Exception.Guard(() => _slot.OpenSession(type)));
        }
    }

    public class Session
    {
        private readonly ISession _session;

        internal Session(ISession session)
        {
            _session = session;
        }

        public void Login(CKU userType, string pin)
        {
            Pkcs11Exception.Guard(() => _session.Login((Net.Pkcs11Interop.Common.CKU)userType, pin));
        }

        public void Logout()
        {
            Pkcs11Exception.Guard(() => _session.Logout());
        }

        public ISessionInfo GetSessionInfo()
        {
            return Pkcs11Exception.Guard(() => _session.GetSessionInfo());
        }
    }
}
