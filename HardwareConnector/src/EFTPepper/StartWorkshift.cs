/*
 * Opens a Pepper terminal session for a start-of-workshift request and reports the outcome as a
 * single StartWorkshiftComplete response. BeginWorkshift runs a fixed chain: reload the library
 * from DllPath, prepare header and footer files, initialize the library, register the callback,
 * configure the driver, open the terminal and read the version. The first step that fails ends the
 * chain through CreateErrorResponse with that step's code. The OutputTicketEvent handler, attached
 * through the Workshift base class, stores the receipt Pepper emits, and OpenEft copies it into
 * the response. Handlers are detached only after the response is sent.
 */
using PepperAssembly;
using Serilog;

namespace HardwareConnector.EFTPepper;

public class StartWorkshift : Workshift
{
    public StartWorkshift(ISocketResponseManager socketResponseManager)
    {
        _socketResponseManager = socketResponseManager;
    }

    public void BeginWorkshift(RequestEnvelope request)
    {
        // Sets the base-class level that VerboseLog reads for this and any later call on the same
        // object.
        _logLevel = request.LogLevel;
        var response = PrepareResponse(ResponseTypes.StartWorkshiftComplete, "StartWorkshift");

        try
        {
            DoBeginWorkshift(request, ref response);
        }
        catch (Exception ex)
        {
            SetErrorResponse(request, ref response, ex);
            // After an exception the instance is dropped, so no partly initialized library stays
            // loaded.
            PepperInstance.Instance.UnloadPepper();
        }
        SendOperationResponse(response);
        UnregisterCallbacks();
    }

    /// <summary>
    /// Acknowledges an abort with Ok and a log line, without calling into Pepper.
    /// </summary>
    public void AbortWorkshift(RequestEnvelope request)
    {
        var response = PrepareResponse(ResponseTypes.AbortComplete, "EftAbort");
        try
        {
            Log.Information("Abort request received.");
            response.ResultCode = ResponseCodes.Ok;
        }
        catch (Exception ex)
        {
            SetErrorResponse(request, ref response, ex);
        }

        SendOperationResponse("AbortResponse", response);
    }

    private int DoBeginWorkshift(RequestEnvelope request, ref ResponseEnvelope response)
    {
        if (GetPepperInstance(request, ref response) != ResponseCodes.Ok)
        {
            return CreateErrorResponse(ref response);
        }

        if (SetHeaderAndFooterFile(request, ref response) != ResponseCodes.Ok)
        {
            return CreateErrorResponse(ref response);
        }

        if (InitializeLibrary(request, ref response) != ResponseCodes.Ok)
        {
            return CreateErrorResponse(ref response);
        }

        // StateMachineError triggers one full retry: CleanupDriver unloads the library, then it is
        // reloaded, reinitialized and registered again. Any other non-Ok code ends the chain
        // directly.
        switch (SetRegisterCallback(ref response))
        {
            case ResponseCodes.RegisterCallback.StateMachineError:
                CleanupDriver(ref response);
                // Short-circuits, so the first of the three retry steps to fail leaves its code
                // and LastOperation in the response for CreateErrorResponse.
                if (GetPepperInstance(request, ref response) != ResponseCodes.Ok ||
                    InitializeLibrary(request, ref response) != ResponseCodes.Ok ||
                    SetRegisterCallback(ref response) != ResponseCodes.Ok)
                {
                    return CreateErrorResponse(ref response);
                }
                RegisterCallbacks();
                break;
            case ResponseCodes.Ok:
                RegisterCallbacks();
                break;
            default:
                return CreateErrorResponse(ref response);
        }

        // ConfigDriver may already have turned RecoveryRequired into Ok, setting the
        // RecoveryRequired flag instead.
        if (ConfigDriver(request, ref response) != ResponseCodes.Ok)
        {
            return CreateErrorResponse(ref response);
        }

        if (OpenEft(request, ref response) != ResponseCodes.Ok)
        {
            return CreateErrorResponse(ref response);
        }

        // The version lookup cannot fail the workshift; ResultCode is still the Ok from OpenEft.
        GetEftVersion(ref response);

        return response.ResultCode;
    }

    /// <summary>
    /// Always unloads first, so each workshift loads the library afresh from DllPath. A missing
    /// folder gives FolderNotFound and a null instance gives PepperIsnull, each with LastOperation
    /// GetPepperInstance.
    /// </summary>
    private int GetPepperInstance(RequestEnvelope request, ref ResponseEnvelope response)
    {

        PepperInstance.Instance.UnloadPepper();

        if (!Directory.Exists(request.StartWorkshiftRequest.DllPath))
        {
            response.ResultCode = ResponseCodes.FolderNotFound;
            response.ResultString = "Pepper not found. Is Pepper installed?";
            response.SetLastOperation("GetPepperInstance");
            return response.ResultCode;
        }

        _pepper = PepperInstance.Instance.GetPepperInstance(request.StartWorkshiftRequest.DllPath, request.PepperReceiptEncoding, true);
        if (_pepper == null)
        {
            response.ResultCode = ResponseCodes.PepperIsnull;
            response.ResultString = "Terminal could not be opened.";
            response.SetLastOperation("GetPepperInstance");
            return response.ResultCode;
        }
        return ResponseCodes.Ok;
    }

    private int SetHeaderAndFooterFile(RequestEnvelope request, ref ResponseEnvelope response)
    {
        response.SetLastOperation("EftHeaderAndFooters");
        UpdateDisplay(response.LastOperation);

        var startWorkshiftRequest = request.StartWorkshiftRequest;

        var configurationFileFolder = Environment.ExpandEnvironmentVariables(startWorkshiftRequest.ConfigurationFileFolder);
        // A relative folder such as ".\headers" is resolved against the directory of the
        // PEPPER_CONFIGFILE variable. If that variable is unset, ExpandEnvironmentVariables leaves
        // "%PEPPER_CONFIGFILE%" as it is and GetDirectoryName returns an empty string, so the
        // application base directory is used instead.
        if (configurationFileFolder.StartsWith("."))
        {
            configurationFileFolder = Path.Combine(
                Path.GetDirectoryName(Environment.ExpandEnvironmentVariables("%PEPPER_CONFIGFILE%")) is { Length: > 0 } configFileFolder
                    ? configFileFolder : AppContext.BaseDirectory, configurationFileFolder);
        }
        if (!Directory.Exists(configurationFileFolder))
        {
            response.ResultCode = ResponseCodes.FolderNotFound;
            response.ResultString = $"{configurationFileFolder} not found.";
            response.Message = $"{configurationFileFolder} not found.";
            return response.ResultCode;
        }
        PepperEnvironment.ManageHeaderFooterFiles(startWorkshiftRequest, configurationFileFolder);
        response.ResultCode = ResponseCodes.Ok;
        return response.ResultCode;
    }

    private int InitializeLibrary(RequestEnvelope request, ref ResponseEnvelope response)
    {
        response.SetLastOperation(nameof(_pepper.EftInitializeLibrary));
        UpdateDisplay(response.LastOperation);

        var startWorkshiftRequest = request.StartWorkshiftRequest;

        response.ResultCode = DoInitializeLibrary(startWorkshiftRequest.PepperConfigInstanceId, startWorkshiftRequest.XmlConfigurationString, startWorkshiftRequest.XmlLicenseString);

        // Only the three listed codes get a text; every other code, Ok included, leaves
        // ResultString empty.
        response.ResultString = response.ResultCode switch
        {
            ResponseCodes.InitializeLibrary.ConfigFileMissing =>
                "A path defined in the CONFIGURATION FILE was not found or could not be accessed",
            ResponseCodes.InitializeLibrary.ConfigFileError =>
                "The CONFIGURATION FILE is missing or cannot be parsed",
            ResponseCodes.NotOk =>
                "A suitable initialization method could not be selected.",
            _ => string.Empty
        };
        return response.ResultCode;
    }

    /// <summary>
    /// Picks the init call from which XML strings are non-empty. No configuration uses the plain
    /// call, and a license on its own is ignored. Configuration alone uses WithConfig, and both
    /// strings use WithConfigAndLicense. The conditions exclude each other, so exactly one call
    /// runs; a null configuration throws and is handled by BeginWorkshift's catch.
    /// </summary>
    private int DoInitializeLibrary(uint pepperInstance, string xmlConfiguration, string xmlLicense)
    {
        var resultCode = 0;
        if (xmlConfiguration.Equals(""))
        {
            var initializeLibraryResult = _pepper.EftInitializeLibrary(new EftInitializeLibraryParam(pepperInstance));
            resultCode = initializeLibraryResult.getResultCode();
            if (resultCode != ResponseCodes.Ok)
            {
                Log.Error($"EftInitializeLibrary failed with code {resultCode}");
            }
        }

        if (!xmlConfiguration.Equals("") && xmlLicense.Equals(""))
        {
            var initializeLibraryWithConfigResult =
                _pepper.EftInitializeLibraryWithConfig(new EftInitializeLibraryWithConfigParam(pepperInstance, xmlConfiguration));
            resultCode = initializeLibraryWithConfigResult.getResultCode();
            if (resultCode != ResponseCodes.Ok)
            {
                Log.Error($"EftInitializeLibraryWithConfig failed with code {resultCode}");
            }
        }

        if (!xmlConfiguration.Equals("") && !xmlLicense.Equals(""))
        {
            var initializeLibraryWithConfigAndLicenseResult =
                _pepper.EftInitializeLibraryWithConfigAndLicense(new EftInitializeLibraryWithConfigAndLicenseParam(pepperInstance, xmlConfiguration, xmlLicense));
            resultCode = initializeLibraryWithConfigAndLicenseResult.getResultCode();
            if (resultCode != ResponseCodes.Ok)
            {
                Log.Error($"EftInitializeLibraryWithConfigAndLicense failed with code {resultCode}");
            }
        }
        return resultCode;
    }

    /// <summary>
    /// Asks Pepper to deliver only output-ticket and display-text events to the shared callback
    /// object; the C# handler is attached separately by RegisterCallbacks.
    /// </summary>
    private int SetRegisterCallback(ref ResponseEnvelope response)
    {
        response.SetLastOperation(nameof(_pepper.EftRegisterCallback));
        UpdateDisplay(response.LastOperation);

        var registerCallback = PepperInstance.Instance.GetPepperCallback();
        var registerCallbackResult = _pepper.EftRegisterCallback(new EftRegisterCallbackParam(registerCallback,
            (uint)PepperEventId.OutputTicketEvent | (uint)PepperEventId.DisplayTextEvent,
            0xffffffff));
        response.ResultCode = registerCallbackResult.getResultCode();
        return response.ResultCode;
    }

    /// <summary>
    /// Stores the most recent parsed receipt for OpenEft; a parse failure stores an empty string so
    /// an earlier receipt is not reported.
    /// </summary>
    protected override void Callback_RaiseOutputTicketEvent(object sender, OutputTicketEventArgs e)
    {
        Log.Information("Callback [OutputTicketEvent]");

        try
        {
            var ticket = new PepperXmlTicket();
            _openReceipt = ticket.ParseXmlData(e.XmlRequest);

            VerboseLog("Callback [OutputTicketEvent] " + _openReceipt);
        }
        catch (Exception exception) //Arbitrary exception to log so we can debug if Pepper changes the XML possibly
        {
            _openReceipt = "";
            Log.Error(exception, $"Caught exception from StartWorkshift while parsing receipt data: {exception}");
        }
    }

    private int CleanupDriver(ref ResponseEnvelope response)
    {
        response.SetLastOperation(nameof(_pepper.EftCleanupDriver));
        UpdateDisplay(response.LastOperation);
        //Pepper's EftCleanupDriver method agregrates the terminal instance behind the scenes
        //If we need to unload and clean up, we must unload the pepper library and dll and re-initialize it
        response.ResultCode = PepperInstance.Instance.UnloadPepper();
        return response.ResultCode;
    }

    private int ConfigDriver(RequestEnvelope request, ref ResponseEnvelope response)
    {
        response.SetLastOperation(nameof(_pepper.EftConfigDriver));
        UpdateDisplay(response.LastOperation);
        response.ResultCode = _pepper.EftConfigDriver(request.StartWorkshiftRequest.ConfigDriver.GetEftConfigDriverParam()).getResultCode();

        //Special message informing callers EOD/Recovery is necessary but marking result as a success
        if (response.ResultCode == ResponseCodes.ConfigDriver.RecoveryRequired)
        {
            response.StartWorkshiftResponse.RecoveryRequired = true;
            response.ResultCode = ResponseCodes.Ok;
        }
        return response.ResultCode;
    }

    /// <summary>
    /// Copies whatever receipt the OutputTicketEvent handler has stored by the time EftOpen
    /// returns, or the empty initial value if none arrived.
    /// </summary>
    private int OpenEft(RequestEnvelope request, ref ResponseEnvelope response)
    {
        response.SetLastOperation(nameof(_pepper.EftOpen));
        UpdateDisplay(response.LastOperation);
        response.ResultCode = _pepper.EftOpen(request.StartWorkshiftRequest.GetEftOpenParam()).getResultCode();
        response.StartWorkshiftResponse.OpenReceipt = _openReceipt;
        return response.ResultCode;
    }

    private void GetEftVersion(ref ResponseEnvelope response)
    {
        var eftVersionResult = _pepper.eftVersion();

        if (eftVersionResult.getResultCode() == ResponseCodes.Ok)
        {
            response.StartWorkshiftResponse.PepperVersion = eftVersionResult.getVersion();
            Log.Information("Version: " + response.StartWorkshiftResponse.PepperVersion);
        }
    }
    /// <summary>
    /// Written only by the OutputTicketEvent handler and not reset between calls on the same
    /// object.
    /// </summary>
    private string _openReceipt = string.Empty;
}
