// Stand-in for the platform's identity libraries (Lordetro.Em2s.Application.Foundation.Hosting and
// Lordetro.Em2s.Identity). The sign-in service is not rebuilt: a request signs in with the API key that
// the setting IdentityServer:ApiKey holds, and the authority is the setting IdentityServer:Authority.
using System;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Lordetro.Em2s.Application.Foundation.Hosting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Lordetro.Em2s.Application.Foundation.Hosting
{
    public class IdentityServerResourceOptions
    {
        public string ApplicationName { get; set; } = string.Empty;
    }
}

namespace Lordetro.Em2s.Identity
{
    public interface IIdentityAuthorityResolver
    {
        Uri? GetAuthority(HttpRequest request);
    }

    public class ConfigurationIdentityAuthorityResolver : IIdentityAuthorityResolver
    {
        private readonly IConfiguration configuration;

        public ConfigurationIdentityAuthorityResolver(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public Uri? GetAuthority(HttpRequest request) =>
            configuration["IdentityServer:Authority"] is { Length: > 0 } authority ? new Uri(authority) : null;
    }

    public class IdentityApplicationInfo
    {
        public IdentityApplicationInfo(string applicationName)
        {
            WebClientId = applicationName + "_web";
            ApiResourceScopeName = applicationName + "_api";
        }

        public string WebClientId { get; }

        public string ApiResourceScopeName { get; }
    }

    public static class IdentityServiceCollectionExtensions
    {
        public static IServiceCollection AddEm2sIdentityResource(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton(configuration.GetSection("IdentityServer").Get<IdentityServerResourceOptions>() ?? new());
            services.AddAuthentication(ApiKeyAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthenticationHandler>(ApiKeyAuthenticationHandler.SchemeName, null);
            return services.AddAuthorization();
        }
    }

    /// <summary>
    /// Signs a request in when its X-Api-Key header equals the setting IdentityServer:ApiKey; with no key set, nobody signs in.
    /// </summary>
    internal class ApiKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "ApiKey";
        private readonly IConfiguration configuration;

        public ApiKeyAuthenticationHandler(
            IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
            : base(options, logger, encoder)
        {
            this.configuration = configuration;
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var apiKey = configuration["IdentityServer:ApiKey"];
            if (string.IsNullOrEmpty(apiKey) || Request.Headers["X-Api-Key"] != apiKey)
                return Task.FromResult(AuthenticateResult.NoResult());

            var principal = new ClaimsPrincipal(new ClaimsIdentity(SchemeName));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
        }
    }
}
