// Stands in for FlexiiTerm, the payment terminal's host program: started on the exchange folder,
// it plays the terminal's side of each transaction the till writes there until it is stopped.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FlexiiTerm
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: FlexiiTerm <exchange folder>");
                return 1;
            }

            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Cancel(); };
            Console.WriteLine($"FlexiiTerm stand-in watching {args[0]}; amounts above {Terminal.DeclineAbove:0.00} are declined");
            await Terminal.RunAsync(args[0], stop.Token);
            return 0;
        }
    }
}
