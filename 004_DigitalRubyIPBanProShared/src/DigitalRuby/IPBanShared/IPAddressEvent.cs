/*
 * Holds one IP address event for JSON serialization with Newtonsoft.Json; null strings and a null
 * timestamp are left out of the output.
 */
using System;

using DigitalRuby.IPBanCore;

using Newtonsoft.Json;

namespace DigitalRuby.IPBanShared
{
    public class IPAddressEvent
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string IPAddress { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Source { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UserName { get; set; }
        /// <summary>
        /// NullValueHandling has no effect on a non-nullable bool, so UserNameMatch is always
        /// written, false included.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool UserNameMatch { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MachineGuid { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string OSName { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string OSVersion { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IPAddressEventType Type { get; set; }
        /// <summary>
        /// Being nullable, an unset Timestamp is omitted rather than written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? Timestamp { get; set; }
    }
}
