/*
 * Builds a small fixed-size dialog, centred on screen, whose only content is a resource string
 * followed by the program's version.
 */
using System.Windows;
using System.Windows.Controls;

namespace UsbConfig
{
    /// <summary>
    /// Shows the program's name and version.
    /// </summary>
    public class About : Window
    {
        public About()
        {
            Title = "About";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new TextBlock
            {
                Text = Properties.Resources.l_001 + "\nv" + typeof(About).Assembly.GetName().Version.ToString(3),
                Margin = new Thickness(24)
            };
        }
    }
}
