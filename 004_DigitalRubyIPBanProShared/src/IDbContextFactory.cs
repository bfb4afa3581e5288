namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Creates database contexts
    /// </summary>
    /// <typeparam name="T">Type of database context</typeparam>
    public interface IDbContextFactory<T> where T : BaseDbContext
    {
        /// <summary>
        /// Create a database context
        /// </summary>
        /// <param name="readOnly">True for a read only context, false otherwise</param>
        /// <param name="migrate">True to migrate the database, false otherwise</param>
        /// <returns>Database context</returns>
        T CreateDbContext(bool readOnly = true, bool migrate = false);
    }
}
