/*
 * Plain data holder pairing an integer location ID with an integer installer type.
 */
namespace TelsaVik.MelviRio.EzdService.AutomateApi.Models
{
    public class InstallerTokenRequest
    {
        public int LocationID { get; set; }
        public int InstallerType { get; set; }
    }
}
