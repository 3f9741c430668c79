// The site's start (Global.asax), missing from the first commit and written for this project: it creates
// the parts' classes and sets them going.
using System;
using System.IO;
using System.Security.Claims;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Helpers;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using OnlineBase;
using OnlineBase.Converter;
using Pelvilin.AltaLin;
using SharedWorkspace.App_Start;
using SharedWorkspace.Auth;

namespace SharedWorkspace
{
    public class SharedWorspaceApplication : HttpApplication
    {
        static DateTime LastStart;

        // The update tool (012) sets this appSetting in web.config: present and not empty = maintenance.
        public static string MaintenanceMessage { get { return WebConfigurationManager.AppSettings["MaintenanceMessage"]; } }

        public static bool IsMaintenanceMode() { return !string.IsNullOrEmpty(MaintenanceMessage); }

        public static DateTime GetLastApplicationStartTime() { return LastStart; }

        protected void Application_Start()
        {
            LastStart = DateTime.Now;
            Directory.CreateDirectory(Server.MapPath("~/App_Data/mail"));

            Log.ConnectionString = Settings.GetConnectionString("ElmahConnectionString");
            Log.ServerName = Environment.MachineName;
            LogType level;
            if (Enum.TryParse(ALTALIXBase.ALTALIXSettings.GetLogLevel(), true, out level)) Log.LogLevel = level;
            ServerStat.Instance.SetServerName(Environment.MachineName);
            ServerStat.Instance.Initialize(new ServerStatHandler());

            AuthHolder.Instance = new AuthHolder { UserAuth = new SWUserAuth(), Applications = new SWApplications(), RefreshTokens = new SWRefreshTokens(), SingleUseTokens = new SWSingleUseTokens() };
            AntiForgeryConfig.UniqueClaimTypeIdentifier = ClaimTypes.NameIdentifier;
            GlobalFilters.Filters.Add(new RouteSpelling());
            LicenseBase.Security.ADConfig.Initialize(Server.MapPath("~/App_Data/ADConfig.xml"));
            LicenseBase.Db.Action.UserAction.OnEnableFiles += StorageBase.Db.Action.FileAction.EnableFilesForUser;
            LicenseBase.Db.Action.UserAction.OnDelete += userid =>
            {
                StorageBase.Db.Action.FileAction.DeleteByUser(userid);
                StorageBase.Db.Action.FileAction.RemoveUsersShares(userid);
                StorageBase.Db.Action.GroupAction.RemoveUserFromAllGroups(userid);
            };
            LicenseBase.Db.Action.CustomerAction.OnTerminate += customerid =>
            {
                StorageBase.Db.Action.GroupAction.DeleteGroupsForCustomer(customerid);
                return true;
            };

            LicenseBase.JsonConverterSetup.RegisterConverters(JsonConverterFactory.Instance);
            StorageBase.JsonConverterSetup.RegisterConverters(JsonConverterFactory.Instance);
            WorkServer.JsonConverterSetup.RegisterConverters(JsonConverterFactory.Instance);

            var routes = RouteTable.Routes;
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // ToolsApiController (004) is an MVC controller: its route goes before the Web API routes.
            routes.MapRoute("ToolsMvc", "api/tools/{action}", new { controller = "ToolsApi" });
            GlobalConfiguration.Configure(config =>
            {
                LicenseBase.WebApiConfig.Register(config);
                StorageBase.WebApiConfig.Register(config);
                config.Filters.Add(new ExceptionHandlingAttribute());
            });
            WorkServer.WebApiConfig.Register(routes);
            routes.MapRoute("Ark", "ark/{*arg}", new { controller = "Ark", action = "Index" });
            routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Home", action = "Index", id = UrlParameter.Optional });

            new LicenseBase.CronJob.CronJobManager().InitializeAutoTick(ALTALIXBase.ALTALIXSettings.GetPublicUrl() + "CronJob/Tick", 5);
            CronJobSetup.Setup();
        }

        // IIS finds an action's view whatever the case of the URL that named its controller and action (the mails'
        // links say /account/ResetPassword); Mono's file system does not. The route values get the spelling of the
        // controller and action they resolved to, so that the view is looked for in its own folder and name.
        sealed class RouteSpelling : ActionFilterAttribute
        {
            public override void OnActionExecuting(ActionExecutingContext context)
            {
                context.RouteData.Values["controller"] = context.ActionDescriptor.ControllerDescriptor.ControllerName;
                context.RouteData.Values["action"] = context.ActionDescriptor.ActionName;
            }
        }

        // Mono's ASP.NET has no synchronization context for a request, as ASP.NET's that gives HttpContext.Current
        // back to the code after an await in an action. This one runs that code on a clean pool thread, under a
        // new instance so that the next await's code is not run inline, and the request's AsyncLocal, which
        // flows there, puts HttpContext.Current back when the code's context comes in. The request's end
        // empties its holder. Only the thread that runs such code (Continuing) gets it: a thread, timer or
        // task that the code starts runs without HttpContext, as on IIS, and so with a database connection
        // of its own rather than the request's.
        sealed class RequestHolder { public HttpContext Context; }

        [ThreadStatic] static bool Continuing;

        static readonly AsyncLocal<RequestHolder> RequestContext = new AsyncLocal<RequestHolder>(change =>
        {
            if (change.ThreadContextChanged && Continuing && change.CurrentValue?.Context != null)
                HttpContext.Current = change.CurrentValue.Context;
        });

        sealed class RequestSynchronizationContext : SynchronizationContext
        {
            public override SynchronizationContext CreateCopy() { return new RequestSynchronizationContext(); }

            public override void Post(SendOrPostCallback callback, object state)
            {
                ThreadPool.UnsafeQueueUserWorkItem(_ =>
                {
                    SetSynchronizationContext(CreateCopy());
                    Continuing = true;
                    try { callback(state); }
                    finally { Continuing = false; HttpContext.Current = null; SetSynchronizationContext(null); }
                }, null);
            }
        }

        protected void Application_PreRequestHandlerExecute()
        {
            var holder = new RequestHolder { Context = Context };
            Context.Items[typeof(RequestHolder)] = holder;
            RequestContext.Value = holder;
            SynchronizationContext.SetSynchronizationContext(new RequestSynchronizationContext());
        }

        protected void Application_EndRequest()
        {
            var holder = Context.Items[typeof(RequestHolder)] as RequestHolder;
            if (holder != null) holder.Context = null;
        }
    }
}
