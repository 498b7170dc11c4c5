/*
 * Keeps one process-wide holder for the Pepper library object and its callback. It loads the
 * object on first request from a directory that must contain the Pepper config file, and tears it
 * down again on unload. Before the library object is built, the code page and the config file path
 * are put into process environment variables, and existing values are overwritten only when
 * forced. Unloading asks the library for its machine state, closes it if it is open, then cleans
 * up the driver. State queries go through EftUtility and are decoded by PepperMachineState.
 */
using PepperAssembly;
using Serilog;
using System;
using System.IO;

namespace HardwareConnector.EFTPepper
{
    public class PepperInstance
    {
        private static PepperInstance _pepperInstance;
        private PepperCallback _pepperCallback;
        private Pepper _pepper;

        // We need only one instance of this class
        private PepperInstance() { }

        public static PepperInstance Instance
        {
            get
            {
                return _pepperInstance ??= new PepperInstance();
            }
        }

        // Set session level environment variables
        static bool SetEnvironmentVariable(string variableName, string value, EnvironmentVariableTarget target)
        {
            // Any exception from the setter is swallowed and reported only through the false
            // result.
            try
            {
                // Will not fail if access denied is thrown or other exceptions
                Environment.SetEnvironmentVariable(variableName, value, target);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static void CheckSetVariable(string variableName, string value, bool forceUpdate)
        {
            string variableValue;

            // An empty value means there is nothing to set, so an existing variable is left as it
            // is.
            if (value.Equals("")) return;

            variableValue = Environment.GetEnvironmentVariable(variableName) ?? "";
            // Writes when the variable is missing or empty, or when it differs and forceUpdate is
            // true; e.g. current "A", value "B" and forceUpdate false keep "A".
            if (variableValue.Equals("") || (!variableValue.Equals(value) & forceUpdate))
            {
                // Process target, so the change affects only this process and the child processes
                // it starts afterwards.
                SetEnvironmentVariable(variableName, value, EnvironmentVariableTarget.Process);
                variableValue = Environment.GetEnvironmentVariable(variableName) ?? "";
            }
        }

        // Create or get the PEPPER instance
        public Pepper GetPepperInstance(string dllPath, string pepperEncoding)
        {
            // No force update for exiting environment variables
            return GetPepperInstance(dllPath, pepperEncoding, false);
        }

        public Pepper GetPepperInstance(string dllPath, string pepperEncoding, bool forceUpdateEnvVariable)
        {

            // Only the first successful call builds the object, and later calls return it and
            // ignore their arguments. If the config file is missing, _pepper stays null, null is
            // returned, and the next call tries again.
            if (_pepper == null)
            {
                try
                {
                    // Search on the parameter pepperDllLocation and environment variables 
                    dllPath = Environment.ExpandEnvironmentVariables(dllPath);
                    // The config file must be existent 
                    if (System.IO.File.Exists(Path.Combine(dllPath, PepperEnvironment.PepperConfigFileName)))
                    {
                        // Both variables are set before the Pepper constructor runs; the config
                        // variable holds the full path of the file that was just checked.
                        CheckSetVariable(PepperEnvironment.PepperCodepageVar, pepperEncoding, forceUpdateEnvVariable);
                        CheckSetVariable(PepperEnvironment.PepperConfigFileVar, Path.Combine(dllPath, PepperEnvironment.PepperConfigFileName), forceUpdateEnvVariable);

                        // Initialize PEPPER object and define callback
                        _pepper = new Pepper(dllPath);
                        _pepperCallback = new PepperCallback();
                    }
                }
                catch (Exception ex)
                {
                    // A failed construction leaves both fields null so that a later call starts
                    // over, and the exception is rethrown to the caller.
                    _pepper = null;
                    _pepperCallback = null;
                    Log.Error(ex, "Pepper DLL general error creating pepper instance.");
                    throw;
                }

            }
            return _pepper;
        }

        public Pepper GetPepperInstance()
        {
            return _pepper;
        }

        public PepperCallback GetPepperCallback()
        {
            return _pepperCallback;
        }

        /// <summary>
        /// Returns eftTrue when unloading finishes, or the driver's own code when cleanup reports
        /// anything else. In that case the early return skips the null assignment at the end, so
        /// the instance stays loaded.
        /// </summary>
        public int UnloadPepper()
        {
            // Return Pepper result code
            if (_pepper != null)
            {
                try
                {
                    // If the pepper machine state is "Open", call EftClose
                    var state = GetPepperState();
                    // Both open states are closed first, so that the next state check can find a
                    // closed state.
                    if (state == PepperMachineState.Open || state == PepperMachineState.OpenOrRecoveryNeeded)
                    {
                        _pepper.EftClose();
                    }

                    // Now the state will hopeufuly be Closed
                    state = GetPepperState();
                    // Cleanup runs only from the closed states or PowerUp. Any other state, such
                    // as NotInitialized after a failed state query, skips it, and the object is
                    // just dropped.
                    if (state == PepperMachineState.Closed || state == PepperMachineState.ClosedOrRecoveryNeeded || state == PepperMachineState.PowerUp)
                    {
                        var eftResult = _pepper.EftCleanupDriver();
                        if (!eftResult.getResultCode().Equals((int)EftResult.ResultCode.eftTrue))
                        {
                            return eftResult.getResultCode();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If a state query, the close or the cleanup throws, one last cleanup is tried
                    // and its failure is only logged, so unloading itself does not throw.
                    Log.Warning("Checking Pepper machine state during unload failed. " + ex.Message);
                    // Here want to force drop pepper
                    try
                    {
                        _pepper.EftCleanupDriver();
                    }
                    catch (Exception ex2)
                    {
                        Log.Warning("CleanupDriver failed during unload. " + ex2.Message);
                    }
                    _pepper = null;
                }

            }
            // Anyway, set to null
            _pepper = null;

            return (int)EftResult.ResultCode.eftTrue;
        }

        public int GetPepperState()
        {
            if (_pepper == null)
            {
                return PepperMachineState.NotInitialized;
            }

            // Asks the library for its machine state through the utility call. A failed call
            // reports NotInitialized rather than an error code, and a successful one yields XML
            // that PepperMachineState decodes.
            var eftUtilityParam = new EftUtilityParam((byte)PepperOpCodes.PepperMachineState);
            var eftUtilityResult = _pepper.EftUtility(eftUtilityParam);
            if (!eftUtilityResult.getResultCode().Equals((int)EftResult.ResultCode.eftTrue))
            {
                return PepperMachineState.NotInitialized;
            }

            var stateMachine = eftUtilityResult.getXmlAdditionalParameters();

            var checkState = new PepperMachineState();
            return checkState.GetPepperState(stateMachine);
        }
    }
}
