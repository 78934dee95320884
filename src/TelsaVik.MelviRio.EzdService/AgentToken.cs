/*
 * Decodes the configured agent token, a Base64 string of UTF-8 JSON, into a bearer token and
 * deployment id; AssemblyModule registers GetToken so AgentToken can be resolved, and every
 * failure reaches the resolver as an exception.
 */
using System;
using System.Net.Http;
using System.Text;
using Cogito.Autofac;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using TelsaVik.MelviRio.Shared.Models;

namespace TelsaVik.MelviRio.EzdService
{
    public class AgentToken
    {
        public string BearerToken { get; set;}
        public Guid DeploymentId { get; set;}
    }
    [RegisterAs(typeof(AgentTokenProvider))]
    public class AgentTokenProvider
    {
        private readonly IOptions<AgentOptions> options;

        public AgentTokenProvider(IOptions<AgentOptions> options) => this.options = options ?? throw new ArgumentNullException(nameof(options));

        public AgentToken GetToken()
        {
            if (string.IsNullOrWhiteSpace(options.Value.Token))
            {
                throw new Exception("Missing agent token.");
            }
            // Text that is not valid Base64 throws FormatException here, before the checks below
            // run.
            var rawToken = Convert.FromBase64String(options.Value.Token);
            if(rawToken.Length == 0)
            {
                throw new Exception("Invalid agent token.");
            }
            var tokenStr = Encoding.UTF8.GetString(rawToken);
            if (string.IsNullOrWhiteSpace(tokenStr))
            {
                throw new Exception("Invalid agent token.");
            }
            // Only BearerToken is checked; a JSON object without DeploymentId still yields a
            // token.
            var token = JsonConvert.DeserializeObject<AgentToken>(tokenStr);
            
            if(string.IsNullOrEmpty(token.BearerToken))
            {
                throw new Exception("Bearer token is null");
            }

            return token;
        }
    }
}
