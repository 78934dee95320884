/*
 * Adds agent-side counters, the Windows Update result code, applied update names and power
 * settings to the shared status model; EzdStatusManager stores it as JSON and sends it home.
 */
namespace TelsaVik.MelviRio.EzdService
{
    using System.Collections.Generic;
    using TelsaVik.MelviRio.Shared.Models;
    using WUApiLib;

    internal class AgentEzdStatus : EzdStatus
    {
        public int NumberOfErrors { get; set; }

        public int NumberOfUpdateChecks { get; set; }

        public int NumberOfRenameTries { get; set; }

        public int NumberOfUpdatesFound { get; set; }

        public OperationResultCode WindowsUpdatesResult { get; set; }

        public List<string> UpdatesApplied { get; set; }

        public ConfigProfilePowerSettingModel PowerSettings { get; set; }
    }
}
