/*
 * Collects service-registration callbacks for the inner publication host; WithConfigureServices
 * combines delegates with +=, so they run in the order added, and it returns the same instance for
 * chaining.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    internal class PublicationHostExtender
    {
        /// <summary>
        /// A callback to configure <see cref="IServiceCollection"/>.
        /// </summary>
        public Action<IServiceCollection> ConfigureServices { get; private set; }

        public PublicationHostExtender WithConfigureServices(Action<IServiceCollection> configure)
        {
            ConfigureServices += configure;
            return this;
        }
    }
}
