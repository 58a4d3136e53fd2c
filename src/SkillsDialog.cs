/*
 * A dialog lets the user tick optional skill profiles and installs each ticked one through the
 * supplied prepare callback, which receives a profile id and a target folder. While installs run,
 * the busy flag locks the controls and blocks closing, and completed keeps a retry from repeating
 * finished profiles. After a folder-related failure the user can pick a parent folder, and
 * SelectWorkspaceParent turns it into a fresh target for that profile on the next retry. A layout
 * delegate places every control in DPI-scaled pixels and runs again on resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxneMex {
  public sealed class SkillsDialog : Form {
    /// <summary>
    /// Index i ties together choices, desc, ProfilePack.Ids, ProfilePack.Labels and the
    /// descriptions array, so the descriptions array needs at least as many entries as there are
    /// ids.
    /// </summary>
    private readonly CheckBox[] choices = new CheckBox[ProfilePack.Ids.Length];
    private readonly Button install = new SilverButton(), skip = new Button(), chooseFolder = new Button();
    /// <summary>
    /// Per-profile folder overrides written by SelectWorkspaceParent; a profile with no entry is
    /// installed into ProfilePack.DefaultTarget.
    /// </summary>
    private readonly Dictionary<string, string> targets = new Dictionary<string, string>();
    /// <summary>
    /// Id of the last profile whose install threw InvalidOperationException. It is never cleared,
    /// and it enables the folder picker and scroll-into-view.
    /// </summary>
    private string failedProfile;
    private readonly HashSet<string> completed = new HashSet<string>();
    private readonly TextBox result = new TextBox { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical, BackColor = SilverPalette.Background, TabStop = true };
    /// <summary>
    /// The bool returned by prepare is not read; only an exception counts as a failed install.
    /// </summary>
    private readonly Func<string, string, Task<bool>> prepare; private bool busy;

    public SkillsDialog(Func<string, string, Task<bool>> prepare) {
      this.prepare = prepare;
      Text = "Навыки для OpenCode"; BackColor = SilverPalette.Background; ForeColor = SilverPalette.Ink; Font = new Font(BrandFont.Family, 10F); AutoScaleMode = AutoScaleMode.None;
      StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.Sizable;
      var title = new Label { Text = "Что добавить для вашей работы?", Font = new Font(BrandFont.Family, 19F, FontStyle.Bold), ForeColor = SilverPalette.Ink };
      var intro = new Label { Text = "OpenCode уже готов. Выберите навыки: они станут доступны во всех проектах. Добавим рабочие папки с материалами. Это необязательно.", ForeColor = SilverPalette.Muted };
      var body = new Panel { AutoScroll = true, BackColor = SilverPalette.Background };
      var descriptions = new[] { "Код, поиск ошибок и работа с репозиториями.", "Таблицы, расчёты и проверка данных.", "Интерфейсы, графика и презентации.", "Планы, задачи и рабочие документы.", "Сценарии и подготовка видеопроектов." };
      var desc = new Label[choices.Length];
      // Each toggle enables install only when nothing is running and at least one box is ticked.
      for (var i = 0; i < choices.Length; i++) { choices[i] = new SilverCheckBox { Text = ProfilePack.Labels[i], ForeColor = SilverPalette.Ink, Font = new Font(BrandFont.Family, 11F, FontStyle.Bold), Name = ProfilePack.Ids[i], Checked = false, AutoSize=false }; desc[i] = new Label { Text = descriptions[i], ForeColor = SilverPalette.Muted, Font = new Font(BrandFont.Family, 9F) }; body.Controls.Add(choices[i]); body.Controls.Add(desc[i]); choices[i].CheckedChanged += (s,e)=>install.Enabled=!busy && choices.Any(c=>c.Checked); }
      install.Text = "Установить выбранные"; install.Enabled = false; install.Font = new Font(BrandFont.Family, 10F, FontStyle.Bold);
      skip.Text = "Пропустить"; skip.FlatStyle = FlatStyle.Flat; skip.FlatAppearance.BorderColor = SilverPalette.Border; skip.ForeColor = SilverPalette.Ink;
      result.ForeColor = SilverPalette.Muted; result.Font = new Font(BrandFont.Family, 9F); result.Text = "Ничего не выбрано. Можно пропустить и добавить навыки позже.";
      install.Click += async delegate {
        // The early return guards against a second click, for example through AcceptButton. All
        // inputs are locked before the first await.
        if(busy || !choices.Any(c=>c.Checked)) return; busy=true; chooseFolder.Visible=false; install.Enabled=skip.Enabled=false; foreach(var c in choices) c.Enabled=false; result.Text="Добавляем выбранные навыки…"; var ok=true;
        // Profiles already in completed are skipped, so a retry installs only the ones that failed
        // or were not reached.
        foreach(var i in Enumerable.Range(0,choices.Length).Where(i=>choices[i].Checked && !completed.Contains(ProfilePack.Ids[i]))){
          // A profile counts as completed only after prepare finishes. An
          // InvalidOperationException stops the loop and shows its message, and the folder button
          // appears only if that message contains the stems for folder, workshop or package. Any
          // other exception shows a generic notice.
          try { var target=targets.TryGetValue(ProfilePack.Ids[i], out var custom)?custom:ProfilePack.DefaultTarget(ProfilePack.Ids[i]); await prepare(ProfilePack.Ids[i], target); completed.Add(ProfilePack.Ids[i]); }
          catch(InvalidOperationException ex){ ok=false; failedProfile=ProfilePack.Ids[i]; chooseFolder.Visible=ex.Message.IndexOf("папк",StringComparison.OrdinalIgnoreCase)>=0 || ex.Message.IndexOf("мастерск",StringComparison.OrdinalIgnoreCase)>=0 || ex.Message.IndexOf("пакет",StringComparison.OrdinalIgnoreCase)>=0; result.Text=ProfilePack.Labels[i]+": "+ex.Message; break; }
          catch { ok=false; result.Text="Навыки не добавлены полностью. Проверьте доступ к папке и повторите. OpenCode уже готов."; break; }
        }
        // busy is cleared before Close, because the FormClosing handler would otherwise cancel the
        // close. On failure the controls are unlocked, the buttons are relabelled for a retry and
        // the failed profile is scrolled into view.
        if(!ok) intro.Text="Подключение готово. Не все навыки добавлены — выберите другую папку или продолжите без оставшихся."; busy=false; if(ok){ DialogResult=DialogResult.OK; Close(); }
        else { skip.Enabled=true; foreach(var c in choices) c.Enabled=true; result.Text+=" Можно продолжить без оставшихся навыков. Установленные навыки сохранены."; install.Text="Повторить навыки"; skip.Text="Продолжить без навыков"; install.Enabled = choices.Any(c=>c.Checked); if(failedProfile!=null) body.ScrollControlIntoView(choices[Array.IndexOf(ProfilePack.Ids,failedProfile)]); }
      };
      chooseFolder.Text="Выбрать другую папку"; chooseFolder.FlatStyle=FlatStyle.Flat; chooseFolder.FlatAppearance.BorderColor=SilverPalette.Border; chooseFolder.Visible=false;
      chooseFolder.Click+=delegate {
        // The picker is available only after a failed profile has been recorded, and never while
        // installs run.
        if(busy || failedProfile==null) return;
        using(var picker=new FolderBrowserDialog { Description="Выберите родительскую папку. Мастер создаст внутри новую рабочую папку; существующие файлы останутся на месте.", ShowNewFolderButton=true }) {
          if(picker.ShowDialog(this)==DialogResult.OK) SelectWorkspaceParent(picker.SelectedPath);
        }
      };
      // Cancelling FormClosing while busy also blocks the title-bar close and Escape through
      // CancelButton.
      skip.Click+=delegate { if(!busy) Close(); }; FormClosing+=(s,e)=>{ if(busy) e.Cancel=true; };
      AcceptButton=install; CancelButton=skip; Controls.AddRange(new Control[] { title, intro, body, result, chooseFolder, install, skip });
      // Example: at 144 DPI the scale is 1.5, so px(600) becomes 900 pixels.
      float scale; using(var g = CreateGraphics()) { scale = g.DpiX / 96F; }
      // The window is clamped to the screen's working area, leaving 64 pixels horizontally and 96
      // vertically.
      Func<int,int> px=v=>(int)Math.Round(v*scale); var workArea=Screen.FromControl(this).WorkingArea; ClientSize=new Size(Math.Min(px(600),workArea.Width-64),Math.Min(px(600),workArea.Height-96)); MinimumSize=new Size(Math.Min(px(430),workArea.Width-64),Math.Min(640,workArea.Height-96));
      Action layout=delegate {
        // Below px(480) of height the title and intro shrink, and new fonts are created on every
        // pass.
        var compact=ClientSize.Height < px(480); var replaced=new[]{title.Font,intro.Font}; title.Font=new Font(BrandFont.Family,compact?14F:19F,FontStyle.Bold); intro.Font=new Font(BrandFont.Family,compact?9F:10F);
        // The replaced fonts are released; intro's first one is the form's own, which stays.
        foreach(var f in replaced) if(f!=Font) f.Dispose();
        // h measures a label's word-wrapped height at width w, with px(6) of slack.
        var m=px(compact?16:24); var w=ClientSize.Width-2*m; Func<Label,int> h=l=>System.Windows.Forms.TextRenderer.MeasureText(l.Text,l.Font,new Size(w,px(2000)),TextFormatFlags.WordBreak|TextFormatFlags.NoPadding).Height+px(6);
        // Example at scale 1 with a width of 600: m=24, w=552, gap=min(200, 268)=200, install
        // spans 340 and skip starts at 376, ending at 576=m+w.
        title.SetBounds(m,px(20),w,h(title)); intro.SetBounds(m,title.Bottom+px(6),w,h(intro)); var buttonTop=ClientSize.Height-px(20); var gap=Math.Min(px(200),w/2-px(8)); install.SetBounds(m,buttonTop-px(46),w-gap-px(12),px(46)); skip.SetBounds(install.Right+px(12),install.Top,gap,px(46)); chooseFolder.SetBounds(m,install.Top-px(46),w,px(38));
        // result sits above chooseFolder when it is visible, otherwise directly above install.
        var resultBottom=chooseFolder.Visible?chooseFolder.Top-px(8):install.Top-px(8); var resultH=px(compact?50:70); result.SetBounds(m,resultBottom-resultH,w,resultH);
        // The body fills the space between intro and result but is never shorter than px(30). Rows
        // sit every px(64) and are narrowed by the scrollbar width so they do not get covered.
        body.SetBounds(m,intro.Bottom+px(12),w,Math.Max(px(30),result.Top-intro.Bottom-px(24))); for(var i=0;i<choices.Length;i++){ choices[i].SetBounds(0,i*px(64),w-SystemInformation.VerticalScrollBarWidth-2,px(28)); desc[i].SetBounds(px(24),i*px(64)+px(30),w-px(24)-SystemInformation.VerticalScrollBarWidth-2,px(30)); } body.AutoScrollMinSize=new Size(0,px(320));
      };
      // Showing or hiding chooseFolder moves result and body, so the layout runs again.
      Resize += delegate { layout(); if(failedProfile!=null) body.ScrollControlIntoView(choices[Array.IndexOf(ProfilePack.Ids,failedProfile)]); }; chooseFolder.VisibleChanged+=delegate { layout(); }; layout();
    }
    internal void SelectWorkspaceParent(string parent) {
      // Calls while busy or before any failure are ignored. A relative parent is resolved against
      // the current directory by GetFullPath.
      if(busy || failedProfile==null) return;
      // Each choice gets a fresh subfolder with an eight-hex-digit suffix, for example
      // "Alretia-<id>-1a2b3c4d", so existing files in the parent are not reused.
      var workspace=System.IO.Path.Combine(System.IO.Path.GetFullPath(parent),"Alretia-"+failedProfile+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
      // Hiding chooseFolder triggers a relayout. The stored target is used on the next retry
      // because the failed profile is not in completed.
      targets[failedProfile]=workspace; chooseFolder.Visible=false; result.Text="Новая папка для «"+ProfilePack.Labels[Array.IndexOf(ProfilePack.Ids,failedProfile)]+"»: "+workspace+". Нажмите «Повторить навыки». Существующие файлы сохранены.";
    }
  }
}
