using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using TelsaVik.MelviRio.EzdService;
using TelsaVik.MelviRio.Shared.Models;
using Xunit;

// The Windows stand-ins are set up through process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelsaVik.MelviRio.Tests
{
    /// <summary>
    /// One deployment's surroundings: a work folder, the MelviRio API and Automate stand-in on a free
    /// port of 127.0.0.1, and the Windows stand-ins pointed into the work folder.
    /// </summary>
    sealed class Deployment : IAsyncDisposable
    {
        public const string BearerToken = "test-bearer-token";
        public static readonly string Root = FindRoot();
        public readonly Guid DeploymentId = Guid.NewGuid();
        public readonly string Work = Directory.CreateTempSubdirectory("ezd-tests-").FullName;
        private readonly WebApplication standIn;

        static Deployment()
        {
            // Runs once per process; prepending stubs/bin with a colon, the Unix path separator,
            // makes programs there found ahead of any of the same name later on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        private Deployment(params string[] standInArgs)
        {
            foreach (var folder in new[] { "cache", "logs", "installlogs", "api", "feed" })
            {
                Directory.CreateDirectory(In(folder));
            }

            Environment.SetEnvironmentVariable("EZD_WORK", Work);
            Environment.SetEnvironmentVariable("EZD_STUB_LOG", In("windows.log"));
            Environment.SetEnvironmentVariable("CHOCO_FEED", In("feed"));
            Environment.SetEnvironmentVariable("WUA_PENDING_UPDATES", In("pending-updates.txt"));
            Environment.SetEnvironmentVariable("EZD_REGISTRY_ROOT", In("registry"));
            standIn = Stubs.MelviRioApi.Program.Create(new[]
            {
                "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning",
                "--DeploymentId", DeploymentId.ToString(), "--BearerToken", BearerToken, "--Instructions", In("instructions.json"),
                "--LocationId", "42", "--DataPath", In("api"), "--FilesPath", Path.Combine(Root, "stubs", "MelviRioApi", "files"),
                "--Automate:UserName", "automate-api", "--Automate:Password", "automate-secret",
            }.Concat(standInArgs).ToArray());
        }

        public string BaseUri => standIn.Urls.First() + "/";

        public string Token => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { BearerToken, DeploymentId })));

        /// <summary>
        /// The last status posted home.
        /// </summary>
        public AgentEzdStatus Posted => JsonConvert.DeserializeObject<AgentEzdStatus>(File.ReadAllText(In("api", "status.json")));

        /// <summary>
        /// Gives 0 before the first status post, whereas Posted throws until status.json exists.
        /// </summary>
        public int PostCount => File.Exists(In("api", "status-count")) ? int.Parse(File.ReadAllText(In("api", "status-count"))) : 0;

        public static async Task<Deployment> StartAsync(params string[] standInArgs)
        {
            var deployment = new Deployment(standInArgs);
            await deployment.standIn.StartAsync();
            return deployment;
        }

        public string In(params string[] parts) => Path.Combine(new[] { Work }.Concat(parts).ToArray());

        /// <summary>
        /// Has the stand-in answer a profile of these steps, with Automate at the stand-in.
        /// </summary>
        public InstructionSet Instruct(params ConfigProfileItemApiModel[] steps)
        {
            var instructions = new InstructionSet
            {
                DeploymentStatusId = Guid.NewGuid(),
                ConfigProfile = new ConfigProfileApiModel { Id = Guid.NewGuid(), Name = "Test profile", ConfigProfileItems = steps.ToList() },
                RmmInfo = new RmmInfo { IntegrationName = "Automate", ServerUri = BaseUri, UserName = "automate-api", Password = "automate-secret" },
            };
            Instruct(instructions);
            return instructions;
        }

        public void Instruct(InstructionSet instructions) => File.WriteAllText(In("instructions.json"), JsonConvert.SerializeObject(instructions));

        public static ConfigProfileItemApiModel Step(string name, string itemType, string script) =>
            new ConfigProfileItemApiModel { Id = Guid.NewGuid(), Name = name, ItemType = itemType, Script = script, Timeout = 5 };

        public static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// The service's host as Program builds it, with its settings pointed here.
        /// </summary>
        public IHost Host(Dictionary<string, string> settings = null, Action<ContainerBuilder> configure = null)
        {
            var values = new Dictionary<string, string>
            {
                ["MelviRio:EzDeploy:Agent:CachePath"] = In("cache"),
                ["MelviRio:EzDeploy:Agent:LogsPath"] = In("logs"),
                ["MelviRio:EzDeploy:Agent:InstallLogsPath"] = In("installlogs"),
                ["MelviRio:EzDeploy:Agent:Token"] = Token,
                ["MelviRio:EzDeploy:Agent:ConnectionCheckUri"] = BaseUri + "generate_204",
                ["MelviRio:Api:BaseUri"] = BaseUri,
            };
            // A given setting replaces the default with the same key; others are added.
            foreach (var setting in settings ?? new Dictionary<string, string>())
            {
                values[setting.Key] = setting.Value;
            }

            var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
            return Program.CreateHostBuilder(Array.Empty<string>())
                .ConfigureContainer<ContainerBuilder>(builder =>
                {
                    // Registered after the host's own registrations, so under Autofac's
                    // last-registration-wins rule this configuration is the one resolved;
                    // configure runs after it and can override registrations in turn.
                    builder.RegisterInstance<IConfiguration>(configuration);
                    configure?.Invoke(builder);
                })
                .Build();
        }

        /// <summary>
        /// Runs the service's worker once, from its start to its end, and gives the last status posted.
        /// </summary>
        public async Task<AgentEzdStatus> RunWorkerAsync(IHost host)
        {
            var worker = host.Services.GetServices<IHostedService>().OfType<Worker>().Single();
            await worker.StartAsync(CancellationToken.None);
            // ExecuteTask completes when the worker's ExecuteAsync returns, so this waits for one
            // full run; the host itself is neither started nor stopped here.
            await worker.ExecuteTask;
            return Posted;
        }

        public async ValueTask DisposeAsync()
        {
            await standIn.StopAsync();
            await standIn.DisposeAsync();
            // The environment variables still name this folder afterwards, until the next
            // Deployment sets them anew.
            Directory.Delete(Work, true);
        }

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries to the folder holding the solution file; if no
            // folder on the way has it, Parent turns null and the next check throws.
            while (!File.Exists(Path.Combine(folder.FullName, "TelsaVik.MelviRio.slnx")))
            {
                folder = folder.Parent;
            }

            return folder.FullName;
        }
    }
}
