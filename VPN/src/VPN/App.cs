using System;
using System.Windows;
using Sentry;
using VPN.API;
using VPN.Core;

namespace VPN
{
    /// <summary>
    /// The start. Run with one of the commands that AppUtil.ExecuteAppCommandWithAdminRights
    /// launches elevated, it runs that command and exits; otherwise it runs the app.
    /// </summary>
    public class App : Application
    {
        private const string BrandName = "Dalrotia VPN";
        private const string AppVersion = "1.0.0";
        private const int AppBuild = 1;
        private const string ServiceName = "DalrotiaVPNService";
        private const string ServiceFileName = "DalrotiaVPNService.exe";
        private const int DefaultLocalServicePort = 48015;
        private const string LocalServiceDiscoveryRegistryPath = @"Dalrotia\VPN";
        private const string TermsOfServiceUrl = "https://dalrotia.example/terms";
        private const string PrivacyPolicyUrl = "https://dalrotia.example/privacy";
        // VPN_API_URL overrides it.
        private const string ApiUrl = "https://api.dalrotia.example/";

        [STAThread]
        public static void Main(string[] args)
        {
            // No SENTRY_DSN: reporting is off.
            using (SentrySdk.Init(o => o.Dsn = Environment.GetEnvironmentVariable("SENTRY_DSN") ?? string.Empty))
            {
                switch (args.Length > 0 ? args[0] : null)
                {
                    case "start-service": LocalServiceManager.StartLocalService(ServiceName); break;
                    case "install-service": LocalServiceManager.InstallLocalService(ServiceFileName); break;
                    case "start-dnscrypt": LocalServiceManager.StartDnsCryptService(); break;
                    case "install-dnscrypt": LocalServiceManager.InstallDnsCryptService(); break;
                    default: new App().Run(); break;
                }
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            APIServer.BaseUrl = Environment.GetEnvironmentVariable("VPN_API_URL") ?? ApiUrl;
            VPNApp.Start(BrandName, AppVersion, AppBuild, ServiceName, ServiceFileName,
                DefaultLocalServicePort, LocalServiceDiscoveryRegistryPath, TermsOfServiceUrl, PrivacyPolicyUrl);
            // No managers: the settings were unreadable and the app is shutting down.
            if (VPNApp.AccountManager == null) { return; }

            MainWindow = new Window { Title = BrandName, Width = 400, Height = 600 };
            MainWindow.Show();
            _ = VPNApp.AccountManager.TryToLogIntoAccount();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            VPNApp.Stop();
            base.OnExit(e);
        }
    }
}
