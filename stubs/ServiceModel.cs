// Stand-in for the platform's publication service model (FendaVia.Em2s.ServiceModel.Publication, .Fluent
// and .AspNetCore): the web service description and its builder, the request manager, the publication
// services, and the controller that serves the API docs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FendaVia.Em2s.ServiceModel.Publication.Fluent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using NSwag;

namespace FendaVia.Em2s.ServiceModel.Publication
{
    public class PublicationWebServiceDescription
    {
        public string? Version { get; private set; }

        public LocalizableString? Title { get; private set; }

        public LocalizableString? Description { get; private set; }

        public PublicationWebServiceDescription WithVersion(string version)
        {
            Version = version;
            return this;
        }

        public PublicationWebServiceDescription WithTitle(LocalizableString title)
        {
            Title = title;
            return this;
        }

        public PublicationWebServiceDescription WithDescription(LocalizableString description)
        {
            Description = description;
            return this;
        }
    }

    /// <summary>
    /// Stand-in builder: Build() runs every registered configurator, in the order registered, into a new description.
    /// </summary>
    public class PublicationWebServiceBuilder : IPublicationWebServiceBuilder
    {
        private readonly List<IPublicationWebServiceConfigurator> configurators = new();

        public void Register(IPublicationWebServiceConfigurator configurator) => configurators.Add(configurator);

        public PublicationWebServiceDescription Build()
        {
            var context = new BuilderContext(new PublicationWebServiceDescription());
            configurators.ForEach(configurator => configurator.Configure(context));
            return context.WebService;
        }

        private record BuilderContext(PublicationWebServiceDescription WebService) : IPublicationWebServiceBuilderContext;
    }

    public record PublicationRequestManagerOptions(Uri PublicationUri);

    public record PublicationRequestManager(
        PublicationWebServiceDescription Description, IServiceProvider ServiceProvider, PublicationRequestManagerOptions Options);

    public interface IPublicationService
    {
    }

    public interface IPublicationDataSamplesService
    {
    }

    public class PublicationService : IPublicationService
    {
    }

    public class PublicationDataSamplesService : IPublicationDataSamplesService
    {
    }
}

namespace FendaVia.Em2s.ServiceModel.Publication.Fluent
{
    public interface IPublicationWebServiceBuilderContext
    {
        PublicationWebServiceDescription WebService { get; }
    }

    public interface IPublicationWebServiceConfigurator
    {
        void Configure(IPublicationWebServiceBuilderContext context);
    }

    public interface IPublicationWebServiceBuilder
    {
        void Register(IPublicationWebServiceConfigurator configurator);

        PublicationWebServiceDescription Build();
    }
}

namespace FendaVia.Em2s.ServiceModel.Publication.AspNetCore
{
    public class PublicationControllerOptions
    {
        public PublicationControllerOptions(PublicationWebServiceDescription description)
        {
            Description = description;
        }

        public PublicationWebServiceDescription Description { get; }

        public string DocumentationPath { get; set; } = string.Empty;

        public string DefaultHierarchy { get; set; } = string.Empty;
    }

    /// <summary>
    /// Serves the API docs: api.json from the description, every other file from the documentation folder.
    /// </summary>
    public class PublicationController : ControllerBase
    {
        private static readonly FileExtensionContentTypeProvider ContentTypes = new();
        private readonly PublicationControllerOptions options;

        public PublicationController(
            PublicationRequestManager requestManager,
            PublicationControllerOptions options,
            ILogger logger,
            IPublicationService publicationService,
            IPublicationDataSamplesService publicationDataSamplesService)
        {
            this.options = options;
        }

        [HttpGet("api-docs/{**path}")]
        public IActionResult GetDocumentation(string path)
        {
            if (path == "api.json")
            {
                var document = new OpenApiDocument();
                document.Info.Title = options.Description.Title?.ToString();
                document.Info.Version = options.Description.Version;
                document.Info.Description = options.Description.Description?.ToString();
                return File(new MemoryStream(Encoding.UTF8.GetBytes(document.ToJson())), "application/json");
            }

            var folder = Path.GetFullPath(options.DocumentationPath) + Path.DirectorySeparatorChar;
            var file = Path.GetFullPath(path, folder);
            if (!file.StartsWith(folder, StringComparison.Ordinal) || !System.IO.File.Exists(file))
                return NotFound();

            if (!ContentTypes.TryGetContentType(file, out var contentType))
                contentType = "application/octet-stream";
            return File(System.IO.File.OpenRead(file), contentType);
        }
    }
}
