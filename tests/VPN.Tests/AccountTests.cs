using System;
using System.Linq;
using System.Threading.Tasks;
using VPN.API;
using VPN.Core;
using Xunit;

namespace VPN.Tests
{
    /// <summary>
    /// Against the account back end's stand-in. AccountManager is built from settings holding
    /// tokens and no cached account: its Account setter needs WPF.
    /// </summary>
    public class AccountTests
    {
        [Fact]
        public async Task RegisterWithTheMailedCodeThenLogInAndReadTheAccount()
        {
            using var api = TestSetup.StartApi(latestBuild: 42);
            Assert.True(await new AccountManager(1, TestSetup.FreshSettings()).SendRegistrationCode("ann@mail.example"));
            Assert.Contains("ann@mail.example", api.Outbox.Single());
            var refused = await APIServer.Register("device", "ann@mail.example", "first-secret", "000000");
            Assert.False(refused.IsSuccess);

            var created = await APIServer.Register("device", "ann@mail.example", "first-secret", api.LastCode());
            Assert.True(created.IsSuccess && created.AuthData.IsValid());

            var login = await APIServer.Login("ann@mail.example", "first-secret");
            Assert.True(login.HasData && login.AuthData.IsValid());
            var data = await APIServer.GetAccountData(login.AuthData.AccessToken);
            Assert.Equal("ann@mail.example", data.Account.Email);
            Assert.Equal(42, data.AppUpdateData.ForBuildsLowerThen);
        }

        [Fact]
        public async Task LoginWithAWrongPasswordIsRefused()
        {
            using var api = TestSetup.StartApi();
            await TestSetup.Register(api, TestSetup.FreshSettings());
            var login = await APIServer.Login("ann@mail.example", "wrong");
            Assert.False(login.HasData);
            Assert.Equal("InvalidCredentials", login.ErrorCode);
            var manager = new AccountManager(1, TestSetup.FreshSettings());
            Assert.False(await manager.Login("ann@mail.example", "wrong"));
            Assert.False(manager.IsAuthenticated);
        }

        [Fact]
        public async Task APasswordResetCodeChangesThePasswordAndSoDoesChangeMyPassword()
        {
            using var api = TestSetup.StartApi();
            var settings = TestSetup.FreshSettings();
            await TestSetup.Register(api, settings);
            var manager = new AccountManager(1, settings);

            Assert.True(await manager.SendPasswordResetCode("ann@mail.example"));
            Assert.False(await manager.ChangePassword("ann@mail.example", "000000", "second-secret"));
            Assert.True(await manager.ChangePassword("ann@mail.example", api.LastCode(), "second-secret"));
            Assert.True((await APIServer.Login("ann@mail.example", "second-secret")).HasData);

            Assert.True(await manager.ChangeMyPassword("third-secret"));
            Assert.False((await APIServer.Login("ann@mail.example", "second-secret")).HasData);
            Assert.True((await APIServer.Login("ann@mail.example", "third-secret")).HasData);
        }

        [Fact]
        public async Task ProxyTokenIsKeptPerDeviceAndRefusedOnceTheTrialIsOver()
        {
            using (var api = TestSetup.StartApi())
            {
                var manager = new AccountManager(1, await SignedIn(api));
                var token = await manager.GetProxyToken("device-1");
                Assert.False(string.IsNullOrEmpty(token));
                Assert.Equal(token, await manager.GetProxyToken("device-1"));
                Assert.NotEqual(token, await manager.GetProxyToken("device-2"));
            }
            using (var expired = TestSetup.StartApi(trialDays: 0))
            {
                var manager = new AccountManager(1, await SignedIn(expired));
                var e = await Assert.ThrowsAsync<ApiException>(() => manager.GetProxyToken("device-1"));
                Assert.Equal("FreeTrialHasExpired", e.ErrorCode);
            }
        }

        [Fact]
        public async Task PurchaseAnswersThePaymentPage()
        {
            using var api = TestSetup.StartApi();
            var manager = new AccountManager(1, await SignedIn(api));
            var payment = await manager.Purchase(PaymentPlan.Yearly, PaymentMethod.Card);
            Assert.True(payment.IsSuccess);
            Assert.StartsWith(api.Url + "pay?plan=Yearly", payment.PaymentUrl);
        }

        [Fact]
        public async Task TheNodeListComesWithItsServers()
        {
            using var api = TestSetup.StartApi();
            var locations = new LocationsManager(new AccountManager(1, await SignedIn(api)));
            var nodes = await locations.GetNodeList();
            var node = nodes.Single(n => n.IDName == "us-nyc");
            Assert.Equal("socks5://nyc.nodes.dalrotia.example:1080", node.BuildProxyUrl());
            Assert.Equal(TimeSpan.FromMilliseconds(95), node.Latency);
        }

        [Fact]
        public void TheUniqueIdentifierIsMadeOnceAndKept()
        {
            var id = new AccountManager(1, TestSetup.FreshSettings()).GenerateOrRecoverUniqueIdentifier();
            Assert.True(Guid.TryParse(id, out _));
            var settings = new SettingsManager();
            Assert.True(settings.LoadSettings());
            Assert.Equal(id, new AccountManager(1, settings).GenerateOrRecoverUniqueIdentifier());
        }

        [Fact]
        public async Task AFailedRequestGivesNullOrFalse()
        {
            APIServer.BaseUrl = $"http://127.0.0.1:{TestSetup.FreePort()}/";
            Assert.Null(await APIServer.Login("ann@mail.example", "first-secret"));
            Assert.False(await APIServer.SendRegistrationCode("ann@mail.example"));
            Assert.Null(await APIServer.GetProxyTokenData("token", "device-1"));
        }

        private static async Task<SettingsManager> SignedIn(Stubs.ApiServerStub api)
        {
            var settings = TestSetup.FreshSettings();
            await TestSetup.Register(api, settings);
            return settings;
        }
    }
}
