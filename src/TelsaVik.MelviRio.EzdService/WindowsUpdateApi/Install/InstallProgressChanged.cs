/*
 * Progress callback for a Windows Update installation job. It logs the percentage complete only
 * when it changes from the last value logged, so repeated reports of the same value produce a
 * single message.
 */
using System;

using Microsoft.Win32;
using WUApiLib;

using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelsaVik.MelviRio.EzdService.AutomateApi;

namespace TelsaVik.MelviRio.EzdService.WindowsUpdateApi.Install
{
    public class InstallProgressChanged : IInstallationProgressChangedCallback
    {
        private readonly ILogger logger;

        /// <summary>
        /// Starts at 0, so a first report of 0% is skipped.
        /// </summary>
        private int lastPercentageRecorded = 0;

        public InstallProgressChanged(ILogger logger)
        {
            this.logger = logger;
        }
        public void Invoke(IInstallationJob installationJob, IInstallationProgressChangedCallbackArgs e)
        {
            // Example: reports of 50, 50, 100 log twice, at 50% and 100%.
            if (this.lastPercentageRecorded != e.Progress.PercentComplete)
            {
                lastPercentageRecorded = e.Progress.PercentComplete;
                var message = $"Installing Windows Updates: {e.Progress.PercentComplete}% complete";
                logger.LogInformation(message);
            }
        }
    }
    
}
