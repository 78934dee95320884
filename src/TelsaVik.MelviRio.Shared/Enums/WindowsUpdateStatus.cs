namespace TelsaVik.MelviRio.Shared.Enums
{
    /// <summary>
    /// Where a deployment stands with its Windows updates.
    /// </summary>
    public enum WindowsUpdateStatus
    {
        NeedToCheckForUpdates,
        CheckingForUpdates,
        Completed,
        Skipped,
    }
}
