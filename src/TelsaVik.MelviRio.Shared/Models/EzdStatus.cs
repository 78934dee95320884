/*
 * Data carrier for one deployment's progress, with a status per profile item and the settings
 * applied.
 */
using System;
using System.Collections.Generic;

namespace TelsaVik.MelviRio.Shared.Models
{
    /// <summary>
    /// Progress of one deployment as the agent reports it home.
    /// </summary>
    public class EzdStatus
    {
        public Guid Id { get; set; }
        public Guid DeploymentId { get; set; }
        public string ProfileName { get; set; }
        public string CurrentStatus { get; set; }
        public DateTime? LocalStartTime { get; set; }
        public DateTime? LocalEndTime { get; set; }
        public bool TicketingRequired { get; set; }
        public bool PerformCleanup { get; set; }
        public bool RmmAgentDownloaded { get; set; }
        /// <summary>
        /// AutomateService sets RmmAgentDownloaded once the installer is written and this only
        /// after msiexec exits 0; while this is true it skips the install.
        /// </summary>
        public bool RmmAgentInstalled { get; set; }
        public bool PowerOffWhenFinished { get; set; }
        public bool EnableBuildNotification { get; set; }
        public bool InstallWindowsUpdates { get; set; }
        public string NoticeTitle { get; set; }
        public string NoticeMessage { get; set; }
        public string PreviousComputerName { get; set; }
        public string NewComputerName { get; set; }
        public string WindowsUpdatesStatus { get; set; }
        /// <summary>
        /// Both lists start empty rather than null; AutomateService finds a step here by the item's
        /// Id.
        /// </summary>
        public List<ProfileItemStatus> Steps { get; set; } = new List<ProfileItemStatus>();
        public List<ConfigProfileSetting> ProfileSettings { get; set; } = new List<ConfigProfileSetting>();
    }
}
