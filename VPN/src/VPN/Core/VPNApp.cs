/*
 * Static application core for the VPN GUI. Start loads settings, builds the settings, account,
 * locations and connection managers that the other members read through static properties, applies
 * the saved language and tags Sentry reports with the user. StartConnection and StopConnection are
 * fire-and-forget async methods guarded by the shared IsConnecting flag. Starting refreshes the
 * selected node against the latest node list, fetches a proxy token and retries while the user
 * agrees to start or install local services through an elevated relaunch of the app. The remaining
 * members show dialogs, open URLs and run work on the UI dispatcher.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VPN.API;
using VPN.Localization;
using VPN.Resources;
using VPN.UI;
using Sentry;

namespace VPN.Core;

public delegate void AccountChanged(Account account);
public delegate void DateChanged(DateTime? date);
public delegate void NewVersionAvailable(AppUpdateData data);
public delegate void NodeSelected(VpnNode node);
public delegate void StateChanged(ConnectionState state);

public enum ConnectionState
{
    Disconnected,
    Connected
}

public class VPNApp
{
    public static SettingsManager SettingsManager { get; private set; }
    public static AccountManager AccountManager { get; private set; }
    public static LocationsManager LocationsManager { get; private set; }
    public static ConnectionManager ConnectionManager { get; private set; }

    public static CultureInfo DefaultCultureInfo { get; private set; }
    public static CultureInfo DefaultUICultureInfo { get; private set; }

    /// <summary>
    /// True while a start or stop is in progress; both operations return immediately while it is
    /// set, so repeated clicks cannot overlap them.
    /// </summary>
    public static bool IsConnecting { get; private set; }
    /// <summary>
    /// Null-checked because AccountManager stays null when Start exits early over unreadable
    /// settings.
    /// </summary>
    public static bool IsAuthenticated => AccountManager != null && AccountManager.IsAuthenticated;

    public static string TermsOfServiceUrl { get; private set; }
    public static string PrivacyPolicyUrl { get; private set; }
    private static string BrandName { get; set; }


    /// <summary>
    /// Captures the thread's cultures before any language is applied, so SelectLanguage can restore
    /// them when given an empty code.
    /// </summary>
    static VPNApp()
    {
        DefaultCultureInfo = Thread.CurrentThread.CurrentCulture;
        DefaultUICultureInfo = Thread.CurrentThread.CurrentUICulture;
    }

    /// <summary>
    /// Every "&lt;BrandName&gt;" placeholder in str is replaced with the name passed to Start.
    /// </summary>
    public static string PrepareBrandedString(string str)
    {
        return str.Replace("<BrandName>", BrandName);
    }

    public static void Start(
    	string brandName, 
    	string appVersion,
    	int appBuild,
    	string serviceName,
    	string serviceFileName,
    	int defaultLocalServicePort,
    	string localServiceDiscoveryRegistryPath,
    	string termsOfServiceUrl,
    	string privacyPolicyUrl)
    {
        BrandName = brandName;
    	TermsOfServiceUrl = termsOfServiceUrl;
    	PrivacyPolicyUrl = privacyPolicyUrl;

        SettingsManager = new SettingsManager();
        if (!SettingsManager.LoadSettings())
        {
            // Yes resets the settings and launches a fresh instance of this executable; either
            // answer then shuts this instance down without creating the managers, which is why
            // Stop and IsAuthenticated tolerate null managers.
            var answer = System.Windows.MessageBox.Show(
                PrepareBrandedString(Strings.AppSettingsCorruptedErrorDialogText),
                Strings.AppSettingsCorruptedErrorDialogTitle,
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Error);
            if (answer == System.Windows.MessageBoxResult.Yes)
            {
                SettingsManager.ResetSettings();
                System.Diagnostics.Process.Start(Environment.ProcessPath);
            }
            System.Windows.Application.Current.Shutdown();
            return;
        }

        // Order matters: the locations manager takes the account manager, and the account and
        // connection managers both take the loaded settings.
        AccountManager = new AccountManager(appBuild, SettingsManager);
        LocationsManager = new LocationsManager(AccountManager);
        ConnectionManager = new ConnectionManager(SettingsManager,
        	serviceName, serviceFileName, defaultLocalServicePort, localServiceDiscoveryRegistryPath);

        var code = SettingsManager.LanguageCode;
        if (!string.IsNullOrEmpty(code))
        {
            SelectLanguage(code);
        }

        // The Sentry user is always keyed by the settings' unique identifier; the email is added
        // only when an authenticated account is present.
        if (AccountManager.IsAuthenticated && AccountManager.Account != null)
        {
            SentrySdk.ConfigureScope(scope => {
                scope.User = new SentryUser
                {
                    Id = SettingsManager.UniqueIdentifier,
                    Email = AccountManager.Account.Email
                };
            });
        }
        else
        {
            SentrySdk.ConfigureScope(scope => {
                scope.User = new SentryUser
                {
                    Id = SettingsManager.UniqueIdentifier
                };
            });
        }

        SentrySdk.CaptureMessage("Starting GUI (" + appVersion + ")", SentryLevel.Info);
    }

    public static void Stop()
    {
        // The null-conditional call covers the early-shutdown path where no ConnectionManager was
        // created.
        ConnectionManager?.StopConnection();
    }

    /// <summary>
    /// An empty or null code restores the captured defaults and is still saved, so the next Start
    /// skips language selection. An unknown code makes the CultureInfo constructor throw, which is
    /// caught before the saved code changes.
    /// </summary>
    public static void SelectLanguage(string languageCode)
    {
        try
        {
            if (string.IsNullOrEmpty(languageCode))
            {
                if (DefaultCultureInfo != null) {
                    Thread.CurrentThread.CurrentCulture = DefaultCultureInfo;
                }
                if (DefaultUICultureInfo != null) {
                    Thread.CurrentThread.CurrentUICulture = DefaultUICultureInfo;
                }
            }
            else
            {
                var ci = new CultureInfo(languageCode);
                if (ci != null)
                {
                    Thread.CurrentThread.CurrentCulture = ci;
                    Thread.CurrentThread.CurrentUICulture = ci;
                }
            }
            SettingsManager.LanguageCode = languageCode;
            LocalizationManager.UpdateValues();
        }
        catch (Exception e)
        {
            ExceptionManager.CaptureException(e);
        }
    }

    public static async void StartConnection()
    {
        // Does nothing if an operation is already running or the manager is not in the
        // disconnected state.
        if (IsConnecting || !ConnectionManager.IsDisconnected) { return; }

        IsConnecting = true;
        try
        {
            // True means an elevated start or install of DnsCrypt was launched; the 3-second wait
            // gives it time before connecting.
            if (ValidateDnsCryptServiceIsOkAndDelay())
            {
                await Task.Delay(3000);
            }

            // The node list may have changed since the server was chosen; UpdateSelectedNode
            // clears the selection when its IDName is no longer listed.
            await UpdateSelectedNode();
            var selectedNode = ConnectionManager.SelectedNode;
            if (selectedNode == null)
            {
                ExceptionManager.CaptureMessage("Selected server node is not available anymore", null);
                ShowErrorDialog(Strings.MainScreenSelectedNodeNotAvailable);
                return;
            }

            var proxyToken = await AccountManager.GetProxyToken(SettingsManager.UniqueIdentifier);
            // Makes up to three attempts. After a failure the loop continues only if the user
            // accepted an elevated start or install of the local service, then waits 3 s. Example:
            // attempt 1 fails, the user starts the service, attempt 2 succeeds and breaks; if the
            // user cancels instead, the loop ends after attempt 1.
            for (int maxRetryCount = 3; maxRetryCount > 0; maxRetryCount--)
            {
                var isConnected = await ConnectionManager.StartConnection(selectedNode, AccountManager.Account, proxyToken, !SettingsManager.IsGlobalRoutingEnabled);
                if (isConnected == true) { break; }
                if (!ValidateLocalServiceIsOkAndRetryAfterDelay()) { break; }
                await Task.Delay(3000);
            }
        }
        catch (ApiException e)
        {
            // An expired free trial gets its own localized message and is not reported to
            // ExceptionManager; other API errors are reported and shown with their message.
            if (e.ErrorCode == "FreeTrialHasExpired")
            {
                ShowErrorDialog(Strings.MainScreenFreeTrialHasExpiredText);
            }
            else
            {
                ExceptionManager.CaptureException(e);
                ShowErrorDialog(e.Message);
            }
        }
        catch (Exception e)
        {
            ExceptionManager.CaptureException(e);
            ShowErrorDialog(e.Message);
        }
        finally { IsConnecting = false; }
    }

    /// <summary>
    /// Returns true only when an elevated "start-dnscrypt" or "install-dnscrypt" relaunch was
    /// started. If DnsCrypt is installed but CanStartDnsCryptService is false, no dialog appears
    /// and false is returned; a cancelled prompt or failed relaunch also gives false.
    /// </summary>
    private static bool ValidateDnsCryptServiceIsOkAndDelay() // returns true if had to start/install service
    {
        if (ConnectionManager.LocalServiceManager.IsDnsCryptServiceInstalled())
        {
            if (ConnectionManager.LocalServiceManager.CanStartDnsCryptService())
            {
                var answer = CustomMessageBox.ShowOKCancel(System.Windows.Application.Current.MainWindow,
                    PrepareBrandedString(Strings.DnsCryptIsNotRunningErrorDialogText),
                    Strings.CommonUserActionRequiredErrorDialogHeaderTitle,
                    Strings.ServiceDialogStartServiceButtonText, null,
                    System.Windows.MessageBoxImage.Warning, true);
                if (answer == System.Windows.MessageBoxResult.OK)
                {
                    if (AppUtil.ExecuteAppCommandWithAdminRights("start-dnscrypt")) { return true; }
                }
            }
        }
        else
        {
            // Without the DnsCrypt files no install can be offered, so only a warning dialog is
            // shown.
            if (!ConnectionManager.LocalServiceManager.IsDnsCryptFileExists())
            {
                CustomMessageBox.ShowOK(System.Windows.Application.Current.MainWindow,
                    PrepareBrandedString(Strings.DnsCryptFilesAreMissingErrorDialogText),
                    Strings.CommonErrorDialogHeaderTitle, null,
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }

            var answer = CustomMessageBox.ShowOKCancel(System.Windows.Application.Current.MainWindow,
                PrepareBrandedString(Strings.DnsCryptInNotInstalledErrorDialogText),
                Strings.CommonUserActionRequiredErrorDialogHeaderTitle,
                Strings.ServiceDialogInstallServiceButtonText, null,
                System.Windows.MessageBoxImage.Warning, true);
            if (answer == System.Windows.MessageBoxResult.OK)
            {
                if (AppUtil.ExecuteAppCommandWithAdminRights("install-dnscrypt")) { return true; }
            }
            else { return false; }
        }
        return false;
    }

    /// <summary>
    /// Follows the same contract as the DnsCrypt check, for the local service. Missing files give
    /// an error dialog and false; not installed offers "install-service"; installed and startable
    /// offers "start-service"; installed but not startable returns false silently. All three states
    /// are read before any dialog.
    /// </summary>
    private static bool ValidateLocalServiceIsOkAndRetryAfterDelay() // returns true if had to start/install service
    {
        var isInstalled = ConnectionManager.LocalServiceManager.IsLocalServiceInstalled();
        var isExists = ConnectionManager.LocalServiceManager.IsLocalServiceFileExists();
        var isCanStart = ConnectionManager.LocalServiceManager.CanStartLocalService();

        if (isExists)
        {
            if (isInstalled)
            {
                if (isCanStart)
                {
                    var answer = CustomMessageBox.ShowOKCancel(System.Windows.Application.Current.MainWindow,
                        PrepareBrandedString(Strings.LocalServiceIsNotRunningErrorDialogText),
                        Strings.CommonUserActionRequiredErrorDialogHeaderTitle,
                        Strings.ServiceDialogStartServiceButtonText, null,
                        System.Windows.MessageBoxImage.Warning, true);
                    if (answer == System.Windows.MessageBoxResult.OK)
                    {
                        if (AppUtil.ExecuteAppCommandWithAdminRights("start-service")) { return true; }
                    }
                    else { return false; }
                }
            }
            else
            {
                var answer = CustomMessageBox.ShowOKCancel(System.Windows.Application.Current.MainWindow,
                    PrepareBrandedString(Strings.LocalServiceIsNotInstalledErrorDialogText),
                    Strings.CommonUserActionRequiredErrorDialogHeaderTitle,
                    Strings.ServiceDialogInstallServiceButtonText, null,
                    System.Windows.MessageBoxImage.Warning, true);
                if (answer == System.Windows.MessageBoxResult.OK)
                {
                    if (AppUtil.ExecuteAppCommandWithAdminRights("install-service")) { return true; }
                }
                else { return false; }
            }
        }
        else
        {
            CustomMessageBox.ShowOK(System.Windows.Application.Current.MainWindow,
                PrepareBrandedString(Strings.LocalServiceFilesAreMissingErrorDialogText),
                Strings.CommonErrorDialogHeaderTitle, null,
                System.Windows.MessageBoxImage.Error);
            return false;
        }
        return false;
    }

    public static async void StopConnection()
    {
        // Only a connected state can be stopped, and not while another operation holds
        // IsConnecting.
        if (IsConnecting || !ConnectionManager.IsConnected) { return; }

        IsConnecting = true;
        try
        {
            await ConnectionManager.StopConnection();
        }
        catch (Exception e)
        {
            ExceptionManager.CaptureException(e);
        }
        finally { IsConnecting = false; }
    }

    /// <summary>
    /// Clears account, connection and settings state in that order; the manager instances
    /// themselves stay in place.
    /// </summary>
    public static void Logout()
    {
        AccountManager.Reset();
        ConnectionManager.Reset();
        SettingsManager.Reset();
    }

    public static void ShowSuccessDialog(string message)
    {
        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, message);
    }

    public static void ShowErrorDialog(string message)
    {
        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, message, Strings.CommonErrorDialogHeaderTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }
    
    public static void ShowUnexpectedErrorDialog(string message)
    {
        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, message, Strings.CommonErrorDialogUnexpectedErrorText, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }

    /// <summary>
    /// Runs callback synchronously on the application's dispatcher. Nothing happens when no
    /// Application exists, and any exception from the callback or the dispatch is discarded.
    /// </summary>
    public static void InvokeOnMainThread(Action callback)
    {
        var app = System.Windows.Application.Current;
        if (app != null)
        {
            try {
                app.Dispatcher.Invoke(callback);
            }
            catch {}
        }
    }

    /// <summary>
    /// Shell execution hands the URL to the system's default handler; true means the launch did not
    /// throw, not that the page loaded. Failures are reported with the URL attached.
    /// </summary>
    public static bool OpenWebPageUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) { return false; }
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch (Exception e)
        {
            ExceptionManager.CaptureExceptionWithExtraData(e, new { Url = url });
        }
        return false;
    }

    /// <summary>
    /// Replaces the selected node with the entry of the same IDName from a freshly fetched list, so
    /// a later connect uses current data. A null list or an exception leaves the selection as it
    /// was; no match clears it to null.
    /// </summary>
    public static async Task UpdateSelectedNode()
    {
        try
        {
            var selectedNode = ConnectionManager.SelectedNode;
            if (selectedNode != null)
            {
                var nodeList = await LocationsManager.GetNodeList();
                if (nodeList != null)
                {
                    var newSelectedNode = nodeList.FirstOrDefault(node => node.IDName == selectedNode.IDName);
                    if (newSelectedNode != null)
                    {
                        ConnectionManager.SelectedNode = newSelectedNode;
                    }
                    else { ConnectionManager.SelectedNode = null; }
                }
            }
        }
        catch (Exception e)
        {
            ExceptionManager.CaptureException(e);
        }
    }
}
