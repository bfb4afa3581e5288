using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Sends notifications as e-mail through an SMTP server
    /// </summary>
    public class SmtpClientNotifier : INotifier
    {
        /// <summary>
        /// Whether to use SSL (STARTTLS) with the server
        /// </summary>
        public bool EnableSsl { get; set; }

        /// <summary>
        /// From address of the e-mails
        /// </summary>
        public string FromAddress { get; set; }

        /// <summary>
        /// SMTP server host, empty to send nothing
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// SMTP server port
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Password, used with UserName when the server asks to log in
        /// </summary>
        public SecureString Password { get; set; }

        /// <summary>
        /// User name, empty to send without logging in
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// True when an SMTP server is set
        /// </summary>
        public bool CanSendNotifications => !string.IsNullOrWhiteSpace(Host);

        /// <summary>
        /// Send the notification as one e-mail to all its addresses; a body starting with a tag is sent as html
        /// </summary>
        /// <param name="notification">Notification</param>
        /// <returns>Task</returns>
        public async Task SendNotificationAsync(Notification notification)
        {
            if (!CanSendNotifications)
            {
                throw new InvalidOperationException("No SMTP server is set");
            }
            string[] toAddresses = (notification.ToAddresses ?? Enumerable.Empty<string>())
                .Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (toAddresses.Length == 0)
            {
                Logger.Debug("Skipping notification {0}, no to addresses", notification.Subject);
                return;
            }
            using var message = new MailMessage
            {
                From = new MailAddress(FromAddress),
                Subject = notification.Subject ?? string.Empty,
                Body = notification.Body ?? string.Empty
            };
            message.IsBodyHtml = message.Body.TrimStart().StartsWith('<');
            foreach (string toAddress in toAddresses)
            {
                message.To.Add(toAddress);
            }
            using var client = new SmtpClient(Host, Port) { EnableSsl = EnableSsl };
            if (!string.IsNullOrWhiteSpace(UserName))
            {
                client.Credentials = new NetworkCredential(UserName, Password);
            }
            Logger.Info("Sending e-mail {0} to {1}", message.Subject, string.Join(", ", toAddresses));
            await client.SendMailAsync(message);
        }
    }
}
