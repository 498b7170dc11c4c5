/*
 * Describes one display request: a website, JavaScript settings, plugins, a screen number, local
 * media info, a version and an ordered list of display operations.
 */
using System;
using System.Collections.Generic;
using HardwareConnector.Handlers.Built_in.HTMLDisplay;
using HardwareConnector.Handlers.Built_in.HTMLDisplay.Model;

namespace HardwareConnector.HTMLDisplay.Model;

public class UnifiedRequest
{
    public string                   NpHwcJsParameter     { get; set; }
    public string                   JsScript             { get; set; }
    public int                      JsTimeoutMs          { get; set; }
    public Uri                      Website              { get; set; }
    public List<Plugin>             Plugins              { get; set; }
    public int                      WindowScreenNo       { get; set; }
    /// <summary>
    /// Starts as an empty list, so code can add to it without a null check.
    /// </summary>
    public List<DisplayOperation>   DisplayOperationSequence { get; set; } = new();
    public LocalMediaInfo           LocalMediaInfo       { get; set; }
    public int                      RequestVersion       { get; set; }

    /// <summary>
    /// Builds a request that loads the local media page and then runs the entry code with the
    /// cached media init code as its parameter. RequestVersion is set to 1, and Plugins, JsScript
    /// and LocalMediaInfo stay null. new Uri throws if MediaLocalHtml is not a valid absolute URI.
    /// </summary>
    public static UnifiedRequest ReloadProfileRequest()
    {
        return new UnifiedRequest
        {
            DisplayOperationSequence = new List<DisplayOperation>
            {
                DisplayOperation.LoadUri,
                DisplayOperation.ExecuteNpHwcEntry
            },
            Website         = new Uri(MediaHandler.MediaLocalHtml),
            NpHwcJsParameter = JavascriptCodeGenerator.CachedInitMediaCode(),
            RequestVersion = 1
        };
    }
}
