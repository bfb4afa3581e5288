/*
 * Extension helpers for an ASP.NET Core app that resolve dotted property paths from lambda
 * expressions and use them to read and write nested model properties through reflection.
 * SetEnumFlagsPropertyValue builds on that by merging posted form values into a flags enum. Other
 * members add middleware: a CloudFlare source check ahead of forwarded-header processing, and a
 * WebSocket dispatcher keyed by request path. Further helpers register one singleton under several
 * service types, and switch view rendering and application-part discovery when
 * UnitTestDetector.Running is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Reflection;
using System.IO;
using System.Threading.Tasks;
using System.Net;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;

namespace DigitalRuby.IPBanProShared
{
    public static class MvcExtensionMethods
    {
        /// <summary>
        /// Both separator forms are checked so that ViewHackAsync treats "Home/Index" and
        /// "Home\Index" alike as names that already carry a directory.
        /// </summary>
        private static readonly char[] dirSeparators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        private static readonly TimeSpan oneHour = TimeSpan.FromHours(1.0);

        /// <summary>
        /// Accepts a bare member access or a lambda whose body is one, and returns null for
        /// anything else, such as a parameter expression. GetPropertyPath relies on that null to
        /// stop walking outward.
        /// </summary>
        private static MemberExpression GetMemberExpression(Expression expression)
        {
            MemberExpression memberExpression;
            if (expression is MemberExpression)
            {
                memberExpression = (MemberExpression)expression;
            }
            else if (expression is LambdaExpression)
            {
                LambdaExpression lambdaExpression = expression as LambdaExpression;
                if (lambdaExpression.Body is MemberExpression)
                {
                    memberExpression = (MemberExpression)lambdaExpression.Body;
                }
                else if (lambdaExpression.Body is UnaryExpression)
                {
                    // A unary body appears when the lambda converts the member, for example m =>
                    // (object)m.Count becomes Convert(m.Count); the member access is its operand.
                    memberExpression = (MemberExpression)((UnaryExpression)lambdaExpression.Body).Operand;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
            return memberExpression;
        }

        /// <summary>
        /// Reads a property by path. A single name is read directly by reflection; a dotted path is
        /// split and each segment is read from the previous result by recursion. For
        /// "Settings.Mail.Port" it reads Settings, then Mail from that, then Port.
        /// </summary>
        private static object GetPropertyValue(this object obj, string propertyPath)
        {
            object value = null;

            // no dot syntax, value is single property of the object
            if (propertyPath.IndexOf(".") < 0)
            {
                return obj.GetType().GetProperty(propertyPath).GetValue(obj, null);
            }

            // they are using dot syntax, we must walk through the properties
            List<string> properties = propertyPath.Split('.').ToList();
            object lastObject = obj;
            // a null value on the way ends the walk with null
            while (properties.Count > 0 && lastObject != null)
            {
                string property = properties.First();
                // Remove drops the first equal string, which is the element just taken by First(),
                // so a path like "A.A" still advances one segment per pass.
                properties.Remove(property);

                value = GetPropertyValue(lastObject, property);
                lastObject = value;
            }

            return value;
        }

        /// <summary>
        /// Writes a value by path and reports success. It returns false when a single-segment name
        /// is not a property, or when an intermediate segment reads as null. Otherwise it returns
        /// true after setting the last segment on the object that owns it.
        /// </summary>
        private static bool SetPropertyValue(this object obj, string propertyPath, object value)
        {
            // no dot syntax, value is set on the object directly
            if (propertyPath.IndexOf(".") < 0)
            {
                PropertyInfo prop = obj.GetType().GetProperty(propertyPath);
                if (prop == null)
                {
                    return false;
                }
                prop.SetValue(obj, value);
                return true;
            }

            // they are using dot syntax, we must walk through the properties
            List<string> properties = propertyPath.Split('.').ToList();

            // Unlike GetPropertyValue, this walk is iterative: obj is replaced by each
            // intermediate value until only the final segment remains.
            while (properties.Count > 0)
            {
                string property = properties.First();
                properties.Remove(property);

                PropertyInfo prop = obj.GetType().GetProperty(property);
                if (properties.Count == 0)
                {
                    // final property 
                    prop.SetValue(obj, value);
                    break;
                }
                else
                {
                    // not final property
                    obj = prop.GetValue(obj);
                    if (obj == null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the path from the innermost member outward, inserting each name at the front. For
        /// m =&gt; m.A.B, B is found first, then its Expression m.A yields A, and the parameter m
        /// ends the loop, giving "A.B". With end = "Flag", the result is "A.B.Flag".
        /// </summary>
        public static string GetPropertyPath<TModel, TValue>(Expression<Func<TModel, TValue>> expression, object end = null)
        {
            // store the property name with expression walk-through
            StringBuilder propertyPath = new StringBuilder();
            MemberExpression m = GetMemberExpression(expression);
            do
            {
                if (propertyPath.Length > 0)
                {
                    propertyPath.Insert(0, ".");
                }
                propertyPath.Insert(0, m.Member.Name);
                m = GetMemberExpression(m.Expression);
            }
            while (m != null);

            // if there is an end, append it to the path
            if (end != null)
            {
                propertyPath.Append('.');
                propertyPath.Append(end);
            }

            return propertyPath.ToString();
        }

        /// <summary>
        /// False is returned when the path ends in null or passes through a null intermediate;
        /// value is then default(TValue). Otherwise the boxed result is cast to TValue.
        /// </summary>
        public static bool TryGetPropertyValue<TModel, TValue>(this TModel model, Expression<Func<TModel, TValue>> expression, out TValue value, out string propertyPath)
        {
            propertyPath = GetPropertyPath(expression);
            object currentValue = GetPropertyValue(model, propertyPath);
            if (currentValue == null)
            {
                value = default(TValue);
                return false;
            }
            else
            {
                value = (TValue)currentValue;
                return true;
            }
        }
        public static bool TrySetPropertyValue<TModel, TValue>(this TModel model, Expression<Func<TModel, TValue>> expression, TValue value)
        {
            return SetPropertyValue(model, GetPropertyPath(expression), value);
        }
        /// <summary>
        /// Starts from the enum's current value and ORs in each member whose form key "path.Member"
        /// is present with more than one value. Flags already set are never cleared here. Example:
        /// current Read (1), key "Perm.Write" posted with two values, Write = 2, so newValue = 1 |
        /// 2 = 3. It returns false when the current value cannot be read.
        /// </summary>
        public static bool SetEnumFlagsPropertyValue<TModel, TEnum>(this TModel model, Expression<Func<TModel, TEnum>> expression, IEnumerable<KeyValuePair<string, StringValues>> keyValuePairs)
            where TEnum : Enum
        {
            Type enumType = typeof(TEnum);
            Type underlyingType = enumType.GetEnumUnderlyingType();
            if (!TryGetPropertyValue<TModel, TEnum>(model, expression, out TEnum value, out string propertyPath))
            {
                return false;
            }
            // Widening to long covers every integral underlying type, so members of byte-, int- or
            // long-based enums combine the same way.
            long newValue = Convert.ToInt64(value);
            foreach (TEnum enumValue in Enum.GetValues(enumType))
            {
                string key = propertyPath + '.' + enumValue.ToString();
                // KeyValuePair is a struct, so a missing key yields a default pair with a null Key
                // rather than null, hence the Key check below.
                KeyValuePair<string, StringValues> kv = keyValuePairs.FirstOrDefault(k => k.Key == key);
                if (kv.Key != null)
                {
                    if (kv.Value.Count > 1)
                    {
                        // checkbox is checked
                        newValue |= Convert.ToInt64(enumValue);
                    }
                }
            }
            // ChangeType converts back to the underlying type before the cast, because unboxing an
            // object to TEnum requires that exact type; a boxed long would not unbox to an
            // int-based enum.
            return SetPropertyValue(model, propertyPath, (TEnum)Convert.ChangeType(newValue, underlyingType));
        }

        /// <summary>
        /// Active only in the Production environment. Other environments get neither the source
        /// check nor forwarded-header processing.
        /// </summary>
        public static void UseCloudflareForwardHeaderOptions(this IApplicationBuilder builder, ICloudFlareIPAddressRangesSet cloudFlareIP, IHostEnvironment hostEnvironment)
        {
            if (!hostEnvironment.IsProduction())
            {
                return;
            }

            var addressesFeature = builder.ServerFeatures.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
            var addresses = addressesFeature.Addresses;
            // Without a range set, only the forwarded headers step below is registered. The listen
            // addresses are filled only when the server starts, so they are read per request.
            if (cloudFlareIP != null)
            {
                builder.Use(async (context, next) =>
                {
                    // The client address is resolved per request and compared against ranges
                    // fetched per request, so changes to the range set apply without restarting.
                    var clientIP = context.GetRemoteIPAddress(IPBanProExtensionMethods.RemoteAddressMode.RealIP);
                    var ranges = await cloudFlareIP.GetIPAddressRanges();
                    // only check for invalid source ip addresses if this server listens on an url
                    if (addresses != null && addresses.Count != 0 && !ranges.Any(r => r.Contains(clientIP)))
                    {
                        Logger.Warn("Non cloudflare request from ip {0}", clientIP);
                        // Returning without calling next ends the pipeline here with a 400
                        // response.
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                        return;
                    }
                    await next();
                });
            }
            // We can't trust client headers since we are using CloudFlare, but desire original IP address
            var forwardedOptions = new ForwardedHeadersOptions
            {
                ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor |
                    Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedHost |
                    Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto
            };
            if (cloudFlareIP != null)
            {
                // the source check above lets only CloudFlare's addresses through, so their forwarded headers are
                // taken, not only those of a loopback proxy
                forwardedOptions.KnownIPNetworks.Clear();
                forwardedOptions.KnownProxies.Clear();
            }
            // Registered after the source check, so the check runs first for each request.
            builder.UseForwardedHeaders(forwardedOptions);
        }
        /// <summary>
        /// Options default to a new WebSocketOptions when null. UseWebSockets is added before the
        /// dispatcher so that IsWebSocketRequest is populated. Non-WebSocket requests pass on to
        /// next. A WebSocket request is handled only when its path is an exact key in pathHandlers
        /// and either the entry needs no authentication or the user is authenticated; any other
        /// WebSocket request gets 403 and goes no further.
        /// </summary>
        public static void UseWebSocketsMiddleware(this IApplicationBuilder app, WebSocketOptions options, Dictionary<string, WebSocketEntry> pathHandlers)
        {
            options ??= new WebSocketOptions();

            app.UseWebSockets(options);
            app.Use(async (context, next) =>
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    if (pathHandlers.TryGetValue(context.Request.Path, out WebSocketEntry entry) &&
                        ((entry.RequireAuthentication && context.User.Identity.IsAuthenticated) || !entry.RequireAuthentication))
                    {
                        // capture request parameters
                        DefaultHttpRequest request = new DefaultHttpRequest
                        {
                            Uri = new Uri(context.Request.GetEncodedUrl()),
                            RemoteEndPoint = new IPEndPoint(context.GetRemoteIPAddress(IPBanProExtensionMethods.RemoteAddressMode.Forwarded), context.Connection.RemotePort),
                            LocalEndPoint = new IPEndPoint(context.Connection.LocalIpAddress, context.Connection.LocalPort)
                        };
                        // Per-request items are copied into the request object so the path handler
                        // can see values set by earlier middleware.
                        foreach (var kv in context.Items)
                        {
                            ((Dictionary<object, object>)request.Items)[kv.Key] = kv.Value;
                        }
                        // A null connection lets the middleware return at once; otherwise it waits
                        // for the connection's completion.
                        WebSocketServerConnection connection = await entry.PathHandler(context, request);
                        if (connection != null)
                        {
                            // keep middleware from declaring the request done until we are done processing it
                            await connection.Completion.Task;
                        }
                    }
                    else
                    {
                        // unknown path or not authenticated, unauthorized
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    }
                }
                else
                {
                    await next();
                }
            });
        }
        /// <summary>
        /// T is registered once, and every additional type resolves to that same instance, so one
        /// object serves all listed service types.
        /// </summary>
        public static void AddSingletonTypes<T>(this IServiceCollection services, params Type[] additionalTypes)
            where T : class
        {
            services.AddSingleton<T>();
            foreach (var t in additionalTypes)
            {
                services.AddSingleton(t, provider => provider.GetRequiredService<T>());
            }
        }
        public static void AddSingletonHostedServiceTypes<T>(this IServiceCollection services, params Type[] additionalTypes) 
            where T : class, IHostedService
        {
            services.AddSingleton<T>();
            // The hosted-service registration resolves the T singleton, so the host starts the
            // same instance that other consumers receive.
            services.AddHostedService(provider => provider.GetRequiredService<T>());
            // IsSubclassOf is false when T is BackgroundWorkerService itself, so only derived
            // types get this extra registration.
            if (typeof(T).IsSubclassOf(typeof(BackgroundWorkerService)))
            {
                services.AddSingleton<BackgroundWorkerService>(provider => provider.GetRequiredService<T>() as BackgroundWorkerService);
            }
            foreach (var t in additionalTypes)
            {
                services.AddSingleton(t, provider => provider.GetRequiredService<T>());
            }
        }
        /// <summary>
        /// Same registrations as AddSingletonHostedServiceTypes, except the T instance is built by
        /// the supplied factory.
        /// </summary>
        public static void AddSingletonHostedService<T>(this IServiceCollection services, Func<IServiceProvider, T> factory, params Type[] additionalTypes)
            where T : class, IHostedService
        {
            services.AddSingleton<T>(provider => factory(provider));
            services.AddHostedService(provider => provider.GetRequiredService<T>());
            if (typeof(T).IsSubclassOf(typeof(BackgroundWorkerService)))
            {
                services.AddSingleton<BackgroundWorkerService>(provider => provider.GetRequiredService<T>() as BackgroundWorkerService);
            }
            foreach (var t in additionalTypes)
            {
                services.AddSingleton(t, provider => provider.GetRequiredService<T>());
            }
        }

        /// <summary>
        /// Outside unit test runs, this returns the normal MVC view result. Under tests, the view
        /// is rendered to a string by RazorViewRenderer and returned as UTF-8 HTML content.
        /// </summary>
        public static async Task<IActionResult> ViewHackAsync(this Controller controller, string viewName, object model = null)
        {
            if (!UnitTestDetector.Running)
            {
                return controller.View(viewName, model);
            }

            // hack the view name with a root / dir based on the controller name
            if (viewName.LastIndexOfAny(dirSeparators) < 0)
            {
                string controllerName = controller.GetType().Name;
                if (controllerName.EndsWith("Controller", StringComparison.OrdinalIgnoreCase))
                {
                    controllerName = controllerName[0..^"Controller".Length];
                    viewName = controllerName + "/" + viewName;
                }
            }
            var view = await RazorViewRenderer.Instance.RenderViewAsync(viewName, model, controller.HttpContext);
            return controller.Content(view, "text/html", Encoding.UTF8);
        }

        /// <summary>
        /// Does nothing unless UnitTestDetector.Running. In that case it adds application parts
        /// from the executing assembly and then from each loaded assembly, so controllers and views
        /// outside the host assembly can be found.
        /// </summary>
        public static IMvcBuilder AddApplicationParts(this IMvcBuilder mvc)
        {
            if (UnitTestDetector.Running)
            {
                Assembly referencedAssembly = Assembly.GetExecutingAssembly();
                mvc.ConfigureApplicationPartManager(applicationPartManager =>
                {
                    foreach (var part in Microsoft.AspNetCore.Mvc.ApplicationParts.ApplicationPartFactory.GetApplicationPartFactory(referencedAssembly)
                        .GetApplicationParts(referencedAssembly))
                    {
                        applicationPartManager.ApplicationParts.Add(part);
                    }
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // GetTypes is called first so that an assembly whose types cannot load
                        // throws here. The catch then skips that assembly alone, as it does for
                        // any other exception.
                        try
                        {
                            assembly.GetTypes();
                            // Assemblies with a blank Location are skipped before their parts are
                            // added.
                            if (string.IsNullOrWhiteSpace(assembly.Location))
                            {
                                continue;
                            }
                            foreach (var part in Microsoft.AspNetCore.Mvc.ApplicationParts.ApplicationPartFactory.GetApplicationPartFactory(assembly)
                                .GetApplicationParts(assembly))
                            {
                                applicationPartManager.ApplicationParts.Add(part);
                            }
                        }
                        catch (Exception exAssembly)
                        {
                            exAssembly.ToString();
                        }
                    }
                });
            }
            return mvc;
        }
    }
}
