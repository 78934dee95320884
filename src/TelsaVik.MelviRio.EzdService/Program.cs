/*
 * Hosts the agent through the .NET generic host, as a Windows service when started as one, with an
 * Autofac container filled from both modules, the configuration and Serilog.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TelsaVik.MelviRio.Components.Configuration;
using TelsaVik.MelviRio.Components.Serilog;

namespace TelsaVik.MelviRio.EzdService
{
    /// <summary>
    /// Runs the agent as the Windows service EZDService (or as a console program elsewhere).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Run blocks until the host shuts down.
        /// </summary>
        public static void Main(string[] args) => CreateHostBuilder(args).Build().Run();

        public static IHostBuilder CreateHostBuilder(string[] args) => Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .UseServiceProviderFactory(new AutofacServiceProviderFactory(builder =>
            {
                builder.RegisterModule<Components.AssemblyModule>();
                builder.RegisterModule<AssemblyModule>();
                builder.RegisterConfiguration();
                builder.RegisterSerilog();
            }));
    }
}
