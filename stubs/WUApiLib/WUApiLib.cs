// Stand-in for the Windows Update Agent's COM library (WUApiLib) off Windows, with only the
// members the service uses. The pending updates are the lines of the text file that the
// WUA_PENDING_UPDATES environment variable names (none when it is unset); installing one takes
// its line off the file and makes a reboot required for the rest of the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WUApiLib
{
    public enum OperationResultCode
    {
        orcNotStarted,
        orcInProgress,
        orcSucceeded,
        orcSucceededWithErrors,
        orcFailed,
        orcAborted,
    }

    public interface IUpdate
    {
        string Title { get; }
    }

    public interface IUpdateException
    {
        string Message { get; }
    }

    public class UpdateCollection : List<IUpdate>
    {
    }

    public interface ISearchResult
    {
        OperationResultCode ResultCode { get; }
        UpdateCollection Updates { get; }
        List<IUpdateException> Warnings { get; }
    }

    public interface IDownloadResult
    {
        OperationResultCode ResultCode { get; }
    }

    public interface IInstallationResult
    {
        OperationResultCode ResultCode { get; }
    }

    public interface IDownloadJob
    {
        bool IsCompleted { get; }
    }

    public interface IInstallationJob
    {
        bool IsCompleted { get; }
    }

    public interface IDownloadProgress
    {
        int PercentComplete { get; }
    }

    public interface IInstallationProgress
    {
        int PercentComplete { get; }
    }

    public interface IDownloadProgressChangedCallbackArgs
    {
        IDownloadProgress Progress { get; }
    }

    public interface IInstallationProgressChangedCallbackArgs
    {
        IInstallationProgress Progress { get; }
    }

    public interface IDownloadCompletedCallbackArgs
    {
    }

    public interface IInstallationCompletedCallbackArgs
    {
    }

    public interface IDownloadProgressChangedCallback
    {
        void Invoke(IDownloadJob downloadJob, IDownloadProgressChangedCallbackArgs callbackArgs);
    }

    public interface IDownloadCompletedCallback
    {
        void Invoke(IDownloadJob downloadJob, IDownloadCompletedCallbackArgs callbackArgs);
    }

    public interface IInstallationProgressChangedCallback
    {
        void Invoke(IInstallationJob installationJob, IInstallationProgressChangedCallbackArgs callbackArgs);
    }

    public interface IInstallationCompletedCallback
    {
        void Invoke(IInstallationJob installationJob, IInstallationCompletedCallbackArgs callbackArgs);
    }

    public class SystemInformation
    {
        internal static bool UpdateInstalled;

        public bool RebootRequired => UpdateInstalled;
    }

    public class UpdateSession
    {
        public UpdateSearcher CreateUpdateSearcher() => new UpdateSearcher();

        public UpdateDownloader CreateUpdateDownloader() => new UpdateDownloader();

        public UpdateInstaller CreateUpdateInstaller() => new UpdateInstaller();

        internal static string PendingFile => Environment.GetEnvironmentVariable("WUA_PENDING_UPDATES");

        internal static List<string> Pending() =>
            File.Exists(PendingFile) ? File.ReadAllLines(PendingFile).Where(l => l.Trim().Length > 0).ToList() : new List<string>();
    }

    public class UpdateSearcher
    {
        /// <summary>
        /// Every pending update fits the criteria here.
        /// </summary>
        public ISearchResult Search(string criteria)
        {
            var updates = new UpdateCollection();
            updates.AddRange(UpdateSession.Pending().Select(title => new Update(title)));
            return new Result { Updates = updates };
        }
    }

    public class UpdateDownloader
    {
        public UpdateCollection Updates { get; set; }

        /// <summary>
        /// The Windows Update Agent returns from BeginDownload at once and calls back later, while
        /// this stub makes every progress call and the completed call on the caller's thread before
        /// returning, so the job it hands back is already complete.
        /// </summary>
        public IDownloadJob BeginDownload(object onProgressChanged, object onCompleted, object state)
        {
            var job = new Job();
            foreach (var percent in new[] { 50, 100 })
            {
                ((IDownloadProgressChangedCallback)onProgressChanged).Invoke(job, new Progress(percent));
            }

            job.IsCompleted = true;
            ((IDownloadCompletedCallback)onCompleted).Invoke(job, new Progress(100));
            return job;
        }

        public IDownloadResult EndDownload(IDownloadJob job) => new Result();
    }

    public class UpdateInstaller
    {
        public UpdateCollection Updates { get; set; }

        /// <summary>
        /// The real agent installs in the background after BeginInstall returns; here the whole
        /// install runs synchronously, and the installed titles are off the pending file before the
        /// method returns.
        /// </summary>
        public IInstallationJob BeginInstall(object onProgressChanged, object onCompleted, object state)
        {
            var job = new Job();
            ((IInstallationProgressChangedCallback)onProgressChanged).Invoke(job, new Progress(50));
            var titles = Updates.Select(u => u.Title).ToList();
            File.WriteAllLines(UpdateSession.PendingFile, UpdateSession.Pending().Where(l => !titles.Contains(l)));
            SystemInformation.UpdateInstalled = true;
            ((IInstallationProgressChangedCallback)onProgressChanged).Invoke(job, new Progress(100));
            job.IsCompleted = true;
            ((IInstallationCompletedCallback)onCompleted).Invoke(job, new Progress(100));
            return job;
        }

        public IInstallationResult EndInstall(IInstallationJob job) => new Result();
    }

    class Update : IUpdate
    {
        public Update(string title) => Title = title;

        public string Title { get; }
    }

    class Result : ISearchResult, IDownloadResult, IInstallationResult
    {
        /// <summary>
        /// Every search, download and install result here reports orcSucceeded, whatever was asked,
        /// unlike the real agent's results, which reflect what happened.
        /// </summary>
        public OperationResultCode ResultCode => OperationResultCode.orcSucceeded;

        public UpdateCollection Updates { get; set; }

        public List<IUpdateException> Warnings { get; } = new List<IUpdateException>();
    }

    class Job : IDownloadJob, IInstallationJob
    {
        public bool IsCompleted { get; set; }
    }

    class Progress : IDownloadProgress, IInstallationProgress, IDownloadProgressChangedCallbackArgs, IInstallationProgressChangedCallbackArgs,
        IDownloadCompletedCallbackArgs, IInstallationCompletedCallbackArgs
    {
        public Progress(int percent) => PercentComplete = percent;

        public int PercentComplete { get; }

        IDownloadProgress IDownloadProgressChangedCallbackArgs.Progress => this;

        IInstallationProgress IInstallationProgressChangedCallbackArgs.Progress => this;
    }
}
