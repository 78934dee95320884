/*
 * Keeps the deployment status as plain JSON in DeploymentStatus.json under LogsPath and reports it
 * to the deployment API. Nothing is cached in memory: the Status property, item updates and step
 * filtering each read the file again, so the file is the state shared between calls and instances.
 * UpdateItemStatus loads the file, changes one step's status and times, saves it and sends it
 * home, where SendStatus retries failed sends. RemoveFinishedSteps uses the same file to drop
 * items that already reached a final status.
 */
namespace TelsaVik.MelviRio.EzdService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Cogito.Autofac;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using Newtonsoft.Json;
    using TelsaVik.MelviRio.EzdService.ToolshedApi;
    using TelsaVik.MelviRio.Shared.Enums;
    using TelsaVik.MelviRio.Shared.Models;

    /// <summary>
    ///     This handles checking and reporting progress for the deployment process
    ///     to home base.
    /// </summary>
    [RegisterAs(typeof(EzdStatusManager))]
    internal class EzdStatusManager
    {
        /// <summary>
        /// A new random id per instance, written to the log so separate instances can be told
        /// apart.
        /// </summary>
        public readonly Guid InstanceId;
        private readonly IOptions<AgentOptions> options;
        private readonly ILogger logger;
        private readonly PowershellExecutor executor;
        private readonly DeploymentApiClient api;
        private readonly Hardware hardware;
        public readonly string statusFilePath;
        private readonly EzdInstructionManager instructionManager;

        /// <summary>
        /// Each get reads and parses the file again; it is null when the file is missing or cannot
        /// be read.
        /// </summary>
        public AgentEzdStatus Status => Load();

        public EzdStatusManager(
            IOptions<AgentOptions> options,
            PowershellExecutor executor,
            ILogger<EzdStatusManager> logger,
            DeploymentApiClient api,
            Hardware hardware,
            EzdInstructionManager instructionManager)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.executor = executor ?? throw new ArgumentNullException(nameof(executor));
            this.api = api ?? throw new ArgumentNullException(nameof(api));
            this.hardware = hardware ?? throw new ArgumentNullException(nameof(hardware));
            this.instructionManager = instructionManager ?? throw new ArgumentNullException(nameof(instructionManager));

            statusFilePath = Path.Combine(options.Value.LogsPath, "DeploymentStatus.json");
            InstanceId = Guid.NewGuid();

            this.logger.LogInformation($"EzdStatusManager instantiated {InstanceId}");
        }

        private AgentEzdStatus Load()
        {
            AgentEzdStatus status = null;

            try
            {
                if (File.Exists(statusFilePath))
                {
                    var dataString = File.ReadAllText(statusFilePath);
                    status = JsonConvert.DeserializeObject<AgentEzdStatus>(dataString);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error loading status file from {EzdStatusFile} ", statusFilePath);
            }

            return status;
        }

        /// <summary>
        /// Sends status to home base.
        /// </summary>
        public void SendStatus()
        {
            // In WhatIf mode nothing is sent, though Save still writes the file.
            if (options.Value.WhatIf)
            {
                return;
            }

            var status = false;
            try
            {
                status = api.RecordStatus(Status);
            }
            catch (Exception e)
            {
                logger.LogError("Status failed on initial to send to home base");
                logger.LogError(e, "Exception invoking RecordStatus.");
            }

            // After one initial attempt, up to ten retries follow, each 5 seconds after the last,
            // so a failing API blocks the calling thread for about 50 seconds plus call time; a
            // false result and an exception both count as failure, and running out of retries ends
            // silently.
            var retries = 10;

            while (!status && retries > 0)
            {
                try
                {
                    retries--;
                    logger.LogInformation("Status failed to send to home base - trying again in 5");
                    System.Threading.Thread.Sleep(5000);

                    // Status is read from the file again, so a retry sends whatever was saved most
                    // recently.
                    status = api.RecordStatus(Status);
                }
                catch (Exception e)
                {
                    logger.LogError("Status failed on to send to home base");
                    logger.LogError(e.Message);
                }
            }
        }

        public void Save(AgentEzdStatus status, bool sendHome = false)
        {
            try
            {
                // The file is written first and SendStatus reads it back, so what is sent is the
                // file's content rather than this argument; a failed write skips the send.
                File.WriteAllText(statusFilePath, JsonConvert.SerializeObject(status));

                if (sendHome)
                {
                    SendStatus();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error saving status file to {EzdStatusFile} ", statusFilePath);
            }
        }

        public void UpdateItemStatus(ConfigProfileItemApiModel item, ExecutionStatus status)
        {
            try
            {
                // The status file must already exist with a Steps list; otherwise the outer catch
                // logs the error and nothing is saved.
                var currentStatus = Load();

                // Steps match on the item's Id as a string; index -1 marks a new step, appended
                // below, while an existing step is changed in place in the list.
                var index = currentStatus.Steps.FindIndex(x => x.Id == item.Id.ToString());
                var itemStatus = currentStatus.Steps.FirstOrDefault(x => x.Id == item.Id.ToString());

                if (itemStatus == null)
                {
                    itemStatus = new ProfileItemStatus
                    {
                        Id = item.Id.ToString(),
                        Name = item.Name,
                        ExecutionStatus = status,
                    };
                }
                else
                {
                    itemStatus.ExecutionStatus = status;
                }

                logger.LogInformation("ItemStatus: {Name} {Index} {ExecutionStatus}", itemStatus.Name, index, itemStatus.ExecutionStatus);
                switch (itemStatus.ExecutionStatus)
                {
                    case ExecutionStatus.InProgress:
                        // Only the first InProgress update sets StartTime, so a repeated
                        // InProgress keeps the original start.
                        if (!itemStatus.StartTime.HasValue)
                        {
                            itemStatus.StartTime = DateTime.UtcNow;
                        }

                        break;
                    case ExecutionStatus.Completed:
                        // Each final status stamps EndTime with the current UTC time, overwriting
                        // any earlier end time.
                        itemStatus.EndTime = DateTime.UtcNow;
                        break;
                    case ExecutionStatus.NotExecuted:
                    case ExecutionStatus.TestPassed:
                        itemStatus.EndTime = DateTime.UtcNow;
                        break;
                    case ExecutionStatus.Error:
                        itemStatus.EndTime = DateTime.UtcNow;
                        if (itemStatus.Errors == null)
                        {
                            itemStatus.Errors = new List<string>();
                        }

                        // Only PowerShell script items, matched by the enum's name, get error text
                        // from the executor; errors append, so repeated Error updates accumulate.
                        if (item.ItemType == ProfileItemType.PowershellScript.ToString())
                        {
                            itemStatus.Errors.AddRange(executor.GetErrors(item));
                        }

                        break;
                }

                if (index == -1)
                {
                    currentStatus.Steps.Add(itemStatus);
                }

                logger.LogInformation("Number of steps in status file: {Count}", currentStatus.Steps.Count);

                // Save status and send home.
                Save(currentStatus, true);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error updating status file {EzdStatusFile} ", statusFilePath);
            }
        }

        public List<ConfigProfileItemApiModel> RemoveFinishedSteps(List<ConfigProfileItemApiModel> items)
        {
            if (items is null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            // Works on a copy, so the caller's list is untouched; with no status file every item
            // comes back.
            var remainingItems = items.ToList();
            try
            {
                var removableSteps = new List<ProfileItemStatus>();
                if (File.Exists(statusFilePath))
                {
                    var data = File.ReadAllText(statusFilePath);
                    var status = JsonConvert.DeserializeObject<AgentEzdStatus>(data);
                    if (status.Steps.Any())
                    {
                        logger.LogInformation("Steps found in status {Count}", status.Steps.Count);
                        // Completed, Error, NotExecuted and TestPassed count as finished;
                        // InProgress and other states stay, so an interrupted item runs again. For
                        // example, items A, B, C with A Completed and B InProgress return B and C.
                        var removableStats = status?.Steps?.Where(x => x.ExecutionStatus == ExecutionStatus.Completed ||
                                                              x.ExecutionStatus == ExecutionStatus.Error ||
                                                              x.ExecutionStatus == ExecutionStatus.NotExecuted ||
                                                              x.ExecutionStatus == ExecutionStatus.TestPassed).ToList();

                        if (removableStats.Any())
                        {
                            logger.LogInformation("Completed Steps found in status {Count}", removableStats.Count);

                            removableSteps.AddRange(removableStats);

                            foreach (var step in removableSteps)
                            {
                                // Each finished step removes only the first item with its id; a
                                // step with no matching item is passed over.
                                var stepIndex = remainingItems.FindIndex(x => x.Id.ToString() == step.Id);
                                if (stepIndex >= 0)
                                {
                                    remainingItems.RemoveAt(stepIndex);
                                }
                            }
                        }
                    }
                }
                else
                {
                    logger.LogInformation("No status file found.");
                }
            }
            catch (Exception e)
            {
                // An error is logged and the list is returned as filtered so far, possibly with no
                // items removed.
                logger.LogError(e, "Error removing finished steps");
            }

            return remainingItems;
        }
    }
}
