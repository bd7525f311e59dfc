using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UsbConfig.WpfControls
{
    /// <summary>
    /// The busy overlay laid over a window while a read or save runs. It starts hidden; its owner
    /// shows it through Visibility.
    /// </summary>
    public class LoadingControl : UserControl
    {
        public LoadingControl()
        {
            Visibility = Visibility.Collapsed;
            Background = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0));
            Content = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 200,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }
}
