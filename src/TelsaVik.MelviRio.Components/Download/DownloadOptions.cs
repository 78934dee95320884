using System;

using Cogito.Extensions.Options.Configuration.Autofac;

namespace TelsaVik.MelviRio.Components.Download
{

    /// <summary>
    /// Provides configuration options for the download builder.
    /// </summary>
    [RegisterOptions("MelviRio:Download")]
    public class DownloadOptions
    {

        /// <summary>
        /// Gets or sets the base URI for the download packages.
        /// </summary>
        public Uri BaseUri { get; set; }

        /// <summary>
        /// Gets or sets the authenticode options.
        /// </summary>
        public DownloadAuthenticodeOptions Authenticode { get; set; }

    }

}
