/*
 * Plugs data publication into the runtime lifecycle. At initialization it adds publication options
 * and services. When Em2s:Features:MessageBus is true, it also registers the RabbitMQ time-series
 * publisher objects, their options and a configurator form builder. At version start it connects
 * every MessageBusTimeSeriesPublisherBase entity to the internal event bus, and at version close
 * it disconnects them. After the runtime has started it starts the publication web host and keeps
 * it in a field so that application shutdown can stop and dispose it.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Publication;
using FendaVia.Em2s.Publication.RabbitMq;
using FendaVia.Em2s.Publication.Timeseries;
using FendaVia.Em2s.ServiceModel.Publication;
using FendaVia.Em2s.ServiceModel.Publication.AspNetCore;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.Runtime.Modularity;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.DataPublication.Configuration;
using Lordetro.Em2s.Application.DataPublication.Publication;
using Lordetro.Em2s.Application.Hierarchy;
using Lordetro.Em2s.Bus;
using Lordetro.Em2s.MessageBus.RabbitMq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FeatureManagement;
using System;
using System.Threading.Tasks;

namespace Lordetro.Em2s.Application.DataPublication
{
    [ApplicationModule("DataPublicationModule")]
    [ExcludeFromCodeCoverage]
    public class DataPublicationModule : ModuleBase
    {
        /// <summary>
        /// Null until OnRuntimeStartedAsync has run, and it stays null if the application shuts
        /// down before that, which is why OnApplicationShutdown checks it.
        /// </summary>
        private IWebServiceHost? publicationHost;

        protected override void OnVersionStarting(RuntimeVersionStartingContext context)
        {
            base.OnVersionStarting(context);

            // Publication web-service configurators are registered only in Gateway mode; other
            // modes skip this step but still connect the publishers below.
            if (context.Mode == FendaVia.Em2s.Runtime.RuntimeMode.Gateway)
                context.RegisterPublicationWebServiceConfigurators();

            var internalEventBus = context.ServiceProvider.GetRequiredService<IInternalEventBus>();
            // Each publisher entity in the starting version is attached as an event handler, so it
            // receives internal bus events while that version is live.
            context.EntityStore.GetAll<MessageBusTimeSeriesPublisherBase>().ForEach(messageBusTimeSeriesPublisher =>
            {
                internalEventBus.ConnectEventHandler(messageBusTimeSeriesPublisher);
            });
        }

        protected override void OnVersionClosing(RuntimeVersionClosingContext context)
        {
            var internalEventBus = context.ServiceProvider.GetRequiredService<IInternalEventBus>();
            // Mirrors the connect loop in OnVersionStarting, detaching every publisher entity
            // found in the closing version from the event bus.
            context.EntityStore.GetAll<MessageBusTimeSeriesPublisherBase>().ForEach(messageBusTimeSeriesPublisher =>
            {
                internalEventBus.DisconnectEventHandler(messageBusTimeSeriesPublisher);
            });
        }

        protected override void OnInitialize(RuntimeInitializationContext context)
        {
            base.OnInitialize(context);

            ConfigureMessageBusPublishing(context);
            context.Services.AddPublicationOptions(context.Configuration);
            context.RegisterPublication();
        }

        protected override void OnMapEndpoints(IEndpointRouteBuilder builder)
        {
            builder.MapPublicationReverseProxy();
        }

        protected override async Task OnRuntimeStartedAsync(RuntimeStartedContext context)
        {
            await base.OnRuntimeStartedAsync(context);
            // The started host is kept so OnApplicationShutdown can stop and dispose it.
            publicationHost = context.StartPublicationHost();
        }

        protected override void OnApplicationShutdown(ApplicationShutdownContext context)
        {
            base.OnApplicationShutdown(context);

            if (publicationHost != null)
            {
                // The host is stopped before it is disposed.
                publicationHost.Stop();
                publicationHost.Dispose();
            }
        }

        private void ConfigureMessageBusPublishing(RuntimeInitializationContext context)
        {
            // GetValue<bool> yields false when the key is absent, so message bus publishing only
            // happens when the setting is explicitly true.
            if (context.Configuration.GetValue<bool>("Em2s:Features:MessageBus"))
            {
                // Register
                context.Features.Configurator(options =>
                {
                    options.RegisterObject<RabbitMqTimeSeriesPublisher>();
                    options.RegisterObject<TimeSeriesPublishFilter>();
                });

                // Configure
                var rabbitMqOptions = GetRabbitMqOptions(context.Configuration);
                // The bound options are registered even when Bus:RabbitMq is missing; in that case
                // they hold RabbitMqOptions defaults.
                context.Services.AddSingleton(rabbitMqOptions);
                // Get returns null when the section does not exist, so the time-series publishers
                // are registered only if Bus:RabbitMq is configured.
                var busRabbitMqOptions = context.Configuration.GetSection("Bus:RabbitMq").Get<RabbitMqOptions>();
                if (busRabbitMqOptions != null)
                    context.RegisterRabbitMqTimeSeriesPublishers(busRabbitMqOptions);

                // Configurator
                context.Features.Configurator(options =>
                {
                    options.RegisterConfiguratorFormMetadataBuilder<DataPublicationFormMetadataBuilder>();
                });
            }
        }

        /// <summary>
        /// Binds into a new instance, so a missing section yields defaults rather than null, unlike
        /// the Get call in ConfigureMessageBusPublishing.
        /// </summary>
        private static RabbitMqOptions GetRabbitMqOptions(IConfiguration configuration)
        {
            var rabbitMqOptions = new RabbitMqOptions();
            configuration.Bind("Bus:RabbitMq", rabbitMqOptions);
            return rabbitMqOptions;
        }
    }
}
