using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// The web admin's settings (table Settings, one row)
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Url of this web admin that the machines call
        /// </summary>
        [LocalizedDisplayName("BaseUrl")]
        public string BaseUrl { get; set; }

        /// <summary>
        /// The config XML every machine gets
        /// </summary>
        [LocalizedDisplayName("XmlConfiguration")]
        public string ConfigXml { get; set; }

        /// <summary>
        /// Comma separated country codes whose ip ranges are blocked
        /// </summary>
        [LocalizedDisplayName("CountryBlacklist")]
        public string CountryBlacklist { get; set; }

        /// <summary>
        /// Most banned ip addresses sent to each machine
        /// </summary>
        [LocalizedDisplayName("MaxActiveBlacklistedIPAddresses")]
        public int MaxActiveBlacklistedIPAddresses { get; set; }

        /// <summary>
        /// Minimum trust level
        /// </summary>
        [LocalizedDisplayName("MinimumTrustLevel")]
        public int MinimumTrustLevel { get; set; }

        /// <summary>
        /// Most entries taken from the recent ban list
        /// </summary>
        [LocalizedDisplayName("RecentListCount")]
        public int RecentListCount { get; set; }

        /// <summary>
        /// Most entries taken from the naughty list
        /// </summary>
        [LocalizedDisplayName("NaughtyListCount")]
        public int NaughtyListCount { get; set; }

        /// <summary>
        /// Private API key of the cloud API, empty for none
        /// </summary>
        [LocalizedDisplayName("PrivateAPIKey")]
        public string PrivateAPIKey { get; set; }

        /// <summary>
        /// Public API key of the cloud API, empty for none
        /// </summary>
        [LocalizedDisplayName("PublicAPIKey")]
        public string PublicAPIKey { get; set; }

        /// <summary>
        /// Events that send an e-mail
        /// </summary>
        [LocalizedDisplayName("NotificationFlags")]
        public IPAddressEventFlags NotificationFlags { get; set; }

        /// <summary>
        /// From address of notification e-mails
        /// </summary>
        [LocalizedDisplayName("SmtpFrom")]
        public string SmtpFrom { get; set; }

        /// <summary>
        /// SMTP password
        /// </summary>
        [LocalizedDisplayName("Password")]
        public string SmtpPassword { get; set; }

        /// <summary>
        /// SMTP port
        /// </summary>
        [LocalizedDisplayName("SmtpPort")]
        public int SmtpPort { get; set; }

        /// <summary>
        /// Whether SMTP uses SSL
        /// </summary>
        [LocalizedDisplayName("EnableSSL")]
        public bool SmtpEnableSsl { get; set; }

        /// <summary>
        /// SMTP server, empty to send no e-mail
        /// </summary>
        [LocalizedDisplayName("SmtpServer")]
        public string SmtpServer { get; set; }

        /// <summary>
        /// Comma or semicolon separated e-mail addresses notified of every machine's events
        /// </summary>
        [LocalizedDisplayName("SmtpTo")]
        public string SmtpTo { get; set; }

        /// <summary>
        /// SMTP user name
        /// </summary>
        [LocalizedDisplayName("UserName")]
        public string SmtpUser { get; set; }

        /// <summary>
        /// Notification body: {0} machine name, {1} user name, {2} local ip address, {3} remote ip
        /// address, {4} remote host, {5} city, {6} region, {7} country, {8} event type
        /// </summary>
        [LocalizedDisplayName("SmtpBodyTemplate")]
        public string SmtpBodyTemplate { get; set; }

        /// <summary>
        /// Notification subject, with the slots of SmtpBodyTemplate
        /// </summary>
        [LocalizedDisplayName("SmtpSubjectTemplate")]
        public string SmtpSubjectTemplate { get; set; }

        /// <summary>
        /// Whois abuse report subject: {0} ip address
        /// </summary>
        [LocalizedDisplayName("SmtpWhoisSubjectTemplate")]
        public string SmtpWhoIsSubjectTemplate { get; set; }

        /// <summary>
        /// Whois abuse report body: {0} ip address, {1} host name, {2} summary of the attempts
        /// </summary>
        [LocalizedDisplayName("SmtpWhoisBodyTemplate")]
        public string SmtpWhoIsBodyTemplate { get; set; }

        /// <summary>
        /// The addresses of SmtpTo, trimmed, without empty entries
        /// </summary>
        [NotMapped]
        public IEnumerable<string> SmtpToAddresses => SplitAddresses(SmtpTo);

        /// <summary>
        /// Split a comma or semicolon separated list of e-mail addresses
        /// </summary>
        /// <param name="addresses">Addresses, may be null</param>
        /// <returns>Trimmed addresses without empty entries</returns>
        internal static IEnumerable<string> SplitAddresses(string addresses)
        {
            return (addresses ?? string.Empty).Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
