/*
 * Builds the OWIN pipeline for the manager's web server: Web API with attribute and conventional
 * routes, camelCase JSON, controllers resolved through a Windsor container, then CORS, static
 * files from the "www" folder and SignalR. Configuration creates the container and Dispose
 * releases it, so Dispose expects Configuration to have run first.
 */
using Castle.Windsor;
using Microsoft.Owin.Cors;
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
using Castle.Windsor.Installer;
using Lannoto.EndPointBackup.Plugins.Manager.Ioc;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer
{
    public sealed class WebServerConfiguration : IDisposable
    {
        private WindsorContainer container;
        
        public void Configuration(IAppBuilder app)
		{
			var config = new HttpConfiguration();

			// Attribute routes are mapped before the conventional route, so a controller action
			// with its own route attribute is matched by that attribute rather than by
			// "api/{controller}/{id}".
			config.MapHttpAttributeRoutes();
			config.Routes.MapHttpRoute(
				name: "DefaultApi",
				routeTemplate: "api/{controller}/{id}",
				defaults: new { id = RouteParameter.Optional }
			);

			var jsonSettings = config.Formatters.JsonFormatter.SerializerSettings;
			// RoundtripKind keeps each DateTime's Kind when it is read or written, so a UTC value
			// is written with a trailing "Z" and a local value with its offset.
			jsonSettings.DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind;
			jsonSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
			// With text/html listed as a JSON media type, a browser that asks for text/html gets
			// JSON back instead of XML.
			config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));

			container = new WindsorContainer();
			// Every Windsor installer in this assembly is run before the resolver is set, so
			// controllers can be resolved from the first request.
			container.Install(FromAssembly.This());

			config.DependencyResolver = new CastleDependencyResolver(container.Kernel);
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
			app.UseCors(new CorsOptions
			{
				PolicyProvider = new CorsPolicyProvider { PolicyResolver = request => Task.FromResult(corsPolicy) }
			});
			app.UseWebApi(config);

			// Serve the static website.
			var physicalFileSystem = new PhysicalFileSystem(ConfigurationManager.AppSettings["www"]);
			var fileServerOptions = new FileServerOptions
			{
				EnableDefaultFiles = true,
				FileSystem = physicalFileSystem
			};
			// The same file system is set on the static file options as well, so files and default
			// files are served from one "www" root.
			fileServerOptions.StaticFileOptions.FileSystem = physicalFileSystem;
			fileServerOptions.StaticFileOptions.ServeUnknownFileTypes = true;
			fileServerOptions.DefaultFilesOptions.DefaultFileNames = new[]
			{
					"index.html"
			};
			app.UseFileServer(fileServerOptions);

			app.MapSignalR();
		}

        public void Dispose()
        {
            container.Dispose();
        }
    }
}
