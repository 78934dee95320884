/*
 * Covers what the agent does when it starts: decoding its token from settings, fetching and
 * caching instructions, saving and sending status, and retrying a failed send. Each test gets
 * hosts from the Deployment harness. Setting overrides or extra registrations are passed in when a
 * host is built, so several hosts with different settings can share one harness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Cogito.Autofac.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using TelsaVik.MelviRio.EzdService;
using TelsaVik.MelviRio.Shared.Enums;
using Xunit;

namespace TelsaVik.MelviRio.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public async Task AgentToken_IsDecodedFromSettings_AndABadOneStopsTheStart()
        {
            await using var deployment = await Deployment.StartAsync();

            // The default settings hold a token that decodes to the harness's bearer token and
            // deployment id.
            var token = deployment.Host().Services.GetRequiredService<AgentToken>();
            Assert.Equal(Deployment.BearerToken, token.BearerToken);
            Assert.Equal(deployment.DeploymentId, token.DeploymentId);

            // Builds a fresh host for each value, so each token is decoded from scratch.
            AgentToken Decode(string value) => deployment.Host(new Dictionary<string, string> { ["MelviRio:EzDeploy:Agent:Token"] = value })
                .Services.GetRequiredService<AgentTokenProvider>().GetToken();
            // Text that is not valid Base64 fails while decoding, before any JSON is read.
            Assert.Throws<FormatException>(() => Decode("not a base64 token"));
            // The doubled braces produce literal JSON braces. A token with a deployment id but no
            // bearer token is rejected with its own message.
            Assert.Equal("Bearer token is null", Assert.Throws<Exception>(() => Decode(Deployment.Base64($"{{\"DeploymentId\":\"{Guid.NewGuid()}\"}}"))).Message);
            // Valid Base64 of a single space is not a token object, so it gets the generic
            // message.
            Assert.Equal("Invalid agent token.", Assert.Throws<Exception>(() => Decode(Deployment.Base64(" "))).Message);
            // A null token fails options validation before the provider can decode it.
            Assert.Throws<OptionsValidationException>(() => Decode(null));
        }

        [Fact]
        public async Task Instructions_AreFetchedWithTheHardware_CachedEncrypted_AndThenReadFromTheCache()
        {
            await using var deployment = await Deployment.StartAsync();
            // Instruct returns the instructions as sent, for comparison.
            var sent = deployment.Instruct(Deployment.Step("Hello", "PowershellScript", Deployment.Base64("Write-Output hello")));

            var fetched = await deployment.Host().Services.GetRequiredService<EzdInstructionManager>().GetAsync();

            Assert.Equal(sent.DeploymentStatusId, fetched.DeploymentStatusId);
            // Each fetch appends one line describing the request.
            var request = File.ReadAllText(deployment.In("api", "instructions-requests.log"));
            // The computer name falls back to MachineName when COMPUTERNAME is unset. The trailing
            // space keeps a longer name from matching.
            Assert.Contains($"computername={Environment.GetEnvironmentVariable("COMPUTERNAME") ?? Environment.MachineName} ", request);
            // The serial must be non-empty, and the chassis must be one of the two letters.
            Assert.Matches(@"serial=\S+ chassis=[dl]", request);
            var cached = File.ReadAllText(deployment.In("cache", "EzDeployInstructions.json"));
            // The profile name must not appear in plain text in the cache.
            Assert.DoesNotContain("Test profile", cached);

            // After a reboot: a new process reads the cache and asks the API for nothing.
            deployment.Instruct(Deployment.Step("Changed", "PowershellScript", string.Empty));
            // A new host reads the cache even though the served instructions have changed.
            var reread = await deployment.Host().Services.GetRequiredService<EzdInstructionManager>().GetAsync();
            // Compared as JSON, since the two objects are distinct instances.
            Assert.Equal(JsonConvert.SerializeObject(sent), JsonConvert.SerializeObject(reread));
            // Still one request line, so the second read never reached the API.
            Assert.Single(File.ReadAllLines(deployment.In("api", "instructions-requests.log")));
        }

        [Fact]
        public async Task Status_IsSavedAndSentHome_ButOnlySavedUnderWhatIf()
        {
            await using var deployment = await Deployment.StartAsync();
            var status = new AgentEzdStatus { DeploymentId = deployment.DeploymentId, CurrentStatus = ExecutionStatus.InProgress.ToString(), NumberOfErrors = 1 };

            // Passing true also posts the status to the harness.
            deployment.Host().Services.GetRequiredService<EzdStatusManager>().Save(status, true);
            Assert.Equal(1, deployment.Posted.NumberOfErrors);

            status.NumberOfErrors = 2;
            // The same object with a changed count is saved through a WhatIf host.
            var whatIf = deployment.Host(new Dictionary<string, string> { ["MelviRio:EzDeploy:Agent:WhatIf"] = "true" }).Services.GetRequiredService<EzdStatusManager>();
            whatIf.Save(status, true);
            // The saved copy is updated, but the post count stays at one.
            Assert.Equal(2, whatIf.Status.NumberOfErrors);
            Assert.Equal(1, deployment.PostCount);
        }

        [Fact]
        public async Task FailedStatusSend_IsRetried()
        {
            await using var deployment = await Deployment.StartAsync();
            var attempts = 0;
            // The extra handler joins the named MelviRioApi client through Populate, which copies
            // the service registrations into the Autofac container. Interlocked keeps the count
            // right if requests overlap.
            var host = deployment.Host(configure: builder => builder.Populate(services => services.AddHttpClient("MelviRioApi")
                .AddHttpMessageHandler(() => new FailFirstHandler(() => Interlocked.Increment(ref attempts)))));
            var statusManager = host.Services.GetRequiredService<EzdStatusManager>();

            statusManager.Save(new AgentEzdStatus { DeploymentId = deployment.DeploymentId }, true);

            // One refused and one forwarded attempt, and only the second reached the harness.
            Assert.Equal(2, attempts);
            Assert.Equal(1, deployment.PostCount);
        }

        /// <summary>
        /// Answers the first request with 503 itself; hands the others on.
        /// </summary>
        class FailFirstHandler : DelegatingHandler
        {
            /// <summary>
            /// Bumps the shared counter and returns its new value.
            /// </summary>
            private readonly Func<int> count;

            public FailFirstHandler(Func<int> count) => this.count = count;

            /// <summary>
            /// Only the synchronous Send is overridden, so only requests made through
            /// HttpClient.Send are counted. The first one gets a 503 without going further.
            /// </summary>
            protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken) =>
                count() == 1 ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : base.Send(request, cancellationToken);
        }
    }
}
