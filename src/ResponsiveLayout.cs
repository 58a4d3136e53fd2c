using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxneMex
{
    /// <summary>
    /// Lays out MainForm for its client size, at once and again whenever the size, a text or a
    /// visibility changes. A wide client keeps two columns: the brand on the left, and on the right
    /// the card (heading, description, badges, status, progress) above consent, primary and
    /// profiles. A narrow one stacks a single column. When the height runs out, the decorative
    /// parts go first (mark, headline, subline, badges), then the steps; after that the texts take
    /// their compact sizes. Every placed text is measured at its width, so none is cut.
    /// </summary>
    internal static class ResponsiveLayout
    {
        public static void Configure(Form form, Control preview, Control mark, Label wordmark, Label platformLabel, Label headline, Label subline, Label[] steps,
            Label heading, Label description, Label status, ProgressBar progress, Label[] modelBadges, CheckBox consent, Label consentDescription,
            Button primary, Button profiles, Button cancel, Button details, Func<bool> started, Func<bool> finished)
        {
            // The card was added before the texts drawn over it, which puts it on top of them.
            preview.SendToBack();
            float scale; using (var g = form.CreateGraphics()) scale = g.DpiX / 96F;
            int px(int v) => (int)Math.Round(v * scale);
            var all = new Control[] { preview, mark, wordmark, platformLabel, headline, subline, heading, description, status, progress, consent, consentDescription, primary, profiles, cancel, details }.Concat(steps).Concat(modelBadges).ToArray();
            // Each of these texts keeps its own font and has a smaller one for compact passes.
            var fonts = new Dictionary<Control, Font[]>();
            foreach (var (control, size) in new (Control, float)[] { (heading, 14), (description, 9), (status, 9), (consentDescription, 8), (primary, 10) })
                fonts[control] = new[] { control.Font, new Font(control.Font.FontFamily, size, control.Font.Style) };
            var plan = new Dictionary<Control, Rectangle>();
            var heights = new Dictionary<string, int>();
            bool compact = false, laying = false;
            Font FontOf(Control c) => fonts.TryGetValue(c, out var pair) ? pair[compact ? 1 : 0] : c.Font;
            int TextWidth(Control c) => TextRenderer.MeasureText(c.Text, FontOf(c)).Width + px(8);
            // The wrapped height of c's text at width w, with its padding and room for rounding.
            int TextHeight(Control c, int w)
            {
                var font = FontOf(c); var key = c.Text + "\0" + font + "\0" + w + "\0" + c.Padding;
                if (!heights.TryGetValue(key, out var h))
                {
                    if (heights.Count > 512) heights.Clear();
                    heights[key] = h = TextRenderer.MeasureText(c.Text.Length == 0 ? " " : c.Text, font, new Size(Math.Max(1, w - c.Padding.Horizontal - px(8)), px(4000)), TextFormatFlags.WordBreak).Height + c.Padding.Vertical + px(6);
                }
                return h;
            }
            void Put(Control c, int x, int y, int w, int h) { plan[c] = new Rectangle(x, y, w, h); }
            // MainForm shows and hides the consent parts itself; before the window is shown every
            // control reports hidden, so they count as shown then.
            bool Shown(Control c) => !form.Visible || c.Visible;
            int Gap() => px(compact ? 6 : 10);

            // The card column from the bottom up: profiles once finished, primary, the consent text
            // and the consent box; the card takes the rest, and the status text the rest of the card.
            bool Card(int x, int w, int top, int y, bool badges)
            {
                if (finished()) { y -= px(28); Put(profiles, x, y, w, px(28)); y -= Gap(); }
                int button = px(compact ? 40 : 46); y -= button; Put(primary, x, y, w, button); y -= Gap();
                if (finished() || Shown(consentDescription)) { int h = TextHeight(consentDescription, w - px(23)); y -= h; Put(consentDescription, x + px(23), y, w - px(23), h); y -= px(2); }
                if (!finished() && Shown(consent)) { y -= px(28); Put(consent, x, y, w, px(28)); y -= Gap(); }
                int pad = px(compact ? 12 : 24), ix = x + pad, iw = w - 2 * pad, cy = top + pad;
                int hh = TextHeight(heading, iw); Put(heading, ix, cy, iw, hh); cy += hh + px(4);
                int dh = TextHeight(description, iw); Put(description, ix, cy, iw, dh); cy += dh + Gap();
                if (badges)
                {
                    int bw = (iw - px(10)) / 2, bh = px(34);
                    for (var i = 0; i < modelBadges.Length; i++) Put(modelBadges[i], ix + i % 2 * (bw + px(10)), cy + i / 2 * (bh + px(9)), bw, bh);
                    cy += 2 * bh + px(9) + Gap();
                }
                int bar = y - pad - px(5), sh = TextHeight(status, iw);
                Put(status, ix, cy, iw, Math.Max(sh, bar - Gap() - cy)); Put(progress, ix, bar, iw, px(5));
                Put(preview, x, top, w, y - top);
                return cy + sh + Gap() <= bar;
            }

            // The top bar: the wordmark on the left, the platform line on the right where it fits.
            int Bar(int m, int right, int platformX)
            {
                int top = px(compact ? 12 : 24), h = px(32), ww = TextWidth(wordmark), pw = TextWidth(platformLabel);
                Put(wordmark, m, top, Math.Min(ww, right - m), h);
                if (right - pw >= Math.Max(platformX, m + ww + Gap())) Put(platformLabel, right - pw, top, pw, h);
                return top + h + px(compact ? 8 : 20);
            }

            bool Wide()
            {
                int W = form.ClientSize.Width, H = form.ClientSize.Height, m = px(44), bottom = H - px(compact ? 12 : 20);
                int leftW = Math.Min(px(356), (W - 2 * m - px(30)) * 42 / 100), rx = m + leftW + px(30), rw = W - m - rx;
                int top = Bar(m, W - m, rx);
                bool left = false;
                // The brand column from the bottom up: its buttons, the steps, subline and headline;
                // the mark takes what is left above them.
                for (var drop = 0; drop <= 5 && !left; drop++)
                {
                    foreach (var c in steps.Concat(new Control[] { mark, headline, subline })) plan.Remove(c);
                    int y = bottom - px(28);
                    Put(cancel, m, y, px(110), px(28)); Put(details, m + leftW - px(122), y, px(122), px(28));
                    if (drop <= 4) { y -= px(12) + steps.Length * px(28); for (var i = 0; i < steps.Length; i++) Put(steps[i], m, y + i * px(28), leftW, px(28)); }
                    if (drop <= 2) { int h = TextHeight(subline, leftW); y -= Gap() + h; Put(subline, m, y, leftW, h); }
                    if (drop <= 1) { int h = TextHeight(headline, leftW); y -= Gap() + h; Put(headline, m, y, leftW, h); }
                    int side = Math.Min(Math.Min(px(280), leftW), y - Gap() - top);
                    if (drop == 0 && side >= px(96)) Put(mark, m + (leftW - side) / 2, top + (y - Gap() - top - side) / 2, side, side);
                    left = y - Gap() >= top;
                }
                if (!started() && Card(rx, rw, top, bottom, true)) return left;
                foreach (var c in modelBadges) plan.Remove(c);
                return Card(rx, rw, top, bottom, false) && left;
            }

            bool Narrow(int drop)
            {
                int W = form.ClientSize.Width, H = form.ClientSize.Height, m = px(16), w = W - 2 * m, bottom = H - px(compact ? 8 : 16);
                int y = Bar(m, W - m, m);
                if (drop == 0) { int side = Math.Min(px(120), w); Put(mark, m, y, side, side); y += side + Gap(); }
                if (drop <= 1) { int h = TextHeight(headline, w); Put(headline, m, y, w, h); y += h + Gap(); }
                if (drop <= 2) { int h = TextHeight(subline, w); Put(subline, m, y, w, h); y += h + Gap(); }
                int by = bottom - px(28);
                Put(cancel, m, by, px(110), px(28)); Put(details, m + w - px(122), by, px(122), px(28));
                by -= Gap();
                if (drop <= 4) { by -= steps.Length * px(24); for (var i = 0; i < steps.Length; i++) Put(steps[i], m, by + i * px(24), w, px(24)); by -= Gap(); }
                return Card(m, w, y, by, drop <= 3 && !started());
            }

            void Apply()
            {
                if (laying) return;
                laying = true;
                try
                {
                    // The first pass that fits is kept; when none does, the last (the most compact) is.
                    var fitted = false;
                    foreach (var wide in form.ClientSize.Width >= px(760) ? new[] { true, false } : new[] { false })
                        foreach (var small in new[] { false, true })
                        {
                            if (fitted) break;
                            compact = small;
                            if (wide) { plan.Clear(); fitted = Wide(); }
                            else for (var drop = 0; drop <= 5 && !fitted; drop++) { plan.Clear(); fitted = Narrow(drop); }
                        }
                    form.SuspendLayout();
                    foreach (var pair in fonts) pair.Key.Font = pair.Value[compact ? 1 : 0];
                    foreach (var c in all)
                    {
                        bool placed = plan.TryGetValue(c, out var bounds);
                        if (placed) c.Bounds = bounds;
                        // Outside the finished state MainForm alone decides whether the consent
                        // parts show; the ready screen shows the consent text without the box.
                        if (c == consent || c == consentDescription) { if (finished()) c.Visible = c == consentDescription; }
                        else c.Visible = placed;
                    }
                    form.ResumeLayout(false);
                }
                finally { laying = false; }
            }

            form.ClientSizeChanged += (_, _) => Apply();
            form.VisibleChanged += (_, _) => Apply();
            foreach (var c in new Control[] { heading, description, status, consentDescription, primary, cancel }) c.TextChanged += (_, _) => Apply();
            consent.VisibleChanged += (_, _) => Apply();
            consentDescription.VisibleChanged += (_, _) => Apply();
            Apply();
        }
    }
}
