using System.Collections.Generic;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// The groups of an ExpressionsToBlock or ExpressionsToNotify section of the config
    /// </summary>
    public class EventViewerExpressions
    {
        /// <summary>
        /// Groups
        /// </summary>
        public List<EventViewerExpressionGroup> Groups { get; set; } = new List<EventViewerExpressionGroup>();
    }
}
