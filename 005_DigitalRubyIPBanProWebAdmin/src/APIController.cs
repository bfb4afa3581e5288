/*
 * Serves an authorized JSON API over the web admin database: agent machines report their start,
 * stop and update status, fetch the shared configuration XML and pull allow and block lists, while
 * an admin views and edits machines, settings and recent login activity. Almost every action opens
 * its own database context from the injected provider, passing true on the query-only paths, and
 * disposes it before the response is sent. The settings GET projects the appSettings keys of the
 * stored configuration XML onto SettingsUpdateModel properties by reflection, and the settings
 * POST writes the edited properties back into that XML. Edits to a machine or to settings go
 * through AttempModelUpdate, which receives the update work and the response choice as delegates.
 * Unbanning sends each address to every registered IIPAddressEventHandler and can first append the
 * addresses to the Whitelist app setting of the stored configuration.
 */
using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace DigitalRuby.IPBanProWebAdmin
{
    /// <summary>
    /// API controller
    /// </summary>
    [Authorize, APIControllerExceptionAttribute, Produces("application/json")]
    [RateLimit(publicWindowSeconds: 1, publicCount: 100, privateWindowSeconds: 1, privateCount: 100)]
    public class APIController : Controller
    {
        /// <summary>
        /// Creates a database context per call and resolves the lookup, country picker, notifier,
        /// user settings and event handler services that the actions need.
        /// </summary>
        private readonly IServiceProviderSingleton provider;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="provider">Service provider</param>
        public APIController(IServiceProviderSingleton provider)
        {
            this.provider = provider;
        }

        #region Get

        /// <summary>
        /// Get status
        /// </summary>
        /// <returns>Status</returns>
        [HttpGet, ResponseCache(Duration = 0, Location = ResponseCacheLocation.None)]
        public IActionResult Status()
        {
            // Returns a fixed success payload without touching the database or any service, so a
            // reply shows only that the app and its authorization pipeline answered.
            return Json(new SuccessResult<string>("OK"));
        }

        /// <summary>
        /// Start client
        /// </summary>
        /// <param name="ip">IP address</param>
        /// <param name="remoteIp">Remote IP address</param>
        /// <param name="fqdn">Fully qualified domain name</param>
        /// <param name="guid">GUID of machine</param>
        /// <param name="version">Service version</param>
        /// <param name="osname">OS name</param>
        /// <param name="osversion">OS version</param>
        /// <returns>Task of Ok</returns>
        [HttpGet, ResponseCache(Duration = 0, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> ClientStart(string ip, string remoteIp, string fqdn, string guid, string version, string osname, string osversion)
        {
            // ClientStart, ClientStop and ClientUpdate differ only in the status literal handed to
            // UpsertMachine: "Started", "Stopped" and "OK" respectively, alongside the same seven
            // reported fields.
            using (IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB())
            {
                // The context is disposed after the upsert completes, so Ok is returned only once
                // the write has finished; if it throws, the client gets the exception filter's
                // response instead.
                await db.UpsertMachine(ip, remoteIp, fqdn, guid, version, osname, osversion, "Started");
            }
            return Ok();
        }

        /// <summary>
        /// Client stop
        /// </summary>
        /// <param name="ip">IP address</param>
        /// <param name="remoteIp">Remote IP address</param>
        /// <param name="fqdn">Fully qualified domain name</param>
        /// <param name="guid">GUID of machine</param>
        /// <param name="version">Service version</param>
        /// <param name="osname">OS name</param>
        /// <param name="osversion">OS version</param>
        /// <returns>Task of Ok</returns>
        [HttpGet, ResponseCache(Duration = 0, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> ClientStop(string ip, string remoteIp, string fqdn, string guid, string version, string osname, string osversion)
        {
            using (IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB())
            {
                await db.UpsertMachine(ip, remoteIp, fqdn, guid, version, osname, osversion, "Stopped");
            }
            return Ok();
        }

        /// <summary>
        /// Client update
        /// </summary>
        /// <param name="ip">IP address</param>
        /// <param name="remoteIp">Remote IP address</param>
        /// <param name="fqdn">Fully qualified domain name</param>
        /// <param name="guid">GUID of machine</param>
        /// <param name="version">Service version</param>
        /// <param name="osname">OS name</param>
        /// <param name="osversion">OS version</param>
        /// <returns>Task of Ok</returns>
        [HttpGet, ResponseCache(Duration = 0, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> ClientUpdate(string ip, string remoteIp, string fqdn, string guid, string version, string osname, string osversion)
        {
            using (IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB())
            {
                await db.UpsertMachine(ip, remoteIp, fqdn, guid, version, osname, osversion, "OK");
            }
            return Ok();
        }

        /// <summary>
        /// Client config
        /// </summary>
        /// <returns>Client configuration XML</returns>
        [HttpGet, ResponseCache(Duration = 0, Location = ResponseCacheLocation.None)]
        public Task<IActionResult> ClientConfig()
        {
            // Reads the configuration from the static CurrentSettings rather than querying the
            // database, and wraps the result in a completed task to fit the async signature.
            return Task.FromResult<IActionResult>(Content(IPBanProWebAdminDB.CurrentSettings.ConfigXml, "application/xml"));
        }

        /// <summary>
        /// Get white list
        /// </summary>
        /// <param name="guid">Machine GUID</param>
        /// <returns>White list IP addresses</returns>
        [HttpGet, ResponseCache(Duration = 60, Location = ResponseCacheLocation.Any, VaryByQueryKeys = new[] { "guid" })]
        public async Task<WhitelistedIPAddressesModel> WhiteList(string guid)
        {
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true);
            // The 60 second response cache varies by guid, so a change to a machine's whitelist
            // can take up to a minute to reach a client through a cache.
            return new WhitelistedIPAddressesModel
            {
                WhitelistedIPAddresses = await db.GetWhitelistedIPAddresses(guid)
            };
        }

        /// <summary>
        /// Get black list
        /// </summary>
        /// <param name="maxCount">Max count or null or 0 for no limit</param>
        /// <returns>Currently blocked IP addresses</returns>
        [HttpGet, ResponseCache(Duration = 60, Location = ResponseCacheLocation.Any)]
        public async Task<BlacklistedIPAddressesModel> BlackList(int? maxCount)
        {
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true);
            // maxCount is passed straight through to GetBlackListedIPAddresses; unlike
            // FailedLoginAttempts, this action applies no default of its own.
            return new BlacklistedIPAddressesModel
            {
                BlacklistedIPAddresses = await db.GetBlackListedIPAddresses(maxCount)
            };
        }

        /// <summary>
        /// Get machine stats
        /// </summary>
        /// <param name="id">Machine id</param>
        /// <returns>Task of stats</returns>
        [HttpGet, ResponseCache(Duration = 0, Location = ResponseCacheLocation.None)]
        public async Task<MachineModel> Machine(long id)
        {
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true);
            // An unknown id still yields a model, whose Machine is null, rather than a not-found
            // status.
            return new MachineModel
            {
                Machine = await db.Machines.FirstOrDefaultAsync(m => m.Id == id)
            };
        }

        /// <summary>
        /// Delete a machine
        /// </summary>
        /// <param name="id">Machine id</param>
        /// <returns>Task</returns>
        [HttpDelete, ActionName("Machine")]
        public async Task<bool> DeleteMachine(long id)
        {
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB();
            // An id with no match returns false below without touching the login attempt tables.
            Machine m = db.Machines.FirstOrDefault(mm => mm.Id == id);
            if (m != null)
            {
                // Login attempt rows that reference the machine are staged for removal before the
                // machine itself, so the one SaveChangesAsync below writes all three removals
                // together.
                db.FailedLoginAttempts.RemoveRange(db.FailedLoginAttempts.Where(f => f.MachineId == m.Id));
                db.SuccessLoginAttempts.RemoveRange(db.SuccessLoginAttempts.Where(s => s.MachineId == m.Id));
                db.Machines.Remove(m);
                await db.SaveChangesAsync();
                // true only when a machine was found and the removals were saved.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Update a machine
        /// </summary>
        /// <param name="model">Machine model</param>
        /// <returns>Task</returns>
        [HttpPost]
        public async Task<IActionResult> Machine([FromBody]MachineModel model)
        {
            // AttempModelUpdate is given the provider, the posted model, a delegate that receives
            // a database context and returns the changed entity, and a factory for the success
            // response.
            return await this.AttempModelUpdate(provider, model, async (db) =>
            {
                // The lookup uses the id from the posted body; if no machine has it, m is null and
                // is returned without any change.
                Machine m = await db.Machines.FirstOrDefaultAsync(m => m.Id == model.Machine.Id);
                if (m != null)
                {
                    // Loading ConfigXml into a throwaway document makes malformed XML throw before
                    // any field of the tracked machine is assigned, so a bad payload leaves the
                    // row as it was.
                    XmlDocument doc = new XmlDocument();
                    if (model.Machine.ConfigXml != null)
                    {
                        doc.LoadXml(model.Machine.ConfigXml);
                    }
                    // A null result from CleanIPString leaves the stored whitelist as it is.
                    string whiteList = this.CleanIPString(model.Machine.MachineWhitelist);
                    if (whiteList != null)
                    {
                        m.MachineWhitelist = whiteList;
                    }
                    // A null email list or config means keep the current value, so a client can
                    // post a partial update for those fields.
                    if (model.Machine.EmailAddresses != null)
                    {
                        m.EmailAddresses = model.Machine.EmailAddresses;
                    }
                    if (model.Machine.ConfigXml != null)
                    {
                        m.ConfigXml = model.Machine.ConfigXml;
                    }
                    // Notes, unlike the fields above, are always overwritten, so a null in the
                    // body clears them.
                    m.Notes = model.Machine.Notes;
                    // The model now carries the tracked entity, so anything reading it afterwards
                    // sees the stored values rather than the posted ones.
                    model.Machine = m;
                }
                // JSON requests get the result as JSON; other requests get it rendered in a view.
                return m;
            }, success: (obj) => this.RequestIsJson() ? Json(obj) : View(obj));
        }

        /// <summary>
        /// Delete a machine
        /// </summary>
        /// <param name="machineGuid">Machine GUID</param>
        /// <returns>Task</returns>
        [HttpDelete("/api/Machine")]
        public async Task<IActionResult> Machine(string machineGuid)
        {
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB();
            // Removes by machine GUID with the same dependent-row cleanup as the id-based delete,
            // but answers Ok whether or not a machine matched.
            Machine m = await db.Machines.FirstOrDefaultAsync(mm => mm.MachineGuid == machineGuid);
            if (m != null)
            {
                db.FailedLoginAttempts.RemoveRange(db.FailedLoginAttempts.Where(f => f.MachineId == m.Id));
                db.SuccessLoginAttempts.RemoveRange(db.SuccessLoginAttempts.Where(s => s.MachineId == m.Id));
                db.Machines.Remove(m);
                await db.SaveChangesAsync();
            }
            return Ok();
        }

        /// <summary>
        /// Get up to N machines
        /// </summary>
        /// <param name="maxCount">Max count</param>
        /// <returns>Task of stats</returns>
        [HttpGet, ResponseCache(Duration = 60, Location = ResponseCacheLocation.Any, VaryByQueryKeys = new[] { "maxCount" })]
        public async Task<MachinesModel> Machines(int maxCount = 1000)
        {
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true);
            // Ordering by UpdatedAt ascending puts the least recently updated machines first, so
            // with three machines and maxCount 2 the two oldest come back.
            return new MachinesModel
            {
                Machines = await db.Machines
                    .OrderBy(m => m.UpdatedAt)
                    .Take(maxCount)
                    .ToListAsync()
            };
        }

        /// <summary>
        /// Get settings
        /// </summary>
        /// <param name="message">Message to display on top of the settings page</param>
        /// <returns>Task of settings model</returns>
        [HttpGet, ResponseCache(Duration = 0, Location = ResponseCacheLocation.None)]
        public Task<SettingsModel> Settings(string message = null)
        {
            // Starts from the current stored settings; the reflection loop below overlays the
            // individual appSettings values onto the model.
            SettingsUpdateModel model = new SettingsUpdateModel { Settings = IPBanProWebAdminDB.CurrentSettings };

            // requires get-url-update is setup with a fully qualified domain name
            string pattern = @"\<add key=""GetUrlUpdate"" value=""(?<clientStart>.*?)"" *\/\>";
            // The action stops early when the config lacks an add element for GetUrlUpdate with a
            // value attribute, such as <add key="GetUrlUpdate" value="..." />.
            Match match = Regex.Match(model.Settings.ConfigXml, pattern);
            if (!match.Success || match.Groups["clientStart"] == null)
            {
                throw new ApplicationException("Failed to find client start url, unable to get base url");
            }
            XmlDocument doc = new XmlDocument();
            // A malformed stored config throws here, before any property is filled.
            doc.LoadXml(model.Settings.ConfigXml);

            // for each property on settings update model, pull down it's value
            foreach (PropertyInfo pi in model.GetType().GetProperties())
            {
                // The XPath is built from the property name, so only properties whose name equals
                // an appSettings key are filled; for example a BanTime property takes the value of
                // <add key="BanTime" .../>, and properties without a matching key keep their
                // defaults.
                XmlNode node = doc.SelectSingleNode("//appSettings/add[@key='" + pi.Name + "']/@value");
                if (node != null)
                {
                    // The type converter turns the trimmed invariant string into the property
                    // type, so " 5 " becomes 5 for an int property; a value the converter cannot
                    // parse throws.
                    var converter = TypeDescriptor.GetConverter(pi.PropertyType);
                    pi.SetValue(model, converter.ConvertFromInvariantString(node.Value.Trim()));
                }
            }

            // A Message set from appSettings by the loop wins; the query argument is used only
            // when none was found.
            model.Message = model.Message ?? message;

            // Parsing the same XML through IPBanConfig yields typed log file and event viewer
            // expression objects that the loop above cannot fill.
            IPBanConfig config = IPBanConfig.LoadFromXml(doc.OuterXml);
            model.LogFilesToParse = config.LogFilesToParse.ToList();
            model.EventViewerExpressionsBlock = config.WindowsEventViewerExpressionsToBlock;
            model.EventViewerExpressionsNotify = config.WindowsEventViewerExpressionsToNotify;

            // clean up all new lines
            StringBuilder xpathAndRegex = new StringBuilder();
            // Each group's expressions are flattened into alternating lines, XPath then Regex, so
            // a group with two expressions yields four lines: xpath1, regex1, xpath2, regex2.
            foreach (EventViewerExpressionGroup group in model.EventViewerExpressionsBlock.Groups.Union(model.EventViewerExpressionsNotify.Groups))
            {
                foreach (EventViewerExpression expression in group.Expressions)
                {
                    xpathAndRegex.AppendLine(expression.XPath);
                    xpathAndRegex.AppendLine(expression.Regex);
                }
                // The builder is cleared after each group so that ExpressionsText holds only that
                // group's own lines.
                group.ExpressionsText = IPBanConfig.CleanMultilineString(xpathAndRegex.ToString());
                xpathAndRegex.Clear();
            }

            // Multiline settings are cleaned so the editor shows them in a consistent layout; the
            // POST reverses this through the same model fields.
            model.BlacklistRegex = IPBanConfig.CleanMultilineString(model.BlacklistRegex);
            model.WhitelistRegex = IPBanConfig.CleanMultilineString(model.WhitelistRegex);
            foreach (IPBanLogFileToParse logFileToParse in model.LogFilesToParse)
            {
                logFileToParse.FailedLoginRegex = IPBanConfig.CleanMultilineString(logFileToParse.FailedLoginRegex);
                logFileToParse.PlatformRegex = IPBanConfig.CleanMultilineString(logFileToParse.PlatformRegex);
                logFileToParse.SuccessfulLoginRegex = IPBanConfig.CleanMultilineString(logFileToParse.SuccessfulLoginRegex);
                logFileToParse.PathAndMask = IPBanConfig.CleanMultilineString(logFileToParse.PathAndMask);
            }

            // GetRequiredService throws if a notifier is not registered, which fails the whole
            // settings page.
            var countryNotifier = provider.GetRequiredService<BlacklistedCountryNotifier>();
            var recentListNotifier = provider.GetRequiredService<RecentBannedListNotifier>();
            var naughtyNotifier = provider.GetRequiredService<NaughtyListNotifier>();
            // Sums the ranges across all countries, so two countries with 3 and 5 ranges give 8.
            model.CountryBlockRangeEntryCount = countryNotifier.CurrentCountries.Values.Sum(c => c.CountryRanges.Ranges.Count());
            model.RecentListEntryCount = recentListNotifier.Count;
            model.NaughtyListEntryCount = naughtyNotifier.Count;

            return Task.FromResult<SettingsModel>(model);
        }

        /// <summary>
        /// Update settings
        /// </summary>
        /// <param name="model">Settings update model</param>
        [HttpPost]
        public async Task<IActionResult> Settings([FromBody]SettingsUpdateModel model)
        {
            // Three delegates are supplied: one returns the settings object as the entity, one
            // prepares and validates the new configuration, and one chooses the redirect; the
            // error handler comes last.
            return await this.AttempModelUpdate(provider, model, (db) =>
            {
                return Task.FromResult<object>(model.Settings);
            },
            (db) =>
            {
                XmlDocument dbDoc = new XmlDocument();
                // The stored row is read without tracking and serves as the baseline for change
                // detection and for the SMTP password fallback; First throws if the table has no
                // row.
                Settings dbSettings = db.Settings.AsNoTracking().First();
                dbDoc.LoadXml(dbSettings.ConfigXml);

                // Normalization removes carriage returns and then turns each line feed into CRLF
                // before trimming, so "a\r\nb" and "a\nb" both become "a\r\nb" and line endings
                // alone do not count as a change.
                string dbNormalized = dbDoc.OuterXml.Normalize().Replace("\r", string.Empty).Replace("\n", "\r\n").Trim();
                XmlDocument fileDoc = new XmlDocument();
                fileDoc.LoadXml(model.Settings.ConfigXml);
                string fileNormalized = fileDoc.OuterXml.Normalize().Replace("\r", string.Empty).Replace("\n", "\r\n").Trim();
                // A difference means the raw XML was edited; in that case the form fields below
                // are not written into it and the posted XML is kept as sent.
                bool configXmlChanged = (dbNormalized != fileNormalized);
                // These cleanups run whether or not the raw XML changed, so the model's lists are
                // normalized on both paths.
                model.Whitelist = this.CleanIPString(model.Whitelist);
                model.Blacklist = this.CleanIPString(model.Blacklist);
                model.Settings.CountryBlacklist = this.CleanCountryBlacklist(model.Settings.CountryBlacklist);
                model.BanTime = this.CleanTimeSpanList(model.BanTime);
                XmlNode node;

                if (!configXmlChanged)
                {
                    // for each property, set the value
                    foreach (PropertyInfo pi in model.GetType().GetProperties())
                    {
                        // Reads every public property of the update model; null values are
                        // skipped, so an omitted field keeps its current XML value.
                        object value = pi.GetValue(model, BindingFlags.Public | BindingFlags.Instance, null, null, CultureInfo.CurrentCulture);
                        if (value != null)
                        {
                            // see if it's in app settings
                            node = fileDoc.SelectSingleNode("//appSettings/add[@key='" + pi.Name + "']/@value");
                            if (node != null)
                            {
                                // An existing key has its value replaced with the invariant string
                                // form, the mirror of the invariant parsing done by the GET.
                                node.Value = TypeDescriptor.GetConverter(pi.PropertyType).ConvertToInvariantString(value);
                            }
                            else if (pi.GetCustomAttribute<LocalizedDisplayNameAttribute>() != null)
                            {
                                // must be a key value pair
                                node = fileDoc.SelectSingleNode("//appSettings");
                                // Only properties marked with LocalizedDisplayNameAttribute are
                                // added as new keys, appended at the end of appSettings; other
                                // properties with no matching key are ignored.
                                if (node != null)
                                {
                                    XmlElement newNode = fileDoc.CreateElement("add");
                                    node.AppendChild(newNode);
                                    newNode.SetAttribute("key", pi.Name);
                                    newNode.SetAttribute("value", TypeDescriptor.GetConverter(pi.PropertyType).ConvertToInvariantString(value));
                                }
                            }
                        }

                        // else null, no update necessary
                    }

                    // The LogFiles section is rebuilt from the model, so the file order follows
                    // the model list and entries absent from the model are dropped.
                    if (model.LogFilesToParse != null)
                    {
                        node = fileDoc.SelectSingleNode("//LogFilesToParse/LogFiles");
                        // RemoveAll clears both the child elements and the attributes of the node
                        // before the serialized entries are appended.
                        node.RemoveAll();
                        foreach (var xml in model.LogFilesToParse)
                        {
                            XmlDocumentFragment frag = fileDoc.CreateDocumentFragment();
                            frag.InnerXml = xml.ToStringXml();
                            node.AppendChild(frag);
                        }
                    }

                    // Block groups are rebuilt the same way; SetExpressionsFromExpressionsText
                    // first parses the edited text back into expressions, undoing the flattening
                    // done by the GET.
                    node = fileDoc.SelectSingleNode("//ExpressionsToBlock/Groups");
                    node.RemoveAll();
                    foreach (var group in model.EventViewerExpressionsBlock.Groups)
                    {
                        group.SetExpressionsFromExpressionsText();
                        XmlDocumentFragment frag = fileDoc.CreateDocumentFragment();
                        frag.InnerXml = group.ToStringXml();
                        node.AppendChild(frag);
                    }
                    // Notify groups follow the same rebuild as the block groups above.
                    node = fileDoc.SelectSingleNode("//ExpressionsToNotify/Groups");
                    node.RemoveAll();
                    foreach (var group in model.EventViewerExpressionsNotify.Groups)
                    {
                        group.SetExpressionsFromExpressionsText();
                        XmlDocumentFragment frag = fileDoc.CreateDocumentFragment();
                        frag.InnerXml = group.ToStringXml();
                        node.AppendChild(frag);
                    }
                }

                // client callback url, see if we need to fix it for the client
                if (!Uri.TryCreate(model.Settings.BaseUrl, UriKind.Absolute, out Uri _))
                {
                    // A base URL that is not an absolute URI, such as "admin.local" with no
                    // scheme, is replaced by the stored one.
                    model.Settings.BaseUrl = db.Settings.Select(s => s.BaseUrl).First();
                }
                // This runs on both paths, so even a raw XML edit is passed through ChangeConfig
                // with the base URL before it is stored.
                model.Settings.ConfigXml = IPBanProServiceConfigHelper.ChangeConfig(fileDoc.PrettyPrint(), model.Settings.BaseUrl);

                // A blank password means keep the stored one, so the form never has to send the
                // secret back.
                if (string.IsNullOrWhiteSpace(model.Settings.SmtpPassword))
                {
                    model.Settings.SmtpPassword = dbSettings.SmtpPassword;
                }

                // ValidateRegex returns null for a valid pattern; otherwise its message goes into
                // the exception text so the error handler can report it.
                string errors = IPBanConfig.ValidateRegex(model.BlacklistRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (errors != null)
                {
                    throw new InvalidDataException("Blacklist regex is invalid: " + errors);
                }
                errors = IPBanConfig.ValidateRegex(model.WhitelistRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (errors != null)
                {
                    throw new InvalidDataException("Whitelist regex is invalid: " + errors);
                }
            },
            (obj) =>
            {
                // JSON callers are redirected to the settings API; other callers to the Settings
                // action, with a success result passed as route values.
                return (this.RequestIsJson() ? this.RedirectToAction("Settings", "API") : this.RedirectToAction("Settings", new SuccessResult<string>(IPBanResources.Success)));
            }, this.GetErrorHandler());
        }

        /// <summary>
        /// Get recent activity
        /// </summary>
        /// <param name="maxCount">Max count</param>
        /// <param name="machine">Limit to this machine</param>
        /// <returns>Recent activity</returns>
        [HttpGet, ResponseCache(Duration = 5, Location = ResponseCacheLocation.Any, VaryByQueryKeys = new string[] { "maxCount", "machine" })]
        public async Task<RecentActivityModel> RecentActivity(int maxCount = 1000, long machine = 0)
        {
            RecentActivityModel model = new RecentActivityModel();

            // limit data
            UserSettingsService userSettingsService = provider.GetService<UserSettingsService>();
            // The window runs back from now by the user's QueryRecentDataFrom span; with 24 hours
            // at noon, the cutoff is noon on the day before.
            DateTime cutoff = IPBanService.UtcNow.Subtract(userSettingsService.QueryRecentDataFrom);

            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true);
            // Take runs before GroupBy, so the per-country counts cover only the newest maxCount
            // bans: with 1500 bans in the window and maxCount 1000, the oldest 500 are not
            // counted. A null country becomes the empty string.
            var countryGroupsBanned = await db.BlacklistedIPAddresses
                .Where(b => b.CreatedAt >= cutoff) // one ban list for every machine
                .OrderByDescending(b => b.CreatedAt)
                .Take(maxCount)
                .GroupBy(b => b.IPAddress.Country, b => b)
                .Select(g => new { Country = (g.Key ?? string.Empty), Count = g.Count() })
                .ToArrayAsync();
            // Failed logins are grouped the same way, but are restricted to one machine when
            // machine is non-zero.
            var countryGroupsFailedLogins = await db.FailedLoginAttempts
                .Where(b => b.CreatedAt >= cutoff && (machine == 0 || b.MachineId == machine))
                .OrderByDescending(f => f.CreatedAt)
                .Take(maxCount)
                .GroupBy(b => b.IPAddress.Country, b => b)
                .Select(g => new { Country = (g.Key ?? string.Empty), Count = g.Count() })
                .ToArrayAsync();
            List<CountrySummaryModel> countries = new List<CountrySummaryModel>();
            // Country summaries are built only for the all-machines view; a single-machine view
            // gets an empty list and the machine row instead.
            if (machine == 0)
            {
                foreach (var group in countryGroupsBanned)
                {
                    countries.Add(new CountrySummaryModel
                    {
                        BannedIPAddressCount = group.Count,
                        Country = group.Country
                    });
                }
                foreach (var group in countryGroupsFailedLogins)
                {
                    // Merges failed-login counts into the ban summaries by country name, adding a
                    // country that appears only in failed logins.
                    var existingCountry = countries.FirstOrDefault(c => c.Country == group.Country);
                    if (existingCountry == null)
                    {
                        existingCountry = new CountrySummaryModel { Country = group.Country };
                        countries.Add(existingCountry);
                    }
                    // Assignment is enough because grouping yields each country at most once per
                    // query.
                    existingCountry.FailedLoginCount = group.Count;
                }
                // Countries that have bans but no failed logins keep a count of 0 and sort last.
                model.Summary = new RecentActivitySummaryModel
                {
                    CountrySummaries = countries.OrderByDescending(c => c.FailedLoginCount).ToList()
                };
            }
            else
            {
                model.Summary = new RecentActivitySummaryModel
                {
                    CountrySummaries = new List<CountrySummaryModel>()
                };
                model.Machine = await db.Machines.FirstOrDefaultAsync(m => m.Id == machine);
            }
            // The ban list is not filtered by machine, even in the single-machine view.
            model.BlacklistedIPAddresses = await db.BlacklistedIPAddresses
            .Where(b => b.CreatedAt >= cutoff)
            .OrderByDescending(b => b.CreatedAt)
            .Take(maxCount)
            .Include(b => b.IPAddress)
            .ToListAsync();
            // Success and failure lists are filtered by machine only when machine is non-zero,
            // with the related IP address and machine rows loaded alongside.
            model.SuccessLoginAttempts = await db.SuccessLoginAttempts
            .Where(s => (machine == 0 || s.MachineId == machine) && s.CreatedAt >= cutoff)
            .OrderByDescending(s => s.CreatedAt)
            .Take(maxCount).Include(s => s.IPAddress).Include(s => s.Machine)
            .ToListAsync();
            model.FailedLoginAttempts = await db.FailedLoginAttempts
            .Where(f => (machine == 0 || f.MachineId == machine) && f.CreatedAt >= cutoff)
            .OrderByDescending(f => f.CreatedAt)
            .Take(maxCount)
            .Include(f => f.IPAddress).Include(f => f.Machine)
            .ToListAsync();
            // These sums are the sizes of the returned lists, so they are capped at maxCount; with
            // maxCount 50 the summary shows at most 50 even if the window holds more.
            model.Summary.SumRecentBannedIPAddresses = model.BlacklistedIPAddresses.Count;
            model.Summary.SumRecentFailedLogins = model.FailedLoginAttempts.Count;
            model.Summary.SumRecentSuccessfulLogins = model.SuccessLoginAttempts.Count;

            return model;
        }

        /// <summary>
        /// Get failed login history
        /// </summary>
        /// <param name="maxCount">Max count of entries to return</param>
        /// <returns>Failed login attempts, up to max count</returns>
        [HttpGet, ResponseCache(Duration = 60, Location = ResponseCacheLocation.Any, VaryByQueryKeys = new string[] { "maxCount" })]
        public async Task<FailedLoginAttemptsModel> FailedLoginAttempts(int? maxCount)
        {
            // Only a missing value becomes 1000; an explicit 0 passes through to Take(0) and
            // returns an empty list.
            maxCount ??= 1000; // limit the number of attempts, this could be a lot of data
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true);
            FailedLoginAttemptsModel attempts = new FailedLoginAttemptsModel();
            // Related IP address and machine rows are loaded by navigation name so each attempt
            // can be shown with both.
            attempts.FailedLoginAttempts = await db.FailedLoginAttempts.Include("IPAddress").Include("Machine")
                .OrderByDescending(f => f.CreatedAt).Take(maxCount.Value).ToListAsync();
            return attempts;
        }

        /// <summary>
        /// Get successful login history
        /// </summary>
        /// <param name="maxCount">Max count</param>
        /// <returns>Successful login attempts, up to max count</returns>
        [HttpGet, ResponseCache(Duration = 60, Location = ResponseCacheLocation.Any, VaryByQueryKeys = new string[] { "maxCount" })]
        public async Task<SuccessLoginAttemptsModel> SuccessLoginAttempts(int? maxCount)
        {
            // Same default of 1000 as for failed logins, with the same effect for an explicit 0.
            maxCount ??= 1000;
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true);
            SuccessLoginAttemptsModel attempts = new SuccessLoginAttemptsModel();
            attempts.SuccessLoginAttempts = await db.SuccessLoginAttempts.Include("IPAddress").Include("Machine")
                .OrderByDescending(f => f.CreatedAt).Take(maxCount.Value).ToListAsync();
            return attempts;
        }

        /// <summary>
        /// Lookup a list of ip addresses
        /// </summary>
        /// <param name="id">Comma separated ip addresses</param>
        /// <returns>Lookup result</returns>
        // 1 day
        [HttpGet, ResponseCache(Duration = 86400, Location = ResponseCacheLocation.Any, VaryByQueryKeys = new string[] { "id" })]
        public async Task<LookupIPAddressesModel> ResolveIPAddresses(string id)
        {
            // Without a registered lookup service the action throws instead of returning an empty
            // result.
            if (provider.TryGetService<IIPAddressLookup>(out IIPAddressLookup lookup))
            {
                List<string> ipAddressesList = new List<string>();
                foreach (string ipAddress in id.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    ipAddressesList.Add(ipAddress);
                }
                IReadOnlyList<IPAddressGeographyModel> results = await lookup.LookupIPAddressesAsync(ipAddressesList.ToArray());
                return new LookupIPAddressesModel { IPAddresses = results };
            }
            throw new InvalidOperationException("IP address resolver is not setup");
        }

        /// <summary>
        /// Test an email address
        /// </summary>
        /// <param name="from">From</param>
        /// <param name="to">To</param>
        /// <param name="host">Host</param>
        /// <param name="port">Port</param>
        /// <param name="enableSsl">Whether to enable SSL</param>
        /// <param name="user">User name</param>
        /// <param name="password">Password</param>
        /// <returns>Task</returns>
        [HttpGet, ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public async Task<IActionResult> TestEmail(string from, string to, string host, int port, bool enableSsl, string user, string password)
        {
            // A port of 0 counts as missing, as does any blank string argument.
            if (string.IsNullOrWhiteSpace(from) ||
                string.IsNullOrWhiteSpace(to) ||
                string.IsNullOrWhiteSpace(host) ||
                port == 0 ||
                string.IsNullOrWhiteSpace(user) ||
                string.IsNullOrWhiteSpace(password))
            {
                throw new InvalidOperationException("Missing email parameters, please ensure from, to, host, port, user and password are set");
            }
            // The notifier is built from the query arguments alone, not from the stored SMTP
            // settings, so a test can try values before they are saved.
            SmtpClientNotifier notifier = new SmtpClientNotifier
            {
                EnableSsl = enableSsl,
                FromAddress = from,
                Host = host,
                Port = port,
                Password = password.ToSecureString(),
                UserName = user
            };
            // Recipients are split on commas or semicolons with no empty-entry removal, so
            // "a@x;b@y;" produces a trailing empty entry.
            Notification n = new Notification
            {
                Body = "<html><body><b>Test Email sent from <a href='https://security-tools.example'>IPBanPro</a></b></body></html>",
                Subject = "Test email from IPBan Pro",
                ToAddresses = to.Split(new char[] { ',', ';' })
            };
            // Any send failure propagates to the exception filter; success returns the localized
            // success text.
            await notifier.SendNotificationAsync(n);
            return Ok(IPBanResources.Success);
        }

        /// <summary>
        /// Get country names list
        /// </summary>
        /// <param name="languageCode">Language code or null for default (en)</param>
        /// <param name="query">Query or null for none</param>
        /// <returns>Country names list</returns>
        [HttpGet, ResponseCache(Duration = 3600, Location = ResponseCacheLocation.Any, VaryByQueryKeys = new string[] { "languageCode", "query" })]
        public Task<IPAddressCountryNamesListModel> CountryNamesList(string languageCode, string query)
        {
            // A missing country picker throws; a null query is replaced with the empty string
            // before the call.
            if (provider.TryGetService<ICountryPicker>(out ICountryPicker picker))
            {
                return Task.FromResult(picker.GetCountryNamesList(languageCode, query ?? string.Empty));
            }
            throw new ApplicationException("Cannot find ICountryPicker service");
        }

        /// <summary>
        /// Convert country ids to country full names
        /// </summary>
        /// <param name="languageCode">Language code or null for default (en)</param>
        /// <param name="countryCodes">Comma separated country codes</param>
        /// <returns>Country names</returns>
        [HttpGet, ResponseCache(Duration = 3600, Location = ResponseCacheLocation.Any, VaryByQueryKeys = new string[] { "languageCode", "countryCodes" })]
        public Task<CountryCodesToCountryNamesModel> CountryCodesToCountryNames(string languageCode, string countryCodes)
        {
            if (provider.TryGetService<ICountryPicker>(out ICountryPicker picker))
            {
                // A null code list becomes the empty string, which Split turns into one empty
                // element.
                return Task.FromResult(picker.GetCountryNames(languageCode, (countryCodes ?? string.Empty).Split(',')));
            }
            throw new ApplicationException("Cannot find ICountryPicker service");
        }

        /// <summary>
        /// Lookup a country name, either iso code or full name
        /// </summary>
        /// <param name="id">Id (code or full country name)</param>
        /// <returns>Country ranges</returns>
        // 1 day
        [HttpGet, HttpPost, ResponseCache(Duration = 86400, Location = ResponseCacheLocation.Any, VaryByQueryKeys = new string[] { "id", "callback" })]
        public async Task<IPAddressCountryRangesModel> IPCountryRanges(string id)
        {
            // The stored public and private API keys authenticate the request made by the API
            // client.
            var settings = IPBanProWebAdminDB.CurrentSettings;
            var publicKey = settings.PublicAPIKey.ToSecureString();
            var privateKey = settings.PrivateAPIKey.ToSecureString();

            using IPBanProAPI api = new IPBanProAPI();
            api.SetKeys(publicKey, privateKey);
            // The client is disposed when the method returns, after the awaited result is
            // available.
            return await api.GetIPAddressCountryRangesAsync(id);
        }

        /// <summary>
        /// Unban IP addresses. This is reserved for internal IPBan Pro utility use only and is subject to change.
        /// </summary>
        /// <param name="ipAddresses">IP addresses comma separated</param>
        /// <param name="whitelist">Whether to whitelist the IP addresses</param>
        /// <returns>Task</returns>
        [HttpGet, ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public async Task<IActionResult> UnbanIPAddresses(string ipAddresses, bool whitelist)
        {
            // Each address is trimmed after splitting, and empty entries are dropped.
            string[] ipAddressList = ipAddresses.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(ip => ip.Trim()).ToArray();
            // Whitelisting happens first, so the allow list already holds the addresses when the
            // handlers are told to unblock them.
            if (whitelist)
            {
                await WhitelistIPAddresses(ipAddressList);
            }
            // Every handler receives every address, so two handlers and three addresses make six
            // calls.
            foreach (var ipEventHandler in provider.GetServices<IIPAddressEventHandler>())
            {
                foreach (string ipAddress in ipAddressList)
                {
                    string ipAddressString = ipAddress;
                    int idx = ipAddress.IndexOf('?');
                    if (idx >= 0)
                    {
                        // strip extra data after the ip address
                        ipAddressString = ipAddress[..idx].Trim();
                    }
                    // Parse throws on an address it cannot read, which ends both loops; calls
                    // already made to handlers stand.
                    await ipEventHandler.HandleIPAddressEvent(System.Net.IPAddress.Parse(ipAddressString), null, null, null, false, null,
                        null, IPAddressEventType.Unblocked, IPBanService.UtcNow, "Web Admin Utility Unblock");
                }
            }
            return Ok();
        }

        /// <summary>
        /// Set a machine alias
        /// </summary>
        /// <param name="id">Machine id</param>
        /// <param name="alias">Alias</param>
        /// <returns>Task</returns>
        [HttpGet, ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public async Task<IActionResult> SetMachineAlias(long id, string alias)
        {
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB();
            // An unknown id changes nothing and still returns Ok; a null alias clears the current
            // one.
            Machine m = db.Machines.FirstOrDefault(m => m.Id == id);
            if (m != null)
            {
                m.Alias = alias;
                await db.SaveChangesAsync();
            }
            return Ok();
        }

        #endregion Get

        /// <summary>
        /// Gathers everything recorded for one IP string, runs synchronously and returns a
        /// completed task.
        /// </summary>
        internal Task<IPAddressEvents> IPAddressEvents(string id)
        {
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true);
            IPAddressEvents evts = new IPAddressEvents();
            // The match is on the exact stored IP string.
            evts.IPAddress = db.IPAddresses.FirstOrDefault(i => i.IPString == id);
            if (evts.IPAddress != null)
            {
                // Attempts and bans are loaded with their related rows so each entry can be shown
                // with its machine and address.
                evts.FailedLoginAttempts = db.FailedLoginAttempts.Include(i => i.Machine).Include(i => i.IPAddress)
                    .Where(i => i.IPAddressId == evts.IPAddress.Id).ToList();
                evts.SuccessLoginAttempts = db.SuccessLoginAttempts.Include(i => i.Machine).Include(i => i.IPAddress)
                    .Where(i => i.IPAddressId == evts.IPAddress.Id).ToList();
                evts.BlacklistedIPAddresses = db.BlacklistedIPAddresses.Include(i => i.IPAddress).Include(i => i.IPAddress)
                    .Where(b => b.IPAddressId == evts.IPAddress.Id).ToList();
            }
            else
            {
                // An unknown address yields an unsaved placeholder holding only the IP string,
                // with the event lists left unset.
                evts.IPAddress = new IPAddress { IPString = id };
            }
            return Task.FromResult(evts);
        }

        /// <summary>
        /// Edits the Whitelist app setting of the stored configuration; the settings row is
        /// tracked, so SaveChangesAsync writes the new ConfigXml.
        /// </summary>
        private async Task WhitelistIPAddresses(string[] ipAddresses)
        {
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB();
            Settings settings = await db.Settings.FirstAsync();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(settings.ConfigXml);
            // Existing entries are split on commas and trimmed into a case-insensitive set, which
            // drops duplicates.
            string curWhitelist = IPBanConfig.GetConfigAppSetting(doc.PrettyPrint(), "Whitelist");
            HashSet<string> newWhitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string ipAddress in curWhitelist.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                newWhitelist.Add(ipAddress.Trim());
            }
            foreach (string ip in ipAddresses)
            {
                if (!newWhitelist.Any(entry => entry == ip || entry.StartsWith(ip + "?")))
                {
                    // New entries take the form ip?timestamp?note; commas are removed from the
                    // timestamp so the comma-joined list can still be split.
                    newWhitelist.Add(ip.Trim() + "?" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                        CultureInfo.InvariantCulture).Replace(",", string.Empty) + "?Whitelisted from Web Admin");
                }
            }
            // Set order is not guaranteed, so the entries may be written back in a different
            // order.
            string newWhitelistString = string.Join(',', newWhitelist);
            // The rewritten XML replaces the stored config, and the save on the next line commits
            // it.
            settings.ConfigXml = IPBanConfig.ChangeConfigAppSetting(doc.PrettyPrint(), "Whitelist", newWhitelistString);
            await db.SaveChangesAsync();
        }
    }
}
