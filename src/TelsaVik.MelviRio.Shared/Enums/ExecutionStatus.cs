namespace TelsaVik.MelviRio.Shared.Enums
{
    /// <summary>
    /// Outcome of a deployment, or of one of its steps.
    /// </summary>
    public enum ExecutionStatus
    {
        NotExecuted,
        InProgress,
        Completed,
        CompletedWithErrors,
        TestPassed,
        Skipped,
        Failed,
        Error,
        Aborted,
    }
}
