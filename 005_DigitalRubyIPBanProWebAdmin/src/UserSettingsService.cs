using System;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using DigitalRuby.IPBanProShared;

namespace DigitalRuby.IPBanProWebAdmin
{
    public class UserSettingsService : BackgroundWorkerService
    {
        /// <summary>
        /// Delete data in the database older than this time
        /// </summary>
        public TimeSpan DeleteDataOlderThan { get; set; } = TimeSpan.FromDays(7.0);

        /// <summary>
        /// When sending recent history and blacklist to new clients, do not send data older than this
        /// </summary>
        public TimeSpan QueryRecentDataFrom { get; set; } = TimeSpan.FromDays(7.0);

        /// <summary>
        /// The current instance
        /// </summary>
        public static UserSettingsService Instance { get; private set; }

        public UserSettingsService(IServiceProviderSingleton provider) : base(provider)
        {
            // The static instance is set on every construction, so the last service built wins.
            Instance = this;
            LoadUserSettings();
        }

        /// <summary>
        /// Falls back to the default when the value is missing or not a valid TimeSpan string, such
        /// as "7.00:00:00".
        /// </summary>
        private TimeSpan ParseTimeSpan(string value, TimeSpan defaultValue)
        {
            if (!TimeSpan.TryParse(value, out TimeSpan result))
            {
                result = defaultValue;
            }
            return result;
        }

        private void LoadUserSettings()
        {
            IConfiguration configuration = base.Provider.GetRequiredService<IConfiguration>();
            // The current property values act as defaults, so a missing key keeps seven days.
            DeleteDataOlderThan = ParseTimeSpan(configuration["DeleteDataOlderThan"], DeleteDataOlderThan);
            QueryRecentDataFrom = ParseTimeSpan(configuration["QueryRecentDataFrom"], QueryRecentDataFrom);
        }

        protected override Task OnUpdate()
        {
            return base.OnUpdate();
        }
    }
}
