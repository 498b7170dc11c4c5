using System;
using System.Diagnostics;
using System.IO;

namespace HardwareConnector.FilePrint;

/// <summary>
/// A default file print handler. Will write data to a temporary file and start a process with the "print" verb,
/// letting the operating system choose how to print the file.
/// </summary>
internal class OSDefaultFileHandler : IFilePrintHandler
{
    public void Print(byte[] fileData, string fileExt, string printerName, string licenseKey)
    {
        var created  = false;
        var tempName = "";
        try
        {
            tempName = Path.GetTempPath() + Guid.NewGuid() + "." + fileExt;
            using (var fs = new FileStream(tempName, FileMode.CreateNew))
            {
                fs.Write(fileData);
                created = true;
            }

            
            var psi = new ProcessStartInfo(tempName)
            {
                CreateNoWindow = true,
                WindowStyle    = ProcessWindowStyle.Hidden
            };
            
            if (string.IsNullOrEmpty(printerName))
            {
                // print to default printer
                psi.Verb = "Print";
                psi.UseShellExecute = true;
            }
            else
            {
                // print to the a named printer.
                psi.Verb = "PrintTo";
                psi.Arguments = "\"" + printerName + "\"";
                psi.UseShellExecute = true;
            }

            using (var p = new Process())
            {
                p.StartInfo = psi;
                var started = p.Start();
                
                // Wait for print task exit. This is necessary for the file clean up to not break the print task.
                // An exit code is there only for a process that was started and has exited.
                if (started && p.WaitForExit(5000) && p.ExitCode != 0) throw new OperationCanceledException();
            }
        }
        finally
        {
            if (created) File.Delete(tempName);
        }
    }

    public bool SupportedFileType(string fileExt)
    {
        return true; // default handler supports every file extension. Operating system will take care of it.
    }
}
