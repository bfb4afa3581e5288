namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// A single value as a message payload
    /// </summary>
    /// <typeparam name="T">Type of value</typeparam>
    public class ValueModel<T>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value">Value</param>
        public ValueModel(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value
        /// </summary>
        public T Value { get; set; }
    }
}
