using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Razor.Infrastructure;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.ObjectPool;
using Microsoft.Extensions.Primitives;
using RouteData = Microsoft.AspNetCore.Routing.RouteData;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Render razor views to string
    /// </summary>
    public class RazorViewRenderer : IRazorViewRenderer
    {
        // Fake IWebHostEnvironment used if not specified
        private class FakeEnvironment : IWebHostEnvironment
        {
            public IFileProvider WebRootFileProvider { get; set; }
            public string WebRootPath { get; set; } = AppContext.BaseDirectory;
            public IFileProvider ContentRootFileProvider { get; set; }
            public string ContentRootPath { get; set; } = AppContext.BaseDirectory;
            public string EnvironmentName { get; set; } = Microsoft.AspNetCore.Hosting.EnvironmentName.Development;
            public string ApplicationName { get; set; }
        }

        private readonly IServiceProvider serviceProvider;
        private readonly IServiceScopeFactory serviceScopeFactory;
        private readonly IFileProvider[] fileProviders;

        private void ConfigureDefaultServices(IServiceCollection services, IWebHostEnvironment environment, string customApplicationBasePath)
        {
            string applicationName = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
            IFileProvider defaultFileProvider = new PhysicalFileProvider(customApplicationBasePath);
            services.AddSingleton<IWebHostEnvironment>(environment ?? new FakeEnvironment
            {
                ApplicationName = applicationName,
                ContentRootFileProvider = defaultFileProvider,
                WebRootFileProvider = defaultFileProvider
            });
            services.AddRazorPages(options => { }).AddRazorRuntimeCompilation(options =>
            {
                // This callback runs when the container resolves Razor options, after the
                // constructor has assigned fileProviders, so the caller's providers are seen here.
                if (fileProviders == null || fileProviders.Length == 0)
                {
                    options.FileProviders.Add(defaultFileProvider);
                }
                else
                {
                    foreach (IFileProvider fileProvider in fileProviders)
                    {
                        options.FileProviders.Add(fileProvider);
                    }
                }
            });
            // Razor rendering resolves both DiagnosticSource and DiagnosticListener, so the same
            // listener instance is registered under both types.
            var diagnosticListener = new DiagnosticListener("Microsoft.AspNetCore");
            services.AddSingleton<ObjectPoolProvider, DefaultObjectPoolProvider>();
            services.AddSingleton<DiagnosticSource>(diagnosticListener);
            services.AddSingleton(diagnosticListener);
            services.AddSingleton<RazorViewToStringRenderer>();
            services.AddLogging();
            services.AddMvc();
        }

        /// <summary>
        /// Razor view renderer constructor
        /// </summary>
        /// <param name="basePath">Whatever base path you want to load the views from, or null for current directory</param>
        /// <param name="environment">Web host environment. Pass null for default.</param>
        /// <param name="fileProviders">File providers to use to look for razor views, or null to use the base path</param>
        public RazorViewRenderer(
            string basePath = null,
            IWebHostEnvironment environment = null,
            IEnumerable<IFileProvider> fileProviders = null)
        {
            var serviceCollection = new ServiceCollection();
            ConfigureDefaultServices(serviceCollection, environment, basePath ?? AppContext.BaseDirectory);
            // The holder is created before the container is built so it can be registered as a
            // singleton and later point at that same container.
            serviceProvider = new ServiceProviderSingleton();
            serviceCollection.AddSingleton<IServiceProviderSingleton>(serviceProvider as IServiceProviderSingleton);
            (serviceProvider as ServiceProviderSingleton).ServiceProvider = serviceCollection.BuildServiceProvider();
            // Null entries are dropped, so a list holding only nulls behaves like no list and the
            // default provider is used.
            this.fileProviders = (fileProviders ?? Enumerable.Empty<IFileProvider>()).Where(f => f != null).ToArray();
            serviceScopeFactory = serviceProvider.GetRequiredService<IServiceScopeFactory>();
        }

        /// <summary>
        /// Render a razor view to string
        /// </summary>
        /// <param name="viewName">View name</param>
        /// <param name="model">Model</param>
        /// <param name="context">HttpContext</param>
        /// <returns>Task with string view result</returns>
        public Task<string> RenderViewAsync(string viewName, object model, HttpContext context = null)
        {
            // Only exceptions thrown synchronously are wrapped here; failures inside the returned
            // task surface from the inner renderer as its own IOException.
            try
            {
                return serviceProvider.GetService<RazorViewToStringRenderer>().RenderViewToStringAsync(viewName, model, context);
            }
            catch (Exception ex)
            {
                throw new IOException("Failed to render razor view " + viewName, ex);
            }
        }

        /// <summary>
        /// Shared instance
        /// </summary>
        public static IRazorViewRenderer Instance { get; set; }

        /// <summary>
        /// Resolved from the private container, so the view engine and temp data provider come from
        /// that container and not the host application.
        /// </summary>
        private class RazorViewToStringRenderer
        {
            private IRazorViewEngine _viewEngine;
            private ITempDataProvider _tempDataProvider;
            private IServiceProviderSingleton _serviceProvider;

            public RazorViewToStringRenderer(IRazorViewEngine viewEngine, ITempDataProvider tempDataProvider, IServiceProviderSingleton serviceProvider)
            {
                _viewEngine = viewEngine;
                _tempDataProvider = tempDataProvider;
                _serviceProvider = serviceProvider;
            }

            public async Task<string> RenderViewToStringAsync<TModel>(string viewName, TModel model, HttpContext context)
            {
                // The caller's request services are saved so the finally block can put them back
                // after rendering swaps them.
                var oldProvider = context?.RequestServices;
                try
                {
                    // GetActionContext may replace a null context with a new DefaultHttpContext,
                    // which is why context is passed by ref before it is used below.
                    var actionContext = GetActionContext(ref context);

                    // override requestservices, the actionContext.HttpContext.RequestServices version does not work
                    context.RequestServices = _serviceProvider;
                    var view = FindView(actionContext, viewName);
                    using (var output = new StringWriter())
                    {
                        var viewContext = new ViewContext(
                            actionContext,
                            view,
                            new ViewDataDictionary<TModel>(
                                metadataProvider: new EmptyModelMetadataProvider(),
                                modelState: new ModelStateDictionary())
                            {
                                Model = model
                            },
                            new TempDataDictionary(
                                actionContext.HttpContext,
                                _tempDataProvider),
                            output,
                            new HtmlHelperOptions()
                        );

                        await view.RenderAsync(viewContext);
                        return output.ToString();
                    }
                }
                catch (Exception ex)
                {
                    throw new IOException("Failed to generate razor view", ex);
                }
                finally
                {
                    // Context is null here only if it failed before GetActionContext ran;
                    // otherwise the original services, possibly null, are restored.
                    if (context != null)
                    {
                        context.RequestServices = oldProvider;
                    }
                }
            }

            private IView FindView(ActionContext actionContext, string viewName)
            {
                // GetView handles explicit paths such as "/Views/x.cshtml"; FindView then tries
                // name lookup through the view location formats.
                var getViewResult = _viewEngine.GetView(executingFilePath: null, viewPath: viewName, isMainPage: true);
                if (getViewResult.Success)
                {
                    return getViewResult.View;
                }

                var findViewResult = _viewEngine.FindView(actionContext, viewName, isMainPage: true);
                if (findViewResult.Success)
                {
                    return findViewResult.View;
                }

                // Both lookups' searched locations are listed so a missing view reports every path
                // tried.
                var searchedLocations = getViewResult.SearchedLocations.Concat(findViewResult.SearchedLocations);
                var errorMessage = string.Join(
                    Environment.NewLine,
                    new[] { $"Unable to find view '{viewName}'. The following locations were searched:" }.Concat(searchedLocations)
                );

                throw new InvalidOperationException(errorMessage);
            }

            private ActionContext GetActionContext(ref HttpContext context)
            {
                context = context ?? new DefaultHttpContext();
                return new ActionContext(context, new RouteData(), new ActionDescriptor());
            }
        }
    }
}
