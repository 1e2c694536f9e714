// Stand-in for the platform runtime (FendaVia.Em2s.Runtime, .Runtime.Modularity, .Execution and the
// application building blocks): the contexts that the runtime hands a module, the module base class
// through which the runtime calls it, and the store of configured entities.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FendaVia.Em2s.Execution;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s.Runtime
{
    public enum RuntimeMode
    {
        Gateway,
        Worker
    }

    /// <summary>
    /// The runtime's features: one instance of each feature options type.
    /// </summary>
    public class RuntimeFeatures
    {
        private readonly Dictionary<Type, object> features = new();

        public T Get<T>() where T : class, new()
        {
            if (!features.TryGetValue(typeof(T), out var feature))
                features[typeof(T)] = feature = new T();
            return (T)feature;
        }
    }

    public record RuntimeInitializationContext(
        IConfiguration Configuration, IServiceCollection Services, RuntimeFeatures Features, EntityStore EntityStore);

    public record RuntimeVersionStartingContext(RuntimeMode Mode, System.IServiceProvider ServiceProvider, EntityStore EntityStore);

    public record RuntimeVersionClosingContext(System.IServiceProvider ServiceProvider, EntityStore EntityStore);

    public record RuntimeStartedContext(System.IServiceProvider ServiceProvider);

    public record ApplicationShutdownContext;
}

namespace FendaVia.Em2s.Runtime.Modularity
{
    /// <summary>
    /// A module of the runtime: the host calls each public method, which hands on to the module's override.
    /// </summary>
    public abstract class ModuleBase
    {
        public void Initialize(RuntimeInitializationContext context) => OnInitialize(context);

        public void MapEndpoints(IEndpointRouteBuilder builder) => OnMapEndpoints(builder);

        public void VersionStarting(RuntimeVersionStartingContext context) => OnVersionStarting(context);

        public Task RuntimeStartedAsync(RuntimeStartedContext context) => OnRuntimeStartedAsync(context);

        public void VersionClosing(RuntimeVersionClosingContext context) => OnVersionClosing(context);

        public void ApplicationShutdown(ApplicationShutdownContext context) => OnApplicationShutdown(context);

        protected virtual void OnInitialize(RuntimeInitializationContext context) { }

        protected virtual void OnMapEndpoints(IEndpointRouteBuilder builder) { }

        protected virtual void OnVersionStarting(RuntimeVersionStartingContext context) { }

        protected virtual Task OnRuntimeStartedAsync(RuntimeStartedContext context) => Task.CompletedTask;

        protected virtual void OnVersionClosing(RuntimeVersionClosingContext context) { }

        protected virtual void OnApplicationShutdown(ApplicationShutdownContext context) { }
    }
}

namespace FendaVia.Em2s.Execution
{
    /// <summary>
    /// The runtime's configured entities.
    /// </summary>
    public class EntityStore
    {
        private readonly List<object> entities = new();

        public void Add(object entity) => entities.Add(entity);

        public List<T> GetAll<T>() => entities.OfType<T>().ToList();
    }
}

namespace Lordetro.Em2s.Application.BuildingBlocks.Modularity
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationModuleAttribute : Attribute
    {
        public ApplicationModuleAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
