#pragma warning disable 1591

namespace AspNetCore
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using DigitalRuby.IPBanCore;
    using System.Security.Claims;
    using DigitalRuby.IPBanProWebAdmin;
    using System.IO;
    using DigitalRuby.IPBanProShared;
    using DigitalRuby.IPBanProSDK;
    using System.Reflection;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"35d8e2df26a7c2d8b8134cea9085f86df59632e1", @"/Views/Shared/Header.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"a6dc70a9ff4e58fd7cdd9e87da2e9ecd0dd03127", @"/Views/_ViewImports.cshtml")]
    public class Views_Shared_Header : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
    // tabs is read at indices 0 to 5 below, one per menu link, so it must hold at least six
    // entries even when the Machines link (index 1) is hidden.
    string[] tabs = this.GetHighlightsForMainMenu();
    var cssFile = System.IO.Path.Combine(AppContext.BaseDirectory, "custom.css");
    var jsFile = System.IO.Path.Combine(AppContext.BaseDirectory, "custom.js");
    // Counts as logged in only when authenticated and some claim of any type has the value
    // "Administrator"; an authenticated user without such a claim gets no welcome text and no
    // logout link.
    bool isLoggedIn = (this.User.Identity.IsAuthenticated && (this.User.Identity as ClaimsIdentity)?.Claims?.FirstOrDefault(c => c.Value == "Administrator") != null);
    bool isHomePage = (this.Context.Request.Path == "/");
    // A missing IsPersonalEdition counts as false; when it is set, it must hold a bool or the cast
    // throws.
    bool lessFeatures = ViewBag.IsPersonalEdition != null && (bool)ViewBag.IsPersonalEdition;
    // Milliseconds, passed to setInterval below: 60000 reloads the page once a minute.
    int refreshInterval = 60000;

            WriteLiteral("\r\n");
               // custom.css and custom.js in the app's base directory are optional. They are read
               // again on every render, so edits show without a restart.
               if (System.IO.File.Exists(cssFile))
              {

                WriteLiteral("    <style>\r\n        ");
                 // Html.Raw writes the file's text unencoded, so it lands in the page exactly as
                 // written.
                 Write(Html.Raw(System.IO.File.ReadAllText(cssFile)));

                WriteLiteral("\r\n    </style>\r\n");
              }

                WriteLiteral("\r\n");
               if (System.IO.File.Exists(jsFile))
              {

                WriteLiteral("    <script type=\"text/javascript\">\r\n        ");
                 Write(Html.Raw(System.IO.File.ReadAllText(jsFile)));

                WriteLiteral("\r\n    </script>\r\n");
              }

                WriteLiteral("\r\n<div id=\"header\">\r\n    <div id=\"headerTitle\">\r\n        <div><a class=\"lessImportantText\" href=\"/\">");
                                               Write(IPBanResources.SiteName);

                WriteLiteral(" v.");
                                                                            // This is the entry assembly's version, the hosting
                                                                            // process's, not necessarily this view's assembly.
                                                                            Write(System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString());

                WriteLiteral("</a></div>\r\n        <h1>");
       // ShortTitle takes precedence when a view sets it; otherwise Title is shown.
       Write(ViewBag.ShortTitle ?? ViewBag.Title);

                WriteLiteral("</h1>\r\n    </div>\r\n    <div id=\"headerMenu\">\r\n");
         if (isLoggedIn)
        {

                WriteLiteral("            <div id=\"headerMenuUserName\" class=\"lessImportantText\">");
                                                               // IPBanResources.Welcome is a format string; {0}
                                                               // receives the identity's name.
                                                               Write(string.Format(IPBanResources.Welcome, User.Identity.Name));

                WriteLiteral("</div>\r\n");
        }

         // Auto refresh is offered only when the request path is exactly "/".
         if (isHomePage)
        {

                WriteLiteral(@"            <div id=""autoRefreshDiv"">
                <span>");
                 Write(IPBanResources.AutoRefresh);

                // The timer always runs; each tick reloads only if the checkbox is checked, so
                // unchecking it pauses refreshing.
                WriteLiteral("</span>&nbsp;<input type=\"checkbox\" id=\"autoRefreshCheckbox\" value=\"true\" checked=\"checked\" />\r\n                <script type=\"text/javascript\">\r\n                    setInterval(function () { if (document.getElementById(\'autoRefreshCheckbox\').checked) { location.reload(); } }, ");
                                                                                                                                                               Write(refreshInterval);

                WriteLiteral(@");
                </script>
            </div>
");
        }

                WriteLiteral("        <br style=\"clear: both;\" />\r\n        <div id=\"headerMenuLinks\">\r\n            <a href=\"/\"");
                BeginWriteAttribute("class", " class=\"", 2067, "\"", 2097, 2);
                WriteAttributeValue("", 2075, "button", 2075, 6, true);
// The empty prefix appends tabs[0] directly after "button", so a highlight value needs its own
// leading space to form a separate class.
WriteAttributeValue("", 2081, tabs[0], 2081, 16, false);

                EndWriteAttribute();
                WriteLiteral(">");
                                             Write(IPBanResources.RecentActivity);

                WriteLiteral("</a>\r\n");
                 // The personal edition hides the Machines link, and tabs[1] then goes unused.
                 if (!lessFeatures)
                {

                WriteLiteral("                <a href=\"/Machines\"");
                BeginWriteAttribute("class", " class=\"", 2238, "\"", 2268, 2);
                WriteAttributeValue("", 2246, "button", 2246, 6, true);
WriteAttributeValue("", 2252, tabs[1], 2252, 16, false);

                EndWriteAttribute();
                WriteLiteral(">");
                                                Write(IPBanResources.Machines);

                WriteLiteral("</a>\r\n");
                }

                WriteLiteral("            <a href=\"/Settings\"");
                BeginWriteAttribute("class", " class=\"", 2368, "\"", 2398, 2);
                WriteAttributeValue("", 2376, "button", 2376, 6, true);
WriteAttributeValue("", 2382, tabs[2], 2382, 16, false);

                EndWriteAttribute();
                WriteLiteral(">");
                                               Write(IPBanResources.Settings);

                WriteLiteral("</a>\r\n            <a href=\"https://product.example/Docs/Admin\" target=\"_blank\"");
                BeginWriteAttribute("class", " class=\"", 2518, "\"", 2548, 2);
                WriteAttributeValue("", 2526, "button", 2526, 6, true);
WriteAttributeValue("", 2532, tabs[3], 2532, 16, false);

                EndWriteAttribute();
                WriteLiteral(">");
                                                                           Write(IPBanResources.Docs);

                WriteLiteral("</a>\r\n            <a href=\"/Tools\"");
                BeginWriteAttribute("class", " class=\"", 2626, "\"", 2656, 2);
                WriteAttributeValue("", 2634, "button", 2634, 6, true);
WriteAttributeValue("", 2640, tabs[4], 2640, 16, false);

                EndWriteAttribute();
                WriteLiteral(">");
                                            Write(IPBanResources.Tools);

                WriteLiteral("</a>\r\n            <a href=\"/About\"");
                BeginWriteAttribute("class", " class=\"", 2735, "\"", 2765, 2);
                WriteAttributeValue("", 2743, "button", 2743, 6, true);
WriteAttributeValue("", 2749, tabs[5], 2749, 16, false);

                EndWriteAttribute();
                WriteLiteral(">");
                                           Write(IPBanResources.About);

                WriteLiteral("</a>\r\n");
             // The logout link follows the same administrator test as the welcome text.
             if (isLoggedIn)
            {

                WriteLiteral("                <a href=\"/Logout\" class=\"button\">");
                                             Write(IPBanResources.Logout);

                WriteLiteral("</a>\r\n");
            }

                WriteLiteral("        </div>\r\n    </div>\r\n</div>\r\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
