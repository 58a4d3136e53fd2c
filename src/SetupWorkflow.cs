/*
 * Runs the setup sequence against an ISetupSystem, reports each stage through an optional progress
 * sink, and returns a SetupOutcome for every exit instead of throwing. A client is downloaded and
 * installed only when none is found, and a found but incompatible client stops the run at once.
 * Cancellation, SetupFailure codes and any other exception map to the Cancelled or Failed stage
 * with an error code.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxneMex {
/// <summary>Executes install/repair/connect workflow and returns only allow-listed outcome codes.</summary>
public sealed class SetupWorkflow
{
    private readonly ISetupSystem system;
    /// <summary>
    /// Reentry guard that is 1 while a run is in progress; it is set by compare-exchange and
    /// cleared in finally.
    /// </summary>
    private int running;
    public SetupStage Stage { get; private set; }
    public SetupWorkflow(ISetupSystem system)
    { this.system = system; Stage = SetupStage.Welcome; }
    private void Move(SetupStage next, IProgress<SetupStage> progress)
    { Stage = next; if (progress != null) progress.Report(next); }
    public async Task<SetupOutcome> RunAsync(IProgress<SetupStage> stage, IProgress<int> progress, CancellationToken token)
    {
        // A second concurrent call returns OPERATION_RUNNING without touching Stage, and the first
        // run's finally still clears the guard.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0) return new SetupOutcome { ErrorCode = "OPERATION_RUNNING" };
        try
        {
            token.ThrowIfCancellationRequested(); Move(SetupStage.Checking, stage); await system.CheckPlatformAsync(token);
            var client = system.FindClient();
            // An existing incompatible client is not replaced; the run stops with this code.
            if (client != null && !system.IsCompatible(client)) throw new SetupFailure("CLIENT_VERSION_CONFLICT");
            if (client == null)
            {
                Move(SetupStage.DownloadingOpenCode, stage); string file = await system.DownloadClientAsync(progress, token); token.ThrowIfCancellationRequested();
                Move(SetupStage.InstallingOpenCode, stage); await system.InstallClientAsync(file, token); token.ThrowIfCancellationRequested();
                // The install is verified by searching again, because InstallClientAsync returns
                // no client.
                client = system.FindClient(); if (client == null) throw new SetupFailure("CLIENT_NOT_FOUND");
                if (!system.IsCompatible(client)) throw new SetupFailure("CLIENT_VERSION_CONFLICT");
            }
            Move(SetupStage.DownloadingHelper, stage); string helper = await system.DownloadHelperAsync(progress, token); token.ThrowIfCancellationRequested();
            // Configuring starts only after this wait completes.
            Move(SetupStage.WaitingForClientClose, stage); await system.WaitForClientClosedAsync(token); token.ThrowIfCancellationRequested();
            Move(SetupStage.Connecting, stage); await system.ConfigureAsync(helper, client, token); token.ThrowIfCancellationRequested();
            Move(SetupStage.Ready, stage); return new SetupOutcome { Ready = true, ClientPath = client.Path };
        }
        catch (OperationCanceledException) { Move(SetupStage.Cancelled, stage); return new SetupOutcome { ErrorCode = "CANCELLED" }; }
        catch (SetupFailure ex) { Move(SetupStage.Failed, stage); return new SetupOutcome { ErrorCode = ex.Code, Diagnostic = ex.Diagnostic }; }
        catch (Exception ex) { Move(SetupStage.Failed, stage); return new SetupOutcome { ErrorCode = "UNEXPECTED_ERROR", Diagnostic = SetupFailure.Describe("workflow", ex) }; }
        finally { Interlocked.Exchange(ref running, 0); }
    }
}
}
