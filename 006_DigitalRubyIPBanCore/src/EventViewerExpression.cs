namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// One event viewer expression: an XPath into the event and a regex its value must match
    /// </summary>
    public class EventViewerExpression
    {
        /// <summary>
        /// XPath
        /// </summary>
        public string XPath { get; set; }

        /// <summary>
        /// Regex, blank for any value
        /// </summary>
        public string Regex { get; set; }
    }
}
