/*
 * Registers attributed components, the decoded agent token, data protection and a named HTTP
 * client whose base address comes from ApiOptions and whose requests carry that token as bearer.
 */
using System.Reflection;
using Autofac;
using Cogito.Autofac;
using Cogito.Autofac.DependencyInjection;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using TelsaVik.MelviRio.Components.Api;
using TelsaVik.MelviRio.Components.Serilog;
using TelsaVik.MelviRio.EzdService.ToolshedApi;

namespace TelsaVik.MelviRio.EzdService
{
    /// <summary>
    /// Registers application components.
    /// </summary>
    public class AssemblyModule : ModuleBase
    {
        protected override void Register(ContainerBuilder builder)
        {
            builder.RegisterFromAttributes(typeof(AssemblyModule).Assembly);
            // A factory registration: each resolve of AgentToken calls GetToken again, so decoding
            // errors appear where the token is first needed, not when the container is built.
            builder.Register(p => p.Resolve<AgentTokenProvider>().GetToken());
            // Supplies the data protection services EzdInstructionManager uses to encrypt its
            // cached instructions.
            builder.Populate(services => services.AddDataProtection());            
            RegisterMelviRioHttpClients(builder);
        }

        private static void RegisterMelviRioHttpClients(ContainerBuilder builder)
        {
            // The configure callback runs each time a client named "MelviRioApi" is created, so
            // base address and bearer header are re-read on each creation.
            builder.Populate(services => services.AddHttpClient("MelviRioApi", (provider, client) =>
            {
                var options = provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>();
                client.BaseAddress = options.Value.BaseUri;
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                var token = provider.GetRequiredService<AgentToken>();
                // A missing or bad token throws here, so creating the client fails.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.BearerToken);
            }));
        }
    }
}
