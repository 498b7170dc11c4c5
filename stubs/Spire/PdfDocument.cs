// Stands in for the PDF library's document (Spire.Pdf): loads PDF bytes and prints them with the
// given print settings. Bytes that do not start with the PDF header are refused, and printing is
// refused while the library is unlicensed, which it always is here.
using System;
using System.Drawing.Printing;
using System.Text;
using Spire.License;

namespace Spire.Pdf
{
    public class PdfPrintSettings
    {
        public string PrinterName { get; set; }
        public string DocumentName { get; set; }
        public PrintController PrintController { get; set; }
    }

    public class PdfDocument : IDisposable
    {
        private byte[] _data;
        private bool _disposed;

        public PdfPrintSettings PrintSettings { get; } = new PdfPrintSettings();

        public void LoadFromBytes(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));
            if (_disposed)
                throw new ObjectDisposedException(nameof(PdfDocument));
            if (bytes.Length < 5 || Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-")
                throw new ArgumentException("The data is not a PDF document: the %PDF- header is missing.", nameof(bytes));
            _data = bytes;
        }

        public void Print()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(PdfDocument));
            if (_data == null)
                throw new InvalidOperationException("No document is loaded.");
            if (!LicenseProvider.IsLicensed)
                throw new InvalidOperationException("The PDF library is not licensed: printing is refused.");
        }

        public void Dispose()
        {
            _disposed = true;
            _data = null;
        }
    }
}
