/*
 * Sets up the publication Web API host. ConfigureServices registers identity, caching and
 * controllers, and limits controller discovery to one feature provider. Configure then builds the
 * pipeline in this order: routing, authentication, authorization, forwarded headers and endpoints.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Lordetro.Em2s.Identity;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;

namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    [ExcludeFromCodeCoverage]
    internal class PublicationHostStartup
    {
        public PublicationHostStartup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        private IConfiguration Configuration
        {
            get;
        }

        public void Configure(IApplicationBuilder app)
        {
            //Enable routing capabilities
            app.UseRouting();

            //Enable security capabilities (authorization layers)
            app.UseAuthentication();
            app.UseAuthorization();

            // Add to access host names
            app.UseForwardedHeaders(DefaultForwardedHeadersOptions.Value);

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapGet("/", async context =>
                {
                    // The PathBase is kept so the redirect stays under any prefix; for example,
                    // base /publication sends the caller to /publication/api-docs/index.html.
                    context.Response.Redirect($"{context.Request.PathBase}/api-docs/index.html");
                    // Only completes the async delegate; Redirect itself is synchronous.
                    await Task.CompletedTask;
                });

                // Every controller endpoint needs an authorized user, but the root redirect above
                // does not.
                endpoints
                    .MapControllers()
                    .RequireAuthorization();
            });
        }
        public void ConfigureServices(IServiceCollection services)
        {
            services
                .AddHttpContextAccessor()
                .AddDistributedMemoryCache()

                //Add Identity related services and core services
                .AddEm2sIdentityResource(Configuration)

                //Add Web API services
                .AddControllers(options =>
                {
                    // Applies the decorator filter to every controller action.
                    options.Filters.Add<PublicationControllerDecoratorFilter>();
                })
                .AddNewtonsoftJson()

                //Attach the application part manager so as to select only allowed controllers.
                .ConfigureApplicationPartManager(manager =>
                {
                    // The default providers are cleared first so that only controllers accepted by
                    // PublicationControllerFeatureProvider are exposed.
                    manager.FeatureProviders.Clear();
                    manager.FeatureProviders.Add(new PublicationControllerFeatureProvider());
                });
        }
    }
}
