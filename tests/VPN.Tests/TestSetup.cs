using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Stubs;
using VPN.API;
using VPN.Core;

// The tests share the settings file and APIServer's base URL.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VPN.Tests
{
    public static class TestSetup
    {
        [ModuleInitializer]
        internal static void PointAppDataAtTempFolder()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Path.Combine(Path.GetTempPath(), "vpn-tests-" + Guid.NewGuid().ToString("N")));
        }

        public static string SettingsFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrotiaVPN", "settings.json");

        public static SettingsManager FreshSettings()
        {
            var settings = new SettingsManager();
            settings.ResetSettings();
            return settings;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The account back end's stand-in, with APIServer pointed at it.
        /// </summary>
        public static ApiServerStub StartApi(int latestBuild = 2, double trialDays = 7)
        {
            var api = new ApiServerStub($"http://127.0.0.1:{FreePort()}/", latestBuild, TimeSpan.FromDays(trialDays));
            api.Start();
            APIServer.BaseUrl = api.Url;
            return api;
        }

        public static string LastCode(this ApiServerStub api)
        {
            return api.Outbox.Last().Split(' ').Last();
        }

        /// <summary>
        /// Registers an account with the code from the outbox and stores its tokens in the
        /// settings, as a earlier session of the app leaves them.
        /// </summary>
        public static async Task<AuthResponse> Register(ApiServerStub api, SettingsManager settings,
            string email = "ann@mail.example", string password = "first-secret")
        {
            Xunit.Assert.True(await APIServer.SendRegistrationCode(email));
            var created = await APIServer.Register(Guid.NewGuid().ToString(), email, password, api.LastCode());
            settings.AccessToken = created.AuthData.AccessToken;
            settings.RefreshToken = created.AuthData.RefreshToken;
            return created;
        }
    }
}
