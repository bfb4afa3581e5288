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
    public static class ExtensionMethods
    {
        public static void Sync(this Task task) => throw new NotImplementedException();
        public static T Sync<T>(this Task<T> task) => throw new NotImplementedException();
        public static void FileWriteAllTextWithRetry(this string fileName, string text, int millisecondsBetweenRetry, int retryCount) => throw new NotImplementedException();
        public static Task FileWriteAllTextWithRetryAsync(this string fileName, string text) => throw new NotImplementedException();
        public static void FileCopyWithRetry(string sourceFile, string destFile, int millisecondsBetweenRetry, int retryCount) => throw new NotImplementedException();
        public static void FileDeleteWithRetry(string fileName, int millisecondsBetweenRetry, int retryCount) => throw new NotImplementedException();
        public static void DirectoryDeleteWithRetry(this string directory, int millisecondsBetweenRetry, int retryCount) => throw new NotImplementedException();
        public static void Retry(Action action, int millisecondsBetweenRetry, int retryCount) => throw new NotImplementedException();
        public static Task RetryAsync(Func<Task> action, int millisecondsBetweenRetry, int retryCount) => throw new NotImplementedException();
        public static SecureString ToSecureString(this string s) => throw new NotImplementedException();
        public static string ToSHA256String(this string s) => throw new NotImplementedException();
        public static string HumanReadableString(this TimeSpan span) => throw new NotImplementedException();
        public static void ThrowIfNull<T>(this T obj, string name) => throw new NotImplementedException();
        public static DateTime ToDateTimeUnixMilliseconds(this long ms) => throw new NotImplementedException();
        public static string ToStringInvariant(this int value) => throw new NotImplementedException();
        public static TimeSpan Clamp(this TimeSpan value, TimeSpan min, TimeSpan max) => throw new NotImplementedException();
        public static bool EqualsWithMapToIPv6(this System.Net.IPAddress a, System.Net.IPAddress b) => throw new NotImplementedException();
        public static long ToLongInvariant(this string s) => throw new NotImplementedException();
        public static string PrettyPrint(this System.Xml.XmlDocument doc) => throw new NotImplementedException();
        public static void Write7BitEncodedInt32(this BinaryWriter writer, int value) => throw new NotImplementedException();
        public static int Read7BitEncodedInt32(this BinaryReader reader) => throw new NotImplementedException();
    }
}
