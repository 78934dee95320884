using System.Collections.Generic;
using System.Linq;

using Autofac;

using Cogito.Extensions.Configuration.Autofac;

using Microsoft.Extensions.Configuration;

namespace TelsaVik.MelviRio.Components.Configuration
{

    /// <summary>
    /// Configuration set-up for programs built on the MelviRio components.
    /// </summary>
    public static class ContainerBuilderExtensions
    {

        /// <summary>
        /// Registers the <see cref="IConfiguration"/> built by the registered
        /// <see cref="IConfigurationBuilderConfiguration"/> instances, in their registration order.
        /// </summary>
        public static ContainerBuilder RegisterConfiguration(this ContainerBuilder builder)
        {
            builder.Register(c => c.Resolve<IEnumerable<IConfigurationBuilderConfiguration>>()
                    .Aggregate<IConfigurationBuilderConfiguration, IConfigurationBuilder>(new ConfigurationBuilder(), (b, configuration) => configuration.Apply(b))
                    .Build())
                .As<IConfiguration>()
                .SingleInstance();
            return builder;
        }

    }

}
