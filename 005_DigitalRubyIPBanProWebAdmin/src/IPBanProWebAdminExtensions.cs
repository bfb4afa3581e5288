/*
 * Renders an editable IP list for the settings form as one HTML string: a labelled Add button, a
 * table with one row per stored entry, a hidden input carrying the whole list, and a script that
 * watches the table. Stored entries are comma-separated, and each splits on '?' into IP address,
 * timestamp and notes columns. Row ids are built from the property name plus a running index, so
 * each delete button removes only its own row. Any change inside the container then calls
 * IPBanPro_UpdateIPList for that property name.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;

using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProWebAdmin
{
    public static class IPBanProWebAdminExtensions
    {
        public static IHtmlContent IPListView(this IHtmlHelper<SettingsUpdateModel> htmlHelper,
            string propertyName, string propertyValue, string tooltip)
        {
            StringBuilder builder = new StringBuilder();
            // The property name fills the label's for attribute, its visible text and the first
            // IPBanPro_AddIPList argument. The other arguments are the localized Delete, IP
            // address and Notes labels.
            builder.AppendFormat("<div class='field left-margin'><label title='{0}' for='{1}'>{1}</label><br/><input type='button' class='button left-add-button' value='Add' onclick='IPBanPro_AddIPList(\"{1}\", \"{2}\", \"{3}\", \"{4}\"); return false;' /></div>",
                HttpUtility.HtmlEncode(tooltip), propertyName, HttpUtility.HtmlEncode(IPBanResources.Delete),
                HttpUtility.HtmlEncode(IPBanResources.IPAddress), HttpUtility.HtmlEncode(IPBanResources.Notes));
            // The container id is the property name plus "_container", the same selector the
            // observer script at the end watches.
            builder.AppendFormat("<div id='{4}_container' class='scrollAreaShort thinBorder'><table class='defaultTable hover-highlight'><thead><tr><th style='width: 25%;'>{0}</th><th style='width: 25%;'>{1}</th><th style='width: 40%;'>{2}</th><th style='width: 10%;'>{3}</th></tr></thead><tbody>", HttpUtility.HtmlEncode(IPBanResources.IPAddress),
                HttpUtility.HtmlEncode(IPBanResources.Timestamp),
                HttpUtility.HtmlEncode(IPBanResources.Notes),
                HttpUtility.HtmlEncode(IPBanResources.Delete), propertyName);
            // RemoveEmptyEntries drops empty pieces, so "a,,b" gives two rows and an empty value
            // gives none.
            string[] ipInfo = propertyValue.Split(',', StringSplitOptions.RemoveEmptyEntries);
            int rowIndex = 0;
            foreach (string s in ipInfo)
            {
                string[] split = s.Split('?');
                // The row id, e.g. "Whitelist_0", is the same id the delete button's jQuery
                // selector targets.
                builder.AppendFormat("<tr id='{0}'><td>{1}</td><td>{2}</td><td>{3}</td><td><input type='button' class='button fullWidth delete-color buttonTinyPadding' onclick='$(\"#{0}\").remove(); return false;' value='{4}' /></td>",
                    propertyName + "_" + rowIndex++, HttpUtility.HtmlEncode(split.Skip(0).FirstOrDefault() ?? string.Empty),
                    HttpUtility.HtmlEncode(split.Skip(1).FirstOrDefault() ?? string.Empty),
                    HttpUtility.HtmlEncode(split.Skip(2).FirstOrDefault() ?? string.Empty),
                    HttpUtility.HtmlEncode(IPBanResources.Delete));
                builder.Append("</tr>");
            }
            builder.Append("</tbody></table>");
            // The hidden input is named after the property and holds the HTML-encoded
            // comma-separated value, so it is the field the form posts.
            builder.AppendFormat("<input id='{0}' name='{0}' type='hidden' value='{1}' />", propertyName, HttpUtility.HtmlEncode(propertyValue));
            // The doubled braces are literal braces in AppendFormat, not format slots.
            builder.AppendFormat("<script type='text/javascript'>$(function () {{ IPBanPro_ObserveDom('#{0}_container', function () {{ IPBanPro_UpdateIPList('{0}'); }}); }});</script>", propertyName);
            builder.Append("</div>");
            return new HtmlString(builder.ToString());
        }
    }
}
