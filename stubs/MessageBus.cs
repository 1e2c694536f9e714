// Stand-in for the platform's message bus libraries (FendaVia.Em2s.Publication.Timeseries and .RabbitMq,
// Lordetro.Em2s.MessageBus.RabbitMq, Lordetro.Em2s.Bus). The publishers open no connection: the
// platform's RabbitMQ publishing is not rebuilt. The internal event bus keeps and logs its handlers.
using System.Collections.Generic;
using FendaVia.Em2s.Publication.RabbitMq;
using FendaVia.Em2s.Publication.Timeseries;
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.MessageBus.RabbitMq;
using Microsoft.Extensions.Logging;

namespace FendaVia.Em2s.Publication.Timeseries
{
    public abstract class MessageBusTimeSeriesPublisherBase
    {
        public object? Parent { get; set; }
    }

    public class TimeSeriesPublishFilter
    {
    }
}

namespace FendaVia.Em2s.Publication.RabbitMq
{
    public class RabbitMqTimeSeriesPublisher : MessageBusTimeSeriesPublisherBase
    {
        public RabbitMqTimeSeriesPublisher(RabbitMqOptions options)
        {
            Options = options;
        }

        public RabbitMqOptions Options { get; }
    }

    public static class RabbitMqRuntimeExtensions
    {
        public static void RegisterRabbitMqTimeSeriesPublishers(this RuntimeInitializationContext context, RabbitMqOptions options) =>
            context.EntityStore.Add(new RabbitMqTimeSeriesPublisher(options));
    }
}

namespace Lordetro.Em2s.MessageBus.RabbitMq
{
    public class RabbitMqOptions
    {
        public string? HostName { get; set; }

        public int Port { get; set; }
    }
}

namespace Lordetro.Em2s.Bus
{
    public interface IInternalEventBus
    {
        void ConnectEventHandler(object handler);

        void DisconnectEventHandler(object handler);
    }

    /// <summary>
    /// Stand-in bus: keeps the connected handlers and logs each connect and disconnect.
    /// </summary>
    public class InternalEventBus : IInternalEventBus
    {
        private readonly List<object> handlers = new();
        private readonly ILogger<InternalEventBus> logger;

        public InternalEventBus(ILogger<InternalEventBus> logger)
        {
            this.logger = logger;
        }

        public IReadOnlyList<object> Handlers => handlers;

        public void ConnectEventHandler(object handler)
        {
            handlers.Add(handler);
            logger.LogInformation("Connected {Handler}", Describe(handler));
        }

        public void DisconnectEventHandler(object handler)
        {
            handlers.Remove(handler);
            logger.LogInformation("Disconnected {Handler}", Describe(handler));
        }

        private static string Describe(object handler) => handler is RabbitMqTimeSeriesPublisher publisher
            ? $"{handler.GetType().Name} for host {publisher.Options.HostName}"
            : handler.GetType().Name;
    }
}
