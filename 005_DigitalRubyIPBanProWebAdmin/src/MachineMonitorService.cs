/*
 * Once a minute, this checks when each stored machine last reported and sends an alert through the
 * injected notifier for any machine silent longer than five minutes. A set of machine ids records
 * which machines have already been alerted, so one outage produces one message rather than one per
 * tick. A machine's id is cleared once it reports again. Nothing is checked, and the set is left
 * unchanged, when there is no settings row or the notifier cannot send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanCore;

using Microsoft.EntityFrameworkCore;

namespace DigitalRuby.IPBanProWebAdmin
{
    public class MachineMonitorService : BackgroundWorkerService
    {
        private static readonly TimeSpan maxCommunicationOutageTime = TimeSpan.FromMinutes(5.0);
        private readonly INotifier notifier;

        /// <summary>
        /// Held only in memory, so it starts empty with each service instance and any outage still
        /// ongoing at that point is alerted again.
        /// </summary>
        private readonly HashSet<long> machineIdsNotifiedOfFailure = new HashSet<long>();

        public MachineMonitorService(INotifier notifier, IServiceProviderSingleton provider) : base(provider)
        {
            this.notifier = notifier;
            Interval = TimeSpan.FromMinutes(1.0);
        }

        protected override async Task OnUpdate()
        {
            using var db = Provider.GetIPBanProWebAdminDB();
            Settings? settings = await db.Settings.FirstOrDefaultAsync();
            if (settings is null || !notifier.CanSendNotifications)
            {
                return;
            }
            DateTime now = IPBanService.UtcNow;
            foreach (var machine in await db.Machines.ToArrayAsync())
            {
                // Example: an UpdatedAt six minutes before now gives 6 > 5, so it alerts. Exactly
                // five minutes is not greater and counts as healthy.
                if ((now - machine.UpdatedAt) > MachineMonitorService.maxCommunicationOutageTime)
                {
                    if (!machineIdsNotifiedOfFailure.Contains(machine.Id))
                    {
                        var notification = new Notification
                        {
                            Subject = "Machine Communication Error with IPBan Pro Web Admin",
                            Body = $"Machine {machine.FQDN} has not communicated with IPBan Pro Web Admin for at least {MachineMonitorService.maxCommunicationOutageTime.TotalSeconds:0.00} seconds",
                            ToAddresses = settings.SmtpToAddresses
                        };
                        try
                        {
                            await notifier.SendNotificationAsync(notification);
                            // The id is added only after a successful send, so a failed send is
                            // retried on the next tick.
                            machineIdsNotifiedOfFailure.Add(machine.Id);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Error sending machine communication error notification", ex);
                        }
                    }
                }
                else
                {
                    // Removing the id on recovery lets a later outage of the same machine alert
                    // again.
                    machineIdsNotifiedOfFailure.Remove(machine.Id);
                }
            }
        }
    }
}
