using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace UsbConfig.WpfControls
{
    /// <summary>
    /// A short note that shows at a screen position and closes itself.
    /// </summary>
    public class ToastWin : Window
    {
        private ToastWin(string text, double width, double height)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            SizeToContent = SizeToContent.WidthAndHeight;
            MinWidth = width;
            MinHeight = height;
            Background = Brushes.Black;
            Foreground = Brushes.White;
            Content = new TextBlock
            {
                Text = text,
                Margin = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Shows text in a box of at least width x height at (left, top); NaN leaves a coordinate
        /// to the system. The box closes after a second and a half.
        /// </summary>
        public static void Show(string text, double width, double height, double left, double top)
        {
            ToastWin toast = new ToastWin(text, width, height);
            if (!double.IsNaN(left) && !double.IsNaN(top))
            {
                toast.WindowStartupLocation = WindowStartupLocation.Manual;
                toast.Left = left;
                toast.Top = top;
            }
            else
            {
                toast.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                toast.Close();
            };
            toast.Show();
            timer.Start();
        }
    }
}
