/*
 * Abstracts the platform steps the setup workflow calls in order: checking the platform, finding
 * and vetting the client, downloading and installing it, fetching the helper, waiting for the
 * client to close, then configuring.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxneMex {
public interface ISetupSystem {
    Task CheckPlatformAsync(CancellationToken token);
    InstalledClient FindClient();
    bool IsCompatible(InstalledClient client);
    Task<string> DownloadClientAsync(IProgress<int> progress, CancellationToken token);
    Task InstallClientAsync(string file, CancellationToken token);
    Task<string> DownloadHelperAsync(IProgress<int> progress, CancellationToken token);
    Task WaitForClientClosedAsync(CancellationToken token);
    Task ConfigureAsync(string helper, InstalledClient client, CancellationToken token);
}
}
