using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Results of an ip address lookup
    /// </summary>
    public class LookupIPAddressesModel
    {
        /// <summary>
        /// One result per ip address, in the order asked
        /// </summary>
        public IReadOnlyList<IPAddressGeographyModel> IPAddresses { get; set; }
    }
}
