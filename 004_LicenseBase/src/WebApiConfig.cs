/*
 * Registers seven Web API routes. Each maps a fixed api/<area>/ prefix to one controller and takes
 * the action name from the last URL segment.
 */
using System.Web.Http;

namespace LicenseBase
{
    /// <summary>
    /// Web api configuration
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// api endpoint registration
        /// </summary>
        /// <param name="config"></param>
        public static void Register(HttpConfiguration config)
        {
            // For example, api/user/Login resolves to controller UserApi and action Login. There
            // is no id segment, so further values come from the query string or the body.
            config.Routes.MapHttpRoute(
                name: "UserApi",
                routeTemplate: "api/user/{action}",
                defaults: new {controller = "UserApi"});
            config.Routes.MapHttpRoute(
                name: "CustomerApi",
                routeTemplate: "api/customer/{action}",
                defaults: new {controller = "CustomerApi"});
            // Route names are only identifiers; the controller default decides which class handles
            // the request.
            config.Routes.MapHttpRoute(
                name: "CleverBridgeApi",
                routeTemplate: "api/Cleverbridge/{action}",
                defaults: new {controller = "CleverbridgeApi"});
            config.Routes.MapHttpRoute(
                name: "MailApi",
                routeTemplate: "api/mail/{action}",
                defaults: new { controller = "MailApi" });
            config.Routes.MapHttpRoute(
                name: "LicenseApi",
                routeTemplate: "api/license/{action}",
                defaults: new { controller = "LicenseApi" });

            config.Routes.MapHttpRoute(
                name: "ExternalLoginApi",
                routeTemplate: "api/externallogin/{action}",
                defaults: new { controller = "ExternalLoginApi" });

            config.Routes.MapHttpRoute(
                name: "ToolsApi",
                routeTemplate: "api/tools/{action}",
                defaults: new { controller = "ToolsApi" });

        }
    }
}
