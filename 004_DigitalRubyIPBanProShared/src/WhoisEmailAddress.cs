namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// An e-mail address of a whois response
    /// </summary>
    public class WhoisEmailAddress
    {
        /// <summary>
        /// Field name before the address, i.e. OrgAbuseEmail
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// E-mail address
        /// </summary>
        public string Address { get; set; }
    }
}
