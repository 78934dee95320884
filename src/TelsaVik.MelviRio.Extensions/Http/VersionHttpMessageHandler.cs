/*
 * Adds a header carrying an assembly's informational version to each outgoing HTTP request, then
 * passes the request on to the inner handler. If no assembly is given, the entry assembly is used.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace TelsaVik.MelviRio.Extensions.Http
{
    // Add a version header to outgoing requests so downstream apis can get
    // diagnostic / version information if they need to
    public class VersionHttpMessageHandler : DelegatingHandler
    {
        private const string VERSION_HEADER_NAME = "X-TelsaVik-MelviRio-Version";

        private readonly Assembly assembly;

        /// <summary>
        /// If the entry assembly is unavailable, GetEntryAssembly returns null and the chained
        /// constructor throws ArgumentNullException.
        /// </summary>
        public VersionHttpMessageHandler() : this(Assembly.GetEntryAssembly())
        {
        }

        public VersionHttpMessageHandler(HttpMessageHandler innerHandler) : this(Assembly.GetEntryAssembly(), innerHandler)
        {
        }

        public VersionHttpMessageHandler(Assembly assembly)
        {
            this.assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
        }

        public VersionHttpMessageHandler(Assembly assembly, HttpMessageHandler innerHandler) : base(innerHandler)
        {
            this.assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The attribute is read again on every send. An assembly without the attribute yields
            // null, and no header is added.
            string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            if (version != null)
            {
                // TryAddWithoutValidation skips header format checks, so the version text is sent
                // as it is.
                if (string.IsNullOrEmpty(version) == false)
                    request.Headers.TryAddWithoutValidation(VERSION_HEADER_NAME, version);
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
