/*
 * Configures the OWIN pipeline for SignalR. When a ServiceBusConnection setting is present, hub
 * messages are scaled out over Service Bus. Hubs are served under /signalr with CORS open to every
 * origin and detailed errors enabled.
 */
using System.Web;
using Owin;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Owin.Cors;
using Microsoft.AspNet.SignalR.Infrastructure;
using WorkServer.Hubs;

namespace WorkServer
{
    public class HubStartup
    {
        public void Configuration(IAppBuilder app)
        {
            string serviceBusConnectionString = OnlineBase.Settings.GetSetting("ServiceBusConnection");
            if (serviceBusConnectionString != null && serviceBusConnectionString != "")
            {
                // This runs before RunSignalR so that the hubs use the backplane.
                GlobalHost.DependencyResolver.UseServiceBus(serviceBusConnectionString, "SharedWorkspace");
            }
            
            app.Map("/signalr", map =>
            {
                map.UseCors(CorsOptions.AllowAll);
                var config = new HubConfiguration();
                config.EnableDetailedErrors = true;
                map.RunSignalR(config);
            });
        }
   }
}
