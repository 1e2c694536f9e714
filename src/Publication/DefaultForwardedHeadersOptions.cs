/*
 * Holds one shared ForwardedHeadersOptions instance, built once in the static constructor, that
 * handles every forwarded header kind with no limit on the number of hops.
 */
using Microsoft.AspNetCore.Builder;
using System.Diagnostics.CodeAnalysis;

namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    [ExcludeFromCodeCoverage]
    internal static class DefaultForwardedHeadersOptions
    {
        static DefaultForwardedHeadersOptions()
        {
            Value = new ForwardedHeadersOptions()
            {
                ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.All,
                ForwardLimit = null // Default: 1 - https://learn.microsoft.com/en-us/aspnet/core/host-and-deploy/proxy-load-balancer?view=aspnetcore-7.0#configuration-options
            };
            // Emptying both lists removes the default loopback entries, so forwarded headers are
            // applied whatever address the request came from.
            Value.KnownNetworks.Clear();
            Value.KnownProxies.Clear();
        }

        public static ForwardedHeadersOptions Value { get; }
    }
}
