// Stand-in for Tally's XML port: the console entry point. Written from this project's own requests, not from Tally's code.
// Usage: TallyStandIn.exe --port 9000 --company "Demo Traders" [--company "Other Co"]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;

namespace TallyStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 9000;
            var companies = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                bool hasValue = i + 1 < args.Length;
                if (arg == "--port" && hasValue && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out port) && port > 0 && port < 65536) i++;
                else if (arg == "--company" && hasValue && !string.IsNullOrWhiteSpace(args[i + 1])) companies.Add(args[++i].Trim());
                else
                {
                    Console.Error.WriteLine("Usage: TallyStandIn.exe --port 9000 --company \"Demo Traders\" [--company \"Other Co\"]");
                    return 2;
                }
            }
            var server = new TallyStandInServer(port, companies.ToArray());
            try { server.Start(); }
            catch (HttpListenerException exception)
            {
                Console.Error.WriteLine("The Tally stand-in could not listen on port " + port + ": " + exception.Message);
                return 1;
            }
            Console.WriteLine("Tally stand-in listening on http://127.0.0.1:" + port + "/ with companies: " + (companies.Count == 0 ? "(none)" : string.Join(", ", companies.ToArray())));
            // Runs until the process is killed; a closed standard input does not stop it.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
