// Stand-in for the Microsoft.Owin.Cors package (Katana), written for this project: answers CORS
// preflight requests and adds the CORS headers to cross-origin requests, per a CorsPolicy.
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.Owin;
using Microsoft.Owin.Cors;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll
        {
            get
            {
                return new CorsOptions
                {
                    PolicyProvider = new CorsPolicyProvider
                    {
                        PolicyResolver = request => Task.FromResult(new CorsPolicy { AllowAnyHeader = true, AllowAnyMethod = true, AllowAnyOrigin = true, SupportsCredentials = true })
                    }
                };
            }
        }

        public CorsPolicyProvider PolicyProvider { get; set; }
    }

    public class CorsPolicyProvider
    {
        public Func<IOwinRequest, Task<CorsPolicy>> PolicyResolver { get; set; }

        public virtual Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request)
        {
            return PolicyResolver == null ? Task.FromResult<CorsPolicy>(null) : PolicyResolver(request);
        }
    }

    public class CorsMiddleware : OwinMiddleware
    {
        readonly CorsOptions _options;

        public CorsMiddleware(OwinMiddleware next, CorsOptions options) : base(next)
        {
            _options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var request = context.Request;
            string origin = request.Headers.Get("Origin");
            string requestedMethod = request.Headers.Get("Access-Control-Request-Method");
            bool preflight = origin != null && requestedMethod != null && string.Equals(request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase);
            var policy = origin == null || _options.PolicyProvider == null ? null : await _options.PolicyProvider.GetCorsPolicyAsync(request);
            // Only "any origin" policies exist here; without one the request gets no CORS headers.
            if (policy != null && policy.AllowAnyOrigin)
            {
                var headers = context.Response.Headers;
                headers.Set("Access-Control-Allow-Origin", policy.SupportsCredentials ? origin : "*");
                if (policy.SupportsCredentials)
                    headers.Set("Access-Control-Allow-Credentials", "true");
                if (preflight)
                {
                    if (policy.AllowAnyMethod)
                        headers.Set("Access-Control-Allow-Methods", requestedMethod);
                    string requestedHeaders = request.Headers.Get("Access-Control-Request-Headers");
                    if (policy.AllowAnyHeader && !string.IsNullOrEmpty(requestedHeaders))
                        headers.Set("Access-Control-Allow-Headers", requestedHeaders);
                    if (policy.PreflightMaxAge.HasValue)
                        headers.Set("Access-Control-Max-Age", policy.PreflightMaxAge.Value.ToString(CultureInfo.InvariantCulture));
                }
            }
            // A preflight ends here with 200 even when there is no policy. The Katana middleware
            // instead passes a preflight that has no policy on to the next middleware.
            if (preflight)
            {
                context.Response.StatusCode = 200;
                return;
            }
            await Next.Invoke(context);
        }
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use(typeof(CorsMiddleware), options);
        }
    }
}
