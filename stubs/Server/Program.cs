// Stand-in of the biofeedback server (the host program the client connects to), not the real one.
// Usage: Server [--port N] [--data DIR]; it runs until Enter (in a terminal), Ctrl+C or SIGTERM.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace BiofeedbackServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 20204;
            string data = "server-data";
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port":
                        if (++i >= args.Length || !int.TryParse(args[i], out port) || port < 0 || port > 65535)
                            return Usage("--port needs a number from 0 to 65535");
                        break;
                    case "--data":
                        if (++i >= args.Length)
                            return Usage("--data needs a folder");
                        data = args[i];
                        break;
                    case "--help":
                    case "-h":
                        Usage(null);
                        return 0;
                    default:
                        return Usage("unknown option " + args[i]);
                }
            }

            using (var server = new BiofeedbackServer(port, data, Console.Out))
            {
                server.Start();
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
                if (!Console.IsInputRedirected)
                    new Thread(() => { Console.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }

        static int Usage(string error)
        {
            if (error != null)
                Console.Error.WriteLine(error);
            Console.WriteLine("Biofeedback server stand-in (not the real server).");
            Console.WriteLine("Usage: Server [--port N] [--data DIR]");
            Console.WriteLine("  --port N    TCP port on 127.0.0.1 (default 20204, the client's)");
            Console.WriteLine("  --data DIR  data folder: users, sessions, workshops, working directory (default ./server-data)");
            Console.WriteLine("  --help      this text");
            Console.WriteLine("Stops on Enter (when run in a terminal) or Ctrl+C.");
            return error == null ? 0 : 2;
        }
    }
}
