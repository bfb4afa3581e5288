using System;
using System.Runtime.Serialization;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Submit banned IP address request
    /// </summary>
    [DataContract]
    public class SubmitBannedIPAddressRequest
    {
        /// <summary>
        /// Whether to validate
        /// </summary>
        [DataMember(Order = 1)]
        public bool Validate { get; set; } = true;

        /// <summary>
        /// Public api key
        /// </summary>
        [DataMember(Order = 2)]
        public string PublicApiKey { get; set; }

        /// <summary>
        /// IP Address to ban
        /// </summary>
        [DataMember(Order = 3)]
        public string IPAddress { get; set; }

        /// <summary>
        /// Original IP address that was sent to us
        /// </summary>
        [DataMember(Order = 4)]
        public string OriginalIPAddress { get; set; }

        /// <summary>
        /// OS Name
        /// </summary>
        [DataMember(Order = 5)]
        public string OSName { get; set; }

        /// <summary>
        /// OS Version
        /// </summary>
        [DataMember(Order = 6)]
        public string OSVersion { get; set; }

        /// <summary>
        /// Source of the request
        /// </summary>
        [DataMember(Order = 7)]
        public string Source { get; set; }

        /// <summary>
        /// Timestamp
        /// </summary>
        [DataMember(Order = 8)]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The original timestamp that was used for the signature
        /// </summary>
        [DataMember(Order = 9)]
        public string OriginalTimestamp { get; set; }

        /// <summary>
        /// User name
        /// </summary>
        [DataMember(Order = 10)]
        public string UserName { get; set; }

        /// <summary>
        /// Version
        /// </summary>
        [DataMember(Order = 11)]
        public string Version { get; set; }

        /// <summary>
        /// Hash of the request
        /// </summary>
        [DataMember(Order = 12)]
        public string Hash { get; set; }

        /// <summary>
        /// Source ip address
        /// </summary>
        [DataMember(Order = 13)]
        public string SourceIPAddress { get; set; }
    }
}
