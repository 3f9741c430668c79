// Stand-in for the Microsoft.Owin package (Katana), written for this project: builds the middleware
// chain registered through IAppBuilder.Use into one OWIN application delegate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Builder
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public class AppBuilder : IAppBuilder
    {
        // The application that runs after the last middleware; a host sets it (else: 404).
        public const string DefaultAppKey = "builder.DefaultApp";

        readonly List<Func<AppFunc, AppFunc>> _middleware = new List<Func<AppFunc, AppFunc>>();

        public AppBuilder() : this(new Dictionary<string, object>(StringComparer.Ordinal))
        {
        }

        AppBuilder(IDictionary<string, object> properties)
        {
            Properties = properties;
        }

        public IDictionary<string, object> Properties { get; private set; }

        public IAppBuilder New()
        {
            return new AppBuilder(Properties);
        }

        // middleware is a Func<AppFunc, AppFunc>, an OwinMiddleware type (constructor (next, args...)) or
        // a type with a constructor (AppFunc next, args...) and Task Invoke(IDictionary<string, object>).
        public IAppBuilder Use(object middleware, params object[] args)
        {
            _middleware.Add(ToFactory(middleware, args ?? new object[0]));
            return this;
        }

        public object Build(Type returnType)
        {
            // Katana's AppBuilder can also turn the pipeline into other delegate signatures
            // through registered conversions. This stub builds only AppFunc, or object, and throws
            // NotSupportedException for any other type.
            if (returnType != typeof(AppFunc) && returnType != typeof(object))
                throw new NotSupportedException("Only " + typeof(AppFunc) + " can be built.");
            object end;
            AppFunc app = Properties.TryGetValue(DefaultAppKey, out end) && end is AppFunc ? (AppFunc)end : NotFound;
            for (int i = _middleware.Count - 1; i >= 0; i--)
                app = _middleware[i](app);
            return app;
        }

        static Task NotFound(IDictionary<string, object> environment)
        {
            environment["owin.ResponseStatusCode"] = 404;
            return Task.FromResult(0);
        }

        static Func<AppFunc, AppFunc> ToFactory(object middleware, object[] args)
        {
            // Katana also accepts other delegate shapes and middleware instances that have an
            // Initialize method. This stub throws NotSupportedException for anything but the three
            // forms above, and for null.
            var factory = middleware as Func<AppFunc, AppFunc>;
            if (factory != null)
                return factory;
            var type = middleware as Type;
            if (type == null)
                throw new NotSupportedException("Unsupported middleware: " + middleware);
            if (typeof(OwinMiddleware).IsAssignableFrom(type))
            {
                return next =>
                {
                    var instance = (OwinMiddleware)Activator.CreateInstance(type, new object[] { new AppFuncMiddleware(next) }.Concat(args).ToArray());
                    return environment => instance.Invoke(new OwinContext(environment));
                };
            }
            var invoke = type.GetMethod("Invoke", new[] { typeof(IDictionary<string, object>) });
            if (invoke == null)
                throw new NotSupportedException(type + " has no Invoke(IDictionary<string, object>) method.");
            return next =>
            {
                object instance = Activator.CreateInstance(type, new object[] { next }.Concat(args).ToArray());
                return environment => (Task)invoke.Invoke(instance, new object[] { environment });
            };
        }

        sealed class AppFuncMiddleware : OwinMiddleware
        {
            readonly AppFunc _next;

            public AppFuncMiddleware(AppFunc next) : base(null)
            {
                _next = next;
            }

            public override Task Invoke(IOwinContext context)
            {
                return _next(context.Environment);
            }
        }
    }
}
