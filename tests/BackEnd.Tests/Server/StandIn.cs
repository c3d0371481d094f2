using System;
using System.Collections.Generic;
using BackEnd.Tests.TorleTorTests;
using HWServer;

namespace BackEnd.Tests.Server
{
    /// <summary>The vendor's server stand-in on a free loopback port, with its data folder under the temp path.</summary>
    internal sealed class StandIn : IDisposable
    {
        public TempDir Data { get; } = new TempDir();
        public HWRestServer Server { get; }

        public StandIn(bool encrypt = false)
        {
            Server = new HWRestServer(new HWServerOptions { Port = 0, DataFolder = Data.Path, Encrypt = encrypt });
            Server.Start();
        }

        /// <summary>The server's domain as the REST client takes it: 127.0.0.1:port.</summary>
        public string Host => "127.0.0.1:" + Server.Port;

        public void Dispose()
        {
            Server.Stop();
            Data.Dispose();
        }
    }

    /// <summary>Keeps what each progress report said, synchronously.</summary>
    internal sealed class Reports<T, TValue> : IProgress<T>
    {
        private readonly Func<T, TValue> pick;
        public List<TValue> Values { get; } = new List<TValue>();

        public Reports(Func<T, TValue> pick)
        {
            this.pick = pick;
        }

        public void Report(T value)
        {
            lock (Values) Values.Add(pick(value));
        }
    }
}
