/*
 * Decides whether an HTTP request may proceed by checking the host of its Origin header against a
 * list of allowed domain suffixes. LoadCustomDomainWhiteList can extend that list from
 * url_whitelist.txt, found one directory above the entry assembly's folder. Any failure while
 * reading the header or parsing it as a URI denies the request.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;

namespace HardwareConnector;

static class HeaderWhitelistHandler
{
    /// <summary>
    /// Matched against the Origin host: an entry with a leading dot matches its subdomains, one
    /// without also matches that host itself and its subdomains.
    /// </summary>
    private static readonly List<string> _allowedOrigins = new List<string>()
    {
        ".dynamics-retail.com", ".dynamics-retail.net", ".dynamics.com"
    };

    public static bool IsWhitelisted(HttpRequest request)
    {
        return IsOriginHeaderAllowed(request);
    }

    private static bool IsOriginHeaderAllowed(HttpRequest request)
    {
        try
        {
            // First() throws when there is no Origin header, and the Uri constructor throws on a
            // malformed value; both cases land in the catch block and return false.
            var requestOrigin = request.Headers["Origin"].First().ToString();
            var requestOriginHost = new Uri(requestOrigin).Host;
            // Example: host a.example.org passes the entry .example.org. The entry example.org
            // passes example.org itself through the equality test and a.example.org through the
            // added dot, but it does not pass badexample.org.
            if (!_allowedOrigins.Any(host => requestOriginHost == host || requestOriginHost.EndsWith(host.StartsWith('.') ? host : "." + host)))
            {
                Log.Warning($"Blocked origin: {requestOriginHost}");
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error in origin header check");
            return false;
        }
    }

    /// <summary>
    /// Entries are only added to the built-in ones, never replace them; a missing file leaves the
    /// list unchanged.
    /// </summary>
    public static void LoadCustomDomainWhiteList()
    {
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location),
                "..", "url_whitelist.txt");
            if (File.Exists(path))
            {
                var customAllowedDomains = File.ReadAllLines(path);
                foreach (var allowedDomain in customAllowedDomains)
                {
                    var trimmedDomain = allowedDomain.Trim();
                    if (string.IsNullOrEmpty(trimmedDomain))
                    {
                        continue;
                    }

                    // Lines are added as given apart from trimming and are matched by the same
                    // rule.
                    _allowedOrigins.Add(trimmedDomain);
                    Log.Information($"Allowing incoming requests from URL: {trimmedDomain}");
                }
            }
        }
        catch (Exception e)
        {
            // Lines added before the failure stay in the list.
            Log.Error(e, $"Exception when loading url_whitelist.txt file. Continuing without.");
        }
    }
}
