namespace MeldeDor.Client.Executor;

internal enum ResetState
{
    Done,
    Skipped,
    Failed
}
