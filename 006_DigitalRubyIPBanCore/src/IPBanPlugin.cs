using System;
using System.Globalization;
using System.IO;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Lets a program report logins to the blocking service: each call writes a line to a log file beside the
    /// program, which the shipped config's LogFilesToParse names
    /// </summary>
    public static class IPBanPlugin
    {
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Log file the lines go to
        /// </summary>
        public static string LogFileName { get; } = Path.Combine(AppContext.BaseDirectory, "ipbanplugin.log");

        private static void WriteLine(string type, string source, string userName, string remoteIpAddress)
        {
            // the user name comes last, so that any character in it but a line break still parses
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ss.fffZ} ipban {1}, ip address: {2}, source: {3}, user: {4}\n",
                IPBanService.UtcNow, type, remoteIpAddress, source?.Replace(",", string.Empty), userName?.Replace('\r', ' ').Replace('\n', ' '));
            try
            {
                lock (syncRoot)
                {
                    ExtensionMethods.Retry(() => File.AppendAllText(LogFileName, line), 100, 5);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Report a failed login
        /// </summary>
        /// <param name="source">Source</param>
        /// <param name="userName">User name</param>
        /// <param name="remoteIpAddress">Remote ip address</param>
        public static void IPBanLoginFailed(string source, string userName, string remoteIpAddress)
        {
            WriteLine("failed login", source, userName, remoteIpAddress);
        }

        /// <summary>
        /// Report a successful login
        /// </summary>
        /// <param name="source">Source</param>
        /// <param name="userName">User name</param>
        /// <param name="remoteIpAddress">Remote ip address</param>
        public static void IPBanLoginSucceeded(string source, string userName, string remoteIpAddress)
        {
            WriteLine("successful login", source, userName, remoteIpAddress);
        }
    }
}
