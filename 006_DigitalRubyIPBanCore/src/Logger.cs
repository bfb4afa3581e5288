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
    public static class Logger
    {
        public static void Error(Exception ex) => throw new NotImplementedException();
        public static void Error(string format, params object[] args) => throw new NotImplementedException();
        public static void Warn(string format, params object[] args) => throw new NotImplementedException();
        public static void Info(string format, params object[] args) => throw new NotImplementedException();
        public static void Debug(string format, params object[] args) => throw new NotImplementedException();
        public static global::NLog.LogLevel GetNLogLevel(Microsoft.Extensions.Logging.LogLevel logLevel) => throw new NotImplementedException();
    }
}
