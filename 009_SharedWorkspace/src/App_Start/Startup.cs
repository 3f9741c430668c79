// The site's OWIN start, missing from the first commit and written for this project.
using Microsoft.Owin;
using Owin;
using Pelvilin.AltaLin;
using SharedWorkspace.Auth;

[assembly: OwinStartup(typeof(SharedWorkspace.App_Start.Startup))]

namespace SharedWorkspace.App_Start
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            SWCookieAuthorization.Setup(app);
            app.Use(typeof(SWOAuthMiddleWare));
            app.UseCors(StdCorsOptions.Get());
            SWExternalAuthorization.Setup(app);
            new WorkServer.HubStartup().Configuration(app);
        }
    }
}
