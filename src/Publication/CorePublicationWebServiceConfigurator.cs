/*
 * Copies the version, title and description from PublicationOptions onto the web-service
 * description being built; the options value is read at Configure time, not at construction.
 */
using Microsoft.Extensions.Options;
using FendaVia.Em2s;
using FendaVia.Em2s.ServiceModel.Publication.Fluent;

namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    public class CorePublicationWebServiceConfigurator : IPublicationWebServiceConfigurator
    {
        private readonly IOptions<PublicationOptions> options;

        public CorePublicationWebServiceConfigurator(IOptions<PublicationOptions> options)
        {
            this.options = options;
        }

        public void Configure(IPublicationWebServiceBuilderContext context)
        {
            context.WebService.WithVersion(options.Value.Version);
            // The title is wrapped as an invariant-culture format string, while the description is
            // wrapped as a plain string.
            context.WebService.WithTitle(LocalizableString.FromFormatInvariantCulture(options.Value.Title));
            context.WebService.WithDescription(LocalizableString.FromString(options.Value.Description));
        }
    }
}
