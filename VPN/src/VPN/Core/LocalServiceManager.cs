using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.ServiceProcess;
using System.Threading.Tasks;
using VPN.API;

namespace VPN.Core
{
    public class LocalServiceManager
    {
        private int DefaultLocalPort { get; set; }
        private string RegistryPath { get; set; }
        private string ServiceName { get; set; }
        private string ServiceFileName { get; set; }

        public LocalServiceManager(string serviceName, string serviceFileName, 
            int defaultLocalPort, string registryPath)
        {
            ServiceName = serviceName;
            ServiceFileName = serviceFileName;
            DefaultLocalPort = defaultLocalPort;
            RegistryPath = registryPath;
        }

        public string BuildApiBaseURL()
        {
            return BuildLocalServiceUrl(DefaultLocalPort, RegistryPath);
        }

        private static string BuildLocalServiceUrl(int defaultLocalPort, string registryPath)
        {
            try
            {
                var myKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\{registryPath}", false);
                if (myKey == null)
                {
                    myKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\WOW6432Node\{registryPath}", false);
                }
                if (myKey != null)
                {
                    try
                    {
                        var port = myKey.GetValue("ServicePort");
                        if (port != null)
                        {
                            var value = (int)port;
                            return $"http://127.0.0.1:{value}";
                        }
                    }
                    finally
                    {
                        // The key is closed both when a port is returned and when the code falls
                        // through to the default.
                        myKey.Close();
                    }
                }
            } catch(Exception ex) {
                Sentry.SentrySdk.CaptureException(ex);
            }

            return $"http://127.0.0.1:{defaultLocalPort}";
        }

        private HttpClient CreateHttpClient()
        {
            // A new client is made for each call, and the caller disposes it. When the 10-second
            // timeout expires, the call throws TaskCanceledException.
            return new HttpClient
            {
                BaseAddress = new Uri(BuildApiBaseURL()),
                DefaultRequestHeaders =
                {
                    Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
                },
                Timeout = TimeSpan.FromSeconds(10)
            };
        }

        /// <summary>
        /// Posts data as JSON and deserializes the reply to T; an empty body or a null
        /// deserialization result gives default(T).
        /// </summary>
        private async Task<T> InvokeLocalServiceMethod<T>(string methodName, object data)
        {
            using var client = CreateHttpClient();
            using var response = await client.PostAsJsonAsync(methodName, data);
            if (response == null)
                return default(T);

            var responseContent = await response.Content.ReadAsStringAsync();

            if (responseContent == null || string.IsNullOrEmpty(responseContent))
                return default(T);

            var value = JsonConvert.DeserializeObject<T>(responseContent);
            if (value is T result)
            { 
                 return result;
            }
            else
            { 
                return default(T);
            }
        }

        /// <summary>
        /// Sends postBody as plain text, or an empty body when it is null, and returns the reply
        /// text whatever the HTTP status. Timeouts and connection errors propagate to the caller.
        /// </summary>
        private async Task<string> InvokeSimpleLocalServiceMethod(string methodName, string postBody = null)
        {
            using var client = CreateHttpClient();
            using HttpResponseMessage response = await client.PostAsync(methodName, new StringContent(postBody ?? string.Empty));
            if (response == null)
                return null;

            return await response.Content.ReadAsStringAsync();
        }

        private async Task<string> InvokeSimpleJsonLocalServiceMethod(string methodName, object data)
        {
            using var client = CreateHttpClient();
            using var response = await client.PostAsJsonAsync(methodName, data);
            if (response == null)
                return null;

            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Returns true whenever a reply came back, without looking at its text. A timeout returns
        /// false without being reported; other exceptions are reported with the node, account and
        /// routing flag and also return false.
        /// </summary>
        public async Task<bool> StartConnection(VpnNode node, Account account, string proxyToken, bool useSmartRouting)
        {
            try
            {
                var result = await InvokeSimpleJsonLocalServiceMethod("enable_proxy", 
                new 
                { 
                    proxy_hostname = node.BuildProxyUrl(), 
                    proxy_username = account.BuildProxyUsername(), 
                    proxy_password = proxyToken, 
                    use_smart_route = useSmartRouting,
                    proxy_email = account.Email
                });
                return result != null;
            } 
            catch(TaskCanceledException){ 
            } 
            catch(Exception ex) {
                ExceptionManager.CaptureExceptionWithExtraData(ex, new
                { 
                    node = node,
                    account = account,
                    useSmartRouting = useSmartRouting
                });
            }
            return false;
        }

        /// <summary>
        /// Always returns true; failures other than timeouts are reported and otherwise ignored.
        /// </summary>
        public async Task<bool> StopConnection()
        {
            try
            {
                await InvokeSimpleLocalServiceMethod("disable_proxy");
            } catch(TaskCanceledException){
            } catch(Exception ex){
                ExceptionManager.CaptureException(ex);
            }
            return true;
        }

        /// <summary>
        /// A reply of "false" gives null, and any other text is parsed as a Unix timestamp.
        /// Exceptions are not caught here; ConnectionManager's poll handles them.
        /// </summary>
        public async Task<DateTime?> GetConnectionStartDate()
        {
            var result = await InvokeSimpleLocalServiceMethod("proxy_stats");
            if (result != null && result != "false")
            {
                return DateHelper.UnixTimeStampToDateTimeFromString(result);
            }
            return null;
        }

        public async Task<bool> IsPortAvailable(int port)
        {
            // The port is sent as plain text, e.g. "1080"; any reply other than exactly "true",
            // including "True", gives false.
            return await InvokeSimpleLocalServiceMethod("isportavailable", port.ToString()) == "true";
        }

        public async Task<bool> SetSocksPorts(int port5, int port4)
        {
            // Both ports are sent as JSON strings, e.g. {"port4":"1081","port5":"1080"}, and only
            // an exact "true" reply counts as success.
            return await InvokeSimpleJsonLocalServiceMethod("setsocksport", new { port4 = port4.ToString(), port5 = port5.ToString() }) == "true";
        }

        /// <summary>
        /// Returns true only when the service exists and is Stopped or Paused. Running or pending
        /// states give false, and reading Status of a missing service throws, which is caught and
        /// also gives false.
        /// </summary>
        public bool CanStartLocalService()
        {
            try
            {
                var sc = new ServiceController(ServiceName);
                if (sc.Status == ServiceControllerStatus.Stopped ||
                    sc.Status == ServiceControllerStatus.Paused)
                {
                    return true;
                }
            }
            catch (Exception) 
            {
                // Service not exists
            }
            return false;
        }

        public bool IsLocalServiceInstalled()
        {
            try
            {
                // Lists all installed services and compares names exactly.
                return ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);
            }
            catch (Exception) 
            {
                // Service not exists
            }
            return false;
        }

        public bool IsLocalServiceFileExists()
        {
            return AppUtil.IsLocalAppFileExists(ServiceFileName);
        }

        /// <summary>
        /// Starts the service only from Stopped or Paused; other states are left alone, and errors
        /// are reported to Sentry.
        /// </summary>
        public static void StartLocalService(string serviceName)
        {
            try
            {
                var sc = new ServiceController(serviceName);
                switch (sc.Status)
                {
                    case ServiceControllerStatus.Stopped:
                    case ServiceControllerStatus.Paused:
                        sc.Start();
                        break;
                }
            }
            catch(Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        public static bool InstallLocalService(string serviceFileName)
        {
            // Runs the service file through AppUtil with the argument "install" and returns
            // AppUtil's result.
            return AppUtil.ExecuteLocalAppFileInHiddenWindow(serviceFileName, "install", true);
        }

        /// <summary>
        /// The DnsCrypt methods repeat the local-service checks for the fixed service name
        /// dnscrypt-proxy and its executable in the dnscrypt folder.
        /// </summary>
        public bool CanStartDnsCryptService()
        {
            try
            {
                var sc = new ServiceController("dnscrypt-proxy");
                if (sc.Status == ServiceControllerStatus.Stopped ||
                    sc.Status == ServiceControllerStatus.Paused)
                {
                    return true;
                }
            }
            catch (Exception) {}
            return false;
        }

        public bool IsDnsCryptServiceInstalled()
        {
            try {
                return ServiceController.GetServices().Any(s => s.ServiceName == "dnscrypt-proxy");
            } catch (Exception) {}
            return false;
        }

        public static void StartDnsCryptService()
        {
            try
            {
                var sc = new ServiceController("dnscrypt-proxy");
                switch (sc.Status)
                {
                    case ServiceControllerStatus.Stopped:
                    case ServiceControllerStatus.Paused:
                        sc.Start();
                        break;
                }
            }
            catch(Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        public static bool InstallDnsCryptService()
        {
            return AppUtil.ExecuteLocalAppFileInHiddenWindow("dnscrypt\\dnscrypt-proxy.exe", "-service install", true);
        }

        public bool IsDnsCryptFileExists()
        {
            return AppUtil.IsLocalAppFileExists(@"dnscrypt\dnscrypt-proxy.exe");
        }
    }
}
