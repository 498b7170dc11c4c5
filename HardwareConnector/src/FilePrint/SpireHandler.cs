/*
 * Prints PDF data through Spire.Pdf: it sets the license key, loads the bytes, sets the printer
 * and document names, and prints with a StandardPrintController, which shows no progress dialog.
 */
using Spire.License;
using Spire.Pdf;
using System;
using System.Drawing.Printing;
using System.Linq;

namespace HardwareConnector.FilePrint;

internal class SpireHandler : IFilePrintHandler
{
    readonly string[] _supportedTypes = { "PDF" };

    public void Print(byte[] fileData, string fileExt, string printerName, string licenseKey)
    {
        LicenseProvider.SetLicenseKey(licenseKey);

        using var doc = new PdfDocument();
        doc.LoadFromBytes(fileData);
        
        // set printer settings
        if (!string.IsNullOrEmpty(printerName))
        {
            doc.PrintSettings.PrinterName = printerName;
        }
        doc.PrintSettings.DocumentName = "ValvaVo Retail Document Print";
        doc.PrintSettings.PrintController = new StandardPrintController();
        
        // print the pdf file
        doc.Print();
    }

    /// <summary>
    /// Tests whether the extension starts with "PDF", so "PDF" and any extension beginning with it
    /// pass.
    /// </summary>
    public bool SupportedFileType(string fileExt)
    {
        return _supportedTypes.Any(fileExt.StartsWith);
    }
}
