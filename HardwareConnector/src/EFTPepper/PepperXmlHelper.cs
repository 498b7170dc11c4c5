using System.Text;

namespace HardwareConnector.EFTPepper
{ 
    public class PepperXmlHelper
    {
        // Common static method for all derived classes
        // Source encoding = UTF-8 is the intermediary encoding used by .NET
        // No need to be parameterized
        public static string ChangeEncoding(string text, string targetEncodingName)
        {
            return ChangeEncoding(text, "UTF-8", targetEncodingName);
        }

        // Change the encoding of a string
        // Private method here
        private static string ChangeEncoding(string text, string sourceEncodingName, string targetEncodingName)
        {
            // Names are compared exactly, so "utf-8" and "UTF-8" differ and are re-encoded.
            if (sourceEncodingName.Equals(targetEncodingName))
            {
                return text;
            }
            else
            {
                var targetEncoding = Encoding.GetEncoding(targetEncodingName);
                return targetEncoding.GetString(targetEncoding.GetBytes(text));
            }
        }
    }
}
