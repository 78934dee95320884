/*
 * Progress callback for a Windows Update download job. It writes an informational log line only
 * when the reported percentage differs from the last one logged, which cuts repeated messages.
 */
using System;

using Microsoft.Win32;
using WUApiLib;

using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelsaVik.MelviRio.EzdService.AutomateApi;

namespace TelsaVik.MelviRio.EzdService.WindowsUpdateApi.Download
{
    public class DownloadProgressChanged : IDownloadProgressChangedCallback
    {
        private readonly ILogger logger;

        /// <summary>
        /// Starts at 0, so a first report of 0% is not logged.
        /// </summary>
        int lastPercentageRecorded = 0;

        public DownloadProgressChanged(ILogger logger)
        {
            this.logger = logger;
        }
        public void Invoke(IDownloadJob downloadJob, IDownloadProgressChangedCallbackArgs e)
        {
            // Example: reports of 10, 10, 25 log twice, at 10% and 25%.
            if (this.lastPercentageRecorded != e.Progress.PercentComplete)
            {
                lastPercentageRecorded = e.Progress.PercentComplete;
                var message = $"Downloading Windows Updates: {e.Progress.PercentComplete}% complete";
                logger.LogInformation(message);
            }
        }
    }
    
}
