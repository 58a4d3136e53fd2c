/*
 * Carries out the wizard's setup steps on this machine and turns each failure it catches into a
 * SetupFailure code. Downloads go through DownloadAsync, which reads a pinned payload from the
 * application settings and saves it in a downloads folder beside the helper. The client installer
 * is run until it exits, and the helper archive is unpacked next to the helper path. FindClient
 * walks the uninstall registry entries, and WaitForClientClosedAsync reuses it to learn which
 * process name to wait on. ConfigureAsync needs the helper path: it runs the helper's status and
 * setup commands through RunHelperAsync, then writes the model preset and skills.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IxneMex
{
    /// <summary>
    /// The setup steps on this computer: the pinned downloads, the official installer, the
    /// uninstall entries that name the client, and the helper command-line program that connects
    /// it. Failures are SetupFailure codes that MainForm.ErrorText words.
    /// </summary>
    public sealed class NativeSetupSystem : ISetupSystem
    {
        // LocalApplicationData\Alretia\OpenCodeSetup\0.1.0, the root of LocalMcp.Helper.
        static string Folder { get { return Path.GetDirectoryName(Path.GetDirectoryName(LocalMcp.Helper)); } }

        public Task CheckPlatformAsync(CancellationToken token)
        {
            // A cancelled token throws OperationCanceledException before any check runs; the
            // checks themselves run synchronously, and an already completed task is returned.
            token.ThrowIfCancellationRequested();
            if (!Environment.Is64BitOperatingSystem) throw new SetupFailure("PLATFORM_UNSUPPORTED");
            // 1.5 GB is 1610612736 bytes, counted on the drive that holds the setup folder.
            if (new DriveInfo(Path.GetPathRoot(Folder)).AvailableFreeSpace < 1610612736L) throw new SetupFailure("DISK_SPACE_LOW");
            return Task.FromResult(0);
        }

        /// <summary>
        /// The first uninstall entry, per user before per machine, whose display name is the
        /// client's and whose icon names an exe that is there.
        /// </summary>
        public InstalledClient FindClient()
        {
            // Per-user entries are searched first, so a per-user install wins over a machine-wide
            // one; within a hive the first matching subkey in enumeration order is returned.
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                using (var uninstall = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    // A hive without an Uninstall key is skipped, and the search goes on in the
                    // next hive.
                    if (uninstall == null) continue;
                    foreach (var name in uninstall.GetSubKeyNames())
                        using (var entry = uninstall.OpenSubKey(name))
                        {
                            // Subkeys that cannot be opened, or whose DisplayName is not the
                            // client's, are passed over; a value that is not a string reads as
                            // null through the as cast.
                            if (entry == null || !IntegrationRules.IsClientDisplayName(entry.GetValue("DisplayName") as string)) continue;
                            var path = IntegrationRules.IconExecutable(entry.GetValue("DisplayIcon") as string);
                            // An entry whose icon names an exe that no longer exists is ignored,
                            // so stale entries do not count; Version is null when DisplayVersion
                            // is absent.
                            if (path != null && File.Exists(path)) return new InstalledClient { Path = path, Version = entry.GetValue("DisplayVersion") as string };
                        }
                }
            // Null means no hive had a matching entry with an existing exe;
            // WaitForClientClosedAsync treats that as nothing to wait for.
            return null;
        }

        public bool IsCompatible(InstalledClient client)
        {
            // client must be non-null; its version string, which may be null, is judged by
            // IntegrationRules alone.
            return IntegrationRules.CompatibleVersion(client.Version);
        }

        public Task<string> DownloadClientAsync(IProgress<int> progress, CancellationToken token)
        {
            return DownloadAsync("OpenCodeInstaller", progress, token);
        }

        public async Task InstallClientAsync(string file, CancellationToken token)
        {
            // The official installer cannot be stopped from here, so the wait ignores the token.
            using (var installer = Process.Start(new ProcessStartInfo(file) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file) }))
            {
                // WaitForExit blocks, so it runs on a pool thread and the caller's thread stays
                // free; ExitCode is read only after exit, and any non-zero code counts as a failed
                // install.
                await Task.Run(() => installer.WaitForExit());
                if (installer.ExitCode != 0) throw new SetupFailure("INSTALL_FAILED");
            }
        }

        public async Task<string> DownloadHelperAsync(IProgress<int> progress, CancellationToken token)
        {
            // An existing helper is returned as it is, with no download and no new check.
            if (File.Exists(LocalMcp.Helper)) return LocalMcp.Helper;
            var archive = await DownloadAsync("Helper", progress, token);
            // The archive is unpacked into the helper's own directory; any extraction or
            // verification error becomes DOWNLOAD_FAILED with its description.
            try { return PackageTools.ExtractVerifiedZip(archive, Path.GetDirectoryName(LocalMcp.Helper), "alretia.exe"); }
            catch (Exception ex) { throw new SetupFailure("DOWNLOAD_FAILED", SetupFailure.Describe("download", ex)); }
        }

        public async Task WaitForClientClosedAsync(CancellationToken token)
        {
            var client = FindClient();
            if (client == null) return;
            // Running instances are matched by the exe's file name without its extension; for
            // example, a path ending in client.exe is searched as client.
            var name = Path.GetFileNameWithoutExtension(client.Path);
            while (true)
            {
                var running = Process.GetProcessesByName(name);
                // Each Process from the lookup holds a handle, so all of them are disposed at
                // once; only the count is used.
                foreach (var process in running) process.Dispose();
                if (running.Length == 0) return;
                // Polls once a second; cancelling the token makes the delay throw, which ends the
                // wait.
                await Task.Delay(1000, token);
            }
        }

        public async Task ConfigureAsync(string helper, InstalledClient client, CancellationToken token)
        {
            // config is the jsonc file inside the global skills configuration directory, and the
            // preset and the model update both write to it.
            var directory = GlobalSkills.ConfigDirectory(); var config = Path.Combine(directory, "opencode.jsonc");
            // The first status run picks the path: configured, not configured, or anything else,
            // which fails with EXISTING_CONNECTION_CHECK_FAILED without running setup.
            var status = await RunHelperAsync(helper, "status", token);
            // An existing connection keeps its sign-in; only its model list is brought up to date.
            if (IntegrationRules.StatusConfigured(status.Code, status.Output)) UpdateModels(config);
            else if (IntegrationRules.StatusUnconfigured(status.Output, status.Error))
            {
                var setup = await RunHelperAsync(helper, "setup", token);
                if (!IntegrationRules.SetupSucceeded(setup.Code, setup.Output)) throw new SetupFailure(IntegrationRules.ErrorCode(setup.Output, setup.Error));
                // Status is asked for again after setup, so the helper's own report must confirm
                // success, not just setup's exit result.
                status = await RunHelperAsync(helper, "status", token);
                if (!IntegrationRules.StatusConfigured(status.Code, status.Output)) throw new SetupFailure("STATUS_NOT_CONFIGURED");
            }
            else throw new SetupFailure("EXISTING_CONNECTION_CHECK_FAILED");
            // Both successful branches reach this line, so the preset is applied after either a
            // model update or a fresh setup; a folder under the roaming application data is passed
            // along with the config.
            try { ModelPreset.Apply(config, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ai.opencode.desktop"), helper); }
            catch (InvalidOperationException ex) { throw new SetupFailure("MODEL_PRESET_CONFLICT", SetupFailure.Describe("preset", ex)); }
            // Skills are applied last, after the preset; any failure here becomes
            // CONFIGURATION_FAILED.
            try { GlobalSkills.ApplyCommon(directory); }
            catch (Exception ex) { throw new SetupFailure("CONFIGURATION_FAILED", SetupFailure.Describe("skills", ex)); }
        }

        public static void LaunchClient(string path)
        {
            // The handle is disposed at once; the client keeps running and is not waited on.
            using (Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) })) { }
        }

        /// <summary>
        /// Reads the payload named in the program's settings; FileName is the URL's last segment.
        /// </summary>
        static Payload Setting(string name)
        {
            // Settings are looked up by prefix; for example, Helper reads HelperUrl, HelperSha256
            // and HelperMaxBytes. A MaxBytes value that is missing or not a number leaves limit at
            // 0.
            var url = ConfigurationManager.AppSettings[name + "Url"]; long limit;
            long.TryParse(ConfigurationManager.AppSettings[name + "MaxBytes"], out limit);
            // new Uri throws when the Url setting is missing or malformed; DownloadAsync calls
            // this inside its try, so that case ends as DOWNLOAD_FAILED.
            return new Payload { Url = url, Sha256 = ConfigurationManager.AppSettings[name + "Sha256"], MaxBytes = limit, FileName = Path.GetFileName(new Uri(url).LocalPath) };
        }

        static async Task<string> DownloadAsync(string name, IProgress<int> progress, CancellationToken token)
        {
            // Files are saved in a downloads folder under the setup root; for example, a helper at
            // Root\bin\helper.exe puts downloads in Root\downloads.
            try { return await PayloadDownloader.DownloadAsync(Setting(name), Path.Combine(Folder, "downloads"), progress, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (InvalidDataException ex) when (ex.Message == "Payload verification failed." || ex.Message == "Existing payload does not match pin.") { throw new SetupFailure("HASH_MISMATCH"); }
            catch (Exception ex) { throw new SetupFailure("DOWNLOAD_FAILED", SetupFailure.Describe("download", ex)); }
        }

        static void UpdateModels(string config)
        {
            try
            {
                // The original bytes are kept so that WritePreserving receives both the old and
                // the new content.
                var original = File.ReadAllBytes(config);
                // The strict decoder throws on bytes that are not valid UTF-8, and a missing file
                // throws in ReadAllBytes; both fall to the general catch as
                // EXISTING_CONFIGURATION_WRITE_FAILED.
                var text = ExistingModelPatch.Apply(new UTF8Encoding(false, true).GetString(original), ModelPreset.AlretiaModelIds, ModelPreset.DefaultAlretiaModel);
                // The patched text is encoded as UTF-8 without a byte-order mark.
                ExistingModelPatch.WritePreserving(config, original, new UTF8Encoding(false).GetBytes(text));
            }
            catch (InvalidOperationException ex) when (ex.Message == "EXISTING_CONFIGURATION_UNSUPPORTED" || ex.Message == "EXISTING_CONFIGURATION_CHANGED") { throw new SetupFailure(ex.Message); }
            catch (Exception) { throw new SetupFailure("EXISTING_CONFIGURATION_WRITE_FAILED"); }
        }

        /// <summary>
        /// Runs the helper without a window and with the helper environment, reads both streams
        /// whole, and kills it on cancellation.
        /// </summary>
        static async Task<(int Code, string Output, string Error)> RunHelperAsync(string helper, string command, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var start = new ProcessStartInfo(helper, command)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };
            // Entries with a null value are removed from the inherited environment; the others
            // overwrite or add variables.
            foreach (var environment in HelperEnvironment.Create())
                if (environment.Value == null) start.EnvironmentVariables.Remove(environment.Key);
                else start.EnvironmentVariables[environment.Key] = environment.Value;
            // On cancellation the registration kills the helper if it is still running; an
            // InvalidOperationException from a process that has already ended is swallowed.
            using (var process = Process.Start(start))
            using (token.Register(() => { try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } }))
            {
                // Both streams are read at the same time, so neither pipe can fill up and stall
                // the helper while the other is being drained.
                var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
                await Task.WhenAll(output, error);
                // The end of the streams does not guarantee that the process has exited, so the
                // code waits for exit before reading ExitCode, on a pool thread so nothing blocks.
                await Task.Run(() => process.WaitForExit());
                // A killed helper still leaves output and an exit code; this line turns that case
                // into OperationCanceledException instead of returning a result.
                token.ThrowIfCancellationRequested();
                return (process.ExitCode, output.Result, error.Result);
            }
        }
    }
}
