using Dalrotia.VPN.Shared.Core;
using Newtonsoft.Json;

namespace VPN.API
{
    /// <summary>
    /// A server of the node list, read with RegionConnectionSettings' JSON keys.
    /// </summary>
    public class VpnNode : RegionConnectionSettings
    {
        [JsonIgnore]
        public string IDName => Id;

        public string BuildProxyUrl()
        {
            return $"{Protocol}://{Host}:{Port}";
        }
    }
}
