using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxneMex.Tests
{
    /// <summary>
    /// IxneMex.exe's command-line modes, run as the start command runs them: under Mono, with the
    /// kernel32 stand-in beside the exe.
    /// </summary>
    public class ProgramTests
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxneMex.exe");

        static Process Start(params string[] args)
        {
            // Each argument is wrapped in quotes so that paths with spaces stay one argument.
            var start = new ProcessStartInfo(Exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            return Process.Start(start);
        }

        static int Run(params string[] args)
        {
            using (var process = Start(args))
            {
                // A two-minute limit makes a hung process fail the test instead of stalling it.
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void PrepareProfileFromTheCommandLine()
        {
            using (var box = new Sandbox())
            {
                var target = Path.Combine(box.Root, "developer");
                // Success writes the profile file into the target and the profile's skill into the
                // config.
                Assert.Equal(0, Run("--prepare-profile", "developer", target));
                Assert.True(File.Exists(Path.Combine(target, ".alretia-profile.json")));
                Assert.True(File.Exists(Path.Combine(box.OpenCode, "skills", "alretia-developer", "SKILL.md")));
                // An unknown profile or a missing target folder both give exit code 5.
                Assert.Equal(5, Run("--prepare-profile", "nobody", Path.Combine(box.Root, "nobody")));
                Assert.Equal(5, Run("--prepare-profile", "developer"));
            }
        }

        [Fact]
        public void LaunchContextAndPreview()
        {
            using (var box = new Sandbox())
            {
                Assert.Equal(0, Run("--check-launch-context"));
                // The launch-context check writes nothing into the config folder.
                Assert.Empty(Directory.GetFiles(box.Config));
                var image = Path.Combine(box.Root, "preview.png");
                Assert.Equal(0, Run("--render-preview", image));
                // The preview image must be at least 480 by 480 pixels.
                using (var bitmap = new System.Drawing.Bitmap(image)) Assert.True(bitmap.Width >= 480 && bitmap.Height >= 480);
            }
        }

        [Fact]
        public void SecondWizardIsRefused()
        {
            using (var box = new Sandbox())
            using (var first = Start())
            {
                // The first wizard is killed whatever the outcome, so no process outlives the
                // test.
                try
                {
                    // Waits until the first wizard holds its lock.
                    var watch = Stopwatch.StartNew();
                    var held = false;
                    // Polls every 200 ms for up to 60 seconds.
                    while (!held && watch.Elapsed < TimeSpan.FromSeconds(60))
                    {
                        Thread.Sleep(200);
                        // FileShare.ReadWrite lets the probe open the file; only the lock on byte
                        // 0 can fail, and it fails while the first wizard holds it.
                        using (var probe = new FileStream(Path.Combine(box.Config, ".alretia-setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                            try { probe.Lock(0, 1); probe.Unlock(0, 1); } catch (IOException) { held = true; }
                    }
                    Assert.True(held);
                    // The second wizard is this process's own call of Main; its message box is
                    // closed as a user would close it.
                    Ui.OnUiContext(() =>
                    {
                        // Every 300 ms all open forms are closed, which dismisses the refusal
                        // message box.
                        var timer = new System.Windows.Forms.Timer { Interval = 300 };
                        timer.Tick += delegate { foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close(); };
                        timer.Start();
                        // Main returns 2 when another wizard holds the lock.
                        try { Assert.Equal(2, typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })); }
                        finally { timer.Dispose(); }
                    });
                }
                finally { first.Kill(); first.WaitForExit(); }
            }
        }
    }
}
