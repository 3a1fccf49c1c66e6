// Stand-in for the account back end that VPN.API.APIServer calls, kept in memory. Mail is not
// sent: codes go to Outbox and are printed. Billing stand-in: a purchase answers a payment page
// on this stub, which takes no payment, so every account stays unpaid.
// Start: dotnet run --project stubs/ApiServer -- [url] [latest build] [free trial days]
//        (defaults http://127.0.0.1:5080/ 1 7); the node list is nodes.json beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Stubs
{
    public class ApiServerStub : StubHost
    {
        private class User
        {
            public long Id;
            public string Email;
            public string Password;
            public string UniqueId;
            public DateTime Created;
            public Dictionary<string, string> ProxyTokens = new Dictionary<string, string>();
        }

        private readonly Dictionary<string, User> accounts = new Dictionary<string, User>();
        private readonly Dictionary<string, User> sessions = new Dictionary<string, User>();
        private readonly Dictionary<string, string> registrationCodes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> resetCodes = new Dictionary<string, string>();
        private readonly int latestBuild;
        private readonly TimeSpan freeTrial;

        /// <summary>
        /// The mails that a real back end would send, as "to: text".
        /// </summary>
        public List<string> Outbox { get; } = new List<string>();

        public ApiServerStub(string url, int latestBuild, TimeSpan freeTrial) : base(url)
        {
            this.latestBuild = latestBuild;
            this.freeTrial = freeTrial;
        }

        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            var build = args.Length > 1 ? int.Parse(args[1]) : 1;
            var trialDays = args.Length > 2 ? double.Parse(args[2]) : 7;
            using (var stub = new ApiServerStub(url, build, TimeSpan.FromDays(trialDays)))
            {
                stub.Start();
                Console.WriteLine($"Account back end stand-in listening on {stub.Url}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        protected override string Handle(string path, HttpListenerRequest request, string body)
        {
            if (path == "pay")
            {
                return $"This stand-in takes no payment ({request.Url.Query}); the account stays unpaid.";
            }
            var data = string.IsNullOrEmpty(body) ? new JsonObject() : JsonNode.Parse(body);
            var email = (string)data["email"];
            var token = request.Headers["Authorization"]?.Replace("Bearer ", string.Empty);
            sessions.TryGetValue(token ?? string.Empty, out User user);
            accounts.TryGetValue(email ?? string.Empty, out User owner);

            switch (path)
            {
                case "auth/registration-code":
                    if (owner != null) { return Refuse("EmailAlreadyRegistered"); }
                    registrationCodes[email] = Mail(email, "registration code");
                    return Answer(new { });
                case "auth/register":
                    if (owner != null) { return Refuse("EmailAlreadyRegistered"); }
                    if (!Take(registrationCodes, email, (string)data["code"])) { return Refuse("InvalidCode"); }
                    owner = new User
                    {
                        Id = accounts.Count + 1,
                        Email = email,
                        Password = (string)data["password"],
                        UniqueId = (string)data["unique_id"],
                        Created = DateTime.UtcNow
                    };
                    accounts[email] = owner;
                    return SignIn(owner);
                case "auth/login":
                    if (owner == null || owner.Password != (string)data["password"]) { return Refuse("InvalidCredentials"); }
                    return SignIn(owner);
                case "auth/password-reset-code":
                    if (owner == null) { return Refuse("UnknownEmail"); }
                    resetCodes[email] = Mail(email, "password reset code");
                    return Answer(new { });
                case "auth/change-password":
                    if (owner == null || !Take(resetCodes, email, (string)data["code"])) { return Refuse("InvalidCode"); }
                    owner.Password = (string)data["password"];
                    return Answer(new { });
            }

            if (user == null) { return Refuse("Unauthorized"); }
            switch (path)
            {
                case "account":
                    return Answer(new
                    {
                        account = new { id = user.Id, email = user.Email },
                        app_update = new { for_builds_lower_then = latestBuild }
                    });
                case "account/change-password":
                    user.Password = (string)data["password"];
                    return Answer(new { });
                case "account/proxy-token":
                    if (DateTime.UtcNow >= user.Created + freeTrial) { return Refuse("FreeTrialHasExpired", "The free trial has expired."); }
                    var device = (string)data["device_uid"];
                    if (!user.ProxyTokens.TryGetValue(device, out string proxyToken))
                    {
                        user.ProxyTokens[device] = proxyToken = NewToken();
                    }
                    return Answer(new { proxy_token = proxyToken });
                case "nodes":
                    var nodes = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "nodes.json")));
                    return Answer(new { nodes });
                case "account/purchase":
                    return Answer(new { payment_url = $"{Url}pay?plan={data["plan"]}&method={data["method"]}" });
            }
            return null;
        }

        private string SignIn(User user)
        {
            var accessToken = NewToken();
            sessions[accessToken] = user;
            return Answer(new { auth = new { access_token = accessToken, refresh_token = NewToken() } });
        }

        private string Mail(string email, string what)
        {
            var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            Outbox.Add($"{email}: your {what} is {code}");
            Console.WriteLine(Outbox.Last());
            return code;
        }

        /// <summary>
        /// A code is good once, for the address it was sent to.
        /// </summary>
        private static bool Take(Dictionary<string, string> codes, string email, string code)
        {
            if (email == null || !codes.TryGetValue(email, out string sent) || sent != code) { return false; }
            codes.Remove(email);
            return true;
        }

        private static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        }

        private static string Answer(object data)
        {
            var answer = JsonSerializer.SerializeToNode(data).AsObject();
            answer["success"] = true;
            return answer.ToJsonString();
        }

        private static string Refuse(string errorCode, string message = null)
        {
            return JsonSerializer.Serialize(new { success = false, error_code = errorCode, message });
        }
    }
}
