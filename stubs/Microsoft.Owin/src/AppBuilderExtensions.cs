// Stand-in for the Microsoft.Owin package (Katana), written for this project: the IAppBuilder
// extension methods (Use<T>, Use with an inline handler, Map).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args)
        {
            return app.Use(typeof(T), args);
        }

        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
        {
            return app.Use(new Func<AppFunc, AppFunc>(next => environment => handler(new OwinContext(environment), () => next(environment))));
        }
    }

    public static class MapExtensions
    {
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            return app.Map(new PathString(pathMatch), configuration);
        }

        // Requests under pathMatch go to the branch, with pathMatch moved from Path to PathBase.
        public static IAppBuilder Map(this IAppBuilder app, PathString pathMatch, Action<IAppBuilder> configuration)
        {
            // Katana's Map throws ArgumentException when pathMatch ends with a slash. This stub
            // does no such check.
            var branch = app.New();
            configuration(branch);
            return app.Use(new Func<AppFunc, AppFunc>(next =>
            {
                var branchApp = (AppFunc)branch.Build(typeof(AppFunc));
                return async environment =>
                {
                    var request = new OwinRequest(environment);
                    PathString path = request.Path, pathBase = request.PathBase, remaining;
                    if (!path.StartsWithSegments(pathMatch, out remaining))
                    {
                        await next(environment);
                        return;
                    }
                    request.PathBase = pathBase + pathMatch;
                    request.Path = remaining;
                    try
                    {
                        await branchApp(environment);
                    }
                    finally
                    {
                        request.PathBase = pathBase;
                        request.Path = path;
                    }
                };
            }));
        }
    }
}
