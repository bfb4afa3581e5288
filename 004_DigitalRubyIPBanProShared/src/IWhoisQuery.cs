using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Whois query service
    /// </summary>
    public interface IWhoisQuery
    {
        /// <summary>
        /// Query a domain
        /// </summary>
        /// <param name="query">Query</param>
        /// <param name="server">Whois server to use</param>
        /// <param name="port">Whois port</param>
        /// <param name="encoding">Encoding</param>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <param name="retries">Retries</param>
        /// <param name="token">Cancellation token</param>
        /// <returns>Response</returns>
        Task<WhoisResponse> QueryAsync(string query, string server = null, int port = 43, Encoding encoding = null, int timeout = 600, int retries = 10, CancellationToken token = default);
    }
}
