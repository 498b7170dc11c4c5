// Stands in for the Net.Sf.Pkcs11 wrapper's Module, Slot, Token and Session: the PKCS#11 calls the
// eID reader makes, handed on to Pkcs11Interop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Sf.Pkcs11.Objects;

namespace Net.Sf.Pkcs11
{
    public class Module : IDisposable
    {
        private readonly IPkcs11Library _library;

        /// <summary>
        /// Pkcs11Interop imports "libdl", which current glibc ships only as libdl.so.2.
        /// </summary>
        static Module()
        {
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, assembly, searchPath) =>
                name == "libdl" && NativeLibrary.TryLoad("libdl.so.2", out var handle) ? handle : IntPtr.Zero);
        }

        private Module(IPkcs11Library library)
        {
            _library = library;
        }

        /// <summary>
        /// Loads and initialises a PKCS#11 library by file name. As the Windows loader does, the
        /// program's own folder is searched first; otherwise the OS loader's search path is used.
        /// </summary>
        public static Module GetInstance(string moduleName)
        {
            var local = Path.Combine(AppContext.BaseDirectory, moduleName);
            var path = File.Exists(local) ? local : moduleName;
            var factories = new Pkcs11InteropFactories();
            return new Module(factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, path, AppType.MultiThreaded));
        }

        public Slot[] GetSlotList(bool tokenPresent)
        {
            return _library.GetSlotList(tokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent)
                .Select(s => new Slot(s)).ToArray();
        }

        public void Dispose()
        {
            _library.Dispose();
        }
    }

    public class Slot
    {
        private readonly ISlot _slot;

        internal Slot(ISlot slot)
        {
            _slot = slot;
        }

        /// <summary>
        /// The card in this reader, or null when there is none. A slot whose token is not
        /// initialised (SoftHSM's spare slot) holds no card.
        /// </summary>
        public Token Token
        {
            get
            {
                if (!_slot.GetSlotInfo().SlotFlags.TokenPresent || !_slot.GetTokenInfo().TokenFlags.TokenInitialized)
                    return null;
                return new Token(_slot);
            }
        }
    }

    public class Token
    {
        private readonly ISlot _slot;

        internal Token(ISlot slot)
        {
            _slot = slot;
        }

        public Session OpenSession(bool readOnly)
        {
            return new Session(_slot.OpenSession(readOnly ? SessionType.ReadOnly : SessionType.ReadWrite));
        }
    }

    public class Session : IDisposable
    {
        private readonly ISession _session;

        internal Session(ISession session)
        {
            _session = session;
        }

        public void FindObjectsInit(P11Attribute[] template)
        {
            _session.FindObjectsInit(template.Select(a => ((ByteArrayAttribute)a).ToInterop(_session.Factories.ObjectAttributeFactory)).ToList());
        }

        /// <summary>
        /// Returns up to maxCount matches, each read back with its class, label and value.
        /// </summary>
        public P11Object[] FindObjects(int maxCount)
        {
            var result = new List<P11Object>();
            foreach (var handle in _session.FindObjects(maxCount))
            {
                var attrs = _session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CLASS, CKA.CKA_LABEL, CKA.CKA_VALUE });
                if (attrs[0].GetValueAsUlong() == (ulong)CKO.CKO_DATA)
                    result.Add(new Data(attrs[1].GetValueAsString(), attrs[2].CannotBeRead ? null : attrs[2].GetValueAsByteArray()));
                else
                    result.Add(new P11Object());
            }
            return result.ToArray();
        }

        public void FindObjectsFinal()
        {
            _session.FindObjectsFinal();
        }

        public void Dispose()
        {
            _session.Dispose();
        }
    }
}
