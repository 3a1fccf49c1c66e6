using Newtonsoft.Json;

namespace VPN.API
{
    public class AuthData
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(RefreshToken);
        }
    }

    public class Account
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        /// <summary>
        /// The proxy knows the account by its id; the proxy token is the password.
        /// </summary>
        public string BuildProxyUsername()
        {
            return Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class AppUpdateData
    {
        [JsonProperty("for_builds_lower_then")]
        public int ForBuildsLowerThen { get; set; }
    }

    public enum PaymentPlan
    {
        Monthly,
        Yearly
    }

    public enum PaymentMethod
    {
        Card,
        PayPal
    }

    /// <summary>
    /// Every answer of the account back end. A refusal has IsSuccess false and an error code.
    /// </summary>
    public class ApiResponse
    {
        [JsonProperty("success")]
        public bool IsSuccess { get; set; }

        [JsonProperty("error_code")]
        public string ErrorCode { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class AuthResponse : ApiResponse
    {
        [JsonProperty("auth")]
        public AuthData AuthData { get; set; }

        public bool HasData => IsSuccess && AuthData != null;
    }

    public class AccountDataResponse : ApiResponse
    {
        [JsonProperty("account")]
        public Account Account { get; set; }

        [JsonProperty("app_update")]
        public AppUpdateData AppUpdateData { get; set; }
    }

    public class ProxyTokenResponse : ApiResponse
    {
        [JsonProperty("proxy_token")]
        public string ProxyToken { get; set; }
    }

    public class NodeListResponse : ApiResponse
    {
        [JsonProperty("nodes")]
        public System.Collections.Generic.List<VpnNode> Nodes { get; set; }
    }

    /// <summary>
    /// The page that takes the payment, to be opened with VPNApp.OpenWebPageUrl.
    /// </summary>
    public class PaymentData : ApiResponse
    {
        [JsonProperty("payment_url")]
        public string PaymentUrl { get; set; }
    }
}
