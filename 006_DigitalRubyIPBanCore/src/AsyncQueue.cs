using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Thread safe queue whose readers wait for an item
    /// </summary>
    /// <typeparam name="T">Item type</typeparam>
    public class AsyncQueue<T>
    {
        private readonly ConcurrentQueue<T> queue = new ConcurrentQueue<T>();
        private readonly SemaphoreSlim count = new SemaphoreSlim(0);

        /// <summary>
        /// Add an item to the end of the queue
        /// </summary>
        /// <param name="item">Item</param>
        public void Enqueue(T item)
        {
            queue.Enqueue(item);
            count.Release();
        }

        /// <summary>
        /// Wait for an item and take it from the front of the queue
        /// </summary>
        /// <param name="cancelToken">Cancel token</param>
        /// <returns>True and the item, or false and default if the wait was cancelled</returns>
        public async Task<KeyValuePair<bool, T>> TryDequeueAsync(CancellationToken cancelToken)
        {
            try
            {
                await count.WaitAsync(cancelToken);
            }
            catch (OperationCanceledException)
            {
                return new KeyValuePair<bool, T>(false, default);
            }
            queue.TryDequeue(out T item);
            return new KeyValuePair<bool, T>(true, item);
        }
    }
}
