/*
 * Checks whether the global config directory already has an MCP entry for the local helper
 * executable, health-checks that helper over stdio, and rewrites the config only after the helper
 * answers. Capture reads the .jsonc source, the .json overlay and the ownership marker into a
 * Snapshot and decides whether the MCP entry already matches the helper. Stable re-reads those
 * three files after any await, so a change on disk during a probe turns into an exception rather
 * than a stale result. ProbeAsync verifies the helper's hash, starts it, performs an initialize
 * and tools/list exchange, and reduces every outcome to a state string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IxneMex
{
    public static class LocalMcp
    {
        /// <summary>
        /// Holds the three paths and their bytes as first read; null bytes mean that file did not
        /// exist at capture time.
        /// </summary>
        private sealed class Snapshot
        {
            internal string SourcePath;
            internal string OverlayPath;
            internal string MarkerPath;
            internal string Text;
            internal byte[] Source;
            internal byte[] Overlay;
            internal byte[] Marker;
            internal bool Local;

            /// <summary>
            /// Re-reads each file and throws unless its presence and exact bytes match what was
            /// captured; expectedSource stands in for the captured source once new bytes have been
            /// written.
            /// </summary>
            internal void Stable(byte[] expectedSource = null)
            {
                foreach (var file in new[]
                {
                    new { Path = SourcePath, Bytes = expectedSource ?? Source },
                    new { Path = OverlayPath, Bytes = Overlay },
                    new { Path = MarkerPath, Bytes = Marker }
                })
                {
                    var current = Read(file.Path);
                    // For example, a file absent at capture (null) that now exists makes the first
                    // clause true and throws.
                    if ((current == null) != (file.Bytes == null) ||
                        (current != null && !current.SequenceEqual(file.Bytes)))
                        throw new InvalidOperationException("MCP_CONFIGURATION_CHANGED");
                }
            }
        }

        public static string Helper
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alretia", "OpenCodeSetup", "0.1.0", "helper", "alretia.exe"); }
        }

        /// <summary>
        /// A non-empty value in any of these variables makes Capture fail as ambiguous, so checks
        /// and repairs run only when none is set.
        /// </summary>
        private static void DefaultEnvironment()
        {
            foreach (var name in new[] { "OPENCODE_CONFIG_DIR", "OPENCODE_CONFIG", "OPENCODE_CONFIG_CONTENT", "ALRETIA_CLI_STATE_DIR", "ALRETIA_API_URL" })
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                    throw new InvalidOperationException("MCP_CONFIGURATION_AMBIGUOUS");
        }

        /// <summary>
        /// Returns null for a missing file and throws for a directory or for anything over 1048576
        /// bytes; a file of exactly that size is still read.
        /// </summary>
        private static byte[] Read(string path)
        {
            SafeFiles.NoLinks(path);
            if (Directory.Exists(path)) throw new InvalidOperationException("MCP_CONFIGURATION_AMBIGUOUS");
            if (!File.Exists(path)) return null;
            if (new FileInfo(path).Length > 1048576L) throw new InvalidOperationException("MCP_CONFIGURATION_UNSUPPORTED");
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Fails unless the source exists, decodes as strict UTF-8 (invalid bytes throw) and passes
        /// ExistingModelPatch.Object; an overlay is accepted only when ModelPreset reports it as
        /// owned.
        /// </summary>
        private static Snapshot Capture(string directory)
        {
            DefaultEnvironment();
            var item = new Snapshot
            {
                SourcePath = Path.Combine(directory, "opencode.jsonc"),
                OverlayPath = Path.Combine(directory, "opencode.json"),
                MarkerPath = Path.Combine(directory, "opencode.json.alretia-preset-owned")
            };
            item.Source = Read(item.SourcePath);
            item.Overlay = Read(item.OverlayPath);
            item.Marker = Read(item.MarkerPath);
            if (item.Source == null) throw new InvalidOperationException("MCP_CONFIGURATION_UNSUPPORTED");
            item.Text = new UTF8Encoding(false, true).GetString(item.Source);
            // The return value is discarded; only the exception this call may raise matters here.
            ExistingModelPatch.Object(item.Text);
            var mcpText = item.Text;
            if (item.Overlay != null)
            {
                if (!ModelPreset.IsOwnedOverlay(directory, item.Text, Helper))
                    throw new InvalidOperationException("MCP_CONFIGURATION_AMBIGUOUS");
                var overlayText = new UTF8Encoding(false, true).GetString(item.Overlay);
                var overlay = ExistingModelPatch.Object(overlayText);
                // When the overlay has its own "mcp" key, that section is the one judged;
                // otherwise the source text is.
                if (overlay.ContainsKey("mcp")) mcpText = overlayText;
            }
            // Local means repairing would change nothing; any exception from the repair counts as
            // not local.
            try { item.Local = ExistingModelPatch.RepairMcp(mcpText, Helper) == mcpText; }
            catch { item.Local = false; }
            // Reading all three files a second time catches a file that changed between the
            // individual reads above.
            item.Stable();
            return item;
        }

        public static bool IsConfigured()
        {
            return IsConfiguredAt(GlobalSkills.ConfigDirectory());
        }

        /// <summary>
        /// Every failure, including an ambiguous or changed configuration, reads as not configured.
        /// </summary>
        internal static bool IsConfiguredAt(string directory)
        {
            try { return Capture(directory).Local; }
            catch { return false; }
        }

        public static async Task<McpHealthResult> ProbeConfiguredAsync(
            CancellationToken token)
        {
            try
            {
                // The probe runs only for a local entry, and the Stable call after it turns a
                // config change during the probe into "unavailable" through the catch.
                var first = Capture(GlobalSkills.ConfigDirectory());
                if (!first.Local) return new McpHealthResult { State = "unavailable" };
                var result = await ProbeAsync(token).ConfigureAwait(false);
                first.Stable();
                return result;
            }
            catch { return new McpHealthResult { State = "unavailable" }; }
        }

        // MCP 2025-03-26 over stdio initializes, sends the initialized
        // notification, and lists tools.
        private static async Task<string> Line(StreamReader reader, CancellationToken token)
        {
            // ReadAsync here takes no token, so the token is checked before each character; a read
            // that is blocked only ends when the cancel callback kills the helper and its output
            // closes. Lines are capped at 2097152 characters.
            var text = new StringBuilder();
            var value = new char[1];
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var count = await reader.ReadAsync(value, 0, 1)
                    .ConfigureAwait(false);
                // End of stream before a newline means the helper exited or closed its output
                // mid-handshake, or was killed on cancellation, which counts as a timeout.
                if (count == 0) { token.ThrowIfCancellationRequested(); throw new IOException(); }
                if (value[0] == '\n') return text.ToString();
                if (text.Length >= 2097152) throw new IOException();
                text.Append(value[0]);
            }
        }

        /// <summary>
        /// The length limit matches the line cap in Line; a response is rejected when its id
        /// differs, an error is present or no result exists, and a non-object result comes back as
        /// null.
        /// </summary>
        private static Dictionary<string, object> Result(string line, int id)
        {
            var message = new JavaScriptSerializer { MaxJsonLength = 2097152 }
                .DeserializeObject(line) as Dictionary<string, object>;
            // For example, a reply with id 2 while id 1 is expected throws, and a non-numeric id
            // makes Convert throw, which also ends as "unavailable".
            if (message == null || !message.ContainsKey("id") ||
                Convert.ToInt32(message["id"]) != id ||
                message.ContainsKey("error") || !message.ContainsKey("result"))
                throw new IOException();
            return message["result"] as Dictionary<string, object>;
        }

        /// <summary>
        /// A hash mismatch gives "helperUnavailable", cancellation by the caller or the 60-second
        /// limit gives "timeout", any other failure "unavailable", and a full exchange "connected"
        /// or "noTools".
        /// </summary>
        public static async Task<McpHealthResult> ProbeAsync(
            CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                SafeFiles.NoLinks(Helper);
                if (!PackageTools.VerifySha256(
                    Helper,
                    "a70d232f99246f9c5e75b2c0568ce7bcc19916d333cbbdaacbbd968ddfebf0c9"))
                    return new McpHealthResult
                        { State = "helperUnavailable" };
                using (var limited = CancellationTokenSource
                    .CreateLinkedTokenSource(token))
                {
                    Action cancel = null;
                    var process = new Process();
                    try
                    {
                        // The linked source cancels on whichever comes first, the caller's token
                        // or 60 seconds.
                        limited.CancelAfter(TimeSpan.FromSeconds(60));
                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = Helper,
                            Arguments = "mcp",
                            WorkingDirectory = Environment.GetFolderPath(
                                Environment.SpecialFolder.UserProfile),
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardInput = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            StandardOutputEncoding = Encoding.UTF8
                        };
                        // A null value removes an inherited variable; any other value sets or
                        // overwrites it.
                        foreach (var environment in HelperEnvironment.Create())
                            if (environment.Value == null)
                                process.StartInfo.EnvironmentVariables
                                    .Remove(environment.Key);
                            else
                                process.StartInfo.EnvironmentVariables[
                                        environment.Key] =
                                    environment.Value;
                        // An empty handler with BeginErrorReadLine keeps stderr drained so a full
                        // error pipe cannot stall the helper.
                        process.ErrorDataReceived += delegate { };
                        process.Start();
                        process.BeginErrorReadLine();
                        cancel = () =>
                        {
                            // InvalidOperationException is swallowed for a process that has
                            // already gone.
                            try { if (!process.HasExited) process.Kill(); }
                            catch (InvalidOperationException) { }
                        };
                        using (limited.Token.Register(cancel))
                        {
                            try
                            {
                                process.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-03-26\",\"capabilities\":{},\"clientInfo\":{\"name\":\"zenmetra-health\",\"version\":\"0.4.9\"}}}");
                                var initialized = Result(await Line(
                                    process.StandardOutput, limited.Token)
                                    .ConfigureAwait(false), 1);
                                // The initialize result must name a protocol version and
                                // capabilities before the exchange continues.
                                if (initialized == null ||
                                    !initialized.ContainsKey("protocolVersion") ||
                                    !initialized.ContainsKey("capabilities"))
                                    throw new IOException();
                                // The notification carries no id and gets no reply, so the next
                                // line read belongs to the tools/list request with id 2.
                                process.StandardInput.WriteLine(
                                    "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
                                process.StandardInput.WriteLine(
                                    "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\",\"params\":{}}");
                                var list = Result(await Line(
                                    process.StandardOutput, limited.Token)
                                    .ConfigureAwait(false), 2);
                                // A missing "tools" key or a null result throws and ends as
                                // "unavailable" through the outer catch.
                                var tools = list["tools"] as object[];
                                if (tools == null) throw new IOException();
                                foreach (var raw in tools)
                                {
                                    var tool = raw
                                        as Dictionary<string, object>;
                                    // A single entry without a string name fails the whole probe.
                                    if (tool == null || !tool.ContainsKey("name") ||
                                        !(tool["name"] is string))
                                        throw new IOException();
                                }
                                // Three named tools give "connected" with ToolCount 3; an empty
                                // array gives "noTools" with 0.
                                return new McpHealthResult
                                {
                                    State = tools.Length > 0
                                        ? "connected" : "noTools",
                                    ToolCount = tools.Length
                                };
                            }
                            finally
                            {
                                // The helper is killed once the exchange ends, whether it
                                // succeeded or threw.
                                try { if (!process.HasExited) process.Kill(); }
                                catch (InvalidOperationException) { }
                            }
                        }
                    }
                    finally
                    {
                        if (process != null) process.Dispose();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return new McpHealthResult { State = "timeout" };
            }
            catch { return new McpHealthResult { State = "unavailable" }; }
        }

        public static async Task<McpHealthResult> RepairAsync(
            CancellationToken token)
        {
            return await RepairCoreAsync(GlobalSkills.ConfigDirectory(), token,
                ProbeAsync).ConfigureAwait(false);
        }

        /// <summary>
        /// The repaired text is always derived from the source text, even when Capture judged the
        /// overlay's section. Nothing is written unless the probe reports "connected". Stable
        /// before the write refuses to overwrite files that changed since capture, and
        /// Stable(bytes) afterwards confirms the source now holds exactly the new bytes while the
        /// overlay and marker are still untouched.
        /// </summary>
        internal static async Task<McpHealthResult> RepairCoreAsync(
            string directory,
            CancellationToken token,
            Func<CancellationToken, Task<McpHealthResult>> probe)
        {
            token.ThrowIfCancellationRequested();
            // Exceptions from Capture are not caught here and reach the caller.
            var snapshot = Capture(directory);
            var repaired = snapshot.Local
                ? snapshot.Text
                : ExistingModelPatch.RepairMcp(snapshot.Text, Helper);
            var result = await probe(token).ConfigureAwait(false);
            if (result.State != "connected") return result;
            token.ThrowIfCancellationRequested();
            snapshot.Stable();
            var bytes = new UTF8Encoding(false, true).GetBytes(repaired);
            GlobalSkills.WriteSnapshot(snapshot.SourcePath, bytes, snapshot.Source, null);
            snapshot.Stable(bytes);
            return result;
        }
    }
}
