/*
 * Creates the publication controller factory, passing the application as the service provider the
 * factory resolves its dependencies from.
 */
using FendaVia.Em2s;
using Em2sServiceProvider = FendaVia.Em2s.IServiceProvider;

namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    internal class PlatformPublicationWebServiceFactory : IWebServiceFactory
    {
        public object Create(IApplication application)
        {
            application.IsNotNull();
            return new PlatformPublicationControllerFactory(application);
        }
    }
}
