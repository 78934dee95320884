using System;
using Cogito.Extensions.Options.Configuration.Autofac;

namespace TelsaVik.MelviRio.Components.Api
{

    /// <summary>
    /// Each credential pair binds from its own nested section under this path and stays null when
    /// that section is missing.
    /// </summary>
    [RegisterOptions("MelviRio:Api")]
    public class ApiOptions
    {

        /// <summary>
        /// Gets or sets the base uri.
        /// </summary>
        public Uri BaseUri { get; set; }

        /// <summary>
        /// Gets or sets the PPKG basic credentials.
        /// </summary>
        public ApiBasicCredentials PpkgCredentials { get; set; }

        /// <summary>
        /// Gets or sets the ChargeBee Webhook basic credentials.
        /// </summary>
        public ApiBasicCredentials ChargeBeeEventCredentials { get; set; }

    }

}
