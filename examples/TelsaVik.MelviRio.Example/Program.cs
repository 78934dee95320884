using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Options;
using TelsaVik.MelviRio.Components.Api;
using TelsaVik.MelviRio.Components.Configuration;
using TelsaVik.MelviRio.Components.Download;
using TelsaVik.MelviRio.Components.Serilog;
using TelsaVik.MelviRio.Extensions.Http;
using TelsaVik.MelviRio.Extensions.Security;

namespace TelsaVik.MelviRio.Example
{
    /// <summary>
    /// Builds a container with the Components module as a MelviRio program does, prints options bound
    /// from appsettings.json (and environment variables, such as MelviRio__Api__BaseUri), then uses
    /// the Extensions.
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<Components.AssemblyModule>();
            builder.RegisterConfiguration();
            builder.RegisterSerilog();

            // The banner logger logs the version line as the container is built.
            using var container = builder.Build();

            var download = container.Resolve<IOptions<DownloadOptions>>().Value;
            var api = container.Resolve<IOptions<ApiOptions>>().Value;
            Console.WriteLine($"DownloadOptions: BaseUri={download.BaseUri} CertificateName={download.Authenticode?.CertificateName} TimeStampServerUri={download.Authenticode?.TimeStampServerUri}");
            Console.WriteLine($"ApiOptions: BaseUri={api.BaseUri} PpkgCredentials.UserName={api.PpkgCredentials?.UserName}");

            using var http = new HttpClient(new VersionHttpMessageHandler(new PrintHeaderHandler()));
            await http.GetAsync("http://localhost/");

            var withClaim = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("https://melvirio.com/azureadb2c_oid", "8c1f0e2a") }));
            Console.WriteLine($"IsUserAzureB2C with the claim: {withClaim.IsUserAzureB2C()}");
            Console.WriteLine($"IsUserAzureB2C without it: {new ClaimsPrincipal(new ClaimsIdentity()).IsUserAzureB2C()}");
        }

        /// <summary>
        /// Answers every request itself, so nothing goes out on the network.
        /// </summary>
        class PrintHeaderHandler : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var version = request.Headers.TryGetValues("X-TelsaVik-MelviRio-Version", out var values) ? values.Single() : "(none)";
                Console.WriteLine($"X-TelsaVik-MelviRio-Version received: {version}");
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NoContent));
            }
        }
    }
}
