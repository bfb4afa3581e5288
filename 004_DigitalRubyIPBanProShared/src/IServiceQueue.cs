using System;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// A class that can queue up value of type T in memory, written out periodically
    /// </summary>
    public interface IServiceQueue<T>
    {
        /// <summary>
        /// Queue an object for async processing at the configured interval
        /// </summary>
        /// <param name="obj">Object</param>
        /// <returns>Task</returns>
        Task Enqueue(T obj);

        /// <summary>
        /// Run the queue processing now
        /// </summary>
        /// <returns>Task</returns>
        Task Flush();

        /// <summary>
        /// Interval
        /// </summary>
        TimeSpan Interval { get; set; }
    }
}
