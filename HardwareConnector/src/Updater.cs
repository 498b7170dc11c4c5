/*
 * Looks for Update.exe in the folder above the entry assembly's folder. When found, it reads the
 * update URL from "_update_url" and starts Update.exe with "--update" and that URL; otherwise it
 * only logs.
 */
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Serilog;

namespace HardwareConnector
{
    public static class Updater
    {
        public static void CheckForUpdates()
        {
            var entryAssembly = Assembly.GetEntryAssembly();
            var squirrelExecutePath = Path.Combine(Path.GetDirectoryName(entryAssembly.Location), "..", "Update.exe");
            if (File.Exists(squirrelExecutePath))
            {
                // Read relative to the current directory, not the assembly folder; a missing file
                // makes ReadAllText throw.
                var updateUrl = File.ReadAllText(".\\_update_url");
                Log.Warning("Update.exe found. Checking for updates at: " + updateUrl); 
                var startInfo = new ProcessStartInfo(squirrelExecutePath);
                startInfo.ArgumentList.Add("--update");
                startInfo.ArgumentList.Add(updateUrl);
                // The started process is not waited on, so this method returns while the update
                // runs.
                Process.Start(startInfo); 
            } else 
            {
                Log.Warning("No update.exe found. Skipping update check"); 
            }
        }
    }
}
