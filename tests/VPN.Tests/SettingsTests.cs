/*
 * Each test writes through one SettingsManager and reads the file back with a new one via
 * LoadSettings. They check a full round trip, a failed load from a corrupted file followed by
 * recovery through ResetSettings, and that Reset clears only the login data. The tests share the
 * file at TestSetup.SettingsFile.
 */
using System.IO;
using VPN.API;
using VPN.Core;
using Xunit;

namespace VPN.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void EachSetValueIsReadBackByANewManager()
        {
            var settings = TestSetup.FreshSettings();
            // No save call follows, so the read-back below relies on each setter writing the file.
            settings.AccessToken = "access";
            settings.RefreshToken = "refresh";
            settings.Account = new Account { Id = 7, Email = "ann@mail.example" };
            settings.UniqueIdentifier = "device";
            settings.SelectedNode = new VpnNode { Id = "nl-ams", Host = "ams.example", Port = 443, Protocol = "https", LatencyDisplay = "24ms" };
            settings.IsGlobalRoutingEnabled = true;
            settings.LanguageCode = "de-DE";
            settings.LocalSOCKS5Port = 1080;
            settings.LocalSOCKS4Port = 1081;

            var read = new SettingsManager();
            Assert.True(read.LoadSettings());
            Assert.Equal(("access", "refresh", "device", "de-DE"), (read.AccessToken, read.RefreshToken, read.UniqueIdentifier, read.LanguageCode));
            // Account Id 7 comes back as proxy username "7".
            Assert.Equal("7", read.Account.BuildProxyUsername());
            Assert.Equal("https://ams.example:443", read.SelectedNode.BuildProxyUrl());
            // LatencyDisplay "24ms" is read back as a Latency of 24 ms.
            Assert.Equal(24, read.SelectedNode.Latency.TotalMilliseconds);
            Assert.True(read.IsGlobalRoutingEnabled);
            Assert.Equal((1080, 1081), (read.LocalSOCKS5Port, read.LocalSOCKS4Port));
        }

        [Fact]
        public void AnUnreadableFileFailsToLoadUntilResetSettingsWritesTheDefaults()
        {
            // Gives the file a non-default value first, so the later null shows the defaults
            // really replaced it.
            TestSetup.FreshSettings().LanguageCode = "de-DE";
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(TestSetup.SettingsFile, "{ \"LanguageCode\": ");
            var settings = new SettingsManager();
            // A bad file makes LoadSettings return false rather than throw.
            Assert.False(settings.LoadSettings());

            // Called on the manager whose load failed; it rewrites the file with defaults, so
            // LanguageCode reads back null, not "de-DE".
            settings.ResetSettings();
            var read = new SettingsManager();
            Assert.True(read.LoadSettings());
            Assert.Null(read.LanguageCode);
        }

        [Fact]
        public void ResetOnLogoutClearsTheTokensAndAccountAndKeepsTheRest()
        {
            var settings = TestSetup.FreshSettings();
            settings.AccessToken = "access";
            settings.RefreshToken = "refresh";
            settings.Account = new Account { Id = 7 };
            settings.UniqueIdentifier = "device";
            // Reset, unlike ResetSettings, keeps values such as UniqueIdentifier.
            settings.Reset();

            var read = new SettingsManager();
            Assert.True(read.LoadSettings());
            Assert.Null(read.AccessToken);
            Assert.Null(read.RefreshToken);
            Assert.Null(read.Account);
            Assert.Equal("device", read.UniqueIdentifier);
        }
    }
}
