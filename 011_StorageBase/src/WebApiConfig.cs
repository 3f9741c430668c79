using System.Web.Http;

namespace StorageBase
{
    /// <summary>
    /// Web api configuration
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// One prefix per controller, with the action from the URL, e.g. "api/file/Get" calls
        /// FileApi.Get.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute(
                name: "FileApi",
                routeTemplate: "api/file/{action}",
                defaults: new { controller = "FileApi" });
            config.Routes.MapHttpRoute(
                name: "FolderApi",
                routeTemplate: "api/folder/{action}",
                defaults: new { controller = "FolderApi" });
            config.Routes.MapHttpRoute(
                name: "GroupApi",
                routeTemplate: "api/group/{action}",
                defaults: new { controller = "GroupApi" });
            config.Routes.MapHttpRoute(
                name: "TaskApi",
                routeTemplate: "api/task/{action}",
                defaults: new { controller = "TaskApi" });
        }
    }
}
