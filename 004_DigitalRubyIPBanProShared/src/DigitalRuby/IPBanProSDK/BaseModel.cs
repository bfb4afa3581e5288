namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Base of the models the pages and the API bind: a message to show and whether it is an error
    /// </summary>
    public class BaseModel
    {
        /// <summary>
        /// Message to show above the page, null for none
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// True if Message describes an error
        /// </summary>
        public bool Error { get; set; }
    }
}
