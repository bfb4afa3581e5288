/*
 * Sends one whois query and pulls the e-mail addresses out of the answer. The constructor splits a
 * default server written as host:port. QueryAsync uses that default when the caller names no
 * server. It retries network failures and timeouts up to the given count. ParseEmailAddresses
 * collects each distinct address, case-insensitively, with the label before it on its line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Whois client (RFC 3912: the query and a line break over tcp, the answer is all the server sends until it closes)
    /// </summary>
    public class DefaultWhoisQuery : IWhoisQuery
    {
        private static readonly Regex emailRegex = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)+", RegexOptions.Compiled);

        private readonly string defaultServer;
        private readonly int defaultPort;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="defaultServer">Server asked when a query names none, as host or host:port (the port then replaces the
        /// query's port), e.g. the configuration's WhoisServer</param>
        public DefaultWhoisQuery(string defaultServer)
        {
            defaultServer = defaultServer?.Trim();
            int colon = defaultServer?.LastIndexOf(':') ?? -1;
            // The port is split off only when there is exactly one colon, it is not the first
            // character and a number follows. For example, "whois.example.net:4343" gives that
            // host and port 4343, while "::1" is kept whole. Without a port, defaultPort stays 0.
            if (colon > 0 && defaultServer.IndexOf(':') == colon && int.TryParse(defaultServer[(colon + 1)..], out int port))
            {
                defaultPort = port;
                defaultServer = defaultServer[..colon];
            }
            this.defaultServer = defaultServer;
        }

        /// <inheritdoc />
        public async Task<WhoisResponse> QueryAsync(string query, string server = null, int port = 43, Encoding encoding = null, int timeout = 600, int retries = 10, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(server))
            {
                if (string.IsNullOrWhiteSpace(defaultServer))
                {
                    throw new InvalidOperationException("No whois server is set");
                }
                server = defaultServer;
                // The default server's own port wins over the port argument; with an explicit
                // server, the port argument is used as given.
                port = (defaultPort > 0 ? defaultPort : port);
            }
            encoding ??= Encoding.UTF8;
            // Up to retries + 1 attempts, e.g. 11 with the defaults. The exception of the last
            // attempt, or of any error type not listed, propagates.
            for (int attempt = 0; ; attempt++)
            {
                using var timeoutToken = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each attempt gets its own timeout of timeout milliseconds (600 by default), and
                // the caller's token can also cancel it.
                timeoutToken.CancelAfter(timeout);
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(server, port, timeoutToken.Token);
                    using NetworkStream stream = client.GetStream();
                    await stream.WriteAsync(encoding.GetBytes(query + "\r\n"), timeoutToken.Token);
                    using var reader = new StreamReader(stream, encoding);
                    // The answer is complete only when the server closes the connection.
                    string text = await reader.ReadToEndAsync(timeoutToken.Token);
                    return new WhoisResponse { EmailAddresses = ParseEmailAddresses(text) };
                }
                catch (Exception ex) when (attempt < retries && !token.IsCancellationRequested && (ex is SocketException || ex is IOException || ex is OperationCanceledException))
                {
                    // Caller cancellation is not retried; only socket, io and timeout errors are.
                    Logger.Debug("Whois query {0} to {1}:{2} failed, retrying: {3}", query, server, port, ex.Message);
                }
            }
        }

        /// <summary>
        /// The e-mail addresses of a whois answer, each once, with the text before it on its line (i.e. OrgAbuseEmail)
        /// </summary>
        private static IReadOnlyList<WhoisEmailAddress> ParseEmailAddresses(string text)
        {
            var addresses = new List<WhoisEmailAddress>();
            // The '\r' left at the end of each line does not matter, because the prefix is taken
            // from before the match.
            foreach (string line in text.Split('\n'))
            {
                foreach (Match match in emailRegex.Matches(line))
                {
                    if (!addresses.Any(a => a.Address.Equals(match.Value, StringComparison.OrdinalIgnoreCase)))
                    {
                        addresses.Add(new WhoisEmailAddress
                        {
                            Prefix = line[..match.Index].Trim().TrimEnd(':', '\'', '"', '<').Trim(),
                            Address = match.Value
                        });
                    }
                }
            }
            return addresses;
        }
    }
}
