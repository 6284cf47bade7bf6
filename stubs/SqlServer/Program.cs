// Stand-in for SQL Server: the command line.
// mono SqlServerStandIn.exe --data DIR --port N [--instance NAME] --login user:password [--login …]
using System;
using System.Collections.Generic;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string data = null, instance = null;
            int port = 0;
            var logins = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": data = args[i + 1]; break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--instance": instance = args[i + 1]; break;
                    case "--login": logins.Add(args[i + 1]); break;
                    default: data = null; i = args.Length; break;
                }
            }
            if (data == null || args.Length % 2 != 0)
            {
                Console.Error.WriteLine("Stand-in for SQL Server. Usage: mono SqlServerStandIn.exe --data DIR --port N [--instance NAME] --login user:password [--login …]");
                return 2;
            }
            StandInServer started;
            try
            {
                started = StandInServer.Start(data, port, instance, logins.ToArray());
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException || ex is System.Net.Sockets.SocketException || ex is ArgumentException)
            {
                Console.Error.WriteLine("SQL Server stand-in: " + ex.Message);
                return 1;
            }
            using (var server = started)
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port
                    + (instance != null ? " (instance " + instance + ")" : "") + ", databases: " + string.Join(", ", server.Catalog.Databases.Keys));
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
