/*
 * Reports an install result: download path, new and old versions, and any exception text.
 */
using Newtonsoft.Json;

namespace HardwareConnector.EFTPepper;

public class InstallResponse
{
    public string DownloadToPath { get; set; } = string.Empty;
    public string NewVersion     { get; set; } = string.Empty;
    public string OldVersion     { get; set; } = string.Empty;
    public string ExceptionText  { get; set; } = string.Empty;
}
