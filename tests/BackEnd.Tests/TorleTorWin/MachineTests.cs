/*
 * Checks how TorleTor answers questions about the machine: the connection state compared with the
 * network interfaces, the hardware code hash on made-up machine folders, the DPI setup that reads
 * the system release, and the FIPS registry switch. HardwareCodeOf and the DPI test steer the WMI
 * queries by setting WMI_STANDIN_ROOT to a TempDir that Machine builds. They always clear that
 * variable in finally, so other tests see the real machine again. The class changes the registry
 * and environment variables, so it joins the Registry collection, which xUnit never runs in
 * parallel with the rest of that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using BackEnd.Tests.TorleTorTests;
using Microsoft.Win32;
using TorleTor;
using TorleTor.CommonUtil;
using TorleTor.Internet;
using Xunit;

namespace BackEnd.Tests.TorleTorWin
{
    /// <summary>
    /// Jobs that ask Windows about the machine: wininet, WMI (the System.Management stand-in, pointed
    /// at a made-up machine through WMI_STANDIN_ROOT) and the FIPS registry value.
    /// </summary>
    [Collection("Registry")]
    public class MachineTests
    {
        [Fact]
        public void ConnectionStateFollowsTheNetworkInterfaces()
        {
            // The expected state counts only non-loopback interfaces that are up, so a machine
            // with nothing but loopback should report no connection.
            bool lanUp = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up);
            Assert.Equal(lanUp, InternetConnect.IsInternetConnected());
            // Loopback always answers a ping, so one reachable address is enough for true.
            Assert.True(InternetConnect.IsInternetConnect_ByPingURLs(new[] { "127.0.0.1" }.ToList()));
            // An empty list has nothing to reach and must give false rather than throw.
            Assert.False(InternetConnect.IsInternetConnect_ByPingURLs(new string[0].ToList()));
        }

        [Fact]
        public void HardwareCodeIsAStableHashOfTheMachinesAnswers()
        {
            string code = HardwareCodeOf(null);
            // The code must be exactly 32 uppercase hex digits.
            Assert.Matches("^[0-9A-F]{32}$", code);
            // A second call without clearing the cache must return the same value that was just
            // computed.
            Assert.Equal(code, HWHardwareCodeUtil.getHardwareCode());
            using (var a = Machine("CPU A"))
            using (var b = Machine("CPU B"))
            {
                Assert.Equal(HardwareCodeOf(a.Path), HardwareCodeOf(a.Path));
                // The two machines differ only in the cpuinfo model name, so the hash must take
                // the processor into account.
                Assert.NotEqual(HardwareCodeOf(a.Path), HardwareCodeOf(b.Path));
            }
            // Recomputes on the real machine so that later callers of getHardwareCode don't get
            // the code of a deleted temp machine.
            HardwareCodeOf(null);
            Assert.Equal(Environment.MachineName, HWHardwareCodeUtil.getComputerName());
            IPAddress ip;
            Assert.True(IPAddress.TryParse(HWHardwareCodeUtil.getIP(), out ip));
        }

        [Fact]
        public void DpiAwarenessAsksWmiForTheSystemVersion()
        {
            using (var machine = Machine("CPU A"))
            {
                Environment.SetEnvironmentVariable("WMI_STANDIN_ROOT", machine.Path);
                try
                {
                    // The first call runs with no osrelease file in the machine folder, and the
                    // second runs after one is written. The test has no asserts, so it passes as
                    // long as neither path throws.
                    Win32Utils.SetProcessDpiAwareness();
                    // Windows 10 goes on to Shcore.dll (the win32 stand-in here).
                    machine.File(Path.Combine("proc", "sys", "kernel", "osrelease"), "10.0.19045\n");
                    Win32Utils.SetProcessDpiAwareness();
                }
                finally
                {
                    Environment.SetEnvironmentVariable("WMI_STANDIN_ROOT", null);
                }
            }
        }

        [Fact]
        public void FipsPolicyIsSwitchedOff()
        {
            const string path = @"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy";
            // Tries the prefixes of the five-part path from shortest to longest and keeps the
            // first one that doesn't exist. For example, if Lsa exists but FipsAlgorithmPolicy
            // doesn't, created is the full path. It is null when every part is already there.
            string created = Enumerable.Range(1, 5).Select(n => string.Join(@"\", path.Split('\\').Take(n)))
                .FirstOrDefault(p => Registry.LocalMachine.OpenSubKey(p) == null);
            try
            {
                // Called before the key is set, so it must cope with whatever state the machine is
                // in.
                HWHardwareCodeUtil.DisableFips();
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
                {
                    key.SetValue("Enabled", 1, RegistryValueKind.DWord);
                }
                HWHardwareCodeUtil.DisableFips();
                // The value is read back as a boxed int, so it must equal 0 as a DWord.
                Assert.Equal(0, Registry.LocalMachine.OpenSubKey(path).GetValue("Enabled"));
            }
            finally
            {
                if (created != null)
                {
                    // Deletes only the part of the path this test created. With false, a missing
                    // key doesn't throw.
                    Registry.LocalMachine.DeleteSubKeyTree(created, false);
                }
            }
        }

        /// <summary>A made-up machine for the WMI stand-in: one processor and a Debian system.</summary>
        private static TempDir Machine(string cpu)
        {
            var dir = new TempDir();
            // One processor entry. The model name is the only text that changes between machines.
            dir.File(Path.Combine("proc", "cpuinfo"), "processor\t: 0\nvendor_id\t: Vendor\nmodel name\t: " + cpu + "\n\n");
            dir.File(Path.Combine("etc", "os-release"), "PRETTY_NAME=\"Debian GNU/Linux 12 (bookworm)\"\n");
            return dir;
        }

        /// <summary>The hardware code computed afresh, as in a new process, on the given machine (null: this one).</summary>
        private static string HardwareCodeOf(string machineRoot)
        {
            foreach (string field in new[] { "_hardCode", "_hardInfo" })
            {
                // Setting both private static fields to null makes the next call compute again, so
                // different machine roots give different answers instead of a value kept from
                // earlier.
                typeof(HWHardwareCodeUtil).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            Environment.SetEnvironmentVariable("WMI_STANDIN_ROOT", machineRoot);
            try
            {
                return HWHardwareCodeUtil.getHardwareCode();
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_STANDIN_ROOT", null);
            }
        }
    }
}
