/*
 * Turns a promo offer from the server into a checked offer and shows it once after setup
 * completes. VerifiedPromoOffer.FromServer accepts only one exact offer shape and builds the
 * display text from it. NativeCompletionOfferPrompt asks its offer source for that result and
 * opens PromoDialog when the result is non-null. CompletionFlow fixes the order: the skills step
 * first, then the offer, and neither when setup is not ready.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace IxneMex
{
    /// <summary>
    /// Unchecked offer fields; FromServer validates them before anything is shown.
    /// </summary>
    internal sealed class PromoOfferDto
    {
        public string Code { get; set; }
        public string RedemptionEligibility { get; set; }
        public string BonusType { get; set; }
        public bool Enabled { get; set; }
        public DateTimeOffset StartsAt { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        public int MaxRedemptionsPerUser { get; set; }
        public int BonusValue { get; set; }
        public decimal? MinTopUpAmount { get; set; }
        public decimal? MaxTopUpAmount { get; set; }
        public decimal? MaxBonusAmount { get; set; }
    }

    internal sealed class VerifiedPromoOffer
    {
        public static VerifiedPromoOffer FromServer(PromoOfferDto d, Uri documentedBalance, DateTimeOffset now)
        {
            // Any failed check returns null instead of throwing. The offer must be enabled and be
            // a single-use 50 percent first-top-up bonus that has started and not yet expired. Its
            // code may have at most 128 characters, and the balance link must be https on one
            // fixed host, with no user info and the default port. Each top-up bound may be absent;
            // a bound that is present must meet its sign check, and the minimum may not exceed the
            // maximum. For example, BonusValue 49, or ExpiresAt equal to now, yields null.
            if (d == null || !d.Enabled || d.RedemptionEligibility != "FIRST_REAL_TOP_UP" || d.BonusType != "PERCENT" || d.BonusValue != 50 || d.MaxRedemptionsPerUser != 1 || d.StartsAt > now || d.ExpiresAt <= now || d.StartsAt >= d.ExpiresAt || string.IsNullOrWhiteSpace(d.Code) || d.Code.Length > 128 || documentedBalance == null || documentedBalance.Scheme != "https" || documentedBalance.Host != "alretia.ai" || !string.IsNullOrEmpty(documentedBalance.UserInfo) || !documentedBalance.IsDefaultPort || (d.MinTopUpAmount < 0 && d.MinTopUpAmount.HasValue) || (d.MaxTopUpAmount <= 0 && d.MaxTopUpAmount.HasValue) || (d.MaxBonusAmount <= 0 && d.MaxBonusAmount.HasValue) || (d.MinTopUpAmount > d.MaxTopUpAmount && d.MinTopUpAmount.HasValue && d.MaxTopUpAmount.HasValue)) return null;
            // The code may not contain any control or whitespace character anywhere; for example,
            // a space in the middle rejects it.
            foreach (var c in d.Code) if (Char.IsControl(c) || Char.IsWhiteSpace(c)) return null;
            // Each limit is appended only when present, and its amount is formatted by the current
            // culture through string concatenation.
            string constraints = "Бонус +50% к сумме только первого пополнения. Один раз на пользователя; это не скидка. Право на бонус проверяет сервер по истории платежей, включая организации." + (d.MinTopUpAmount.HasValue ? " Минимум: " + d.MinTopUpAmount.Value + " ₽." : "") + (d.MaxTopUpAmount.HasValue ? " Максимум пополнения: " + d.MaxTopUpAmount.Value + " ₽." : "") + (d.MaxBonusAmount.HasValue ? " Максимальный бонус: " + d.MaxBonusAmount.Value + " ₽." : "");
            // The expiry is shown in the machine's local time zone as day.month.year hour:minute.
            constraints += " Действует до " + d.ExpiresAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + ".";
            return new VerifiedPromoOffer { Code = d.Code, Constraints = constraints, Balance = documentedBalance };
        }
        public string Code, Constraints;
        public Uri Balance;
    }

    internal sealed class NativeCompletionOfferPrompt : ICompletionOfferPrompt
    {
        /// <summary>
        /// Called on each Show until it returns an offer.
        /// </summary>
        private readonly Func<VerifiedPromoOffer> offer;
        /// <summary>
        /// Set only once an offer has been shown, so a null result leaves later calls free to ask
        /// again.
        /// </summary>
        private bool shown;

        /// <summary>
        /// With this default source every Show finds no offer and opens nothing.
        /// </summary>
        public NativeCompletionOfferPrompt() : this(() => null) { }

        internal NativeCompletionOfferPrompt(Func<VerifiedPromoOffer> offer)
        {
            this.offer = offer;
        }

        public void Show(IWin32Window owner)
        {
            // This check limits each instance to at most one dialog.
            if (shown) return;
            VerifiedPromoOffer v = offer();
            if (v == null) return;
            shown = true;
            using (var dialog = new PromoDialog(v))
                dialog.ShowDialog(owner);
        }
    }

    internal static class CompletionFlow
    {
        public static void AfterSkills(bool ready, Action skills, Action promo)
        {
            // Nothing runs unless setup is ready; the skills step always comes before the offer.
            if (!ready) return;
            skills();
            promo();
        }
    }

    internal sealed class PromoDialog : Form
    {
        public PromoDialog(VerifiedPromoOffer offer)
        {
            Text = "Бонус к первому пополнению";
            ClientSize = new Size(600, 440);
            MinimumSize = new Size(420, 360);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = SilverPalette.Background;
            ForeColor = SilverPalette.Ink;
            Font = new Font(BrandFont.Family, 10F);
            float scale;
            using (Graphics graphics = CreateGraphics())
                scale = graphics.DpiX / 96F;
            // Design sizes are given at 96 DPI and scaled; for example, at 144 DPI the scale is
            // 1.5 and px(600) becomes 900.
            Func<int, int> px = (int v) => (int)Math.Round(v * scale);
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // The size is clamped to the screen's working area minus margins; at scale 1.5, a
            // 1366-wide area keeps 900, while an 800-wide area gives 736.
            ClientSize = new Size(Math.Min(px(600), work.Width - 64), Math.Min(px(380), work.Height - 96));
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(px(24)) };
            // The text width is the client width less both 24-pixel paddings and a vertical scroll
            // bar's width, so the text wraps inside the scrolling body.
            body.Controls.Add(new Label { Text = "+50% к первому пополнению", MaximumSize = new Size(ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth, 0), AutoSize = true, Font = new Font(BrandFont.Family, 19F, FontStyle.Bold) });
            body.Controls.Add(new Label { Text = offer.Constraints, AutoSize = true, MaximumSize = new Size(ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth, 0), Margin = new Padding(0, 16, 0, 16) });
            body.Controls.Add(new TextBox { Text = offer.Code, ReadOnly = true, Width = ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth, Font = new Font(BrandFont.Family, 14F) });
            var copy = new Button { Text = "Копировать код", Width = px(230), Height = px(38) };
            // A clipboard failure keeps the dialog open and changes the button text to ask for a
            // manual copy.
            copy.Click += delegate { try { Clipboard.SetText(offer.Code); copy.Text = "Скопировано"; } catch { copy.Text = "Выделите код и Ctrl+C"; } };
            body.Controls.Add(copy);
            body.Controls.Add(new Label { Text = "Пополнение выполняете вы. Можно закрыть окно и продолжить работу с OpenCode.", AutoSize = true, MaximumSize = new Size(ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth, 0), Margin = new Padding(0, 16, 0, 8) });
            Controls.Add(body);
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = px(64), Padding = new Padding(px(20), px(12), px(20), px(12)) };
            // The footer width, less its paddings and the gap, is split three fifths to this
            // button and two fifths to the close button.
            var balance = new SilverButton { Text = "Перейти к пополнению", Width = (ClientSize.Width - px(52)) * 3 / 5, Height = px(38) };
            // The link opens through the shell in the default browser; a failure only shows a
            // message.
            balance.Click += delegate { try { Process.Start(new ProcessStartInfo(offer.Balance.AbsoluteUri) { UseShellExecute = true }); } catch { MessageBox.Show(this, "Не удалось открыть браузер. OpenCode остаётся готовым."); } };
            footer.Controls.Add(balance);
            var close = new Button { Text = "Сейчас не нужно", Width = (ClientSize.Width - px(52)) * 2 / 5, Height = px(38) };
            close.Click += delegate { Close(); };
            footer.Controls.Add(close);
            Controls.Add(footer);
            Resize += delegate {
                // On resize the text width is recomputed from the body, with px(160) as a floor so
                // the texts keep some width on a narrow window.
                int textWidth = Math.Max(px(160), body.ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth);
                foreach (Control item in body.Controls) { if (item is Label) item.MaximumSize = new Size(textWidth, 0); if (item is TextBox) item.Width = textWidth; }
                int footerWidth = footer.ClientSize.Width - px(52);
                balance.Width = footerWidth * 3 / 5; close.Width = footerWidth * 2 / 5;
            };
            // Escape closes the dialog through the close button.
            CancelButton = close;
            // When the dialog first appears, focus starts on the close button and the body scrolls
            // back to the top.
            Shown += delegate { ActiveControl = close; body.AutoScrollPosition = Point.Empty; };
        }
    }
}
