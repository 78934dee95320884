/*
 * Runs the agent's Worker over profile steps served by the Deployment test harness, then checks
 * what it reports and what it leaves behind. The first test mixes script, installer, Chocolatey
 * and unknown steps. It then compares each step's status, the totals, the files written and the
 * commands recorded in windows.log. The other tests cover WhatIf, the abort after too many errors,
 * skipping finished steps on a restart and reading Chocolatey's install log. Each test starts its
 * own harness and disposes of it at the end.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using TelsaVik.MelviRio.EzdService;
using TelsaVik.MelviRio.Shared.Enums;
using TelsaVik.MelviRio.Shared.Models;
using Xunit;

namespace TelsaVik.MelviRio.Tests
{
    public class ProfileStepTests
    {
        [Fact]
        public async Task EachStepKind_RunsThroughTheWorker_AndItsOutcomeIsSentHome()
        {
            // These two arguments form a FileCredentials setting for SampleAgent.msi, whose value
            // matches the user name and password the Msi step sends below.
            await using var deployment = await Deployment.StartAsync("--FileCredentials:SampleAgent.msi", "installer:installer-secret");
            // An empty feed entry is enough for the 7zip step to succeed, while no-such-package
            // has no entry and is expected to fail.
            File.WriteAllText(deployment.In("feed", "7zip"), string.Empty);
            // The download URL uses only the bare file name with spaces removed, so "Sample
            // Setup.exe" and "../SampleSetup.exe" both fetch files/SampleSetup.exe while FileName
            // keeps the name as given. With no authorization, the type is null and
            // DownloadAuthorization holds the JSON text null.
            string Installer(string fileName, string installerType, string arguments, object authorization = null) => JsonConvert.SerializeObject(new CustomInstallerApiModel
            {
                Name = fileName, FileName = fileName, DownloadUrl = deployment.BaseUri + "files/" + Path.GetFileName(fileName).Replace(" ", string.Empty), InstallerType = installerType,
                InstallerArguments = arguments, Timeout = 5, DownloadAuthorizationType = authorization == null ? null : "Basic",
                DownloadAuthorization = JsonConvert.SerializeObject(authorization),
            });
            // The order here matches the expected statuses in the assertion below, one entry per
            // step.
            var steps = new[]
            {
                Deployment.Step("Write file", "PowershellScript", Deployment.Base64("Set-Content -Path (Join-Path $env:EZD_WORK 'hello.txt') -Value 'hello'")),
                Deployment.Step("Fail", "PowershellScript", Deployment.Base64("Write-Error 'failed on purpose'\nexit 1")),
                // Saved under a name with a space, which cmd must not split.
                Deployment.Step("Exe", "CustomInstaller", Installer("Sample Setup.exe", "EXE", "/S")),
                Deployment.Step("Msi", "CustomInstaller", Installer("SampleAgent.msi", "MSI", "/i {MsiFilePath} /qn /l*v {LogFilePath}",
                    new CustomInstallerBasicAuthentication { Username = "installer", Password = "installer-secret" })),
                Deployment.Step("Escape", "CustomInstaller", Installer("../SampleSetup.exe", "EXE", "/S")),
                Deployment.Step("Choco", "ChocoScript", "7zip"),
                Deployment.Step("Choco missing", "ChocoScript", "no-such-package"),
                Deployment.Step("Unknown", "Unknown", string.Empty),
            };
            deployment.Instruct(steps);

            // Runs the worker in this host and returns the final reported status.
            var status = await deployment.RunWorkerAsync(deployment.Host());

            // Each step's status is found by its Id. The Escape step must fail because its file
            // name points outside the cache folder, and the last two Failed entries are the
            // missing package and the unknown step kind.
            Assert.Equal(
                new[] { ExecutionStatus.Completed, ExecutionStatus.Error, ExecutionStatus.Completed, ExecutionStatus.Completed, ExecutionStatus.Failed,
                    ExecutionStatus.Completed, ExecutionStatus.Failed, ExecutionStatus.Failed },
                steps.Select(step => status.Steps.Single(s => s.Id == step.Id.ToString()).ExecutionStatus));
            // The script's Write-Error text reaches the step's error list.
            Assert.Contains("failed on purpose", status.Steps[1].Errors.Single());
            Assert.Equal(3, status.NumberOfErrors);
            // Errors without an abort leave the run as CompletedWithErrors, and no update step
            // ran, so updates are reported as Skipped.
            Assert.Equal(ExecutionStatus.CompletedWithErrors.ToString(), status.CurrentStatus);
            Assert.Equal(WindowsUpdateStatus.Skipped.ToString(), status.WindowsUpdatesStatus);
            // The script wrote into EZD_WORK, which is the deployment folder here. Trim drops the
            // line break that Set-Content adds.
            Assert.Equal("hello", File.ReadAllText(deployment.In("hello.txt")).Trim());
            // Nothing from the Escape step lands one level above the cache.
            Assert.False(File.Exists(deployment.In("SampleSetup.exe")));
            var windows = File.ReadAllText(deployment.In("windows.log"));
            // The installer runs from the cache under its saved name, space included.
            Assert.Contains($"cmd.exe /c {deployment.In("cache", "Sample Setup.exe")} /S", windows);
            // {MsiFilePath} in the arguments is replaced with the cached MSI's path.
            Assert.Contains($"msiexec.exe /i {deployment.In("cache", "SampleAgent.msi")} /qn", windows);
            // The run ends with a forced, immediate restart.
            Assert.Contains("shutdown.exe -f -r -t 0", windows);
        }

        [Fact]
        public async Task CustomInstaller_UnderWhatIf_IsNeitherDownloadedNorRun()
        {
            await using var deployment = await Deployment.StartAsync();
            var installer = Deployment.Step("Exe", "CustomInstaller", JsonConvert.SerializeObject(new CustomInstallerApiModel
            {
                Name = "Exe", FileName = "SampleSetup.exe", DownloadUrl = deployment.BaseUri + "files/SampleSetup.exe", InstallerType = "EXE", InstallerArguments = "/S", Timeout = 5,
            }));
            // Six unknown steps then abort the run, before the final power-off's pause under WhatIf.
            deployment.Instruct(Enumerable.Range(1, 6).Select(i => Deployment.Step($"Unknown {i}", "Unknown", string.Empty)).Prepend(installer).ToArray());
            // WhatIf is switched on through configuration for this host only.
            var host = deployment.Host(new Dictionary<string, string> { ["MelviRio:EzDeploy:Agent:WhatIf"] = "true" });

            // The worker is started directly and its ExecuteTask awaited, so the test waits for
            // the run to end without starting the whole host.
            var worker = host.Services.GetServices<IHostedService>().OfType<Worker>().Single();
            await worker.StartAsync(CancellationToken.None);
            await worker.ExecuteTask;

            // Under WhatIf the installer step is recorded as started but never finished.
            Assert.Equal(ExecutionStatus.InProgress, host.Services.GetRequiredService<EzdStatusManager>().Status.Steps.Single(s => s.Id == installer.Id.ToString()).ExecutionStatus);
            // Neither the download into the cache nor a cmd.exe call happens.
            Assert.False(File.Exists(deployment.In("cache", "SampleSetup.exe")));
            Assert.DoesNotContain("cmd.exe", File.ReadAllText(deployment.In("windows.log")));
        }

        [Fact]
        public async Task MoreThanFiveErrors_AbortTheRun()
        {
            await using var deployment = await Deployment.StartAsync();
            // Seven unknown steps, each of which counts as one error.
            deployment.Instruct(Enumerable.Range(1, 7).Select(i => Deployment.Step($"Unknown {i}", "Unknown", string.Empty)).ToArray());

            var status = await deployment.RunWorkerAsync(deployment.Host());

            Assert.Equal(ExecutionStatus.Aborted.ToString(), status.CurrentStatus);
            // The run stops at the sixth error, so the seventh step never gets a status.
            Assert.Equal(6, status.NumberOfErrors);
            Assert.Equal(6, status.Steps.Count);
        }

        [Fact]
        public async Task FinishedSteps_AreSkippedOnRestart()
        {
            await using var deployment = await Deployment.StartAsync();
            // Only the status manager is needed here; the worker never runs.
            var statusManager = deployment.Host().Services.GetRequiredService<EzdStatusManager>();
            // One step per status, named after that status, so the result can be checked by name.
            var steps = new[] { ExecutionStatus.Completed, ExecutionStatus.Error, ExecutionStatus.NotExecuted, ExecutionStatus.TestPassed, ExecutionStatus.Failed, ExecutionStatus.InProgress }
                .Select(s => new { Item = Deployment.Step(s.ToString(), "PowershellScript", string.Empty), Status = s }).ToList();
            var notRun = Deployment.Step("Not run", "PowershellScript", string.Empty);
            statusManager.Save(new AgentEzdStatus { Steps = steps.Select(s => new ProfileItemStatus { Id = s.Item.Id.ToString(), ExecutionStatus = s.Status }).ToList() });

            // The extra step has no saved status at all.
            var remaining = statusManager.RemoveFinishedSteps(steps.Select(s => s.Item).Append(notRun).ToList());

            // Failed, InProgress and never-recorded steps are kept for another try, while
            // Completed, Error, NotExecuted and TestPassed steps are dropped.
            Assert.Equal(new[] { "Failed", "InProgress", "Not run" }, remaining.Select(i => i.Name));
        }

        [Fact]
        public async Task ChocolateyLog_DecidesTheStepsOutcome()
        {
            await using var deployment = await Deployment.StartAsync();
            var worker = deployment.Host().Services.GetServices<IHostedService>().OfType<Worker>().Single();
            var item = Deployment.Step("Choco", "ChocoScript", "somepackage");

            // Without a log file the step counts as failed.
            Assert.Equal(ExecutionStatus.Failed, worker.GetChocoStatus(item));
            // The log is named after the package and sits in installlogs. A count showing every
            // package installed means success.
            File.WriteAllText(deployment.In("installlogs", "somepackage.log"), "Chocolatey installed 1/1 packages.");
            Assert.Equal(ExecutionStatus.Completed, worker.GetChocoStatus(item));
            // Zero of one installed means failure, even though the log exists.
            File.WriteAllText(deployment.In("installlogs", "somepackage.log"), "Chocolatey installed 0/1 packages. 1 packages failed.");
            Assert.Equal(ExecutionStatus.Failed, worker.GetChocoStatus(item));
        }
    }
}
