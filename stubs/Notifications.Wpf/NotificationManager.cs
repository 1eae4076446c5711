// Stand-in for the Notifications.Wpf package (not served): NotificationManager.Show shows a small
// toast window in the corner of the screen that closes itself when its time is up.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Notifications.Wpf
{
    public enum NotificationType { Information, Success, Warning, Error }

    public class NotificationContent
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
    }

    public class NotificationManager
    {
        /// <summary>
        /// areaName is ignored here: the toast always opens as its own topmost window at the bottom
        /// right of the work area, whereas the package shows it in the NotificationArea of that
        /// name.
        /// </summary>
        public void Show(object content, string areaName = "", TimeSpan? expirationTime = null, Action onClick = null, Action onClose = null)
        {
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            dispatcher.Invoke(() => ShowToast(content, expirationTime ?? TimeSpan.FromSeconds(5), onClick, onClose));
        }

        private static void ShowToast(object content, TimeSpan expirationTime, Action onClick, Action onClose)
        {
            var notification = content as NotificationContent;
            var text = new StackPanel { Margin = new Thickness(12) };
            text.Children.Add(new TextBlock { Text = notification?.Title ?? "", FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            text.Children.Add(new TextBlock { Text = notification?.Message ?? content?.ToString() ?? "", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White });
            var toast = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Width = 320,
                SizeToContent = SizeToContent.Height,
                Background = new SolidColorBrush(notification?.Type == NotificationType.Error ? Color.FromRgb(0xB0, 0x30, 0x30)
                    : notification?.Type == NotificationType.Success ? Color.FromRgb(0x30, 0x80, 0x40) : Color.FromRgb(0x40, 0x40, 0x40)),
                Content = text,
            };
            toast.Loaded += (s, e) =>
            {
                toast.Left = SystemParameters.WorkArea.Right - toast.ActualWidth - 10;
                toast.Top = SystemParameters.WorkArea.Bottom - toast.ActualHeight - 10;
            };
            toast.MouseLeftButtonUp += (s, e) => { onClick?.Invoke(); toast.Close(); };
            toast.Closed += (s, e) => onClose?.Invoke();
            var timer = new DispatcherTimer { Interval = expirationTime };
            timer.Tick += (s, e) => { timer.Stop(); toast.Close(); };
            timer.Start();
            toast.Show();
        }
    }
}
