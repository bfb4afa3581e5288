using Microsoft.AspNetCore.Http;

using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Interface to renderer Razor views
    /// </summary>
    public interface IRazorViewRenderer
    {
        /// <summary>
        /// Render a view
        /// </summary>
        /// <param name="viewName">View name</param>
        /// <param name="model">Model</param>
        /// <param name="context">HTTP context</param>
        /// <returns>Result of view as string</returns>
        Task<string> RenderViewAsync(string viewName, object model = null, HttpContext context = null);
    }
}
