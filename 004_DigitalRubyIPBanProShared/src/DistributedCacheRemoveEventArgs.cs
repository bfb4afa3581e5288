namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Arguments of a distributed cache removal
    /// </summary>
    public class DistributedCacheRemoveEventArgs
    {
    }
}
