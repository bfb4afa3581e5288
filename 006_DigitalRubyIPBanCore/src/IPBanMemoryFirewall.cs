using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanCore
{
    public class IPBanMemoryFirewall
    {
        public IEnumerable<string> GetRuleNames(string ruleNamePrefix) => throw new NotImplementedException();
        public Task BlockIPAddresses(string ruleNamePrefix, IEnumerable<IPAddressRange> ranges) => throw new NotImplementedException();
        public void DeleteRule(string ruleName) => throw new NotImplementedException();
        public bool IsIPAddressBlocked(string ipAddress, out string ruleName) => throw new NotImplementedException();
    }
}
