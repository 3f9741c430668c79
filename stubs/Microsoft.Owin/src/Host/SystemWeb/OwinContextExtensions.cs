// Stand-in for the Microsoft.Owin.Host.SystemWeb and Microsoft.AspNet.WebApi.Owin packages, written for
// this project: GetOwinContext() on ASP.NET's request objects and on Web API's HttpRequestMessage.
using System.Collections;
using System.Collections.Generic;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;

namespace System.Web
{
    public static class HttpContextExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContext context)
        {
            return FromItems(context.Items);
        }

        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            return FromItems(context.Items);
        }

        public static IOwinContext GetOwinContext(this HttpRequest request)
        {
            return request.RequestContext.HttpContext.GetOwinContext();
        }

        public static IOwinContext GetOwinContext(this HttpRequestBase request)
        {
            return request.RequestContext.HttpContext.GetOwinContext();
        }

        static IOwinContext FromItems(IDictionary items)
        {
            var environment = items[OwinHttpModule.EnvironmentKey] as IDictionary<string, object>;
            if (environment == null)
                throw new InvalidOperationException("No owin.Environment item was found in the context: the request did not run through OwinHttpModule.");
            return new OwinContext(environment);
        }
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        // Under the ASP.NET Web API web host the request carries its HttpContextBase as "MS_HttpContext".
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            object context;
            // Web API's own extension reads the context that the OWIN adapter keeps in the request
            // properties; this stub goes through the HttpContext instead.
            request.Properties.TryGetValue("MS_HttpContext", out context);
            return (context as HttpContextBase ?? new HttpContextWrapper(HttpContext.Current)).GetOwinContext();
        }
    }
}
