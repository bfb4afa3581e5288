/*
 * Renders an HTML table with one row per machine in the MachinesModel, under a header row of
 * localized column titles, followed by an inline script. ExecuteAsync writes literal markup and
 * values in page order, so each row's cells must stay in the same column order as the header
 * cells. The IsPersonalEdition view flag is read three times. When it is set, the OS name column
 * widens from 20% to 25% and the delete column is dropped from both the header and the rows, so
 * the widths add up to 100% either way. Right-clicking a machine link prompts for an alias,
 * renames the link in place and sends the alias to SetMachineAlias.
 */
namespace AspNetCore
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Text.Encodings.Web;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using DigitalRuby.IPBanCore;
    using DigitalRuby.IPBanProShared;
    using DigitalRuby.IPBanProSDK;

    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"985abf313abe547b4b5b1d28b133056f9c7728dd", @"/Views/Home/Machines.cshtml")]
    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"a6dc70a9ff4e58fd7cdd9e87da2e9ecd0dd03127", @"/Views/_ViewImports.cshtml")]
    public class Views_Home_Machines : Microsoft.AspNetCore.Mvc.Razor.RazorPage<DigitalRuby.IPBanProSDK.MachinesModel>
    {
        public override async System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            // The title goes into ViewData so the layout set next can show it, because the layout
            // renders after this body.
            ViewData["Title"] = IPBanResources.Machines;

            Layout = "~/Views/_Layout.cshtml";

            // One timestamp is taken before the loop so that every row's age is measured against
            // the same instant.
            DateTime now = IPBanService.UtcNow;
            // Built once and reused as every delete link's onclick handler; when the user declines
            // the confirm dialog, returning false cancels the navigation.
            string confirm = "return confirm('" + IPBanResources.ConfirmDelete + "');";

            WriteLiteral("\r\n<!-- Count: ");
            // The count is written inside an HTML comment, so it appears in the page source but
            // not on screen.
            Write(Model.Machines.Count);
            WriteLiteral(" -->\r\n\r\n<table class=\"defaultTable stickyHeaders\" data-scrollerHeight=\"0\">\r\n    <thead>\r\n        <tr>\r\n            <th style=\"width: 15%;\">");
            Write(IPBanResources.FQDN);
            WriteLiteral("</th>\r\n            <th style=\"width: 15%;\">");
            Write(IPBanResources.IPAddress);
            WriteLiteral("</th>\r\n            <th style=\"width: 10%;\">");
            Write(IPBanResources.RemoteIP);
            WriteLiteral("</th>\r\n            <th style=\"width: 10%;\">");
            Write(IPBanResources.Version);
            WriteLiteral("</th>\r\n");
            if (ViewBag.IsPersonalEdition)
            {
                WriteLiteral("                <th style=\"width: 25%;\">");
                Write(IPBanResources.OSName);
                WriteLiteral("</th>\r\n");
            }
            else
            {
                WriteLiteral("                <th style=\"width: 20%;\">");
                Write(IPBanResources.OSName);
                WriteLiteral("</th>\r\n");
            }
            WriteLiteral("            <th style=\"width: 15%;\">");
            Write(IPBanResources.OSVersion);
            WriteLiteral("</th>\r\n            <th style=\"width: 10%;\">");
            Write(IPBanResources.LastUpdate);
            WriteLiteral("</th>\r\n");
            if (!ViewBag.IsPersonalEdition)
            {
                WriteLiteral("                <th style=\"width: 5%; text-align: center;\">");
                Write(IPBanResources.Delete);
                WriteLiteral("</th>\r\n");
            }
            WriteLiteral("        </tr>\r\n    </thead>\r\n    <tbody>\r\n");
            foreach (Machine m in Model.Machines)
            {
                // Returning false from oncontextmenu suppresses the browser menu, which frees
                // right-click for the alias prompt. The handler gets the id as a bare number and
                // the FQDN inside single quotes, which is why the name below is
                // JavaScript-encoded. A null FQDN becomes an empty string.
                WriteLiteral("            <tr>\r\n                <td><a oncontextmenu=\"return false;\" onmousedown=\"handleMachineMouseDown" +
                "(event, ");
                Write(m.Id);
                WriteLiteral(", '");
                Write(JavaScriptEncoder.Default.Encode(m.FQDN ?? string.Empty));
                WriteLiteral("', this); return false;\" href=\"/?machine=");
                Write(m.Id);
                WriteLiteral("\">");
                // Shows the alias when it has any non-whitespace text; otherwise it shows the
                // FQDN, so an alias of only spaces falls back to the FQDN.
                Write(string.IsNullOrWhiteSpace(m.Alias) ? m.FQDN : m.Alias);
                WriteLiteral("</a></td>\r\n                <td><span>");
                Write(m.LocalIPAddress);
                WriteLiteral("</span></td>\r\n                <td><span>");
                Write(m.RemoteIPAddress);
                WriteLiteral("</span></td>\r\n                <td><span>");
                Write(m.Version);
                WriteLiteral("</span></td>\r\n                <td><span>");
                Write(m.OSName);
                WriteLiteral("</span></td>\r\n                <td><span>");
                Write(m.OSVersion);
                WriteLiteral("</span></td>\r\n                <td><span>");
                // For a machine updated 90 seconds before now, the 90-second TimeSpan is passed to
                // HumanReadableString.
                Write((now - m.UpdatedAt).HumanReadableString());
                WriteLiteral("</span></td>\r\n");
                if (!ViewBag.IsPersonalEdition)
                {
                    WriteLiteral("                    <td class=\"center\">");
                    // Links to the Machine action with id and delete=true as route values, behind
                    // the shared confirm handler.
                    Write(Html.ActionLink(IPBanResources.Delete, "Machine", new { id = m.Id, delete = true }, new { onclick = confirm }));
                    WriteLiteral("</td>\r\n");
                }
                WriteLiteral("            </tr>\r\n");
            }
            // handleMachineMouseDown acts only on button 2, the right button. A cancelled prompt
            // returns null, and neither that nor an empty alias changes anything. Otherwise the
            // link text is replaced first and the GET request is sent without waiting for its
            // result.
            WriteLiteral(@"    </tbody>
</table>

<script type=""text/javascript"">

    function handleMachineMouseDown(evt, id, fqdn, elem)
    {
        if (evt.button === 2)
        {
            var alias = prompt(""Enter alias for machine "" + fqdn, """");
            if (alias != null && alias !== """")
            {
                $(elem).text(alias);
                $.get(""api/SetMachineAlias?id="" + id.toString() + ""&alias="" + encodeURIComponent(alias));
            }
        }
    }

</script>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The framework sets these injected properties when the page is activated; Html is the
        /// helper that builds the delete links.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DigitalRuby.IPBanProSDK.MachinesModel> Html { get; private set; }
    }
}
