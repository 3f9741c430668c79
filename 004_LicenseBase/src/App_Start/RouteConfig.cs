/*
 * RegisterRoutes leaves the given route collection unchanged and adds no routes.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace LicenseBase.App_Start {
    public class RouteConfig {
        public static void RegisterRoutes(RouteCollection routes) {
        }
    }
}
