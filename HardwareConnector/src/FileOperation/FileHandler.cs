/*
 * Serves file and directory operations requested over the socket. InvokeAsync reads the request's
 * "operation" name, HandleSingle dispatches it to a FileHelper method, and every result is written
 * into one JObject that is sent back with a "success" flag and, on failure, an "errorText". A
 * "batch" operation runs a list of sub-requests in order through the same dispatcher, all writing
 * into that one response object. FileHelper's File and Directory classes read path fields from the
 * request, pass each through MapPath so a leading %VARIABLE% is replaced by that environment
 * variable's value, and then call System.IO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Serilog;

namespace HardwareConnector.FileOperation;

class FileHandler : IHandler
{
    /// <summary>
    /// Maps an operation name to one FileHelper call. Operations that return data store it in the
    /// shared response under a fixed key ("exists", "text", "lines", "binary", "contents"); the
    /// other operations add nothing and signal failure only by throwing.
    /// </summary>
    private void HandleSingle(string operation, IDictionary<string, JToken> content, IDictionary<string, JToken> response)
    {
        switch (operation)
        {
            // Recurses through HandleBatch, so a batch entry may itself be a batch.
            case "batch":
                var batch = content["batch"].Value<IList<JToken>>();
                HandleBatch(batch, response);
                break;
            // The file and directory checks both write "exists", so in a batch a later check
            // replaces an earlier one's value.
            case "exists":
                response["exists"] = FileHelper.File.Exists(content);
                break;
            case "copy":
                FileHelper.File.Copy(content);
                break;
            case "move":
                FileHelper.File.Move(content);
                break;
            case "delete":
                FileHelper.File.Delete(content);
                break;
            case "writeText":
                FileHelper.File.WriteText(content);
                break;
            case "writeLines":
                FileHelper.File.WriteLines(content);
                break;
            case "appendText":
                FileHelper.File.AppendText(content);
                break;
            case "appendLines":
                FileHelper.File.AppendLines(content);
                break;
            case "writeBinary":
                FileHelper.File.WriteBinary(content);
                break;
            case "readText":
                response["text"] = FileHelper.File.ReadText(content);
                break;
            case "readLines":
                // Converts the line array into a JSON array so the response holds one string per
                // line.
                response["lines"] = JArray.FromObject(FileHelper.File.ReadLines(content));
                break;
            case "readBinary":
                // Stored as a base64 string, the same encoding writeBinary expects in "bytes".
                response["binary"] = FileHelper.File.ReadBinary(content);
                break;

            case "directory.exists":
                response["exists"] = FileHelper.Directory.Exists(content);
                break;
            case "directory.copy":
                FileHelper.Directory.Copy(content);
                break;
            case "directory.create":
                FileHelper.Directory.Create(content);
                break;
            case "directory.delete":
                FileHelper.Directory.Delete(content);
                break;
            case "directory.move":
                FileHelper.Directory.Move(content);
                break;
            // Returns both lists in one object; the entries come from Directory.GetDirectories and
            // GetFiles, so they include the path passed in.
            case "directory.getContents":
                var (dirs, files) = FileHelper.Directory.GetContent(content);
                response["contents"] = new JObject
                {
                    { "directories", JArray.FromObject(dirs) },
                    { "files", JArray.FromObject(files) }
                };
                break;
            // The exception reaches InvokeAsync, which turns it into success false and an
            // errorText.
            default:
                throw new InvalidOperationException("Unknown operation " + operation);
        }
    }

    /// <summary>
    /// Runs the entries in order; the first one that throws stops the batch, and every entry before
    /// it has already taken effect.
    /// </summary>
    private void HandleBatch(IList<JToken> batch, IDictionary<string, JToken> response)
    {
        // The foreach cast requires every entry to be a JSON object; any other token throws an
        // InvalidCastException.
        foreach (JObject content in batch)
        {
            var operation = content["operation"].Value<string>();
            HandleSingle(operation, content, response);
        }
    }

    /// <summary>
    /// Runs the operation synchronously and always sends exactly one response. An exception from
    /// any step inside the try is caught, so the keys written before the failure stay in the
    /// response next to "errorText".
    /// </summary>
    public Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
    {
        var handlerContent = socketMessage.HandlerContent.Content;
        var operation      = handlerContent["operation"].ToString();
        var response       = new JObject();
        var success        = true;
        try
        {
            HandleSingle(operation, handlerContent, response);
        }
        catch (Exception e)
        {
            success = false;
            response.Add("errorText", e.Message);
        }

        // Added after the operation, which is safe because no operation writes a "success" key;
        // JObject.Add would throw on a duplicate.
        response.Add("success", success);
        socketResponseManager.InvokeSocket(response);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The handler holds no state, so there is nothing to release.
    /// </summary>
    public Task Finalize()
    {
        return Task.CompletedTask;
    }
}

public static class FileHelper
{
    /// <summary>
    /// Only a path starting with '%' is changed: the name up to the next '%' is read as an
    /// environment variable, and the text after that '%' follows its value and a backslash. For
    /// example, "%TEMP%a.txt" becomes the value of TEMP followed by "\a.txt". An unset variable
    /// yields null, which concatenates as empty, so the result then starts with the backslash.
    /// </summary>
    private static string MapPath(string path)
    {
        // placeholder rule
        if (path.StartsWith("%"))
        {
            // Searches from index 1 so that the leading '%' is not taken as the closing one.
            var closingPercentIndex = path.IndexOf("%", 1);
            var envVariable         = path.Substring(1, closingPercentIndex - 1);
            path = path.Substring(closingPercentIndex + 1);
            path = Environment.GetEnvironmentVariable(envVariable) + "\\" + path;
            return path;
        }

        return path;
    }

    /// <summary>
    /// Each method reads its path fields ("path", or "source" and "destination"), maps them through
    /// MapPath, and then makes one System.IO call.
    /// </summary>
    public static class File
    {
        public static bool Exists(IDictionary<string, JToken> request)
        {
            var path = request["path"].Value<string>();
            path = MapPath(path);

            return System.IO.File.Exists(path);
        }
        
        /// <summary>
        /// File.Copy is called without overwrite, so an existing destination file makes it throw.
        /// </summary>
        public static void Copy(IDictionary<string, JToken> request)
        {
            var sourcePath      = request["source"].Value<string>();
            var destinationPath = request["destination"].Value<string>();

            sourcePath      = MapPath(sourcePath);
            destinationPath = MapPath(destinationPath);

            System.IO.File.Copy(sourcePath, destinationPath);
        }

        public static void Move(IDictionary<string, JToken> request)
        {
            var sourcePath      = request["source"].Value<string>();
            var destinationPath = request["destination"].Value<string>();

            sourcePath      = MapPath(sourcePath);
            destinationPath = MapPath(destinationPath);

            System.IO.File.Move(sourcePath, destinationPath);
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent, so deleting a missing file still
        /// reports success.
        /// </summary>
        public static void Delete(IDictionary<string, JToken> request)
        {
            var path = request["path"].Value<string>();
            path = MapPath(path);

            System.IO.File.Delete(path);
        }

        /// <summary>
        /// WriteAllText creates the file or replaces its whole content.
        /// </summary>
        public static void WriteText(IDictionary<string, JToken> request)
        {
            var path     = request["path"].Value<string>();
            var contents = request["contents"].Value<string>();

            path = MapPath(path);

            System.IO.File.WriteAllText(path, contents);
        }

        public static void WriteLines(IDictionary<string, JToken> request)
        {
            var path     = request["path"].Value<string>();
            // "contents" must be a JSON array; each element becomes one written line.
            var contents = request["contents"].Value<JArray>().ToObject<string[]>();

            path = MapPath(path);

            System.IO.File.WriteAllLines(path, contents);
        }

        public static void WriteBinary(IDictionary<string, JToken> request)
        {
            var path  = request["path"].Value<string>();
            // The base64 is decoded before anything touches the disk, so invalid base64 throws a
            // FormatException and no file is written.
            var bytes = Convert.FromBase64String(request["bytes"].Value<string>());

            path = MapPath(path);

            System.IO.File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// AppendAllText creates the file if it is missing and otherwise adds to its end.
        /// </summary>
        public static void AppendText(IDictionary<string, JToken> request)
        {
            var path     = request["path"].Value<string>();
            var contents = request["contents"].Value<string>();

            path = MapPath(path);

            System.IO.File.AppendAllText(path, contents);
        }

        public static void AppendLines(IDictionary<string, JToken> request)
        {
            var path     = request["path"].Value<string>();
            var contents = request["contents"].Value<JArray>().ToObject<string[]>();

            path = MapPath(path);

            System.IO.File.AppendAllLines(path, contents);
        }

        public static string ReadText(IDictionary<string, JToken> request)
        {
            var path = request["path"].Value<string>();

            path = MapPath(path);

            return System.IO.File.ReadAllText(path);
        }

        public static string[] ReadLines(IDictionary<string, JToken> request)
        {
            var path = request["path"].Value<string>();

            path = MapPath(path);

            return System.IO.File.ReadAllLines(path);
        }

        /// <summary>
        /// Encodes the bytes as base64 so they fit in the JSON response.
        /// </summary>
        public static string ReadBinary(IDictionary<string, JToken> request)
        {
            var path = request["path"].Value<string>();

            path = MapPath(path);

            return Convert.ToBase64String(System.IO.File.ReadAllBytes(path));
        }
    }

    public static class Directory
    {
        public static bool Exists(IDictionary<string, JToken> request)
        {
            var path = request["path"].Value<string>();
            path = MapPath(path);

            return System.IO.Directory.Exists(path);
        }
        
        /// <summary>
        /// Copies the files of sourceDirName into destDirName, then, when copySubDirs is true,
        /// repeats for each subdirectory at its matching destination path. The missing-source check
        /// throws before anything is created.
        /// </summary>
        private static void DirectoryCopy(
            string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            var dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // The subdirectory list is taken before the destination is created, so a destination
            // created directly inside the source is not in that list and is not copied into
            // itself.
            var dirs = dir.GetDirectories();
            System.IO.Directory.CreateDirectory(destDirName);

            // Get the files in the directory and copy them to the new location.
            var files = dir.GetFiles();
            foreach (var file in files)
            {
                var destPath = Path.Combine(destDirName, file.Name);
                // Copies without overwrite, so an existing destination file throws, and files
                // copied before it stay in place.
                file.CopyTo(destPath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (var subdir in dirs)
                {
                    var destPath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, destPath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Always copies the whole tree, because copySubDirs is passed as true.
        /// </summary>
        public static void Copy(IDictionary<string, JToken> request)
        {
            var sourcePath      = request["source"].Value<string>();
            var destinationPath = request["destination"].Value<string>();

            sourcePath      = MapPath(sourcePath);
            destinationPath = MapPath(destinationPath);

            DirectoryCopy(sourcePath, destinationPath, true);
        }

        public static void Create(IDictionary<string, JToken> request)
        {
            var path = request["path"].Value<string>();
            path = MapPath(path);

            System.IO.Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Empties the directory bottom-up: files first, then each subdirectory through recursion.
        /// After that the directory itself is deleted.
        /// </summary>
        private static void DeleteDirectory(string target_dir)
        {
            var files   = System.IO.Directory.GetFiles(target_dir);
            var subdirs = System.IO.Directory.GetDirectories(target_dir);
            foreach (var file in files)
            {
                System.IO.File.Delete(file);
            }

            foreach (var subdir in subdirs)
            {
                DeleteDirectory(subdir);
            }

            // The non-recursive delete succeeds here because every file and subdirectory has
            // already been removed.
            System.IO.Directory.Delete(target_dir, false);
        }

        public static void Delete(IDictionary<string, JToken> request)
        {
            var path  = MapPath(request["path"].Value<string>());
            // "force" is optional; when it is absent the value is false.
            var force = request.ContainsKey("force") && request["force"].Value<bool>();

            if (force)
            {
                DeleteDirectory(path);
                return;
            }
            // Directory.Delete without the recursive flag throws if the directory still has
            // content, so a non-empty directory needs "force": true.
            System.IO.Directory.Delete(path);
        }

        public static void Move(IDictionary<string, JToken> request)
        {
            var sourcePath      = request["source"].Value<string>();
            var destinationPath = request["destination"].Value<string>();

            sourcePath      = MapPath(sourcePath);
            destinationPath = MapPath(destinationPath);

            System.IO.Directory.Move(sourcePath, destinationPath);
        }

        /// <summary>
        /// Returns the direct children only, as two arrays: subdirectories and files, each with
        /// full paths built from the mapped path.
        /// </summary>
        public static (string[] dirs, string[] files) GetContent(IDictionary<string, JToken> request)
        {
            var path = request["path"].Value<string>();
            path = MapPath(path);

            var dirs  = System.IO.Directory.GetDirectories(path);
            var files = System.IO.Directory.GetFiles(path);
            return (dirs, files);
        }
    }
}
