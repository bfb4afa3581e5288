namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Holds one value, e.g. one entry of a list sent as a message payload
    /// </summary>
    /// <typeparam name="T">Type of value</typeparam>
    public class ValueHolder<T>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value">Value</param>
        public ValueHolder(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value
        /// </summary>
        public T Value { get; set; }
    }
}
