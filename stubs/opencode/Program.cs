// Stand-in for the official OpenCode installer and the OpenCode desktop client, which are not
// rebuilt here. One program plays both parts, chosen by its own file name:
//   OpenCode.Desktop.exe  the client's window, which stays until the user closes it;
//   any other             the installer: copies itself as that window and the native OpenCode.exe
//                         that starts it (launcher.c) into the per-user programs folder
//                         (LocalApplicationData\Programs\OpenCode), writes the uninstall entry
//                         (DisplayName "OpenCode", DisplayVersion "2.1.4", DisplayIcon OpenCode.exe),
//                         starts the client and exits 0.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

static class Program
{
    [DllImport("libc")] static extern int chmod(string path, int mode);

    [STAThread]
    static int Main()
    {
        string self = typeof(Program).Assembly.Location;
        if (string.Equals(Path.GetFileName(self), "OpenCode.Desktop.exe", StringComparison.OrdinalIgnoreCase))
        {
            var window = new Form { Text = "OpenCode 2.1.4", ClientSize = new Size(420, 170), StartPosition = FormStartPosition.CenterScreen };
            var close = new Button { Text = "Выход", Dock = DockStyle.Bottom, Height = 40 };
            close.Click += delegate { window.Close(); };
            window.Controls.Add(new Label { Text = "Заглушка клиента OpenCode.\nЗакройте её, чтобы мастер продолжил настройку.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            window.Controls.Add(close);
            Application.Run(window);
            return 0;
        }
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "OpenCode");
        string client = Path.Combine(folder, "OpenCode.exe");
        Directory.CreateDirectory(folder);
        File.Copy(self, Path.Combine(folder, "OpenCode.Desktop.exe"), true);
        using (var launcher = typeof(Program).Assembly.GetManifestResourceStream("launcher"))
        using (var output = File.Create(client))
            launcher.CopyTo(output);
        if (chmod(client, Convert.ToInt32("755", 8)) != 0) return 1;
        using (var entry = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\OpenCode"))
        {
            entry.SetValue("DisplayName", "OpenCode");
            entry.SetValue("DisplayVersion", "2.1.4");
            entry.SetValue("DisplayIcon", client);
        }
        using (Process.Start(new ProcessStartInfo(client) { UseShellExecute = false, WorkingDirectory = folder })) { }
        return 0;
    }
}
