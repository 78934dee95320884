/*
 * Holds a single State string for a download.
 */
namespace TelsaVik.MelviRio.EzdService.WindowsUpdateApi.Download
{
    public class DownloadState
    {
        public string State { get; set; }
    }
}
