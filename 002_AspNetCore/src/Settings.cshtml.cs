/*
 * Renders the settings editing page for a SettingsUpdateModel. It sets the page title and layout,
 * then opens one form that wraps the Save and Cancel buttons, an optional message, six tab panels
 * and a hidden settings Id. Each tab panel is filled by a partial view, so every input those
 * partials render posts back with this form. A closing script turns the first large text area into
 * an XML editor while the tabs are briefly visible, then hides them and builds the tab widget.
 */
#pragma warning disable 1591

namespace AspNetCore
{
    #line hidden
    using System;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using DigitalRuby.IPBanProWebAdmin;
#line 1 "/Views/_ViewImports.cshtml"
using DigitalRuby.IPBanCore;

#line default
#line hidden
#line 2 "/Views/_ViewImports.cshtml"
using DigitalRuby.IPBanProSDK;

#line default
#line hidden
#line 3 "/Views/_ViewImports.cshtml"

#line default
#line hidden
#line 4 "/Views/_ViewImports.cshtml"
using DigitalRuby.IPBanProShared;

#line default
#line hidden
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"4ea9e487b57857df4dafb2976c59a2ccd4bad331", @"/Views/Home/Settings.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"a6dc70a9ff4e58fd7cdd9e87da2e9ecd0dd03127", @"/Views/_ViewImports.cshtml")]
    public class Views_Home_Settings : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<SettingsUpdateModel>
    {
        /// <summary>
        /// Emits the page top to bottom into the response buffer. WriteLiteral output is sent
        /// unencoded, while Write output is HTML-encoded unless wrapped in Html.Raw.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#line 4 "/Views/Home/Settings.cshtml"
  
    // ViewData is shared with the layout page, which renders around this body, so the title is set
    // before any markup is written.
    ViewData["Title"] = IPBanResources.Settings;
    Layout = "~/Views/_Layout.cshtml";

#line default
#line hidden
            WriteLiteral("\r\n<style>\r\n    .CodeMirror {\r\n        height: 60vh;\r\n    }\r\n\r\n    .CodeMirror-scrollbar-filler, .CodeMirror-gutter-filler {\r\n        background: #444444;\r\n    }\r\n</style>\r\n\r\n");
#line 19 "/Views/Home/Settings.cshtml"
 // The form element opens here and closes when this using block is disposed at its closing brace.
 // Everything written in between belongs to one form, which with no arguments posts back to the
 // current request URL.
 using (Html.BeginForm())
{
#line default
#line hidden
            WriteLiteral("    <div style=\"float: left;\">\r\n        ");
#line 21 "/Views/Home/Settings.cshtml"
   // The raw "&nbsp" and the ";" written next to it together form one "&nbsp;" entity. Writing it
   // raw keeps the ampersand from being encoded.
   Write(Html.Raw("&nbsp"));

#line default
#line hidden
            WriteLiteral(";<input type=\"submit\" name=\"settingsSubmitButton\" class=\"submit-button\"");
            // Writes the value attribute from a single piece. The final argument is the number of
            // WriteAttributeValue calls that follow before EndWriteAttribute.
            BeginWriteAttribute("value", " value=\"", 460, "\"", 488, 1);
#line 21 "/Views/Home/Settings.cshtml"
// The false flag means the localized Save text is treated as non-literal and HTML-encoded.
WriteAttributeValue("", 468, IPBanResources.Save, 468, 20, false);

#line default
#line hidden
            EndWriteAttribute();
            // Six pieces join into: var e=this;setTimeout(function(){e.disabled=true;
            // e.value='<PleaseWait text>';},0);return true; The zero-delay timeout lets the
            // current click's form submission go ahead before the button is disabled and
            // relabelled, which blocks a second click.
            BeginWriteAttribute("onclick", " onclick=\"", 489, "\"", 603, 6);
            WriteAttributeValue("", 499, "var", 499, 3, true);
            WriteAttributeValue(" ", 502, "e=this;setTimeout(function(){e.disabled=true;", 503, 46, true);
            WriteAttributeValue(" ", 548, "e.value='", 549, 10, true);
#line 21 "/Views/Home/Settings.cshtml"
WriteAttributeValue("", 558, IPBanResources.PleaseWait, 558, 26, false);

#line default
#line hidden
            WriteAttributeValue("", 584, "';},0);return", 584, 13, true);
            WriteAttributeValue(" ", 597, "true;", 598, 6, true);
            EndWriteAttribute();
            WriteLiteral(" />\r\n    </div>\r\n    <div style=\"float: right;\">\r\n        ");
#line 24 "/Views/Home/Settings.cshtml"
   Write(Html.Raw("&nbsp"));

#line default
#line hidden
            // The type is button rather than submit, so Cancel never posts the form. Its inline
            // handler sends the browser to the site root and returns false.
            WriteLiteral(";<input type=\"button\" name=\"settingsCancelButton\" class=\"cancel-button\"");
            BeginWriteAttribute("value", " value=\"", 751, "\"", 781, 1);
#line 24 "/Views/Home/Settings.cshtml"
WriteAttributeValue("", 759, IPBanResources.Cancel, 759, 22, false);

#line default
#line hidden
            EndWriteAttribute();
            WriteLiteral(" onclick=\"window.location = \'/\'; return false;\" />\r\n    </div>\r\n    <br style=\"clear: both;\" />\r\n");
#line 26 "/Views/Home/Settings.cshtml"
     // The message block is skipped when Message is null, empty or only whitespace.
     if (!string.IsNullOrWhiteSpace(Model.Message))
    {
#line default
#line hidden
            WriteLiteral("        <br />\r\n        <div");
            BeginWriteAttribute("class", " class=\"", 967, "\"", 1000, 1);
#line 28 "/Views/Home/Settings.cshtml"
// The div's class comes from ErrorMessageClass and is encoded like any other non-literal attribute
// value.
WriteAttributeValue("", 975, this.ErrorMessageClass(), 975, 25, false);

#line default
#line hidden
            EndWriteAttribute();
            WriteLiteral(">");
#line 28 "/Views/Home/Settings.cshtml"
                                  Write(Html.Raw("&nbsp"));

#line default
#line hidden
            WriteLiteral(";");
#line 28 "/Views/Home/Settings.cshtml"
                                                           // The message is HTML-encoded because it goes
                                                           // through Write without Html.Raw.
                                                           Write(Model.Message);

#line default
#line hidden
            WriteLiteral("</div>\r\n        <br />\r\n");
#line 29 "/Views/Home/Settings.cshtml"
    }

#line default
#line hidden
            // Each tab link's href fragment must match the id of one of the panel divs written
            // below, or that tab will have no panel to show.
            WriteLiteral(@"    <div id=""tabs"">

        <ul>
            <li><a href=""#settings-client-config"">");
#line 33 "/Views/Home/Settings.cshtml"
                                             Write(IPBanResources.ClientConfiguration);

#line default
#line hidden
            WriteLiteral("</a></li>\r\n            <li><a href=\"#settings-shield\">");
#line 34 "/Views/Home/Settings.cshtml"
                                     Write(IPBanResources.IPBanShield);

#line default
#line hidden
            WriteLiteral("</a></li>\r\n            <li><a href=\"#settings-notifications\">");
#line 35 "/Views/Home/Settings.cshtml"
                                             Write(IPBanResources.Notifications);

#line default
#line hidden
            WriteLiteral("</a></li>\r\n            <li><a href=\"#settings-log-parsing\">");
#line 36 "/Views/Home/Settings.cshtml"
                                         Write(IPBanResources.LogParsing);

#line default
#line hidden
            WriteLiteral("</a></li>\r\n            <li><a href=\"#settings-event-viewer\">");
#line 37 "/Views/Home/Settings.cshtml"
                                          Write(IPBanResources.EventViewerWindows);

#line default
#line hidden
            WriteLiteral("</a></li>\r\n            <li><a href=\"#settings-xml-config\">");
#line 38 "/Views/Home/Settings.cshtml"
                                        Write(IPBanResources.XmlConfiguration);

#line default
#line hidden
            WriteLiteral("</a></li>\r\n        </ul>\r\n\r\n        <br />\r\n\r\n        <div id=\"settings-client-config\">\r\n            ");
#line 43 "/Views/Home/Settings.cshtml"
       // PartialAsync is given only a view name, so each partial receives this page's model. Each
       // call is awaited before the next, which keeps the panels in source order.
       Write(await Html.PartialAsync("Settings/Settings_Client"));

#line default
#line hidden
            WriteLiteral("\r\n        </div>\r\n\r\n        <div id=\"settings-shield\">\r\n            ");
#line 46 "/Views/Home/Settings.cshtml"
       Write(await Html.PartialAsync("Settings/Settings_IPBanShield"));

#line default
#line hidden
            WriteLiteral("\r\n        </div>\r\n\r\n        <div id=\"settings-notifications\">\r\n            ");
#line 49 "/Views/Home/Settings.cshtml"
       Write(await Html.PartialAsync("Settings/Settings_Notifications"));

#line default
#line hidden
            WriteLiteral("\r\n        </div>\r\n\r\n        <div id=\"settings-log-parsing\">\r\n            ");
#line 52 "/Views/Home/Settings.cshtml"
       Write(await Html.PartialAsync("Settings/Settings_LogParsing"));

#line default
#line hidden
            WriteLiteral("\r\n        </div>\r\n\r\n        <div id=\"settings-event-viewer\">\r\n            ");
#line 55 "/Views/Home/Settings.cshtml"
       Write(await Html.PartialAsync("Settings/Settings_EventViewer"));

#line default
#line hidden
            WriteLiteral("\r\n        </div>\r\n\r\n        <div id=\"settings-xml-config\">\r\n            ");
#line 58 "/Views/Home/Settings.cshtml"
       Write(await Html.PartialAsync("Settings/Settings_Xml"));

#line default
#line hidden
            WriteLiteral("\r\n        </div>\r\n\r\n        ");
#line 60 "/Views/Home/Settings.cshtml"
   // Writes a hidden input named Settings.Id holding the current value, so the posted form carries
   // that Id back to the server.
   Write(Html.HiddenFor(m => m.Settings.Id));

#line default
#line hidden
            WriteLiteral("\r\n\r\n    </div>\r\n");
#line 63 "/Views/Home/Settings.cshtml"
}

#line default
#line hidden
            // The script runs after all the markup above, so #tabs and the text area already
            // exist. Only the first .large-text-area match gets an editor because of the [0]
            // index.
            WriteLiteral(@"
<script type=""text/javascript"">

    $(""#tabs"").show(); // must show in order for code mirror to work properly
    var editor = CodeMirror.fromTextArea($("".large-text-area"")[0],
        {
            lineNumbers: true,
            lineWrapping: false,
            mode: 'application/xml',
            theme: 'blackboard'
        });
    IPBanPro_CreateAccordion('.accordion', true);
    $(""#tabs"").hide(); // hide tabs to avoid flicker

    IPBanPro_CreateTabs(""#tabs"", ""SettingsTabs"");
    IPBanPro_SaveScrollPosition(""Settings"");

</script>");
        }

        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Injected properties are assigned before ExecuteAsync runs, and each can only be set from
        /// within this class.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        /// <summary>
        /// Html is typed to SettingsUpdateModel so lambdas such as m =&gt; m.Settings.Id can bind
        /// to the model's members.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<SettingsUpdateModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
