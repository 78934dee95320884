// Stand-in for Cogito.Extensions.Options.Configuration.Autofac (not served by any registry here).
using System;

namespace Cogito.Extensions.Options.Configuration.Autofac
{
    /// <summary>
    /// Binds the marked options type from the configuration section at <see cref="Path"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterOptionsAttribute : Attribute
    {
        public RegisterOptionsAttribute(string path) => Path = path ?? throw new ArgumentNullException(nameof(path));

        public string Path { get; }
    }
}
