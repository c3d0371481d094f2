// Stand-in for the vendor's server (the REST, file and sync host resources JalviRix talks to).
// Written from what JalviRix sends and expects; it listens on 127.0.0.1 only.
using System;
using System.Threading;

namespace HWServer
{
    /// <summary>
    /// 启动：HWServer.exe &lt;port&gt; &lt;dataFolder&gt; [encrypt]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: HWServer.exe <port> <dataFolder> [encrypt]");
                return 1;
            }
            var options = new HWServerOptions { Port = int.Parse(args[0]), DataFolder = args[1] };
            for (int i = 2; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "encrypt") options.Encrypt = true;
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
