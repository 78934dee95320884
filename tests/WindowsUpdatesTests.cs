/*
 * Seeds two pending updates in the deployment folder and walks WindowsUpdates through searching,
 * downloading and installing the first. After the install, a reboot must be flagged and a new
 * search must find only KB2.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using TelsaVik.MelviRio.EzdService;
using WUApiLib;
using Xunit;

namespace TelsaVik.MelviRio.Tests
{
    public class WindowsUpdatesTests
    {
        [Fact]
        public async Task PendingUpdates_AreFoundDownloadedAndInstalled_OneAtATime()
        {
            await using var deployment = await Deployment.StartAsync();
            // One update per line, named by its title.
            File.WriteAllLines(deployment.In("pending-updates.txt"), new[] { "KB1", "KB2" });
            var updates = deployment.Host().Services.GetRequiredService<WindowsUpdates>();

            var search = updates.SearchForUpdates();
            Assert.Equal(OperationResultCode.orcSucceeded, search.ResultCode);
            Assert.Equal(2, search.Updates.Count);
            Assert.Equal(OperationResultCode.orcSucceeded, updates.DownloadUpdates().ResultCode);
            Assert.Equal(OperationResultCode.orcSucceeded, updates.InstallUpdate(search.Updates[0]));

            // A new SystemInformation reads the reboot flag fresh.
            Assert.True(new SystemInformation().RebootRequired);
            Assert.Equal("KB2", Assert.Single(updates.SearchForUpdates().Updates).Title);
        }
    }
}
