namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// An item of a distributed cache
    /// </summary>
    /// <typeparam name="T">Value type</typeparam>
    public class DistributedCacheItem<T>
    {
    }
}
