using System;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Singleton interface for generating secure tokens
    /// </summary>
    public interface ITokenService
    {
        /// <summary>
        /// Create a base 64, secure random token
        /// </summary>
        /// <param name="key">Key, hashed for use in generating the token</param>
        /// <param name="duration">Duration after which the token is no longer valid</param>
        /// <returns>Token</returns>
        string GetToken(string key, TimeSpan duration);
    }
}
