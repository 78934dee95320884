using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using TelsaVik.MelviRio.EzdService;
using Xunit;

namespace TelsaVik.MelviRio.Tests
{
    public class BuildNotificationTests
    {
        private const string NoticeKey = "SOFTWARE/Microsoft/Windows/CurrentVersion/Policies/System";
        private const string LostModeKey = "SOFTWARE/Microsoft/Windows NT/CurrentVersion/Winlogon/LostMode";

        [Fact]
        public async Task NoticeValues_AreSetInThe32BitView_ThenCleared()
        {
            await using var deployment = await Deployment.StartAsync();
            // The 64-bit notice key is created as well, so that the later check can show nothing
            // was written there.
            foreach (var key in new[] { $"Registry32/LocalMachine/{NoticeKey}", $"Registry32/LocalMachine/{LostModeKey}", $"Registry64/LocalMachine/{NoticeKey}" })
            {
                Directory.CreateDirectory(deployment.In("registry", key));
            }

            var manager = deployment.Host().Services.GetRequiredService<BuildNotificationManager>();
            manager.SetBuildNotificationRegKeyValue("legalnoticecaption", "Setting up");
            manager.SetLostModeRegistryValue("Setting up");
            // Written straight to the value file, as lost mode switched on, so the later delete
            // has to remove this value too.
            File.WriteAllText(deployment.In("registry", "Registry32", "LocalMachine", LostModeKey, "EnableLostMode"), "1");

            Assert.Equal("Setting up", manager.GetBuildNotificationRegKeyValue("legalnoticecaption"));
            Assert.Equal("Setting up", File.ReadAllText(deployment.In("registry", "Registry32", "LocalMachine", LostModeKey, "LostModeMessage")));
            Assert.Empty(Directory.GetFiles(deployment.In("registry", "Registry64", "LocalMachine", NoticeKey)));

            // An empty caption still leaves a value file, which reads back as an empty string
            // rather than null.
            manager.SetBuildNotificationRegKeyValue("legalnoticecaption", string.Empty);
            manager.DeleteLostModeRegistryValues();

            Assert.Equal(string.Empty, manager.GetBuildNotificationRegKeyValue("legalnoticecaption"));
            Assert.Empty(Directory.GetFiles(deployment.In("registry", "Registry32", "LocalMachine", LostModeKey)));

            // Lost mode left on without its message is cleared too.
            File.WriteAllText(deployment.In("registry", "Registry32", "LocalMachine", LostModeKey, "EnableLostMode"), "1");
            manager.DeleteLostModeRegistryValues();
            Assert.Empty(Directory.GetFiles(deployment.In("registry", "Registry32", "LocalMachine", LostModeKey)));
        }

        [Fact]
        public async Task MissingKeys_LeaveEverythingAlone()
        {
            await using var deployment = await Deployment.StartAsync();
            var manager = deployment.Host().Services.GetRequiredService<BuildNotificationManager>();

            manager.SetBuildNotificationRegKeyValue("legalnoticecaption", "Setting up");
            manager.SetLostModeRegistryValue("Setting up");
            manager.DeleteLostModeRegistryValues();

            Assert.Null(manager.GetBuildNotificationRegKeyValue("legalnoticecaption"));
            // Deployment never creates the registry folder, so every key opens as null and no
            // folder is made by any of the calls.
            Assert.False(Directory.Exists(deployment.In("registry")));
        }
    }
}
