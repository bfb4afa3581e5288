/*
 * Renders the edit page for one machine record from a MachineModel. The page has a heading built
 * from the machine's FQDN and local IP, an edit form that posts back to the current action, and a
 * separate delete form. A closing script turns the ConfigXml textarea into an XML code editor.
 * ExecuteAsync writes the HTML strictly in document order through WriteLiteral, Write and the
 * attribute helpers, reading Model.Machine and Model.Message. The injected Html helper builds the
 * labels, editors and hidden inputs.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;

using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProWebAdmin;

namespace AspNetCore
{
    /// <summary>
    /// Each attribute pairs a view source path with a SHA1 hash of that file, so Razor can tell
    /// whether this class still matches the .cshtml files it was built from.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"bf6f8f4f612c8b787ccd5689de2868e30cea9ef0", @"/Views/Home/Machine.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"a6dc70a9ff4e58fd7cdd9e87da2e9ecd0dd03127", @"/Views/_ViewImports.cshtml")]

    public class Views_Home_Machine : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<DigitalRuby.IPBanProSDK.MachineModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Nothing here is awaited; warning 1998 is turned off around the method for that reason.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");

                                                        // Title and Layout are only assignments; the layout
                                                        // page renders after this body has been written, so
                                                        // it sees both values.
                                                        ViewData["Title"] = DigitalRuby.IPBanCore.IPBanResources.EditMachine;
    Layout = "~/Views/_Layout.cshtml";


            WriteLiteral("\r\n<h2>");

               Write(DigitalRuby.IPBanCore.IPBanResources.EditMachine);

            WriteLiteral(" ");

                                       Write(Model.Machine.FQDN);

            WriteLiteral(" (");

                                                             Write(Model.Machine.LocalIPAddress);

            WriteLiteral(")</h2>\r\n<br />\r\n<style>\r\n    .CodeMirror { float: right; margin-bottom: 5px; }\r\n</style>\r\n<div>\r\n");

    // With no arguments the form posts back to the current controller and action. Disposing the
    // returned object at the end of the using block writes the closing form tag.
    using (Html.BeginForm())
    {

            WriteLiteral("        <input type=\"submit\" name=\"submitButton\" class=\"submit-button\"");

            BeginWriteAttribute("value", " value=\"", 412, "\"", 441, 1);

            // The false flag marks the localized Apply text as a value rather than literal markup,
            // so it is HTML-encoded inside value="...".
            WriteAttributeValue("", 420, DigitalRuby.IPBanCore.IPBanResources.Apply, 420, 21, false);

            EndWriteAttribute();

            WriteLiteral(" />\r\n");

    WriteLiteral("&nbsp;&nbsp;");

    WriteLiteral("<a href=\"/Machines\" class=\"cancel-button\">");

               Write(DigitalRuby.IPBanCore.IPBanResources.Cancel);

            WriteLiteral("</a>\r\n        <br /><br />\r\n        <div");

            BeginWriteAttribute("class", " class=\"", 584, "\"", 617, 1);

            // The div's class attribute is computed by ErrorMessageClass() and the message text is
            // written encoded below it.
            WriteAttributeValue("", 592, this.ErrorMessageClass(), 592, 25, false);

            EndWriteAttribute();

            WriteLiteral(">");

                                                      Write(Model.Message);

            WriteLiteral("</div>\r\n");

    WriteLiteral("        <div class=\"field\">\r\n            ");

    Write(Html.LabelFor(m => m.Machine.MachineWhitelist, new { title = DigitalRuby.IPBanCore.IPBanResources.IPWhitelistTooltip }));

    WriteLiteral("\r\n            ");

    Write(Html.EditorFor(m => m.Machine.MachineWhitelist));

    WriteLiteral("\r\n        </div>\r\n        <div class=\"field\">\r\n            ");

    Write(Html.LabelFor(m => m.Machine.EmailAddresses, new { title = DigitalRuby.IPBanCore.IPBanResources.SmtpToTooltip }));

    WriteLiteral("\r\n            ");

    Write(Html.EditorFor(m => m.Machine.EmailAddresses));

    WriteLiteral("\r\n        </div>\r\n        <div class=\"field\" style=\"width: 715px;\">\r\n            ");

    Write(Html.LabelFor(m => m.Machine.ConfigXml, new { title = DigitalRuby.IPBanCore.IPBanResources.ClientConfigurationOverrideTooltip }));

    WriteLiteral("\r\n            ");

    // TextAreaFor gives this textarea the id Machine_ConfigXml (the dot in Machine.ConfigXml
    // becomes an underscore). The script at the end looks the textarea up by that exact id.
    Write(Html.TextAreaFor(m => m.Machine.ConfigXml));

    WriteLiteral("\r\n        </div><br style=\"clear: both;\" />\r\n        <div class=\"field\">\r\n            ");

    Write(Html.LabelFor(m => m.Machine.Notes));

    WriteLiteral("\r\n            ");

    Write(Html.TextAreaFor(m => m.Machine.Notes));

    WriteLiteral("\r\n        </div>\r\n");

    // These hidden inputs put the machine's non-editable properties into the posted form alongside
    // the edited fields, so the post carries the whole Machine back.
    Write(Html.HiddenFor(m => m.Machine.Id));

    Write(Html.HiddenFor(m => m.Machine.CreatedAt));

    Write(Html.HiddenFor(m => m.Machine.FQDN));

    Write(Html.HiddenFor(m => m.Machine.LocalIPAddress));

    Write(Html.HiddenFor(m => m.Machine.MachineGuid));

    Write(Html.HiddenFor(m => m.Machine.RemoteIPAddress));

    Write(Html.HiddenFor(m => m.Machine.Status));

    Write(Html.HiddenFor(m => m.Machine.UpdatedAt));

    Write(Html.HiddenFor(m => m.Machine.Version));

    Write(Html.HiddenFor(m => m.Machine.OSName));

    Write(Html.HiddenFor(m => m.Machine.OSVersion));

    Write(Html.HiddenFor(m => m.Machine.Props));

    }

    WriteLiteral("</div>\r\n<br />\r\n<div>\r\n");

    // A separate form posts to DeleteMachine on Home, so pressing Apply can never trigger a delete
    // and deleting sends none of the edit fields.
    using (Html.BeginForm("DeleteMachine", "Home"))
    {

    WriteLiteral("        <input type=\"submit\" name=\"deleteButton\" class=\"delete-button\"");

    BeginWriteAttribute("value", " value=\"", 2304, "\"", 2334, 1);

    WriteAttributeValue("", 2312, DigitalRuby.IPBanCore.IPBanResources.Delete, 2312, 22, false);

    EndWriteAttribute();

    // The four values join into return confirm('<ConfirmDelete text>'); so dismissing the dialog
    // returns false and the browser cancels the submit.
    BeginWriteAttribute("onclick", " onclick=\"", 2335, "\"", 2393, 4);

    WriteAttributeValue("", 2345, "return", 2345, 6, true);

    WriteAttributeValue(" ", 2351, "confirm(\'", 2352, 10, true);

    WriteAttributeValue("", 2361, DigitalRuby.IPBanCore.IPBanResources.ConfirmDelete, 2361, 29, false);

    WriteAttributeValue("", 2390, "\');", 2390, 3, true);

    EndWriteAttribute();

    WriteLiteral(" /><br /><br />\r\n");

// The delete form sends only this field, named machineGuid, to identify which machine to remove.
Write(Html.Hidden("machineGuid", Model.Machine.MachineGuid));

    }

    WriteLiteral("</div>\r\n\r\n<p>\r\n    Machine GUID: ");

             Write(Model.Machine.MachineGuid);

            // The script expects jQuery's $ and CodeMirror to be loaded already. It swaps the
            // Machine_ConfigXml textarea for an XML-mode editor 504 px wide, which the earlier
            // .CodeMirror style floats right.
            WriteLiteral("\r\n</p>\r\n\r\n<script type=\"text/javascript\">\r\n    var editor = CodeMirror.fromTextArea($(\"#Machine_ConfigXml\")[0],\r\n    {\r\n        lineNumbers: true,\r\n        lineWrapping: true,\r\n        mode: 'application/xml'\r\n    });\r\n    editor.setSize(504, null);\r\n</script>\r\n\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The RazorInject properties are filled in by the view infrastructure before ExecuteAsync
        /// runs; Html is the one this page uses.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DigitalRuby.IPBanProSDK.MachineModel> Html { get; private set; }
    }
}
