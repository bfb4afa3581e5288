using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// A notification to send, e.g. by e-mail
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// Subject
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Body
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Addresses to send to
        /// </summary>
        public IEnumerable<string> ToAddresses { get; set; }

        /// <summary>
        /// Fill a user-edited template: each {n} slot becomes args[n] (empty for a null arg). A slot
        /// with no arg and any other brace text stay as they are, so a template never fails.
        /// </summary>
        /// <param name="template">Template, e.g. the settings' SmtpBodyTemplate</param>
        /// <param name="args">Values of the slots</param>
        /// <returns>Filled template, empty for a null template</returns>
        public static string FormatTemplate(string template, params object[] args)
        {
            return Regex.Replace(template ?? string.Empty, @"\{(\d+)\}", match =>
            {
                return (int.TryParse(match.Groups[1].Value, out int index) && index < args.Length ? (args[index]?.ToString() ?? string.Empty) : match.Value);
            });
        }
    }
}
