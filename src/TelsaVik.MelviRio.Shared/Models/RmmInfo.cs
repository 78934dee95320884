namespace TelsaVik.MelviRio.Shared.Models
{
    /// <summary>
    /// The RMM integration a deployment enrols the computer in, and how to reach its server.
    /// </summary>
    public class RmmInfo
    {
        /// <summary>
        /// "Automate" or "Kaseya".
        /// </summary>
        public string IntegrationName { get; set; }
        public string ServerUri { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
