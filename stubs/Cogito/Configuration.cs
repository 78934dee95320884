// Stand-in for Cogito.Extensions.Configuration.Autofac (not served by any registry here).
using Microsoft.Extensions.Configuration;

namespace Cogito.Extensions.Configuration.Autofac
{
    /// <summary>
    /// Adds sources to the configuration builder.
    /// </summary>
    public interface IConfigurationBuilderConfiguration
    {
        IConfigurationBuilder Apply(IConfigurationBuilder builder);
    }
}
