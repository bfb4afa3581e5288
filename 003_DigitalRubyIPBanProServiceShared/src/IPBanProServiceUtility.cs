using System;
using System.IO;

namespace DigitalRuby.IPBanProServiceShared
{
    /// <summary>
    /// Files of the service
    /// </summary>
    public static class IPBanProServiceUtility
    {
        /// <summary>
        /// File beside the program that keeps the machine's id across runs
        /// </summary>
        public static string MachineGuidFileName { get; } = Path.Combine(AppContext.BaseDirectory, "machineguid.txt");
    }
}
