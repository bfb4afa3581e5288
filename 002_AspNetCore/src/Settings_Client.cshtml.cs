/*
 * Renders the client settings form of an admin page as HTML for a SettingsUpdateModel.
 * ExecuteAsync writes the markup in a fixed order. It mixes literal text, localized headings from
 * IPBanResources and label/input pairs built by the injected Html helper into three sections:
 * general, firewall and filter settings. The only branch decides whether the base URL is shown as
 * an editable textbox or carried as a hidden field, based on ViewBag.IsPersonalEdition. The helper
 * properties at the end are filled in before rendering, and ExecuteAsync relies on them being set.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Razor.Internal;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.Hosting;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProWebAdmin;

namespace AspNetCore
{
    /// <summary>
    /// Each attribute records the SHA1 checksum of a Razor source file for this page, the view
    /// itself and the shared imports file, so the Razor runtime can compare this class with the
    /// current source files.
    /// </summary>
    [RazorSourceChecksum("SHA1", "cbecc9c9c32f0be7d8eab87f2f13fa77771708c8", "/Views/Shared/Settings/Settings_Client.cshtml")]
    [RazorSourceChecksum("SHA1", "a6dc70a9ff4e58fd7cdd9e87da2e9ecd0dd03127", "/Views/_ViewImports.cshtml")]
    public class Views_Shared_Settings_Settings_Client : RazorPage<DigitalRuby.IPBanProSDK.SettingsUpdateModel>
    {
    /// <summary>
    /// Writes the whole page into the page output in document order. Write HTML-encodes plain
    /// strings such as the resource headings, while helper results are HTML content and are written
    /// unchanged, and WriteLiteral writes its markup exactly as given.
    /// </summary>
    public async override Task ExecuteAsync()
        {
            WriteLiteral("\r\n<h2>");
#line 10 "/Views/Shared/Settings/Settings_Client.cshtml"
Write(IPBanResources.ClientConfiguration);

#line default
#line hidden
            WriteLiteral("</h2>\r\n<br />\r\n\r\n<h3>");
#line 13 "/Views/Shared/Settings/Settings_Client.cshtml"
Write(IPBanResources.GeneralSettings);

#line default
#line hidden
            WriteLiteral("</h3>\r\n<hr />\r\n\r\n");
#line 16 "/Views/Shared/Settings/Settings_Client.cshtml"
#line default
#line hidden
      
        // The textbox appears only when the flag is present and false. Null or true falls to the
        // else branch. A non-null value that is not a bool makes the cast throw at render time.
        if (ViewBag.IsPersonalEdition != null && !(bool)ViewBag.IsPersonalEdition)
        {

#line default
#line hidden
            WriteLiteral("    <div class=\"field\">\r\n        ");
            // The lambda is read as an expression, not run, so the label and input get the name
            // "Settings.BaseUrl" and the id "Settings_BaseUrl". Model binding maps that name back
            // onto the nested Settings object on post. The anonymous object becomes a title
            // attribute holding the tooltip text.
            Write(Html.LabelFor(m => m.Settings.BaseUrl, new { title = IPBanResources.BaseUrlTooltip }));

            WriteLiteral("\r\n        ");
            Write(Html.TextBoxFor(m => m.Settings.BaseUrl));

            WriteLiteral("\r\n    </div>\r\n");
#line 24 "/Views/Shared/Settings/Settings_Client.cshtml"
        }
        else
        {

#line default
#line hidden
            // Keeps the current value in the form as a hidden input, so the posted model still
            // carries the base URL even though the field is not shown.
            Write(Html.HiddenFor(m => m.Settings.BaseUrl));
#line 27 "/Views/Shared/Settings/Settings_Client.cshtml"
        }
    

#line default
#line hidden
            WriteLiteral("\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.FailedLoginAttemptsBeforeBan, new { title = IPBanResources.FailedLoginAttemptsBeforeBanTooltip }));

            WriteLiteral("\r\n    ");
            // EditorFor, unlike TextBoxFor, chooses the input from the property's type and
            // metadata, so the rendered control can differ between these fields.
            Write(Html.EditorFor(m => m.FailedLoginAttemptsBeforeBan));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.BanTime, new { title = IPBanResources.BanTimeTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.EditorFor(m => m.BanTime));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.ClearBannedIPAddressesOnRestart, new { title = IPBanResources.ClearBannedIPAddressesOnRestartTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.EditorFor(m => m.ClearBannedIPAddressesOnRestart));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.ExpireTime, new { title = IPBanResources.ExpireTimeTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.EditorFor(m => m.ExpireTime));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.CycleTime, new { title = IPBanResources.CycleTimeTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.EditorFor(m => m.CycleTime));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.MinimumTimeBetweenFailedLoginAttempts, new { title = IPBanResources.MinimumTimeBetweenFailedLoginAttemptsTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.EditorFor(m => m.MinimumTimeBetweenFailedLoginAttempts));

            // Every field group follows one pattern: a div with class "field", a label carrying
            // its tooltip, then the input. The closing tags of one group and the opening tags of
            // the next, here a new heading, are written as one literal.
            WriteLiteral("\r\n</div>\r\n\r\n<br />\r\n<h3>");
#line 54 "/Views/Shared/Settings/Settings_Client.cshtml"
Write(IPBanResources.FirewallSettings);

#line default
#line hidden
            WriteLiteral("</h3>\r\n<hr />\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.FirewallType, new { title = IPBanResources.FirewallTypeTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.TextBoxFor(m => m.FirewallType));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.FirewallRulePrefix, new { title = IPBanResources.FirewallRulePrefixTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.TextBoxFor(m => m.FirewallRulePrefix));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.ProcessToRunOnBan, new { title = IPBanResources.ProcessToRunOnBanTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.TextBoxFor(m => m.ProcessToRunOnBan));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.FirewallRules, new { title = IPBanResources.FirewallRulesTooltip }));

            WriteLiteral("\r\n    ");
            // @class is needed because class is a C# keyword. The helper writes "autoheight" into
            // the textarea's class attribute, and FirewallUriRules below uses the same class.
            Write(Html.TextAreaFor(m => m.FirewallRules, new { @class = "autoheight" }));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.FirewallUriRules, new { title = IPBanResources.FirewallUriRulesTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.TextAreaFor(m => m.FirewallUriRules, new { @class = "autoheight" }));

            WriteLiteral("\r\n</div>\r\n\r\n<br />\r\n<h3>");
#line 86 "/Views/Shared/Settings/Settings_Client.cshtml"
Write(IPBanResources.FilterSettings);

#line default
#line hidden
            WriteLiteral("</h3>\r\n<hr />\r\n\r\n<div class=\"field\">\r\n    ");
            // Unlike the other fields, the list name is passed as a string and the value is read
            // directly from Model. Renaming the Whitelist or Blacklist property therefore will not
            // update these calls automatically.
            Write(Html.IPListView("Whitelist", Model.Whitelist, IPBanResources.IPWhitelistTooltip));

            WriteLiteral("\r\n</div>\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.WhitelistRegex, new { title = IPBanResources.IPWhitelistRegexTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.TextBoxFor(m => m.WhitelistRegex));

            WriteLiteral("\r\n</div>\r\n<br />\r\n<div class=\"field\">\r\n    ");
            Write(Html.IPListView("Blacklist", Model.Blacklist, IPBanResources.IPBlacklistTooltip));

            WriteLiteral("\r\n</div>\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.BlacklistRegex, new { title = IPBanResources.IPBlacklistRegexTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.TextBoxFor(m => m.BlacklistRegex));

            WriteLiteral("\r\n</div>\r\n<br />\r\n<div class=\"field\">\r\n    ");
            // Like BaseUrl, this value is bound through the nested Settings object, so its posted
            // name is "Settings.MaxActiveBlacklistedIPAddresses" rather than a top-level model
            // property.
            Write(Html.LabelFor(m => m.Settings.MaxActiveBlacklistedIPAddresses, new { title = IPBanResources.MaxActiveBlacklistedIPAddressesTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.EditorFor(m => m.Settings.MaxActiveBlacklistedIPAddresses));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.UserNameWhitelist, new { title = IPBanResources.UserNameWhitelistTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.TextBoxFor(m => m.UserNameWhitelist));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.UserNameWhitelistRegex, new { title = IPBanResources.UserNameWhitelistRegexTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.TextBoxFor(m => m.UserNameWhitelistRegex));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            Write(Html.LabelFor(m => m.UserNameWhiteListMinimumEditDistance, new { title = IPBanResources.UserNameWhiteListMinimumEditDistanceTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.EditorFor(m => m.UserNameWhiteListMinimumEditDistance));

            WriteLiteral("\r\n</div>\r\n\r\n<div class=\"field\">\r\n    ");
            // The last field group on the page. The tooltip resource name differs slightly from
            // the property name ("FailedLogins" versus "FailedLoginAttempts"), so search by both
            // when changing it.
            Write(Html.LabelFor(m => m.FailedLoginAttemptsBeforeBanUserNameWhitelist, new { title = IPBanResources.FailedLoginsBeforeBanUserNameWhitelistTooltip }));

            WriteLiteral("\r\n    ");
            Write(Html.EditorFor(m => m.FailedLoginAttemptsBeforeBanUserNameWhitelist));

            WriteLiteral("\r\n</div>\r\n");
        }

        /// <summary>
        /// Properties marked RazorInject are assigned by the view activator from dependency
        /// injection before ExecuteAsync runs. The private setter keeps other code from replacing
        /// them.
        /// </summary>
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        /// <summary>
        /// Typed to SettingsUpdateModel, so every m =&gt; m... lambda above is checked against the
        /// model's properties when the page is built rather than failing at render time.
        /// </summary>
        [RazorInject]
        public IHtmlHelper<DigitalRuby.IPBanProSDK.SettingsUpdateModel> Html { get; private set; }
    }
}
