using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// A Group of event viewer expressions: the events of one log and source that all expressions must match
    /// </summary>
    public class EventViewerExpressionGroup
    {
        /// <summary>
        /// Source name reported for matches
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Event keywords to match
        /// </summary>
        public string Keywords { get; set; }

        /// <summary>
        /// Event log path, e.g. Security
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Expressions
        /// </summary>
        public List<EventViewerExpression> Expressions { get; set; } = new List<EventViewerExpression>();

        /// <summary>
        /// The expressions as text the web admin edits: an XPath line, then its regex line, for each expression
        /// </summary>
        public string ExpressionsText { get; set; }

        /// <summary>
        /// Set Expressions from ExpressionsText (no change if the text is null)
        /// </summary>
        public void SetExpressionsFromExpressionsText()
        {
            if (ExpressionsText is null)
            {
                return;
            }
            string[] lines = ExpressionsText.Replace("\r", string.Empty).Split('\n').Select(l => l.Trim()).ToArray();
            Expressions = new List<EventViewerExpression>();
            for (int i = 0; i < lines.Length; i += 2)
            {
                if (lines[i].Length != 0)
                {
                    Expressions.Add(new EventViewerExpression { XPath = lines[i], Regex = (i + 1 < lines.Length ? lines[i + 1] : string.Empty) });
                }
            }
        }

        /// <summary>
        /// The Group element for the config
        /// </summary>
        /// <returns>XML</returns>
        public string ToStringXml()
        {
            return new XElement("Group",
                new XElement(nameof(Source), Source ?? string.Empty),
                new XElement(nameof(Keywords), Keywords ?? string.Empty),
                new XElement(nameof(Path), Path ?? string.Empty),
                new XElement(nameof(Expressions), (Expressions ?? new List<EventViewerExpression>()).Select(e =>
                    new XElement("Expression",
                        new XElement(nameof(EventViewerExpression.XPath), e.XPath ?? string.Empty),
                        new XElement(nameof(EventViewerExpression.Regex), e.Regex ?? string.Empty))))).ToString();
        }
    }
}
