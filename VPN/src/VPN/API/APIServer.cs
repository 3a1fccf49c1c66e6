using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using VPN.Core;

namespace VPN.API
{
    /// <summary>
    /// JSON client of the account back end. Every call is a POST to BaseUrl + path. A request that
    /// fails gives null (or false); a refusal gives a response whose IsSuccess is false.
    /// </summary>
    public class APIServer
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static string BaseUrl { get; set; }

        private static async Task<T> Post<T>(string path, object data, string accessToken = null) where T : class
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(BaseUrl), path))
                {
                    Content = new ObjectContent<object>(data ?? new { }, new JsonMediaTypeFormatter())
                };
                if (accessToken != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                var response = await Client.SendAsync(request);
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
            catch (Exception e)
            {
                ExceptionManager.CaptureExceptionWithExtraData(e, new { path });
                return null;
            }
        }

        private static async Task<bool> PostForSuccess(string path, object data, string accessToken = null)
        {
            var response = await Post<ApiResponse>(path, data, accessToken);
            return response != null && response.IsSuccess;
        }

        public static Task<AuthResponse> Login(string email, string password)
        {
            return Post<AuthResponse>("auth/login", new { email, password });
        }

        public static Task<AuthResponse> Register(string uniqueId, string email, string password, string code)
        {
            return Post<AuthResponse>("auth/register", new { unique_id = uniqueId, email, password, code });
        }

        public static Task<bool> SendRegistrationCode(string email)
        {
            return PostForSuccess("auth/registration-code", new { email });
        }

        public static Task<bool> SendPasswordResetCode(string email)
        {
            return PostForSuccess("auth/password-reset-code", new { email });
        }

        public static Task<bool> ChangePassword(string email, string code, string password)
        {
            return PostForSuccess("auth/change-password", new { email, code, password });
        }

        public static Task<bool> ChangeMyPassword(string accessToken, string password)
        {
            return PostForSuccess("account/change-password", new { password }, accessToken);
        }

        public static Task<AccountDataResponse> GetAccountData(string accessToken)
        {
            return Post<AccountDataResponse>("account", null, accessToken);
        }

        /// <summary>
        /// Throws ApiException with the server's error code when the server refuses the token.
        /// </summary>
        public static async Task<ProxyTokenResponse> GetProxyTokenData(string accessToken, string deviceUid)
        {
            var response = await Post<ProxyTokenResponse>("account/proxy-token", new { device_uid = deviceUid }, accessToken);
            if (response != null && !response.IsSuccess)
            {
                throw new ApiException(response.ErrorCode, response.Message);
            }
            return response;
        }

        public static async Task<IList<VpnNode>> GetNodeList(string accessToken)
        {
            return (await Post<NodeListResponse>("nodes", null, accessToken))?.Nodes;
        }

        public static Task<PaymentData> Purchase(string accessToken, PaymentPlan plan, PaymentMethod method)
        {
            return Post<PaymentData>("account/purchase", new { plan = plan.ToString(), method = method.ToString() }, accessToken);
        }
    }
}
