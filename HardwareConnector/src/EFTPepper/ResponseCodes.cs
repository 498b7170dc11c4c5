/*
 * Groups EFTPepper integer result codes by operation in nested static classes, with shared codes
 * at the top level. Ok is 10 in every group that defines it, NotOk is -10 wherever it appears, and
 * StateMachineError is -50 wherever it appears, so a value can be compared against either the
 * group or the shared constant.
 */
namespace HardwareConnector.EFTPepper
{
    internal static class ResponseCodes
    {
        internal static class ConfigDriver
        {
            public const int Ok = 10;
            public const int RecoveryRequired = 20;
        }

        /// <summary>
        /// EftTrx defines its own NoResultCode with the same value 0.
        /// </summary>
        internal const int NoResultCode = 0;

        internal static class EftClose
        {
            public const int Ok = 10;
            public const int StateMachineError = -50;
        }

        internal static class EftEndOfDay
        {
            public const int Ok = 10;
        }

        internal static class EftOpen
        {
            public const int Ok = 10;
            public const int NotOk = -10;
            public const int MissingParameterError = -20;
            public const int ParameterValidationError = -30;
            public const int StateMachineError = -50;
            public const int CommunicationError = -60;
            public const int CommunicationErrorNoEft = -61;
            public const int TimeoutError = -80;
        }

        internal static class EftTrx
        {
            public const int NoResultCode = 0;
            public const int Ok = 10;
            public const int NotOk = -10;
            /// <summary>
            /// UncertainResult and UncertainResultNegative share magnitude 15 with opposite signs.
            /// </summary>
            public const int UncertainResult = 15;
            public const int UncertainResultNegative = -15;
            public const int RecoveryOk = 30;
        }

        internal static class InitializeLibrary
        {
            public const int Ok = 10;
            public const int ConfigFileMissing = -43;
            public const int ConfigFileError = -48;
        }

        internal const int Ok = 10;
        internal const int NotOk = -10;

        internal static class RegisterCallback
        {
            public const int Ok = 10;
            public const int NotOk = -10;
            public const int StateMachineError = -50;
        }

        internal const int StateMachineError = -50;

        /// <summary>
        /// The codes from here lie between 950 and 999 in magnitude, away from the driver codes
        /// above; TimeoutSuccess and Timeout share 995 with opposite signs.
        /// </summary>
        internal const int PepperIsOpen = 992;
        internal const int PepperIsNotOpen = -993;
        internal const int FailedWithException = -994;
        internal const int TimeoutSuccess = 995;
        internal const int Timeout = -995;
        internal const int UserCancel = -996;
        internal const int Busy = -998;
        internal const int PepperIsnull = -999;
        /// <summary>
        /// The folder, download and install failures occupy -950 to -959.
        /// </summary>
        internal const int FolderDeleteNotConfirmed = -950;
        internal const int FolderDeleteFailed = -951;
        internal const int ResourceDownloadFailed = -952;
        internal const int FolderNotFound = -953;
        internal const int PepperInstallFail = -959;

        /// <summary>
        /// How many times a recovery transaction is sent before its last result is kept.
        /// </summary>
        internal const int RecoverTransactionRetryAttempts = 3;
    }
}
