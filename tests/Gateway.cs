using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Lordetro.Em2s.Application.DataPublication.Tests
{
    /// <summary>
    /// Runs examples/Gateway's Program in process, its publication host on a free loopback port. Every setting
    /// comes from the test: the content root holds no appsettings.json.
    /// </summary>
    internal static class Gateway
    {
        public const string ApiKey = "test-key";

        private static readonly string ContentRoot = Directory.CreateTempSubdirectory().FullName;

        public static WebApplicationFactory<Program> Start(params (string Key, string? Value)[] overrides)
        {
            var settings = new Dictionary<string, string?>
            {
                ["contentRoot"] = ContentRoot,
                ["Publication:Enabled"] = "true",
                ["Publication:InternalUri"] = $"http://localhost:{FreePort()}",
                ["IdentityServer:ApplicationName"] = "app",
                ["IdentityServer:Authority"] = "http://localhost/identity/",
                ["IdentityServer:ApiKey"] = ApiKey,
                ["Em2s:Features:MessageBus"] = "false"
            };
            foreach (var (key, value) in overrides)
                settings[key] = value;

            return new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            {
                // Host settings reach the program as arguments, so the module reads them before Build.
                foreach (var (key, value) in settings)
                    builder.UseSetting(key, value);
            });
        }

        public static int FreePort()
        {
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }
}
