namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Source of data for a queue action
    /// </summary>
    public interface IQueueActionDataSource
    {
        /// <summary>
        /// Get the action data
        /// </summary>
        /// <returns>Data</returns>
        object GetData();
    }
}
