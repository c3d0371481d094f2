/*
 * Checks process-wide settings. These are HWFileSyncGlobalSetting's two roots and its two limits,
 * and HWRestClientSetting's list of domains whose requests are not encrypted.
 */
using System;
using System.IO;
using JalviRix;
using Xunit;

namespace BackEnd.Tests.JalviRix
{
    public class SettingTests
    {
        [Fact]
        public void SyncRootsAreSetOnceToExistingFoldersAndLimitsHaveMinimums()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jalvirix-root-" + Guid.NewGuid().ToString("N"));
            // A folder that does not exist yet, or an empty config root, throws. A refused set
            // does not use up the single set that is allowed.
            Assert.ThrowsAny<Exception>(() => HWFileSyncGlobalSetting.SyncRoot = dir);
            Assert.ThrowsAny<Exception>(() => HWFileSyncGlobalSetting.LocalFileConfigRoot = "");
            Directory.CreateDirectory(dir);
            try
            {
                // Surrounding spaces are trimmed, and the getter returns dir without them.
                HWFileSyncGlobalSetting.SyncRoot = " " + dir + " ";
                HWFileSyncGlobalSetting.LocalFileConfigRoot = dir;
                Assert.Equal(dir, HWFileSyncGlobalSetting.SyncRoot);
                Assert.Equal(dir, HWFileSyncGlobalSetting.LocalFileConfigRoot);
                Assert.ThrowsAny<Exception>(() => HWFileSyncGlobalSetting.SyncRoot = dir);
                Assert.ThrowsAny<Exception>(() => HWFileSyncGlobalSetting.LocalFileConfigRoot = dir);
            }
            finally
            {
                Directory.Delete(dir);
            }

            // Values under a floor read back as the floor: 5000 becomes 20000, and 0 retries
            // becomes 3.
            HWFileSyncGlobalSetting.ConnectionTimeout = 5000;
            HWFileSyncGlobalSetting.MaxErrorRetry = 0;
            Assert.Equal(20000, HWFileSyncGlobalSetting.ConnectionTimeout);
            Assert.Equal(3, HWFileSyncGlobalSetting.MaxErrorRetry);
        }

        [Theory]
        [InlineData("http://enc-off.test:8080", "enc-off.test:8080")]
        [InlineData("enc-off2.test", "http://ENC-OFF2.test/")]
        public void DisablingRequestEncryptIgnoresTheProtocolButOneDomainKeepsOne(string disabled, string asked)
        {
            // The domain is matched without its scheme, letter case or trailing slash. A longer
            // host ending in the disabled name does not match, and an https address throws.
            Assert.False(HWRestClientSetting.IsDisableRequestEncrypt(asked));
            HWRestClientSetting.DisableRequestEncrypt(disabled);
            Assert.True(HWRestClientSetting.IsDisableRequestEncrypt(asked));
            Assert.False(HWRestClientSetting.IsDisableRequestEncrypt("other." + disabled.Replace("http://", "")));
            Assert.ThrowsAny<Exception>(() => HWRestClientSetting.IsDisableRequestEncrypt("https://" + asked.Replace("http://", "")));
        }
    }
}
