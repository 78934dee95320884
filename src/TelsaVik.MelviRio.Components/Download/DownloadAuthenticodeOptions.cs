namespace TelsaVik.MelviRio.Components.Download
{

    /// <summary>
    /// Bound as a child section of DownloadOptions under the Authenticode key, so it has no
    /// registration of its own.
    /// </summary>
    public class DownloadAuthenticodeOptions
    {

        /// <summary>
        /// Gets or sets the name of the certificate to query from Windows Certificate Manager.
        /// </summary>
        public string CertificateName { get; set; }

        /// <summary>
        /// Gets or sets the URL of the timestamp server.
        /// </summary>
        public string TimeStampServerUri { get; set; }

    }

}
