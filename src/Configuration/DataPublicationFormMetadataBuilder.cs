/*
 * Registers form metadata for the time-series publication types, but only when the MessageBus
 * feature flag is on. When the flag is off, this builder adds nothing to the form metadata
 * service.
 */
using Lordetro.Em2s.Configuration.Services;

using FendaVia.Em2s;
using FendaVia.Em2s.Publication;
using FendaVia.Em2s.Publication.RabbitMq;
using FendaVia.Em2s.Publication.Timeseries;
using Microsoft.FeatureManagement;

namespace Lordetro.Em2s.Application.DataPublication.Configuration
{
    internal class DataPublicationFormMetadataBuilder : IFormMetadataBuilder
    {
        private readonly IFeatureManager featureManager;

        public DataPublicationFormMetadataBuilder(IFeatureManager featureManager)
        {
            this.featureManager = featureManager;
        }

        /// <summary>
        /// The feature check is async, but Configure returns void, so the check blocks until it has
        /// a result.
        /// </summary>
        public void Configure(IFormMetadataService service)
        {
            //Check feature message bus
            if (AsyncHelper.RunSynchronously(() => this.featureManager.IsEnabledAsync(nameof(MessageBusFeature.MessageBus))))
            {
                // The Parent property of the RabbitMQ publisher is hidden in its form; the filter
                // type below is registered with no further settings.
                service.ForType<RabbitMqTimeSeriesPublisher>()
                       .Hide(p => p.Parent)
                       ;
                service.ForType<TimeSeriesPublishFilter>();
            }
        }
    }
}
