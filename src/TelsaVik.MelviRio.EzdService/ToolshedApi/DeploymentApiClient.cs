/*
 * Talks to the deployment HTTP API through the named "MelviRioApi" client, using the deployment id
 * held by the injected AgentToken to build relative request paths. It fetches a deployment's
 * instruction set from the host's serial, chassis and computer name, looks up an integer location
 * id for a given deployment, and posts status updates. The two fetch methods are asynchronous and
 * throw on non-success status codes. RecordStatus is synchronous and reports failure as false
 * instead of throwing. The constructor also fixes the log directory paths on the system drive.
 */
using Cogito.Autofac;

using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

using Newtonsoft.Json;

using TelsaVik.MelviRio.Shared.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelsaVik.MelviRio.EzdService.ToolshedApi
{
    [RegisterAs(typeof(DeploymentApiClient))]
    public class DeploymentApiClient
    {
        private readonly HttpClient http;
        private readonly AgentToken token;
        private readonly ILogger logger;
        /// <summary>
        /// Root folder named "EzDeploy" on the drive that holds the system directory; logsDirectory
        /// is its "Logging" subfolder.
        /// </summary>
        public readonly string logsHomeDirectory;
        public readonly string logsDirectory;

        public DeploymentApiClient(
            IHttpClientFactory http,
            AgentToken token,
            ILogger<DeploymentApiClient> logger,
            IOptions<AgentOptions> options)
        {

            // Uses the named "MelviRioApi" client, so the relative URIs below resolve against that
            // client's configured base address.
            this.http = http?.CreateClient("MelviRioApi") ?? throw new ArgumentNullException(nameof(http));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.token = token ?? throw new ArgumentNullException(nameof(token));

            // With a system directory of "C:\Windows\system32" the root is "C:\", giving
            // "C:\EzDeploy" and "C:\EzDeploy\Logging"; "/" is used when no root comes back.
            logsHomeDirectory = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "/", "EzDeploy");
            logsDirectory = Path.Combine(logsHomeDirectory, "Logging");
        }

             
        /// <summary>
        /// Sends GET deployments/{DeploymentId}/instructions with the three host values as query
        /// parameters, then deserializes the body with Newtonsoft.Json.
        /// </summary>
        public async Task<InstructionSet> GetInstructionsAsync(string computerName, string serial, string chassis, CancellationToken cancellationToken)
        {

            var queryString = new Dictionary<string, string>()
            {
                { "serial", serial },
                { "chassis", chassis },
                { "computername", computerName }
            };
            var uri = $"deployments/{token.DeploymentId}/instructions";
            // AddQueryString URL-encodes each value and appends it, for example
            // "...instructions?serial=A1&chassis=B2&computername=PC01".
            var newUri = QueryHelpers.AddQueryString(uri, queryString);
            var request = new HttpRequestMessage(HttpMethod.Get, newUri);

            var response = await http.SendAsync(request, cancellationToken);
           
            // Throws HttpRequestException on any non-2xx status, so no body is parsed for a failed
            // call.
            response.EnsureSuccessStatusCode();            
            var returned = await response.Content.ReadAsStringAsync(cancellationToken);
            return JsonConvert.DeserializeObject<InstructionSet>(returned);
        }

        /// <summary>
        /// Takes the deployment id as an argument instead of reading it from the token.
        /// </summary>
        public async Task<int> GetDeploymentLocationId(Guid oneTouchDeploymentId, CancellationToken cancellationToken)
        {
            var uri = $"deployments/{oneTouchDeploymentId}/locationid";           
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            
            var response = await http.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync(cancellationToken);


            // The body must be a bare integer; text such as "42" gives 42, while empty or
            // non-numeric content gives 0.
            return int.TryParse(content, out var locationId) ? locationId : 0;
        }

        /// <summary>
        /// Blocks on a synchronous Send, so the caller's thread waits for the round trip.
        /// </summary>
        public bool RecordStatus(EzdStatus status)
        {
            var data = JsonConvert.SerializeObject(status);
            var content = new StringContent(data, Encoding.UTF8, "application/json");

            var uri = $"deployments/{token.DeploymentId}/status";
            // Only writes a log line; the request is still sent whatever the bearer token holds.
            if (token.BearerToken == null)
                logger.LogInformation("null token");
            var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Content = content;
            var response = http.Send(request);
            // A non-success status is logged and returned as false rather than thrown.
            if (!response.IsSuccessStatusCode)
                logger.LogInformation("Response from server {code}", response.StatusCode);
            return response.IsSuccessStatusCode;
        }

    }    
}
