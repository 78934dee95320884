using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using TelsaVik.MelviRio.EzdService;
using TelsaVik.MelviRio.Shared.Enums;
using Xunit;

namespace TelsaVik.MelviRio.Tests
{
    public class AutomateServiceTests
    {
        [Fact]
        public async Task Automate_InstallsTheAgent_MovesTheComputer_AndRunsTheScript()
        {
            await using var deployment = await Deployment.StartAsync();
            // "101" becomes script id 101 through int.Parse in ExecuteRmmItem.
            var script = Deployment.Step("Automate script", "RmmScript", "101");
            deployment.Instruct(script);
            var services = deployment.Host().Services;
            // A status must exist before the service runs, because DownloadAndInstallRmmAgentAsync
            // reads statusManager.Status first.
            services.GetRequiredService<EzdStatusManager>().Save(new AgentEzdStatus { DeploymentId = deployment.DeploymentId });
            var automate = services.GetRequiredService<AutomateService>();

            await automate.DownloadAndInstallRmmAgentAsync();
            await automate.UpdateUserSecPermissionsAndWait();
            await automate.UpdateAutomateLocationAsync();
            await automate.ExecuteRmmItem(script);

            var status = deployment.Posted;
            Assert.True(status.RmmAgentDownloaded);
            Assert.True(status.RmmAgentInstalled);
            Assert.Equal(ExecutionStatus.Completed, Assert.Single(status.Steps).ExecutionStatus);
            Assert.Contains($"msiexec.exe /i {deployment.In("cache", "AutomateAgent.msi")} /qn", File.ReadAllText(deployment.In("windows.log")));
            var automateLog = File.ReadAllText(deployment.In("api", "automate.log"));
            // The computer id 1 is the one the stub lists, and 42 is the location id this
            // deployment is expected to answer with.
            Assert.Contains("computers 1 (entity type 1) moved to 42", automateLog);
            Assert.Contains("script 101 (Automate script) run on computer 1", automateLog);
        }

        [Fact]
        public async Task WrongPassword_FailsTheSignIn()
        {
            await using var deployment = await Deployment.StartAsync();
            var instructions = deployment.Instruct();
            // The test instructions are fetched, changed and set again, so only the password
            // differs.
            instructions.RmmInfo.Password = "wrong";
            deployment.Instruct(instructions);
            var services = deployment.Host().Services;
            services.GetRequiredService<EzdStatusManager>().Save(new AgentEzdStatus { DeploymentId = deployment.DeploymentId });

            var failure = await Assert.ThrowsAsync<Exception>(() => services.GetRequiredService<AutomateService>().DownloadAndInstallRmmAgentAsync());

            Assert.Contains("Automate sign-in", failure.Message);
            // Sign-in comes before the download, so a refused sign-in leaves no installer in the
            // cache.
            Assert.False(File.Exists(deployment.In("cache", "AutomateAgent.msi")));
        }
    }
}
