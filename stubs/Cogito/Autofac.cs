// Stand-in for Cogito.Autofac (not served by any registry here): attribute-driven Autofac registration.
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Cogito.Autofac.DependencyInjection;
using Cogito.Extensions.Options.Configuration.Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cogito.Autofac
{
    /// <summary>
    /// An Autofac module whose registrations are made by <see cref="Register"/>.
    /// </summary>
    public abstract class ModuleBase : global::Autofac.Module
    {
        protected override void Load(ContainerBuilder builder) => Register(builder);

        protected abstract void Register(ContainerBuilder builder);
    }

    /// <summary>
    /// Registers the marked type as the given service.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RegisterAsAttribute : Attribute
    {
        public RegisterAsAttribute(Type type) => Type = type ?? throw new ArgumentNullException(nameof(type));

        public Type Type { get; }
    }

    /// <summary>
    /// Orders attribute registrations, lowest first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterOrderAttribute : Attribute
    {
        public RegisterOrderAttribute(int order) => Order = order;

        public int Order { get; }
    }

    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Registers every type of the assembly marked with <see cref="RegisterAsAttribute"/> or
        /// <see cref="RegisterOptionsAttribute"/>, in <see cref="RegisterOrderAttribute"/> order.
        /// </summary>
        public static ContainerBuilder RegisterFromAttributes(this ContainerBuilder builder, Assembly assembly)
        {
            var types = assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract)
                .OrderBy(t => t.GetCustomAttribute<RegisterOrderAttribute>()?.Order ?? 0);

            foreach (var type in types)
            {
                foreach (var registerAs in type.GetCustomAttributes<RegisterAsAttribute>())
                {
                    builder.RegisterType(type).As(registerAs.Type);
                }

                var options = type.GetCustomAttribute<RegisterOptionsAttribute>();
                if (options != null)
                {
                    typeof(ContainerBuilderExtensions).GetMethod(nameof(RegisterOptions), BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(type)
                        .Invoke(null, new object[] { builder, options.Path });
                }
            }

            return builder;
        }

        static void RegisterOptions<TOptions>(ContainerBuilder builder, string path) where TOptions : class
        {
            builder.Populate(services => services.AddOptions<TOptions>()
                .Configure<IConfiguration>((options, configuration) => configuration.GetSection(path).Bind(options))
                .ValidateDataAnnotations());
        }
    }
}
