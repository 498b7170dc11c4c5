/*
 * Carries an install operation, serialized by enum name, with a DLL path, a source file and that
 * file's version. The three strings default to empty rather than null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace HardwareConnector.EFTPepper;

public class InstallRequest
{
    [JsonConverter(typeof(StringEnumConverter))] public InstallOperations Operation         { get; set; }
    public                                              string             DllPath           { get; set; } = string.Empty;
    public                                              string             SourceFile        { get; set; } = string.Empty;
    public                                              string             SourceFileVersion { get; set; } = string.Empty;
}
