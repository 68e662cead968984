/*
 * Steps for leaving a server; quitting and world reset take a millisecond budget.
 */
using MeldeDor.Client.Executor;

namespace MeldeDor.Client.Launcher;

internal interface ILeaveSteps
{
    void QuitServer(int budgetMs);
    void StopScripts();
    ResetOutcome ResetWorld(int budgetMs);
    void ResetCore();
}
