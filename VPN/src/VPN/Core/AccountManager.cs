/*
 * Keeps the signed-in state: the access and refresh tokens, the current Account and the app update
 * info. The constructor restores the tokens and the account from SettingsManager.
 * TryToLogIntoAccount, Login and Register fetch account data through APIServer, save it to
 * SettingsManager and start a timer that refreshes the account every 10 seconds on the main
 * thread. The Account and AppUpdateData setters raise their events through
 * VPNApp.InvokeOnMainThread, so handlers run on the main thread. Reset changes only the in-memory
 * tokens and account, and stops the timer.
 */
using System;
using System.Threading.Tasks;
using VPN.API;
using System.Timers;
using Sentry;

namespace VPN.Core
{
    public class AccountManager
    {
        private const int AccountCheckIntervalInMinutes = 1;
        /// <summary>
        /// System.Timers timer, so Elapsed runs on a thread-pool thread, which is why its handler
        /// moves to the main thread. It is wired in the constructor but only started after a login
        /// path succeeds.
        /// </summary>
        private Timer AccountCheckTimer = new Timer();

        public event AccountChanged AccountChanged;
        public event NewVersionAvailable NewVersionAvailable;

        private int AppBuild { get; set; }
        private SettingsManager SettingsManager { get; set; }

        public AuthData AuthData { get; private set; }
        private AppUpdateData appUpdateData;
        public AppUpdateData AppUpdateData { 
            get { 
                return appUpdateData;
            }
            // Raises NewVersionAvailable on every assignment while an update applies, including
            // each periodic refresh, not only when the value changes.
            set { 
                appUpdateData = value;
                if (HasAppUpdate())
                {
                    VPNApp.InvokeOnMainThread(() => { NewVersionAvailable?.Invoke(value); });
                }
            } 
        }
        
        /// <summary>
        /// An update applies only when the running build is strictly lower than the server's
        /// threshold: with AppBuild 120, a threshold of 125 gives true and a threshold of 120 gives
        /// false. Null data gives false.
        /// </summary>
        public bool HasAppUpdate()
        {
            return AppUpdateData != null && AppBuild < AppUpdateData.ForBuildsLowerThen;
        }
        
        private Account account;
        public Account Account {
            get{
                return account;
            }
            // The event fires only when the new value compares unequal with !=, so assigning the
            // same account twice raises it once.
            set{
                if (account != value){
                    account = value;
                    VPNApp.InvokeOnMainThread(() => { AccountChanged?.Invoke(value); });
                }
            }
        }
        /// <summary>
        /// Requires a non-empty access token; the refresh token is not checked here.
        /// </summary>
        public bool IsAuthenticated => AuthData != null && !string.IsNullOrEmpty(AuthData.AccessToken);

        public AccountManager(int appBuild, SettingsManager settingsManager)
        {
            AppBuild = appBuild;
            SettingsManager = settingsManager;

            // 10000 ms, so once monitoring starts the account is refreshed every 10 seconds.
            AccountCheckTimer.Interval = 10 * 1000; // in milliseconds
            AccountCheckTimer.Elapsed += AccountCheckTimer_Elapsed;

            var accessToken = settingsManager.AccessToken;
            var refreshToken = settingsManager.RefreshToken;
            // If either stored token is missing, AuthData and Account stay null and
            // IsAuthenticated is false; the timer is wired but not started.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
            {
                return;
            }

            AuthData = new AuthData
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken
            };
            // The saved account is used before any server check; TryToLogIntoAccount replaces it
            // with fresh data later.
            Account = settingsManager.Account;
        }

        private void AccountCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            VPNApp.InvokeOnMainThread(() => {
                CheckAccountExpiration();
            });
        }

        /// <summary>
        /// Checks the restored tokens by fetching account data. A null result returns false and
        /// leaves the restored state as it was. On success it saves the account, applies the update
        /// info, starts the refresh timer and tags Sentry events with the device identifier and
        /// email.
        /// </summary>
        public async Task<bool> TryToLogIntoAccount()
        {
            if (!IsAuthenticated)
            {
                return false;
            }

            var accountData = await APIServer.GetAccountData(AuthData.AccessToken);
            if (accountData != null)
            {
                SettingsManager.Account = accountData.Account;
                Account = accountData.Account;
                AppUpdateData = accountData.AppUpdateData;
                StartMonitoringAccount();
                
                SentrySdk.ConfigureScope(scope => {
                    scope.User = new Sentry.SentryUser
                    {
                        Id = SettingsManager.UniqueIdentifier,
                        Email = accountData.Account.Email
                    };
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Signs in with two server steps, login and then account data. Any failure returns false
        /// and is reported to Sentry (the first three with the email as user). Nothing is stored on
        /// failure, so an earlier session's AuthData stays in place.
        /// </summary>
        public async Task<bool> Login(string email, string password)
        {
            var loginData = await APIServer.Login(email, password);
            if (loginData == null)
            {
                ExceptionManager.CaptureMessageAsUser(SettingsManager.UniqueIdentifier, email,
                    "Failed to call APIServer.Login (IsNull)",
                    new { email });
                return false;
            }
            if (!loginData.HasData)
            {
                ExceptionManager.CaptureMessageAsUser(SettingsManager.UniqueIdentifier, email, 
                    "Failed to call APIServer.Login (!HasData)", 
                    new { email, loginData });
                return false;
            }

            if (!loginData.AuthData.IsValid())
            {
                ExceptionManager.CaptureMessageAsUser(SettingsManager.UniqueIdentifier, email, 
                    "Failed to call APIServer.Login (!AuthData.IsValid)", 
                    new { email, loginData });
                return false;
            }
            
            var accountData = await APIServer.GetAccountData(loginData.AuthData.AccessToken);
            if (accountData == null)
            {
                ExceptionManager.CaptureMessage("Failed to call APIServer.GetAccountData", 
                    new { email });
                return false;
            }

            // AuthData is assigned before Account, so when the AccountChanged handlers run,
            // IsAuthenticated already reflects the new tokens.
            AuthData = loginData.AuthData;
            SettingsManager.AccessToken = loginData.AuthData.AccessToken;
            SettingsManager.RefreshToken = loginData.AuthData.RefreshToken;
            Account = accountData.Account;
            AppUpdateData = accountData.AppUpdateData;
            SettingsManager.Account = accountData.Account;

            StartMonitoringAccount();
            
            SentrySdk.ConfigureScope(scope => {
                scope.User = new Sentry.SentryUser
                {
                    Id = SettingsManager.UniqueIdentifier,
                    Email = accountData.Account.Email
                };
            });

            return true;
        }

        public async Task<bool> SendRegistrationCode(string email)
        {
            return await APIServer.SendRegistrationCode(email);
        }

        public async Task<bool> SendPasswordResetCode(string email)
        {
            return await APIServer.SendPasswordResetCode(email);
        }

        /// <summary>
        /// Returns the stored identifier. When it is empty, creates a GUID in its 36-character
        /// hyphenated form and stores it, so later calls return the same value.
        /// </summary>
        public string GenerateOrRecoverUniqueIdentifier()
        {
            string uniqueIdentifier = SettingsManager.UniqueIdentifier;
            if (!string.IsNullOrEmpty(uniqueIdentifier))
            {
                return uniqueIdentifier;
            }

            uniqueIdentifier = Guid.NewGuid().ToString();
            SettingsManager.UniqueIdentifier = uniqueIdentifier;
            return uniqueIdentifier;
        }
        
        /// <summary>
        /// Registers with the device identifier, then fetches account data with the new token. Both
        /// responses must report success before the tokens and account are stored and monitoring
        /// starts.
        /// </summary>
        public async Task<bool> Register(string email, string password, string code)
        {
            var createData = await APIServer.Register(
                GenerateOrRecoverUniqueIdentifier(), email, password, code);
            if (createData != null && createData.AuthData != null && createData.IsSuccess)
            {
                var accountData = await APIServer.GetAccountData(createData.AuthData.AccessToken);
                if (accountData != null && accountData.IsSuccess)
                {
                    AuthData = createData.AuthData;
                    SettingsManager.AccessToken = AuthData.AccessToken;
                    SettingsManager.RefreshToken = AuthData.RefreshToken;
                    // Assigns Account first, which raises AccountChanged, and then stores the same
                    // value in settings.
                    SettingsManager.Account = Account = accountData.Account;
                    
                    StartMonitoringAccount();
                    
                    SentrySdk.ConfigureScope(scope => {
                        scope.User = new Sentry.SentryUser
                        {
                            Id = SettingsManager.UniqueIdentifier,
                            Email = accountData.Account.Email
                        };
                    });

                    return true;
                }
            }
            return false;
        }

        public async Task<bool> ChangePassword(string email, string code, string password)
        {
            return await APIServer.ChangePassword(email, code, password);
        }

        /// <summary>
        /// ChangeMyPassword, Purchase and GetProxyToken read AuthData.AccessToken, so they need a
        /// signed-in state; with AuthData null the property access throws NullReferenceException.
        /// </summary>
        public async Task<bool> ChangeMyPassword(string password)
        {
            return await APIServer.ChangeMyPassword(AuthData.AccessToken, password);
        }

        public async Task<PaymentData> Purchase(PaymentPlan plan, PaymentMethod method)
        {
            return await APIServer.Purchase(AuthData.AccessToken, plan, method);
        }
        
        public async Task<string> GetProxyToken(string deviceUid)
        {
            var tokenData = await APIServer.GetProxyTokenData(AuthData.AccessToken, deviceUid);
            // A null response gives a null token instead of an exception.
            return tokenData?.ProxyToken;
        }

        private void StartMonitoringAccount()
        {
            AccountCheckTimer.Enabled = true;
            AccountCheckTimer.Start();
        }

        /// <summary>
        /// Stops a tick from starting a second request while one is still awaiting; it is read and
        /// written only inside the main-thread callback.
        /// </summary>
        private bool IsUpdatingAccount;

        /// <summary>
        /// This is async void, so exceptions cannot reach a caller, and the empty catch keeps them
        /// from escaping. It does nothing when not authenticated; otherwise it replaces the stored
        /// account and update info with fresh server data, and a null response leaves them
        /// unchanged.
        /// </summary>
        private async void CheckAccountExpiration()
        {
            if (IsUpdatingAccount || !IsAuthenticated)
            {
                return;
            }
            IsUpdatingAccount = true;
            try
            {
                var accountData = await APIServer.GetAccountData(AuthData.AccessToken);
                if (accountData != null)
                {
                    SettingsManager.Account = accountData.Account;
                    Account = accountData.Account;
                    AppUpdateData = accountData.AppUpdateData;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsUpdatingAccount = false;
            }
        }

        private void StopMonitoringAccount()
        {
            AccountCheckTimer.Enabled = false;
            AccountCheckTimer.Stop();
        }

        public void Reset()
        {
            // Sets the in-memory tokens and account to null, which raises AccountChanged with
            // null, and stops the refresh timer; SettingsManager values are not touched here.
            AuthData = null;
            Account = null;
            StopMonitoringAccount();
        }
    }
}
