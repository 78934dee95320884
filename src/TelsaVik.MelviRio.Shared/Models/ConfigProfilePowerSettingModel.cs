namespace TelsaVik.MelviRio.Shared.Models
{
    /// <summary>
    /// Power timeouts, in minutes, applied at the end of a deployment.
    /// </summary>
    public class ConfigProfilePowerSettingModel
    {
        public int SleepPluggedIn { get; set; }
        public int SleepBattery { get; set; }
        public int HibernatePluggedIn { get; set; }
        public int HibernateBattery { get; set; }
        public int MonitorPluggedIn { get; set; }
        public int MonitorBattery { get; set; }
        public int DiskPluggedIn { get; set; }
        public int DiskBattery { get; set; }
    }
}
