/*
 * Workflow stages in run order, ending in Ready, Cancelled or Failed.
 */
namespace IxneMex {
public enum SetupStage
{
    Welcome = 0,
    Checking = 1,
    DownloadingOpenCode = 2,
    InstallingOpenCode = 3,
    DownloadingHelper = 4,
    WaitingForClientClose = 5,
    Connecting = 6,
    Ready = 7,
    Cancelled = 8,
    Failed = 9,
}
}
