/*
 * The main window joins the parts. At creation it loads the settings and theme, unpacks the
 * engine, lists the strategies and checks the licence off the UI thread. The toggle runs the
 * engine through ZapretRunner while the licence is active, and a one-second timer counts the
 * running time and notices when the engine exits by itself. A tray icon stays while the program
 * runs: closing the window hides it there, and the tray menu reaches the same toggle, the
 * settings view and exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Threading;
using CalvoNo.Engine;
using CalvoNo.Licensing;
using Forms = System.Windows.Forms;

namespace CalvoNo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Settings load in the field initializer, which runs before the constructor body, so the
        /// saved theme is ready when the constructor applies it before InitializeComponent.
        /// </summary>
        private readonly Settings _settings = Settings.Load();
        private readonly List<Strategy> _strategies;
        private readonly ZapretRunner _runner;
        /// <summary>
        /// Each tick redraws the status; the timer starts only after a start finishes and
        /// UpdateStatus stops it once the engine is no longer running.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly Forms.NotifyIcon _tray;
        private readonly bool _autoRun;
        /// <summary>
        /// Stays null until the first licence check returns; LicenseActive treats null as inactive,
        /// so the toggle is disabled until then.
        /// </summary>
        private LicenseState _license;
        /// <summary>Текст занятого состояния (запуск, проверка); null — не занят.</summary>
        private string _busy;
        /// <summary>
        /// Set after each start or restart returns, so the shown running time counts from the
        /// latest start.
        /// </summary>
        private DateTime _startedAt;
        /// <summary>
        /// Set only by Exit, so OnClosing lets the close proceed instead of hiding the window.
        /// </summary>
        private bool _exiting;

        public MainWindow(bool autoRun)
        {
            _autoRun = autoRun;
            App.ApplyTheme(_settings.Theme);
            InitializeComponent();

            // The runner and the strategy list both work from the folder that Unpack returns.
            var engineDir = EngineFiles.Unpack();
            _runner = new ZapretRunner(engineDir);
            _strategies = Strategies.Load(engineDir);
            // The handler is attached after the saved choice is selected, so selecting it does
            // not count as a change.
            StrategyBox.ItemsSource = _strategies.Select(s => s.DisplayName).ToList();
            // FindIndex gives -1 when the saved name is not in the list, and Math.Max turns that
            // into 0: a saved "general (ALT 9)" that no longer exists selects the first strategy.
            StrategyBox.SelectedIndex = Math.Max(0, _strategies.FindIndex(s => s.Name == _settings.Strategy));
            StrategyBox.SelectionChanged += Strategy_Changed;

            GameBox.IsChecked = _settings.GameMode;
            AutostartBox.IsChecked = _settings.Autostart;
            LightBox.IsChecked = _settings.Theme == "light";

            _timer.Tick += (_, __) => UpdateStatus();
            _tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Shield, Text = "CALVONO", Visible = true };
            _tray.MouseClick += Tray_MouseClick;

            // RefreshLicense is async void, so the constructor returns before the licence is
            // known.
            RefreshLicense();
        }

        private bool Running => _runner.IsRunning;
        private bool LicenseActive => _license?.Active == true;

        /// <summary>
        /// The check runs on a pool thread, and the rest of the method resumes on the UI thread, so
        /// it may update the controls directly.
        /// </summary>
        private async void RefreshLicense()
        {
            SetBusy("Проверка…");
            _license = await Task.Run(() => Licensing.License.RefreshAsync());
            LicenseText.Text = Describe(_license);
            SetBusy(null);
            // Auto-run waits for this first check and starts the engine only with an active
            // licence and no engine already running.
            if (_autoRun && LicenseActive && !Running) StartEngine();
        }

        private static string Describe(LicenseState l)
        {
            // An error message replaces any plan text.
            if (l.Error != null) return l.Error;
            var exp = l.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy");
            // Trial days round up and never go below zero: 2.1 days left shows 3, and -0.5 days
            // shows 0.
            var text = l.Plan == Plan.Trial ? "Пробный период · осталось " + Math.Max(0, (int)Math.Ceiling(l.Left.TotalDays)) + " дн."
                : l.Plan == Plan.Pro ? "Pro · до " + exp
                : l.Plan == Plan.Expired ? "Лицензия истекла " + exp
                : "Нет лицензии";
            return l.Code == "" ? text : text + " · код " + l.Code;
        }

        /// <summary>
        /// Storing the text and redrawing together makes every busy change visible at once.
        /// </summary>
        private void SetBusy(string text)
        {
            _busy = text;
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // The running state is read once, so every part of this status comes from the same
            // reading.
            bool on = Running;
            // The engine exited by itself: the timer stops and the status returns to off.
            if (!on) _timer.Stop();
            var up = DateTime.Now - _startedAt;
            // Busy text takes precedence; otherwise the time shows whole hours without wrapping at
            // 24, so 26 h 3 min 5 s reads "26:03:05".
            StatusText.Text = _busy ?? (on ? $"Включена · {(int)up.TotalHours:00}:{up:mm\\:ss}" : "Выключена");
            // A resource reference, unlike a fixed brush, follows a later theme switch; Accent
            // appears only while busy with the engine off.
            Dot.SetResourceReference(Shape.FillProperty, on ? "Good" : _busy != null ? "Accent" : "Faint");
            ToggleButton.Content = on ? "Выключить защиту" : "Включить защиту";
            // Both starting and stopping need an active licence and no busy state.
            ToggleButton.IsEnabled = LicenseActive && _busy == null;
        }

        private void Toggle()
        {
            if (Running)
            {
                // This runs on the UI thread, and the runner may wait up to five seconds for the
                // process to end.
                _runner.Stop();
                UpdateStatus();
            }
            else if (LicenseActive)
                StartEngine();
        }

        /// <summary>Запуск или перезапуск с выбранной стратегией; выбор сохраняется.</summary>
        private async void StartEngine()
        {
            // The index also picks from _strategies, because the box's items were built from that
            // list in the same order.
            var s = _strategies[StrategyBox.SelectedIndex];
            var o = new RunOptions { GameMode = _settings.GameMode };
            // The choice is saved before the start, so it persists even while the start is still
            // running.
            _settings.Strategy = s.Name;
            _settings.Save();
            SetBusy("Запуск…");
            // Start runs on a pool thread because it stops any previous engine (waiting up to five
            // seconds) and rewrites the ipset list; since it stops first, a restart needs no
            // separate stop.
            await Task.Run(() => _runner.Start(s, o));
            _startedAt = DateTime.Now;
            // Started here, the timer's ticks now see the new process as running.
            _timer.Start();
            SetBusy(null);
        }

        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button keeps checks from overlapping, and the busy state also disables
            // the toggle meanwhile.
            CheckButton.IsEnabled = false;
            SetBusy("Проверка…");
            int n = await Connectivity.CountReachableAsync();
            CheckText.Text = "Отвечают " + n + " из " + Connectivity.Targets.Length;
            SetBusy(null);
            CheckButton.IsEnabled = true;
        }

        private void Toggle_Click(object sender, RoutedEventArgs e) => Toggle();

        private void Strategy_Changed(object sender, RoutedEventArgs e)
        {
            // With the engine off, the new choice is saved only by the next start.
            if (Running) StartEngine();
        }

        private void Game_Click(object sender, RoutedEventArgs e)
        {
            // The setting is saved before a restart because StartEngine reads game mode from
            // _settings.
            _settings.GameMode = GameBox.IsChecked == true;
            _settings.Save();
            if (Running) StartEngine();
        }

        private void Autostart_Click(object sender, RoutedEventArgs e)
        {
            // When this runs, the click has already flipped the box; on failure the box is set
            // back and the setting is left unsaved.
            bool on = AutostartBox.IsChecked == true;
            try
            {
                Autostart.Set(on);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CALVONO", MessageBoxButton.OK, MessageBoxImage.Warning);
                AutostartBox.IsChecked = !on;
                return;
            }
            _settings.Autostart = on;
            _settings.Save();
        }

        private void Light_Click(object sender, RoutedEventArgs e)
        {
            _settings.Theme = LightBox.IsChecked == true ? "light" : "dark";
            App.ApplyTheme(_settings.Theme);
            _settings.Save();
        }

        private void Settings_Click(object sender, RoutedEventArgs e) => ShowSettings(true);
        private void Back_Click(object sender, RoutedEventArgs e) => ShowSettings(false);

        /// <summary>Переключает окно между главным видом и настройками.</summary>
        public void ShowSettings(bool show)
        {
            // Exactly one of the two views is visible.
            MainView.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            SettingsView.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ShowFromTray()
        {
            // Show undoes the Hide from OnClosing, and a minimised window is restored before
            // activation.
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        private void Tray_MouseClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Right)
            {
                ShowFromTray();
                return;
            }
            // A fresh menu for each right click, given the current state, routes its commands to
            // the same methods the window uses.
            var menu = new TrayMenu();
            menu.SetStatus(Running, _busy != null, StatusText.Text, LicenseActive);
            menu.OpenRequested += ShowFromTray;
            menu.ToggleRequested += Toggle;
            menu.SettingsRequested += () => { ShowFromTray(); ShowSettings(true); };
            menu.ExitRequested += Exit;
            menu.ShowAt(Forms.Cursor.Position);
        }

        private void Exit()
        {
            // The flag is set before Shutdown, so OnClosing lets the close through; the engine is
            // stopped first and the tray icon removed.
            _exiting = true;
            _runner.Stop();
            _tray.Dispose();
            Application.Current.Shutdown();
        }

        /// <summary>Закрытие окна прячет его в трей; защита продолжает работать.</summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (_exiting) return;
            // Cancelling the close and hiding keeps the program and the engine running in the
            // tray.
            e.Cancel = true;
            Hide();
        }
    }
}
