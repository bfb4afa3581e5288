/*
 * Keeps the country picker's name list current by fetching country names from the API. It retries
 * every minute until one fetch succeeds and then refreshes once a day.
 */
using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;
using System;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProWebAdmin
{
    public class CountryPickerServiceAutoUpdate : BackgroundWorkerService
    {
        private readonly TimeSpan interval = TimeSpan.FromDays(1.0);
        private readonly TimeSpan intervalFail = TimeSpan.FromMinutes(1.0);

        private readonly IPBanProAPI api = new IPBanProAPI();
        private bool gotData;

        public CountryPickerServiceAutoUpdate(IServiceProviderSingleton provider)
            : base(provider)
        {
            // gotData starts false, so the first interval is the one-minute retry.
            UpdateTimerInterval();
        }

        protected override async Task OnUpdate()
        {
            try
            {
                if (!Provider.TryGetService(out ICountryPicker countryPicker))
                {
                    throw new ApplicationException("Failed to find ICountryPicker to auto update");
                }
                IPAddressCountryNamesModel mapping = await api.GetCountryNamesAsync();
                countryPicker.Update(mapping);
                // A success switches the schedule to the one-day interval.
                gotData = true;
                UpdateTimerInterval();
            }
            catch
            {
                gotData = false;
                // The flag is cleared and the exception is rethrown, so the caller sees the
                // failure.
                throw;
            }
        }

        protected override void OnDispose()
        {
            base.OnDispose();
            // The API client lives as long as the service and is released only here, after the
            // base cleanup.
            api.Dispose();
        }

        private void UpdateTimerInterval()
        {
            Interval = (gotData ? interval : intervalFail);
        }
    }
}
