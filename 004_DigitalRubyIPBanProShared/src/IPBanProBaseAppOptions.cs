using System;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Options an app sets before AppMain runs it
    /// </summary>
    public class IPBanProBaseAppOptions
    {
        /// <summary>
        /// True to refuse to start when no server url (--urls or --server.urls) is given
        /// </summary>
        public bool RequireServerUrl { get; set; }

        /// <summary>
        /// Raised once the server listens on its url
        /// </summary>
        public event Action<IPBanProBaseApp> Running;

        /// <summary>
        /// Called when the app shuts down
        /// </summary>
        public Action<IPBanProBaseApp> Stopped { get; set; }

        /// <summary>
        /// Raise the Running event
        /// </summary>
        /// <param name="app">App that is running</param>
        internal void OnRunning(IPBanProBaseApp app)
        {
            Running?.Invoke(app);
        }
    }
}
