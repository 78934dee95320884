/*
 * Supplies the deployment instruction set, loading it once per instance through an AsyncLazy. The
 * load reads an encrypted cache file under CachePath when it exists, and otherwise asks the API
 * using the machine's name, serial and chassis and then writes the result to that file. Any load
 * failure is logged and yields null, and that null, like any loaded set, is what GetAsync returns
 * for the rest of the instance's life.
 */
namespace TelsaVik.MelviRio.EzdService
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Cogito.Autofac;
    using Microsoft.AspNetCore.DataProtection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using Newtonsoft.Json;
    using Nito.AsyncEx;
    using TelsaVik.MelviRio.Shared.Models;

    [RegisterAs(typeof(EzdInstructionManager))]
    public class EzdInstructionManager
    {
        private readonly IDataProtector protector;
        private readonly ToolshedApi.DeploymentApiClient api;
        private readonly Hardware hw;
        private readonly IOptions<AgentOptions> options;
        private readonly ILogger logger;
        private readonly string instructionsFilePath;
        private readonly AsyncLazy<Shared.Models.InstructionSet> instructions;

        /// <summary>
        ///     Initializes a new instance of the <see cref="EzdInstructionManager" /> class.
        /// </summary>
        /// <param name="provider">Data Protector Provider.</param>
        /// <param name="api">Toolshed MAIN API to fetch updated instructions</param>
        /// <param name="hw">Hardware description instance</param>
        /// <param name="options">Configuration options.</param>
        /// <param name="logger">Logger.</param>
        public EzdInstructionManager(
            IServiceProvider provider,
            ToolshedApi.DeploymentApiClient api,
            Hardware hw,
            IOptions<AgentOptions> options,
            ILogger<EzdInstructionManager> logger)
        {
            // The purpose string is part of the encryption; changing it leaves an existing cache
            // file unreadable, which makes loading return null.
            protector = provider?.GetDataProtector("EzDeploy Instruction Set") ?? throw new ArgumentNullException(nameof(provider));
            this.api = api ?? throw new ArgumentNullException(nameof(api));
            this.hw = hw ?? throw new ArgumentNullException(nameof(hw));
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            instructionsFilePath = Path.Combine(options.Value.CachePath, "EzDeployInstructions.json");
            instructions = new AsyncLazy<Shared.Models.InstructionSet>(() => LoadAsync(CancellationToken.None));
        }

        private async Task<Shared.Models.InstructionSet> LoadAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await LoadData(cancellationToken);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Unexpected exception loading instructions.");
                return null;
            }
        }

        private async Task<Shared.Models.InstructionSet> LoadData(CancellationToken cancellationToken)
        {
            // Once the file exists the API is not consulted again; nothing here deletes or
            // refreshes it.
            if (File.Exists(instructionsFilePath))
            {
                var fileData = File.ReadAllText(instructionsFilePath);
                // Unprotect throws on text protected with another key or purpose, or altered text;
                // LoadAsync catches that.
                var unProtectedData = protector.Unprotect(fileData);
                var instructions = JsonConvert.DeserializeObject<Shared.Models.InstructionSet>(unProtectedData);
                return instructions;
            }
            else
            {
                var computerName = hw.GetComputerName();
                var serial = hw.GetSerial();
                var chassis = hw.GetChassis();

                // Fetch them from the api
                var instructions = await api.GetInstructionsAsync(computerName, serial, chassis, cancellationToken);

                // Caching here lets later instances read the file instead of calling the API;
                // failures inside SaveInstructions are logged and do not stop the return.
                SaveInstructions(instructions);

                return instructions;
            }
        }

        /// <summary>
        /// Awaiting the lazy starts the load on the first call; later calls get the same completed
        /// result, even after SaveInstructions writes a newer set.
        /// </summary>
        public async Task<Shared.Models.InstructionSet> GetAsync()
        {
            return await instructions;
        }

        public void SaveInstructions(Shared.Models.InstructionSet instructionSet)
        {
            try
            {
                // Writes only after the lazy load has started; before that the call is dropped
                // with a warning rather than queued.
                if (instructions.IsStarted)
                {
                    // The whole set is serialized and encrypted, replacing the file; the value
                    // GetAsync returns is not updated.
                    var clearText = JsonConvert.SerializeObject(instructionSet);
                    var encryptedText = protector.Protect(clearText);
                    File.WriteAllText(instructionsFilePath, encryptedText);
                }
                else
                {
                    logger.LogWarning("Instructions have not yet been loaded, ignoring save.");
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Unexpected exception saving instructions.");
            }
        }
    }
}
