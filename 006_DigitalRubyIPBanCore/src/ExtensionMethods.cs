using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Extension and helper methods used throughout the application
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Block until a task completes, throwing its own exception rather than an aggregate exception
        /// </summary>
        /// <param name="task">Task</param>
        public static void Sync(this Task task)
        {
            task.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Block until a task completes and return its result, throwing its own exception rather than an aggregate exception
        /// </summary>
        /// <typeparam name="T">Result type</typeparam>
        /// <param name="task">Task</param>
        /// <returns>Result</returns>
        public static T Sync<T>(this Task<T> task)
        {
            return task.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Write all text to a file, retrying if the write fails (e.g. the file is locked)
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="text">Text</param>
        /// <param name="millisecondsBetweenRetry">Milliseconds to wait between attempts</param>
        /// <param name="retryCount">Number of attempts</param>
        public static void FileWriteAllTextWithRetry(this string fileName, string text, int millisecondsBetweenRetry, int retryCount)
        {
            Retry(() => File.WriteAllText(fileName, text), millisecondsBetweenRetry, retryCount);
        }

        /// <summary>
        /// Write all text to a file, retrying up to 10 times 200 milliseconds apart if the write fails
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="text">Text</param>
        /// <returns>Task</returns>
        public static Task FileWriteAllTextWithRetryAsync(this string fileName, string text)
        {
            return RetryAsync(() => File.WriteAllTextAsync(fileName, text), 200, 10);
        }

        /// <summary>
        /// Copy a file, overwriting the destination and creating its folder, retrying if the copy fails
        /// </summary>
        /// <param name="sourceFile">Source file</param>
        /// <param name="destFile">Destination file</param>
        /// <param name="millisecondsBetweenRetry">Milliseconds to wait between attempts</param>
        /// <param name="retryCount">Number of attempts</param>
        public static void FileCopyWithRetry(string sourceFile, string destFile, int millisecondsBetweenRetry, int retryCount)
        {
            Retry(() =>
            {
                string dir = Path.GetDirectoryName(destFile);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.Copy(sourceFile, destFile, true);
            }, millisecondsBetweenRetry, retryCount);
        }

        /// <summary>
        /// Delete a file if it exists, retrying if the delete fails
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="millisecondsBetweenRetry">Milliseconds to wait between attempts</param>
        /// <param name="retryCount">Number of attempts</param>
        public static void FileDeleteWithRetry(string fileName, int millisecondsBetweenRetry, int retryCount)
        {
            Retry(() =>
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }, millisecondsBetweenRetry, retryCount);
        }

        /// <summary>
        /// Delete a folder and everything in it if it exists, retrying if the delete fails
        /// </summary>
        /// <param name="directory">Folder</param>
        /// <param name="millisecondsBetweenRetry">Milliseconds to wait between attempts</param>
        /// <param name="retryCount">Number of attempts</param>
        public static void DirectoryDeleteWithRetry(this string directory, int millisecondsBetweenRetry, int retryCount)
        {
            Retry(() =>
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }, millisecondsBetweenRetry, retryCount);
        }

        /// <summary>
        /// Run an action, trying again after a wait if it throws. The last exception is thrown when every attempt failed;
        /// an OperationCanceledException is thrown at once.
        /// </summary>
        /// <param name="action">Action</param>
        /// <param name="millisecondsBetweenRetry">Milliseconds to wait between attempts</param>
        /// <param name="retryCount">Number of attempts</param>
        public static void Retry(Action action, int millisecondsBetweenRetry, int retryCount)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex) when (attempt < retryCount && ex is not OperationCanceledException)
                {
                    Thread.Sleep(millisecondsBetweenRetry);
                }
            }
        }

        /// <summary>
        /// Run an async action, trying again after a wait if it throws. The last exception is thrown when every attempt
        /// failed; an OperationCanceledException is thrown at once.
        /// </summary>
        /// <param name="action">Action</param>
        /// <param name="millisecondsBetweenRetry">Milliseconds to wait between attempts</param>
        /// <param name="retryCount">Number of attempts</param>
        /// <returns>Task</returns>
        public static async Task RetryAsync(Func<Task> action, int millisecondsBetweenRetry, int retryCount)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await action();
                    return;
                }
                catch (Exception ex) when (attempt < retryCount && ex is not OperationCanceledException)
                {
                    await Task.Delay(millisecondsBetweenRetry);
                }
            }
        }

        /// <summary>
        /// Convert a string to a read only secure string
        /// </summary>
        /// <param name="s">String</param>
        /// <returns>Secure string, or null if s is null</returns>
        public static SecureString ToSecureString(this string s)
        {
            if (s == null)
            {
                return null;
            }
            var secure = new SecureString();
            foreach (char c in s)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes of a string, as lower case hex (64 characters)
        /// </summary>
        /// <param name="s">String</param>
        /// <returns>Hex hash</returns>
        public static string ToSHA256String(this string s)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(s ?? string.Empty));
            return Convert.ToHexStringLower(hash);
        }

        /// <summary>
        /// Readable form of a time span, e.g. "2 days, 3 hours, 5 minutes"
        /// </summary>
        /// <param name="span">Time span</param>
        /// <returns>String</returns>
        public static string HumanReadableString(this TimeSpan span)
        {
            span = span.Duration();
            var parts = new List<string>();
            void Add(int value, string unit)
            {
                if (value != 0)
                {
                    parts.Add(value.ToString(CultureInfo.InvariantCulture) + " " + unit + (value == 1 ? string.Empty : "s"));
                }
            }
            Add(span.Days, "day");
            Add(span.Hours, "hour");
            Add(span.Minutes, "minute");
            Add(span.Seconds, "second");
            return parts.Count == 0 ? "0 seconds" : string.Join(", ", parts);
        }

        /// <summary>
        /// Throw ArgumentNullException if an object is null
        /// </summary>
        /// <typeparam name="T">Type</typeparam>
        /// <param name="obj">Object</param>
        /// <param name="name">Parameter name</param>
        public static void ThrowIfNull<T>(this T obj, string name)
        {
            if (obj is null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Convert unix milliseconds to a UTC date time
        /// </summary>
        /// <param name="ms">Milliseconds since 1970-01-01 UTC</param>
        /// <returns>UTC date time</returns>
        public static DateTime ToDateTimeUnixMilliseconds(this long ms)
        {
            return DateTime.UnixEpoch.AddMilliseconds(ms);
        }

        /// <summary>
        /// Invariant culture string of an int
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>String</returns>
        public static string ToStringInvariant(this int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clamp a time span between a minimum and a maximum
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="min">Minimum</param>
        /// <param name="max">Maximum</param>
        /// <returns>Clamped value</returns>
        public static TimeSpan Clamp(this TimeSpan value, TimeSpan min, TimeSpan max)
        {
            return (value < min ? min : (value > max ? max : value));
        }

        /// <summary>
        /// Compare two ip addresses, IPv4 addresses compared in their IPv4 mapped IPv6 form
        /// </summary>
        /// <param name="a">First ip address</param>
        /// <param name="b">Second ip address</param>
        /// <returns>True if equal</returns>
        public static bool EqualsWithMapToIPv6(this System.Net.IPAddress a, System.Net.IPAddress b)
        {
            if (a is null || b is null)
            {
                return a is null && b is null;
            }
            if (a.AddressFamily != b.AddressFamily)
            {
                a = a.MapToIPv6();
                b = b.MapToIPv6();
            }
            return a.Equals(b);
        }

        /// <summary>
        /// Parse a long with the invariant culture
        /// </summary>
        /// <param name="s">String, may be null</param>
        /// <returns>The value, or 0 if s is null, empty or not a number</returns>
        public static long ToLongInvariant(this string s)
        {
            long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value);
            return value;
        }

        /// <summary>
        /// Xml of a document, indented with two spaces
        /// </summary>
        /// <param name="doc">Xml document</param>
        /// <returns>Indented xml</returns>
        public static string PrettyPrint(this XmlDocument doc)
        {
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                NewLineHandling = NewLineHandling.Replace,
                Encoding = new UTF8Encoding(false),
                OmitXmlDeclaration = (doc.FirstChild is not XmlDeclaration)
            };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    doc.Save(writer);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Write an int with 7 bits per byte, the high bit meaning more bytes follow
        /// </summary>
        /// <param name="writer">Writer</param>
        /// <param name="value">Value</param>
        public static void Write7BitEncodedInt32(this BinaryWriter writer, int value)
        {
            writer.Write7BitEncodedInt(value);
        }

        /// <summary>
        /// Read an int written by Write7BitEncodedInt32
        /// </summary>
        /// <param name="reader">Reader</param>
        /// <returns>Value</returns>
        public static int Read7BitEncodedInt32(this BinaryReader reader)
        {
            return reader.Read7BitEncodedInt();
        }
    }
}
