namespace TelsaVik.MelviRio.EzdService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using CliWrap;
    using Cogito.Autofac;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using TelsaVik.MelviRio.Shared.Enums;
    using TelsaVik.MelviRio.Shared.Models;

    /// <summary>
    /// Runs profile scripts with Windows PowerShell; each script's error lines are kept on disk
    /// beside its log, so any instance can report them.
    /// </summary>
    [RegisterAs(typeof(PowershellExecutor))]
    public class PowershellExecutor
    {
        private readonly IOptions<AgentOptions> options;
        private readonly ILogger logger;

        public PowershellExecutor(IOptions<AgentOptions> options, ILogger<PowershellExecutor> logger)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Writes the script to the cache folder and runs it; Completed when it exits 0 without
        /// writing errors, else Error. The exit code is added to returnValues.
        /// </summary>
        public ExecutionStatus RunCommand(string name, string script, Dictionary<string, object> returnValues)
        {
            var scriptPath = Path.Combine(options.Value.CachePath, name + ".ps1");
            var logPath = Path.Combine(options.Value.InstallLogsPath, name + ".log");
            File.WriteAllText(scriptPath, script);

            var output = new List<string>();
            var errors = new List<string>();
            var result = Cli.Wrap("powershell.exe")
                .WithArguments(new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", scriptPath })
                .WithStandardOutputPipe(PipeTarget.ToDelegate(l => { lock (output) output.Add(l); }))
                .WithStandardErrorPipe(PipeTarget.ToDelegate(l => { lock (output) { output.Add(l); errors.Add(l); } }))
                .WithValidation(CommandResultValidation.None)
                .ExecuteAsync()
                .GetAwaiter()
                .GetResult();

            File.AppendAllLines(logPath, output);
            File.WriteAllLines(ErrorsPath(name), errors);
            returnValues["ExitCode"] = result.ExitCode;
            logger.LogInformation("Script {ScriptName} exited with {ExitCode} and {ErrorCount} error lines", name, result.ExitCode, errors.Count);

            return result.ExitCode == 0 && errors.Count == 0 ? ExecutionStatus.Completed : ExecutionStatus.Error;
        }

        /// <summary>
        /// The error lines of the item's last run; none when it has not run.
        /// </summary>
        public IEnumerable<string> GetErrors(ConfigProfileItemApiModel item)
        {
            var errorsPath = ErrorsPath(item.Name.Replace(" ", string.Empty));
            return File.Exists(errorsPath) ? File.ReadAllLines(errorsPath) : Enumerable.Empty<string>();
        }

        private string ErrorsPath(string name) => Path.Combine(options.Value.InstallLogsPath, name + ".errors");
    }
}
