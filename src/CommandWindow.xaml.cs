/*
 * A WPF dialog that shows the command string passed to its constructor in a text box and closes
 * when its button is clicked.
 */
using System.Windows;

namespace UsbConfig
{
    /// <summary>
    /// CommandWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CommandWindow : Window
    {
        public CommandWindow(string cmd)
        {
            this.InitializeComponent();
            this.Command = cmd;
            this.txtCommand.Text = Command;
        }

        public string Command { get; set; }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
