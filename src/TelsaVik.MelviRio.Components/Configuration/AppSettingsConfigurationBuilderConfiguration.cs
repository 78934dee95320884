/*
 * Adds a fixed chain of optional JSON settings files to the configuration builder: defaults, local
 * defaults, main settings, then local settings. Each tier is looked up first in the working
 * directory and then in a bin subfolder, and a later file overrides keys set by an earlier one.
 */
using System.IO;

using Cogito.Autofac;
using Cogito.Extensions.Configuration.Autofac;

using Microsoft.Extensions.Configuration;

namespace TelsaVik.MelviRio.Components.Configuration
{

    /// <summary>
    /// Provides logic to load the default runtime configuration from JSON.
    /// </summary>
    [RegisterOrder(int.MinValue)]
    [RegisterAs(typeof(IConfigurationBuilderConfiguration))]
    class AppSettingsConfigurationBuilderConfiguration : IConfigurationBuilderConfiguration
    {

        /// <summary>
        /// Configures settings paths concerning app settings.
        /// </summary>
        /// <param name="builder"></param>
        public IConfigurationBuilder Apply(IConfigurationBuilder builder)
        {

            // add app settings
            builder = builder.AddJsonFile("appsettings.default.json", true);
            // Passing true marks each file optional, so an absent file is skipped. Because the bin
            // copy comes after the root copy, bin wins for a key set in both.
            builder = builder.AddJsonFile(Path.Combine("bin", "appsettings.default.json"), true);
            builder = builder.AddJsonFile("appsettings.default.local.json", true);
            builder = builder.AddJsonFile(Path.Combine("bin", "appsettings.default.local.json"), true);
            builder = builder.AddJsonFile("appsettings.json", true);
            builder = builder.AddJsonFile(Path.Combine("bin", "appsettings.json"), true);
            // The local files are added last, so a key in appsettings.local.json overrides the
            // same key in appsettings.json and both default files.
            builder = builder.AddJsonFile("appsettings.local.json", true);
            builder = builder.AddJsonFile(Path.Combine("bin", "appsettings.local.json"), true);

            return builder;
        }

    }

}
