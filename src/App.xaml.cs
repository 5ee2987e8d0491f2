/*
 * Handles application startup: it chooses between test modes, raising to administrator rights,
 * handing off to an instance that is already running, or opening the main window. A crash handler
 * is set up first, so every later path is covered. The test modes come before the rights check, so
 * they run without elevation. A named mutex and a named event are shared across processes. The
 * first instance holds the mutex. Later instances only set the event, and a watcher thread in the
 * first instance turns that into showing its window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using CalvoNo.Engine;

namespace CalvoNo
{
    public partial class App : Application
    {
        /// <summary>
        /// Held in a field for the app's lifetime so the mutex stays alive while the first instance
        /// runs.
        /// </summary>
        Mutex _single;
        EventWaitHandle _showSignal;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Любое необработанное исключение — в лог и выход с кодом 1
            DispatcherUnhandledException += (_, ex) =>
            {
                var log = Path.Combine(Path.GetTempPath(), "CalvoNo-crash.txt");
                try { File.AppendAllText(log, DateTime.Now + "\n" + ex.Exception?.ToString() + "\n\n"); } catch { }
                // e.Args is captured from OnStartup, so the screenshot mode can fail without a
                // dialog blocking it.
                if (!e.Args.Contains("--ui-test"))
                    MessageBox.Show("CALVONO столкнулся с ошибкой и будет закрыт.\n\n" +
                        (ex.Exception.InnerException ?? ex.Exception).Message + "\n\nОтчёт: " + log,
                        "CALVONO", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled stops WPF's default crash. Shutdown(1) then ends
                // the app with exit code 1.
                ex.Handled = true;
                Shutdown(1);
            };

            // server= из settings.ini — адрес сервера лицензий для окна и --license-test
            var server = Settings.Load().Server;
            if (server != "") Licensing.License.ServerUrl = server;

            // Автоскриншот всех экранов (тестовый режим, без auto-run)
            if (e.Args.Contains("--ui-test"))
            {
                // Passing false means no auto-run, so the screenshots show the idle state.
                var w = new MainWindow(false);
                w.Show();
                string shots = Path.Combine(Path.GetTempPath(), "CalvoNoShots");
                Directory.CreateDirectory(shots);
                // ApplicationIdle runs this only after startup work and the first layout are done.
                // The delays let each view and theme change render before it is captured.
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(800);
                    Snap((FrameworkElement)w.Content, Path.Combine(shots, "dark-main.png"));
                    w.ShowSettings(true);
                    await System.Threading.Tasks.Task.Delay(600);
                    Snap((FrameworkElement)w.Content, Path.Combine(shots, "dark-settings.png"));
                    ApplyTheme("light");
                    await System.Threading.Tasks.Task.Delay(300);
                    Snap((FrameworkElement)w.Content, Path.Combine(shots, "light-settings.png"));
                    w.ShowSettings(false);
                    await System.Threading.Tasks.Task.Delay(600);
                    Snap((FrameworkElement)w.Content, Path.Combine(shots, "light-main.png"));
                    var tm = new TrayMenu();
                    tm.SetStatus(true, false, "Включена · 01:23:45", true);
                    tm.ShowAt(new System.Drawing.Point(1600, 900));
                    await System.Threading.Tasks.Task.Delay(400);
                    Snap((FrameworkElement)tm.Content, Path.Combine(shots, "light-tray.png"));
                    ApplyTheme("dark");
                    await System.Threading.Tasks.Task.Delay(300);
                    Snap((FrameworkElement)tm.Content, Path.Combine(shots, "dark-tray.png"));
                    // This overwrites the crash log with "OK" so an outside script can tell that
                    // the run finished. Environment.Exit skips the normal WPF shutdown.
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "CalvoNo-crash.txt"), "OK");
                    Environment.Exit(0);
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                return;
            }

            // Проверка пересборки argv без запуска процесса
            int pa = Array.IndexOf(e.Args, "--print-args");
            // The option needs a value after it. If "--print-args" is the last argument, the code
            // falls through to normal startup.
            if (pa >= 0 && pa + 1 < e.Args.Length)
            {
                PrintArgs(e.Args[pa + 1]);
                Shutdown();
                return;
            }

            // Тестовый режим: проверка лицензии (--license-test D:\out.log)
            int lt = Array.IndexOf(e.Args, "--license-test");
            if (lt >= 0 && lt + 1 < e.Args.Length)
            {
                // The refresh runs on the thread pool, so its continuations do not need the UI
                // dispatcher, which GetResult blocks here.
                var st = System.Threading.Tasks.Task.Run(() => Licensing.License.RefreshAsync()).GetAwaiter().GetResult();
                File.WriteAllText(e.Args[lt + 1], $"hwid={Licensing.Hwid.Get()}\nplan={st.Plan}\nactive={st.Active}\nexp={st.ExpiresUtc:o}\ncode={st.Code}\nerror={st.Error}\n");
                Shutdown();
                return;
            }

            // Нужны права администратора для драйвера обхода блокировок
            if (!IsAdmin())
            {
                try
                {
                    // Every argument is re-quoted for the elevated copy. For example, --autostart
                    // is passed on as "--autostart". The "runas" verb asks for elevation through
                    // UAC.
                    var psi = new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, string.Join(" ", e.Args.Select(a => "\"" + a + "\"")))
                    { UseShellExecute = true, Verb = "runas" };
                    System.Diagnostics.Process.Start(psi);
                }
                catch
                {
                    MessageBox.Show("CALVONO нужны права администратора, чтобы включить драйвер обхода блокировок.",
                        "CALVONO", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                Shutdown();
                return;
            }

            // With initiallyOwned set to true, owner is false when another process already created
            // the mutex. The Global\ prefix makes it visible across sessions.
            _single = new Mutex(true, @"Global\CalvoNo.Single", out bool owner);
            // AutoReset means one Set wakes one wait and then resets, so each second launch causes
            // exactly one show.
            _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\CalvoNo.Show");
            if (!owner)
            {
                // Второй экземпляр: попросить первый показать окно и выйти
                _showSignal.Set();
                Shutdown();
                return;
            }

            bool autoStart = e.Args.Contains("--autostart");
            var win = new MainWindow(autoStart);
            MainWindow = win;

            var watcher = new Thread(() =>
            {
                // This loops for the whole process lifetime. BeginInvoke moves each show onto the
                // UI thread. IsBackground lets the process exit while the thread is still waiting.
                while (_showSignal.WaitOne())
                    Dispatcher.BeginInvoke(new Action(win.ShowFromTray));
            })
            { IsBackground = true };
            watcher.Start();

            // On autostart the window stays hidden until the show signal calls ShowFromTray.
            if (!autoStart) win.Show();
        }

        static void Snap(FrameworkElement el, string file)
        {
            // 192 DPI is twice the WPF base of 96, so a 400×300 element becomes an 800×600 PNG.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(el.ActualWidth * 2), (int)(el.ActualHeight * 2), 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(el);
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            using var fs = File.Create(file); png.Save(fs);
        }

        public static void ApplyTheme(string theme)
        {
            var dicts = Current.Resources.MergedDictionaries;
            var next = new ResourceDictionary
            {
                Source = new Uri(theme == "light" ? "Themes/Light.xaml" : "Themes/Dark.xaml", UriKind.Relative),
            };
            // Slot 0 of the merged dictionaries is treated as the theme slot. Any theme other than
            // "light" loads Dark.
            if (dicts.Count > 0) dicts[0] = next; else dicts.Add(next);
        }

        static bool IsAdmin()
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        static void PrintArgs(string outFile)
        {
            // The engine files are unpacked into a temp folder. Each strategy is then written out
            // with a header line and the arguments built for it with GameMode on.
            string engine = EngineFiles.Unpack(Path.Combine(Path.GetTempPath(), "CalvoNoTest"));
            using var sw = new StreamWriter(outFile);
            foreach (var s in Strategies.Load(engine))
            {
                sw.WriteLine("### " + s.Name + " => " + s.DisplayName);
                sw.WriteLine(Strategies.BuildArgs(s, engine, new RunOptions { GameMode = true }));
                sw.WriteLine();
            }
        }
    }
}
