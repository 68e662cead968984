/*
 * Three reset outcomes: clean, skipped or failed.
 */
namespace MeldeDor.Client.Executor;

internal enum ResetState
{
    Clean,
    Skipped,
    Failed
}
