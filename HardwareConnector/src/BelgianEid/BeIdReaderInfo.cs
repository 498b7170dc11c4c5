/*
 * Holds descriptive data about a PKCS#11 library and formats it as one line; ToString trims the
 * description and manufacturer, so both must be non-null.
 */
using System;

namespace HardwareConnector.BelgianEid
{
    public class BeIdReaderInfo
    {
        public Version CryptokiVersion { get; set; }

        public string ManufacturerID { get; set; }

        public string LibraryDescription { get; set; }

        public Version LibraryVersion { get; set; }

        public override string ToString()
        {
            return string.Format("Library: {0} by {1}; Version: {2}; CryptokiVersion: {3}", LibraryDescription.Trim(), ManufacturerID.Trim(), LibraryVersion, CryptokiVersion);
        }
    }
}
