/*
 * Tests INI reading and writing through IniTool and Win32Utils. It also tests how HWPathUtility
 * picks server domains from config\ServerInfo.ini, or from a per-product default when that file is
 * absent. The domain tests write the INI under a TempDir or under the real config folder of the
 * root path. The second test restores that folder in finally, and the class shares the Registry
 * collection because the root path is cached in a static.
 */
using System.IO;
using BackEnd.Tests.TorleTorTests;
using TorleTor;
using TorleTor.PathTool;
using Xunit;
using Ini = TorleTor.IniTool.IniTool;

namespace BackEnd.Tests.TorleTorWin
{
    /// <summary>INI files through kernel32's profile calls (the win32 stand-in under Mono). HWPathUtility's root path is a static cache.</summary>
    [Collection("Registry")]
    public class IniAndServerTests
    {
        [Fact]
        public void IniValuesAreWrittenReplacedAndReadBack()
        {
            using (var dir = new TempDir())
            {
                string file = Path.Combine(dir.Path, "a.ini");
                // Reading a key from a file not yet created gives an empty string.
                Assert.Equal("", Ini.GetPrivateProfileString("S", "K", file));
                // Both write calls return non-zero on success. The later write to S/K replaces one
                // with three.
                Assert.NotEqual(0L, Ini.WritePrivateProfileString("S", "K", "one", file));
                Assert.NotEqual(0L, Win32Utils.WritePrivateProfileString("T", "K", " two ", file));
                Ini.WritePrivateProfileString("S", "K", "three", file);
                Ini.WritePrivateProfileString("U", "Long", new string('v', 300), file);

                Assert.Equal("three", Ini.GetPrivateProfileString("S", "K", file));
                // Win32Utils takes the file first and returns two without the spaces written
                // around it.
                Assert.Equal("two", Win32Utils.GetPrivateProfileString(file, "T", "K"));
                Assert.Equal("", Ini.GetPrivateProfileString("S", "missing", file));
                Assert.Equal("", Win32Utils.GetPrivateProfileString(file, "missing", "K"));
                Assert.Equal("", Win32Utils.GetPrivateProfileString(Path.Combine(dir.Path, "none.ini"), "S", "K"));
                // Values are cut to 254 characters on read, so the 300-character value comes back
                // shortened.
                Assert.Equal(new string('v', 254), Ini.GetPrivateProfileString("U", "Long", file));
            }
        }

        [Theory]
        [InlineData(1, "client.familylib.example")]
        [InlineData(6, "common.bimserver.example")]
        [InlineData(3, "https://client.modeling.example")]
        public void ServerDomainComesFromServerInfoIniOrTheProductDefault(int productId, string fallback)
        {
            using (var dir = new TempDir())
            {
                // With no ServerInfo.ini the product id picks a default: 1 and 6 give host names
                // and 3 a full https URL. Once the file exists, its ServerDomain wins for every
                // product.
                Assert.Equal(fallback, HWPathUtility.GetServerDomainAddress(dir.Path, productId));
                dir.File(Path.Combine("config", "ServerInfo.ini"), "[ServerInfo]\r\nServerDomain=http://127.0.0.1:1\r\nCommonServerDomain=http://127.0.0.1:2\r\n");
                Assert.Equal("http://127.0.0.1:1", HWPathUtility.GetServerDomainAddress(dir.Path, productId));
            }
        }

        [Fact]
        public void ServerDomainOfTheAddInRootComesFromItsConfig()
        {
            // The INI path is in the real root's config folder. hadConfig records whether that
            // folder existed, so the finally block removes only what the test created.
            string ini = HWPathUtility.GetConfigServerInfoInI();
            bool hadConfig = Directory.Exists(Path.GetDirectoryName(ini));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ini));
                // An empty ServerDomain falls back to the common default, for both the server and
                // the common domain lookups.
                File.WriteAllText(ini, "[ServerInfo]\r\nServerDomain=\r\n");
                Assert.Equal("common.bimserver.example", HWPathUtility.GetServerDomainAddress());
                Assert.Equal("common.bimserver.example", HWPathUtility.GetCommonServerDomainAddress());
                Assert.Equal("common.bimserver.example", HWPathUtility.GetCommonServerDomainAddress(HWPathUtility.GetRootPath()));
                // With both keys set, ServerDomain feeds GetServerDomainAddress and
                // CommonServerDomain feeds both common lookups.
                File.WriteAllText(ini, "[ServerInfo]\r\nServerDomain=http://127.0.0.1:1\r\nCommonServerDomain=http://127.0.0.1:2\r\n");
                Assert.Equal("http://127.0.0.1:1", HWPathUtility.GetServerDomainAddress());
                Assert.Equal("http://127.0.0.1:2", HWPathUtility.GetCommonServerDomainAddress());
                Assert.Equal("http://127.0.0.1:2", HWPathUtility.GetCommonServerDomainAddress(HWPathUtility.GetRootPath()));
            }
            finally
            {
                File.Delete(ini);
                if (!hadConfig)
                {
                    Directory.Delete(Path.GetDirectoryName(ini));
                }
            }
        }
    }
}
