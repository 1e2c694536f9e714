/*
 * Tests the module's publication side through the example gateway. One gateway is shared by the
 * class through PublicationGatewayFixture and started with a title, version and description. It is
 * queried under /publication/ with the right X-Api-Key header, a wrong one or none. These tests
 * check the redirect, the refusal, the docs page, the generated api.json and the scripts. Other
 * tests start their own gateway with a disabled publication or in Worker mode. Others build the
 * controller factory, the decorator filter and the options binding directly from a small
 * container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FendaVia.Em2s;
using FendaVia.Em2s.ServiceModel.Publication.Fluent;
using Lordetro.Em2s.Application.DataPublication.Publication;
using Lordetro.Em2s.Application.Foundation.Hosting;
using Lordetro.Em2s.Identity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NSwag;
using Xunit;

namespace Lordetro.Em2s.Application.DataPublication.Tests
{
    /// <summary>
    /// xUnit creates this once for all tests of PublicationTests and disposes it after the last
    /// one, so those tests all hit one running gateway.
    /// </summary>
    public sealed class PublicationGatewayFixture : IDisposable
    {
        public PublicationGatewayFixture()
        {
            Factory = Gateway.Start(
                ("Publication:Title", "Test title"), ("Publication:Version", "2.5"), ("Publication:Description", "Test description"));
            // Redirects are not followed, so the root's 302 and its Location header reach the
            // test.
            Client = Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        }

        public WebApplicationFactory<Program> Factory { get; }

        public HttpClient Client { get; }

        /// <summary>
        /// apiKey defaults to the key the gateway was started with. Null sends no header, and any
        /// other value sends a key that does not match.
        /// </summary>
        public async Task<HttpResponseMessage> GetAsync(string path, string? apiKey = Gateway.ApiKey)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (apiKey != null)
                request.Headers.Add("X-Api-Key", apiKey);
            return await Client.SendAsync(request);
        }

        public void Dispose() => Factory.Dispose();
    }

    public class PublicationTests : IClassFixture<PublicationGatewayFixture>
    {
        private readonly PublicationGatewayFixture gateway;

        public PublicationTests(PublicationGatewayFixture gateway)
        {
            this.gateway = gateway;
        }

        [Fact]
        public async Task TheProxyRedirectsTheRootToTheDocsWithoutAKey()
        {
            // The root answers without a key, while the docs below it need one.
            var response = await gateway.GetAsync("/publication/", apiKey: null);

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("/publication/api-docs/index.html", response.Headers.Location?.OriginalString);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("wrong-key")]
        public async Task TheDocsAreRefusedWithoutTheKey(string? apiKey)
        {
            var response = await gateway.GetAsync("/publication/api-docs/index.html", apiKey);

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task IndexHtmlLoadsApiJsonAndInitializesOAuth()
        {
            var response = await gateway.GetAsync("/publication/api-docs/index.html");
            var page = await response.Content.ReadAsStringAsync();

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("url: \"./api.json\"", page);
            Assert.DoesNotContain("petstore", page);
            // The page must hold this literal text, CRLF and eight spaces included. The clientId
            // app_web is ApplicationName app plus _web.
            Assert.Contains("ui.initOAuth({\r\n        clientId: \"app_web\"", page);
        }

        [Fact]
        public async Task ApiJsonCarriesTheSettingsTheProxyPathAndTheSecuritySchemes()
        {
            var response = await gateway.GetAsync("/publication/api-docs/api.json");
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = json.RootElement;
            var schemes = root.GetProperty("components").GetProperty("securitySchemes");
            var flow = schemes.GetProperty("oauth2").GetProperty("flows").GetProperty("authorizationCode");

            Assert.StartsWith("3.", root.GetProperty("openapi").GetString());
            Assert.Equal("Test title", root.GetProperty("info").GetProperty("title").GetString());
            Assert.Equal("2.5", root.GetProperty("info").GetProperty("version").GetString());
            Assert.Equal("Test description", root.GetProperty("info").GetProperty("description").GetString());
            // The server URL is the requesting host plus the proxy path, not
            // Publication:InternalUri.
            Assert.Equal("http://localhost/publication", root.GetProperty("servers")[0].GetProperty("url").GetString());
            Assert.Equal("apiKey", schemes.GetProperty("ApiKey").GetProperty("type").GetString());
            Assert.Equal("header", schemes.GetProperty("ApiKey").GetProperty("in").GetString());
            Assert.Equal("X-Api-Key", schemes.GetProperty("ApiKey").GetProperty("name").GetString());
            // Both URLs are the IdentityServer:Authority setting with connect/authorize or
            // connect/token appended.
            Assert.Equal("http://localhost/identity/connect/authorize", flow.GetProperty("authorizationUrl").GetString());
            Assert.Equal("http://localhost/identity/connect/token", flow.GetProperty("tokenUrl").GetString());
            // The scope name is ApplicationName app plus _api.
            Assert.True(flow.GetProperty("scopes").TryGetProperty("app_api", out _));
        }

        [Fact]
        public async Task ScriptsRedirectOAuthUnderTheProxyPath()
        {
            // The bundle must point its OAuth redirect at the page under the proxy path.
            var response = await gateway.GetAsync("/publication/api-docs/swagger-ui-bundle.js");

            Assert.Contains("/publication/api-docs/oauth2-redirect.html", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ADisabledPublicationStartsNoHost()
        {
            // The port was free when probed. The disabled gateway is given it as its internal URI,
            // so nothing should listen there.
            var port = Gateway.FreePort();
            using var factory = Gateway.Start(("Publication:Enabled", "false"), ("Publication:InternalUri", $"http://localhost:{port}"));

            using var tcpClient = new TcpClient();

            var response = await factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).GetAsync("/publication/");

            // The proxy path still answers, but with 502, since no publication host stands behind
            // it.
            Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
            // ConnectAsync throws SocketException when the connection is refused, which here shows
            // that no host was started.
            await Assert.ThrowsAsync<SocketException>(() => tcpClient.ConnectAsync(IPAddress.Loopback, port));
        }

        [Fact]
        public async Task AVersionStartedInTheOtherModeRegistersNoCoreConfigurator()
        {
            using var factory = Gateway.Start(("Em2s:Mode", "Worker"));
            factory.CreateClient();

            // The options default Title to Publication, so a null title shows that no configurator
            // set it in Worker mode.
            var description = factory.Services.GetRequiredService<IPublicationWebServiceBuilder>().Build();

            Assert.Null(description.Title);
        }

        [Fact]
        public void TheControllerFactoryRefusesAMissingSiteFolder()
        {
            // Only logging and publication options are registered, and SwaggerUIFolder names a
            // folder that does not exist.
            var services = new ServiceCollection()
                .AddLogging()
                .AddPublicationOptions(new PublicationOptions { SwaggerUIFolder = "no-such-folder" })
                .BuildServiceProvider();
            var factory = new PlatformPublicationControllerFactory(new ServiceProviderApplication(services));

            // The factory checks the folder when it creates a controller, and it names the folder
            // in the exception message.
            var exception = Assert.Throws<InvalidOperationException>(() => factory.CreateController(new ControllerContext()));

            Assert.Contains("no-such-folder", exception.Message);
        }

        [Fact]
        public async Task TheFilterGivesEveryOperationTheApiKeyAndOAuthRequirements()
        {
            var document = new OpenApiDocument();
            // Three operations over two paths: get and post on /items, and get on /samples.
            document.Paths["/items"] = new OpenApiPathItem { ["get"] = new OpenApiOperation(), ["post"] = new OpenApiOperation() };
            document.Paths["/samples"] = new OpenApiPathItem { ["get"] = new OpenApiOperation() };
            var result = new FileStreamResult(new MemoryStream(Encoding.UTF8.GetBytes(document.ToJson())), "application/json");
            var httpContext = new DefaultHttpContext();
            // The request path is the docs' api.json, as when the document itself is requested.
            httpContext.Request.Path = "/api-docs/api.json";
            var context = new ResultExecutingContext(
                new ActionContext(httpContext, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>(), result, new object());
            // The empty configuration holds no IdentityServer:Authority, so the resolver returns
            // null. The requirements are still expected.
            var filter = new PublicationControllerDecoratorFilter(
                new IdentityServerResourceOptions { ApplicationName = "app" },
                new ConfigurationIdentityAuthorityResolver(new ConfigurationBuilder().Build()),
                NullLogger<PublicationControllerDecoratorFilter>.Instance);

            // No next delegate is given, and the rewritten document is read back from the same
            // result object.
            await filter.OnResultExecutionAsync(context, null);

            var operations = (await OpenApiDocument.FromJsonAsync(await new StreamReader(result.FileStream).ReadToEndAsync())).Operations.ToList();
            Assert.Equal(3, operations.Count);
            // For each operation, the keys of all its security requirements, in order, must be
            // ApiKey then oauth2.
            Assert.All(operations, operation => Assert.Equal(
                new[] { "ApiKey", "oauth2" },
                operation.Operation.Security.SelectMany(requirement => requirement.Keys)));
        }

        [Fact]
        public void AnAbsentPublicationSectionGivesTheDefaults()
        {
            // The options are bound from an empty configuration, with no Publication section.
            var options = new ServiceCollection()
                .AddPublicationOptions(new ConfigurationBuilder().Build())
                .BuildServiceProvider()
                .GetRequiredService<IOptions<PublicationOptions>>().Value;

            Assert.False(options.Enabled);
            Assert.Equal(new Uri("http://localhost:5901"), options.InternalUri);
            // Path.Combine gives the site folder with the current platform's separator.
            Assert.Equal(Path.Combine("Publication", "Site"), options.SwaggerUIFolder);
            // Workspace is also the name of the default WorkspaceHierarchy.
            Assert.Equal("Workspace", options.DefaultHierarchyName);
            Assert.Equal(("Publication", "1.0", "Platform publication web API"), (options.Title, options.Version, options.Description));
        }
    }
}
