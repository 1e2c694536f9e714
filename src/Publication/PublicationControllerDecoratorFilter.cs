/*
 * Rewrites static Swagger UI files returned by the publication controller before they are sent.
 * When the result is a FileStreamResult, the request path picks the rewrite. api.json is parsed as
 * an OpenAPI document, given the request's host, path base and ApiKey and oauth2 security schemes,
 * then written back as OpenAPI 3. Scripts under api-docs get their OAuth2 redirect path prefixed
 * with the path base. index.html is pointed at the local api.json and gets an initOAuth call. Each
 * rewrite reads the stream into memory, swaps in a new MemoryStream and logs instead of throwing;
 * the next delegate runs afterwards in every case.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NJsonSchema;
using NSwag;
using Lordetro.Em2s.Application.Foundation.Hosting;
using Lordetro.Em2s.Identity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    internal class PublicationControllerDecoratorFilter : IAsyncResultFilter
    {
        private readonly IdentityServerResourceOptions identityServerResourceOptions;
        private readonly IIdentityAuthorityResolver identityAuthorityResolver;
        private readonly ILogger<PublicationControllerDecoratorFilter> logger;

        public PublicationControllerDecoratorFilter(
            IdentityServerResourceOptions identityServerResourceOptions,
            IIdentityAuthorityResolver identityAuthorityResolver,
            ILogger<PublicationControllerDecoratorFilter> logger)
        {
            this.identityServerResourceOptions = identityServerResourceOptions;
            this.identityAuthorityResolver = identityAuthorityResolver;
            this.logger = logger;
        }

        public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate? next)
        {
            if (context.Result is FileStreamResult fileStreamResult)
            {
                if (fileStreamResult.FileStream != null)
                {
                    // The authority is resolved per request and joined directly with
                    // connect/authorize and connect/token below, so only an authority ending in a
                    // slash yields a path such as .../connect/authorize.
                    var authority = identityAuthorityResolver.GetAuthority(context.HttpContext.Request);
                    // Includes the port when the request has one; this becomes the document's only
                    // server entry.
                    var host = $"{context.HttpContext.Request.Scheme}://{context.HttpContext.Request.Host}";
                    // https://learn.microsoft.com/en-us/aspnet/core/fundamentals/servers/yarp/transforms?view=aspnetcore-7.0#pathremoveprefix
                    var prefix = (string)context.HttpContext.Request.PathBase;
                    // The path is compared after PathBase has been split off, so the same checks
                    // work behind a prefixing proxy.
                    if (context.HttpContext.Request.Path == "/api-docs/api.json")
                        await RewriteJsonApiIntoOpenApiFormatWithSecurityAsync(fileStreamResult, authority, host, prefix);
                    else if (Regex.IsMatch(context.HttpContext.Request.Path, @"/api-docs/.*\.js(\.map)*"))
                    {
                        // Firefox does not detect .js files properly, tries to parse as text/js.
                        // The file result sets the response's content type, so it is replaced as the response starts.
                        if (string.Equals(fileStreamResult.ContentType, "text/js"))
                            context.HttpContext.Response.OnStarting(() =>
                            {
                                context.HttpContext.Response.ContentType = "text/javascript";
                                return Task.CompletedTask;
                            });
                        // Runs for every matching script, whether or not its content type was
                        // replaced.
                        await PatchOauth2RedirectPathAsync(fileStreamResult, prefix);
                    }
                    else if (context.HttpContext.Request.Path == "/api-docs/index.html")
                        await PatchStockIndexAsync(fileStreamResult);
                }
            }

            // Called after any rewrite, so the result is executed with the replaced stream.
            if (next != null)
                await next();
        }

        /// <summary>
        /// Copies the whole file into memory as UTF-8 text and rewinds the source, so a rewrite
        /// that fails after this point leaves the original content readable from the start.
        /// </summary>
        private static async Task<string?> GetResponseAsync(FileStreamResult result)
        {
            await using var ms = new MemoryStream();
            await result.FileStream.CopyToAsync(ms);
            result.FileStream.Seek(0, SeekOrigin.Begin);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private static void WriteResponse(FileStreamResult result, string response)
        {
            var buffer = Encoding.UTF8.GetBytes(response);
            // The original stream is disposed before the replacement is assigned; the new
            // MemoryStream starts at position 0, so the full rewritten text is sent.
            result.FileStream.Dispose();
            result.FileStream = new MemoryStream(buffer);
        }

        private async Task PatchOauth2RedirectPathAsync(FileStreamResult result, string prefix)
        {
            try
            {
                var response = await GetResponseAsync(result);
                var oauth2RedirectPath = "/api-docs/oauth2-redirect.html";
                // With a path base of /pub the redirect becomes
                // /pub/api-docs/oauth2-redirect.html; without one it stays
                // /api-docs/oauth2-redirect.html.
                if (!string.IsNullOrWhiteSpace(prefix))
                    oauth2RedirectPath = prefix + oauth2RedirectPath;
                // Every occurrence of /oauth2-redirect.html in the script is replaced, not just
                // the first.
                response = response!.Replace("/oauth2-redirect.html", oauth2RedirectPath);
                WriteResponse(result, response);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the result keeps the stream it already
                // had.
                logger.LogError(ex.Message);
            }
        }

        private async Task PatchStockIndexAsync(FileStreamResult result)
        {
            try
            {
                var response = await GetResponseAsync(result);

                // disable the call to the stock swagger json
                response = response!.Replace("https://petstore.swagger.io/v2/swagger.json", "./api.json");

                // The web client ID comes from the configured application name and is embedded as
                // a string literal in the page script.
                var identityApplicationInfo = new IdentityApplicationInfo(identityServerResourceOptions.ApplicationName);

                // wire-in the OpenID web client ID:
                response = response.Replace("// End Swagger UI call region",
                    "// End Swagger UI call region\r\n\r\n      ui.initOAuth({\r\n" +
                    $"        clientId: \"{identityApplicationInfo.WebClientId}\",\r\n" +
                    "        usePkceWithAuthorizationCodeGrant: true\r\n" +
                    "      });");

                // If the marker comment is absent, the replace above changes nothing and the page
                // is served without initOAuth.
                WriteResponse(result, response);
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);
            }
        }

        private async Task RewriteJsonApiIntoOpenApiFormatWithSecurityAsync(FileStreamResult result, Uri? authority, string? host, string? prefix)
        {
            try
            {
                // SecurityDefinitions.Add throws if the served spec already defines ApiKey or
                // oauth2; the catch then logs the error and the file goes out unchanged.
                var response = await GetResponseAsync(result);
                var openApiDocument = await OpenApiDocument.FromJsonAsync(response!);

                // Existing server entries are replaced by the single request-derived host, so
                // Swagger UI calls the address the client used.
                if (!string.IsNullOrEmpty(host))
                {
                    openApiDocument.Servers.Clear();
                    openApiDocument.Servers.Add(new OpenApiServer { Url = host });
                }

                // BasePath takes the proxy prefix from PathBase; an empty path base leaves it as
                // parsed.
                if (!string.IsNullOrEmpty(prefix))
                    openApiDocument.BasePath = prefix;

                // apiKey definition
                openApiDocument.SecurityDefinitions.Add("ApiKey", new OpenApiSecurityScheme
                {
                    Description = "Api key needed to access the endpoints. X-Api-Key: Em2sApiKey",
                    In = OpenApiSecurityApiKeyLocation.Header,
                    Name = "X-Api-Key",
                    Type = OpenApiSecuritySchemeType.ApiKey
                });

                var identityApplicationInfo = new IdentityApplicationInfo(identityServerResourceOptions.ApplicationName);

                // oauth2 definition
                openApiDocument.SecurityDefinitions.Add("oauth2", new OpenApiSecurityScheme
                {
                    Type = OpenApiSecuritySchemeType.OAuth2,
                    Flows = new OpenApiOAuthFlows
                    {
                        AuthorizationCode = new OpenApiOAuthFlow
                        {
                            AuthorizationUrl = $"{authority}connect/authorize",
                            Scopes = new Dictionary<string, string>
                            {
                                {identityApplicationInfo.ApiResourceScopeName, "Application scope"}
                            },
                            TokenUrl = $"{authority}connect/token"
                        }
                    }
                });

                // Each operation gets two separate requirement objects, which under OpenAPI means
                // either scheme alone satisfies it: ApiKey or oauth2, not both.
                foreach (var operationDescription in openApiDocument.Operations)
                {
                    var operation = operationDescription.Operation;
                    // Indicates this method applies to all operations of this route
                    operation.Security = new OpenApiSecurityRequirement[2]
                    {
                        new() { { "ApiKey", Array.Empty<string>() } },
                        new() { { "oauth2", Array.Empty<string>() } }
                    };
                }

                // Serialized as indented OpenAPI 3 JSON whatever version the parsed input was.
                response = openApiDocument.ToJson(SchemaType.OpenApi3, Formatting.Indented);
                WriteResponse(result, response);
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);
            }
        }
    }
}
