using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace IxneMex.Tests
{
    public class SetupSystemTests
    {
        /// <summary>
        /// Version 2.1.4 is compatible, so the helper configuration is what gets exercised.
        /// </summary>
        static readonly InstalledClient Client = new InstalledClient { Path = "/opt/OpenCode/OpenCode.exe", Version = "2.1.4" };
        const string Configured = "{\"ok\":true,\"command\":\"status\",\"configured\":true,\"configuration\":{\"agents\":[\"opencode\"]}}";
        const string Unconfigured = "{\"ok\":true,\"command\":\"status\",\"configured\":false}";

        [Fact]
        public async Task InstalledClientIsConnectedThroughTheHelper()
        {
            using (var box = new Sandbox())
            {
                // The stand-in helper where the setup keeps it, and a stand-in client in the
                // uninstall entries (Mono keeps a registry of its own).
                Directory.CreateDirectory(Path.GetDirectoryName(LocalMcp.Helper));
                // The helper already sits at LocalMcp.Helper, so DownloadHelperAsync returns it
                // without downloading.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "alretia.exe"), LocalMcp.Helper);
                var client = box.Write(Path.Combine(box.Data, "Programs", "OpenCode", "OpenCode.exe"), "client");
                // A unique key name keeps runs apart; the finally block deletes it.
                var key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxneMexTest-" + Guid.NewGuid().ToString("N");
                using (var entry = Registry.CurrentUser.CreateSubKey(key))
                {
                    // The quoted path with ",0" follows the DisplayIcon form that IconExecutable
                    // accepts.
                    entry.SetValue("DisplayName", "OpenCode"); entry.SetValue("DisplayVersion", "2.1.4"); entry.SetValue("DisplayIcon", "\"" + client + "\",0");
                }
                try
                {
                    var system = new NativeSetupSystem();
                    Assert.NotNull(system.FindClient());
                    var stages = new Recorder<SetupStage>();
                    var outcome = await new SetupWorkflow(system).RunAsync(stages, null, CancellationToken.None);
                    Assert.True(outcome.Ready, outcome.ErrorCode + " " + outcome.Diagnostic);
                    // A compatible client was found, so the install stage never runs.
                    Assert.DoesNotContain(SetupStage.InstallingOpenCode, stages.Items);
                    Assert.True(ExistingModelPatch.Matches(File.ReadAllText(Path.Combine(box.OpenCode, "opencode.jsonc")), ModelPreset.AlretiaModelIds, ModelPreset.DefaultAlretiaModel));
                    Assert.True(LocalMcp.IsConfigured());
                    Assert.True(File.Exists(Path.Combine(box.OpenCode, "skills", "alretia-start", "SKILL.md")));
                    Assert.Contains("alretia-start", File.ReadAllText(Path.Combine(box.OpenCode, "AGENTS.md")));
                    // The same run again takes the existing connection's branch.
                    Assert.True((await new SetupWorkflow(system).RunAsync(null, null, CancellationToken.None)).Ready);
                }
                finally { Registry.CurrentUser.DeleteSubKeyTree(key); }
            }
        }

        static async Task<string> Configure(Sandbox box, string script)
        {
            // The helper is a shell script that answers according to its first argument.
            var helper = Posix.Script(Path.Combine(box.Root, "helper.sh"), script);
            try { await new NativeSetupSystem().ConfigureAsync(helper, Client, CancellationToken.None); return null; }
            catch (SetupFailure failure) { return failure.Code; }
        }

        [Fact]
        public async Task ExistingConnectionGetsOnlyItsModelsUpdated()
        {
            using (var box = new Sandbox())
            {
                var config = box.Write(Path.Combine(box.OpenCode, "opencode.jsonc"), "{\"provider\":{\"alretia\":{\"options\":{\"baseURL\":\"https://keep\"},\"models\":{\"claude-opus-5\":{}}}},\"model\":\"alretia/old\"}");
                var signIn = Path.Combine(box.Root, "setup-ran");
                // A configured status means setup never runs, so the file that setup would create
                // stays absent.
                Assert.Null(await Configure(box, "case \"$1\" in status) echo '" + Configured + "';; setup) touch '" + signIn + "';; esac\n"));
                var text = File.ReadAllText(config);
                Assert.True(ExistingModelPatch.Matches(text, ModelPreset.AlretiaModelIds, ModelPreset.DefaultAlretiaModel));
                // The user's own options survive the model update.
                Assert.Contains("\"options\":{\"baseURL\":\"https://keep\"}", text);
                Assert.False(File.Exists(signIn));
                File.WriteAllText(config, "{\"provider\":{\"alretia\":{\"models\":[]}},\"model\":\"alretia/old\"}");
                // Models given as an array instead of an object are refused.
                Assert.Equal("EXISTING_CONFIGURATION_UNSUPPORTED", await Configure(box, "echo '" + Configured + "'\n"));
            }
        }

        [Fact]
        public async Task HelperFailuresBecomeCodes()
        {
            using (var box = new Sandbox())
            {
                // The setup failure's code comes from stderr together with a nonzero exit.
                Assert.Equal("OAUTH_TIMEOUT", await Configure(box, "case \"$1\" in status) echo '" + Unconfigured + "';; setup) echo '{\"error\":{\"code\":\"OAUTH_TIMEOUT\"}}' >&2; exit 1;; esac\n"));
                // Setup claims success, but the status afterwards is still unconfigured.
                Assert.Equal("STATUS_NOT_CONFIGURED", await Configure(box, "case \"$1\" in status) echo '" + Unconfigured + "';; setup) echo '{\"ok\":true,\"command\":\"setup\"}';; esac\n"));
                // A revoked state takes neither branch.
                Assert.Equal("EXISTING_CONNECTION_CHECK_FAILED", await Configure(box, "echo '{\"ok\":true,\"command\":\"status\",\"configured\":false,\"state\":\"revoked\"}'\n"));
                // None of these failures writes the overlay.
                Assert.False(File.Exists(Path.Combine(box.OpenCode, "opencode.json")));
            }
        }
    }
}
