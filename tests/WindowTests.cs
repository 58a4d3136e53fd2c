/*
 * Drives the setup wizard window and the details dialog through Windows Forms on the shared thread
 * of Ui.OnUiContext, and checks the local connector repair against files in a Sandbox. Private
 * controls are reached by field name through Ui.Field, so renaming a field such as primary, status
 * or heading breaks these tests. Ui.Pump runs messages until the window shows the expected text,
 * since the work behind the form finishes asynchronously. AssertLaidOut runs at several sizes and
 * stages to catch controls that leave the client area or overlap.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace IxneMex.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Counts Show calls, so a test can check that the skill prompt opens exactly once after a
        /// successful setup without opening a real window.
        /// </summary>
        sealed class NoSkills : ISkillPrompt { public int Shown; public void Show(IWin32Window owner) { Shown++; } }

        /// <summary>
        /// First checks that every visible control, the card included, lies inside the client area.
        /// Then it checks that no two visible controls other than the card intersect. An
        /// overlapping pair is found from both sides, but the first Assert.Fail ends the test.
        /// </summary>
        static void AssertLaidOut(Form form)
        {
            // The card lies behind the texts drawn over it.
            var visible = form.Controls.Cast<Control>().Where(c => c.Visible && c.GetType() != typeof(SilverCard)).ToList();
            foreach (var control in form.Controls.Cast<Control>().Where(c => c.Visible))
                Assert.True(form.ClientRectangle.Contains(control.Bounds), control.Text + " " + control.Bounds + " outside " + form.ClientSize);
            foreach (var a in visible)
                foreach (var b in visible.Where(b => b != a && a.Bounds.IntersectsWith(b.Bounds)))
                    Assert.Fail(a.Text + " " + a.Bounds + " overlaps " + b.Text + " " + b.Bounds + " at " + form.ClientSize);
        }

        [Fact]
        public void WizardFitsItsStartAndMinimumSizes()
        {
            Ui.OnUiContext(() =>
            {
                // With a null system the form has nothing to run setup against, so the test looks
                // only at the layout and the consent gate.
                using (var form = new MainForm((ISetupSystem)null))
                {
                    form.Show(); Application.DoEvents();
                    // 960 by 680 is the expected start client size, and 480 by 480 below is the
                    // smaller size at which the layout must still fit.
                    Assert.Equal(new System.Drawing.Size(960, 680), form.ClientSize);
                    AssertLaidOut(form);
                    // The untouched wizard shows its welcome parts.
                    Assert.Contains(form.Controls.Cast<Control>(), c => c.Text == "Opus 5.5" && c.Visible);
                    form.ClientSize = new System.Drawing.Size(480, 480); Application.DoEvents();
                    AssertLaidOut(form);
                    var primary = Ui.Field<Button>(form, "primary");
                    // The primary button stays disabled until the consent box is checked, and it
                    // is enabled right after Checked changes, with no message pumping in between.
                    Assert.False(primary.Enabled);
                    Ui.Field<CheckBox>(form, "consent").Checked = true;
                    Assert.True(primary.Enabled);
                }
            });
        }

        [Fact]
        public void WizardReportsAnInstalledClient()
        {
            Ui.OnUiContext(() =>
            {
                var system = new FakeSystem { Installed = new InstalledClient { Path = "/opt/OpenCode/OpenCode.exe", Version = "2.1.4" } };
                using (var form = new MainForm(system, new NoSkills()))
                {
                    form.Show();
                    // FindClient returns the installed client, so the status is expected to start
                    // with the found version. The primary button is expected to offer to configure
                    // that client instead of installing one.
                    Ui.Pump(() => Ui.Field<Label>(form, "status").Text.StartsWith("Найден OpenCode 2.1.4."));
                    Assert.Equal("Настроить установленный", Ui.Field<Button>(form, "primary").Text);
                }
            });
        }

        [Fact]
        public void WizardCancelsFailsAndRetries()
        {
            Ui.OnUiContext(() =>
            {
                // Block makes WaitForClientClosedAsync wait until cancelled, which holds the
                // workflow at the close-the-client step so the cancel button can be pressed there.
                var system = new FakeSystem { Installed = new InstalledClient { Path = "/opt/OpenCode/OpenCode.exe", Version = "2.1.4" }, Block = true };
                var skills = new NoSkills();
                using (var form = new MainForm(system, skills))
                {
                    form.Show();
                    Label heading = Ui.Field<Label>(form, "heading"), status = Ui.Field<Label>(form, "status");
                    Button primary = Ui.Field<Button>(form, "primary"), cancel = Ui.Field<Button>(form, "cancel");
                    Ui.Field<CheckBox>(form, "consent").Checked = true;
                    primary.PerformClick();
                    Ui.Pump(() => heading.Text == "Закройте OpenCode, чтобы продолжить");
                    AssertLaidOut(form);
                    // After cancelling, the status shows the error text for CANCELLED and then its
                    // code. The cancel button stays enabled and turns into a close button.
                    cancel.PerformClick();
                    Ui.Pump(() => heading.Text == "Настройка приостановлена");
                    Assert.Equal(MainForm.ErrorText("CANCELLED") + "\nКод: CANCELLED", status.Text);
                    Assert.True(cancel.Enabled);
                    Assert.Equal("Закрыть", cancel.Text);
                    // Failure makes ConfigureAsync throw a SetupFailure with a code and a
                    // diagnostic, which the status shows as a third line after the code.
                    system.Block = false; system.Failure = new SetupFailure("MODEL_PRESET_CONFLICT", "preset:InvalidOperationException:0x80131509:PRESET_MCP_CONFLICT");
                    Assert.Equal("Повторить", primary.Text);
                    // Retry runs the workflow again. Block is now off, so the run passes the wait
                    // and fails at configuring.
                    primary.PerformClick();
                    Ui.Pump(() => heading.Text == "Не удалось завершить настройку");
                    Assert.Equal(MainForm.ErrorText("MODEL_PRESET_CONFLICT") + "\nКод: MODEL_PRESET_CONFLICT\nЭтап: preset:InvalidOperationException:0x80131509:PRESET_MCP_CONFLICT", status.Text);
                    AssertLaidOut(form);
                    system.Failure = null;
                    primary.PerformClick();
                    // With no failure the third run finishes, and the pump waits both for the
                    // success heading and for one call to the skill prompt. The primary button
                    // then offers to open the client, and the profiles button is shown.
                    Ui.Pump(() => heading.Text == "Провод подключён" && skills.Shown == 1);
                    Assert.Equal("Открыть OpenCode", primary.Text);
                    Assert.True(Ui.Field<Button>(form, "profiles").Visible);
                    AssertLaidOut(form);
                }
            });
        }

        [Fact]
        public void DetailsShowTheFailure()
        {
            Ui.OnUiContext(() =>
            {
                using (var dialog = new CapabilityDialog(false, "HASH_MISMATCH"))
                {
                    // The dialog's texts sit one level down, inside its top-level controls, so the
                    // query flattens the children of each of them.
                    var texts = dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).Select(c => c.Text).ToList();
                    // When models are not connected, the text joins the status, the error text for
                    // the code and the code itself, each on its own line.
                    Assert.Contains("Модели: не подключены.\n" + MainForm.ErrorText("HASH_MISMATCH") + "\nКод: HASH_MISMATCH", texts);
                }
                using (var dialog = new CapabilityDialog(true, null))
                    Assert.Contains("Модели: подключены.", dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).Select(c => c.Text));
            });
        }

        [Fact]
        public async Task RepairWritesTheLocalEntryOnlyAfterAConnectedProbe()
        {
            using (var box = new Sandbox())
            {
                var config = box.Write(Path.Combine(box.OpenCode, "opencode.jsonc"), "{\"mcp\":{\"alretia\":" + ConfigTests.Remote + "}}");
                var original = File.ReadAllText(config);
                // Builds a probe that ignores its token and reports a fixed state with three
                // tools, so each repair call can be given the result it needs.
                Func<string, Func<CancellationToken, Task<McpHealthResult>>> probe = state => token => Task.FromResult(new McpHealthResult { State = state, ToolCount = 3 });
                // A probe that is not connected must leave the config text unchanged and the local
                // entry unconfigured.
                Assert.Equal("noTools", (await LocalMcp.RepairCoreAsync(box.OpenCode, CancellationToken.None, probe("noTools"))).State);
                Assert.Equal(original, File.ReadAllText(config));
                Assert.False(LocalMcp.IsConfigured());
                Assert.Equal("connected", (await LocalMcp.RepairCoreAsync(box.OpenCode, CancellationToken.None, probe("connected"))).State);
                // After a connected probe, the file must equal what ExistingModelPatch.RepairMcp
                // makes of the original text with the helper path.
                Assert.Equal(ExistingModelPatch.RepairMcp(original, LocalMcp.Helper), File.ReadAllText(config));
                Assert.True(LocalMcp.IsConfigured());
                // A remote entry with a URL other than the expected one is refused with
                // MCP_CONFIGURATION_UNSUPPORTED, even though the probe reports connected.
                File.WriteAllText(config, "{\"mcp\":{\"alretia\":{\"type\":\"remote\",\"url\":\"https://elsewhere.example/mcp\"}}}");
                Assert.Equal("MCP_CONFIGURATION_UNSUPPORTED", (await Assert.ThrowsAsync<InvalidOperationException>(() => LocalMcp.RepairCoreAsync(box.OpenCode, CancellationToken.None, probe("connected")))).Message);
            }
        }
    }
}
