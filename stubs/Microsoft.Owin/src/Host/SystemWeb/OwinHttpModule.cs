// Stand-in for the Microsoft.Owin.Host.SystemWeb package (Katana), written for this project: runs the
// site's OWIN pipeline inside ASP.NET. Register it in Web.config as
// "Microsoft.Owin.Host.SystemWeb.OwinHttpModule, Microsoft.Owin".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using System.Web.Configuration;
using Microsoft.Owin.Builder;
using Owin;

namespace Microsoft.Owin.Host.SystemWeb
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    // On the first request it finds the startup class (the owin:AppStartup app setting, else an
    // [assembly: OwinStartup] attribute), calls its Configuration(IAppBuilder) and keeps the built
    // pipeline. Each request runs through it at AuthenticateRequest: when it reaches the pipeline's end
    // the request goes on into ASP.NET (MVC, Web API); when a middleware answers by itself the request
    // ends there. Callbacks registered with OnSendingHeaders run at EndRequest, or earlier if the
    // response is flushed.
    public sealed class OwinHttpModule : IHttpModule
    {
        internal const string EnvironmentKey = "owin.Environment";
        const string EndReachedKey = "host.SystemWeb.PipelineEndReached";

        static readonly object Sync = new object();
        static bool _built;
        static AppFunc _app;

        public void Init(HttpApplication application)
        {
            // Katana runs middleware without stage markers at PreHandlerExecute and lets
            // UseStageMarker move it to earlier events. This stub runs the whole pipeline at
            // AuthenticateRequest and has no stage markers.
            application.AddOnAuthenticateRequestAsync(BeginPipeline, EndPipeline);
            application.PreRequestHandlerExecute += (sender, e) =>
            {
                var context = ((HttpApplication)sender).Context;
                if (context.Items.Contains(EnvironmentKey))
                    Thread.CurrentPrincipal = context.User;
            };
            application.PreSendRequestHeaders += (sender, e) => SendingHeaders(((HttpApplication)sender).Context);
            application.EndRequest += (sender, e) => SendingHeaders(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }

        static void SendingHeaders(HttpContext context)
        {
            var environment = context.Items[EnvironmentKey] as SystemWebEnvironment;
            if (environment == null)
                return;
            // At the pipeline's end this may be a thread without the request's context, which the
            // callbacks read.
            var current = HttpContext.Current;
            HttpContext.Current = context;
            try { environment.FireSendingHeaders(); }
            finally { HttpContext.Current = current; }
        }

        static IAsyncResult BeginPipeline(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            var application = (HttpApplication)sender;
            Task task;
            SystemWebEnvironment environment = null;
            try
            {
                var app = GetApp();
                if (app == null)
                {
                    task = Task.FromResult(0);
                }
                else
                {
                    environment = new SystemWebEnvironment(application.Context);
                    application.Context.Items[EnvironmentKey] = environment;
                    task = app(environment);
                }
            }
            catch (Exception ex)
            {
                var failed = new TaskCompletionSource<int>();
                failed.SetException(ex);
                task = failed.Task;
            }
            var result = new StepResult(task, state, task.IsCompleted, application, environment);
            if (callback != null)
            {
                if (result.CompletedSynchronously)
                    callback(result);
                else
                    task.ContinueWith(_ => callback(result));
            }
            return result;
        }

        static void EndPipeline(IAsyncResult asyncResult)
        {
            var result = (StepResult)asyncResult;
            result.Task.GetAwaiter().GetResult();
            if (result.Environment != null && !result.Environment.ContainsKey(EndReachedKey))
                result.Application.CompleteRequest();
        }

        static AppFunc GetApp()
        {
            lock (Sync)
            {
                if (!_built)
                {
                    _app = BuildApp();
                    _built = true;
                }
                return _app;
            }
        }

        static AppFunc BuildApp()
        {
            var startup = FindStartup();
            // When no startup class is found, Katana's host stops with an error that lists the
            // failed lookups. This stub then runs no pipeline and lets requests go straight on
            // into ASP.NET.
            if (startup == null)
                return null;
            var builder = new AppBuilder();
            builder.Properties[AppBuilder.DefaultAppKey] = new AppFunc(environment =>
            {
                environment[EndReachedKey] = true;
                return Task.FromResult(0);
            });
            var configuration = startup.GetMethod("Configuration", new[] { typeof(IAppBuilder) });
            if (configuration == null)
                throw new InvalidOperationException(startup + " has no Configuration(IAppBuilder) method.");
            configuration.Invoke(configuration.IsStatic ? null : Activator.CreateInstance(startup), new object[] { builder });
            return (AppFunc)builder.Build(typeof(AppFunc));
        }

        static Type FindStartup()
        {
            Assembly[] assemblies;
            try
            {
                assemblies = BuildManager.GetReferencedAssemblies().Cast<Assembly>().ToArray();
            }
            catch (Exception)
            {
                assemblies = AppDomain.CurrentDomain.GetAssemblies();
            }
            var attributes = assemblies.SelectMany(assembly => assembly.GetCustomAttributes(typeof(OwinStartupAttribute), false).Cast<OwinStartupAttribute>()).ToList();
            string name = WebConfigurationManager.AppSettings["owin:AppStartup"];
            // Katana also falls back by convention to a class named Startup or
            // [AssemblyName].Startup. This stub uses only the attribute and the app setting.
            if (string.IsNullOrEmpty(name))
                return attributes.Select(attribute => attribute.StartupType).FirstOrDefault();
            var named = attributes.FirstOrDefault(attribute => attribute.FriendlyName == name);
            var type = named != null ? named.StartupType
                : Type.GetType(name, false) ?? assemblies.Select(assembly => assembly.GetType(name, false)).FirstOrDefault(found => found != null);
            if (type == null)
                throw new InvalidOperationException("The owin:AppStartup class '" + name + "' was not found.");
            return type;
        }

        sealed class StepResult : IAsyncResult
        {
            public StepResult(Task task, object state, bool completedSynchronously, HttpApplication application, SystemWebEnvironment environment)
            {
                Task = task;
                AsyncState = state;
                CompletedSynchronously = completedSynchronously;
                Application = application;
                Environment = environment;
            }

            public Task Task { get; private set; }
            public HttpApplication Application { get; private set; }
            public SystemWebEnvironment Environment { get; private set; }
            public object AsyncState { get; private set; }
            public bool CompletedSynchronously { get; private set; }
            public bool IsCompleted { get { return Task.IsCompleted; } }
            public WaitHandle AsyncWaitHandle { get { return ((IAsyncResult)Task).AsyncWaitHandle; } }
        }
    }
}
