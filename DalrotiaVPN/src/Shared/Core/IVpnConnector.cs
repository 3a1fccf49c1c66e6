/*
 * Declares async connect and disconnect, a current status, and a StatusChanged event.
 */
using System;
using System.Threading.Tasks;

namespace Dalrotia.VPN.Shared.Core
{
    public enum VpnStatus
    {
        /// <summary>
        /// Zero, so a default VpnStatus reads as Connected.
        /// </summary>
        Connected = 0,
        Disconnected,
        Connecting,
        Disconnecting
    }

    public interface IVpnConnector
    {
        event EventHandler<EventArgs> StatusChanged;

        VpnStatus Status { get; }

        Task StartConnectAsync(RegionConnectionSettings connectionSettings, Credentials credentials);

        Task StartDisconnectAsync();
    }
}
