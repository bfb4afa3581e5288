using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// A machine that runs the blocking service and reports to the web admin (table Machines)
    /// </summary>
    public class Machine
    {
        /// <summary>
        /// Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Guid the machine identifies itself with, one row per guid
        /// </summary>
        public string MachineGuid { get; set; }

        /// <summary>
        /// Fully qualified domain name
        /// </summary>
        public string FQDN { get; set; }

        /// <summary>
        /// Name the user gave the machine, kept in Props, null if none
        /// </summary>
        [NotMapped]
        public string Alias
        {
            get => (string.IsNullOrWhiteSpace(Props) ? null : (string)JObject.Parse(Props)["Alias"]);
            set
            {
                JObject props = (string.IsNullOrWhiteSpace(Props) ? new JObject() : JObject.Parse(Props));
                props["Alias"] = value;
                Props = props.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Local ip address
        /// </summary>
        public string LocalIPAddress { get; set; }

        /// <summary>
        /// Remote (public) ip address, empty if unknown
        /// </summary>
        public string RemoteIPAddress { get; set; }

        /// <summary>
        /// Comma separated ip addresses never banned on this machine, added to the global whitelist
        /// </summary>
        [LocalizedDisplayName("MachineWhitelist")]
        public string MachineWhitelist { get; set; }

        /// <summary>
        /// Status the machine last reported
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Version of the blocking service
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// When the machine first reported (UTC)
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// When the machine last reported (UTC)
        /// </summary>
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Operating system name
        /// </summary>
        public string OSName { get; set; }

        /// <summary>
        /// Operating system version
        /// </summary>
        public string OSVersion { get; set; }

        /// <summary>
        /// Further properties as a JSON object, "{}" for none
        /// </summary>
        public string Props { get; set; }

        /// <summary>
        /// Notes
        /// </summary>
        [LocalizedDisplayName("Notes")]
        public string Notes { get; set; }

        /// <summary>
        /// Config XML whose settings override the global config for this machine
        /// </summary>
        [LocalizedDisplayName("ClientConfiguration")]
        public string ConfigXml { get; set; }

        /// <summary>
        /// Comma or semicolon separated e-mail addresses notified of this machine's events
        /// </summary>
        [LocalizedDisplayName("SmtpTo")]
        public string EmailAddresses { get; set; }

        /// <summary>
        /// The addresses of EmailAddresses, trimmed, without empty entries
        /// </summary>
        [NotMapped]
        public IEnumerable<string> EmailAddressesCollection => Settings.SplitAddresses(EmailAddresses);
    }
}
