/*
 * Declares profile setup from region settings and credentials, a profile authorization status
 * query, and a debug key/value dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalrotia.VPN.Shared.Core
{
    public enum ProfileAuthorizationStatus
    {
        /// <summary>
        /// Zero, so it is the default value of this enum.
        /// </summary>
        NotAvailable = 0,
        PermissionRequired,
        Granted
    }

    public interface IVpnConfigurator
    {
        Task ConfigureProfileAsync(RegionConnectionSettings connectionSettings, Credentials credentials);

        Task<ProfileAuthorizationStatus> GetProfileAuthorizationStatusAsync();

        IDictionary<string, object> DebugInformation { get; }
    }
}
