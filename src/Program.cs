/*
 * Routes the command line to one of four modes: preparing a profile, checking the launch context,
 * rendering a preview image of the main window, or running the setup wizard. Each mode returns its
 * own exit code. The wizard runs only with direct profile access and when no other instance holds
 * the single-instance lock.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace IxneMex
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if(args.Length>0&&args[0]=="--prepare-profile")
            {
                // Exactly two values must follow the flag; a wrong count, or any exception during
                // preparation, returns 5.
                if(args.Length!=3)return 5;
                try{ProfilePack.Prepare(args[1],args[2]);return 0;}catch{return 5;}
            }
            // The flag is accepted only when it is the sole argument; it answers 0 or 4 and shows
            // nothing.
            if(args.Length==1&&args[0]=="--check-launch-context")
                return LaunchContext.HasDirectProfileAccess()?0:4;
            if(!LaunchContext.HasDirectProfileAccess())
            {
                // Without direct profile access only the preview mode continues; anything else
                // shows the notice and exits with 4.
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
                using(var preview=new MainForm(null))
                {
                    // The form is shown fully transparent and kept out of the taskbar, and
                    // DoEvents lets it lay out and paint before it is drawn to the bitmap.
                    preview.ShowInTaskbar=false;preview.Opacity=0;preview.Show();Application.DoEvents();
                    using(var image=new Bitmap(preview.Width,preview.Height))
                    {
                        preview.DrawToBitmap(image,new Rectangle(Point.Empty,preview.Size));
                        // A relative output path is resolved against the current directory.
                        image.Save(Path.GetFullPath(args[1]),System.Drawing.Imaging.ImageFormat.Png);
                    }
                    preview.Close();
                }
                return 0;
            }
            // created is false when another process already owns the mutex.
            bool created;using(var once=new System.Threading.Mutex(true,@"Local\AlretiaOpenCodeSetup-0.1",out created))
            using(var shared=Type.GetType("Mono.Runtime")==null?null:new FileStream(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),".alretia-setup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.ReadWrite))
            {
                // Mono keeps named mutexes inside one process, so there a lock on this file, held
                // until exit, also marks the open wizard.
                try{shared?.Lock(0,1);}catch(IOException){created=false;}
                // Returning here skips the finally below, so ReleaseMutex is called only on the
                // path that reaches Application.Run.
                if(!created){MessageBox.Show("Установщик Провода уже открыт.","Провод");return 2;}
                try{Application.Run(new MainForm(new NativeSetupSystem()));return 0;}
                catch{MessageBox.Show("Не удалось запустить мастер. Проверьте наличие .NET Framework 4.8 и повторите запуск.","Провод");return 1;}
                finally{once.ReleaseMutex();}
            }
        }
    }
}
