namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Key-value struct
    /// </summary>
    /// <typeparam name="TValue">Value type</typeparam>
    public struct StringEntry<TValue>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public StringEntry(string key, TValue value)
        {
            // Immutable once built: both properties are get-only and set only here.
            this.Key = key;
            this.Value = value;
        }

        /// <summary>
        /// Key
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Value
        /// </summary>
        public TValue Value { get; }
    }
}
