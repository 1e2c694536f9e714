using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Lordetro.Em2s.Application.Hierarchy;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Em2s.Runtime;
using Yarp.ReverseProxy.Configuration;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Primitives;
using System.Collections.ObjectModel;
using Yarp.ReverseProxy.Transforms;
using IWebServiceHost = FendaVia.Em2s.IWebServiceHost;
using FendaVia.Em2s.ServiceModel.Publication;
using FendaVia.Em2s.ServiceModel.Publication.Fluent;
using Microsoft.Extensions.Logging;
using HttpOverrides = Microsoft.AspNetCore.HttpOverrides;

namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    /// <summary>
    /// Settings bound from the "Publication" configuration section; each property keeps its default
    /// when the section omits it.
    /// </summary>
    public class PublicationOptions
    {
        public const string Key = "Publication";

        /// <summary>
        /// Gets a value indicating whether the publication is enabled to publish time multivariate registry.
        /// </summary>
        public bool Enabled
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the default hierarchy path used to qualify published items without explicit hierarchy.
        /// </summary>
        public string DefaultHierarchyName
        {
            get; set;
        } = DefaultHierarchyDefinitions.WorkspaceHierarchy;

        /// <summary>
        /// Gets a description of the publication Web API.
        /// </summary>
        public string Description
        {
            get; set;
        } = "Platform publication web API";

        /// <summary>
        /// Gets the internal Uri for module templates, exposed only in http mode
        /// </summary>
        public Uri InternalUri
        {
            get; set;
        } = new Uri("http://localhost:5901");

        /// <summary>
        /// Gets the path to folder where the Swagger UI will look up for static files before checking for embedded static files.
        /// </summary>
        /// <remarks>A blank path implies that no file outside the core library embedded file set is looked up.</remarks>
        public string SwaggerUIFolder
        {
            get; set;
        } = Path.Combine("Publication", "Site");

        /// <summary>
        /// Gets the Web API title version.
        /// </summary>
        public string Title
        {
            get; set;
        } = "Publication";

        /// <summary>
        /// Gets the Version version.
        /// </summary>
        public string Version
        {
            get; set;
        } = "1.0";
    }

    [ExcludeFromCodeCoverage]
    internal static class PublicationSetupExtensions
    {
        //To be invoked in the host configure services to retrieve the publication options from the configuration and insert them into services as an IOptions instance
        internal static IServiceCollection AddPublicationOptions(this IServiceCollection services, IConfiguration configuration)
        {
            // A missing section yields a PublicationOptions with defaults, so the registered
            // options are never null.
            var options = configuration.GetSection(PublicationOptions.Key).Get<PublicationOptions>() ?? new PublicationOptions();
            // Registered as a fixed singleton; later configuration changes are not picked up.
            return services.AddSingleton(Options.Create(options));
        }
        internal static IServiceCollection AddPublicationOptions(this IServiceCollection services, PublicationOptions options)
        {
            return services.AddSingleton(Options.Create(options));
        }

        /// <summary>
        /// The proxy config provider is registered before AddReverseProxy so the proxy reads its
        /// routes from PublicationConfigProvider.
        /// </summary>
        internal static void RegisterPublication(this RuntimeInitializationContext context)
        {
            context.Services.AddSingleton<IProxyConfigProvider, PublicationConfigProvider>();
            context.Services.AddReverseProxy();
        }

        internal static void RegisterPublicationWebServiceConfigurators(this RuntimeVersionStartingContext context)
        {
            var builder = context.ServiceProvider.GetRequiredService<IPublicationWebServiceBuilder>();
            // GetService may return null if options were never registered; that value is passed on
            // to the core configurator as is.
            var options = context.ServiceProvider.GetService<IOptions<PublicationOptions>>();
            // The core configurator is registered before the configurators from the container.
            builder.Register(new CorePublicationWebServiceConfigurator(options));
            var configurators = context.ServiceProvider.GetServices<IPublicationWebServiceConfigurator>();
            foreach (var configurator in configurators) 
            {
                builder.Register(configurator);
            }
        }

        /// <summary>
        /// The host is started before it is returned; the caller owns the returned host.
        /// </summary>
        internal static IWebServiceHost StartPublicationHost(this RuntimeStartedContext context)
        {
            var factory = new PlatformPublicationWebServiceFactory();
            var hostFactory = new PlatformPublicationWebServiceHostFactory();
            var host = hostFactory.Create(factory.Create(context.ServiceProvider.GetService<IApplication>()));
            host.Start();
            return host;
        }

        /// <summary>
        /// Extends the routing configuration with standard data publication reverse proxy.
        /// </summary>
        /// <param name="builder">The <see cref="IEndpointRouteBuilder"/> to add the routes to.</param>
        /// <returns>The same <see cref="IEndpointRouteBuilder"/>.</returns>
        internal static IEndpointRouteBuilder MapPublicationReverseProxy(this IEndpointRouteBuilder builder)
        {
            // Forwarded headers are applied before UsePathBase so scheme and host are resolved
            // before "/publication" is moved from Path to PathBase.
            builder.MapReverseProxy(appBuilder =>
            {
                appBuilder
                    .UseForwardedHeaders(DefaultForwardedHeadersOptions.Value)
                    .UsePathBase(PublicationConsts.PublicationPathBase);
            });
            return builder;
        }


        /// <summary>
        /// Supplies one fixed route and one cluster that send "/publication/..." to InternalUri.
        /// </summary>
        private class PublicationConfigProvider : IProxyConfigProvider
        {
            private const string ClusterId = "Cluster_to_publication";

            private const string RouteId = "Route_to_publication";

            private readonly IOptions<PublicationOptions> publicationOptions;

            public PublicationConfigProvider(IOptions<PublicationOptions> publicationOptions)
            {
                this.publicationOptions = publicationOptions;
            }

            /// <summary>
            /// A new config is built on each call from the current InternalUri.
            /// </summary>
            public IProxyConfig GetConfig()
            {
                return new PublicationConfig(publicationOptions.Value.InternalUri);
            }

            /// <summary>
            /// Its change token only fires if tokenSource is cancelled, and this class never
            /// cancels it, so the config stays as first read.
            /// </summary>
            private sealed class PublicationConfig : IProxyConfig, IDisposable
            {
                private readonly CancellationTokenSource tokenSource;

                public PublicationConfig(Uri internalPublicationUri)
                {
                    tokenSource = new CancellationTokenSource();
                    ChangeToken = new CancellationChangeToken(tokenSource.Token);

                    // The catch-all {*url} matches every path under "/publication", e.g.
                    // "/publication/api/items".
                    Routes = new[]
                    {
                        new RouteConfig
                        {
                            RouteId = RouteId,
                            Match = new RouteMatch
                            {
                                Path = "/publication/{*url}"
                            },
                            ClusterId =  ClusterId,
                        }
                        .WithTransformXForwarded(headerPrefix: "X-Forwarded-", ForwardedTransformActions.Set, xPrefix: ForwardedTransformActions.Append)
                        .WithTransformRequestHeaderRemove("X-Original-URL")

                    };
                    Clusters = new[]
                    {
                        new ClusterConfig
                        {
                            ClusterId = ClusterId,
                            Destinations = new ReadOnlyDictionary<string, DestinationConfig>(new Dictionary<string, DestinationConfig>
                            {
                                { "default", new DestinationConfig { Address = internalPublicationUri.ToString() } }
                            })
                        }
                    };
                }

                public IReadOnlyList<RouteConfig> Routes { get; }

                public IReadOnlyList<ClusterConfig> Clusters { get; }

                public IChangeToken ChangeToken { get; }

                public void Dispose()
                {
                    // Disposing the source ends the change token that the proxy watches.
                    tokenSource?.Dispose();
                }
            }
        }
    }
}
