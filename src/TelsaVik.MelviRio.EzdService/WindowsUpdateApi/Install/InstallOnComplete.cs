/*
 * Completion callback for a Windows Update installation job. Its Invoke is empty, so a finished
 * install triggers no action here.
 */
using Microsoft.Win32;
using WUApiLib;

using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelsaVik.MelviRio.EzdService.AutomateApi;

namespace TelsaVik.MelviRio.EzdService.WindowsUpdateApi.Install
{
    public class InstallOnComplete : IInstallationCompletedCallback
    {
        public void Invoke(IInstallationJob installationJob, IInstallationCompletedCallbackArgs e) { }
    }
}
