using System;
using System.Text;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Shared helpers of the api clients
    /// </summary>
    public static class IPBanProBaseAPI
    {
        /// <summary>
        /// Create a basic authorization header value
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="password">Password, as it is to be compared: creds.txt holds the SHA-256 hex of the password</param>
        /// <returns>Header value, "Basic " and the base64 of "user:password"</returns>
        public static string CreateBasicAuthorization(string userName, string password)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
        }

        /// <summary>
        /// Read a basic authorization header value sent by a person and encode it again with the
        /// SHA-256 hex of the password, the form creds.txt and the service use.
        /// </summary>
        /// <param name="authorization">Header value</param>
        /// <param name="userName">Receives the user name</param>
        /// <param name="password">Receives the plain password</param>
        /// <returns>Header value in the stored form, or null if the header is not basic authorization</returns>
        public static string ReEncodeBasicAuthorization(string authorization, out string userName, out string password)
        {
            userName = password = null;
            if (authorization is null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authorization["Basic ".Length..].Trim()));
                int colon = decoded.IndexOf(':');
                if (colon < 0)
                {
                    return null;
                }
                userName = decoded[..colon];
                password = decoded[(colon + 1)..];
                return CreateBasicAuthorization(userName, password.ToSHA256String());
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
