/*
 * Autofac module that registers this assembly's attribute-marked types and adds a memory cache
 * through the Microsoft service collection. Among those types is a nested startable that logs the
 * entry assembly's informational version once the container starts.
 */
using System;
using System.Reflection;

using Autofac;

using Cogito.Autofac;
using Cogito.Autofac.DependencyInjection;
using Cogito.Extensions.Options.Configuration.Autofac;

using Microsoft.Extensions.DependencyInjection;

namespace TelsaVik.MelviRio.Components
{

    public class AssemblyModule : ModuleBase
    {

        /// <summary>
        /// Logs the version of the executing application on startup.
        /// </summary>
        [RegisterAs(typeof(IStartable))]
        class BannerLogger : IStartable
        {

            readonly Serilog.ILogger logger;

            /// <summary>
            /// Initializes a new instance.
            /// </summary>
            /// <param name="logger"></param>
            public BannerLogger(Serilog.ILogger logger)
            {
                // A null logger is rejected here, so Start can log without checking.
                this.logger = logger ?? throw new ArgumentException(nameof(logger));
            }

            /// <summary>
            /// Starts the startup task.
            /// </summary>
            public void Start()
            {
                try
                {
                    // Indexing [0] throws if the entry assembly has no informational-version
                    // attribute, and GetEntryAssembly can return null under some hosts; both cases
                    // land in the catch below.
                    var version = (Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)[0] as AssemblyInformationalVersionAttribute)?.InformationalVersion;
                    if (version != null)
                        logger.Information($"MSP Toolshed Version: {version}");
                }
                catch (Exception e)
                {
                    // Errors are logged, not rethrown, so a missing version never stops container
                    // startup.
                    logger.Error(e, "Error logging deploy version.");
                }
            }

        }

        protected override void Register(ContainerBuilder builder)
        {

            // This attribute scan is how BannerLogger and the configuration builder classes get
            // registered.
            builder.RegisterFromAttributes(typeof(AssemblyModule).Assembly);
            // Bridges Microsoft.Extensions.DependencyInjection registrations into the Autofac
            // builder, so IMemoryCache can be resolved from the container.
            builder.Populate(services =>
            {
                services.AddMemoryCache();
            });

        }

    }

}
