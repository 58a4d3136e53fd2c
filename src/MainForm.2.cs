using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace IxneMex
{
    public static class ProfilePack
    {
        public static readonly string[] Ids = new[] { "developer", "analyst", "designer", "manager", "video" };
        public static readonly string[] Labels = new[] { "Разработка", "Аналитика", "Дизайн", "Управление", "Видео" };
        public sealed class Manifest { public int Version; public string Profile; public System.Collections.Generic.Dictionary<string,string> Hashes; }
        const string Marker = ".alretia-profile.json";
        static void ValidateProfile(string id) { if (Array.IndexOf(Ids, id) < 0) throw new InvalidOperationException("Неизвестное направление."); }
        /// <summary>
        /// Returns lowercase hex without separators, which is the form stored in the marker.
        /// </summary>
        static string Hash(byte[] bytes) { using (var sha=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
        static void NoLinks(string path)
        {
            // Every ancestor up to the root is checked, not just the leaf, because a link anywhere
            // on the path would redirect the writes. Paths that do not exist yet are skipped.
            for (var p=Path.GetFullPath(path);!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p))
                if ((Directory.Exists(p)||File.Exists(p)) && (File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Папка содержит ссылку. Выберите обычную локальную папку.");
        }
        static string Relative(string name)
        {
            // Package names must be relative with no drive or stream colon. Together with the
            // segment checks below, this keeps every entry inside the target folder.
            if (string.IsNullOrEmpty(name)||Path.IsPathRooted(name)||name.IndexOf(':')>=0) throw new InvalidOperationException("Недопустимый путь пакета.");
            // Empty, dot and dot-dot segments, and trailing dots or spaces, are rejected because
            // Windows would silently normalize them into a different path.
            var parts=name.Replace('\\','/').Split('/'); foreach(var p in parts) if(p.Length==0||p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" ")||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0) throw new InvalidOperationException("Недопустимый путь пакета.");
            return name.Replace('/', Path.DirectorySeparatorChar);
        }
        public static string DefaultTarget(string id)
        {
            ValidateProfile(id);
            return id=="video" ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),"Alretia Studio") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"Alretia Workspaces",id);
        }
        public static string VideoConfig(string helper)
        {
            var s=new JavaScriptSerializer();return s.Serialize(new { mcp=new { alretia=new { type="local", command=new[]{helper,"mcp"}, enabled=true, environment=new System.Collections.Generic.Dictionary<string,string>{{"PSModulePath",""},{"ALRETIA_TOKEN_STORAGE","file"}}, timeout=60000 } } });
        }
        public static bool Prepare(string id,string target)
        {
            ValidateProfile(id);
            var files=new System.Collections.Generic.Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase); var asm=System.Reflection.Assembly.GetExecutingAssembly();
            foreach(var resource in asm.GetManifestResourceNames())
            {
                const string common="AlretiaToolkit/common/";string prefix="AlretiaToolkit/profiles/"+id+"/";
                // Profile-specific resources are checked before common ones. The dictionary's Add
                // throws if both provide the same relative name, ignoring case.
                string relative=resource.StartsWith(prefix,StringComparison.Ordinal)?resource.Substring(prefix.Length):resource.StartsWith(common,StringComparison.Ordinal)?resource.Substring(common.Length):null;
                if(relative!=null) using(var s=asm.GetManifestResourceStream(resource)) using(var m=new MemoryStream()){s.CopyTo(m);files.Add(relative,m.ToArray());}
            }
            // AGENTS.md must be present, otherwise the build does not carry this profile's pack.
            if(files.Count==0||!files.ContainsKey("AGENTS.md")) throw new InvalidOperationException("В этой сборке отсутствует пакет направления.");
            if(id=="video")
            {
                var helper=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Alretia","OpenCodeSetup","0.1.0","helper","alretia.exe");
                // The helper must match a pinned SHA-256 before its path is written into the video
                // config.
                NoLinks(helper); if(!File.Exists(helper)||Hash(File.ReadAllBytes(helper))!="a70d232f99246f9c5e75b2c0568ce7bcc19916d333cbbdaacbbd968ddfebf0c9") throw new InvalidOperationException("Для видео сначала завершите установку подключения к Проводу: нужен проверенный компонент CLI.");
                files.Add(".opencode/opencode.jsonc",System.Text.Encoding.UTF8.GetBytes(VideoConfig(helper)));
            }
            // A video folder whose marker matches the known legacy hash set is treated as already
            // prepared. Only the global skills are installed, and false reports that nothing was
            // created.
            if(id=="video" && Directory.Exists(target) && KnownLegacyVideo(target,files)) { GlobalSkills.Install(id,target,files, GlobalSkills.ConfigDirectory()); return false; }
            var created=PrepareFiles(id,target,files);
            GlobalSkills.Install(id,target,files, GlobalSkills.ConfigDirectory());
            return created;
        }
        static bool KnownLegacyVideo(string target,System.Collections.Generic.Dictionary<string,byte[]> current)
        {
            NoLinks(target);var marker=Path.Combine(target,Marker);NoLinks(marker);if(!File.Exists(marker))return false;Manifest m;try{m=new JavaScriptSerializer().Deserialize<Manifest>(File.ReadAllText(marker));}catch{return false;}
            System.Collections.Generic.Dictionary<string,string> legacy;using(var resource=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AlretiaToolkit/video-legacy-hashes.json")){if(resource==null)return false;using(var r=new StreamReader(resource))legacy=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,string>>(r.ReadToEnd());}
            // The legacy table cannot know the per-machine config, because that config embeds the
            // helper path, so its expected hash is replaced with the hash of the config built on
            // this run.
            legacy[".opencode/opencode.jsonc"]=Hash(current[".opencode/opencode.jsonc"]);
            if(m==null||m.Version!=1||m.Profile!="video"||m.Hashes==null||m.Hashes.Count!=legacy.Count) return false;
            string h;foreach(var entry in legacy){ if(!m.Hashes.TryGetValue(entry.Key,out h)||h!=entry.Value)return false;
                var file=Path.Combine(target,Relative(entry.Key));NoLinks(file);if(!File.Exists(file))throw new InvalidOperationException("В прежней мастерской отсутствует файл. Её содержимое сохранено.");}
            return true;
        }
        public static bool PrepareFiles(string id,string target,System.Collections.Generic.Dictionary<string,byte[]> files)
        {
            ValidateProfile(id);
            // UNC paths and, on Windows, roots shorter than "C:\" are refused, so only local paths
            // get through.
            if(string.IsNullOrWhiteSpace(target)||!Path.IsPathRooted(target)||target.Replace('/','\\').StartsWith("\\\\",StringComparison.Ordinal)||Path.DirectorySeparatorChar=='\\'&&Path.GetPathRoot(target).Length<3)
                throw new InvalidOperationException("Укажите абсолютный путь локальной рабочей папки.");
            target=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            // Preparing into a drive root is refused, so the workspace is always its own folder.
            if(string.Equals(target,Path.GetPathRoot(target).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Выберите отдельную рабочую папку.");
            NoLinks(target);
            var normalized=new System.Collections.Generic.Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);var hashes=new System.Collections.Generic.Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // A package entry named like the marker would overwrite the ownership record, so it
            // aborts the run.
            foreach(var item in files){var rel=Relative(item.Key);if(string.Equals(rel,Marker,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Конфликт маркера пакета.");normalized.Add(rel,item.Value);hashes.Add(rel,Hash(item.Value));}
            if(normalized.Count==0)throw new InvalidOperationException("Пустой пакет направления.");
            var marker=Path.Combine(target,Marker);
            // An existing folder is accepted only if its marker records this profile with exactly
            // the same set of file hashes and every listed file still exists. Otherwise it is left
            // untouched and the run fails. Success here returns false, meaning nothing was
            // created.
            if(Directory.Exists(target))
            {
                NoLinks(marker);if(!File.Exists(marker))throw new InvalidOperationException("Папка уже существует и не принадлежит этому направлению. Выберите новую папку.");
                Manifest installed;try{installed=new JavaScriptSerializer().Deserialize<Manifest>(File.ReadAllText(marker));}catch{throw new InvalidOperationException("Маркер направления повреждён. Файлы сохранены.");}
                if(installed==null||installed.Version!=1||installed.Profile!=id||installed.Hashes==null||installed.Hashes.Count!=hashes.Count)throw new InvalidOperationException("Папка создана другим пакетом. Выберите новую папку.");
                foreach(var expected in hashes){string value;if(!installed.Hashes.TryGetValue(expected.Key,out value)||value!=expected.Value)throw new InvalidOperationException("Пакет направления изменился. Для новой версии выберите новую папку; текущая сохранена.");
                    var p=Path.Combine(target,expected.Key);NoLinks(p);if(!File.Exists(p))throw new InvalidOperationException("Состав папки изменён. Для нового комплекта выберите новую папку; текущая сохранена.");}
                return false;
            }
            if(File.Exists(target))throw new InvalidOperationException("По этому пути уже существует файл.");
            // Parent link checks run both before and after creating it, because creation may
            // traverse new components.
            var parent=Path.GetDirectoryName(target);NoLinks(parent);Directory.CreateDirectory(parent);NoLinks(parent);
            var staging=Path.Combine(parent,".alretia-stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
            try
            {
                foreach(var item in normalized)
                {
                    var p=Path.Combine(staging,item.Key);Directory.CreateDirectory(Path.GetDirectoryName(p));
                    // CreateNew makes a duplicate file in staging fail instead of being
                    // overwritten.
                    using(var stream=new FileStream(p,FileMode.CreateNew,FileAccess.Write,FileShare.None))stream.Write(item.Value,0,item.Value.Length);
                }
                // The marker is written last and without a BOM, so it only exists in a fully
                // populated staging folder.
                File.WriteAllText(Path.Combine(staging,Marker),new JavaScriptSerializer().Serialize(new Manifest{Version=1,Profile=id,Hashes=hashes}),new UTF8Encoding(false));
                // The target and parent are rechecked for links right before the move, since
                // either could have changed while staging was filled. The workspace appears in one
                // rename, so a partially written target never exists.
                NoLinks(target);NoLinks(parent);Directory.Move(staging,target);return true;
            }
            finally{if(Directory.Exists(staging)){NoLinks(staging);Directory.Delete(staging,true);}}
        }
    }
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if(args.Length>0&&args[0]=="--prepare-profile")
            {
                if(args.Length!=3)return 5;
                // Command-line preparation reports any failure only as exit code 5, with no
                // message.
                try{ProfilePack.Prepare(args[1],args[2]);return 0;}catch{return 5;}
            }
            if(args.Length==1&&args[0]=="--check-launch-context")
                return LaunchContext.HasDirectProfileAccess()?0:4;
            if(!LaunchContext.HasDirectProfileAccess())
            {
                // The preview render is the only mode allowed without direct profile access.
                if(!(args.Length==2&&args[0]=="--render-preview"))
                {
                    MessageBox.Show("Откройте этот установщик из папки «Загрузки» в Проводнике Windows. Текущий способ запуска перенаправляет настройки в служебную папку другого приложения. Настройка не начиналась.","Провод");
                    return 4;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if(args.Length==2&&args[0]=="--render-preview")
            {
                using(var preview=new MainForm((ISetupSystem)null))
                {
                    // The form is shown at zero opacity so DrawToBitmap has a laid-out window
                    // without it becoming visible.
                    preview.ShowInTaskbar=false;preview.Opacity=0;preview.Show();Application.DoEvents();
                    using(var image=new Bitmap(preview.Width,preview.Height))
                    {
                        preview.DrawToBitmap(image,new Rectangle(Point.Empty,preview.Size));
                        image.Save(Path.GetFullPath(args[1]),System.Drawing.Imaging.ImageFormat.Png);
                    }
                    preview.Close();
                }
                return 0;
            }
            // The named mutex in the Local namespace allows one wizard per session. Return code 2
            // signals that another instance is already open.
            bool created;using(var once=new System.Threading.Mutex(true,@"Local\AlretiaOpenCodeSetup-0.1",out created))
            using(var shared=Type.GetType("Mono.Runtime")==null?null:new FileStream(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),".alretia-setup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.ReadWrite))
            {
                // Mono keeps named mutexes inside one process, so there a lock on this file, held
                // until exit, also marks the open wizard.
                try{shared?.Lock(0,1);}catch(IOException){created=false;}
                if(!created){MessageBox.Show("Установщик Провода уже открыт.","Провод");return 2;}
                try{Application.Run(new MainForm(new NativeSetupSystem()));return 0;}
                catch{MessageBox.Show("Не удалось запустить мастер. Проверьте наличие .NET Framework 4.8 и повторите запуск.","Провод");return 1;}
                finally{once.ReleaseMutex();}
            }
        }
    }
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
            // Only one exact offer shape is accepted: an enabled, single-use 50% bonus on the
            // first real top-up, inside its start/expiry window, with a balance link on https to
            // the fixed host on the default port and without user info. Anything else returns null
            // and no dialog is shown. Each nullable amount check tests HasValue, so an absent
            // limit is never treated as a violation.
            if (d == null || !d.Enabled || d.RedemptionEligibility != "FIRST_REAL_TOP_UP" || d.BonusType != "PERCENT" || d.BonusValue != 50 || d.MaxRedemptionsPerUser != 1 || d.StartsAt > now || d.ExpiresAt <= now || d.StartsAt >= d.ExpiresAt || string.IsNullOrWhiteSpace(d.Code) || d.Code.Length > 128 || documentedBalance == null || documentedBalance.Scheme != "https" || documentedBalance.Host != "alretia.ai" || !string.IsNullOrEmpty(documentedBalance.UserInfo) || !documentedBalance.IsDefaultPort || (d.MinTopUpAmount < 0 && d.MinTopUpAmount.HasValue) || (d.MaxTopUpAmount <= 0 && d.MaxTopUpAmount.HasValue) || (d.MaxBonusAmount <= 0 && d.MaxBonusAmount.HasValue) || (d.MinTopUpAmount > d.MaxTopUpAmount && d.MinTopUpAmount.HasValue && d.MaxTopUpAmount.HasValue)) return null;
            // Control or whitespace characters in the code are rejected so that the copied code
            // matches what the user sees.
            foreach (var c in d.Code) if (Char.IsControl(c) || Char.IsWhiteSpace(c)) return null;
            string constraints = "Бонус +50% к сумме только первого пополнения. Один раз на пользователя; это не скидка. Право на бонус проверяет сервер по истории платежей, включая организации." + (d.MinTopUpAmount.HasValue ? " Минимум: " + d.MinTopUpAmount.Value + " ₽." : "") + (d.MaxTopUpAmount.HasValue ? " Максимум пополнения: " + d.MaxTopUpAmount.Value + " ₽." : "") + (d.MaxBonusAmount.HasValue ? " Максимальный бонус: " + d.MaxBonusAmount.Value + " ₽." : "");
            constraints += " Действует до " + d.ExpiresAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + ".";
            return new VerifiedPromoOffer { Code = d.Code, Constraints = constraints, Balance = documentedBalance };
        }
        public string Code, Constraints;
        public Uri Balance;
    }

    internal sealed class NativeCompletionOfferPrompt : ICompletionOfferPrompt
    {
        private readonly Func<VerifiedPromoOffer> offer;
        private bool shown;

        public NativeCompletionOfferPrompt() : this(() => null) { }

        internal NativeCompletionOfferPrompt(Func<VerifiedPromoOffer> offer)
        {
            this.offer = offer;
        }

        public void Show(IWin32Window owner)
        {
            // The offer is shown at most once per instance. The flag is set only after a non-null
            // offer, so a missing offer can be retried later.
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
            // The promo follows skills and only runs when setup is ready, so a failure in skills
            // prevents the offer.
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
            // Converts 96-DPI design pixels to device pixels, because auto-scaling is disabled. At
            // 144 DPI, px(600) is 900.
            Func<int, int> px = (int v) => (int)Math.Round(v * scale);
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // The dialog is clamped to the working area, leaving margins of 64 by 96 pixels.
            ClientSize = new Size(Math.Min(px(600), work.Width - 64), Math.Min(px(380), work.Height - 96));
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(px(24)) };
            body.Controls.Add(new Label { Text = "+50% к первому пополнению", MaximumSize = new Size(ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth, 0), AutoSize = true, Font = new Font(BrandFont.Family, 19F, FontStyle.Bold) });
            body.Controls.Add(new Label { Text = offer.Constraints, AutoSize = true, MaximumSize = new Size(ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth, 0), Margin = new Padding(0, 16, 0, 16) });
            body.Controls.Add(new TextBox { Text = offer.Code, ReadOnly = true, Width = ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth, Font = new Font(BrandFont.Family, 14F) });
            var copy = new Button { Text = "Копировать код", Width = px(230), Height = px(38) };
            // Clipboard access can fail while another process holds it, so the button falls back
            // to a manual-copy hint.
            copy.Click += delegate { try { Clipboard.SetText(offer.Code); copy.Text = "Скопировано"; } catch { copy.Text = "Выделите код и Ctrl+C"; } };
            body.Controls.Add(copy);
            body.Controls.Add(new Label { Text = "Пополнение выполняете вы. Можно закрыть окно и продолжить работу с OpenCode.", AutoSize = true, MaximumSize = new Size(ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth, 0), Margin = new Padding(0, 16, 0, 8) });
            Controls.Add(body);
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = px(64), Padding = new Padding(px(20), px(12), px(20), px(12)) };
            var balance = new SilverButton { Text = "Перейти к пополнению", Width = (ClientSize.Width - px(52)) * 3 / 5, Height = px(38) };
            balance.Click += delegate { try { Process.Start(new ProcessStartInfo(offer.Balance.AbsoluteUri) { UseShellExecute = true }); } catch { MessageBox.Show(this, "Не удалось открыть браузер. OpenCode остаётся готовым."); } };
            footer.Controls.Add(balance);
            var close = new Button { Text = "Сейчас не нужно", Width = (ClientSize.Width - px(52)) * 2 / 5, Height = px(38) };
            close.Click += delegate { Close(); };
            footer.Controls.Add(close);
            Controls.Add(footer);
            // Label and textbox widths are recomputed on resize so wrapped text does not spill
            // under the scrollbar. The width is never below px(160), and the footer buttons keep a
            // 3:2 split.
            Resize += delegate {
                int textWidth = Math.Max(px(160), body.ClientSize.Width - px(48) - SystemInformation.VerticalScrollBarWidth);
                foreach (Control item in body.Controls) { if (item is Label) item.MaximumSize = new Size(textWidth, 0); if (item is TextBox) item.Width = textWidth; }
                int footerWidth = footer.ClientSize.Width - px(52);
                balance.Width = footerWidth * 3 / 5; close.Width = footerWidth * 2 / 5;
            };
            CancelButton = close;
            // Focus starts on the close button, so Enter does not open the browser, and the view
            // is scrolled to the top.
            Shown += delegate { ActiveControl = close; body.AutoScrollPosition = Point.Empty; };
        }
    }
}
