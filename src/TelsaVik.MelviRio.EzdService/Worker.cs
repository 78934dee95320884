/*
 * Drives an unattended Windows machine deployment as a hosted background service that is entered
 * again after each reboot. ExecuteAsync waits for network access and loads the deployment's
 * instruction set. It then works through stages in order: first-start setup, a computer rename, an
 * optional RMM agent install, the profile's custom installer, Chocolatey and PowerShell steps, a
 * Windows Update cycle, and a final cleanup and shutdown. Progress, error counts and per-step
 * outcomes live in the status held by EzdStatusManager; each stage reads and saves it, so a later
 * start can skip what is already done. Many stages end by forcing a reboot and returning, and the
 * WhatIf option turns many external actions into log lines.
 */
using Cogito.Autofac;
using CliWrap;
using WUApiLib;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Serilog.Context;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TelsaVik.MelviRio.EzdService.ToolshedApi;
using TelsaVik.MelviRio.EzdService.AutomateApi;
using TelsaVik.MelviRio.Shared.Enums;
using TelsaVik.MelviRio.Shared.Models;
using Microsoft.Extensions.Logging;

namespace TelsaVik.MelviRio.EzdService
{
    /// <summary>
    /// Registered with Autofac as an IHostedService, so the generic host starts it and calls
    /// ExecuteAsync once per process start. Because the machine is rebooted between stages, each
    /// start enters ExecuteAsync again and continues from the saved status.
    /// </summary>
    [RegisterAs(typeof(IHostedService))]
    internal class Worker : BackgroundService
    {
        /// <summary>
        /// Caps two loops. ConnectionCheck polls up to this many times, 5 s apart, so about five
        /// minutes. WaitForTiWorker polls up to this many times, 60 s apart, so about an hour.
        /// </summary>
        private const int MAX_CONNECTION_ATTEMPTS = 60;
        private readonly DeploymentApiClient api;
        private readonly AgentToken token;
        private readonly EzdStatusManager statusManager;
        private readonly EzdInstructionManager instructionManager;
        private readonly WindowsUpdates updates;
        private readonly PowershellExecutor native;
        private readonly AutomateService automate;
        private readonly BuildNotificationManager buildNotificationManager;
        private readonly Hardware hw;
        private readonly IOptions<AgentOptions> options;
        private readonly IHostApplicationLifetime lifetime;
        private readonly ILogger<Worker> logger;
        /// <summary>
        /// Compared with ConfigProfileItemApiModel.Name to single out the Chocolatey bootstrap step
        /// and the rename step. Those two steps get extra status reporting, and the rename step
        /// also gets the rename-first handling in ExecuteAsync.
        /// </summary>
        private const string ChocoInstallCode = "Choco Install";
        private const string RenameComputerCode = "Rename Computer";

        /// <summary>
        /// Every dependency is required. A missing one makes construction throw
        /// ArgumentNullException, so the worker never starts.
        /// </summary>
        public Worker(IServiceProvider serviceProvider, DeploymentApiClient api, AgentToken token, EzdStatusManager statusManager, EzdInstructionManager instructionManager, WindowsUpdates updates, PowershellExecutor native, AutomateService automate, BuildNotificationManager buildNotificationManager, Hardware hw, IHostApplicationLifetime lifetime, IOptions<AgentOptions> options, ILogger<Worker> logger)
        {
            this.api = api ?? throw new ArgumentNullException(nameof(api));
            this.token = token ?? throw new ArgumentNullException(nameof(token));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.statusManager = statusManager ?? throw new ArgumentNullException(nameof(statusManager));
            this.instructionManager = instructionManager ?? throw new ArgumentNullException(nameof(instructionManager));
            this.updates = updates ?? throw new ArgumentNullException(nameof(updates));
            this.native = native ?? throw new ArgumentNullException(nameof(native));
            this.automate = automate ?? throw new ArgumentNullException(nameof(automate));
            this.buildNotificationManager = buildNotificationManager ?? throw new ArgumentNullException(nameof(buildNotificationManager));
            this.hw = hw ?? throw new ArgumentNullException(nameof(hw));
            this.lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
            this.options = options ?? throw new ArgumentNullException(nameof(options));

            logger.LogInformation($"Worker instantiated - status manager {statusManager.InstanceId}");
        }

        /// <summary>
        /// Blocks the calling thread while it polls ConnectionCheckUri. It returns true on the
        /// first reply that counts as connected and false once the attempts run out.
        /// </summary>
        private bool ConnectionCheck()
        {
            try
            {
                using var client = new HttpClient();

                // attempts is post-incremented inside the log call, so the first line logs 1 and
                // the loop runs exactly MAX_CONNECTION_ATTEMPTS times.
                var attempts = 1;
                while (attempts <= MAX_CONNECTION_ATTEMPTS)
                {
                    try
                    {
                        logger.LogInformation("Checking connectivity - attempt {ConnectionAttempts}", attempts++);

                        var result = client.GetAsync(options.Value.ConnectionCheckUri).ConfigureAwait(false).GetAwaiter().GetResult();

                        // Only 204 No Content counts as connected. A 200 or any other status code,
                        // like a thrown request error, falls through to the wait and another try.
                        if (result.StatusCode == System.Net.HttpStatusCode.NoContent)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // Supressed
                    }
                    // The wait also runs after the last failed attempt, so a total failure takes
                    // about 60 × 5 s plus request time before false is returned.
                    Thread.Sleep(5000);
                }
            }
            catch
            {
                // Only failures outside the retry loop reach here, such as creating the
                // HttpClient; errors from each attempt are swallowed inside the loop.
                throw new Exception("Unable to get internet connection");
            }

            return false;
        }

        /// <summary>
        /// Uses sc.exe to set failure actions and delayed-auto start for the Windows service, so a
        /// crash or a reboot brings the worker back to resume. Failures are logged and never stop
        /// the run.
        /// </summary>
        private async Task ConfigureServiceRecoverySettings(CancellationToken cancellationToken)
        {
            try
            {
                // Escaping is off, so the whole string reaches sc.exe as one raw argument line;
                // restart/60000 means restart after 60 000 ms. CliWrap's default validation throws
                // on a non-zero sc.exe exit code, which lands in the catch below.
                var cmd = Cli.Wrap("sc.exe").WithArguments(new[] { "failure EZDService actions=restart/60000/restart/60000/''/60000 reset=144000" }, false);
                await cmd.ExecuteAsync(cancellationToken);
                logger.LogInformation("EZDService auto recovery has been configured.");

                cmd = Cli.Wrap("sc.exe").WithArguments(new[] { "config EZDService start= delayed-auto" }, false);
                await cmd.ExecuteAsync(cancellationToken);
                logger.LogInformation("EZDService delayed start has been configured.");
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Unexpected error setting auto recovery options for EZDService");
            }
        }

        /// <summary>
        /// The run is a resumable state machine. Each start reads the saved status to decide which
        /// stage comes next, and a stage that needs a reboot saves first, calls SignalReboot and
        /// returns. The last stage marks the run finished, tidies up, shuts the machine down and
        /// stops the host.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Runs first on every start, so the recovery settings are applied again even when this
            // start resumes an earlier deployment.
            await ConfigureServiceRecoverySettings(cancellationToken);

            // With no 204 reply after about five minutes the run stops here, before any status is
            // read or written.
            if (!ConnectionCheck())
            {
                throw new Exception("No internet connection");
            }

            try
            {
                // if the existing state file doesn't match the token deployment id, that information is stale, remove it
                if (File.Exists(statusManager.statusFilePath) && token.DeploymentId != statusManager.Status.DeploymentId)
                {
                    // Deleting the file lets the ProfileName test below treat this start as the
                    // first one for the token's deployment.
                    logger.LogInformation("Found and removed existing DeploymentStatus.log.");
                    File.Delete(statusManager.statusFilePath);
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Removal of existing DeploymentStatus.log failed");
            }

            // Fetched on every start. The profile steps and RMM info come from instructionManager
            // each time, while progress comes from statusManager.
            var instructionSet = await instructionManager.GetAsync();

            if (instructionSet is null)
            {
                throw new Exception("Null reference obtaining instruction set.");
            }

            // Adds DeploymentStatusId to every log entry written through Serilog until this method
            // returns.
            using var deploymentStatusLogContext = LogContext.PushProperty("DeploymentStatusId", instructionSet.DeploymentStatusId);

            try
            {
                // An empty ProfileName marks the first start for this deployment, including a
                // start right after the stale file was deleted above. A resumed start skips the
                // whole setup block.
                if (string.IsNullOrEmpty(statusManager.Status?.ProfileName))
                {
                    // A status doesn't already exist - so start fresh and attempt to perform rename - create the file
                    logger.LogInformation("Creating status file...");

                    // The first status records the machine's current name in PreviousComputerName
                    // and sets the rename counter to 0; the rename block below reads both back.
                    var status = new AgentEzdStatus
                    {
                        RmmAgentDownloaded = false,
                        RmmAgentInstalled = false,
                        CurrentStatus = ExecutionStatus.InProgress.ToString(),
                        ProfileName = instructionSet.ConfigProfile.Name,
                        DeploymentId = token.DeploymentId,
                        Id = instructionSet.DeploymentStatusId,
                        TicketingRequired = instructionSet.TicketingRequired,
                        PerformCleanup = instructionSet.PerformCleanup,
                        LocalStartTime = DateTime.UtcNow,
                        PowerSettings = instructionSet.ConfigProfile.PowerSettings,
                        PowerOffWhenFinished = instructionSet.ConfigProfile.PowerOffWhenFinished,
                        EnableBuildNotification = instructionSet.ConfigProfile.EnableBuildNotification,
                        NoticeTitle = instructionSet.ConfigProfile.NoticeTitle,
                        NoticeMessage = instructionSet.ConfigProfile.NoticeMessage,
						PreviousComputerName = hw.GetComputerName(),
                        NumberOfRenameTries = 0
                    };

                    // When updates are off, the update fields keep their defaults, and the update
                    // stage later records them as Skipped.
                    if (instructionSet.ConfigProfile.InstallWindowsUpdates)
                    {
                        status.InstallWindowsUpdates = instructionSet.ConfigProfile.InstallWindowsUpdates;
                        status.WindowsUpdatesStatus = WindowsUpdateStatus.NeedToCheckForUpdates.ToString();
                        status.NumberOfUpdateChecks = 0;
                    }

                    // Saved before any side effects, so a reboot or crash during the setup below
                    // resumes as a continuing run instead of starting over.
                    statusManager.Save(status);

                    logger.LogInformation("Starting EzdService \n Ok - let's go");
                    logger.LogInformation("Disabling hibernate, disk timeout, monitor timeout and standby timeout.");

                    // The notice values are written only on the first start. At the very end they
                    // are cleared again through SetBuildNotificationValues(true, ...).
                    if (status.EnableBuildNotification)
                    {
                        if (options.Value.WhatIf)
                        {
                            logger.LogInformation("WhatIf: Set Build Notification values: Title: {noticeTitle}, Message: {noticeMessage}", status.NoticeTitle, status.NoticeMessage);
                        }
                        else
                        {
                            logger.LogInformation("Setting configured Build Notification values.");
                            SetBuildNotificationValues(false, status.NoticeTitle, status.NoticeMessage);
                        }
                    }
                    else
                    {
                        if (options.Value.WhatIf)
                        {
                            logger.LogInformation("WhatIf: Deleted Lost Mode registry values");
                        }
                        else
                        {
                            buildNotificationManager.DeleteLostModeRegistryValues();
                        }
                    }

                    // Uses a freshly built ConfigProfilePowerSettingModel rather than the
                    // profile's values. The profile's own PowerSettings are applied only at the
                    // end, through SetPowerSettingValues.
                    RunPowerSettingCommands(new ConfigProfilePowerSettingModel());
                }
                else
                {
                    logger.LogInformation("...continuing EzdService.");
                }

                if (instructionSet is null)
                {
                    throw new Exception("Instructions are null");
                }

                logger.LogInformation("Deployment Id {DeploymentId}", token.DeploymentId);
                logger.LogInformation("Deployment Status Id {DeploymentStatusId}", instructionSet.DeploymentStatusId);
                logger.LogInformation("Config Profile Name {ConfigProfileName}", instructionSet.ConfigProfile?.Name);
                logger.LogInformation("Config Profile Id {ConfigProfileId}", instructionSet.ConfigProfile?.Id);
                logger.LogInformation("Number of Profile Items {ConfigProfileItemsCount}", instructionSet.ConfigProfile?.ConfigProfileItems?.Count);

                // items holds only the steps still to run. The rename lookup below searches the
                // full ConfigProfileItems list instead, so the rename step is found even after it
                // has finished.
                var items = statusManager.RemoveFinishedSteps(instructionSet.ConfigProfile.ConfigProfileItems);

                if (!cancellationToken.IsCancellationRequested)
                {
                    // Any rename action
                    var renameStep = instructionSet.ConfigProfile?.ConfigProfileItems?.FirstOrDefault(x => x.Name == RenameComputerCode);

                    if (renameStep is not null)
                    {
                        logger.LogInformation("Naming rule {NamingRuleName} enabled.", instructionSet.ConfigProfile?.NamingRuleName);

                        // Check Rename
                        try
                        {
                            // The target name is parsed out of the step's own script. The two
                            // names are compared ignoring case, so names that differ only in
                            // letter case count as already renamed.
                            var currentName = hw.GetComputerName();
                            var expectedName = ExtractComputerNameFromRenameStep(renameStep);

                            var stat = statusManager.Status;

                            // Should we try again?
                            if (!string.Equals(currentName, expectedName, StringComparison.CurrentCultureIgnoreCase) && stat.NumberOfRenameTries++ < 3)
                            {
                                // NumberOfRenameTries is post-incremented only when the names
                                // differ, so counts 0, 1 and 2 each allow a rename and the fourth
                                // mismatching start skips it. The count is saved before the rename
                                // runs, so a crash during the rename still counts as a try.
                                statusManager.Save(stat);

                                // Do we need to try again?
                                logger.LogInformation("Rename required {currentName} -> {newname}, executing...", currentName, expectedName);
                                // ExecutePowershellItem marks the step InProgress, runs it and
                                // records its outcome before the status is sent.
                                ExecutePowershellItem(renameStep);
                                statusManager.SendStatus(); // Force the rename status to be sent

                                // Always reboot after a rename
                                SignalReboot("EzdService reboot after rename");
                                // Returning ends this start. The new name takes effect on the
                                // reboot, and the next start compares the names again.
                                return;
                            }
                        }
                        catch (Exception exception)
                        {
                            // A thrown error marks the rename Failed and adds to the shared error
                            // count, but the run carries on to the remaining steps.
                            statusManager.UpdateItemStatus(renameStep, ExecutionStatus.Failed);
                            var stat = statusManager.Status;
                            stat.NumberOfErrors++;
                            statusManager.Save(stat, true);
                            logger.LogError(exception, "Error on computer rename");
                        }
                    }
                    else
                    {
                        logger.LogInformation("No computer rename enabled for this configuration profile.");
                    }

                    // Second reboot for rename - now that it should have happened
                    if (renameStep is not null && items.FirstOrDefault(x => x.Id == renameStep.Id) is null)
                    {
                        // Once the rename step is finished it is absent from items, so every later
                        // start reads the live computer name again and saves it as
                        // NewComputerName.
                        var status = statusManager.Status;
                        status.NewComputerName = hw.GetComputerName();
                        statusManager.Save(status, true);

                        logger.LogInformation("Saved new name after reboot");
                    }
                }

                if (!cancellationToken.IsCancellationRequested)
                {
                    logger.LogInformation("Steps left to run: {StepsLeftToRun}", items.Count);

                    // Only Automate does any work. Kaseya is logged only, and any other
                    // integration name matches no case and is passed over silently.
                    if (instructionSet.RmmInfo is null)
                    {
                        logger.LogInformation("RMM not specified");
                    }
                    else
                    {
                        switch (instructionSet.RmmInfo.IntegrationName)
                        {
                            case "Kaseya":
                                logger.LogInformation("Kaseya Service not available");
                                break;

                            case "Automate":
                                logger.LogInformation("Automate instruction encountered. Initiating download and install of RMM agent.");
                                // These three calls run in this order on every start that gets
                                // this far, including starts resumed after a reboot requested by a
                                // step.
                                await automate.DownloadAndInstallRmmAgentAsync();
                                await automate.UpdateUserSecPermissionsAndWait();
                                await automate.UpdateAutomateLocationAsync();
                                logger.LogInformation("Automate Service set up");
                                statusManager.SendStatus();
                                break;
                        }
                    }

                    logger.LogInformation("Starting profile steps...");

                    // Each step's reboot or error outcome is handled inside the loop. A step that
                    // throws does not end the loop unless the error count passes five.
                    foreach (var item in items)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        try
                        {
                            logger.LogInformation("Step {CurrentName}", item.Name);
                            logger.LogInformation("Type {CurrentItemType}", item.ItemType);
                            logger.LogInformation("Id {CurrentId}", item.Id);

                            // Dispatches on ItemType. PowershellScript and NativeContentScript
                            // share one runner; NativeContentScript only adds the extra reporting
                            // inside it.
                            switch (item.ItemType)
                            {
                                case "CustomInstaller":
                                    ExecuteCustomInstallerItem(item);
                                    break;

                                case "ChocoScript":
                                    ExecuteChocoScriptItem(item);
                                    break;

                                case "PowershellScript":
                                case "NativeContentScript":
                                    ExecutePowershellItem(item);
                                    break;

                                case "RmmScript":
                                    // RmmScript items run only with the Automate integration. With
                                    // any other integration they do nothing here and their status
                                    // is not changed.
                                    if (instructionSet.RmmInfo?.IntegrationName == "Automate")
                                    {
                                        await automate.ExecuteRmmItem(item);
                                    }
                                    break;

                                default:
                                    // An unknown item type throws into the catch below, so it is
                                    // counted as an error and marked Failed.
                                    throw new NotImplementedException("Unknown/Unsupported Profile Item " + item.ItemType);
                            }

                            // Reboots only when the step returned without throwing. On the next
                            // start RemoveFinishedSteps builds the remaining list again.
                            if (item.RebootAfterSuccess)
                            {
                                SignalReboot("EzdService reboot after step specified");
                                return;
                            }
                        }
                        catch (Exception exception)
                        {
                            // NumberOfErrors lives in the saved status, so the count carries
                            // across reboots and includes errors counted elsewhere. Once the total
                            // passes five at this point, the throw reaches the outer catch, which
                            // marks the run Aborted.
                            var status = statusManager.Status;
                            status.NumberOfErrors++;
                            statusManager.Save(status);
                            logger.LogError(exception, "Error on step: {CurrentName} {CurrentId}", item.Name, item.Id);
                            statusManager.UpdateItemStatus(item, ExecutionStatus.Failed);

                            // Abort if to many errors
                            if (status.NumberOfErrors > 5)
                            {
                                throw new Exception("Too many errors", exception);
                            }
                        }
                    }
                }

                if (!cancellationToken.IsCancellationRequested)
                {
                    var status = statusManager.Status;
                    // Windows Update runs as a saved state machine: NeedToCheckForUpdates moves to
                    // CheckingForUpdates and forces a reboot. On later starts it searches,
                    // installs and reboots until Completed.
                    if (instructionSet.ConfigProfile.InstallWindowsUpdates &&
                        (status.WindowsUpdatesStatus == WindowsUpdateStatus.NeedToCheckForUpdates.ToString()
                        || status.WindowsUpdatesStatus == WindowsUpdateStatus.CheckingForUpdates.ToString()))
                    {
                        try
                        {
                            // Check for reboot
                            if (status.WindowsUpdatesStatus == WindowsUpdateStatus.NeedToCheckForUpdates.ToString())
                            {
                                // The first update pass only changes the state and reboots, so
                                // searching starts on a freshly booted machine; the next start
                                // goes straight to the search.
                                status.WindowsUpdatesStatus = WindowsUpdateStatus.CheckingForUpdates.ToString();
                                statusManager.Save(status, true);

                                SignalReboot("EzdService reboot before windows updates");
                                return;
                            }

                            var search = updates.SearchForUpdates();

                            // Work around WU API errors
                            if (search is not null && search.Warnings?.Count > 0)
                            {
                                foreach (IUpdateException warning in search.Warnings)
                                {
                                    logger.LogInformation("Windows Updates: Warning {message}", warning.Message);
                                }

                                // A search with warnings counts as one update check and reboots
                                // without downloading. After four such starts the loop below no
                                // longer runs.
                                status.NumberOfUpdateChecks++;
                                statusManager.Save(status);

                                WaitForTiWorker();
                                SignalReboot("EzdService found warnings in Windows updates search");
                                return;
                            }

                            // result stays orcInProgress unless an install happens, so on its own
                            // it never satisfies the completion test below.
                            var result = OperationResultCode.orcInProgress;

                            // Repeats while the last search succeeded, found at least one update,
                            // and fewer than four checks made no progress. A null search ends the
                            // loop at once.
                            while (search?.ResultCode == OperationResultCode.orcSucceeded && (search?.Updates?.Count > 0 && status.NumberOfUpdateChecks < 4))
                            {
                                var download = updates.DownloadUpdates();
                                // A download that succeeds with errors reboots without changing
                                // the check counter, so it can happen again on later starts.
                                if (download.ResultCode == OperationResultCode.orcSucceededWithErrors)
                                {
                                    WaitForTiWorker();
                                    SignalReboot("EzdService reboot - download errors");
                                    return;
                                }

                                if (download.ResultCode == OperationResultCode.orcSucceeded)
                                {
                                    // Only the first update in the search result is passed to
                                    // InstallUpdate; the rest are picked up by later searches.
                                    result = updates.InstallUpdate(search?.Updates[0]);

                                    // WUApiLib's SystemInformation reports whether Windows needs a
                                    // restart, which decides between rebooting now and searching
                                    // again within this same start.
                                    SystemInformation systemInformation = new();
                                    if (systemInformation.RebootRequired)
                                    {
                                        status = statusManager.Status;

                                        status.WindowsUpdatesResult = result;
                                        // The counter grows only when a search finds as many
                                        // updates as the last one, meaning no progress. For
                                        // example, 5 found and then 5 again adds one; 5 and then 3
                                        // leaves it unchanged and stores 3.
                                        status.NumberOfUpdateChecks = status.NumberOfUpdatesFound == search?.Updates?.Count ? status.NumberOfUpdateChecks + 1 : status.NumberOfUpdateChecks;
                                        status.NumberOfUpdatesFound = search?.Updates?.Count ?? 0;

                                        statusManager.Save(status);

                                        WaitForTiWorker();
                                        SignalReboot("EzdService rebooting after Windows updates applied");
                                        return;
                                    }
                                }
                                else
                                {
                                    logger.LogInformation("Download returned with {result}", download.ResultCode);
                                }

                                search = updates.SearchForUpdates();

                                status = statusManager.Status;

                                status.WindowsUpdatesResult = result;
                                status.NumberOfUpdateChecks = status.NumberOfUpdatesFound == search?.Updates?.Count ? status.NumberOfUpdateChecks + 1 : status.NumberOfUpdateChecks;
                                status.NumberOfUpdatesFound = search?.Updates?.Count ?? 0;

                                statusManager.Save(status);
                            }

                            // Completion needs a successful install, four checks without progress,
                            // or a search that finds zero updates. A null search meets none of
                            // these, so the state stays CheckingForUpdates and the finishing block
                            // below is skipped on this start.
                            status = statusManager.Status;
                            if (result == OperationResultCode.orcSucceeded || status.NumberOfUpdateChecks >= 4 || search?.Updates?.Count == 0)
                            {
                                status.WindowsUpdatesStatus = WindowsUpdateStatus.Completed.ToString();
                                statusManager.Save(status, true);
                            }
                        }
                        catch (Exception exception)
                        {
                            // Errors in the update stage are only logged. The state stays as it
                            // was, which holds back the finishing block on this start.
                            logger.LogError(exception, "Unexpected exception executing windows updates.");
                        }
                    }
                    else
                    {
                        // When updates are not requested, or the status is in neither checking
                        // state, the status is written as Skipped here.
                        status.WindowsUpdatesStatus = WindowsUpdateStatus.Skipped.ToString();
                        statusManager.Save(status, true);
                    }

                    status = statusManager.Status;
                    // The deployment finishes only once updates are Completed or Skipped.
                    // Otherwise this start ends after the cancellation log line below.
                    if (status.WindowsUpdatesStatus == WindowsUpdateStatus.Completed.ToString() || status.WindowsUpdatesStatus == WindowsUpdateStatus.Skipped.ToString())
                    {
                        // Waits for servicing work to end before the final shutdown, as is done
                        // before the reboots in the update stage.
                        WaitForTiWorker();
                        SetPowerSettingValues();

                        status = statusManager.Status;

                        var powerOffWhenFinished = instructionSet.ConfigProfile.PowerOffWhenFinished;
                        status.ProfileSettings.Add(new ConfigProfileSetting()
                        {
                            Id = Guid.NewGuid(),
                            Name = "Power Off When Finished",
                            Value = $"{powerOffWhenFinished}"
                        });

                        // Completed needs zero counted errors and every recorded step Completed. A
                        // single Skipped or Failed step, or any counted error, gives
                        // CompletedWithErrors.
                        status.CurrentStatus = status.NumberOfErrors <= 0 && !status.Steps.Any(s => s.ExecutionStatus != ExecutionStatus.Completed) ? ExecutionStatus.Completed.ToString() : ExecutionStatus.CompletedWithErrors.ToString();
                        status.LocalEndTime = DateTime.UtcNow;

                        statusManager.Save(status, true);

                        logger.LogInformation($"Power Off When Finished: {powerOffWhenFinished}");
                        logger.LogInformation("Completed profile {ConfigProfileName} ", instructionSet.ConfigProfile.Name);

                        if (options.Value.WhatIf)
                        {
                            logger.LogInformation("WhatIf: Clear Build Notification values: Title: {noticeTitle}, Message: {noticeMessage}", status.NoticeTitle, status.NoticeMessage);
                        }
                        else
                        {
                            logger.LogInformation("Resetting Build Notification values");
                            SetBuildNotificationValues(true, status.NoticeTitle, status.NoticeMessage);
                        }
                        // ShutItAllDown issues the final shutdown and deletes the service. The log
                        // is flushed before the host is told to stop, so the closing entries are
                        // written out.
                        ShutItAllDown(powerOffWhenFinished, instructionSet.ConfigProfile.KeepChocolateyInstalled);
                        Serilog.Log.CloseAndFlush();
                        lifetime.StopApplication();
                    }
                }

                logger.LogInformation("Cancellation requested {IsCancellationRequested}", cancellationToken.IsCancellationRequested);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Unhandled exception occurred stopping EZD Service.");
                
                // Any error that escapes, including the abort after too many errors, marks the run
                // Aborted. instructionSet is never null here, because the null case threw before
                // this try.
                var status = statusManager.Status;
                status.CurrentStatus = ExecutionStatus.Aborted.ToString();
                status.LocalEndTime = DateTime.UtcNow;
                status.ProfileName = instructionSet.ConfigProfile.Name;

                statusManager.Save(status, true);
            }
        }
        /// <summary>
        /// Runs the optional completion command, removes Chocolatey unless the profile keeps it,
        /// then starts the final shutdown and the service deletion. Errors are logged and not
        /// rethrown.
        /// </summary>
        private void ShutItAllDown(bool powerOffWhenFinished, bool keepChocolateyInstalled)
        {
            try
            {
                // Execute Optional Clean Up command
                foreach (var command in new[] { options.Value.ExecuteOnComplete })
                {
                    try
                    {
                        // The one-element array means at most one command. A null or blank
                        // ExecuteOnComplete is skipped.
                        if (!string.IsNullOrWhiteSpace(command))
                        {
                            // Goes through cmd.exe /c so the configured text can use shell syntax;
                            // escaping is off, so cmd receives the text unchanged.
                            var cli = Cli.Wrap("cmd.exe")
                                .WithArguments(new[] { "/c", command }, false);

                            if (options.Value.WhatIf)
                            {
                                logger.LogInformation("WhatIf: {Command}", cli);
                            }
                            else
                            {
                                // Execute and wait - so that the agent still get cleaned up if something goes wrong.
                                cli.ExecuteAsync().GetAwaiter().GetResult();
                                logger.LogInformation("Cleaned EZD Service");
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        logger.LogError(exception, "Exception executing completion command: {Command}", command);
                    }
                }

                // Deletes the Chocolatey folder recursively unless the profile keeps it. If the
                // folder is missing, nothing is deleted.
                if (!keepChocolateyInstalled)
                {
                    if (Directory.Exists("C:\\ProgramData\\chocolatey"))
                    {
                        Directory.Delete("C:\\ProgramData\\chocolatey", true);
                    }
                    logger.LogInformation("Cleaned Chocolatey");
                }
                else
                {
                    logger.LogInformation("Keeping Chocolatey installed.");
                }

                logger.LogInformation("Ezd Complete and Stopping");

                // sleep - so that logic above has time to pass to management agents above
                var rebootConfig = powerOffWhenFinished ? "-s" : "-r";

                // -s powers off and -r restarts; -f forces running programs to close and -t 0
                // removes the countdown.
                if (!options.Value.WhatIf)
                {
                    Thread.Sleep(4000);
                    Process.Start("shutdown.exe", "-f " + rebootConfig + " -t 0 /c \"Ezdeploy final reboot\"");
                    // Neither Process.Start call waits, so the service deletion is started right
                    // after the shutdown command.
                    Process.Start("sc.exe", "delete EzdService ");
                }
                else
                {
                    // WhatIf replaces the shutdown with a longer pause and leaves the service
                    // installed.
                    Thread.Sleep(20000);
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error shutting down EZD service.");
            }
        }

        /// <summary>
        /// Reads the installer settings from the step's JSON Script, downloads the file into
        /// CachePath, and runs it through cmd.exe or msiexec.exe with a time limit. A clean exit
        /// marks the step Completed, a timeout marks it Skipped, and other failures are thrown to
        /// the caller.
        /// </summary>
        private void ExecuteCustomInstallerItem(ConfigProfileItemApiModel currentStep)
        {
            statusManager.UpdateItemStatus(currentStep, ExecutionStatus.InProgress);

            var customInstaller = JsonConvert.DeserializeObject<CustomInstallerApiModel>(currentStep.Script);
            // The log name is FileName with every .msi and .exe removed, in any case, so Setup.EXE
            // gives Setup.log under InstallLogsPath. CombineWithinFolder rejects names that would
            // resolve outside that folder.
            var logPath = CombineWithinFolder(options.Value.InstallLogsPath, customInstaller.FileName.Replace(".msi", string.Empty, StringComparison.OrdinalIgnoreCase).Replace(".exe", string.Empty, StringComparison.OrdinalIgnoreCase) + ".log");

            using var httpClient = new HttpClient();

            if (!string.IsNullOrEmpty(customInstaller.DownloadAuthorizationType))
            {
                if (Enum.TryParse(customInstaller.DownloadAuthorizationType, out CustomInstallerAuthenticationType authType))
                {
                    // Authorization types that parse but are not Basic add no header.
                    switch (authType)
                    {
                        case CustomInstallerAuthenticationType.Basic:
                            var auth = JsonConvert.DeserializeObject<CustomInstallerBasicAuthentication>(customInstaller.DownloadAuthorization);

                            // Basic sends the base64 of UTF-8 username:password. If either part is
                            // empty, no header is set and the download is sent without
                            // credentials.
                            if (!string.IsNullOrEmpty(auth.Username) && !string.IsNullOrEmpty(auth.Password))
                            {
                                var authString = auth.Username + ":" + auth.Password;
                                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authString)));
                            }

                            break;
                    }
                }
                else
                {
                    // A type that does not parse throws before any download, so the caller counts
                    // an error and marks the step Failed.
                    throw new NotImplementedException("Value '" + customInstaller.DownloadAuthorizationType + "' is not valid for custom installer authentication");
                }
            }

            // WhatIf stops after the settings are parsed, before anything is downloaded or run.
            if (options.Value.WhatIf)
            {
                logger.LogInformation("WhatIf: download {DownloadUrl} and run {FileName}", customInstaller.DownloadUrl, customInstaller.FileName);
                return;
            }

            // Blocks on the download. The whole response body is written to the cache file before
            // the installer starts.
            using var response = httpClient.GetAsync(customInstaller.DownloadUrl).Result;

            if (response.IsSuccessStatusCode)
            {
                using Stream receiveStream = response.Content.ReadAsStream();
                // FileMode.Create overwrites an earlier download with the same FileName.
                var installerFilePath = CombineWithinFolder(options.Value.CachePath, customInstaller.FileName);

                using var fileStream = File.Open(installerFilePath, FileMode.Create);
                receiveStream.CopyTo(fileStream);

                fileStream.Close();
                receiveStream.Close();
                response.Dispose();

                logger.LogInformation("Downloading " + installerFilePath + " complete.  Content-Type: " + response.Content.Headers.ContentType?.MediaType);

                // Execute and wait - so that the agent still get cleaned up if something goes wrong.
                using var tokenSource = new CancellationTokenSource();
                // Timeout is in minutes. When it runs out, the token cancels the installer and
                // ExecuteAsync throws OperationCanceledException, which is handled below.
                tokenSource.CancelAfter(TimeSpan.FromMinutes(customInstaller.Timeout));

                // An MSI argument template may contain these tokens; for example, /i {MsiFilePath}
                // /l*v {LogFilePath} gets the cached file path and the log path. EXE arguments get
                // no substitution.
                const string MsiFilePathToken = "{MsiFilePath}";
                const string LogFilePathToken = "{LogFilePath}";

                // cmd /c keeps a quoted path's quotes only when the line holds no others, so the path is
                // quoted only when it holds a space; a path without one leaves quoted installer arguments working.
                var cli = Cli.Wrap(customInstaller.InstallerType == "EXE" ? "cmd.exe" : "msiexec.exe")
                    .WithArguments(customInstaller.InstallerType == "EXE" ? "/c " + (installerFilePath.Contains(' ') ? "\"" + installerFilePath + "\"" : installerFilePath) + " " + customInstaller.InstallerArguments : customInstaller.InstallerArguments.Replace(MsiFilePathToken, installerFilePath).Replace(LogFilePathToken, logPath) + " " + customInstaller.MsiProperties)
                    .WithStandardOutputPipe(PipeTarget.ToDelegate(l => File.AppendAllLines(logPath, new[] { l })))
                    .WithStandardErrorPipe(PipeTarget.ToDelegate(l => File.AppendAllLines(logPath, new[] { l })))
                    .WithValidation(CommandResultValidation.None);

                logger.LogInformation("Running " + cli.TargetFilePath + " with args " + cli.Arguments);

                try
                {
                    // Standard output and error are appended line by line to the log path.
                    // Validation is off, so the exit code is checked by hand below.
                    var result = cli.ExecuteAsync(tokenSource.Token).GetAwaiter().GetResult();

                    // No exit code other than 0 is accepted here. The throw is rethrown by the
                    // catch below, and the caller counts it and marks the step Failed.
                    if (result.ExitCode != 0)
                    {
                        throw new Exception("Custom installer " + customInstaller.FileName + " with\nContent-Type " + response.Content.Headers.ContentType?.MediaType + " and\nDownload URL " + customInstaller.DownloadUrl + " " + $"\nfailed with exit code {result.ExitCode}.");
                    }
                    else
                    {
                        logger.LogInformation("Execution of " + customInstaller.Name + " complete");
                        statusManager.UpdateItemStatus(currentStep, ExecutionStatus.Completed);
                    }
                }
                catch (Exception exception)
                {
                    // A timeout is counted as an error here and marked Skipped without rethrowing,
                    // so the caller does not count it a second time and moves on.
                    if (exception is OperationCanceledException)
                    {
                        logger.LogError($"Timeout ({customInstaller.Timeout} minutes) was reached for {customInstaller.FileName}" +
                            "\nwith Content-Type " + response.Content.Headers.ContentType?.MediaType +
                            "\nand Download-URL " + customInstaller.DownloadUrl + ".");

                        var status = statusManager.Status;
                        status.NumberOfErrors++;
                        statusManager.Save(status);

                        statusManager.UpdateItemStatus(currentStep, ExecutionStatus.Skipped);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            else
            {
                throw new Exception("Error downloading " + customInstaller.FileName + " - status code " + response.ReasonPhrase + " \nContent type '" + response.Content.Headers.ContentType?.MediaType + "'\nDownload URL " + customInstaller.DownloadUrl);
            }
        }

        /// <summary>
        /// Installs the Chocolatey package named by Script with a time limit, then judges the
        /// outcome from the install log rather than from the exit code alone.
        /// </summary>
        private void ExecuteChocoScriptItem(ConfigProfileItemApiModel currentStep)
        {
            statusManager.UpdateItemStatus(currentStep, ExecutionStatus.InProgress);

            // GetChocoStatus builds this same path again to read the log back, so both places must
            // name it the same way.
            var logPath = CombineWithinFolder(options.Value.InstallLogsPath, currentStep.Script + ".log");

            // Choco.exe is run from CommonApplicationData\chocolatey, so a step that installs
            // Chocolatey there has to run earlier in the profile.
            var cli = Cli.Wrap(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "chocolatey", "Choco.exe"))
                .WithArguments(new[] { "install", currentStep.Script, "-y", "-force", "--params", "ALLUSERS = 1" })
                .WithStandardOutputPipe(PipeTarget.ToDelegate(l => File.AppendAllLines(logPath, new[] { l })))
                .WithStandardErrorPipe(PipeTarget.ToDelegate(l => File.AppendAllLines(logPath, new[] { l })))
                .WithValidation(CommandResultValidation.None);

            if (options.Value.WhatIf)
            {
                logger.LogInformation("WhatIf: {Command}", cli);
            }
            else
            {
                try
                {
                    // Execute and wait - so that the agent still get cleaned up if something goes wrong.
                    using var cts = new CancellationTokenSource();
                    cts.CancelAfter(TimeSpan.FromMinutes(currentStep.Timeout));

                    var result = cli.ExecuteAsync(cts.Token).GetAwaiter().GetResult();

                    // Exit codes 0 and 3010 both go on to the log check; any other code throws to
                    // the caller.
                    if (result.ExitCode != 0 && result.ExitCode != 3010)
                    {
                        // Exit code 3010 = Reboot Required.
                        throw new Exception($"Choco.exe install failed with exit code {result.ExitCode}.");
                    }

                    // Choco returns as success, even if the status of the choco package is failed. Check log file for failed packages.
                    var status = GetChocoStatus(currentStep);

                    // The final status comes from the log text, so a zero exit can still end as
                    // Failed.
                    statusManager.UpdateItemStatus(currentStep, status);
                    if (result.ExitCode == 3010)
                    {
                        // Unlike RebootAfterSuccess, this path does not return from ExecuteAsync.
                        // SignalReboot blocks for 60 s after issuing the restart, and then the
                        // step loop carries on.
                        SignalReboot($"Choco item ({currentStep.Name}) required reboot");
                    }
                }
                catch (Exception exception)
                {
                    if (exception is OperationCanceledException)
                    {
                        logger.LogWarning($"Timeout ({currentStep.Timeout} minutes) was reached for {currentStep.Name}.");

                        var status = statusManager.Status;
                        status.NumberOfErrors++;
                        statusManager.Save(status);

                        statusManager.UpdateItemStatus(currentStep, ExecutionStatus.Skipped);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Decodes the step's script, runs it through PowershellExecutor, and records the status it
        /// returns. Chocolatey bootstrap and rename steps also get a ProfileSettings entry for
        /// reporting.
        /// </summary>
        private void ExecutePowershellItem(ConfigProfileItemApiModel currentStep)
        {
            var step = ExecutionStatus.InProgress;
            statusManager.UpdateItemStatus(currentStep, step);

            var returnValues = new Dictionary<string, object>
            {
                { "Id" , currentStep.Id },
                { "Name" , currentStep.Name },
            };
            // Script holds base64 of UTF-8 text. Invalid base64 throws FormatException to the
            // caller while the step is still InProgress, and the caller then marks it Failed.
            var script = Encoding.UTF8.GetString(Convert.FromBase64String(currentStep.Script));
            // Spaces are stripped from the step name passed to RunCommand, and Id and Name go with
            // it as return values. The status it returns becomes the step's final status.
            step = native.RunCommand(currentStep.Name.Replace(" ", string.Empty), script, returnValues);

            // Slow us down slightly to make sure that all the writes are done to the disk.
            Thread.Sleep(TimeSpan.FromSeconds(1));

            var status = statusManager.Status;

            if (currentStep.ItemType == "NativeContentScript")
            {
                // Only the first Chocolatey bootstrap result is stored; a later run of the same
                // step leaves the stored value unchanged.
                if (currentStep.Name == ChocoInstallCode)
                {
                    // Store status for reporting
                    if (status.ProfileSettings.FirstOrDefault(p => p.Name == ChocoInstallCode) is null)
                    {
                        status.ProfileSettings.Add(new ConfigProfileSetting()
                        {
                            Id = Guid.NewGuid(),
                            Name = currentStep.Name,
                            Value = step == ExecutionStatus.Completed ? "Installed Succcessfully" : "Install Failed"
                        });

                        statusManager.Save(status);
                    }
                }
                else if (currentStep.Name == RenameComputerCode)
                {
                    // Store status for reporting
                    var newComputerName = ExtractComputerNameFromRenameStep(currentStep);
                    logger.LogInformation(step == ExecutionStatus.Completed ? "Rename Completed Succcessfully - New Name {NewName}" : "Rename Failed", newComputerName);
                    // The rename result is logged on every run but stored in ProfileSettings only
                    // once.
                    if (status.ProfileSettings.FirstOrDefault(p => p.Name == RenameComputerCode) is null)
                    {
                        status.ProfileSettings.Add(new ConfigProfileSetting()
                        {
                            Id = Guid.NewGuid(),
                            Name = currentStep.Name,
                            Value = step == ExecutionStatus.Completed ? "Computer renamed to " + newComputerName : "Computer rename failed"
                        });
                    }

                    statusManager.Save(status);
                }
            }

            statusManager.UpdateItemStatus(currentStep, step);
        }

        /// <summary>
        /// Forces an immediate restart and asks the host to stop, then holds the thread for 60 s so
        /// the caller does not race ahead before the machine goes down. Callers return right after.
        /// </summary>
        private void SignalReboot(string reason)
        {
            try
            {
                logger.LogInformation("Issuing reboot in 1...{reason}", reason);
                if (!options.Value.WhatIf)
                {
                    logger.LogInformation("Stopped Ezd");

                    ExecuteCommand("shutdown.exe", "-f -r -t 0 /c \"" + reason + "\"");
                    lifetime.StopApplication();
                }

                // In WhatIf no restart is issued, so only this delay remains before the caller
                // returns.
                Thread.Sleep(60000);
            }
            catch (Exception exception)
            {
                // Errors are only logged, so callers still return as if the reboot were under way.
                logger.LogError(exception, "Exception signaling reboot.");
            }
        }

        /// <summary>
        /// Polls once a minute, up to MAX_CONNECTION_ATTEMPTS times (about an hour), and returns as
        /// soon as no process name contains TiWorker. After the last poll it returns anyway, and in
        /// WhatIf it returns at once.
        /// </summary>
        private void WaitForTiWorker()
        {
            if (options.Value.WhatIf)
            {
                return;
            }

            // Work around for bug https://community.spiceworks.com/how_to/162368-fix-the-corrupt-windows-update-components-on-windows-10-release-1809
            // Wait for the TiWorker process to finish before issuing reboot. If reboot hit too early TiWorker has to finish when system starts, otherwise sometimes
            // occuring boot corruption on the OS.
            var max = MAX_CONNECTION_ATTEMPTS;
            while (max-- > 0)
            {
                var p = Process.GetProcesses().ToList().FirstOrDefault(x => x.ProcessName.Contains("TiWorker", StringComparison.CurrentCultureIgnoreCase));

                if (p is null)
                {
                    return;
                }

                logger.LogInformation("Waiting for TiWorker process to finish");
                Thread.Sleep(60000);
            }
        }

        /// <summary>
        /// Reads the package log written by ExecuteChocoScriptItem. The result is Completed only
        /// when the log exists and does not contain "packages failed." in any case; a missing or
        /// unreadable log gives Failed.
        /// </summary>
        public ExecutionStatus GetChocoStatus(ConfigProfileItemApiModel item)
        {
            var logPath = CombineWithinFolder(options.Value.InstallLogsPath, item.Script + ".log");

            try
            {
                if (File.Exists(logPath))
                {
                    var text = File.ReadAllText(logPath);
                    if (text.Contains("packages failed.", StringComparison.CurrentCultureIgnoreCase))
                    {
                        return ExecutionStatus.Failed;
                    }
                    else
                    {
                        return ExecutionStatus.Completed;
                    }
                }
                logger.LogInformation("Choco status file {Filename} not found", logPath);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error reading NativeContent log {FileName} ", logPath);
            }
            return ExecutionStatus.Failed;
        }

        /// <summary>
        /// Runs powercfg and records the result under commandName in ProfileSettings, updating the
        /// entry if it already exists. A failure stores an error text in place of the value.
        /// </summary>
        private void RunPowerSettingCommand(string commandName, string powercfgArguments, int powerSettingValue)
        {
            var status = statusManager.Status;
            var setting = status.ProfileSettings.FirstOrDefault(p => p.Name == commandName);
            try
            {
                // powercfg /x sets the named timeout in minutes. ExecuteCommand throws on a
                // non-zero exit, which lands in the catch.
                ExecuteCommand("powercfg", powercfgArguments ?? "");
                if (setting == null)
                {
                    status.ProfileSettings.Add(new ConfigProfileSetting()
                    {
                        Id = Guid.NewGuid(),
                        Name = commandName,
                        Value = $"{powerSettingValue}"
                    });
                }
                else
                {
                    setting.Value = $"{powerSettingValue}";
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception, $"Unexpected error when setting {commandName} value to {powerSettingValue}.");

                if (setting == null)
                {
                    status.ProfileSettings.Add(new ConfigProfileSetting()
                    {
                        Id = Guid.NewGuid(),
                        Name = commandName,
                        Value = $"Unexpected error when setting {commandName} to {powerSettingValue}."
                    });
                }
                else
                {
                    setting.Value = $"Unexpected error when setting {commandName} to {powerSettingValue}.";
                }
            }
            finally
            {
                // Saved whether or not powercfg succeeded, so each command name keeps one entry
                // holding either the value or the error text.
                statusManager.Save(status);
            }
        }

        /// <summary>
        /// Eight settings are applied in this fixed order. A failure in one is recorded and the
        /// rest still run.
        /// </summary>
        private void RunPowerSettingCommands(ConfigProfilePowerSettingModel powerSettings)
        {
            RunPowerSettingCommand("Sleep Timeout (plugged in)", $"/x -standby-timeout-ac {powerSettings.SleepPluggedIn}", powerSettings.SleepPluggedIn);
            RunPowerSettingCommand("Sleep Timeout (battery)", $"/x -standby-timeout-dc {powerSettings.SleepBattery}", powerSettings.SleepBattery);
            RunPowerSettingCommand("Hibernate Timeout (plugged in)", $"/x -hibernate-timeout-ac {powerSettings.HibernatePluggedIn}", powerSettings.HibernatePluggedIn);
            RunPowerSettingCommand("Hibernate Timeout (battery)", $"/x -hibernate-timeout-dc {powerSettings.HibernateBattery}", powerSettings.HibernateBattery);
            RunPowerSettingCommand("Monitor Timeout (plugged in)", $"/x -monitor-timeout-ac {powerSettings.MonitorPluggedIn}", powerSettings.MonitorPluggedIn);
            RunPowerSettingCommand("Monitor Timeout (battery)", $"/x -monitor-timeout-dc {powerSettings.MonitorBattery}", powerSettings.MonitorBattery);
            RunPowerSettingCommand("Disk Timeout (plugged in)", $"/x -disk-timeout-ac {powerSettings.DiskPluggedIn}", powerSettings.DiskPluggedIn);
            RunPowerSettingCommand("Disk Timeout (battery)", $"/x -disk-timeout-dc {powerSettings.DiskBattery}", powerSettings.DiskBattery);
        }

        /// <summary>
        /// Runs a program and blocks until it exits, sending its standard output to the info log
        /// and its error stream to the error log. CliWrap's default validation throws on a non-zero
        /// exit code, and WhatIf only logs the command.
        /// </summary>
        private void ExecuteCommand(string executable, string arguments)
        {
            var cli = Cli.Wrap(executable)
                    .WithArguments(arguments)
                    .WithStandardOutputPipe(PipeTarget.ToDelegate(l => logger.LogInformation(l)))
                    .WithStandardErrorPipe(PipeTarget.ToDelegate(l => logger.LogError(l)));

            if (options.Value.WhatIf)
            {
                logger.LogInformation("WhatIf: {Command}", cli);
            }
            else
            {
                cli.ExecuteAsync().GetAwaiter().GetResult();
            }
        }

        private void SetPowerSettingValues()
        {
            try
            {
                // Fetches the instruction set again, blocking on the task, instead of reusing the
                // one held by ExecuteAsync.
                var instructionSet = instructionManager.GetAsync().Result;

                if (instructionSet is null)
                {
                    throw new Exception("Null reference obtaining instruction set.");
                }

                // With no PowerSettings in the profile, the values applied at the first start stay
                // in place.
                if (instructionSet.ConfigProfile.PowerSettings is null)
                {
                    logger.LogInformation("No Power Settings configured. Continuing...");
                    return;
                }

                logger.LogInformation("Applying configured Power Settings...");
                RunPowerSettingCommands(instructionSet.ConfigProfile.PowerSettings);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Exception setting sleep and hibernate values");
            }
        }

        /// <summary>
        /// With clearValues false, it writes the logon notice caption and text plus the lost-mode
        /// value. With true, it blanks the notice values and deletes the lost-mode values.
        /// </summary>
        private void SetBuildNotificationValues(bool clearValues, string noticeTitle, string noticeMessage)
        {
            if (clearValues)
            {
                // Each notice value is blanked only if it still equals what this run wrote, so a
                // value changed in the meantime is kept.
                if (buildNotificationManager.GetBuildNotificationRegKeyValue("legalnoticecaption", false)?.ToString() == noticeTitle)
                {
                    buildNotificationManager.SetBuildNotificationRegKeyValue("legalnoticecaption", string.Empty);
                }
                if (buildNotificationManager.GetBuildNotificationRegKeyValue("legalnoticetext", false)?.ToString() == noticeMessage)
                {
                    buildNotificationManager.SetBuildNotificationRegKeyValue("legalnoticetext", string.Empty);
                }

                buildNotificationManager.DeleteLostModeRegistryValues();
            }
            else
            {
                buildNotificationManager.SetBuildNotificationRegKeyValue("legalnoticecaption", noticeTitle);
                buildNotificationManager.SetBuildNotificationRegKeyValue("legalnoticetext", noticeMessage);
                buildNotificationManager.SetLostModeRegistryValue(noticeTitle);
            }

        }

        /// <summary>
        /// Returns baseFolder combined with fileName, but only if the resolved full path lies
        /// inside baseFolder; a null or empty baseFolder means the current directory.
        /// </summary>
        private static string CombineWithinFolder(string baseFolder, string fileName)
        {
            var combined = Path.Combine(baseFolder ?? string.Empty, fileName);
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            var prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(combined);

            // The prefix ends in a separator and the comparison ignores case. With base C:\Logs,
            // ..\x.log resolves to C:\x.log and throws, and C:\LogsOld is rejected as well. An
            // empty fileName resolves to the folder itself, which also throws.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("File name '" + fileName + "' resolves outside of folder '" + basePath + "'.");
            }

            // The combined path is returned as written, not the normalized full path used for the
            // check.
            return combined;
        }

        /// <summary>
        /// Decodes the step's base64 script and returns the text between "newname " and " -Force",
        /// e.g. Rename-Computer -newname PC-01 -Force gives PC-01. The match is case-sensitive and
        /// stays on one line; with no match the result is an empty string.
        /// </summary>
        public string ExtractComputerNameFromRenameStep(ConfigProfileItemApiModel currentStep)
        {
            var script = Encoding.UTF8.GetString(Convert.FromBase64String(currentStep.Script));
            return Regex.Match(script, @"(?<=newname )(.*)(?= -Force)").ToString();
        }
    }
}
