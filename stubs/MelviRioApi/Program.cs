// Stand-in for the MelviRio API (home base) and the Automate RMM server that the service talks to,
// for runs and tests on a machine that reaches neither. Settings (command line or environment):
// DeploymentId and BearerToken (the agent token's), Instructions (the instruction-set JSON file it
// answers), LocationId, DataPath (where it keeps what it was sent), FilesPath (installer files),
// FileCredentials:<file> ("user:password" that file asks for), Automate:UserName and
// Automate:Password. Everything it is sent is kept in DataPath for a run to read.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TelsaVik.MelviRio.Stubs.MelviRioApi
{
    public static class Program
    {
        private const int ComputerId = 1;

        public static void Main(string[] args) => Create(args).Run();

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var config = app.Configuration;
            var data = Directory.CreateDirectory(config["DataPath"] ?? "data").FullName;
            var accessTokens = new ConcurrentDictionary<string, bool>();
            var installerTokens = new ConcurrentDictionary<string, bool>();
            var gate = new object();

            void Record(string line)
            {
                lock (gate)
                {
                    File.AppendAllLines(Path.Combine(data, "automate.log"), new[] { line });
                }
            }

            bool SignedIn(HttpRequest request) => accessTokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty));

            string ListedComputer() => File.Exists(Path.Combine(data, "agent-downloaded")) ? File.ReadAllText(Path.Combine(data, "computer-name")) : null;

            app.MapGet("/generate_204", () => Results.NoContent());

            app.MapGet("/deployments/{id}/instructions", (string id, string serial, string chassis, string computername, HttpRequest request) =>
            {
                if (id != config["DeploymentId"] || request.Headers.Authorization != "Bearer " + config["BearerToken"])
                {
                    return Results.Unauthorized();
                }

                app.Logger.LogInformation("Instructions asked for by {ComputerName}, serial {Serial}, chassis {Chassis}", computername, serial, chassis);
                File.AppendAllLines(Path.Combine(data, "instructions-requests.log"), new[] { $"computername={computername} serial={serial} chassis={chassis}" });
                File.WriteAllText(Path.Combine(data, "computer-name"), computername);
                return Results.Text(File.ReadAllText(config["Instructions"]), "application/json");
            });

            app.MapGet("/deployments/{id}/locationid", () => Results.Text(config["LocationId"] ?? "0"));

            app.MapPost("/deployments/{id}/status", async (HttpRequest request) =>
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                lock (gate)
                {
                    var countPath = Path.Combine(data, "status-count");
                    var count = File.Exists(countPath) ? int.Parse(File.ReadAllText(countPath)) : 0;
                    File.WriteAllText(Path.Combine(data, "status.json"), body);
                    File.WriteAllText(countPath, (count + 1).ToString());
                }

                return Results.Ok();
            });

            app.MapGet("/files/{name}", (string name, HttpRequest request) =>
            {
                var credentials = config[$"FileCredentials:{name}"];
                if (credentials != null && request.Headers.Authorization != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)))
                {
                    return Results.Unauthorized();
                }

                var path = Path.Combine(config["FilesPath"] ?? "files", Path.GetFileName(name));
                return File.Exists(path) ? Results.File(Path.GetFullPath(path), "application/octet-stream") : Results.NotFound();
            });

            app.MapPost("/cwa/api/v1/apitoken", (SignIn signIn) =>
            {
                if (signIn.UserName != config["Automate:UserName"] || signIn.Password != config["Automate:Password"])
                {
                    Record($"sign-in refused for {signIn.UserName}");
                    return Results.Unauthorized();
                }

                var token = Guid.NewGuid().ToString("N");
                accessTokens[token] = true;
                // Real Automate access tokens lapse at the expiration they come with; this stub
                // reports dates one and eight hours ahead but keeps every token it issues valid
                // until the process ends.
                return Results.Json(new { AccessToken = token, TokenType = "Bearer", ExpirationDate = DateTime.UtcNow.AddHours(1), AbsoluteExpirationDate = DateTime.UtcNow.AddHours(8), UserId = 1, IsTwoFactorRequired = false });
            });

            app.MapPost("/cwa/api/v1/RemoteAgent/Installers", (InstallerTokenRequest tokenRequest, HttpRequest request) =>
            {
                if (!SignedIn(request))
                {
                    return Results.Unauthorized();
                }

                var installerToken = Guid.NewGuid().ToString("N");
                installerTokens[installerToken] = true;
                Record($"installer token issued for location {tokenRequest.LocationID}, installer type {tokenRequest.InstallerType}");
                return Results.Json(installerToken);
            });

            app.MapGet("/LabTech/Deployment.aspx", (string installerToken) =>
            {
                if (installerToken == null || !installerTokens.ContainsKey(installerToken))
                {
                    return Results.Unauthorized();
                }

                File.WriteAllText(Path.Combine(data, "agent-downloaded"), DateTime.UtcNow.ToString("O"));
                Record("agent installer downloaded");
                // Real Automate serves the agent installer here; this stub sends a short text
                // instead, so what it gives cannot be run as an installer.
                return Results.Bytes(Encoding.UTF8.GetBytes("Automate agent installer (stand-in)"), "application/octet-stream");
            });

            app.MapPost("/cwa/api/v1/Users/UpdateSecurityPermissions", (HttpRequest request) =>
            {
                if (!SignedIn(request))
                {
                    return Results.Unauthorized();
                }

                Record("user security permissions refreshed");
                return Results.Ok();
            });

            app.MapGet("/cwa/api/v1/Computers", (string condition, HttpRequest request) =>
            {
                if (!SignedIn(request))
                {
                    return Results.Unauthorized();
                }

                var name = ListedComputer();
                // Real Automate evaluates the condition expression, while this stub only looks for
                // the remembered computer name in single quotes anywhere in it, ignoring case, so
                // any condition that quotes the name matches.
                var listed = name != null && (condition ?? string.Empty).Contains($"'{name}'", StringComparison.OrdinalIgnoreCase);
                return Results.Json(listed ? new[] { new { Id = ComputerId, ComputerName = name } } : Array.Empty<object>());
            });

            app.MapPost("/cwa/api/v1/Computers/Move", (MoveComputerContent move, HttpRequest request) =>
            {
                if (!SignedIn(request))
                {
                    return Results.Unauthorized();
                }

                Record($"computers {string.Join(",", move.EntityIds ?? new List<int>())} (entity type {move.EntityType}) moved to {move.TargetId} (target type {move.TargetType})");
                return Results.Ok();
            });

            app.MapPost("/cwa/api/v1/Computers/{computerId}/Scripts", (int computerId, Script script, HttpRequest request) =>
            {
                if (!SignedIn(request))
                {
                    return Results.Unauthorized();
                }

                if (computerId != ComputerId || ListedComputer() == null)
                {
                    return Results.NotFound($"No computer with id {computerId}");
                }

                if (script.Id <= 0)
                {
                    return Results.BadRequest($"No script with id {script.Id}");
                }

                Record($"script {script.Id} ({script.Name}) run on computer {computerId}");
                return Results.Ok();
            });

            return app;
        }

        private record SignIn(string UserName, string Password);

        private record InstallerTokenRequest(int LocationID, int InstallerType);

        private record MoveComputerContent(int EntityType, List<int> EntityIds, int TargetType, int TargetId);

        private record Script(int Id, string Name);
    }
}
