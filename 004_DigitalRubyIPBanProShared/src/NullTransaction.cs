using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore.Storage;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// A do-nothing transaction
    /// </summary>
    public class NullTransaction : IDbContextTransaction
    {
        /// <summary>
        /// Transaction id
        /// </summary>
        public System.Guid TransactionId { get; } = System.Guid.NewGuid();

        /// <summary>
        /// Commit
        /// </summary>
        public void Commit()
        {
        }

        /// <summary>
        /// Commit
        /// </summary>
        public Task CommitAsync(CancellationToken cancellationToken = default)
        {
            // Async members finish at once with completed tasks, so callers can await them the
            // same way as a real transaction.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public ValueTask DisposeAsync()
        {
            // default is an already completed ValueTask.
            return default;
        }

        /// <summary>
        /// Rollback
        /// </summary>
        public void Rollback()
        {
        }

        /// <summary>
        /// Rollback
        /// </summary>
        public Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }
    }
}
