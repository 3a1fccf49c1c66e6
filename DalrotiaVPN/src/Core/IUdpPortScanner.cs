/*
 * Declares async checks for whether one UDP port or the IPSec ports are open.
 */
using System.Threading.Tasks;

namespace Dalrotia.VPN.Core
{
    public interface IUdpPortScanner
    {
        Task<bool> IsUdpPortOpened(int port);

        Task<bool> AreIPSecPortsOpen();
    }
}
