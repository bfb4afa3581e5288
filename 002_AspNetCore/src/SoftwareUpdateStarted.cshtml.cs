/*
 * Renders a fixed confirmation page telling the user a software update has started. It sets the
 * title and layout, then writes static text with a link to the Machines page. The model is dynamic
 * and is never read.
 */
#pragma warning disable 1591

namespace AspNetCore
{
    #line hidden
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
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
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"cadcfc82f491ddb9ff9b3f64a5126fd17d4dc3c8", @"/Views/Home/SoftwareUpdateStarted.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"a6dc70a9ff4e58fd7cdd9e87da2e9ecd0dd03127", @"/Views/_ViewImports.cshtml")]
    public class Views_Home_SoftwareUpdateStarted : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Nothing in this body is awaited; it makes only synchronous ViewData, Layout and literal
        /// writes.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#line 4 "/Views/Home/SoftwareUpdateStarted.cshtml"
  
    // Only the title comes from a localized resource; the body text below is fixed English.
    ViewData["Title"] = IPBanResources.UpdateClients;
    Layout = "~/Views/_Layout.cshtml";

#line default
#line hidden
            // The Machines link is a fixed root-relative path rather than one built through the
            // Url helper.
            WriteLiteral(@"
<br />

<div>
    <p>Software update has started. Please monitor client version in <a href=""/Machines"">Machines</a> tab.</p>
</div>

<br />
<br />

");
        }
        #pragma warning restore 1998
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        /// <summary>
        /// With no model type declared, the HTML helper is typed to dynamic.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
