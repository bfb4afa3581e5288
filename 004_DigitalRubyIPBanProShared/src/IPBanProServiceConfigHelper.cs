/*
 * Rewrites the server url app settings in a config file's text for a given server. ChangeConfig
 * cleans the url, then calls ReplaceUrl once for each of five setting keys in turn, passing the
 * text from one call to the next. ReplaceUrl builds the value for its key and lets
 * IPBanConfig.ChangeConfigAppSetting put it into the text.
 */
using System;
using System.Security;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProShared
{
    public static class IPBanProServiceConfigHelper
    {
        private static string ReplaceUrl(string config, string serverUrl, string key, string method)
        {
            string url = null;
            string query = "?ip=###IPADDRESS###&fqdn=###MACHINENAME###&guid=###GUID###&version=###VERSION###&osname=###OSNAME###&osversion=###OSVERSION###";

            if (method == "BlackListed")
            {
                query += "&remoteIp=###BLACKLISTEDIPADDRESS###&banned=###BLACKLISTEDIPADDRESSBANNED###&userName=###USERNAME###&source=###SOURCE###";
            }
            else if (method == "LoginFailed")
            {
                query += "&remoteIp=###FAILEDIPADDRESS###&userName=###USERNAME###&source=###SOURCE###";
            }
            else if (method == "LoginSucceeded")
            {
                query += "&remoteIp=###SUCCEEDEDIPADDRESS###&userName=###USERNAME###&source=###SOURCE###";
            }
            else if (key.Contains("WebSocket", StringComparison.OrdinalIgnoreCase))
            {
                query = string.Empty;
                url = SecurityElement.Escape(serverUrl.Replace("http://", "ws://").Replace("https://", "wss://"));
            }
            else
            {
                query += "&remoteIp=###REMOTEIPADDRESS###";
            }
            // Escaped because the value goes into XML. For example, "&fqdn=" is stored as
            // "&amp;fqdn=".
            url ??= SecurityElement.Escape(serverUrl + "/api/" + method + query);

            return IPBanConfig.ChangeConfigAppSetting(config, key, url);
        }

        /// <summary>
        /// Change the config settings
        /// </summary>
        /// <param name="config">Config settings file text</param>
        /// <param name="serverUrl">Server url</param>
        /// <returns>New config settings file text</returns>
        public static string ChangeConfig(string config, string serverUrl)
        {
            // A blank url returns the text unchanged.
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return config;
            }

            serverUrl = serverUrl.Trim().Trim('/', '?');
            config = ReplaceUrl(config, serverUrl, "GetUrlStart", "ClientStart");
            config = ReplaceUrl(config, serverUrl, "GetUrlStop", "ClientStop");
            config = ReplaceUrl(config, serverUrl, "GetUrlUpdate", "ClientUpdate");
            config = ReplaceUrl(config, serverUrl, "GetUrlConfig", "ClientConfig");
            config = ReplaceUrl(config, serverUrl, "IPBanPro_UrlWebSocket", "WebSocket");

            return config;
        }
    }
}
