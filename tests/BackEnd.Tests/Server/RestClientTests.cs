/*
 * Sends every verb, in both its blocking and async forms, to a local server that keeps one upload
 * lock per file, with and without encryption. Also checks fault responses, a 404 without a fault
 * header, plain requests after encryption is disabled for a host, custom RestRequests, and a port
 * where nothing listens.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using JalviRix;
using JalviRix.bean;
using JalviRix.core.rest;
using JalviRix.core.sync.bean;
using JalviRix.fault;
using RestSharp;
using Xunit;

namespace BackEnd.Tests.Server
{
    /// <summary>HWRestClient against the vendor's server stand-in: every verb, the encryption, faults and the network fault.</summary>
    public class RestClientTests
    {
        private static readonly IHWRestClient Client = HWRestClient.GetInstance();

        /// <summary>
        /// Fills a {name} segment of the route, as in sync/lock/{id}.
        /// </summary>
        private static Placeholder P(string name, string value) => new Placeholder { name = name, value = value };

        /// <summary>
        /// Every request names the same file, so the uid and its hardware code decide who holds the
        /// lock.
        /// </summary>
        private static object Locker(string uid) => new { fileId = "model.rvt", uid = uid, hardwareCode = "hw-" + uid, clientIP = "10.0.0.9" };

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task EveryVerbReachesTheServer(bool encrypt)
        {
            using (var s = new StandIn(encrypt))
            {
                var viaProxy = new NetParam { requestHeaders = new Dictionary<string, string> { ["X-Forwarded-For"] = "192.0.2.7" } };
                // The lock records the X-Forwarded-For value as requestIP, not the clientIP sent
                // in the body.
                var a = Client.ExecutePost4Json<HWSyncFileUploadLockerApplyResult>(s.Host, Locker("a"), "sync/lock", viaProxy);
                Assert.True(a.success);
                Assert.Equal("192.0.2.7", a.lockerInfo.requestIP);
                // While a holds the lock, b is refused by both POST and PUT, and a's own PUT
                // succeeds.
                Assert.False((await Client.ExecutePost4JsonAsync<HWSyncFileUploadLockerApplyResult>(s.Host, Locker("b"), "sync/lock")).success);
                Assert.False(Client.ExecutePut4Json<HWSyncFileUploadLockerApplyResult>(s.Host, Locker("b"), "sync/lock").success);
                Assert.True((await Client.ExecutePut4JsonAsync<HWSyncFileUploadLockerApplyResult>(s.Host, Locker("a"), "sync/lock", new NetParam())).success);
                Assert.Equal("hw-a", Client.ExecuteGet4Json<HWSyncFileUploadLockerApplyResult>(s.Host, "sync/lock/{id}", P("id", "model.rvt")).lockerInfo.hardwareCode);

                const string release = "sync/lock/{id}/{uid}/{hw}";
                // Release needs the holder's uid and hardware code. b's attempt fails, a's
                // succeeds, and afterwards no lock info is returned.
                Assert.False(Client.ExecuteDelete4Json<HWSyncFileUploadLockerApplyResult>(s.Host, release, P("id", "model.rvt"), P("uid", "b"), P("hw", "hw-b")).success);
                Assert.True((await Client.ExecuteDelete4JsonAsync<HWSyncFileUploadLockerApplyResult>(s.Host, release, P("id", "model.rvt"), P("uid", "a"), P("hw", "hw-a"))).success);
                Assert.Null((await Client.ExecuteGet4JsonAsync<HWSyncFileUploadLockerApplyResult>(s.Host, "sync/lock/{id}", P("id", "model.rvt"))).lockerInfo);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ServerFaultIsThrownAsItsName(bool encrypt)
        {
            using (var s = new StandIn(encrypt))
            {
                // An unknown route comes back as a WarnNotice fault whose message names the
                // requested path.
                var ex = Assert.Throws<HWFaultException>(() => Client.ExecuteDelete4Json<HWSyncFileCDNStatus>(s.Host, "sync/nothing/{id}", P("id", "x")));
                Assert.Equal(HWFaultName.WarnNotice, ex.FaultName);
                Assert.Contains("sync/nothing/x", ex.FaultMessage);
                // A 404 without the fault header (a missing file) is an error too, not empty data.
                Assert.Throws<HWFaultException>(() => Client.ExecuteGet4Json<HWSyncFileCDNStatus>(s.Host, "files/{f}", P("f", "none.json")));
            }
        }

        [Fact]
        public void DisabledEncryptionSendsPlainRequests()
        {
            using (var s = new StandIn(encrypt: true))
            {
                // The setting is static, so this host stays listed for the rest of the process.
                // The scheme and slash given here do not affect the match below.
                HWRestClientSetting.DisableRequestEncrypt("http://" + s.Host + "/");
                Assert.True(HWRestClientSetting.IsDisableRequestEncrypt(s.Host));
                // The encrypting server refuses the plain request, and its (encrypted) fault is read through the X-S-* headers.
                var ex = Assert.Throws<HWFaultException>(() => Client.ExecuteGet4Json<HWSyncFileCDNStatus>(s.Host, "sync/cdn/hw1"));
                Assert.Equal(HWFaultName.NoPermission, ex.FaultName);
            }
        }

        [Fact]
        public async Task CustomRequestIsExecuted()
        {
            using (var s = new StandIn())
            {
                Assert.Equal("hw1", Client.Execute<HWSyncFileCDNStatus>(s.Host, new RestRequest("sync/cdn/hw1", Method.GET)).hardwareCode);
                // Drops the cookies kept for this host between the two requests.
                Client.ClearCookieContainer(s.Host);
                Assert.False((await Client.ExecuteAsync<HWSyncFileCDNStatus>(s.Host, new RestRequest("sync/cdn/hw2", Method.GET))).enabled);
            }
        }

        [Fact]
        public void UnreachableServerIsANetworkFault()
        {
            // Binding to port 0 and stopping at once gives a loopback port with nothing listening
            // on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string host = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // With no retries, the single failed connection surfaces as a NetworkError fault.
            var ex = Assert.Throws<HWFaultException>(() => Client.ExecuteGet4Json<HWSyncFileCDNStatus>(host, "sync/cdn/hw1", new NetParam { requestRetryTimes = 0 }));
            Assert.Equal(HWFaultName.NetworkError, ex.FaultName);
        }
    }
}
