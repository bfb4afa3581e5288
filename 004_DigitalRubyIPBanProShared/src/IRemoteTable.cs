using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Remote table interface
    /// </summary>
    /// <typeparam name="T">Type of table</typeparam>
    public interface IRemoteTable<T> where T : class
    {
        /// <summary>
        /// Whether the table is connected
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Insert or replace items, as a batch
        /// </summary>
        /// <param name="items">Items</param>
        /// <param name="stoppingToken">Stopping token</param>
        /// <returns>Number of items affected</returns>
        Task<int> InsertOrReplaceAsync(IReadOnlyCollection<T> items, CancellationToken stoppingToken = default);

        /// <summary>
        /// Create a query
        /// </summary>
        /// <returns>Query to use with ExecuteQuery</returns>
        IQueryable<T> CreateQuery();

        /// <summary>
        /// Execute a query
        /// </summary>
        /// <param name="query">Query created from CreateQuery</param>
        /// <param name="callback">Callback as query results are received. Possibly called multiple times depending on the underlying table implementation.</param>
        /// <param name="maxCount">Max count</param>
        /// <param name="cancelToken">Cancel token</param>
        /// <returns>Task of enumerable of T results</returns>
        Task ExecuteQuery(IQueryable<T> query, int maxCount,
            Action<IReadOnlyCollection<T>> callback, CancellationToken cancelToken = default);
    }
}
