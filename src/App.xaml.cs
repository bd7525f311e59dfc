using System;
using System.Windows;

namespace UsbConfig
{
    /// <summary>
    /// The start: shows MainWindow, or the window whose class name is the first argument (for
    /// example SamplingTT19), since nothing else opens the production-test and settings windows.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Type type = e.Args.Length > 0 ? typeof(App).Assembly.GetType("UsbConfig." + e.Args[0]) : null;
            Window window = type != null && typeof(Window).IsAssignableFrom(type)
                ? (Window)Activator.CreateInstance(type)
                : new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
