/*
 * Holds a single State string for an install.
 */
namespace TelsaVik.MelviRio.EzdService.WindowsUpdateApi.Install
{
    public class InstallState
    {
        public string State { get; set; }
    }
}
