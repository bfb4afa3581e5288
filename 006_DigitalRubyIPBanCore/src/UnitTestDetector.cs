using System;
using System.Linq;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Detects whether the code runs inside a unit test host
    /// </summary>
    public static class UnitTestDetector
    {
        /// <summary>
        /// True if an xunit or test host assembly is loaded in the process
        /// </summary>
        public static bool Running { get; } = AppDomain.CurrentDomain.GetAssemblies().Any(a =>
        {
            string name = a.GetName().Name ?? string.Empty;
            return name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("testhost", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Microsoft.TestPlatform", StringComparison.OrdinalIgnoreCase);
        });
    }
}
