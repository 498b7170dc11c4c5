/*
 * Loads a PKCS#11 module from beidpkcs11.dll, finds the card readers that hold a card and reads
 * labelled data objects from the first card found. The module and the slot list are loaded lazily
 * and cached: EnsureCardReadersLoaded calls EnsureModuleInitialized, and HasAnyToken(true) or
 * Dispose drop the cache so the next call queries the readers again. A read opens a session with
 * CreateSession and passes it to the Get methods, each of which runs one FindObjectsInit,
 * FindObjects, FindObjectsFinal search by label and class DATA. Failures come out wrapped in
 * Exception or BeIdException, with the cause kept as inner exception.
 */
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;
using System;
using System.Text;
using System.Threading;

namespace HardwareConnector.BelgianEid
{
    public class BeIdReader : IDisposable
    {
        /// <summary>
        /// Loaded PKCS#11 module; null until EnsureModuleInitialized succeeds, and null again after
        /// Dispose.
        /// </summary>
        private Module _module;
        /// <summary>
        /// Cached slot list; null means the next EnsureCardReadersLoaded fetches it again from the
        /// module.
        /// </summary>
        private Slot[] _slots;
        /// <summary>
        /// The only constructor sets this to DefaultModule, and the field is readonly, so no other
        /// module file is loaded.
        /// </summary>
        private readonly string _moduleFileName;
        private const string DefaultModule = "beidpkcs11.dll";

        public BeIdReader()
        {
            _moduleFileName = DefaultModule;
        }

        /// <summary>
        /// Returns the cached slot list, loading module and slots on the first call; a load failure
        /// is rethrown wrapped as "Unable to get card readers".
        /// </summary>
        public Slot[] GetCardReaderList()
        {
            try
            {
                if (_slots == null)
                {
                    EnsureCardReadersLoaded();
                }
                return _slots;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get card readers", ex);
            }
        }

        /// <summary>
        /// Uses the cached slot list without refreshing it, so it returns the token of the first
        /// slot that had a card when the list was last loaded, or null when none did.
        /// </summary>
        public Token GetFirstToken()
        {
            try
            {
                EnsureCardReadersLoaded();

                foreach (Slot slot in _slots)
                {
                    if (slot.Token != null)
                    {
                        return slot.Token;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get first token", ex);
            }
        }

        /// <summary>
        /// Passing refresh clears the cache, so a card inserted since the last load is seen;
        /// without it the answer comes from the cached list. Any failure, including a module that
        /// cannot be loaded, yields false, so the caller sees it the same as no card.
        /// </summary>
        public bool HasAnyToken(bool refresh = false)
        {
            try
            {
                if (refresh)
                {
                    _slots = null;
                }

                EnsureCardReadersLoaded();

                foreach (Slot slot in _slots)
                {
                    if (slot.Token != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore
            }

            return false;
        }

        public string GetFirstName(Session session)
        {
            return GetData("firstnames", session);
        }

        public string GetLastName(Session session)
        {
            return GetData("surname", session);
        }

        public string GetCardNumber(Session session)
        {
            return GetData("card_number", session);
        }

        public string GetAddressStreetAndNumber(Session session)
        {
            return GetData("address_street_and_number", session);
        }

        public string GetAddressPostalCode(Session session)
        {
            return GetData("address_zip", session);
        }

        public string GetAddressMunicipality(Session session)
        {
            return GetData("address_municipality", session);
        }

        /// <summary>
        /// Searches the session for DATA objects with the given label and returns the UTF-8 text of
        /// the matching value, or an empty string when nothing matches. An empty label throws
        /// BeIdException directly, before the try; every later failure, including a null session,
        /// comes out as BeIdException "Unable to get data" with the cause inside.
        /// </summary>
        public string GetData(string label, Session session)
        {
            if (string.IsNullOrEmpty(label))
            {
                throw new BeIdException("Unable to get data for empty label!");
            }

            string data = string.Empty;

            try
            {
                if (session != null)
                {
                    ByteArrayAttribute classAttribute = new ByteArrayAttribute(CKA.CLASS);
                    // The class attribute holds CKO.DATA as four bytes in the machine's byte
                    // order.
                    classAttribute.Value = BitConverter.GetBytes((uint)CKO.DATA);
                    ByteArrayAttribute labelAttribute = new ByteArrayAttribute(CKA.LABEL);
                    labelAttribute.Value = Encoding.UTF8.GetBytes(label);
                    session.FindObjectsInit(new P11Attribute[] { classAttribute, labelAttribute });
                    // At most 50 matching objects are fetched in one call.
                    P11Object[] objects = session.FindObjects(50);
                    // Walks the results from last to first, so each value overwrites the previous
                    // one and the first object returned wins: with results A and B, B is read,
                    // then A, and A's text is returned.
                    for (int i = objects.Length; i > 0; i--)
                    {
                        Data dataObject = objects[i - 1] as Data;

                        // The label is replaced with the object's own label so the error below
                        // names it.
                        label = dataObject.Label.ToString();
                        if (dataObject.Value.Value != null)
                        {
                            data = Encoding.UTF8.GetString(dataObject.Value.Value);
                        }
                        else
                        {
                            session.FindObjectsFinal();
                            throw new BeIdException("Unable to read data for label '" + label + "'");
                        }
                    }
                    // A value that cannot be read ends the search above before it throws.
                    session.FindObjectsFinal();
                }
                else
                    throw new BeIdException("Unable to get cardreader session");
            }
            catch (Exception ex)
            {
                throw new BeIdException("Unable to get data", ex);
            }

            return data;
        }

        public byte[] GetIdFile(Session session)
        {
            return GetFile("DATA_FILE", session);
        }

        public byte[] GetAddressFile(Session session)
        {
            return GetFile("ADDRESS_FILE", session);
        }

        public byte[] GetPhotoFile(Session session)
        {
            return GetFile("PHOTO_FILE", session);
        }

        /// <summary>
        /// Like GetData, but takes only the first matching object and returns its raw bytes; no
        /// match throws, and all failures after the empty-name check come out as BeIdException
        /// "Unable to get file".
        /// </summary>
        private byte[] GetFile(string filename, Session session)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new BeIdException("Unable to get data for empty filename!");
            }

            byte[] data = null;

            try
            {
                if (session != null)
                {
                    ByteArrayAttribute labelAttribute = new ByteArrayAttribute(CKA.LABEL);
                    labelAttribute.Value = Encoding.UTF8.GetBytes(filename);
                    ByteArrayAttribute classAttribute = new ByteArrayAttribute(CKA.CLASS);
                    classAttribute.Value = BitConverter.GetBytes((uint)CKO.DATA);

                    session.FindObjectsInit(new P11Attribute[] { labelAttribute, classAttribute });
                    P11Object[] objects = session.FindObjects(1);

                    if (objects.Length > 0)
                    {
                        Data dataObject = objects[0] as Data;
                        data = dataObject.Value.Value;
                    }
                    else
                    {
                        session.FindObjectsFinal();
                        throw new BeIdException("Unable to find object for filename '" + filename + "'");
                    }

                    session.FindObjectsFinal();
                }
                else
                    throw new BeIdException("Unable to get cardreader session");
            }
            catch (Exception ex)
            {
                throw new BeIdException("Unable to get file", ex);
            }

            return data;
        }

        /// <summary>
        /// Returns at once if the module is loaded. Otherwise it tries Module.GetInstance up to 20
        /// times, sleeping 100 ms after each attempt that leaves the module unloaded, so a load
        /// that keeps failing waits about 1.9 s before the last error is raised wrapped in
        /// Exception.
        /// </summary>
        public void EnsureModuleInitialized()
        {
            if (_module != null)
            {
                return;
            }

            try
            {
                for(int i=0; i< 20; i++)
                {
                    if (_module == null)
                    {
                        try
                        {
                            _module = Module.GetInstance(_moduleFileName);

                        }
                        catch (Exception) 
                        {
                            // The error of the last of the 20 attempts is raised.
                            if(i >= 19)
                                throw;
                        }

                        if (_module != null)
                            break;
                    }

                    Thread.Sleep(100);

                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to initialize BeIdReader module", ex);
            }
        }

        public void EnsureCardReadersLoaded()
        {
            try
            {
                if (_slots == null)
                {
                    EnsureModuleInitialized();
                    // Passing true asks the PKCS#11 module only for slots with a token present.
                    _slots = _module.GetSlotList(true);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to load card readers from BeIdReader", ex);
            }
        }

        /// <summary>
        /// Opens a session on the first token of the cached slot list. Any failure, including no
        /// card present, returns null instead of throwing; GetData and GetFile then raise
        /// BeIdException for the null session.
        /// </summary>
        public Session CreateSession()
        {
            try
            {
                var token = GetFirstToken();
                return token.OpenSession(true);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Releases the module and clears both caches; it can be called repeatedly, and the next
        /// Ensure call loads everything afresh, so the reader stays usable after BeIdListener
        /// disposes it following each read.
        /// </summary>
        public void Dispose()
        {
            _module?.Dispose();
            _module = null;
            _slots = null;
        }
    }

    /// <summary>
    /// Raised by GetData and GetFile; the two-argument constructor keeps the underlying failure as
    /// inner exception.
    /// </summary>
    public class BeIdException : Exception
    {
        public BeIdException() : base()
        {

        }

        public BeIdException(string message) : base(message)
        {

        }

        public BeIdException(string message, Exception ex) : base(message, ex)
        {

        }
    }
}
