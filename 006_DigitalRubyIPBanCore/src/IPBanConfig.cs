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
    public class IPBanConfig
    {
        public static string ChangeConfigAppSetting(string config, string key, string newValue) => throw new NotImplementedException();
        public static string GetConfigAppSetting(string config, string key) => throw new NotImplementedException();
        public static IPBanConfig LoadFromXml(string xml) => throw new NotImplementedException();
        public static string CleanMultilineString(string s) => throw new NotImplementedException();
        public static string ValidateRegex(string regex, RegexOptions options) => throw new NotImplementedException();
        public IEnumerable<IPBanLogFileToParse> LogFilesToParse => throw new NotImplementedException();
        public EventViewerExpressions WindowsEventViewerExpressionsToBlock => throw new NotImplementedException();
        public EventViewerExpressions WindowsEventViewerExpressionsToNotify => throw new NotImplementedException();
    }
}
