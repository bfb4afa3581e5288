namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// An ip address banned recently. Equal by address, so two fetched lists can be compared.
    /// </summary>
    public class RecentBannedIPAddress
    {
        /// <summary>
        /// Ip address
        /// </summary>
        public string IPAddress { get; set; }

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is RecentBannedIPAddress other && other.IPAddress == IPAddress;

        /// <inheritdoc />
        public override int GetHashCode() => IPAddress?.GetHashCode() ?? 0;
    }
}
