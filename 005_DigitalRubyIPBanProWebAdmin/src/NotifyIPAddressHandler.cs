/*
 * Turns an IP address event reported by a machine into email notifications. HandleIPAddressEvent
 * stops early in four cases: no notifier service is registered, the machine guid is unknown, no
 * SMTP server is configured, or the IP has no stored record. Otherwise it maps the event type to a
 * notification flag and, if the settings enable that flag, sends one templated message to the
 * machine's and global recipients. For failed logins with both whois templates set, it then
 * queries whois and sends a second message to the abuse contact, listing up to 100 recent failed
 * attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProWebAdmin
{
    /// <summary>
    /// Handle notification of IP address events
    /// </summary>
    public class NotifyIPAddressHandler : IIPAddressEventHandler
    {
        /// <summary>
        /// Supplies the database context, the notifier and the whois service; it is set only by the
        /// constructor.
        /// </summary>
        private readonly IServiceProviderSingleton provider;

        /// <summary>
        /// Handle an event
        /// </summary>
        /// <param name="ipAddress">IP address</param>
        /// <param name="machineGuid">Machine guid</param>
        /// <param name="source">Source</param>
        /// <param name="userName">User name</param>
        /// <param name="userNameMatch">User name is exact match to windows hack list</param>
        /// <param name="osName">OS Name - typically only for logins/failed logins</param>
        /// <param name="osVersion">OS Version - typically only for logins/failed logins</param>
        /// <param name="type">Event type</param>
        /// <param name="timestamp">Timestamp</param>
        /// <param name="message">Message or null for none</param>
        /// <returns>Task</returns>
        public async Task HandleIPAddressEvent(System.Net.IPAddress ipAddress, string machineGuid, string source, string userName, bool userNameMatch, string osName, string osVersion, IPAddressEventType type, DateTime timestamp, string message = null)
        {
            // The using declaration disposes the context when the method exits, including on every
            // early return below.
            using var db = provider.GetIPBanProWebAdminDB();
            // Without a registered notifier nothing is sent, and the whois step inside this block
            // is skipped too.
            if (provider.TryGetService(out INotifier notifier))
            {
                // Events from a machine guid that has no database row produce no notifications at
                // all.
                var machine = await db.Machines.FirstOrDefaultAsync(m => m.MachineGuid == machineGuid);
                if (machine == null)
                {
                    return;
                }
                var settings = IPBanProWebAdminDB.CurrentSettings;
                // A blank SMTP server disables both the regular notification and the whois email.
                if (string.IsNullOrWhiteSpace(settings.SmtpServer))
                {
                    return;
                }
                // The lookup compares the event address's ToString form with the stored string, so
                // the event only proceeds if that exact text is already recorded.
                DigitalRuby.IPBanProSDK.IPAddress dbIp = await db.IPAddresses.FirstOrDefaultAsync(i => i.IPString == ipAddress.ToString());
                if (dbIp == null)
                {
                    return;
                }
                List<string> toAddressList = new List<string>();
                // Zero means "not notifiable". It stays zero for event types not listed in the
                // switch, and for successful logins whose user name is not a match.
                IPAddressEventFlags flag = 0;
                switch (type)
                {
                    case IPAddressEventType.FailedLogin:
                        flag = IPAddressEventFlags.FailedLogin;
                        break;

                    case IPAddressEventType.SuccessfulLogin:
                        // A successful login is only reported when the user name matched the hack
                        // list.
                        if (userNameMatch)
                        {
                            flag = IPAddressEventFlags.SuccessfulLogin;
                        }
                        break;

                    case IPAddressEventType.Blocked:
                        flag = IPAddressEventFlags.Blocked;
                        break;

                    case IPAddressEventType.Unblocked:
                        flag = IPAddressEventFlags.Unblocked;
                        break;
                }
                // HasFlag requires the mapped flag to be enabled. For example, with
                // NotificationFlags set to FailedLogin and Blocked, a Blocked event is sent and an
                // Unblocked event is skipped.
                if (flag != 0 && settings.NotificationFlags.HasFlag(flag))
                {
                    // send notification
                    toAddressList.AddRange(machine.EmailAddressesCollection);
                    // Machine addresses come first, then the global addresses; duplicates are not
                    // removed.
                    toAddressList.AddRange(settings.SmtpToAddresses);
                    // With no recipients only a debug line is written; the whois step below still
                    // runs.
                    if (toAddressList.Count == 0)
                    {
                        Logger.Debug("Skipping event type {0}, no to addresses in settings", type);
                    }
                    else
                    {
                        Logger.Debug("Sending notification for event type {0}", type);
                        // Subject and body are built from the same arguments; only the template
                        // differs.
                        string body = Notification.FormatTemplate(settings.SmtpBodyTemplate, machine.FQDN, userName, machine.LocalIPAddress, dbIp.IPString, dbIp.HostName,
                            dbIp.City, dbIp.Region, dbIp.Country, type);
                        string subject = Notification.FormatTemplate(settings.SmtpSubjectTemplate, machine.FQDN, userName, machine.LocalIPAddress, dbIp.IPString, dbIp.HostName,
                            dbIp.City, dbIp.Region, dbIp.Country, type);
                        await notifier.SendNotificationAsync(new Notification { Body = body, Subject = subject, ToAddresses = toAddressList });
                    }
                }
                else
                {
                    // This branch also covers flag zero, so unmapped and non-matching events are
                    // logged as skipped here.
                    Logger.Debug("Skipping event type {0}, not in notification settings", type);
                }

                // handle whois
                if (type == IPAddressEventType.FailedLogin && !string.IsNullOrWhiteSpace(settings.SmtpWhoIsSubjectTemplate) &&
                    !string.IsNullOrWhiteSpace(settings.SmtpWhoIsBodyTemplate) && provider.TryGetService(out IWhoisQuery whoIs))
                {
                    var whoIsResult = await whoIs.QueryAsync(dbIp.IPString);
                    // Returning here ends the method, since the whois step is the last one.
                    if (whoIsResult.EmailAddresses.Count == 0)
                    {
                        // no email for whois, stop there is nothing to do
                        return;
                    }

                    // parse out email address
                    toAddressList.Clear();

                    // Prefers the first address whose prefix contains "abuse", ignoring case. For
                    // example, with prefixes "tech" and "Abuse-Mailbox", only the second address
                    // is used; if none match, every whois address is used.
                    var whoIsEmailAddress = whoIsResult.EmailAddresses.FirstOrDefault(e => e.Prefix.Contains("abuse", StringComparison.OrdinalIgnoreCase));
                    if (whoIsEmailAddress == null)
                    {
                        // just use all email addresses we see
                        toAddressList.AddRange(whoIsResult.EmailAddresses.Select(e => e.Address));
                    }
                    else
                    {
                        toAddressList.Add(whoIsEmailAddress.Address);
                    }

                    // build out summary of the most recent hack attempts
                    var summary = new StringBuilder();
                    // Selects this machine's failed attempts from this IP, newest first and capped
                    // at 100. The projection loads only the columns the summary prints.
                    foreach (var loginAttempt in await db.FailedLoginAttempts.Where(f => f.Machine.MachineGuid == machineGuid && f.IPAddress.IPString == dbIp.IPString)
                        .OrderByDescending(f => f.CreatedAt).Select(f => new
                        {
                            f.CreatedAt,
                            f.UserName,
                            f.Source,
                            f.Machine.LocalIPAddress,
                            f.Machine.RemoteIPAddress
                        }).Take(100).ToArrayAsync())
                    {
                        // Reuses the userName and source parameters as loop variables; their
                        // original values were needed only by the notification already sent.
                        userName = string.IsNullOrWhiteSpace(loginAttempt.UserName) ? "Not specified (typical for port scanners or denial of service attacks)" : loginAttempt.UserName;
                        source = string.IsNullOrWhiteSpace(loginAttempt.Source) ? "Not specified" : loginAttempt.Source;
                        // CreatedAt is marked as UTC and printed in round-trip "o" format. The
                        // accessed address is the machine's remote IP, or its local IP when the
                        // remote one is blank.
                        summary.AppendFormat("- Hack attempt failed at {0}. Attempted user name: {1}, system accessed: {2}, ip address accessed: {3}", DateTime.SpecifyKind(loginAttempt.CreatedAt, DateTimeKind.Utc).ToString("o"),
                            userName, source, string.IsNullOrWhiteSpace(loginAttempt.RemoteIPAddress) ? loginAttempt.LocalIPAddress : loginAttempt.RemoteIPAddress);
                        summary.AppendLine();
                    }

                    // Subject placeholder {0} is the IP. In the body, {0} is the IP, {1} the host
                    // name and {2} the summary text.
                    string whoIsSubject = string.Format(settings.SmtpWhoIsSubjectTemplate, dbIp.IPString);
                    string whoIsBody = string.Format(settings.SmtpWhoIsBodyTemplate, dbIp.IPString, dbIp.HostName, summary);

                    // send the whoIs email
                    await notifier.SendNotificationAsync(new Notification { Body = whoIsBody, Subject = whoIsSubject, ToAddresses = toAddressList });
                }
            }
        }

        /// <summary>
        /// Construct a notify IP address event handler
        /// </summary>
        /// <param name="provider">Service provider</param>
        public NotifyIPAddressHandler(IServiceProviderSingleton provider)
        {
            this.provider = provider;
        }
    }
}
