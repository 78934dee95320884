namespace TelsaVik.MelviRio.EzdService
{
    using System.ComponentModel.DataAnnotations;
    using Cogito.Extensions.Options.Configuration.Autofac;

    /// <summary>
    /// Bound from the "MelviRio:EzDeploy:Agent" configuration section; the required members must
    /// be present or options validation fails.
    /// </summary>
    [RegisterOptions("MelviRio:EzDeploy:Agent")]
    public class AgentOptions
    {
        /// <summary>
        /// When true, status is still written to disk but never sent home.
        /// </summary>
        public bool WhatIf {get; set;}

        [Required]
        public string CachePath { get; set; }

        [Required]
        public string LogsPath { get; set; }

        [Required]
        public string InstallLogsPath { get; set; }

        /// <summary>
        /// Base64 of a UTF-8 JSON object holding the bearer token and deployment id; decoded by
        /// AgentTokenProvider.
        /// </summary>
        [Required]
        public string Token { get; set; }

        public string ExecuteOnComplete { get; set; }

        /// <summary>
        /// Answers 204 when the network is up; checked before anything else.
        /// </summary>
        public string ConnectionCheckUri { get; set; } = "https://google.com/generate_204";
    }
}
