/*
 * Declares tunnel monitoring; GetTunTraffic returns nothing, so traffic values reach callers only
 * through TunTrafficChanged.
 */
using System;

namespace Dalrotia.VPN.Core
{
    public interface IInterfaceMonitor
    {
        void RefreshTunName();
        event EventHandler<Dalrotia.Messaging.EventArgs<ulong>> TunTrafficChanged;
        void GetTunTraffic();
    }
}
