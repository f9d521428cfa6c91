/*
 * Builds the agent's OWIN web server pipeline: Web API with attribute and conventional routes,
 * camel-case JSON, and dependencies resolved from a Windsor container, followed by CORS, static
 * files from a configured folder, and SignalR. Configuration creates the container and keeps it in
 * a field so that Dispose can release it; calling Dispose before Configuration throws, because the
 * field is still null.
 */
using Lannoto.EndPointBackup.Plugins.Agent.Ioc;
using Lannoto.EndPointBackup.Plugins.Agent.WebServer.Controllers;
using Castle.Windsor;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Owin;
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Web.Cors;
using System.Net.Http.Headers;
using System.Web.Http;

namespace Lannoto.EndPointBackup.Plugins.Agent.WebServer
{
    public sealed class WebServerConfiguration : IDisposable
    {
        private WindsorContainer container;

        public void Configuration(IAppBuilder app)
        {
            var config = new HttpConfiguration();
            // Attribute routes are registered before the conventional route, so they are matched
            // first.
            config.MapHttpAttributeRoutes();
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            var settings = config.Formatters.JsonFormatter.SerializerSettings;
            // RoundtripKind keeps each DateTime's Kind, so UTC values are written with a trailing
            // Z and local values with their offset.
            settings.DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind;
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            // Lets browser requests that accept text/html get JSON from this formatter.
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));
            this.container = new WindsorContainer();
            // Runs every Windsor installer found in this assembly.
            this.container.Install(Castle.Windsor.Installer.FromAssembly.This());
            config.DependencyResolver = new CastleDependencyResolver(this.container.Kernel);
            // Cross-origin access to the API, the files and the hub is limited to the origins listed in the
            // "corsOrigins" setting; CORS runs first, as Web API and the file server end the pipeline.
            var corsPolicy = new CorsPolicy { AllowAnyHeader = true, AllowAnyMethod = true, SupportsCredentials = true };
            var corsOrigins = ConfigurationManager.AppSettings["corsOrigins"];
            if (!string.IsNullOrEmpty(corsOrigins))
            {
                foreach (var origin in corsOrigins.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    corsPolicy.Origins.Add(origin.Trim());
                }
            }
            app.UseCors(new Microsoft.Owin.Cors.CorsOptions
            {
                PolicyProvider = new Microsoft.Owin.Cors.CorsPolicyProvider { PolicyResolver = request => Task.FromResult(corsPolicy) }
            });
            app.UseWebApi(config);
            var physicalFileSystem = new PhysicalFileSystem(ConfigurationManager.AppSettings["www"]);
            var optionsForWebPages = new FileServerOptions
            {
                FileSystem = physicalFileSystem,
                EnableDefaultFiles = true
            };
            optionsForWebPages.StaticFileOptions.FileSystem = physicalFileSystem;
            // Files with any extension are served, not only known MIME types.
            optionsForWebPages.StaticFileOptions.ServeUnknownFileTypes = true;
            // A request for a folder is answered with that folder's index.html.
            optionsForWebPages.DefaultFilesOptions.DefaultFileNames = new[]
            {
                "index.html"
            };

            app.UseFileServer(optionsForWebPages);
            app.MapSignalR();
        }

        public void Dispose()
        {
            container.Dispose();
        }
    }
}
