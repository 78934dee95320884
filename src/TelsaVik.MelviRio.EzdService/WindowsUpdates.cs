/*
 * Wraps one Windows Update Agent session: SearchForUpdates finds software updates that are neither
 * installed nor hidden and keeps them, DownloadUpdates downloads that kept set, and InstallUpdate
 * installs a single update. Download and install each start an asynchronous job, block the calling
 * thread polling once a second until it completes, then return its result. A search must run
 * first, or the download gets the initial empty collection.
 */
namespace TelsaVik.MelviRio.EzdService
{
    using System;
    using System.Threading;
    using Cogito.Autofac;
    using Microsoft.Extensions.Logging;
    using TelsaVik.MelviRio.EzdService.WindowsUpdateApi.Download;
    using TelsaVik.MelviRio.EzdService.WindowsUpdateApi.Install;
    using WUApiLib;

    /// <summary>
    /// Searches, downloads and installs software updates through the Windows Update Agent; the
    /// updates found by the last search are the ones downloaded.
    /// </summary>
    [RegisterAs(typeof(WindowsUpdates))]
    public class WindowsUpdates
    {
        private readonly ILogger logger;
        private readonly UpdateSession session = new UpdateSession();
        private UpdateCollection updates = new UpdateCollection();

        public WindowsUpdates(ILogger<WindowsUpdates> logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public ISearchResult SearchForUpdates()
        {
            logger.LogInformation("Searching for Windows updates");
            // The criteria use the agent's query syntax; Type='Software' leaves out driver
            // updates.
            var result = session.CreateUpdateSearcher().Search("IsInstalled=0 and IsHidden=0 and Type='Software'");
            updates = result.Updates;
            logger.LogInformation("Windows updates search returned {ResultCode} with {UpdateCount} updates", result.ResultCode, result.Updates?.Count);
            return result;
        }

        public IDownloadResult DownloadUpdates()
        {
            var downloader = session.CreateUpdateDownloader();
            downloader.Updates = updates;
            var job = downloader.BeginDownload(new DownloadProgressChanged(logger), new DownloadOnComplete(), new DownloadState());
            while (!job.IsCompleted)
            {
                Thread.Sleep(1000);
            }

            // Called only after the job completes, so it returns the finished overall result.
            return downloader.EndDownload(job);
        }

        public OperationResultCode InstallUpdate(IUpdate update)
        {
            logger.LogInformation("Installing Windows update {UpdateTitle}", update.Title);
            var installer = session.CreateUpdateInstaller();
            // A fresh collection holds only this update, so each call installs exactly one.
            installer.Updates = new UpdateCollection();
            installer.Updates.Add(update);
            var job = installer.BeginInstall(new InstallProgressChanged(logger), new InstallOnComplete(), new InstallState());
            while (!job.IsCompleted)
            {
                Thread.Sleep(1000);
            }

            // Only the overall result code is returned; per-update details are dropped.
            return installer.EndInstall(job).ResultCode;
        }
    }
}
