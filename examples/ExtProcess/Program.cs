using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using TelriLin.Contracts.ExtProcess;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;

namespace ExtProcessExample
{
    /// <summary>
    /// The caller's code that ExtProcess.exe runs in the child process: the primes below "limit".
    /// </summary>
    public class PrimeRunner : IExtProcessRunner
    {
        public object RunFromExtProcess(Dictionary<string, object> inputParams)
        {
            var limit = Convert.ToInt32(inputParams["limit"]);
            var primes = Enumerable.Range(2, Math.Max(0, limit - 2))
                .Where(n => Enumerable.Range(2, (int)Math.Sqrt(n) - 1).All(d => n % d != 0));
            return $"primes below {limit}: {string.Join(" ", primes)} (computed by process {Process.GetCurrentProcess().Id})";
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            var extProcess = new TelriLin.ExtProcessWrapper.ExtProcess(new MspLogT<MspLogTypeExtProcess>());
            var output = extProcess.RunExtProc<string>(typeof(PrimeRunner),
                new Dictionary<string, object> { ["limit"] = args.Length > 0 ? int.Parse(args[0]) : 50 },
                new ExtProcessContext(CancellationToken.None, TimeSpan.FromMinutes(1), System.IO.Path.GetTempPath()));

            Console.WriteLine($"this process: {Process.GetCurrentProcess().Id}");
            Console.WriteLine($"result: {output.Result}");
            Console.WriteLine(output.Result == ExtProcessResult.Success ? output.Data : output.Exception?.ToString());
            return output.Result == ExtProcessResult.Success ? 0 : 1;
        }
    }
}
