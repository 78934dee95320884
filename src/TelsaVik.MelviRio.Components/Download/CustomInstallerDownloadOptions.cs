using System.Collections.Generic;

using Cogito.Extensions.Options.Configuration.Autofac;

using Microsoft.Extensions.Configuration;

namespace TelsaVik.MelviRio.Components.Download
{

    /// <summary>
    /// Bound from this configuration path; a list missing from configuration leaves its property
    /// null rather than empty.
    /// </summary>
    [RegisterOptions("MelviRio:Download:CustomInstallerDownload")]
    public class CustomInstallerDownloadOptions
    {

        /// <summary>
        /// Gets or sets the list of content-types that will be allowed.
        /// </summary>
        public List<string> AllowedContentTypes { get; set; }

        /// <summary>
        /// Gets or sets the list of content-types that will be restriced.
        /// </summary>
        public List<string> RestrictedContentTypes { get; set; }

    }

}
