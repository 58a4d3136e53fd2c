/*
 * Runs SetupWorkflow against a FakeSystem, which records each call by name, and checks the order
 * of stages, the order of calls and the outcome codes. A Recorder collects the stages, and null
 * progress is passed where the stages do not matter. The last test checks SetupFailure.Describe,
 * which joins a stage name, the exception type and its hex HResult into a diagnostic.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace IxneMex.Tests
{
    public class WorkflowTests
    {
        static readonly InstalledClient Client = new InstalledClient { Path = "/opt/OpenCode/OpenCode.exe", Version = "2.1.4" };

        [Fact]
        public async Task FreshInstallRunsEveryStageInOrder()
        {
            // There is no client before the install and Client after it, so the workflow must
            // download and install, then look again before fetching the helper.
            var system = new FakeSystem { AfterInstall = Client };
            var stages = new Recorder<SetupStage>();
            var outcome = await new SetupWorkflow(system).RunAsync(stages, null, CancellationToken.None);
            Assert.True(outcome.Ready);
            Assert.Equal(Client.Path, outcome.ClientPath);
            Assert.Equal(new[] { SetupStage.Checking, SetupStage.DownloadingOpenCode, SetupStage.InstallingOpenCode, SetupStage.DownloadingHelper,
                SetupStage.WaitingForClientClose, SetupStage.Connecting, SetupStage.Ready }, stages.Items.ToArray());
            // find appears twice: once before installing and once to see what the installer left.
            Assert.Equal(new[] { "check", "find", "download", "install", "find", "helper", "wait", "configure" }, system.Calls);
        }

        [Fact]
        public async Task ClientProblemsFailWithoutReplacingIt()
        {
            // An installed client of another version is never replaced by a fresh install.
            var other = new FakeSystem { Installed = new InstalledClient { Path = Client.Path, Version = "2.2.0" }, Compatible = false };
            var workflow = new SetupWorkflow(other);
            // An installed client that is not compatible ends in CLIENT_VERSION_CONFLICT without
            // any download, and Stage reads Failed afterwards.
            Assert.Equal("CLIENT_VERSION_CONFLICT", (await workflow.RunAsync(null, null, CancellationToken.None)).ErrorCode);
            Assert.DoesNotContain("download", other.Calls);
            Assert.Equal(SetupStage.Failed, workflow.Stage);
            // An installer that leaves no client behind.
            var missing = new FakeSystem();
            // With nothing installed before or after, the install runs but the second find yields
            // null, which gives CLIENT_NOT_FOUND before the helper step.
            Assert.Equal("CLIENT_NOT_FOUND", (await new SetupWorkflow(missing).RunAsync(null, null, CancellationToken.None)).ErrorCode);
            Assert.DoesNotContain("helper", missing.Calls);
        }

        [Fact]
        public async Task CancelAndSecondCall()
        {
            var system = new FakeSystem { Installed = Client, Block = true };
            var workflow = new SetupWorkflow(system);
            using (var cancel = new CancellationTokenSource())
            {
                // The first run is not awaited. Block keeps it in the wait step, so the second
                // call overlaps it and is rejected with OPERATION_RUNNING while the stage stays
                // where the first run is.
                var first = workflow.RunAsync(null, null, cancel.Token);
                var second = await workflow.RunAsync(null, null, CancellationToken.None);
                Assert.Equal("OPERATION_RUNNING", second.ErrorCode);
                Assert.Equal(SetupStage.WaitingForClientClose, workflow.Stage);
                // Cancelling the first token ends the blocked wait, and the run reports CANCELLED
                // in its outcome instead of throwing.
                cancel.Cancel();
                Assert.Equal("CANCELLED", (await first).ErrorCode);
                Assert.Equal(SetupStage.Cancelled, workflow.Stage);
            }
            Assert.DoesNotContain("configure", system.Calls);
        }

        [Fact]
        public async Task FailuresKeepTheirCodeAndUnexpectedOnesAreDescribed()
        {
            var known = new FakeSystem { Installed = Client, Failure = new SetupFailure("HASH_MISMATCH", "download:x") };
            var outcome = await new SetupWorkflow(known).RunAsync(null, null, CancellationToken.None);
            // A SetupFailure keeps the code and the diagnostic it was given.
            Assert.Equal(new[] { "HASH_MISMATCH", "download:x" }, new[] { outcome.ErrorCode, outcome.Diagnostic });
            var unexpected = new FakeSystem { Installed = Client, Failure = new IOException("disk") };
            outcome = await new SetupWorkflow(unexpected).RunAsync(null, null, CancellationToken.None);
            Assert.Equal("UNEXPECTED_ERROR", outcome.ErrorCode);
            // Any other exception becomes UNEXPECTED_ERROR, with a diagnostic that names the
            // workflow stage, the exception type and the hex HResult.
            Assert.StartsWith("workflow:IOException:0x", outcome.Diagnostic);
        }

        [Fact]
        public void DescribeAddsOnlyPresetCodes()
        {
            var preset = new InvalidOperationException("PRESET_CONFIG_INVALID");
            // The asserts expect the message to be appended for an InvalidOperationException
            // carrying a preset code. Another message or another exception type gets no suffix.
            // Here the result is the stage, the type, 0x with eight hex digits, and then
            // PRESET_CONFIG_INVALID.
            Assert.Equal("preset:InvalidOperationException:0x" + preset.HResult.ToString("X8") + ":PRESET_CONFIG_INVALID", SetupFailure.Describe("preset", preset));
            Assert.Equal("skills:InvalidOperationException:0x80131509", SetupFailure.Describe("skills", new InvalidOperationException("Пакет не содержит навыков.")));
            Assert.DoesNotContain("PRESET", SetupFailure.Describe("preset", new ArgumentException("PRESET_CONFIG_INVALID")));
        }
    }
}
