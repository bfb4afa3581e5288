using System;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// The ip address ranges of CloudFlare
    /// </summary>
    public interface ICloudFlareIPAddressRangesSet : IIPAddressRangesSet, IDisposable
    {
    }
}
