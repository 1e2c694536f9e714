// Example gateway: does the platform runtime's part for DataPublicationModule and no more (see README).
// It registers the platform services that the module asks for, initializes the module, maps its
// endpoints, and hands it its version and runtime contexts as the app starts and stops.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.Runtime.Modularity;
using FendaVia.Em2s.ServiceModel.Publication;
using FendaVia.Em2s.ServiceModel.Publication.Fluent;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.DataPublication;
using Lordetro.Em2s.Bus;
using Lordetro.Em2s.Identity;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.FeatureManagement;

// Created before the container so that the instances passed to Initialize are the registered
// singletons, and what the module stores in them is what ModuleLifecycle and the tests read back.
var builder = WebApplication.CreateBuilder(args);
var features = new RuntimeFeatures();
var entityStore = new EntityStore();
var module = new DataPublicationModule();
// Feature flags come from the Em2s:Features section, so a key such as Em2s:Features:MessageBus
// switches one flag.
builder.Services
    .AddSingleton(features)
    .AddSingleton(entityStore)
    .AddSingleton<ModuleBase>(module)
    .AddSingleton<IApplication, ServiceProviderApplication>()
    .AddSingleton<IPublicationWebServiceBuilder, PublicationWebServiceBuilder>()
    .AddSingleton<IInternalEventBus, InternalEventBus>()
    .AddSingleton<IIdentityAuthorityResolver, ConfigurationIdentityAuthorityResolver>()
    .AddSingleton<IPublicationService, PublicationService>()
    .AddSingleton<IPublicationDataSamplesService, PublicationDataSamplesService>()
    .AddHostedService<ModuleLifecycle>()
    .AddFeatureManagement(builder.Configuration.GetSection("Em2s:Features"));

// Must run before Build: it is handed builder.Services, and the container is fixed once it is
// built.
module.Initialize(new RuntimeInitializationContext(builder.Configuration, builder.Services, features, entityStore));

var app = builder.Build();
// Endpoints can only be mapped on the built app, which serves as the route builder.
module.MapEndpoints(app);
// Run blocks until the host stops, and the lifecycle callbacks fire inside it.
app.Run();

/// <summary>
/// Once the app has started: version starting, runtime started, then the configurator's objects logged with
/// the fields that their forms hide. When the app stops: version closing, then application shutdown.
/// </summary>
internal sealed class ModuleLifecycle : IHostedLifecycleService
{
    private readonly ModuleBase module;
    private readonly EntityStore entityStore;
    private readonly RuntimeFeatures features;
    private readonly System.IServiceProvider services;
    private readonly IConfiguration configuration;
    private readonly ILogger<ModuleLifecycle> logger;

    public ModuleLifecycle(ModuleBase module, EntityStore entityStore, RuntimeFeatures features,
        System.IServiceProvider services, IConfiguration configuration, ILogger<ModuleLifecycle> logger)
    {
        this.module = module;
        this.entityStore = entityStore;
        this.features = features;
        this.services = services;
        this.configuration = configuration;
        this.logger = logger;
    }

    /// <summary>
    /// The host calls this only after every hosted service's StartAsync has completed.
    /// </summary>
    public async Task StartedAsync(CancellationToken cancellationToken)
    {
        // The mode defaults to Gateway, and a setting such as Worker binds to the enum by name.
        var mode = configuration.GetValue("Em2s:Mode", RuntimeMode.Gateway);
        module.VersionStarting(new RuntimeVersionStartingContext(mode, services, entityStore));
        // This is awaited so that the module has finished starting before anything is logged.
        await module.RuntimeStartedAsync(new RuntimeStartedContext(services));

        // Get creates empty options if the module registered nothing, and the loop then logs
        // nothing.
        var configurator = features.Get<ConfiguratorOptions>();
        var forms = configurator.BuildForms(services);
        // A type that no form builder touched has no entry, so an empty list is joined and the log
        // shows []. With the message bus flag on, RabbitMqTimeSeriesPublisher logs [Parent].
        foreach (var objectType in configurator.Objects)
            logger.LogInformation("Configurator object {ObjectType}, hidden fields: [{HiddenFields}]", objectType.Name,
                string.Join(", ", forms.HiddenMembers.GetValueOrDefault(objectType) ?? new List<string>()));
    }

    public Task StoppingAsync(CancellationToken cancellationToken)
    {
        module.VersionClosing(new RuntimeVersionClosingContext(services, entityStore));
        module.ApplicationShutdown(new ApplicationShutdownContext());
        return Task.CompletedTask;
    }

    /// <summary>
    /// These hooks do nothing, because all module calls happen in StartedAsync and StoppingAsync.
    /// </summary>
    public Task StartingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
