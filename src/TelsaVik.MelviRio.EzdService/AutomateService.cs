/*
 * Drives an Automate server over its REST API for this computer: it signs in with the RmmInfo
 * credentials of the current instruction set, downloads and silently installs the agent for the
 * deployment's location, waits for the server to list the computer, moves it to that location, and
 * runs scripts on it. Every public method signs in afresh and disposes its own HttpClient. The
 * computer is found by the name Hardware reports, so moving it or running a script throws until
 * the server lists it, which UpdateUserSecPermissionsAndWait waits for. Progress is recorded
 * through the status manager.
 */
namespace TelsaVik.MelviRio.EzdService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using CliWrap;
    using Cogito.Autofac;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using Newtonsoft.Json;
    using TelsaVik.MelviRio.EzdService.AutomateApi;
    using TelsaVik.MelviRio.EzdService.AutomateApi.Models;
    using TelsaVik.MelviRio.EzdService.ToolshedApi;
    using TelsaVik.MelviRio.Shared.Enums;
    using TelsaVik.MelviRio.Shared.Models;

    /// <summary>
    /// Enrols the computer in the Automate server that the instruction set's RmmInfo names, and
    /// runs Automate scripts on it.
    /// </summary>
    [RegisterAs(typeof(AutomateService))]
    internal class AutomateService
    {
        /// <summary>
        /// Saved under the cache folder, so a later download overwrites the earlier file.
        /// </summary>
        private const string AgentInstallerFileName = "AutomateAgent.msi";
        private const int MsiInstallerType = 1;
        /// <summary>
        /// ComputerEntityType and LocationTargetType are the EntityType and TargetType values of
        /// the move request, as MsiInstallerType is the InstallerType of the token request.
        /// </summary>
        private const int ComputerEntityType = 1;
        private const int LocationTargetType = 2;
        /// <summary>
        /// Caps the lookups in UpdateUserSecPermissionsAndWait; with its 5 second pause this means
        /// 60 lookups and 59 waits, about 295 seconds.
        /// </summary>
        private const int MaxComputerChecks = 60;

        private readonly EzdStatusManager statusManager;
        private readonly EzdInstructionManager instructionManager;
        private readonly DeploymentApiClient api;
        private readonly AgentToken token;
        private readonly Hardware hw;
        private readonly IOptions<AgentOptions> options;
        private readonly ILogger logger;

        public AutomateService(EzdStatusManager statusManager, EzdInstructionManager instructionManager, DeploymentApiClient api, AgentToken token, Hardware hw, IOptions<AgentOptions> options, ILogger<AutomateService> logger)
        {
            this.statusManager = statusManager ?? throw new ArgumentNullException(nameof(statusManager));
            this.instructionManager = instructionManager ?? throw new ArgumentNullException(nameof(instructionManager));
            this.api = api ?? throw new ArgumentNullException(nameof(api));
            this.token = token ?? throw new ArgumentNullException(nameof(token));
            this.hw = hw ?? throw new ArgumentNullException(nameof(hw));
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Downloads an agent installer for the deployment's location and installs it silently,
        /// unless the status says the agent is installed already.
        /// </summary>
        public async Task DownloadAndInstallRmmAgentAsync()
        {
            // The flag is only set after msiexec exits 0, so a failed install is retried in full,
            // download included, on the next call.
            var status = statusManager.Status;
            if (status.RmmAgentInstalled)
            {
                logger.LogInformation("Automate agent already installed.");
                return;
            }

            using var http = await SignInAsync();
            var locationId = await api.GetDeploymentLocationId(token.DeploymentId, CancellationToken.None);
            // The location id decides which location's installer the server issues a token for.
            using var tokenResponse = await http.PostAsync("cwa/api/v1/RemoteAgent/Installers", Json(new InstallerTokenRequest { LocationID = locationId, InstallerType = MsiInstallerType }));
            tokenResponse.EnsureSuccessStatusCode();
            // The body is a JSON string, so deserializing it removes the quotes and escapes before
            // it is URL-escaped into the query.
            var installerToken = JsonConvert.DeserializeObject<string>(await tokenResponse.Content.ReadAsStringAsync());

            var installerPath = Path.Combine(options.Value.CachePath, AgentInstallerFileName);
            using var download = await http.GetAsync("LabTech/Deployment.aspx?InstallerToken=" + Uri.EscapeDataString(installerToken));
            download.EnsureSuccessStatusCode();
            await File.WriteAllBytesAsync(installerPath, await download.Content.ReadAsByteArrayAsync());
            status.RmmAgentDownloaded = true;
            // Saved before installing, so the status shows a download even if the install then
            // fails.
            statusManager.Save(status, true);
            logger.LogInformation("Automate agent installer for location {LocationId} downloaded to {InstallerPath}", locationId, installerPath);

            var logPath = Path.Combine(options.Value.InstallLogsPath, "AutomateAgent.log");
            // /i installs the package, /qn hides all UI, /norestart suppresses a reboot and /l*v
            // writes a verbose log; validation is off so that the exit code is checked below
            // instead of CliWrap throwing.
            var result = await Cli.Wrap("msiexec.exe")
                .WithArguments(new[] { "/i", installerPath, "/qn", "/norestart", "/l*v", logPath })
                .WithValidation(CommandResultValidation.None)
                .ExecuteAsync();
            // Any non-zero exit code throws here, leaving RmmAgentInstalled false.
            if (result.ExitCode != 0)
            {
                throw new Exception($"Automate agent install failed with exit code {result.ExitCode}.");
            }

            status.RmmAgentInstalled = true;
            statusManager.Save(status, true);
            logger.LogInformation("Automate agent installed.");
        }

        /// <summary>
        /// Has the server refresh its user security permissions, then waits until it lists this
        /// computer.
        /// </summary>
        public async Task UpdateUserSecPermissionsAndWait()
        {
            using var http = await SignInAsync();
            // No body is sent; the server is only asked to refresh permissions before the lookups
            // below.
            using var response = await http.PostAsync("cwa/api/v1/Users/UpdateSecurityPermissions", null);
            response.EnsureSuccessStatusCode();

            // Each pass looks the computer up once, and the loop ends as soon as a lookup returns
            // an id; if the server lists it on the third lookup, there are two 5 second waits.
            for (var check = 1; await FindComputerIdAsync(http) is null; check++)
            {
                // check counts the lookups made so far, so the 60th failed lookup throws instead
                // of waiting again.
                if (check >= MaxComputerChecks)
                {
                    throw new Exception($"Automate does not list computer {hw.GetComputerName()}.");
                }

                logger.LogInformation("Waiting for Automate to list computer {ComputerName}", hw.GetComputerName());
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// Moves this computer to the deployment's location.
        /// </summary>
        public async Task UpdateAutomateLocationAsync()
        {
            using var http = await SignInAsync();
            // Throws if the server does not list the computer yet.
            var computerId = await GetComputerIdAsync(http);
            var locationId = await api.GetDeploymentLocationId(token.DeploymentId, CancellationToken.None);
            // Moves a single computer, by id, to a location target.
            var move = new MoveComputerContent
            {
                EntityType = ComputerEntityType,
                EntityIds = new List<int> { computerId },
                TargetType = LocationTargetType,
                TargetId = locationId,
            };
            using var response = await http.PostAsync("cwa/api/v1/Computers/Move", Json(move));
            response.EnsureSuccessStatusCode();
            logger.LogInformation("Automate computer {ComputerId} moved to location {LocationId}", computerId, locationId);
        }

        /// <summary>
        /// Runs the Automate script whose id the item's Script holds on this computer; a refusal
        /// marks the step Error with the server's message.
        /// </summary>
        public async Task ExecuteRmmItem(ConfigProfileItemApiModel item)
        {
            // Marked InProgress before signing in, so a sign-in or lookup exception leaves the
            // step InProgress.
            statusManager.UpdateItemStatus(item, ExecutionStatus.InProgress);

            using var http = await SignInAsync();
            var computerId = await GetComputerIdAsync(http);
            // item.Script must hold the script's integer id; int.Parse throws FormatException
            // otherwise.
            using var response = await http.PostAsync($"cwa/api/v1/Computers/{computerId}/Scripts", Json(new RestScript { Id = int.Parse(item.Script), Name = item.Name }));
            if (!response.IsSuccessStatusCode)
            {
                var status = statusManager.Status;
                // The step is matched by the item's Guid as a string, and First throws if no step
                // has it; the server's response body becomes the step's only error.
                status.Steps.First(s => s.Id == item.Id.ToString()).Errors = new List<string> { await response.Content.ReadAsStringAsync() };
                statusManager.Save(status);
            }

            // Completed reflects only that the server accepted the request; nothing here waits for
            // the script to finish.
            statusManager.UpdateItemStatus(item, response.IsSuccessStatusCode ? ExecutionStatus.Completed : ExecutionStatus.Error);
        }

        private async Task<HttpClient> SignInAsync()
        {
            // The instruction set is read on every sign-in, so a changed server or credentials
            // take effect on the next call.
            var rmmInfo = (await instructionManager.GetAsync()).RmmInfo;
            var http = new HttpClient { BaseAddress = new Uri(rmmInfo.ServerUri) };
            // Credentials go as a JSON object with UserName and Password properties.
            using var response = await http.PostAsync("cwa/api/v1/apitoken", Json(new { rmmInfo.UserName, rmmInfo.Password }));
            if (!response.IsSuccessStatusCode)
            {
                // Disposed here because the caller never receives the client on failure; on
                // success the caller owns and disposes it.
                http.Dispose();
                throw new Exception($"Automate sign-in to {rmmInfo.ServerUri} as {rmmInfo.UserName} failed with {response.StatusCode}.");
            }

            var apiToken = JsonConvert.DeserializeObject<ApiTokenResponse>(await response.Content.ReadAsStringAsync());
            // Every later request on this client carries the token in an Authorization header of
            // the server's token type.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(apiToken.TokenType, apiToken.AccessToken);
            return http;
        }

        private async Task<int?> FindComputerIdAsync(HttpClient http)
        {
            // The name is put in single quotes in the server's condition syntax and the whole
            // condition is URL-escaped.
            var condition = Uri.EscapeDataString($"ComputerName = '{hw.GetComputerName()}'");
            var computers = JsonConvert.DeserializeObject<List<RestComputer>>(await http.GetStringAsync("cwa/api/v1/Computers?condition=" + condition));
            // Takes the first match's Id; an empty list gives null, which callers read as not
            // listed.
            return computers.FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Same lookup, but a missing computer becomes an exception instead of null.
        /// </summary>
        private async Task<int> GetComputerIdAsync(HttpClient http) =>
            await FindComputerIdAsync(http) ?? throw new Exception($"Automate does not list computer {hw.GetComputerName()}.");

        /// <summary>
        /// Serializes with Json.NET into a UTF-8 application/json body.
        /// </summary>
        private static StringContent Json(object value) => new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
    }
}
