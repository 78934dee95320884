namespace TelsaVik.MelviRio.Shared.Models
{
    /// <summary>
    /// A custom installer step's Script, as JSON.
    /// </summary>
    public class CustomInstallerApiModel
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public string DownloadUrl { get; set; }
        public string DownloadAuthorizationType { get; set; }

        /// <summary>
        /// JSON of <see cref="CustomInstallerBasicAuthentication"/>.
        /// </summary>
        public string DownloadAuthorization { get; set; }

        /// <summary>
        /// "EXE", or else an MSI package.
        /// </summary>
        public string InstallerType { get; set; }
        public string InstallerArguments { get; set; }
        public string MsiProperties { get; set; }

        /// <summary>
        /// Minutes.
        /// </summary>
        public int Timeout { get; set; }
    }
}
