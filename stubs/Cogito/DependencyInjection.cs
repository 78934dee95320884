// Stand-in for Cogito.Autofac.DependencyInjection (not served by any registry here).
using System;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Cogito.Autofac.DependencyInjection
{
    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Hands the services that <paramref name="configure"/> adds on to Autofac.
        /// </summary>
        public static ContainerBuilder Populate(this ContainerBuilder builder, Action<IServiceCollection> configure)
        {
            var services = new ServiceCollection();
            configure(services);
            AutofacRegistration.Populate(builder, services);
            return builder;
        }
    }
}
