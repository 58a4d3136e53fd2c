/*
 * A Windows Forms wizard window that installs a desktop client and connects it to a model service
 * through SetupWorkflow, showing each stage in its labels, step list and progress bar. The
 * constructor builds every control at fixed design coordinates and hands them to ResponsiveLayout,
 * along with two predicates that tell the layout which state to show. The primary button drives
 * StartOrOpenAsync. Before setup it needs the consent box checked, then runs the workflow with
 * progress callbacks (ShowStage, ShowDownloadProgress). After a Ready outcome it stores
 * clientPath, so the same button then launches the client. The busy flag and the operation token
 * source are shared by the button, cancel and closing handlers, so a running setup can be
 * cancelled but not closed away.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxneMex;

public sealed class MainForm : Form
{
    /// <summary>
    /// Both constructors assign these fields, yet ShowExistingClient and ShowProfiles still return
    /// early when they are null.
    /// </summary>
    private readonly ISetupSystem? system;
    private readonly ISkillPrompt? skillPrompt;
    private readonly ICompletionOfferPrompt completionOffer = new NativeCompletionOfferPrompt();
    private readonly SetupWorkflow workflow;
    private readonly Label heading = new(), description = new(), status = new();
    /// <summary>
    /// Four labels, one per step caption; ShowStage colours every label up to the current step
    /// index with the accent colour.
    /// </summary>
    private readonly Label[] steps = new Label[4];
    private readonly ProgressBar progress = new();
    private readonly Button primary = new SilverButton();
    private readonly Button cancel = new(), details = new(), profiles = new();
    private readonly CheckBox consent = new SilverCheckBox();
    private readonly Label consentDescription = new();
    /// <summary>
    /// Created at the start of each run, then disposed and set to null in its finally block. The
    /// cancel and closing handlers reach it with ?. so they do nothing between runs.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// True only from the start of a run in StartOrOpenAsync until its finally block. It gates the
    /// consent handler, both progress callbacks, the profiles prompt, closing and re-entry.
    /// </summary>
    private bool busy;
    /// <summary>
    /// clientPath becomes non-null only after a Ready outcome, and from then on the primary button
    /// launches the client instead of running setup. errorCode keeps the last failure code for the
    /// details dialog and the layout predicate.
    /// </summary>
    private string? clientPath, errorCode;
    /// <summary>
    /// Both colours are taken from the same palette entry.
    /// </summary>
    private readonly Color ink = SilverPalette.Ink, accent = SilverPalette.Ink;

    /// <summary>
    /// Chains to the main constructor with the native skill prompt.
    /// </summary>
    public MainForm(ISetupSystem system) : this(system, new NativeSkillPrompt()) { }

    public MainForm(ISetupSystem system, ISkillPrompt skillPrompt)
    {
        this.system = system;
        this.skillPrompt = skillPrompt;
        // The workflow works against the same system object that ShowExistingClient queries.
        workflow = new SetupWorkflow(system);
        // These size limits are replaced later in the constructor.
        Text = "Провод · Установка OpenCode"; ClientSize = new Size(960, 740); MinimumSize = new Size(976, 779);
        FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; StartPosition = FormStartPosition.CenterScreen;
        BackColor = SilverPalette.Background; Font = new Font(BrandFont.Family, 10); AutoScaleDimensions = new SizeF(96, 96);
        // Coordinates below are in 96-dpi units and scale with the screen DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = System.Drawing.SystemIcons.Application; DoubleBuffered = true;

        var preview = new SilverCard(); preview.SetBounds(430, 86, 486, 454); Controls.Add(preview);
        var mark = new SilverMark(); mark.SetBounds(86, 125, 280, 280); Controls.Add(mark);
        var headline = new Label { Text = "Ваши модели.\nВаш рабочий ритм.", Location = new Point(44, 435), Size = new Size(360, 88), Font = new Font(BrandFont.Family, 25, FontStyle.Bold), ForeColor = ink }; Controls.Add(headline);
        var subline = new Label { Text = "Официальный OpenCode\nс подключением к Проводу.", Location = new Point(46, 532), Size = new Size(352, 48), Font = new Font(BrandFont.Family, 11), ForeColor = SilverPalette.Muted }; Controls.Add(subline);
        var wordmark = new Label { Text = "ПРОВОД", Location = new Point(44, 30), Size = new Size(300, 35), Font = new Font(BrandFont.Family, 14, FontStyle.Bold), ForeColor = accent }; Controls.Add(wordmark);
        var platformLabel = new Label { Text = "Windows · OpenCode Desktop", TextAlign = ContentAlignment.MiddleRight, Location = new Point(560, 33), Size = new Size(355, 26), ForeColor = SilverPalette.Muted }; Controls.Add(platformLabel);

        heading.Text = "Провод для ваших задач"; heading.SetBounds(458, 110, 428, 80); heading.BackColor = SilverPalette.Surface; heading.Font = new Font(BrandFont.Family, 20, FontStyle.Bold); heading.ForeColor = ink; Controls.Add(heading);
        description.Text = "Настроим OpenCode для работы с моделями Провода.";
        description.SetBounds(460, 197, 424, 62); description.BackColor = SilverPalette.Surface; description.ForeColor = SilverPalette.Muted; Controls.Add(description);
        string[] stepText = ["Проверка компьютера", "Установка OpenCode", "Вход в Провод", "Можно начинать"];
        for (var i = 0; i < steps.Length; i++)
        {
            // Each step sits 28 px below the previous one; for example i = 2 gives y = 593 + 56 =
            // 649 and the caption "3   ...".
            steps[i] = new Label { Text = $"{i + 1}   {stepText[i]}", Location = new Point(46, 593 + i * 28), Size = new Size(354, 28), ForeColor = SilverPalette.Muted, Font = new Font(BrandFont.Family, 9) }; Controls.Add(steps[i]);
        }
        string[] modelLabels = ["Opus 5.5", "Sonnet 5.5", "Astra", "Sol 6.1"];
        for (var i = 0; i < modelLabels.Length; i++)
        {
            // Two-column grid: i % 2 picks the column and i / 2 picks the row. For example, i = 3
            // lands at (460 + 218, 270 + 43) = (678, 313).
            var badge = new Label { Text = modelLabels[i], Location = new Point(460 + i % 2 * 218, 270 + i / 2 * 43), Size = new Size(208, 34), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), BackColor = Color.FromArgb(26, 26, 24), ForeColor = ink, Font = new Font(BrandFont.Family, 10, FontStyle.Bold) }; Controls.Add(badge);
        }
        status.SetBounds(460, 368, 424, 130); status.BackColor = SilverPalette.Surface; status.ForeColor = ink; status.Text = "OpenCode останется официальным приложением. Провод будет подключён как поставщик моделей."; Controls.Add(status);
        progress.SetBounds(460, 514, 424, 5); progress.Style = ProgressBarStyle.Continuous; Controls.Add(progress);
        consent.Text = "Подключить мой аккаунт через браузер"; consent.SetBounds(430, 555, 486, 30); consent.ForeColor = ink;
        // Consent toggles the primary button only while idle and before a client is ready; once
        // clientPath is set, the button stays enabled for launching.
        consent.CheckedChanged += (_, _) => { if (!busy && clientPath == null) primary.Enabled = consent.Checked; }; Controls.Add(consent);
        consentDescription.Text = "Провод запросит управление API-ключами, чтение баланса и доступ к MCP.\nНастройка подключит модели и MCP Провода; навыки доступны во всех проектах.";
        consentDescription.SetBounds(453, 591, 463, 58); consentDescription.Font = new Font(BrandFont.Family, 9); consentDescription.ForeColor = SilverPalette.Muted; Controls.Add(consentDescription);
        // Starts disabled, so setup cannot begin until the consent box enables it.
        primary.Text = "Установить и подключить"; primary.SetBounds(430, 654, 486, 48); primary.FlatStyle = FlatStyle.Flat; primary.FlatAppearance.BorderSize = 0; primary.BackColor = SilverPalette.Accent; primary.ForeColor = SilverPalette.Ink; primary.Font = new Font(BrandFont.Family, 11, FontStyle.Bold); primary.Enabled = false;
        // Repeated clicks during a run return at once because StartOrOpenAsync checks busy first.
        primary.Click += async (_, _) => await StartOrOpenAsync(); Controls.Add(primary);
        cancel.Text = "Закрыть"; cancel.SetBounds(44, 708, 110, 28); cancel.FlatStyle = FlatStyle.Flat; cancel.FlatAppearance.BorderSize = 0; cancel.ForeColor = SilverPalette.Muted;
        // While busy, the button disables itself and requests cancellation; the run's finally
        // block re-enables it. When idle, it closes the form.
        cancel.Click += (_, _) => { if (busy) { cancel.Enabled = false; status.Text = "Останавливаем текущий этап…"; operation?.Cancel(); } else Close(); }; Controls.Add(cancel);
        details.Text = "Сведения"; details.SetBounds(278, 708, 122, 28); details.FlatStyle = FlatStyle.Flat; details.FlatAppearance.BorderSize = 0; details.ForeColor = accent;
        // The dialog receives whether a client is ready and the last error code, and is disposed
        // once its modal loop ends.
        details.Click += (_, _) => { using var dialog = new CapabilityDialog(clientPath != null, errorCode); dialog.ShowDialog(this); }; Controls.Add(details);
        profiles.Text = "Добавить направления и навыки"; profiles.SetBounds(430, 708, 486, 28); profiles.FlatAppearance.BorderSize = 0; profiles.Font = new Font(BrandFont.Family, 9); profiles.FlatStyle = FlatStyle.Flat; profiles.ForeColor = accent;
        profiles.Click += (_, _) => ShowProfiles(); Controls.Add(profiles);
        // These assignments replace the texts and font given to the same controls when they were
        // created.
        wordmark.Text = "models-hub.example";
        headline.Text = "Всё для вашей\nпервой задачи.";
        subline.Text = "Провод для ваших задач.\nНавыки — во всех проектах.";
        heading.Font = new Font(BrandFont.Family, 19, FontStyle.Bold);
        var modelBadges = new Label[modelLabels.Length];
        // Finds the badge labels by matching their text against modelLabels, so that
        // modelBadges[i] is the label for modelLabels[i]. The match depends on no other control
        // carrying one of those texts.
        foreach (Control control in Controls)
        {
            var index = Array.IndexOf(modelLabels, control.Text);
            if (control is Label label && index >= 0)
                modelBadges[index] = label;
        }
        // Replaces the minimum and client sizes set at the top of the constructor; FitWorkingArea
        // adjusts them again once the form is shown.
        MinimumSize = new Size(480, 480);
        ClientSize = new Size(960, 680);
        primary.TabIndex = 2;
        consent.TabIndex = 0;
        profiles.TabIndex = 3;
        details.TabIndex = 4;
        cancel.TabIndex = 5;
        // Enter triggers the primary button. Escape triggers cancel, which stops a running setup
        // rather than closing the form.
        AcceptButton = primary;
        CancelButton = cancel;
        // Every button except the primary gets the background colour and a surface-coloured hover;
        // the primary keeps its accent fill.
        foreach (Control control in Controls)
        {
            if (control is Button button && button != primary)
            {
                button.BackColor = SilverPalette.Background;
                button.FlatAppearance.MouseOverBackColor = SilverPalette.Surface;
            }
        }
        // The first predicate tells the layout whether the wizard has left its untouched initial
        // state (busy, past Welcome, an error, or a ready client); the second tells it whether
        // the finished state is showing.
        ResponsiveLayout.Configure(this, preview, mark, wordmark, platformLabel, headline, subline, steps, heading, description, status, progress, modelBadges, consent, consentDescription, primary, profiles, cancel, details, () => busy || workflow.Stage != SetupStage.Welcome || errorCode != null || clientPath != null, () => clientPath != null);
        // Runs once the window is visible. It first fits the form to the screen it appears on,
        // then checks for an already installed client.
        Shown += (_, _) => { FitWorkingArea(Screen.FromControl(this).WorkingArea); ShowExistingClient(); };

        // Closing is refused while busy. During the external install only a message is shown,
        // since that stage cannot be cancelled here. Otherwise, cancellation is requested and the
        // user closes again after the run ends.
        FormClosing += (_, e) =>
        {
            if (!busy) return;
            e.Cancel = true;
            if (workflow.Stage == SetupStage.InstallingOpenCode)
                status.Text = "Завершите или отмените установку в официальном окне OpenCode.";
            else
                operation?.Cancel();
        };
    }

    /// <summary>
    /// Targets the working area minus 24 px, but never less than 320×360. The minimum size is
    /// capped at 480 per side and never exceeds that target. The form only shrinks, never grows,
    /// and is then centred. For example, a 1280×600 area gives a target of 1256×576; a taller
    /// window is cut to 576 and placed at Top + (600 − 576) / 2 = Top + 12.
    /// </summary>
    internal void FitWorkingArea(Rectangle workingArea)
    {
        var width = Math.Max(320, workingArea.Width - 24);
        var height = Math.Max(360, workingArea.Height - 24);
        MinimumSize = new Size(Math.Min(480, width), Math.Min(480, height));
        // Clears any scroll region before resizing.
        AutoScroll = false; AutoScrollMinSize = Size.Empty;
        Size = new Size(Math.Min(Width, width), Math.Min(Height, height));
        Location = new Point(workingArea.Left + (workingArea.Width - Width) / 2, workingArea.Top + (workingArea.Height - Height) / 2);
    }

    private void ShowProfiles()
    {
        // The skill prompt is available only when idle and after a client is ready.
        if (busy || clientPath is null || skillPrompt is null) return;
        skillPrompt.Show(this);
    }

    /// <summary>
    /// Switches the welcome texts to "configure the existing install" when FindClient returns a
    /// client; a null result leaves the welcome state unchanged. A SetupFailure keeps its own code,
    /// and any other exception is recorded as CLIENT_DISCOVERY_FAILED. Either way errorCode becomes
    /// non-null, so the layout leaves its initial state.
    /// </summary>
    private void ShowExistingClient()
    {
        if (system is null) return;
        try
        {
            var installed = system.FindClient();
            if (installed is null) return;
            heading.Text = "Провод для ваших задач"; description.Text = "OpenCode уже установлен — осталось подключить Провод.";
            primary.Text = "Настроить установленный";
            steps[1].Text = "2   Используем установленный OpenCode";
            status.Text = $"Найден OpenCode {installed.Version}. Перед подключением проверим приложение. Если оно открыто, попросим закрыть его.";
        }
        catch (SetupFailure failure)
        {
            errorCode = failure.Code;
            status.Text = ErrorText(failure.Code);
        }
        catch { errorCode = "CLIENT_DISCOVERY_FAILED"; status.Text = "Не удалось проверить установленный OpenCode. Повторим проверку при запуске настройки."; }
    }

    private async Task StartOrOpenAsync()
    {
        if (busy) return;
        // After a successful run the same button launches the client and closes the wizard; if
        // launching throws, the form stays open with LAUNCH_FAILED.
        if (clientPath is not null)
        {
            try { NativeSetupSystem.LaunchClient(clientPath); Close(); }
            catch { errorCode = "LAUNCH_FAILED"; status.Text = "Не удалось открыть OpenCode. Попробуйте запустить его из меню «Пуск»."; }
            return;
        }
        // Setup never starts without consent.
        if (!consent.Checked) return;

        // The UI is locked and busy is set before the first await, so the consent, cancel and
        // closing handlers already see a running setup.
        busy = true; profiles.Enabled = false; errorCode = null; heading.Text = "Подключаем OpenCode к Проводу"; primary.Text = "Идёт настройка…"; primary.Enabled = false; consent.Enabled = false; cancel.Text = "Отменить";
        operation = new CancellationTokenSource();
        var completed = false;
        try
        {
            // Progress<T> created on the UI thread posts its callbacks back to that thread.
            // Callbacks can still arrive after busy is cleared, which is why both handlers check
            // busy.
            var outcome = await workflow.RunAsync(new Progress<SetupStage>(ShowStage), new Progress<int>(ShowDownloadProgress), operation.Token);
            errorCode = outcome.ErrorCode;
            if (outcome.Ready)
            {
                // Storing clientPath is what turns the primary button into a launcher and enables
                // the profiles prompt.
                clientPath = outcome.ClientPath;
                completed = true;
                heading.Text = "Провод подключён"; description.Text = "Откройте приложение и выберите рабочую папку.\nПервую задачу вы запускаете сами.";
                status.Text = "Модели: подключение проверено. MCP: отдельно в «Сведения». Навыки: отдельный выбор. Платный запрос не выполнялся.";
                primary.Text = "Открыть OpenCode";
                consent.Visible = false;
                consentDescription.Text = "Доступ к файлам и выполнение команд подтверждайте в OpenCode.\nРасходы и лимиты доступны в вашем кабинете Провода.";
                progress.Style = ProgressBarStyle.Continuous; progress.Value = 100;
            }
            else
            {
                // CANCELLED gets the "paused" heading and every other code the failure heading.
                // The status shows the message, the code, and the stage diagnostic when one is
                // given.
                heading.Text = outcome.ErrorCode == "CANCELLED" ? "Настройка приостановлена" : "Не удалось завершить настройку";
                status.Text = $"{ErrorText(outcome.ErrorCode)}\nКод: {outcome.ErrorCode}" + (string.IsNullOrEmpty(outcome.Diagnostic) ? "" : $"\nЭтап: {outcome.Diagnostic}");
                primary.Text = "Повторить"; progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
            }
        }
        finally
        {
            busy = false;
            if (clientPath is null)
            {
                consent.Visible = true;
                consentDescription.Visible = true;
            }
            status.Tag = null;
            status.Padding = Padding.Empty;
            status.BackColor = SilverPalette.Background;
            status.ForeColor = ink;
            profiles.Enabled = true;
            // The source is set to null after disposal, so later cancel or close clicks skip it
            // through ?.
            operation.Dispose(); operation = null; primary.Enabled = true; consent.Enabled = true; cancel.Enabled = true; cancel.Text = "Закрыть";
        }
        // Called after the finally block, so busy is already false when ShowProfiles checks it.
        if (completed && !IsDisposed)
            CompletionFlow.AfterSkills(true, ShowProfiles, ShowCompletionOffer);
    }

    /// <summary>
    /// Called for each reported stage. It updates the texts, the step colours, the cancel
    /// availability and the progress style.
    /// </summary>
    private void ShowStage(SetupStage stage)
    {
        if (!busy) return;
        // status.Tag marks the waiting state. wasWaiting lets the description announce the resume
        // once, on the first stage after the wait.
        var wasWaiting = Equals(status.Tag, "waiting-client");
        var waiting = stage == SetupStage.WaitingForClientClose;
        status.Tag = waiting ? "waiting-client" : null;
        // High-contrast mode keeps the normal palette instead of the amber highlight.
        status.BackColor = waiting && !SystemInformation.HighContrast ? Color.FromArgb(255, 246, 215) : SilverPalette.Background;
        status.ForeColor = waiting && !SystemInformation.HighContrast ? Color.FromArgb(97, 65, 7) : ink;
        status.Padding = waiting ? new Padding(12) : Padding.Empty;
        consent.Visible = consentDescription.Visible = false;
        heading.Text = waiting ? "Закройте OpenCode, чтобы продолжить" : "Подключаем OpenCode к Проводу";
        primary.Text = waiting ? "Ожидаем закрытия OpenCode" : "Идёт настройка…";
        if (waiting) description.Text = "Настройка на паузе — нужно ваше действие.";
        else if (wasWaiting) description.Text = "OpenCode закрыт. Продолжаем настройку.";
        // Maps stages to step indexes: Checking is 0, download and install are 1, Ready is 3, and
        // every other stage (helper download, waiting for close, connecting) is 2, the sign-in
        // step.
        int step = stage switch { SetupStage.Checking => 0, SetupStage.DownloadingOpenCode or SetupStage.InstallingOpenCode => 1, SetupStage.Ready => 3, _ => 2 };
        for (var i = 0; i < steps.Length; i++) steps[i].ForeColor = i <= step ? accent : SilverPalette.Muted;
        // Cancel is off while the external installer window is running.
        cancel.Enabled = stage != SetupStage.InstallingOpenCode;
        // Stays a marquee until ShowDownloadProgress switches it to continuous with a value.
        progress.Style = ProgressBarStyle.Marquee;
        // Stages without their own message, such as Ready, keep the current status text.
        status.Text = stage switch
        {
            SetupStage.Checking => "Проверяем Windows и наличие OpenCode. Существующие настройки не заменяем без проверки.",
            SetupStage.DownloadingOpenCode => "Скачиваем официальный OpenCode. После проверки файла откроется его установщик.",
            SetupStage.InstallingOpenCode => "Завершите установку в официальном окне OpenCode. Этот мастер дождётся результата.",
            SetupStage.DownloadingHelper => "Подготавливаем подключение к Проводу. Устанавливать Node.js или npm не нужно.",
            SetupStage.WaitingForClientClose => "OpenCode сейчас запущен.\nСохраните работу и выберите «Выход» в меню OpenCode.\n\nЭтот мастер оставьте открытым — после выхода настройка продолжится автоматически.",
            SetupStage.Connecting => "Подтвердите вход в браузере — может потребоваться два подтверждения. После входа дождитесь проверки подключения в этом окне; она может занять несколько минут.",
            _ => status.Text
        };
    }

    private void ShowDownloadProgress(int value)
    {
        if (!busy) return;
        progress.Style = ProgressBarStyle.Continuous;
        // Clamps to the bar's default 0–100 range, so 120 becomes 100 and −5 becomes 0; an
        // out-of-range Value would throw.
        progress.Value = Math.Max(0, Math.Min(100, value));
    }

    private void ShowCompletionOffer()
    {
        // Skipped if the form has already been disposed by the time the completion flow calls
        // back.
        if (!IsDisposed)
            completionOffer.Show(this);
    }

    /// <summary>
    /// Several codes share one message through "or" patterns. Any code not listed here, including
    /// new ones, falls through to the generic message that points to the details dialog.
    /// </summary>
    internal static string ErrorText(string code) => code switch
    {
        "EXISTING_CONNECTION_CHECK_FAILED" => "Не удалось подтвердить состояние существующего подключения. Повторная авторизация и замена ключей не запускались. Проверьте подключение позже.",
        "EXISTING_CONNECTION_KEY_OR_SERVICE_FAILED" or "EXISTING_CONNECTION_NETWORK_FAILED" => "Существующий ключ или сервис пока не подтвердил доступ. Настройки и ключи не заменялись. Проверьте сеть и повторите позже.",
        "EXISTING_CONNECTION_RESPONSE_INVALID" => "Не удалось безопасно проверить ответ сервиса. Настройки сохранены; новая авторизация не запускалась.",
        "MODEL_SELECTION_UNAVAILABLE" => "Не все выбранные модели найдены в текущем каталоге. Настройки и модель по умолчанию не менялись.",
        "EXISTING_PROVIDER_DISABLED" => "Провод отключён в существующих настройках OpenCode. Они сохранены; сначала проверьте список разрешённых поставщиков.",
        "EXISTING_CONFIGURATION_UNSUPPORTED" => "Существующее подключение найдено, но формат настроек не позволяет безопасно обновить только модели. Ключи и MCP не заменялись; передайте поддержке код ниже.",
        "EXISTING_CONFIGURATION_CHANGED" or "EXISTING_CONFIGURATION_WRITE_FAILED" => "Не удалось безопасно записать выбор моделей. Исходные данные сохранены; при создании резервной копии она остаётся рядом с настройками.",
        "MANIFEST_FETCH_FAILED" => "Не удалось получить данные подключения Провода. Возможен временный сбой сети или сервиса (например, HTTP 503). OpenCode уже установлен; переустановка не нужна. Подождите немного и нажмите «Повторить».",
        "MODEL_CATALOG_FETCH_FAILED" => "Не удалось загрузить список моделей Провода. Возможен временный сбой сервиса или сети. Подождите немного и нажмите «Повторить». Переустанавливать OpenCode не нужно.",
        "STATE_DIRECTORY_UNSAFE" => "Не удалось проверить защищённую папку подключения. Настройка остановлена до входа. Передайте поддержке код STATE_DIRECTORY_UNSAFE; менять права папок вручную не нужно.",
        "MODEL_PRESET_CONFLICT" => "Не удалось безопасно применить список моделей. Существующие настройки сохранены. Передайте поддержке код и этап ниже.",
        "STATUS_REFRESH_FAILED" => "Не удалось обновить авторизацию для проверки подключения. Возможен временный сбой сервиса или сети. Подождите немного и нажмите «Повторить»; может потребоваться повторный вход в браузере. Переустанавливать OpenCode не нужно.",
        "CANCELLED" => "Установленные компоненты сохранены. Можно повторить настройку; закрывать браузер со входом теперь безопасно.",
        "PLATFORM_UNSUPPORTED" => "Эта сборка предназначена для Windows 10/11 x64 с .NET Framework 4.8. Для вашей системы потребуется другая сборка.",
        "CLIENT_VERSION_CONFLICT" => "Найдена другая версия OpenCode. Чтобы сохранить вашу установку, мастер её не менял. Для этого пилота нужна версия 2.1.4.",
        "CLIENT_RUNNING" => "Закройте OpenCode и повторите настройку. Официальный установщик мог открыть его автоматически; повторная установка не потребуется.",
        "DISK_SPACE_LOW" => "Для установки нужно не менее 1,5 ГБ свободного места на системном диске. Освободите место и повторите попытку.",
        "CLIENT_NOT_FOUND" => "Установщик завершился, но приложение не найдено. Если установка была отменена, нажмите «Повторить».",
        "INSTALL_FAILED" => "Официальный установщик не завершил работу успешно. Проверьте его сообщение и повторите попытку.",
        "DOWNLOAD_FAILED" => "Не удалось скачать проверенный файл. Проверьте интернет и свободное место, затем повторите попытку.",
        "HASH_MISMATCH" => "Загруженный файл не прошёл проверку. Он не запускался. Повторите загрузку; если ошибка сохраняется, нужна новая сборка мастера.",
        "CONFIGURATION_CONFLICT" or "CONFIGURATION_INVALID" => "Существующие настройки OpenCode конфликтуют с подключением Провода. Они не были молча заменены. Обратитесь в поддержку с кодом из «Сведения».",
        "OAUTH_AUTHORIZATION_FAILED" or "OAUTH_TIMEOUT" => "Вход не завершён. Повторите попытку и подтвердите доступ в браузере. Пароль в установщик вводить не нужно.",
        "SETUP_REAUTH_REQUIRED" => "Найдено прежнее подключение Провода, которое требует обновления авторизации. Мастер сохранил его; обратитесь в поддержку для безопасного переподключения.",
        "STATUS_NOT_CONFIGURED" => "Настройка завершилась без подтверждения подключения. Нажмите «Повторить». Если ошибка повторится, передайте код поддержке.",
        _ => "Мастер остановился без подтверждения готовности. Повторите попытку. Если это не помогло, передайте поддержке код из «Сведения»."
    };
}
