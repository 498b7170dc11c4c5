// Stands in for the PDF library's licence provider (Spire.License). No key is ever accepted: the
// licence stays in force, so the stand-in's PdfDocument refuses to print.
namespace Spire.License
{
    public static class LicenseProvider
    {
        public static void SetLicenseKey(string key)
        {
            // No key is accepted: IsLicensed stays false whatever is passed.
        }

        internal static bool IsLicensed => false;
    }
}
