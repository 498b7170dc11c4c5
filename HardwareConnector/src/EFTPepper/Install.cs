/*
 * Installs or replaces the Pepper library folder in two steps driven over the socket, and each
 * step answers with one serialized ResponseEnvelope. PrepareForInstall checks that the destination
 * folder can be moved or created. If it can, it replies with a DownloadFileRequest that carries a
 * fresh temp path in DownloadToPath. InstallPepper then waits for a base64 file at the request's
 * SourceFile, decodes it to a temp zip, moves any existing folder aside, extracts into DllPath,
 * and restores the old folder if extraction fails. After a successful extract, PostInstallSteps
 * sets environment variables and reports the new version.
 */
using Newtonsoft.Json.Linq;
using Serilog;

namespace HardwareConnector.EFTPepper
{
    public class Install
    {
        /// <summary>
        /// Assigned at the start of each public call, so UpdateDisplay sends progress to the socket
        /// of the call in progress, or nowhere when null.
        /// </summary>
        private ISocketResponseManager? _socketResponseManager;

        public void PrepareForInstall(RequestEnvelope request, ISocketResponseManager? socketResponseManager)
        {
            _socketResponseManager = socketResponseManager;
            var response = GetResponseEnvelope();
            DoPrepareForInstall(request, ref response);

            socketResponseManager?.InvokeSocket(JObject.FromObject(response));
        }

        public void InstallPepper(RequestEnvelope request, ISocketResponseManager? socketResponseManager)
        {
            _socketResponseManager = socketResponseManager;
            var response = GetResponseEnvelope();
            // PostInstallSteps runs only when extraction succeeded; otherwise the response keeps
            // PepperInstallFail and any exception text DoInstallPepper stored.
            if (DoInstallPepper(request, ref response) == ResponseCodes.Ok)
            {
                PostInstallSteps(request, ref response);
            }

            socketResponseManager?.InvokeSocket(JObject.FromObject(response));
        }

        private void DoPrepareForInstall(RequestEnvelope request, ref ResponseEnvelope response)
        {
            response.SetLastOperation("PrepareForInstall");

            var deleteAndPrepareFolderResult = PrepareDestinationFolder(request.InstallRequest.DllPath, ref response);
            if (deleteAndPrepareFolderResult)
            {
                SetTargetFile(ref response);

                response.ResultCode = ResponseCodes.Ok;
                response.Type = ResponseTypes.DownloadFileRequest;
                UpdateDisplay(request.Captions.LblDownloading);
            }
            else
            {
                response.ResultCode = ResponseCodes.FolderDeleteFailed;
                response.ResultString = request.Captions.LblFolderDeleteFailed;
                response.Type = ResponseTypes.InstallComplete;
            }

            // Checked after the folder result, so an open Pepper instance overrides either branch,
            // including the success branch, and ends the step with PepperIsOpen.
            if (PepperInstance.Instance.GetPepperInstance() != null)
            {
                response.ResultCode = ResponseCodes.PepperIsOpen;
                response.ResultString = request.Captions.LblPepperIsOpen;
                response.Type = ResponseTypes.InstallComplete;
            }
        }

        private int DoInstallPepper(RequestEnvelope request, ref ResponseEnvelope response)
        {
            response.SetLastOperation("InstallPepper");
            UpdateDisplay(request.Captions.LblInstalling);

            var fileReadyTimeout = false;
            var fileReady = false;

            // Local timer: after timeout ms it sets fileReadyTimeout, which the polling loop
            // checks after each attempt, and cancelling the token stops it from firing. Being
            // async void, it returns to the caller at its first await, so the loop runs while the
            // delay is pending.
            async void Timeout(int timeout, CancellationTokenSource cancel)
            {
                try
                {
                    await Task.Delay(timeout, cancel.Token);
                    fileReadyTimeout = true;
                }
                catch (TaskCanceledException)
                {
                    Log.Information($"The timer waiting for {request.InstallRequest.SourceFile} was cancelled prematurely.");
                }
            }

            try
            {
                var uuid = Guid.NewGuid();
                // Both names share one GUID: the decoded zip goes to pepper_zip_<guid>, and an
                // existing install is parked in pepper_old_<guid> so the rollback below can find
                // it.
                var tempArchiveFile = Path.Combine(Path.GetTempPath(), $"pepper_zip_{uuid:D}");
                var tempFolderName = Path.Combine(Path.GetTempPath(), $"pepper_old_{uuid:D}");
                var dllPath = request.InstallRequest.DllPath;
                var cancellationTokenSource = new CancellationTokenSource();
                Timeout(60000, cancellationTokenSource);

                // Polls until SourceFile exists and holds valid base64. A missing, locked or
                // partly written file makes ReadAllText or FromBase64String throw, so the catch
                // waits 500 ms and the loop tries again. With the 60000 ms timer this allows
                // roughly 120 attempts at most.
                while (!fileReady)
                {
                    var archiveStream = new FileStream(tempArchiveFile, FileMode.OpenOrCreate, FileAccess.Write);
                    try
                    {
                        var fileBase64 = File.ReadAllText(request.InstallRequest.SourceFile);
                        byte[] fileBytes = Convert.FromBase64String(fileBase64);
                        archiveStream.Write(fileBytes);
                        cancellationTokenSource.Cancel();
                        fileReady = true;
                        // Clears a timeout that may have fired between the last check and Cancel,
                        // so a successful decode is never turned into a TimeoutException.
                        fileReadyTimeout = false;
                        if (request.LogLevel == LogLevel.Verbose)
                        {
                            Log.Information($"File {request.InstallRequest.SourceFile} base64 decoded.");
                        }
                    }
                    catch
                    {
                        if (request.LogLevel == LogLevel.Verbose)
                        {
                            Log.Information($"Waiting for {request.InstallRequest.SourceFile}");
                        }
                        Task.Run(async () =>
                        {
                            await Task.Delay(500);
                        }).Wait();
                    }
                    finally
                    {
                        archiveStream.Close();
                    }

                    if (fileReadyTimeout)
                    {
                        // Thrown into the outer catch, which turns it into PepperInstallFail with
                        // this message as ExceptionText.
                        throw new TimeoutException($"Timer waiting for {request.InstallRequest.SourceFile} has exceeded its time limit.");
                    }
                }

                // The old version is read while the folder still sits at DllPath; moving it away
                // leaves DllPath absent for the extraction and gives the rollback a copy to
                // restore.
                if (Directory.Exists(dllPath))
                {
                    response.InstallResponse.OldVersion = PepperEnvironment.GetPepperVersion(dllPath);
                    Directory.Move(dllPath, tempFolderName);
                }

                Thread.Sleep(500);

                try
                {
                    if (request.LogLevel == LogLevel.Verbose)
                    {
                        Log.Information($"Unzipping {request.InstallRequest.SourceFile}");
                    }

                    // ExtractToDirectory creates DllPath and throws if a file it would write
                    // already exists, which the move above avoids.
                    System.IO.Compression.ZipFile.ExtractToDirectory(tempArchiveFile, dllPath);

                    response.ResultCode = ResponseCodes.Ok;
                }
                catch //Attempt to roll back
                {
                    Log.Error($"Unzipping {request.InstallRequest.SourceFile} failed.");
                    // Rollback happens only when an old folder was parked: any partly extracted
                    // DllPath is deleted and the parked folder is moved back. The rethrow then
                    // reaches the outer catch, which marks the install failed. On success the
                    // parked folder is left in the temp directory.
                    if (Directory.Exists(tempFolderName))
                    {
                        if (Directory.Exists(dllPath))
                        {
                            Directory.Delete(dllPath, true);
                        }
                        Directory.Move(tempFolderName, dllPath);
                    }

                    throw;
                }
            }
            catch (Exception ex)
            {
                Log.Information($"Attempting to install {request.InstallRequest.SourceFile} failed. Reason: {ex.Message}");
                response.ResultCode = ResponseCodes.PepperInstallFail;
                response.InstallResponse.ExceptionText = ex.Message;
            }

            // Ok only when extraction completed; otherwise PepperInstallFail, coming either from
            // the initial envelope or from the catch.
            return response.ResultCode;
        }

        /// <summary>
        /// Registers the config file path only if the extracted package contains that file, then
        /// sets the receipt codepage variable. It reads the new version from the extracted folder,
        /// marks the step InstallComplete, and unloads any loaded Pepper instance.
        /// </summary>
        private static void PostInstallSteps(RequestEnvelope request, ref ResponseEnvelope response)
        {
            string dllPath = request.InstallRequest.DllPath;

            string pepperConfigFile = Path.Combine(dllPath, PepperEnvironment.PepperConfigFileName);
            if (File.Exists(pepperConfigFile))
            {
                PepperInstance.CheckSetVariable(PepperEnvironment.PepperConfigFileVar, pepperConfigFile, true);
            }

            PepperInstance.CheckSetVariable(PepperEnvironment.PepperCodepageVar, request.PepperReceiptEncoding, true);

            response.InstallResponse.NewVersion = PepperEnvironment.GetPepperVersion(dllPath);
            response.ResultString = $"Installed version is {response.InstallResponse.NewVersion}.";
            response.Type = ResponseTypes.InstallComplete;
            PepperInstance.Instance.UnloadPepper();
        }

        /// <summary>
        /// Returns true when DllPath can take an install. An existing folder must survive a
        /// round-trip move; a missing one must be creatable and deletable, and the probe leaves no
        /// folder behind. On failure the exception message goes into the response.
        /// </summary>
        private static bool PrepareDestinationFolder(string targetFolderName, ref ResponseEnvelope response)
        {
            if (Directory.Exists(targetFolderName))
            {
                return IsFolderMoveable(targetFolderName, ref response);
            }
            try
            {
                Directory.CreateDirectory(targetFolderName);
                Directory.Delete(targetFolderName);
            }
            catch (Exception ex)
            {  //Directory could not be deleted, access violation exception is typically thrown
                response.InstallResponse.ExceptionText = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gives each prepare call a unique temp path, reported in DownloadToPath; no file is
        /// created here.
        /// </summary>
        private static void SetTargetFile(ref ResponseEnvelope response)
        {
            var uuid = Guid.NewGuid();
            var tempPepperFile = Path.Combine(Path.GetTempPath(), $"pepper_{uuid:D}");
            response.InstallResponse.DownloadToPath = tempPepperFile;
        }

        /// <summary>
        /// Moves the folder to a temp name and straight back, so success means the same
        /// Directory.Move that DoInstallPepper performs later worked a moment ago; open files
        /// inside or denied access make it fail and record the message.
        /// </summary>
        private static bool IsFolderMoveable(string folderName, ref ResponseEnvelope response)
        {
            var folderMoveable = false;
            try
            {
                var uuid = Guid.NewGuid();
                var newFolderName = Path.Combine(Path.GetTempPath(), $"pepper_old_{uuid:D}");
                Directory.Move(folderName, newFolderName);
                Directory.Move(newFolderName, folderName);
                folderMoveable = true;
            }
            catch (Exception ex)
            {
                response.InstallResponse.ExceptionText = ex.Message;
            }

            return folderMoveable;
        }
        /// <summary>
        /// Defaults to a failed install, so any path that never sets ResultCode reports
        /// PepperInstallFail with type InstallComplete.
        /// </summary>
        private static ResponseEnvelope GetResponseEnvelope() => new()
        {
            Type = ResponseTypes.InstallComplete,
            ResultCode = ResponseCodes.PepperInstallFail,
            InstallResponse = new InstallResponse()
        };
        /// <summary>
        /// Logs the Display JSON and pushes it over the socket stored by the current public call,
        /// if one was passed.
        /// </summary>
        private void UpdateDisplay(string message)
        {
            var display = new Display() { Message = message };
            Log.Information(
                $"Update: {JObject.FromObject(display).ToString(Newtonsoft.Json.Formatting.None)}");
            _socketResponseManager?.InvokeSocket(JObject.FromObject(display));
        }
    }
}
