/*
 * Holds the names of the driver's environment variables and install-folder files, plus static
 * helpers that act on that folder. ManageHeaderFooterFiles takes a workshift request and hands its
 * overwrite flag and six header and footer strings to ManageHeaderFooterFile, which writes or
 * deletes the matching file. GetPepperVersion reads the driver DLL's file version. All members are
 * constants or static methods, so no state is shared between calls.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace HardwareConnector.EFTPepper
{
    /// <summary>
    /// Names of the environment variables and files the driver reads from its install folder.
    /// </summary>
    internal class PepperEnvironment
    {
        // Valid settings
        public const string PepperConfigFileVar = "PEPPER_CONFIGFILE";
        /// <summary>
        /// PepperInstance sets this variable from its encoding argument before it constructs the
        /// driver.
        /// </summary>
        public const string PepperCodepageVar = "PEPPER_CODEPAGE";

        // Component definitions for files
        public const string PepperConfigFileName = "pepper_config.xml";
        /// <summary>
        /// GetPepperVersion reads the file version from this DLL.
        /// </summary>
        public const string PepperDllName = "pepper.dll";
        public const string TrxHeader = "trxHeader.txt";
        public const string TrxFooter = "trxFooter.txt";
        public const string CcTrxHeader = "ccTrxHeader.txt";
        public const string CcTrxFooter = "ccTrxFooter.txt";
        public const string AdmHeader = "administrationHeader.txt";
        public const string AdmFooter = "administrationFooter.txt";

        // Ticket types the driver gives the two copies of a receipt
        public const string ReceiptForClient = "Client";
        public const string ReceiptForMerchant = "Merchant";

        // Manage files inside pepper folder
        internal static void ManageHeaderFooterFiles(StartWorkshiftRequest request, string folder)
        {
            // One flag governs all six files. When it is false, nothing in the folder is written
            // or deleted.
            bool overwrite = request.OverwriteClientHeaderAndFooterFiles;

            ManageHeaderFooterFile(overwrite, folder, PepperEnvironment.TrxHeader, request.TrxHeaderData);
            ManageHeaderFooterFile(overwrite, folder, PepperEnvironment.TrxFooter, request.TrxFooterData);
            ManageHeaderFooterFile(overwrite, folder, PepperEnvironment.CcTrxHeader, request.CcTrxHeaderData);
            ManageHeaderFooterFile(overwrite, folder, PepperEnvironment.CcTrxFooter, request.CcTrxFooterData);
            ManageHeaderFooterFile(overwrite, folder, PepperEnvironment.AdmHeader, request.AdministrationHeaderData);
            ManageHeaderFooterFile(overwrite, folder, PepperEnvironment.AdmFooter, request.AdministrationFooterData);
        }

        // Manage individual header and footer files
        internal static void ManageHeaderFooterFile(bool overwrite, string folder, string name, string content)
        {
            string filename;

            // (Over)Write only will be done if the overwrite flag is set to true
            filename = Path.Combine(folder, name);
            // Content must not be null, since Equals is called on it. With overwrite set, empty
            // content deletes an existing file, so a blank header in the request removes the old
            // one.
            if (content.Equals(""))
            {
                if (overwrite == true)
                {
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                }
            }
            else
            {
                if (overwrite == true)
                {
                    // WriteAllText creates the file or replaces all of its earlier contents.
                    File.WriteAllText(filename, content);
                }
            }
        }

        internal static string GetPepperVersion(string installFolder)
        {
            // This text is returned when the folder or the DLL is missing.
            string version = "<pepper version not available>";
            FileVersionInfo pepperVersion;

            // Get pepper version number
            if (Directory.Exists(installFolder))
            {
                if (File.Exists(Path.Combine(installFolder, PepperDllName)))
                {
                    pepperVersion = FileVersionInfo.GetVersionInfo(Path.Combine(installFolder, PepperDllName));
                    version = $"{pepperVersion.FileMajorPart}.{pepperVersion.FileMinorPart}.{pepperVersion.FileBuildPart}.{pepperVersion.FilePrivatePart}";
                }
            }
            return version;
        }
    }
}
