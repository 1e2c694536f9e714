/*
 * Builds a PublicationController for each MVC request. It validates PublicationOptions, builds a
 * web-service description, creates a request manager aimed at the internal URI, and passes these
 * along with the publication services to the controller. The options and logger are resolved once
 * in the constructor. The builder and services are resolved again on every call.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FendaVia.Em2s;
using FendaVia.Em2s.ServiceModel.Publication;
using FendaVia.Em2s.ServiceModel.Publication.AspNetCore;
using FendaVia.Em2s.ServiceModel.Publication.Fluent;
using Lordetro.Em2s.Application.Hierarchy;
using System;
using System.IO;
using Em2sServiceProvider = FendaVia.Em2s.IServiceProvider;

namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    internal class PlatformPublicationControllerFactory : IControllerFactory
    {
        private readonly IOptions<PublicationOptions> options;
        private readonly ILogger logger;

        public PlatformPublicationControllerFactory(Em2sServiceProvider serviceProvider)
        {
            serviceProvider.IsNotNull();
            ServiceProvider = serviceProvider;
            // Resolved once, but options.Value is read again on each CreateController call.
            options = serviceProvider.GetService<IOptions<PublicationOptions>>();
            logger = serviceProvider.GetService<ILogger<PublicationController>>();
        }

        public Em2sServiceProvider ServiceProvider { get; }

        public object CreateController(ControllerContext context)
        {
            // These checks throw when a controller is requested, so a bad configuration shows up
            // on the first request rather than at startup.
            if (options.Value == null)
                throw new InvalidOperationException("Publication options cannot be null");

            // The Swagger UI folder must be non-blank and must exist on disk at request time; a
            // blank value produces a message with empty quotes.
            if (string.IsNullOrWhiteSpace(options.Value.SwaggerUIFolder) || !Directory.Exists(options.Value.SwaggerUIFolder))
                throw new InvalidOperationException($"Folder \"{options.Value.SwaggerUIFolder}\" not found.");

            if (options.Value.InternalUri is null)
                throw new InvalidOperationException("Publication Uri cannot be null");

            var builder = ServiceProvider.GetService<IPublicationWebServiceBuilder>();
            // Build runs on every controller creation; no description is cached between requests.
            var webServiceDescription = builder.Build();
            // A blank or whitespace DefaultHierarchyName falls back to the workspace hierarchy's
            // name.
            var controllerOptions = new PublicationControllerOptions(webServiceDescription)
            {
                DocumentationPath = options.Value.SwaggerUIFolder,
                DefaultHierarchy = string.IsNullOrWhiteSpace(options.Value.DefaultHierarchyName)
                    ? DefaultHierarchyDefinitions.WorkspaceHierarchy.Name
                    : options.Value.DefaultHierarchyName
            };
            var requestManager = new PublicationRequestManager(
                webServiceDescription,
                ServiceProvider,
                new PublicationRequestManagerOptions(options.Value.InternalUri));
            var publicationService = ServiceProvider.GetService<IPublicationService>();
            var publicationDataSamplesService = ServiceProvider.GetService<IPublicationDataSamplesService>();
            return new PublicationController(requestManager, controllerOptions, logger, publicationService, publicationDataSamplesService)
            {
                ControllerContext = context
            };
        }

        /// <summary>
        /// Controllers get no cleanup here.
        /// </summary>
        public void ReleaseController(ControllerContext context, object controller)
        { }
    }
}
