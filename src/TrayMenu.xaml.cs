/*
 * Shows a small borderless popup menu beside the tray cursor and turns its button clicks into
 * events for the owner to handle. The owner calls SetStatus to paint the status dot and the toggle
 * label, then ShowAt to measure and place the window. Losing focus or clicking any item closes the
 * window through SafeClose, which closes it only once. Each click closes the menu before its event
 * is raised, so handlers run with the menu already gone.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using WMedia = System.Windows.Media;

namespace CalvoNo
{
    public partial class TrayMenu : Window
    {
        public event Action OpenRequested;
        public event Action ToggleRequested;
        public event Action SettingsRequested;
        public event Action ExitRequested;

        /// <summary>
        /// Set by the first SafeClose, so a later Deactivated or click does not call Close again on
        /// a window that is already closing.
        /// </summary>
        private bool _closing;

        public TrayMenu()
        {
            InitializeComponent();
            Deactivated += (_, __) => SafeClose();
        }

        public void SetStatus(bool on, bool busy, string text, bool canToggle)
        {
            StatusText.Text = text;
            Dot.Fill = (WMedia.Brush)FindResource(on ? "Good" : busy ? "Accent" : "Faint");
            ToggleText.Text = on ? "Выключить защиту" : "Включить защиту";
            // Toggle stays disabled while busy even when canToggle is true, and the 0.45 opacity
            // is the only visual sign of that.
            ToggleItem.IsEnabled = canToggle && !busy;
            ToggleItem.Opacity = ToggleItem.IsEnabled ? 1 : 0.45;
        }

        public void ShowAt(System.Drawing.Point cursor)
        {
            // Прятать за экран, чтобы измерить реальный размер.
            Left = -10000;
            Top = -10000;
            Show();
            UpdateLayout();

            var dpi = WMedia.VisualTreeHelper.GetDpi(this);
            // The cursor and the working area are in device pixels, so dividing by the DPI scale
            // gives WPF units; for example, x 1920 at 150% becomes 1280.
            double mx = cursor.X / dpi.DpiScaleX, my = cursor.Y / dpi.DpiScaleY;

            var area = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
            double L = area.Left / dpi.DpiScaleX, T = area.Top / dpi.DpiScaleY;
            double R = area.Right / dpi.DpiScaleX, B = area.Bottom / dpi.DpiScaleY;

            // By default the menu's bottom-right corner sits 14 units past the cursor, so the menu
            // opens up and to the left; the checks below flip or clamp it into the working area.
            double x = mx - ActualWidth + 14, y = my - ActualHeight + 14;
            if (x < L) x = mx - 14;                 // не влезло влево — над курсором, вправо
            if (x + ActualWidth > R) x = R - ActualWidth;
            if (y < T) y = my - 14;
            if (y + ActualHeight > B) y = B - ActualHeight;

            Left = x;
            Top = y;
            Activate();
        }

        private void SafeClose()
        {
            if (_closing) return;
            _closing = true;
            Close();
        }

        /// <summary>
        /// Closes the menu first, then raises the event; with no subscriber nothing is invoked.
        /// </summary>
        private void Run(Action a) { SafeClose(); a?.Invoke(); }

        private void Open_Click(object s, RoutedEventArgs e) => Run(OpenRequested);
        private void Toggle_Click(object s, RoutedEventArgs e) => Run(ToggleRequested);
        private void Settings_Click(object s, RoutedEventArgs e) => Run(SettingsRequested);
        private void Exit_Click(object s, RoutedEventArgs e) => Run(ExitRequested);
    }
}
