using System.Xml.Linq;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// A LogFile entry of the config's LogFilesToParse section: which files to read and what a failed or
    /// successful login looks like in them
    /// </summary>
    public class IPBanLogFileToParse
    {
        /// <summary>
        /// Source name reported for matches whose regex has no source group
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// File paths, one per line; the file name part may hold * and ? wildcards; a relative path is taken from
        /// the program's folder
        /// </summary>
        public string PathAndMask { get; set; }

        /// <summary>
        /// Regex of a failed login line, named groups ipaddress, username, source and timestamp (the line's time)
        /// </summary>
        public string FailedLoginRegex { get; set; }

        /// <summary>
        /// Regex of a successful login line, named groups ipaddress, username, source and timestamp (the line's time)
        /// </summary>
        public string SuccessfulLoginRegex { get; set; }

        /// <summary>
        /// Regex of the operating system names (OSUtility.Name) this entry applies to, blank for all
        /// </summary>
        public string PlatformRegex { get; set; }

        /// <summary>
        /// The LogFile element for the config
        /// </summary>
        /// <returns>XML</returns>
        public string ToStringXml()
        {
            return new XElement("LogFile",
                new XElement(nameof(Source), Source ?? string.Empty),
                new XElement(nameof(PathAndMask), PathAndMask ?? string.Empty),
                new XElement(nameof(FailedLoginRegex), FailedLoginRegex ?? string.Empty),
                new XElement(nameof(SuccessfulLoginRegex), SuccessfulLoginRegex ?? string.Empty),
                new XElement(nameof(PlatformRegex), PlatformRegex ?? string.Empty)).ToString();
        }
    }
}
