// Stands in for FlexiiTerm, the payment terminal's host program, on its side of the exchange
// folder: it takes the transaction from belob.txt (the till's serialised State), writes status,
// card, prompts, receipt and result or error as plain text files, one at a time, each once the
// till has taken the one before, and takes the till's answers from confirmres.txt. slet.txt
// cancels the running transaction.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace FlexiiTerm
{
    public static class Terminal
    {
        /// <summary>
        /// An amount above this is declined.
        /// </summary>
        public const decimal DeclineAbove = 5000m;

        // The values of the till's CardholderVerificationMethod.ForcedSignature and
        // TransactionType.ForcedOffline, as the State carries them.
        const int ForcedSignature = 1;
        const int ForcedOffline = 2;

        class CancelledException : Exception { }

        /// <summary>
        /// Plays one transaction after another until the token is cancelled.
        /// </summary>
        public static async Task RunAsync(string folder, CancellationToken token)
        {
            try
            {
                while (true)
                {
                    var text = Take(folder, "belob.txt");
                    if (text == null)
                    {
                        await Task.Delay(50, token);
                        continue;
                    }
                    try
                    {
                        await Transaction(folder, text, token);
                    }
                    catch (CancelledException)
                    {
                        Console.WriteLine("Cancelled by the till");
                        await Put(folder, "fejl.txt", "Cancelled", token, false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        static async Task Transaction(string folder, string text, CancellationToken token)
        {
            var state = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(text)));
            var amount = state["Amount"].GetValue<decimal>();
            var registerNo = (string)state["RegisterNo"] ?? "";
            var receiptNo = (string)state["ReceiptNo"] ?? "";
            var captured = amount + state["Tips"].GetValue<decimal>() + state["Surcharge"].GetValue<decimal>();
            Console.WriteLine($"Transaction {registerNo} | {receiptNo}, amount {Format(amount)}");

            // The first 12 digits of a card number made from the register and receipt numbers.
            var digits = new StringBuilder("4571");
            foreach (var c in registerNo + receiptNo)
                if (char.IsDigit(c))
                    digits.Append(c);
            var pan = digits.ToString().PadRight(12, '0').Substring(0, 12);

            await Put(folder, "status.txt", $"Amount {Format(amount)}: insert card", token);
            await Put(folder, "card.txt", pan, token);
            await Put(folder, "status.txt", "Card read, authorising", token);

            if (amount > DeclineAbove)
            {
                await Put(folder, "fejl.txt", $"Declined: amount {Format(amount)} is above {Format(DeclineAbove)}", token);
                return;
            }

            string approvalCode = null;
            if (state["TransactionType"].GetValue<int>() == ForcedOffline)
            {
                await Put(folder, "voiceapproval.txt", $"Call for approval of {Format(amount)}", token);
                var answer = await Answer(folder, token);
                if (!answer.StartsWith("Input "))
                {
                    await Put(folder, "fejl.txt", $"Declined: voice approval {answer}", token);
                    return;
                }
                approvalCode = answer.Substring("Input ".Length);
            }

            if (state["VerificationMethod"].GetValue<int>() == ForcedSignature)
            {
                await Put(folder, "confirm.txt", $"Is the signature for {Format(captured)} valid?", token);
                if (await Answer(folder, token) != "1")
                {
                    await Put(folder, "fejl.txt", "Declined: signature refused", token);
                    return;
                }
            }

            await Put(folder, "besked.txt", "Approved", token);
            var receipt = new StringBuilder();
            receipt.AppendLine($"Register {registerNo}  Receipt {receiptNo}");
            receipt.AppendLine($"Card {pan}XXXX");
            receipt.AppendLine($"Amount {Format(captured)}");
            if (approvalCode != null)
                receipt.AppendLine($"Approval code {approvalCode}");
            receipt.Append("Approved");
            await Put(folder, "dankort.txt", receipt.ToString(), token);

            state["CapturedAmount"] = captured;
            state["CardPan"] = pan;
            await Put(folder, "result.txt", Convert.ToBase64String(Encoding.UTF8.GetBytes(state.ToJsonString())), token);
        }

        static string Format(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Writes the file and waits until the till has taken it.
        /// </summary>
        static async Task Put(string folder, string name, string text, CancellationToken token, bool cancellable = true)
        {
            Console.WriteLine($"{name}: {text}");
            var path = Path.Combine(folder, name);
            File.WriteAllText(path + ".tmp", text);
            File.Move(path + ".tmp", path, true);
            while (File.Exists(path))
            {
                if (cancellable)
                    CheckCancel(folder);
                await Task.Delay(50, token);
            }
        }

        /// <summary>
        /// Waits for the till's answer to the prompt just taken.
        /// </summary>
        static async Task<string> Answer(string folder, CancellationToken token)
        {
            while (true)
            {
                CheckCancel(folder);
                var answer = Take(folder, "confirmres.txt");
                if (answer != null)
                {
                    Console.WriteLine($"confirmres.txt: {answer}");
                    return answer;
                }
                await Task.Delay(50, token);
            }
        }

        static void CheckCancel(string folder)
        {
            if (Take(folder, "slet.txt") != null)
                throw new CancelledException();
        }

        static string Take(string folder, string name)
        {
            var path = Path.Combine(folder, name);
            if (!File.Exists(path))
                return null;
            try
            {
                var text = File.ReadAllText(path);
                File.Delete(path);
                return text.Trim();
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
