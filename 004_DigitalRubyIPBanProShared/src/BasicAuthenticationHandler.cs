/*
 * Authenticates requests against one user name and password read in the constructor from creds.txt
 * in the application directory. Without usable credentials everyone is authenticated as
 * "anonymous" in the Guest role. With them, a matching Basic Authorization header yields the
 * Administrator role, and a mismatch is reported as a failed login. Setting ForceLogout makes one
 * authentication fail, which sends the Basic challenge.
 */
using System;
using System.IO;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;

using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Basic authentication handler
    /// </summary>
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        /// <summary>
        /// Force logout
        /// </summary>
        public static bool ForceLogout { get; set; }

        /// <summary>
        /// Expected Authorization header value built from the file's credentials; null when the
        /// file is missing or has fewer than two lines.
        /// </summary>
        private readonly string basic;
        private readonly string userName;

        private Task<AuthenticateResult> Success(string userName, string role)
        {
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(new Claim[]
            {
                new Claim(ClaimTypes.Name, userName),
                new Claim(ClaimTypes.Role, role)
            }, Scheme.Name)), Scheme.Name)));
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="options">Options</param>
        /// <param name="logger">Logger</param>
        /// <param name="encoder">Encoder</param>
        /// <param name="clock">Clock</param>
        public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
            UrlEncoder encoder, ISystemClock clock)
            : base(options, logger, encoder, clock)
        {
            // check for creds file in the app dir
            string filePath = Path.Combine(AppContext.BaseDirectory, "creds.txt");
            if (File.Exists(filePath))
            {
                string[] lines = File.ReadAllLines(filePath);
                // The first line is the user name and the second the password; further lines are
                // ignored.
                if (lines.Length > 1)
                {
                    userName = lines[0];
                    basic = IPBanProBaseAPI.CreateBasicAuthorization(lines[0], lines[1]);
                }
            }
        }

        /// <summary>
        /// Handle authentication
        /// </summary>
        /// <returns>Task</returns>
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // The flag is static, so the first request on any connection that sees it consumes it
            // and falls through to the challenge; the next request authenticates normally.
            if (ForceLogout)
            {
                ForceLogout = false;
            }
            else if (basic is null)
            {
                // no creds, no logout - everyone gets read on
                return Success("anonymous", "Guest");
            }
            else foreach (string authHeaderValue in Context.Request.Headers[HeaderNames.Authorization])
                {
                    if (authHeaderValue.StartsWith("Basic "))
                    {
                        // An exact string match with the stored value is tried first; otherwise
                        // the header is decoded, re-encoded and compared again.
                        if (basic == authHeaderValue)
                        {
                            return Success(userName, "Administrator");
                        }
                        else
                        {
                            string newBasic = IPBanProBaseAPI.ReEncodeBasicAuthorization(authHeaderValue, out string requestUserName, out string password);
                            if (basic == newBasic)
                            {
                                return Success(userName, "Administrator");
                            }
                            // A mismatch is reported as a failed login for the sent user name and
                            // the forwarded client IP, then the loop tries any further
                            // Authorization values.
                            IPBanPlugin.IPBanLoginFailed("IPBPWAU", requestUserName, Context.GetRemoteIPAddress(IPBanProExtensionMethods.RemoteAddressMode.Forwarded).ToString());
                        }
                    }
                    else
                    {
                        // A non-Basic Authorization value ends the loop with no result, so this
                        // handler neither accepts nor rejects it.
                        return Task.FromResult(AuthenticateResult.NoResult());
                    }
                }

            // Reached with no Authorization header, only non-matching Basic values, or a forced
            // logout; the challenge header prompts browsers to ask for credentials.
            Context.Response.Headers["WWW-Authenticate"] = "Basic";
            return Task.FromResult(AuthenticateResult.Fail("Access denied"));
        }
    }
}
