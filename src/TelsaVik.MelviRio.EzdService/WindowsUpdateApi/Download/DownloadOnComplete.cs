/*
 * Completion callback for a Windows Update download job. Its Invoke is empty, so a finished
 * download triggers no action here.
 */
using Microsoft.Win32;
using WUApiLib;

using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelsaVik.MelviRio.EzdService.AutomateApi;

namespace TelsaVik.MelviRio.EzdService.WindowsUpdateApi.Download
{
    public class DownloadOnComplete : IDownloadCompletedCallback
    {
        public void Invoke(IDownloadJob downloadJob, IDownloadCompletedCallbackArgs e) { }

    }    
}
