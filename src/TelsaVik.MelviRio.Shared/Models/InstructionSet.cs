using System;

namespace TelsaVik.MelviRio.Shared.Models
{
    /// <summary>
    /// What the API tells an agent to do for one deployment.
    /// </summary>
    public class InstructionSet
    {
        public Guid DeploymentStatusId { get; set; }
        public bool TicketingRequired { get; set; }
        public bool PerformCleanup { get; set; }
        public ConfigProfileApiModel ConfigProfile { get; set; }
        public RmmInfo RmmInfo { get; set; }
    }
}
