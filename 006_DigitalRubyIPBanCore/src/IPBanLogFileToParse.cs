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
    public class IPBanLogFileToParse
    {
        public string FailedLoginRegex { get; set; }
        public string PlatformRegex { get; set; }
        public string SuccessfulLoginRegex { get; set; }
        public string PathAndMask { get; set; }
        public string ToStringXml() => throw new NotImplementedException();
    }
}
