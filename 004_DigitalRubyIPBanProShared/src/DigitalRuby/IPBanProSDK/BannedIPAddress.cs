namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// An ip address on the naughty list, banned by many machines. Equal by address, so two fetched lists can be compared.
    /// </summary>
    public class BannedIPAddress
    {
        /// <summary>
        /// Ip address
        /// </summary>
        public string IPAddress { get; set; }

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is BannedIPAddress other && other.IPAddress == IPAddress;

        /// <inheritdoc />
        public override int GetHashCode() => IPAddress?.GetHashCode() ?? 0;
    }
}
