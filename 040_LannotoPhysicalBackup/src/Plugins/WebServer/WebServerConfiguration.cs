/*
 * Builds the OWIN pipeline of the embedded web server: Web API with attribute and conventional
 * routes and camel-case JSON, controllers resolved from a Castle Windsor container, open CORS, a
 * static file server rooted at the "www" app setting, and SignalR. Configuration creates the
 * container and Dispose releases it, so Dispose must come after Configuration.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Web.Cors;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web.Http;
using Lannoto.PhysicalBackup.Ioc;
using Castle.Windsor;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Owin;

namespace Lannoto.PhysicalBackup.Plugins.WebServer
{
    public sealed class WebServerConfiguration : IDisposable
    {
        private WindsorContainer container;

        /// <summary>
        /// OWIN startup: registers CORS, Web API, static files and SignalR in that order, and
        /// requests pass through the middleware in the same order.
        /// </summary>
        public void Configuration(IAppBuilder app)
        {
            var webAPIConfiguration = new System.Web.Http.HttpConfiguration();
            // Attribute routes such as api/access are mapped first; the DefaultApi template covers
            // controllers that declare none.
            webAPIConfiguration.MapHttpAttributeRoutes();

            webAPIConfiguration.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = System.Web.Http.RouteParameter.Optional }
            );

            #region Set JSON serializer settings

            var jsonSerializerSettings = webAPIConfiguration.Formatters.JsonFormatter.SerializerSettings;
            // RoundtripKind keeps each DateTime's kind, so UTC values serialize with a Z suffix
            // and local values with their offset.
            jsonSerializerSettings.DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind;
            jsonSerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();

            // Lets the JSON formatter answer requests whose Accept header lists text/html, as
            // browsers send, instead of falling back to another formatter.
            webAPIConfiguration.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));

            #endregion

            // Setup castleWindsor Ioc API 
            container = new WindsorContainer();
            // Runs every Windsor installer found in this assembly; the resolver below then builds
            // controllers and their dependencies from the container's kernel.
            container.Install(Castle.Windsor.Installer.FromAssembly.This());
            webAPIConfiguration.DependencyResolver = new CastleDependencyResolver(container.Kernel);

            // CORS runs before Web API and the file server, which end the pipeline for the
            // requests they answer.
            app.UseCors(new CorsOptions
            {
                PolicyProvider = new CorsPolicyProvider
                {
                    PolicyResolver = context => Task.FromResult(new CorsPolicy
                    {
                        AllowAnyHeader = true,
                        AllowAnyMethod = true,
                        AllowAnyOrigin = true,
                        SupportsCredentials = false
                    })
                }
            });

            app.UseWebApi(webAPIConfiguration);

            #region Map static files

            // The web root folder comes from the "www" entry in the application settings.
            var fileSystem = new PhysicalFileSystem(ConfigurationManager.AppSettings["www"]);

            // With default files on, a request for a folder such as / returns that folder's
            // index.html, and ServeUnknownFileTypes also serves files whose extension has no known
            // content type.
            var staticFileOptions = new FileServerOptions
            {
                EnableDefaultFiles = true,
                FileSystem = fileSystem,
                StaticFileOptions =
                {
                    FileSystem = fileSystem,
                    ServeUnknownFileTypes = true
                },
                DefaultFilesOptions =
                {
                    DefaultFileNames = new[]
                    {
                        "index.html"
                    }
                }
            };

            app.UseFileServer(staticFileOptions);

            #endregion

            // map the default url for signalR hub
            app.MapSignalR();
        }

        public void Dispose()
        {
            // Releases the container built in Configuration along with the components it tracks.
            container.Dispose();
        }
    }
}
