/*
 * Wraps a separate generic host that serves the publication controllers on
 * PublicationOptions.InternalUri. All state is set in the constructor. When publication is
 * disabled, Host stays null and Addresses is empty, so Start, Stop and Dispose do nothing.
 * Otherwise it builds, but does not start, a host that layers the application configuration with a
 * urls entry. That host registers the given controller factory and an identity authority resolver
 * taken from the outer provider, and runs PublicationHostStartup. Start must be called for the
 * host to listen.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using FendaVia.Em2s;
using Serilog;
using Lordetro.Em2s.Application.Foundation.Hosting;
using Lordetro.Em2s.Identity;
using System;
using System.Collections.ObjectModel;
using Em2sServiceProvider = FendaVia.Em2s.IServiceProvider;

namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    internal sealed class PlatformPublicationControllerHost : IWebServiceHost, IDisposable
    {
        private readonly IConfiguration configuration;
        private readonly IControllerFactory controllerFactory;
        private readonly Em2sServiceProvider serviceProvider;

        public PlatformPublicationControllerHost(
            IControllerFactory controllerFactory,
            Em2sServiceProvider serviceProvider,
            IConfiguration configuration,
            IOptions<PublicationOptions> options)
        {
            controllerFactory.IsNotNull();
            serviceProvider.IsNotNull();
            configuration.IsNotNull();
            options.IsNotNull();
            options.Value.IsNotNull();

            // Disabled publication returns early, leaving the configuration, controller factory,
            // service provider and Host unassigned.
            if (!options.Value.Enabled)
            {
                Addresses = new ReadOnlyCollection<Uri>(Array.Empty<Uri>());
                return;
            }

            // Enabled publication requires an internal URI, which becomes the only entry in
            // Addresses and the host's listen URL.
            if (options.Value.InternalUri is null)
                throw new InvalidOperationException("Publication Uri cannot be empty");

            this.configuration = configuration;
            this.controllerFactory = controllerFactory;

            Addresses = new ReadOnlyCollection<Uri>(new[] { options.Value.InternalUri });
            this.serviceProvider = serviceProvider;
            Host = Create(options.Value.InternalUri);
        }

        public ReadOnlyCollection<Uri> Addresses { get; }

        internal IHost Host { get; private set; }

        public void Dispose()
        {
            if (Host != null)
            {
                Host.Dispose();
                // Clearing Host makes any later Dispose, Start or Stop call do nothing.
                Host = null!;
            }
        }

        public void Start()
        {
            Host?.Start();
        }

        public void Stop()
        {
            // Blocks the caller until the host's asynchronous stop completes.
            Host?.StopAsync().GetAwaiter().GetResult();
        }

        private IHost Create(Uri uri)
        {
            return new HostBuilder()
                .ConfigureHostConfiguration(builder =>
                {
                    // The in-memory urls entry is added after the application configuration, so it
                    // overrides any urls value found there.
                    builder.AddConfiguration(configuration)
                    .AddInMemoryCollection(new System.Collections.Generic.Dictionary<string, string>
                    {
                        {"urls", uri.ToString()}
                    });
                })
                .ConfigureServices(services =>
                {
                    services.AddSingleton(controllerFactory);
                    // Every resolution inside the inner host is forwarded to the outer provider,
                    // so both hosts use the application's resolver.
                    services.AddTransient<IIdentityAuthorityResolver>(sp => serviceProvider.GetService<IIdentityAuthorityResolver>());
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseUrls()
                        .UseStartup<PublicationHostStartup>();
                })
                .ConfigureServices(services =>
                {
                    // An optional PublicationHostExtender from the outer provider may add services
                    // to the inner host; if none is registered, this step adds nothing.
                    var hostExtender = serviceProvider.TryGetService<PublicationHostExtender>();
                    hostExtender?.ConfigureServices(services);
                })
                .UseSerilog()
                .Build();
        }
    }
}
