/*
 * Builds the «Сведения» form entirely in its constructor, scaling every size by the screen DPI
 * because auto-scaling is off. After the window appears, the Shown handler probes MCP and may
 * reveal the repair button. The repair click handler reuses the same cancellation source. Both
 * async handlers read it, and FormClosed cancels it, so work still pending when the window closes
 * stops or is ignored.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxneMex
{
    /// <summary>
    /// The «Сведения» window: the models state with the last error code, and the MCP state, checked
    /// in the background when the window is shown. When setup is ready and the MCP entry is not the
    /// local helper, the user may choose to switch it; nothing is replaced without that press.
    /// </summary>
    internal sealed class CapabilityDialog : Form
    {
        private readonly CancellationTokenSource check = new CancellationTokenSource();

        public CapabilityDialog(bool ready, string errorCode)
        {
            Text = "Сведения";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            MinimizeBox = false; MaximizeBox = false;
            BackColor = SilverPalette.Background;
            ForeColor = SilverPalette.Ink;
            Font = new Font(BrandFont.Family, 10F);
            float scale;
            using (Graphics graphics = CreateGraphics())
                scale = graphics.DpiX / 96F;
            // Converts 96-DPI design pixels to device pixels; at 120 DPI, px(560) is 700.
            Func<int, int> px = (int v) => (int)Math.Round(v * scale);
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // Clamps the window to the working area with 64 by 96 pixel margins, so a small screen
            // shrinks it rather than pushing it off-screen.
            ClientSize = new Size(Math.Min(px(560), work.Width - 64), Math.Min(px(400), work.Height - 96));
            MinimumSize = new Size(Math.Min(px(400), work.Width - 64), Math.Min(px(320), work.Height - 96));
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(px(24)) };
            // The maximum width is the client width minus both 24-pixel paddings and a scrollbar,
            // and a height of 0 leaves the height unbounded, so AutoSize wraps the text.
            Func<Label> line = () => new Label { AutoSize = true, MaximumSize = new Size(ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth, 0), Margin = new Padding(0, 0, 0, px(16)) };
            var title = line(); title.Text = "Состояние подключения"; title.Font = new Font(BrandFont.Family, 16F, FontStyle.Bold);
            var models = line();
            // The conditional binds looser than +, so the error lines are appended only to the
            // not-connected text; a null code adds nothing.
            models.Text = ready ? "Модели: подключены." : "Модели: не подключены."
                + (errorCode == null ? "" : "\n" + MainForm.ErrorText(errorCode) + "\nКод: " + errorCode);
            var mcp = line(); mcp.Text = "MCP: проверяем…";
            var repair = new SilverButton { Text = "Переключить MCP на локальный помощник", Width = ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth, Height = px(38), Visible = false };
            body.Controls.AddRange(new Control[] { title, models, mcp, repair });
            Controls.Add(body);
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = px(64), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(px(20), px(12), px(20), px(12)) };
            var close = new Button { Text = "Закрыть", Width = px(160), Height = px(38), FlatStyle = FlatStyle.Flat, ForeColor = SilverPalette.Ink };
            close.FlatAppearance.BorderColor = SilverPalette.Border;
            close.Click += delegate { Close(); };
            footer.Controls.Add(close);
            Controls.Add(footer);
            CancelButton = close;
            // The wrapped labels follow the width of the window.
            Resize += delegate {
                // The width never drops below px(160); labels get a new wrap limit, and the repair
                // button a new width.
                int width = Math.Max(px(160), body.ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth);
                foreach (Control item in body.Controls) { if (item is Label) item.MaximumSize = new Size(width, 0); else item.Width = width; }
            };
            // The check runs off the UI thread. The local entry is probed through the helper; the
            // remote one is asked without a token. Closing the window cancels it.
            Shown += async delegate {
                var token = check.Token;
                // Checking the configuration on a pool thread keeps the window responsive.
                var local = await Task.Run(() => LocalMcp.IsConfigured());
                McpHealthResult result;
                if (local) result = await LocalMcp.ProbeConfiguredAsync(token);
                else using (var client = new HttpClient()) result = await McpHealth.ProbeAsync(client, null, token);
                // Once the awaits return, the window may already be closed, so the handler stops
                // before touching its disposed labels.
                if (IsDisposed || token.IsCancellationRequested) return;
                mcp.Text = result.Text;
                // Switching is offered only when the models are connected and the entry is not yet
                // the local helper.
                repair.Visible = ready && !local;
            };
            repair.Click += async delegate {
                // Disabling the button prevents overlapping repair runs while one is awaited.
                repair.Enabled = false;
                try
                {
                    var result = await LocalMcp.RepairAsync(check.Token);
                    if (IsDisposed) return;
                    mcp.Text = result.Text;
                    // The button stays visible for another attempt until the state reports
                    // "connected".
                    repair.Visible = result.State != "connected";
                }
                catch (OperationCanceledException) { return; }
                catch (InvalidOperationException ex) { mcp.Text = "MCP: запись не изменена. Код: " + ex.Message; }
                // Re-enabled after a finished or refused repair; after a cancellation the handler
                // has already returned.
                repair.Enabled = true;
            };
            // Cancelling here stops a probe or repair still running against this window.
            FormClosed += delegate { check.Cancel(); };
        }
    }
}
