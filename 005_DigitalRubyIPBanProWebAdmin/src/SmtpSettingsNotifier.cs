using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;

namespace DigitalRuby.IPBanProWebAdmin
{
    /// <summary>
    /// The web admin's notifier: e-mail through the SMTP server of the current settings, rebuilt on each settings change
    /// </summary>
    public class SmtpSettingsNotifier : INotifier, ISettingsChangedListener
    {
        private SmtpClientNotifier notifier = new SmtpClientNotifier();

        /// <summary>
        /// Constructor, starts from the settings already loaded, if any
        /// </summary>
        public SmtpSettingsNotifier()
        {
            if (IPBanProWebAdminDB.CurrentSettings != null)
            {
                SettingsChanged(IPBanProWebAdminDB.CurrentSettings);
            }
        }

        /// <summary>
        /// True when the settings name an SMTP server
        /// </summary>
        public bool CanSendNotifications => notifier.CanSendNotifications;

        /// <summary>
        /// Send a notification from the settings' from address
        /// </summary>
        /// <param name="notification">Notification</param>
        /// <returns>Task</returns>
        public Task SendNotificationAsync(Notification notification)
        {
            return notifier.SendNotificationAsync(notification);
        }

        /// <summary>
        /// Take the new settings' Smtp* values
        /// </summary>
        /// <param name="newSettings">New settings</param>
        public void SettingsChanged(Settings newSettings)
        {
            notifier = new SmtpClientNotifier
            {
                EnableSsl = newSettings.SmtpEnableSsl,
                FromAddress = newSettings.SmtpFrom,
                Host = newSettings.SmtpServer,
                Port = newSettings.SmtpPort,
                Password = newSettings.SmtpPassword.ToSecureString(),
                UserName = newSettings.SmtpUser
            };
        }
    }
}
