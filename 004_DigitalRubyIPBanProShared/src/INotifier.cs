using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Sends notifications
    /// </summary>
    public interface INotifier
    {
        /// <summary>
        /// Whether notifications can be sent, i.e. the notifier is set up
        /// </summary>
        bool CanSendNotifications { get; }

        /// <summary>
        /// Send a notification
        /// </summary>
        /// <param name="notification">Notification</param>
        /// <returns>Task</returns>
        Task SendNotificationAsync(Notification notification);
    }
}
