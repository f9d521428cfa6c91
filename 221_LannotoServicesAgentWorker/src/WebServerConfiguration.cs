/*
 * Builds the OWIN pipeline for the agent's Web API and owns the Windsor container that its
 * controllers resolve from. Configuration sets up attribute and conventional routing, JSON
 * formatting and full error details, creates the container from this assembly's installers, and
 * installs it as the dependency resolver. AgentWorker.Register then adds further components to the
 * same static container once the app has started.
 */
using System;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Dependencies;
using Lannoto.Services.Agent.Worker.Ioc;
using Castle.Windsor;
using Newtonsoft.Json;
using Owin;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers;

namespace Lannoto.Services.Agent.Worker
{
    public sealed class WebServerConfiguration : IDisposable
    {
        /// <summary>
        /// Static and replaced on each Configuration call, so it holds the container of the most
        /// recently configured app; it is null before the first call.
        /// </summary>
        public static WindsorContainer container;

        public void Configuration(IAppBuilder app)
        {
            var config = new System.Web.Http.HttpConfiguration();
            // The controllers are this assembly's: scanning every loaded assembly reaches types whose
            // fields name Windows-only types (EventLogQueryParameters' PathType), which Mono can't load.
            config.Services.Replace(typeof(System.Web.Http.Dispatcher.IAssembliesResolver), new ControllerAssemblyResolver());
            config.MapHttpAttributeRoutes();
            // Conventional route: a request to api/values/5 selects a controller named
            // ValuesController with id 5, and the id may be omitted.
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{id}",
                                       new { id = RouteParameter.Optional });

            config.IncludeErrorDetailPolicy = System.Web.Http.IncludeErrorDetailPolicy.Always;
            config.EnsureInitialized();
            // RoundtripKind keeps each DateTime's Kind when serializing, so UTC values carry a Z
            // and local ones carry their offset.
            config.Formatters.JsonFormatter.SerializerSettings.DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind;
            // Lets the JSON formatter answer requests whose Accept header asks for text/html, as
            // browsers send.
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));

            container = new WindsorContainer();
            container.Install(Castle.Windsor.Installer.FromAssembly.This());

            config.DependencyResolver = new CastleDependencyResolver(container.Kernel);

            app.UseWebApi(config);
            app.UseCors(Microsoft.Owin.Cors.CorsOptions.AllowAll);
        }

        public void Dispose()
        {
            container.Dispose();
        }

        private sealed class ControllerAssemblyResolver : System.Web.Http.Dispatcher.IAssembliesResolver
        {
            public System.Collections.Generic.ICollection<System.Reflection.Assembly> GetAssemblies() => new[] { typeof(WebServerConfiguration).Assembly };
        }
    }
}
