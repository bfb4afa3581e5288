using System;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Makes http requests
    /// </summary>
    public interface IHttpRequestMaker
    {
        /// <summary>
        /// Make a GET request
        /// </summary>
        /// <param name="uri">Uri</param>
        /// <returns>Response body</returns>
        Task<byte[]> MakeRequestAsync(Uri uri);
    }
}
