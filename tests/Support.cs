using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The tests change process-wide environment variables and drive Windows Forms on one thread of their own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxneMex.Tests
{
    /// <summary>
    /// Temporary XDG folders for one test. Under Mono they are OpenCode's global config folder
    /// (XDG_CONFIG_HOME/opencode), ApplicationData and LocalApplicationData, so nothing of the user's
    /// is touched.
    /// </summary>
    sealed class Sandbox : IDisposable
    {
        public readonly string Root, Config, Data;
        readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        public Sandbox()
        {
            Root = Path.Combine(Path.GetTempPath(), "ixnemex-" + Guid.NewGuid().ToString("N"));
            Config = Path.Combine(Root, "config"); Data = Path.Combine(Root, "data");
            Directory.CreateDirectory(Config); Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        }
        public string OpenCode { get { return Path.Combine(Config, "opencode"); } }
        public string Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); return path; }
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// An ISetupSystem that records its calls, for the workflow and the wizard window.
    /// </summary>
    sealed class FakeSystem : ISetupSystem
    {
        public InstalledClient Installed, AfterInstall;
        public bool Compatible = true, Block;
        public Exception Failure;
        public readonly List<string> Calls = new List<string>();
        public Task CheckPlatformAsync(CancellationToken token) { Calls.Add("check"); return Task.FromResult(0); }
        public InstalledClient FindClient() { Calls.Add("find"); return Installed; }
        public bool IsCompatible(InstalledClient client) { return Compatible; }
        public Task<string> DownloadClientAsync(IProgress<int> progress, CancellationToken token) { Calls.Add("download"); return Task.FromResult("setup.exe"); }
        public Task InstallClientAsync(string file, CancellationToken token) { Calls.Add("install"); Installed = AfterInstall; return Task.FromResult(0); }
        public Task<string> DownloadHelperAsync(IProgress<int> progress, CancellationToken token) { Calls.Add("helper"); return Task.FromResult("alretia.exe"); }
        public async Task WaitForClientClosedAsync(CancellationToken token) { Calls.Add("wait"); if (Block) await Task.Delay(-1, token); }
        public Task ConfigureAsync(string helper, InstalledClient client, CancellationToken token) { Calls.Add("configure"); if (Failure != null) throw Failure; return Task.FromResult(0); }
    }

    sealed class Recorder<T> : IProgress<T>
    {
        public readonly List<T> Items = new List<T>();
        public void Report(T value) { Items.Add(value); }
    }

    static class Ui
    {
        /// <summary>
        /// Runs the window's messages until the condition holds, failing after 30 seconds.
        /// </summary>
        public static void Pump(Func<bool> until)
        {
            var watch = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Application.DoEvents(); Thread.Sleep(10);
            }
        }
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static Ui()
        {
            var thread = new Thread(() => { foreach (var item in work.GetConsumingEnumerable()) item(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
        }
        /// <summary>
        /// Controls of the window run against the Windows Forms context, as in the program, and all
        /// on one thread: Mono posts that context's callbacks to the thread that first used it.
        /// </summary>
        public static void OnUiContext(Action test)
        {
            ExceptionDispatchInfo failure = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    var previous = SynchronizationContext.Current;
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    try { test(); }
                    catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
                    finally { SynchronizationContext.SetSynchronizationContext(previous); done.Set(); }
                });
                done.Wait();
            }
            failure?.Throw();
        }
    }

    static class Posix
    {
        [DllImport("libc")] static extern int chmod(string path, int mode);
        /// <summary>
        /// A shell script standing in for the helper, for the branches the stand-in never takes.
        /// </summary>
        public static string Script(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body.Replace("\r", ""));
            Assert.Equal(0, chmod(path, Convert.ToInt32("755", 8)));
            return path;
        }
    }
}
