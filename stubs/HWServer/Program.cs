// Stand-in for the vendor's server (the REST, file and sync host resources JalviRix talks to).
// Written from what JalviRix sends and expects; it listens on 127.0.0.1 only.
using System;
using System.Threading;

namespace HWServer
{
    /// <summary>
    /// 启动：HWServer.exe &lt;port&gt; &lt;dataFolder&gt; [encrypt] [--lock-seconds=N] [--token-minutes=N] [--cdn] [--bucket=NAME] [--ossep=ENDPOINT]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: HWServer.exe <port> <dataFolder> [encrypt] [--lock-seconds=N] [--token-minutes=N] [--cdn] [--bucket=NAME] [--ossep=ENDPOINT]");
                return 1;
            }
            var options = new HWServerOptions { Port = int.Parse(args[0]), DataFolder = args[1] };
            for (int i = 2; i < args.Length; i++)
            {
                string arg = args[i];
                string value = arg.Contains("=") ? arg.Substring(arg.IndexOf('=') + 1) : null;
                if (arg == "encrypt") options.Encrypt = true;
                else if (arg == "--cdn") options.CdnEnabled = true;
                else if (arg.StartsWith("--lock-seconds=")) options.LockSeconds = int.Parse(value);
                else if (arg.StartsWith("--token-minutes=")) options.TokenMinutes = int.Parse(value);
                else if (arg.StartsWith("--bucket=")) options.Bucket = value;
                else if (arg.StartsWith("--ossep=")) options.OssEndpoint = value;
                else
                {
                    Console.Error.WriteLine("unknown argument: " + arg);
                    return 1;
                }
            }
            var server = new HWRestServer(options);
            server.Start();
            Console.WriteLine("HWServer listening on " + server.BaseUrl);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
