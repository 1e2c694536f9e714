/*
 * Starts the example gateway three ways: with the message bus feature flag on, on without a Bus
 * section, and off. It then checks what the module left in the container: configurator object
 * types, hidden form fields, RabbitMQ options and the handlers connected to the internal event
 * bus. Each test starts its own gateway through Gateway.Start. It casts the registered bus to the
 * stub InternalEventBus to read its handlers.
 */
using System.Linq;
using FendaVia.Em2s.Publication.RabbitMq;
using FendaVia.Em2s.Publication.Timeseries;
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Bus;
using Lordetro.Em2s.MessageBus.RabbitMq;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lordetro.Em2s.Application.DataPublication.Tests
{
    public class MessageBusTests
    {
        [Fact]
        public void TheFlagOnRegistersTheTypesHidesParentAndConnectsThePublisherWhileTheAppRuns()
        {
            var factory = Gateway.Start(("Em2s:Features:MessageBus", "true"), ("Bus:RabbitMq:HostName", "rabbit.test"));
            // Creating a client starts the host, so the lifecycle's start calls have run before
            // the asserts.
            factory.CreateClient();
            var configurator = factory.Services.GetRequiredService<RuntimeFeatures>().Get<ConfiguratorOptions>();
            var forms = configurator.BuildForms(factory.Services);
            var bus = (InternalEventBus)factory.Services.GetRequiredService<IInternalEventBus>();

            // The types are compared in order, so the registration order is checked too.
            Assert.Equal(new[] { typeof(RabbitMqTimeSeriesPublisher), typeof(TimeSeriesPublishFilter) }, configurator.Objects);
            Assert.Equal(new[] { "Parent" }, forms.HiddenMembers[typeof(RabbitMqTimeSeriesPublisher)]);
            Assert.Empty(forms.HiddenMembers[typeof(TimeSeriesPublishFilter)]);
            Assert.Equal("rabbit.test", factory.Services.GetRequiredService<RabbitMqOptions>().HostName);
            Assert.Equal("rabbit.test", Assert.IsType<RabbitMqTimeSeriesPublisher>(Assert.Single(bus.Handlers)).Options.HostName);

            // Disposing stops the host, and the bus instance fetched earlier is then checked for
            // leftover handlers.
            factory.Dispose();

            Assert.Empty(bus.Handlers);
        }

        [Fact]
        public void TheFlagOnWithoutTheBusSectionConnectsNoPublisher()
        {
            using var factory = Gateway.Start(("Em2s:Features:MessageBus", "true"));
            factory.CreateClient();

            // Without a Bus section both types are still registered, but no publisher is
            // connected.
            Assert.Equal(2, factory.Services.GetRequiredService<RuntimeFeatures>().Get<ConfiguratorOptions>().Objects.Count);
            Assert.Empty(((InternalEventBus)factory.Services.GetRequiredService<IInternalEventBus>()).Handlers);
        }

        [Fact]
        public void TheFlagOffRegistersNothing()
        {
            using var factory = Gateway.Start();
            factory.CreateClient();
            var configurator = factory.Services.GetRequiredService<RuntimeFeatures>().Get<ConfiguratorOptions>();

            Assert.Empty(configurator.Objects);
            Assert.Empty(configurator.BuildForms(factory.Services).HiddenMembers);
            Assert.Null(factory.Services.GetService<RabbitMqOptions>());
            Assert.Empty(((InternalEventBus)factory.Services.GetRequiredService<IInternalEventBus>()).Handlers);
        }
    }
}
