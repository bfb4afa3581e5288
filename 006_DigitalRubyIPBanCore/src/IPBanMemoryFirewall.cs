using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Firewall kept in memory: named rules, each a set of blocked ip address ranges. The program blocks through it
    /// instead of the operating system's firewall.
    /// </summary>
    public class IPBanMemoryFirewall
    {
        private readonly Dictionary<string, HashSet<IPAddressRange>> rules = new Dictionary<string, HashSet<IPAddressRange>>();

        /// <summary>
        /// Names of the rules starting with a prefix
        /// </summary>
        /// <param name="ruleNamePrefix">Rule name prefix, null or empty for all rules</param>
        /// <returns>Rule names</returns>
        public IEnumerable<string> GetRuleNames(string ruleNamePrefix)
        {
            lock (rules)
            {
                return rules.Keys.Where(k => string.IsNullOrEmpty(ruleNamePrefix) || k.StartsWith(ruleNamePrefix)).ToArray();
            }
        }

        /// <summary>
        /// Create or replace a rule so that it blocks exactly the given ranges
        /// </summary>
        /// <param name="ruleName">Rule name</param>
        /// <param name="ranges">Ranges to block</param>
        /// <returns>Task</returns>
        public Task BlockIPAddresses(string ruleName, IEnumerable<IPAddressRange> ranges)
        {
            var set = new HashSet<IPAddressRange>(ranges);
            lock (rules)
            {
                rules[ruleName] = set;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Delete a rule; nothing happens if it does not exist
        /// </summary>
        /// <param name="ruleName">Rule name</param>
        public void DeleteRule(string ruleName)
        {
            lock (rules)
            {
                rules.Remove(ruleName);
            }
        }

        /// <summary>
        /// Whether a rule blocks an ip address
        /// </summary>
        /// <param name="ipAddress">Ip address</param>
        /// <param name="ruleName">Name of the first rule found that blocks it, or null</param>
        /// <returns>True if blocked</returns>
        public bool IsIPAddressBlocked(string ipAddress, out string ruleName)
        {
            ruleName = null;
            if (!IPAddress.TryParse(ipAddress, out IPAddress ip))
            {
                return false;
            }
            lock (rules)
            {
                foreach (KeyValuePair<string, HashSet<IPAddressRange>> rule in rules)
                {
                    if (rule.Value.Any(r => r.Contains(ip)))
                    {
                        ruleName = rule.Key;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
