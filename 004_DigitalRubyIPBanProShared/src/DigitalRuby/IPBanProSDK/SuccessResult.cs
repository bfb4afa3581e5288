namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Result of an operation that succeeded. Given as route values, it passes its message to the
    /// page redirected to.
    /// </summary>
    /// <typeparam name="T">Type of message</typeparam>
    public class SuccessResult<T>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Message</param>
        public SuccessResult(T message)
        {
            Message = message;
        }

        /// <summary>
        /// Message
        /// </summary>
        public T Message { get; }
    }
}
