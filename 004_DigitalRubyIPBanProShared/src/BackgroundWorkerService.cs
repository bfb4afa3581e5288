using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Background worker service
    /// </summary>
    public abstract class BackgroundWorkerService : BackgroundService
    {
        /// <summary>
        /// Bounds used by Interval: any assigned value is clamped to between one second and one
        /// day.
        /// </summary>
        private static readonly TimeSpan oneSecond = TimeSpan.FromSeconds(1.0);
        private static readonly TimeSpan oneMinute = TimeSpan.FromMinutes(1.0);
        private static readonly TimeSpan oneDay = TimeSpan.FromDays(1.0);

        private CancellationToken stoppingToken;
        private bool disposed;

        /// <summary>
        /// Initial delay before service starts processing
        /// </summary>
        public TimeSpan InitialDelay { get; set; } = oneSecond;

        private TimeSpan interval = oneMinute;

        private int inUpdate;

        /// <summary>
        /// Provides access to main application singletons
        /// </summary>
        protected IServiceProviderSingleton Provider { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="provider">Provider</param>
        public BackgroundWorkerService(IServiceProviderSingleton provider)
        {
            Provider = provider;
        }

        /// <summary>
        /// Determines if the service is active or not
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// If true, this service requires calling Update manually (i.e. background service will be in unit tests).
        /// </summary>
        public bool RequireManualUpdate { get; set; }

        /// <summary>
        /// Start the service
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        public override async Task StartAsync(CancellationToken cancellationToken = default)
        {
            // Repeated starts are ignored while active; an OnStart failure is logged and the base
            // service still starts.
            if (!Active)
            {
                Active = true;
                Logger.Warn(GetType().Name + " is starting.");
                try
                {
                    await OnStart();
                }
                catch (Exception ex)
                {
                    Logger.Error("Error in OnStart for " + GetType().FullName, ex);
                }
                await base.StartAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Stop the service
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        public override async Task StopAsync(CancellationToken cancellationToken = default)
        {
            // Stop only runs once per start; OnStop errors are logged so the base stop still
            // happens.
            if (Active)
            {
                Active = false;
                Logger.Info(GetType().Name + " is stopping.");
                try
                {
                    await OnStop();
                }
                catch (Exception ex)
                {
                    Logger.Error("Error in OnStop for " + GetType().FullName, ex);
                }
                await base.StopAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Called in the background to perform the service action - derived classes should override OnUpdate
        /// </summary>
        public async Task Update()
        {
            if (!Active)
            {
                return;
            }

            bool acquiredLock = false;
            try
            {
                while (!stoppingToken.IsCancellationRequested && !disposed)
                {
                    // Spin on inUpdate so at most one OnUpdate runs at a time; others wait in 20
                    // ms steps.
                    if (Interlocked.CompareExchange(ref inUpdate, 1, 0) == 0 && inUpdate == 1)
                    {
                        acquiredLock = true;
                        break;
                    }
                    await Task.Delay(20, stoppingToken);
                }

                // If cancellation or disposal ends the wait without the lock, OnUpdate does not run;
                // cancellation during the delay throws and is logged instead.
                if (acquiredLock)
                {
                    await OnUpdate();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in Update for " + GetType().FullName, ex);
            }
            finally
            {
                // Only the caller that took the lock clears it, so a waiter that gave up cannot
                // release another's lock.
                if (acquiredLock)
                {
                    inUpdate = 0;
                }
            }
        }

        /// <summary>
        /// Called before the service starts
        /// </summary>
        /// <returns>Task</returns>
        protected virtual Task OnStart()
        {
            return Task.CompletedTask;
        }


        /// <summary>
        /// Called after the service stops
        /// </summary>
        /// <returns>Task</returns>
        protected virtual Task OnStop()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when object is disposed
        /// </summary>
        protected virtual void OnDispose() { }

        /// <summary>
        /// Called in the background to perform the service action - derived classes should override OnUpdate
        /// </summary>
        /// <returns>Task</returns>
        protected virtual Task OnUpdate()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Execute background task
        /// </summary>
        /// <param name="stoppingToken">Stopping token</param>
        /// <returns>Task</returns>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Stopwatch timer = Stopwatch.StartNew();
            this.stoppingToken = stoppingToken;

            // Manual-update services skip the initial delay because the loop below never calls
            // Update for them.
            if (!RequireManualUpdate)
            {
                await Task.Delay(InitialDelay, stoppingToken);
            }

            while (!stoppingToken.IsCancellationRequested && !disposed)
            {
                if (RequireManualUpdate || !Active)
                {
                    // Polling without the token means this wait does not cancel early; the loop
                    // condition catches cancellation within 20 ms.
                    await Task.Delay(20);
                    continue;
                }
                await Update();
                // Update time counts toward the interval: a 60 s interval with a 10 s update waits
                // 50 s; an overrunning update waits zero.
                TimeSpan delay = interval - timer.Elapsed;
                if (delay.Ticks > 0)
                {
                    try
                    {
                        await Task.Delay(delay, stoppingToken);
                    }
                    catch
                    {

                    }
                }
                timer.Restart();
            }
        }

        /// <summary>
        /// Update interval
        /// </summary>
        public TimeSpan Interval
        {
            get { return interval; }
            set { interval = value.Clamp(oneSecond, oneDay); }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public override void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                Active = false;
                OnDispose();
                // cancels the stopping token, so ExecuteAsync leaves its wait
                base.Dispose();
            }
        }

        /// <summary>
        /// Run this task in the background
        /// </summary>
        /// <param name="cancelToken">Cancel token to close the background task</param>
        public void RunInBackground(CancellationToken cancelToken)
        {
            // Fire-and-forget loop independent of the hosted-service ExecuteAsync; it disposes the
            // service when it ends.
            Task.Run(async () =>
            {
                try
                {
                    await StartAsync(cancelToken);
                    while (Active && !cancelToken.IsCancellationRequested)
                    {
                        await Update();
                        // Unlike ExecuteAsync, the full Interval is waited after each update, not
                        // reduced by the update's run time. A cancel ends the wait and the loop, and
                        // the service is stopped below.
                        try
                        {
                            await Task.Delay(Interval, cancelToken);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                    await StopAsync(cancelToken);
                }
                catch (Exception ex)
                {
                    Logger.Error("Error in " + GetType().Name + ".RunInBackground", ex);
                }
                finally
                {
                    try
                    {
                        Dispose();
                    }
                    catch
                    {

                    }
                }
            }).GetAwaiter();
        }
    }
}
