/*
 * Provides helpers for admin controllers that normalize list strings posted from settings forms
 * (IP lists, country blacklist, time spans), flatten model-state errors, and share one save path.
 * AttempModelUpdate opens the admin database, runs an optional validator and then the updater,
 * updates and saves the returned entity, and records the outcome in the model's Message and Error.
 * On error it uses the caller's handler if given, otherwise BadRequest for the API controller or
 * the view. GetErrorHandler supplies, for JSON requests only, an error handler that throws instead
 * of rendering.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProWebAdmin
{
    public static class IPBanWebAdminControllerExtensions
    {
        /// <summary>
        /// The lazy prefix and optional parentheses allow "Germany (DE)" and plain "DE", each
        /// capturing the code. "Germany" fails because its last two letters are not uppercase.
        /// </summary>
        public const string CountryNameAndCodeRegex = @"^.*?\(?(?<code>[A-Z][A-Z])\)?$";

        public static string CleanIPString(this Controller controller, string ipString)
        {
            if (ipString is null)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();
            // The Where clause drops whitespace-only entries such as " ", which RemoveEmptyEntries
            // keeps.
            foreach (string ip in ipString.Split(',', StringSplitOptions.RemoveEmptyEntries).Where((p) => p.Trim().Length != 0))
            {
                string[] split = ip.Split('?');
                if (!string.IsNullOrWhiteSpace(split.FirstOrDefault()))
                {
                    if (builder.Length != 0)
                    {
                        builder.Append(',');
                    }
                    builder.Append(ip);
                }
            }
            return builder.ToString();
        }

        public static string CleanCountryBlacklist(this Controller controller, string countryBlacklist)
        {
            // Each entry is trimmed and must match the regex. The first entry that doesn't throws
            // ArgumentException, so no partial list is returned. For example, "Germany (DE),
            // France (FR)" becomes "Germany (DE),France (FR)".
            countryBlacklist = countryBlacklist.Trim();
            string[] countryBlacklists = countryBlacklist.Split(',', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < countryBlacklists.Length; i++)
            {
                countryBlacklists[i] = countryBlacklists[i].Trim();
                if (!Regex.IsMatch(countryBlacklists[i], CountryNameAndCodeRegex))
                {
                    throw new ArgumentException("Must set country blacklist using 'name (code)' format.");
                }
            }
            return string.Join(',', countryBlacklists);
        }

        public static string CleanTimeSpanList(this Controller controller, string timeSpans)
        {
            // Null becomes empty, and separators at either end are stripped. Any of ',', ';' or
            // '|' splits entries, entries that don't parse are skipped, and output is comma-joined
            // dd:hh:mm:ss. For example, "1:00:00; 2.00:00:00|x" gives "00:01:00:00,02:00:00:00".
            timeSpans = (timeSpans ?? string.Empty).Trim().Trim(new char[] { ',', ';', '|' });
            string[] timeSpanSplit = timeSpans.Split(new char[] { ',', ';', '|' });
            List<string> resultList = new List<string>();
            foreach (string t in timeSpanSplit)
            {
                if (TimeSpan.TryParse(t.Trim(), out var span))
                {
                    resultList.Add(span.ToString("dd\\:hh\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            return string.Join(',', resultList);
        }

        public static string ModelErrorString(this Controller controller)
        {
            // Only keys with errors appear, e.g. "Name: Required, Too long | Port: Invalid".
            return string.Join(" | ", controller.ModelState.Where(ms => ms.Value.Errors.Any()).Select(e =>
            {
                return e.Key + ": " + string.Join(", ", e.Value.Errors.Select(er => er.ErrorMessage));
            }));
        }

        public static Func<BaseModel, IActionResult> GetErrorHandler(this Controller controller)
        {
            // A null result lets AttempModelUpdate fall back to BadRequest or the view. For JSON
            // requests, the handler throws InvalidDataException carrying the model's message.
            if (!controller.RequestIsJson())
            {
                return null;
            }
            return jsonErrorHandler;

            IActionResult jsonErrorHandler(BaseModel model)
            {
                throw new InvalidDataException(model.Message);
            }
        }

        public static async Task<IActionResult> AttempModelUpdate(this Controller controller, IServiceProviderSingleton provider, BaseModel model,
            Func<IPBanProWebAdminDB, Task<object>> updater, Action<IPBanProWebAdminDB> validator = null,
            Func<BaseModel, IActionResult> success = null, Func<BaseModel, IActionResult> error = null)
        {
            // Invalid model state skips the database entirely and reports the joined model errors.
            if (controller.ModelState.IsValid)
            {
                try
                {
                    using (var db = provider.GetIPBanProWebAdminDB(false, false))
                    {
                        // The validator runs before the updater. An exception from either is
                        // caught below, its message goes to the model, and nothing is saved.
                        validator?.Invoke(db);
                        var result = await updater(db);
                        db.Update(result);
                        await db.SaveChangesAsync();
                        model.Message = IPBanResources.Success;
                    }
                }
                catch (Exception ex)
                {
                    model.Message = ex.Message;
                    model.Error = true;
                }
            }
            else
            {
                model.Message = controller.ModelErrorString();
                model.Error = true;
            }
            if (model.Error)
            {
                // an api call has no view to show the model in: it gets the model (message and error flag) as json
                return error is not null ? error(model) : controller.ControllerContext.ActionDescriptor.ControllerName == "API" ?
                    controller.BadRequest(model) : controller.View(model);
            }
            // success defaults to null but is called without a check here, so callers must supply
            // it whenever an update can succeed.
            return success(model);
        }

        /// <summary>
        /// The match is on the whole header, so a value with parameters such as "application/json;
        /// charset=utf-8" does not count as JSON.
        /// </summary>
        public static bool RequestIsJson(this Controller controller)
        {
            return string.Equals(controller.HttpContext.Request.ContentType, "application/json", StringComparison.OrdinalIgnoreCase);
        }
    }
}
