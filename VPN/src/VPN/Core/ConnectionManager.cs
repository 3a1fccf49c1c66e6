/*
 * Tracks the VPN connection as the local service reports it. A timer started in the constructor
 * polls LocalServiceManager once a second, and each result is applied on the main thread to
 * ConnectionStartDate and ConnectionState, raising their events. The selected node and the global
 * routing flag are kept in memory and copied into SettingsManager. Starting and stopping the
 * connection and changing SOCKS ports are passed on to LocalServiceManager.
 */
using System;
using VPN.API;
using System.Timers;
using System.Threading.Tasks;

namespace VPN.Core
{
    public class ConnectionManager
    {
        private const int ConnectionStatsCheckIntervalInSeconds = 1;
        private Timer ConnectionStatsCheckTimer = new Timer();

        private SettingsManager settingsManager { get; set; }
        public LocalServiceManager LocalServiceManager { get; private set; }

        public event NodeSelected SelectedNodeChanged;
        private VpnNode selectedNode;
        public VpnNode SelectedNode { 
            get { 
                return selectedNode; 
            } 
            // Raises SelectedNodeChanged on the calling thread, and only when the value compares
            // unequal with !=.
            set { 
                if (selectedNode != value) {
                    selectedNode = value;
                    SelectedNodeChanged?.Invoke(value);
                }
            } 
        }

        public event StateChanged ConnectionStateChanged;
        private ConnectionState connectionState;
        public ConnectionState ConnectionState { 
            get { 
                return connectionState; 
            } 
            set {
                if (connectionState != value){
                    connectionState = value;
                    ConnectionStateChanged?.Invoke(value);
                }
            } 
        }
        public bool IsConnected => connectionState == ConnectionState.Connected;
        public bool IsDisconnected => connectionState == ConnectionState.Disconnected;

        public event DateChanged ConnectionTimeChanged;
        private DateTime? connectionStartDate;
        public DateTime? ConnectionStartDate { 
            get { 
                return connectionStartDate; 
            } 
            // Unlike the other setters, this raises ConnectionTimeChanged on every assignment, so
            // the one-second poll raises it after each check even when the date is unchanged.
            set { 
                connectionStartDate = value;
                ConnectionTimeChanged?.Invoke(value);
            }
        }
        
        public bool IsGlobalRoutingEnabled { get; private set; }

        public ConnectionManager(SettingsManager settingsManager, 
            string serviceName, 
            string serviceFileName, 
            int defaultLocalServicePort,
            string localServiceDiscoveryRegistryPath)
        {
            this.settingsManager = settingsManager;
            LocalServiceManager = new LocalServiceManager(serviceName, serviceFileName, 
                defaultLocalServicePort, localServiceDiscoveryRegistryPath);
            IsGlobalRoutingEnabled = settingsManager.IsGlobalRoutingEnabled;
            // No handler can be attached before the constructor returns, so restoring the saved
            // node raises nothing.
            SelectedNode = settingsManager.SelectedNode;
            ConnectionStatsCheckTimer.Interval = ConnectionStatsCheckIntervalInSeconds * 1000;
            ConnectionStatsCheckTimer.Elapsed += ConnectionStatsCheckTimer_Elapsed;

            this.StartConnectionStatsChecks();
        }
        
        private void ConnectionStatsCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Not awaited; the outcome of each check is handled inside CheckConnectionStats.
            this.CheckConnectionStats();
        }

        private bool isCheckingConnectionStats;
        /// <summary>
        /// Skips a tick while the previous request is pending, so with the 10-second client timeout
        /// a hanging service makes later ticks return at once until that request ends. A null date
        /// means Disconnected and any date means Connected. Any exception, such as a timeout or a
        /// stopped service, clears the date and sets Disconnected.
        /// </summary>
        private async Task CheckConnectionStats(){
            if (isCheckingConnectionStats){
                return;
            }
            isCheckingConnectionStats = true;
            try
            {
                var startDate = await LocalServiceManager.GetConnectionStartDate();
                VPNApp.InvokeOnMainThread(() => {
                    ConnectionStartDate = startDate;

                    ConnectionState = startDate == null 
                        ? ConnectionState.Disconnected 
                        : ConnectionState.Connected;
                });
            } catch (Exception) {
                VPNApp.InvokeOnMainThread(() => {
                    ConnectionStartDate = null;
                    ConnectionState = ConnectionState.Disconnected;
                });
            } finally { 
                isCheckingConnectionStats = false;
            }
        }

        public void StartConnectionStatsChecks()
        {
            ConnectionStatsCheckTimer.Enabled = true;
            ConnectionStatsCheckTimer.Start();
        }

        public void StopConnectionStatsChecks()
        {
            ConnectionStatsCheckTimer.Enabled = false;
            ConnectionStatsCheckTimer.Stop();
        }

        public void SelectNode(VpnNode node)
        {
            SelectedNode = node;
            SelectedNodeChanged?.Invoke(node);
            // The node is kept both in memory and in settings, so the constructor restores it on
            // the next run.
            settingsManager.SelectedNode = node;
        }

        /// <summary>
        /// Only records the flag in memory and in settings; no call is made to the local service
        /// here.
        /// </summary>
        public void EnableGlobalRouting(bool enable)
        {
            IsGlobalRoutingEnabled = enable;
            settingsManager.IsGlobalRoutingEnabled = enable;
        }
        
        /// <summary>
        /// Clears the selection first, then asks the service to disable the proxy.
        /// </summary>
        public async Task Reset()
        {
            SelectedNode = null;

            await StopConnection();
        }
    
        public async Task<bool> StartConnection(VpnNode node, Account account, string proxyToken, bool useSmartRouting)
        {
            return await LocalServiceManager.StartConnection(node, account, proxyToken, useSmartRouting);
        }

        public async Task StopConnection()
        {
            await LocalServiceManager.StopConnection();
        }

        public async Task<bool> SetSOCKSPorts(int port5, int port4)
        {
            // The ports are saved to settings only when the service answers exactly "true";
            // otherwise the stored values stay as they were.
            bool success = await LocalServiceManager.SetSocksPorts(port5, port4);

            if(success)
            {
                settingsManager.LocalSOCKS5Port = port5;
                settingsManager.LocalSOCKS4Port = port4;
            }

            return success;
        }
    }
}
