/*
 * Turns a controller factory made by PlatformPublicationWebServiceFactory into a
 * PlatformPublicationControllerHost, resolving configuration and options from that factory's own
 * service provider.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using FendaVia.Em2s;
using FendaVia.Em2s.ServiceModel.Publication;
using Em2sServiceProvider = FendaVia.Em2s.IServiceProvider;

namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    internal class PlatformPublicationWebServiceHostFactory : IWebServiceHostFactory
    {
        public IWebServiceHost Create(object service)
        {
            // Any other service object is rejected with ArgumentException, so this factory works
            // only with controller factories from PlatformPublicationWebServiceFactory.
            if (service is not PlatformPublicationControllerFactory controllerFactory)
                throw new ArgumentException($"{nameof(service)} have to be of type {nameof(PlatformPublicationControllerFactory)}");

            var configuration = controllerFactory.ServiceProvider.GetService<IConfiguration>();

            return new PlatformPublicationControllerHost(controllerFactory, controllerFactory.ServiceProvider, configuration,
                controllerFactory.ServiceProvider.GetService<IOptions<PublicationOptions>>());
        }
    }
}
