/*
 * Declares read-only string properties that expose device identifier values.
 */
namespace Dalrotia.VPN.Core
{
    public interface IDeviceId
    {
        string Get { get; }
        string Get40 { get; }
        string GetClientId { get; }
    }
}
