using DigitalRuby.IPBanCore;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Default controller for views
    /// </summary>
    /// <seealso cref="Controller" />
    public class ViewController : Controller
    {
        /// <inheritdoc />
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // Guards contexts built without an HttpContext, such as tests.
            if (context.HttpContext != null)
            {
                // disable global exception handler
                context.HttpContext.DisableGlobalExceptionHandler();
            }
            base.OnActionExecuting(context);
        }
    }
}
