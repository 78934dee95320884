/*
 * Data carrier for a configuration profile as the API sends it: its items, power timeouts, and
 * switches and notice text for the deployment.
 */
using System;
using System.Collections.Generic;

namespace TelsaVik.MelviRio.Shared.Models
{
    /// <summary>
    /// The configuration profile a deployment applies.
    /// </summary>
    public class ConfigProfileApiModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string NamingRuleName { get; set; }
        public List<ConfigProfileItemApiModel> ConfigProfileItems { get; set; }
        /// <summary>
        /// Null unless the API sends it, since nothing initializes it.
        /// </summary>
        public ConfigProfilePowerSettingModel PowerSettings { get; set; }
        public bool PowerOffWhenFinished { get; set; }
        public bool EnableBuildNotification { get; set; }
        public bool InstallWindowsUpdates { get; set; }
        public bool KeepChocolateyInstalled { get; set; }
        public string NoticeTitle { get; set; }
        public string NoticeMessage { get; set; }
    }
}
