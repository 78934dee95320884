using Autofac;

using Cogito.Autofac.DependencyInjection;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Serilog;

namespace TelsaVik.MelviRio.Components.Serilog
{

    /// <summary>
    /// Serilog set-up for programs built on the MelviRio components.
    /// </summary>
    public static class ContainerBuilderExtensions
    {

        /// <summary>
        /// Registers Serilog, read from the "Serilog" configuration section and enriched from the log
        /// context, as Serilog.ILogger, as the static Log.Logger and behind Microsoft ILogger&lt;T&gt;.
        /// Call it last, so that no later registration replaces its logger factory.
        /// </summary>
        public static ContainerBuilder RegisterSerilog(this ContainerBuilder builder)
        {
            return builder.Populate(services => services.AddSerilog((provider, configuration) => configuration
                .ReadFrom.Configuration(provider.GetRequiredService<IConfiguration>())
                .Enrich.FromLogContext()));
        }

    }

}
