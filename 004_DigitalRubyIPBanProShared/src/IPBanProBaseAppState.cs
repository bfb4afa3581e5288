using Microsoft.Extensions.Configuration;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// What an app learns while AppMain starts it
    /// </summary>
    public class IPBanProBaseAppState
    {
        /// <summary>
        /// The configuration: appsettings.json beside the program, environment variables and the command line
        /// </summary>
        public IConfiguration Configuration { get; internal set; }

        /// <summary>
        /// The url the server listens on, or null if none was given
        /// </summary>
        public string ServerUrl { get; internal set; }
    }
}
