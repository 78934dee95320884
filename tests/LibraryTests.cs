/*
 * Checks the shared Components library from the outside: configuration layering, options binding,
 * the version header handler and the Azure B2C claim check. Each container-based test builds its
 * container through Components, which registers the module with a no-op logger and an in-memory
 * IConfiguration, so the options test controls settings by key. The layering test writes real JSON
 * files to a temporary folder and sets an environment variable, then removes both in a finally
 * block so later tests see neither.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Cogito.Extensions.Configuration.Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using TelsaVik.MelviRio.Components.Api;
using TelsaVik.MelviRio.Components.Download;
using TelsaVik.MelviRio.Extensions.Http;
using TelsaVik.MelviRio.Extensions.Security;
using Xunit;

namespace TelsaVik.MelviRio.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void ConfigurationLayers_EachBeatTheOnesBefore_AndEnvironmentVariablesBeatThemAll()
        {
            // Listed from lowest to highest priority. The assertion expects this order, so moving
            // an entry changes which layer each key should report.
            var layers = new[]
            {
                "appsettings.default.json", "bin/appsettings.default.json", "appsettings.default.local.json", "bin/appsettings.default.local.json",
                "appsettings.json", "bin/appsettings.json", "appsettings.local.json", "bin/appsettings.local.json",
            };
            // A fresh, uniquely named folder keeps these files apart from any real settings and
            // from other runs.
            var folder = Directory.CreateTempSubdirectory("ezd-layers-").FullName;
            // Half the layers live under bin, and WriteAllText does not create missing folders.
            Directory.CreateDirectory(Path.Combine(folder, "bin"));
            // Layer i sets keys Ki to K8, so each key keeps the name of the last layer that sets it.
            for (var i = 0; i < layers.Length; i++)
            {
                // For i = 0 this makes K0 to K8 (nine keys), and for i = 7 only K7 and K8, each
                // mapped to the layer's own file name. After every layer loads, K3 is last set by
                // layers[3], while K8 is set by every file and is left for the environment to
                // override.
                var keys = Enumerable.Range(i, layers.Length + 1 - i).ToDictionary(k => $"K{k}", k => layers[i]);
                File.WriteAllText(Path.Combine(folder, layers[i]), JsonConvert.SerializeObject(new { LayeringTest = keys }));
            }

            // The environment variable provider turns the double underscore into a colon, so this
            // sets LayeringTest:K8 and should outrank all eight files.
            Environment.SetEnvironmentVariable("LayeringTest__K8", "environment");
            try
            {
                using var container = Components();
                // Each registered configuration adds its sources to one builder in turn, and later
                // sources win, so the order of the registrations decides the outcome. The base
                // path makes the relative file names resolve inside the temporary folder.
                var configuration = container.Resolve<IEnumerable<IConfigurationBuilderConfiguration>>()
                    .Aggregate(new ConfigurationBuilder().SetBasePath(folder), (builder, c) => c.Apply(builder))
                    .Build();

                // Expected: K0 to K7 each read the file name of the layer with the same index, and
                // K8 reads environment.
                Assert.Equal(layers.Append("environment"), Enumerable.Range(0, layers.Length + 1).Select(k => configuration[$"LayeringTest:K{k}"]));
            }
            finally
            {
                // Cleared even on failure, because environment variables last for the whole test
                // process.
                Environment.SetEnvironmentVariable("LayeringTest__K8", null);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Options_AreBoundFromTheirSections_AndAnAbsentListStaysNull()
        {
            // Colon-separated keys address nested sections, and the trailing 0 makes a single
            // array element.
            using var container = Components(new Dictionary<string, string>
            {
                ["MelviRio:Download:BaseUri"] = "https://downloads.example.test/",
                ["MelviRio:Download:Authenticode:CertificateName"] = "Code Signing",
                ["MelviRio:Download:CustomInstallerDownload:AllowedContentTypes:0"] = "application/x-msi",
                ["MelviRio:Api:PpkgCredentials:UserName"] = "ppkg",
            });

            var download = container.Resolve<IOptions<DownloadOptions>>().Value;
            var api = container.Resolve<IOptions<ApiOptions>>().Value;
            // Its keys sit inside the Download section, so this shows that the nested section is
            // bound to its own options type.
            var installerDownload = container.Resolve<IOptions<CustomInstallerDownloadOptions>>().Value;

            Assert.Equal(new Uri("https://downloads.example.test/"), download.BaseUri);
            Assert.Equal("Code Signing", download.Authenticode.CertificateName);
            Assert.Equal("ppkg", api.PpkgCredentials.UserName);
            // Never set, so the test expects null rather than an empty credentials object.
            Assert.Null(api.ChargeBeeEventCredentials);
            Assert.Equal(new[] { "application/x-msi" }, installerDownload.AllowedContentTypes);
            // The same holds for a list: absent means null, not an empty list.
            Assert.Null(installerDownload.RestrictedContentTypes);
        }

        [Fact]
        public async Task VersionHeader_IsAdded_OnlyWhenTheAssemblyHasAnInformationalVersion()
        {
            // The capture handler ends the chain, so no request leaves the process, and the
            // returned value is whatever header reached it.
            async Task<string> Send(Assembly assembly)
            {
                var inner = new HeaderCapture();
                using var client = new HttpClient(new VersionHttpMessageHandler(assembly, inner));
                await client.GetAsync("http://localhost/");
                return inner.Version;
            }

            var versioned = typeof(VersionHttpMessageHandler).Assembly;
            // The library's own assembly carries the attribute, so its value must appear unchanged
            // in the header.
            Assert.Equal(versioned.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion, await Send(versioned));
            // A dynamic assembly built at runtime carries no attributes, so no header is expected.
            Assert.Null(await Send(AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Unversioned"), AssemblyBuilderAccess.Run)));
        }

        [Fact]
        public void IsUserAzureB2C_FollowsTheClaim_WhateverItsValue()
        {
            static ClaimsPrincipal With(Claim claim) => new ClaimsPrincipal(new ClaimsIdentity(new[] { claim }));

            // Only the claim type counts: an empty value still qualifies, and the same value under
            // the plain oid type does not.
            Assert.True(With(new Claim("https://melvirio.com/azureadb2c_oid", string.Empty)).IsUserAzureB2C());
            Assert.True(With(new Claim("https://melvirio.com/azureadb2c_oid", "8c1f0e2a")).IsUserAzureB2C());
            Assert.False(With(new Claim("oid", "8c1f0e2a")).IsUserAzureB2C());
        }

        /// <summary>
        /// A container with the Components module, as a program builds it.
        /// </summary>
        private static IContainer Components(Dictionary<string, string> settings = null)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<Components.AssemblyModule>();
            builder.RegisterInstance(Serilog.Core.Logger.None).As<Serilog.ILogger>();
            // A null settings argument becomes an empty collection, so callers without settings
            // still get a usable IConfiguration.
            builder.RegisterInstance<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings ?? new Dictionary<string, string>()).Build());
            return builder.Build();
        }

        class HeaderCapture : HttpMessageHandler
        {
            public string Version { get; private set; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Single throws if the header was added more than once, so a duplicate header
                // fails the test.
                Version = request.Headers.TryGetValues("X-TelsaVik-MelviRio-Version", out var values) ? values.Single() : null;
                // A no-content response keeps the reply trivial while still counting as success.
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NoContent));
            }
        }
    }
}
