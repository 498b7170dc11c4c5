/*
 * Gathers the fixed file names used under EFTNetsFlexiiterm into one internal static class of
 * string constants, one per purpose.
 */
namespace HardwareConnector.EFTNetsFlexiiterm
{
    internal static class FileNames
    {
        public const string Message = "besked.txt";
        public const string Status = "status.txt";
        public const string Confirm = "confirm.txt";
        public const string Card = "card.txt";
        public const string Receipt = "dankort.txt";
        public const string CancelAll = "slet.txt";
        public const string Error = "fejl.txt";
        public const string Result = "result.txt";
        /// <summary>
        /// Same value as Card, so both names refer to one file and changing either alone splits
        /// them.
        /// </summary>
        public const string ReadCard = "card.txt";
        public const string Amount = "belob.txt";
        public const string PartAmount = "setPartOfAmount.txt";
        public const string ConfirmResult = "confirmres.txt";
        public const string GiftVoucher = "msc.txt";
        public const string Applications = "applications.txt";
        public const string VoiceApproval = "voiceapproval.txt";
        public const string Barcode = "ppbarcode.txt";
        public const string RequestTicket = "getticket.txt";
        public const string AdminFunction = "admin.txt";
    }
}
