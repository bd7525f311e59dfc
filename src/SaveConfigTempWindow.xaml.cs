/*
 * Collects a device ID range from three text boxes and, on a valid submit, closes with
 * DialogResult true and the range in IdRange. The first box starts with a fixed four-character
 * prefix plus the two-digit year and month, eight characters in all.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UsbConfig
{
    public partial class SaveConfigTempWindow : Window
    {
        public string[] IdRange { get; set; }

        public SaveConfigTempWindow()
        {
            InitializeComponent();
            this.txtId0.Text = "1901" + DateTime.Now.ToString("yyMM");
        }
        /// <summary>
        /// Marking the text-input event handled drops typed text that contains any character other
        /// than 0-9. limitcharnumber does the same but also lets A-Z through.
        /// </summary>
        public void limitnumber(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        public void limitcharnumber(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9A-Z]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            if ((string.IsNullOrEmpty(this.txtId0.Text.Trim())) || (string.IsNullOrEmpty(this.txtId1.Text.Trim()))
                || (string.IsNullOrEmpty(this.txtId2.Text.Trim())))
            {
                MessageBox.Show("设备ID范围不能为空！", "提示", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                return;
            }
            // IdRange is only assigned once all three boxes are non-empty. The empty case leaves
            // any earlier value in place.
            this.IdRange = new string[3];
            this.IdRange[0] = this.txtId0.Text.Trim();
            this.IdRange[1] = this.txtId1.Text.Trim();
            this.IdRange[2] = this.txtId2.Text.Trim();

            // Box 0 is a prefix joined to each end of the range. With the eight-character default
            // prefix, boxes 1 and 2 must each hold seven characters.
            if ((this.IdRange[0] + this.IdRange[1]).Length != 15 || (this.IdRange[0] + this.IdRange[2]).Length != 15)
            {
                this.IdRange = null;
                MessageBox.Show("设备ID长度为15位！", "提示", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                return;
            }
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
