using System;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Distributed cache
    /// </summary>
    public interface IDistributedCache
    {
        /// <summary>
        /// Fired when cache items are removed
        /// </summary>
        event Action<DistributedCacheRemoveEventArgs> Removed;

        /// <summary>
        /// Attempt to get from cache async
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="cancelToken">Cancel token</param>
        /// <returns>The cached value item or null if not found</returns>
        Task<DistributedCacheItem<T>> GetAsync<T>(string key, CancellationToken cancelToken = default) where T : class;

        /// <summary>
        /// Set cache value
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="value">Value</param>
        /// <param name="cacheParameters">Optional params for custom expires</param>
        /// <param name="cancelToken">Cancel token</param>
        Task SetAsync<T>(string key, T value, CacheParameters cacheParameters = default, CancellationToken cancelToken = default) where T : class;

        /// <summary>
        /// Remove cached item
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="cancelToken">Cancel token</param>
        Task RemoveAsync(string key, CancellationToken cancelToken = default);

        /// <summary>
        /// Atomically increment a value. If the key does not exist, it is created and incremented to the amount. Value is written out to all clients. Implementers must perform this atomically.
        /// The increment will be ignored if the item doesn't exist in the cache. Using GetOrAddAsync before incrementing fixes this.
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="amount">Amount to increment</param>
        /// <param name="cacheParameters">Cache parameters, may be null to use defaults. Expiration and sliding expiration when used with the GetOrAdd can allow for rate limiting code.</param>
        /// <param name="cancelToken">Cancel token</param>
        /// <returns>Task of new amount that was atomically incremented</returns>
        Task<long> IncrementAsync(string key, long amount = 1L, CacheParameters cacheParameters = default, CancellationToken cancelToken = default);

        /// <summary>
        /// Atomically get or add the cache value. Any caller will receive the same value, atomically. Implementers must ensure this.
        /// This method is useful to acquire things like leases of finite or expensive resources when combined with IncrementAsync.
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="lockTime">Lock time</param>
        /// <param name="retryTime">When unable to acquire lock, retry at this interval</param>
        /// <param name="func">Func to call to acquire resource to store. The func may be called multiple times if the cache is unavailable and lock times out.</param>
        /// <param name="cacheParameters">Cache parameters, may be null to use defaults. Expiration and sliding expiration when used with the IncrementAsync can allow for rate limiting code.</param>
        /// <param name="cancelToken">Cancellation token</param>
        /// <returns>Cached item or null if it could not be acquired or added</returns>
        Task<DistributedCacheItem<T>> GetOrAddAsync<T>(string key, TimeSpan lockTime, TimeSpan retryTime, Func<Task<T>> func, CacheParameters cacheParameters = default, CancellationToken cancelToken = default) where T : class;
    }

    /// <summary>
    /// Distributed cache serializer
    /// </summary>
    public interface IDistributedCacheSerializer : ISerializer
    {
        /// <summary>
        /// Format a key for transmitting over the wire
        /// </summary>
        /// <param name="key">Key</param>
        /// <returns>Formatted key</returns>
        string FormatKey(string key);

        /// <summary>
        /// Un-format a key
        /// </summary>
        /// <param name="key">Key</param>
        /// <returns>un-Formatted key</returns>
        string UnformatKey(string key);
    }
}
