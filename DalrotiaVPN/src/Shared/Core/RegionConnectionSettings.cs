/*
 * Holds one VPN region's settings, mapped by Newtonsoft.Json from lowercase JSON keys, and derives
 * a numeric latency from the latency display text.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotia.VPN.Shared.Core
{
    public class RegionConnectionSettings
    {
        [JsonProperty(PropertyName = "host")]
        public string Host { get; set; }
        
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "port")]
        public int Port { get; set; }

        [JsonProperty(PropertyName = "protocol")]
        public string Protocol { get; set; }

        [JsonProperty(PropertyName = "latency")]
        public string LatencyDisplay { get; set; }

        /// <summary>
        /// Parses only the leading run of digits in LatencyDisplay as milliseconds: "45 ms" gives
        /// 45 ms and "45.8" gives 45 ms, while null, "ms 45" or a run too large for an int give
        /// zero.
        /// </summary>
        public TimeSpan Latency
        {
            get
            {
                IEnumerable<char> numbers = (LatencyDisplay ?? String.Empty).ToCharArray().TakeWhile(Char.IsDigit);

                if (!Int32.TryParse(String.Join(String.Empty, numbers), out int milliseconds))
                {
                    milliseconds = 0;
                }
                
                return TimeSpan.FromMilliseconds(milliseconds);
            }
        }

        [JsonProperty(PropertyName = "license_type")]
        public string LicenseType { get; set; }
    }
}
