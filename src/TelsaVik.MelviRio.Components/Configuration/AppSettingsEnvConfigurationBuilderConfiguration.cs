using Cogito.Autofac;
using Cogito.Extensions.Configuration.Autofac;

using Microsoft.Extensions.Configuration;

namespace TelsaVik.MelviRio.Components.Configuration
{

    /// <summary>
    /// Provides logic to load the runtime configuration from environment variables.
    /// </summary>
    [RegisterOrder(0)]
    [RegisterAs(typeof(IConfigurationBuilderConfiguration))]
    class AppSettingsEnvConfigurationBuilderConfiguration : IConfigurationBuilderConfiguration
    {

        /// <summary>
        /// Configures settings paths concerning app settings.
        /// </summary>
        /// <param name="builder"></param>
        public IConfigurationBuilder Apply(IConfigurationBuilder builder)
        {

            // Added after the JSON files, so environment variables win over any file value for the
            // same key.
            builder = builder.AddEnvironmentVariables();

            return builder;
        }

    }

}
