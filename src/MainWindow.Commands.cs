/*
 * Handlers and helpers for the main configuration window. Device commands are ASCII strings
 * written through TM_WriteDeviceData with selector 0xCE and a command id. That id is 0x10000000
 * for the WF50x family and TT18_2G_S, and 0x30000000 for every other type and when _Device is
 * still null. Most command handlers run on a background Task and hand button re-enabling back
 * through the Dispatcher. The _Device field links the handlers: btnSave_Click sets it, and the
 * command, DFU and exit paths read it to pick ids and tools. Combo-box fillers, template load/save
 * and a per-day SIM CSV log are kept here too.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Media;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Threading;
using TZONE.USBLibrary;
using System.Xml.Serialization;
using System.Reflection;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using UsbConfig.Model;
using System.Management;
using System.Windows.Input;

namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Saves the on-screen settings to the connected device through three nested asynchronous
        /// steps: GetDeviceInfo, then GetDeviceConfig, then SetDeviceConfig. Each step returns
        /// false when it cannot start and otherwise reports through its callback. Every failure, at
        /// any level, re-enables btnRead and btnSave and hides _loading, so a new path added here
        /// must do the same.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is disabled yet on these early returns, so the UI is left exactly as it was.
            if (IsReading)
            {
                return;
            }

            if (IsSaving)
            {
                return;
            }

            // Both buttons stay disabled until one of the exit paths below restores them.
            btnRead.IsEnabled = false;
            btnSave.IsEnabled = false;

            _loading.Visibility = Visibility.Visible;

            bool isOK = GetDeviceInfo((device) =>
            {
                // A missing device or an unrecognised type aborts the save with a warning.
                if (device == null || device.DType == DeviceType.Unknown)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;

                    _loading.Visibility = Visibility.Collapsed;

                    MessageBox.Show(Properties.Resources.l_085, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    // Outside factory mode, once a device has been read, a save is refused if a
                    // different device (by ID) is now attached. This prevents settings read from
                    // one unit being written to another.
                    if (!IsFactory)
                    {
                        if (_Device != null)
                        {
                            if (device.ID != _Device.ID)
                            {
                                btnRead.IsEnabled = true;
                                btnSave.IsEnabled = true;

                                _loading.Visibility = Visibility.Collapsed;

                                MessageBox.Show(Properties.Resources.l_147, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                                return;
                            }
                        }
                    }

                    // _Device is replaced only after the ID check, so a refused save keeps the
                    // previously read device.
                    _Device = device;

                    // The device's current configuration is read first so its WorkingMode can be
                    // compared with the new selection before anything is written.
                    bool isOK1 = GetDeviceConfig((deviceConfig) =>
                    {
                        if (IsFactory)
                        {
                            if (_Device != null)
                            {
                                // For these four types in factory mode, choosing "Turn off" while
                                // the device reports WorkingMode 1 needs an explicit Yes; any
                                // other answer aborts without writing.
                                if ((_Device.DType == DeviceType.TT19SI || _Device.DType == DeviceType.TT19SE || _Device.DType == DeviceType.TT20SI || _Device.DType == DeviceType.TT20SE))
                                {
                                    var v = cbbWorkingMode.SelectedValue.ToString();
                                    if (v == "Turn off" && deviceConfig.WorkingMode == 1)
                                    {
                                        if (MessageBox.Show("Single-use devices cannot be reused after being stopped!", Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                                        {
                                            btnRead.IsEnabled = true;
                                            btnSave.IsEnabled = true;

                                            _loading.Visibility = Visibility.Collapsed;
                                            return;
                                        }
                                    }
                                }
                            }
                        }

                        // GetConfig builds the configuration from the controls; a null result ends
                        // the save here with no message, and only the UI state is restored.
                        DeviceConfig config = GetConfig();

                        if (config == null)
                        {
                            btnRead.IsEnabled = true;
                            btnSave.IsEnabled = true;

                            _loading.Visibility = Visibility.Collapsed;

                            return;
                        }
                        // The callback runs once the write completes. It always restores the
                        // buttons and spinner before reporting success or failure.
                        bool isOK2 = SetDeviceConfig(config, (status) =>
                        {
                            btnRead.IsEnabled = true;
                            btnSave.IsEnabled = true;

                            _loading.Visibility = Visibility.Collapsed;

                            if (status)
                            {
                                // When auto-add is both visible and checked, a successful write
                                // bumps the ID field so the next unit can be saved straight away.
                                if (ccbAutoAdd.Visibility == Visibility.Visible)
                                {
                                    if (ccbAutoAdd.IsChecked == true)
                                    {
                                        string id = txtID.Text.Trim();
                                        // The first two characters are kept, and the rest must
                                        // parse as Int64 and is incremented, keeping its zero
                                        // padding. Example: "AB0099" becomes "AB" +
                                        // "100".PadLeft(4,'0') = "AB0100". When the count outgrows
                                        // the width, the ID gets longer: "AB99" becomes "AB100".
                                        txtID.Text = id.Substring(0, 2) + Convert.ToString(Convert.ToInt64(id.Substring(2)) + 1).PadLeft(id.Length - 2, '0');
                                    }
                                }
                                MessageBox.Show(Properties.Resources.l_087, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                            }
                            else
                            {
                                // The library's last error text, if any, is appended to the
                                // failure message; null becomes an empty suffix.
                                var errMsg = USBManager.GetInstance().LatestErrMsg;
                                MessageBox.Show(Properties.Resources.l_088 + (errMsg  ?? ""), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                            }
                        });

                        // SetDeviceConfig could not start, so its callback will never run and the
                        // UI must be restored here.
                        if (!isOK2)
                        {
                            btnRead.IsEnabled = true;
                            btnSave.IsEnabled = true;

                            _loading.Visibility = Visibility.Collapsed;
                        }
                    });
                    // Same recovery for a GetDeviceConfig call that could not start.
                    if (!isOK1)
                    {
                        btnRead.IsEnabled = true;
                        btnSave.IsEnabled = true;

                        _loading.Visibility = Visibility.Collapsed;
                    }
                }
            });

            // GetDeviceInfo could not start, so none of the callbacks above will run.
            if (!isOK)
            {
                btnRead.IsEnabled = true;
                btnSave.IsEnabled = true;

                _loading.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// After a Yes confirmation, sends the "*{Password},500#" command on a background task.
        /// Only this button is disabled while it runs.
        /// </summary>
        private void btnClearDataFlash_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.l_089, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                btnClearDataFlash.IsEnabled = false;
                Task clear = new Task(() =>
                {
                    this.SetCultureLanguage();

                    // The Password property is inserted between '*' and the command code; the
                    // whole string is sent as ASCII bytes.
                    byte[] cmd = Encoding.ASCII.GetBytes(string.Format("*{0},500#", Password));

                    // Default command id, replaced below for the listed device types.
                    int cmdId = 0x30000000;

                    if (_Device != null)
                    {
                        if (_Device.DType == DeviceType.WF501 ||
                            _Device.DType == DeviceType.WF501B ||
                            _Device.DType == DeviceType.WF502 ||
                            _Device.DType == DeviceType.WF502B ||
                            _Device.DType == DeviceType.TT18_2G_S ||
                            _Device.DType == DeviceType.WF503L ||
                            _Device.DType == DeviceType.WF503B ||
                            _Device.DType == DeviceType.WF503C)
                        {
                            cmdId = 0x10000000;
                        }
                    }

                    // The result box is shown from the task thread; only the button re-enable goes
                    // through the Dispatcher.
                    if (TM_WriteDeviceData(0xCE, cmdId, cmd))
                    {
                        MessageBox.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }

                    // BeginInvoke runs on the UI thread, since the button can only be touched from
                    // the thread that owns it.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnClearDataFlash.IsEnabled = true;
                    }));
                });
                clear.Start();
            }
        }

        /// <summary>
        /// Uses the same confirmation prompt as the flash clear before running Initialization.
        /// </summary>
        private void btnInitialization_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.l_089, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Initialization();
            }
        }

        /// <summary>
        /// Sends two commands in a fixed order on a background task: first the "990,099" command
        /// (or "#DO" in factory mode), then the "991" command.
        /// </summary>
        private void Initialization()
        {
            Task initialization = new Task(() =>
            {
                this.SetCultureLanguage();

                byte[] cmd = Encoding.ASCII.GetBytes(string.Format("*{0},990,099#", Password));
                // Factory mode replaces the first command entirely; the second command below is
                // still sent with the password.
                if (IsFactory)
                {
                    cmd = Encoding.ASCII.GetBytes(@"#DO");
                }

                int cmdId = 0x30000000;

                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 ||
                            _Device.DType == DeviceType.WF501B ||
                            _Device.DType == DeviceType.WF502 ||
                            _Device.DType == DeviceType.WF502B ||
                            _Device.DType == DeviceType.TT18_2G_S ||
                            _Device.DType == DeviceType.WF503L ||
                            _Device.DType == DeviceType.WF503B ||
                            _Device.DType == DeviceType.WF503C)
                    {
                        cmdId = 0x10000000;
                    }
                }

                // A failed first write only shows a warning; the second command is still
                // attempted.
                if (!TM_WriteDeviceData(0xCE, cmdId, cmd))
                {
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                // Reuses the cmdId chosen above for the first command.
                cmd = Encoding.ASCII.GetBytes(string.Format("*{0},991#", Password));
                if (!TM_WriteDeviceData(0xCE, cmdId, cmd))
                {
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                // This completion message appears whatever the two write results were, after any
                // warnings.
                MessageBox.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
            });
            initialization.Start();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Sends "#DQ" on a background task and passes the write result to onDQ on the UI thread.
        /// If anything throws, onDQ gets false.
        /// </summary>
        private void DQ(Action<bool> onDQ)
        {
            Task dq = new Task(() =>
            {
                this.SetCultureLanguage();
                try
                {
                    byte[] cmd = Encoding.ASCII.GetBytes(string.Format("#DQ"));
                    int cmdId = 0x30000000;

                    if (_Device != null)
                    {
                        if (_Device.DType == DeviceType.WF501 ||
                            _Device.DType == DeviceType.WF501B ||
                            _Device.DType == DeviceType.WF502 ||
                            _Device.DType == DeviceType.WF502B ||
                            _Device.DType == DeviceType.TT18_2G_S ||
                            _Device.DType == DeviceType.WF503L ||
                            _Device.DType == DeviceType.WF503B ||
                            _Device.DType == DeviceType.WF503C)
                        {
                            cmdId = 0x10000000;
                        }
                    }

                    // Stays false unless the write reports success.
                    bool status = false;
                    if (TM_WriteDeviceData(0xCE, cmdId, cmd))
                    {
                        status = true;
                    }

                    // onDQ may be null; the call is then skipped.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onDQ?.Invoke(status);
                    }));
                }
                catch (Exception)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onDQ?.Invoke(false);
                    }));
                }
            });
            dq.Start();
        }

        /// <summary>
        /// Sends "#DP" on a background task and reports the result, disabling btnPDF until the
        /// attempt finishes.
        /// </summary>
        private void btnPDF_Click(object sender, RoutedEventArgs e)
        {
            btnPDF.IsEnabled = false;
            Task pdf = new Task(() =>
            {
                this.SetCultureLanguage();
                byte[] cmd = Encoding.ASCII.GetBytes(string.Format("#DP"));
                int cmdId = 0x30000000;

                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 ||
                            _Device.DType == DeviceType.WF501B ||
                            _Device.DType == DeviceType.WF502 ||
                            _Device.DType == DeviceType.WF502B ||
                            _Device.DType == DeviceType.TT18_2G_S ||
                            _Device.DType == DeviceType.WF503L ||
                            _Device.DType == DeviceType.WF503B ||
                            _Device.DType == DeviceType.WF503C)
                    {
                        cmdId = 0x10000000;
                    }
                }

                if (TM_WriteDeviceData(0xCE, cmdId, cmd))
                {
                    MessageBox.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnPDF.IsEnabled = true;
                }));
            });
            pdf.Start();
        }

        /// <summary>
        /// Sends the trimmed text of txtCMD as a raw command, using the same command-id rule as the
        /// other commands. Blank input is ignored.
        /// </summary>
        private void btnSendCMD_Click(object sender, RoutedEventArgs e)
        {
            string cmd = txtCMD.Text.Trim();
            if (string.IsNullOrWhiteSpace(cmd))
            {
                return;
            }
            btnSendCMD.IsEnabled = false;

            Task send = new Task(() =>
            {
                this.SetCultureLanguage();
                // The text is sent as typed; characters outside ASCII become '?'.
                byte[] c = Encoding.ASCII.GetBytes(cmd);
                int cmdId = 0x30000000;

                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 ||
                            _Device.DType == DeviceType.WF501B ||
                            _Device.DType == DeviceType.WF502 ||
                            _Device.DType == DeviceType.WF502B ||
                            _Device.DType == DeviceType.TT18_2G_S ||
                            _Device.DType == DeviceType.WF503L ||
                            _Device.DType == DeviceType.WF503B ||
                            _Device.DType == DeviceType.WF503C)
                    {
                        cmdId = 0x10000000;
                    }
                }

                if (TM_WriteDeviceData(0xCE, cmdId, c))
                {
                    MessageBox.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnSendCMD.IsEnabled = true;
                }));
            });
            send.Start();
        }

        /// <summary>
        /// Reads a parameter whose three-digit code is typed in txtCMD and shows the reply,
        /// formatted as a command line, in a CommandWindow.
        /// </summary>
        private void btnReadCMD_Click(object sender, RoutedEventArgs e)
        {
            string cmdId = txtCMD.Text.Trim();
            if (string.IsNullOrEmpty(cmdId))
            {
                return;
            }

            // Exactly three decimal digits are accepted; anything else shows a warning and nothing
            // is read.
            if (!Regex.IsMatch(cmdId, @"^\d{3}$"))
            {
                MessageBox.Show(Properties.Resources.l_129, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                return;
            }

            // The code is appended to "03000" and the result is treated as a hex string. Example:
            // "015" gives "03000015", which BytesUtil turns into the int command id passed with
            // selector 0xEC.
            string cmd = "03000" + cmdId;
            btnReadCMD.IsEnabled = false;
            Task read = new Task(() =>
            {
                this.SetCultureLanguage();

                // Reply buffer of 64 bytes, enlarged to 100 for codes 015 and 016; it is passed by
                // ref and filled by the read.
                byte[] c = new byte[64];
                if (cmdId == "015" || cmdId == "016")
                {
                    c = new byte[100];
                }
                try
                {
                    // The whole buffer, including unused trailing bytes, is decoded as ASCII and
                    // split by GetCmdPackage.
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString(cmd)), ref c))
                    {
                        // The parts are rebuilt as "*CMD,part1,part2,...#". Example: parts "A" and
                        // "B" give "*CMD,A,B#"; no parts gives "*CMD#".
                        string strB = "*CMD,";
                        var p = GetCmdPackage(Encoding.ASCII.GetString(c, 0, c.Length));
                        foreach (string item in p)
                        {
                            strB = strB + item.ToString() + ",";
                        }
                        strB = strB.TrimEnd(',');
                        strB += "#";

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            CommandWindow win = new CommandWindow(strB);
                            win.ShowDialog();
                        }));
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                }
                catch (Exception ef)
                {
                    LogHelper.WriteLog(LogFile.Error, ef.Message + ef.StackTrace);
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                // Runs after both the success path and a caught exception, so the button is always
                // re-enabled.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnReadCMD.IsEnabled = true;
                }));
            });
            read.Start();
        }

        /// <summary>
        /// Starts a firmware upgrade tool chosen by device type; nothing happens before a device
        /// has been read or for unlisted types.
        /// </summary>
        private void btnDFU_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_Device == null)
                    return;

                // TT18_2G_S launches its own tool from a path relative to the current directory,
                // with no prompt and no device command.
                if (_Device.DType == DeviceType.TT18_2G_S)
                {
                    System.Diagnostics.Process.Start("Plug-in\\TT18E.Upgrade.exe");
                }
                else if (_Device.DType == DeviceType.TT18 ||
                    _Device.DType == DeviceType.TT18_4G_T ||
                    _Device.DType == DeviceType.WF501 ||
                    _Device.DType == DeviceType.WF501B ||
                    _Device.DType == DeviceType.WF502 ||
                    _Device.DType == DeviceType.WF502B ||
                    _Device.DType == DeviceType.WF503L ||
                    _Device.DType == DeviceType.WF503B ||
                    _Device.DType == DeviceType.WF503C ||
                    _Device.DType == DeviceType.TT19 ||
                    _Device.DType == DeviceType.TT19SI ||
                    _Device.DType == DeviceType.TT19EX ||
                    _Device.DType == DeviceType.TT19SE ||
                    _Device.DType == DeviceType.TT20 ||
                    _Device.DType == DeviceType.TT20SI ||
                    _Device.DType == DeviceType.TT20SE)
                {
                    if (MessageBox.Show(Properties.Resources.l_103, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            byte[] cmd = Encoding.ASCII.GetBytes(string.Format("#DR"));
                            // The listed types get "#DR" with id 0x10000000 regardless of type,
                            // and the write result is ignored. The tool is launched even if the
                            // write fails or throws.
                            int CST_CMD_ID_TRIAL = 0x10000000;

                            TM_WriteDeviceData(0xCE, CST_CMD_ID_TRIAL, cmd);
                        }
                        catch (Exception)
                        {

                        }

                        // The tool path is built from the current working directory, not the
                        // application base directory.
                        string path = Path.Combine(Directory.GetCurrentDirectory(), "Plug-in\\WF.Upgrade.exe");
                        // The "runas" verb with shell execute asks for elevation, so Windows may
                        // show a UAC prompt.
                        var startInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = path,
                            Verb = "runas",
                            UseShellExecute = true
                        };
                        try
                        {
                            if (!File.Exists(path))
                            {
                                MessageBox.Show("Application Not Found! " + path.ToString(), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                                return;
                            }
                            System.Diagnostics.Process.Start(startInfo);
                        }
                        catch (System.ComponentModel.Win32Exception Ex)
                        {
                            // 1223 is the Win32 error returned when the elevation prompt is
                            // declined; any other launch error shows its message.
                            if (Ex.NativeErrorCode == 1223)
                            {
                                MessageBox.Show("User Cancelled UAC Authorization", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                            }
                            else { MessageBox.Show("Insufficient runtime permissions to run the DFU tool：" + Ex.Message, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification); }
                        }
                    }
                }
            }
            catch (Exception ef)
            {
                LogHelper.WriteLog(LogFile.Error, ef.Message + ef.StackTrace);
                MessageBox.Show(ef.Message, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
            }
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            About about = new About();
            about.ShowDialog();
        }

        /// <summary>
        /// Copies non-blank text to the clipboard and shows a toast. windowsLeft/windowsTop are
        /// offsets within this window; NaN, the default, stays NaN after the additions.
        /// </summary>
        public void CopyToClipboard(string text, double windowsLeft = double.NaN, double windowsTop = double.NaN)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            Clipboard.SetText(text);

            // When the window is not maximized, its screen position is added. Example: a button at
            // (120, 40) in a window at (300, 200) places the toast at (420, 240). When maximized,
            // the offsets are used as given.
            if (Window.GetWindow(this).WindowState != WindowState.Maximized)
            {
                windowsLeft += Window.GetWindow(this).Left;
                windowsTop += Window.GetWindow(this).Top;
            }

            WpfControls.ToastWin.Show(Properties.Resources.l_126, 50, 20, windowsLeft, windowsTop);
        }

        private void btnCopyCCID_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's top-left corner relative to this window anchors the toast; any
                // failure, such as empty label content, is silently ignored.
                var p = btnCopyCCID.TransformToAncestor(this).Transform(new Point(0, 0));
                CopyToClipboard(labCCID.Content.ToString(), p.X, p.Y);
            }
            catch (Exception)
            {
            }
        }

        private void btnCopyIMEI_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var p = btnCopyIMEI.TransformToAncestor(this).Transform(new Point(0, 0));
                CopyToClipboard(labIMEI.Content.ToString(), p.X, p.Y);
            }
            catch (Exception)
            {
            }
        }

        private void imgCopyID_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The copy is queued on the Dispatcher instead of running inside the mouse
                // handler, with its own try, since the surrounding one covers only the queuing.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var p = imgCopyID.TransformToAncestor(this).Transform(new Point(0, 0));
                        CopyToClipboard(txtID.Text.ToString(), p.X, p.Y);
                    }
                    catch (Exception)
                    {
                    }
                }));
            }
            catch (Exception)
            {
            }
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Yes sends "#DQ" and exits the process from its completion callback, whatever the write
        /// status was; No cancels the close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show(Properties.Resources.l_092, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // The window stays until DQ's background task finishes; its callback ends the process.
                e.Cancel = true;
                DQ((status) =>
                {
                    e.Cancel = false;
                    Environment.Exit(0);
                });
            }
            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// 设置下拉框年份
        /// </summary>
        /// <param name="cbb"></param>
        /// <param name="begin"></param>
        /// <param name="end"></param>
        private void SetComboBoxYear(ComboBox cbb, int begin, int end)
        {
            // Fills years from begin to end inclusive, padded to four digits. Example: 2020..2022
            // gives "2020","2021","2022"; end = begin - 1 gives an empty list.
            string[] array = new string[end - begin + 1];
            for (int i = 0; i <= end - begin; i++)
            {
                array[i] = (begin + i).ToString().PadLeft(4, '0');
            }
            cbb.ItemsSource = array;
        }

        /// <summary>
        /// 设置月份
        /// </summary>
        /// <param name="cbb"></param>
        private void SetComboBoxMonth(ComboBox cbb)
        {
            // Always "01" to "12".
            string[] array = new string[12];
            for (int i = 0; i < 12; i++)
            {
                array[i] = (1 + i).ToString().PadLeft(2, '0');
            }
            cbb.ItemsSource = array;
        }

        /// <summary>
        /// 设置日
        /// </summary>
        /// <param name="cbb"></param>
        private void SetComboBoxDay(ComboBox cbb)
        {
            // Always 31 entries, "01" to "31", whatever the selected month.
            string[] array = new string[31];
            for (int i = 0; i < 31; i++)
            {
                array[i] = (1 + i).ToString().PadLeft(2, '0');
            }
            cbb.ItemsSource = array;
        }

        /// <summary>
        /// 设置下拉框时间
        /// </summary>
        /// <param name="cbb"></param>
        /// <param name="start"></param>
        /// <param name="max"></param>
        private void SetComboBox(ComboBox cbb, int start, int max)
        {
            // Fills values from start to max inclusive with two-digit padding. Example: 0..59
            // gives "00" to "59"; values of 100 or more keep all their digits.
            var count = max - start;
            string[] array = new string[count + 1];
            for (int i = 0; i <= count; i++)
            {
                array[i] = (start + i).ToString().PadLeft(2, '0');
            }
            cbb.ItemsSource = array;
        }

        public string GetVersion()
        {
            try
            {
                // ToString(3) gives major.minor.build, for example "1.2.3"; the fallback string
                // has four parts.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
            catch (Exception)
            {
                return "0.0.0.0";
            }
        }

        protected void SetCultureLanguage()
        {
            try
            {
                // Missing setting defaults to en-US. The UI culture of the calling thread is set,
                // which is why every background task calls this before reading
                // Properties.Resources strings; numbers in the device commands are formatted with
                // the invariant culture, whatever the language. An invalid name is logged and the
                // culture is left unchanged.
                string language = ConfigurationManager.AppSettings["Language"] ?? "en-US";
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Error, ex.Message + ex.StackTrace);
            }
        }

        public void InitConfigFile()
        {
            // A template file next to the executable switches the window into template mode: the
            // settings panel and template button are disabled and the template is applied.
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\template.configx";
            if (File.Exists(path))
            {
                gDeviceConfig.IsEnabled = false;
                btnConfigTemp.IsEnabled = false;
                // LoadConfigFile checks again that the file exists and does nothing if it does
                // not.
                LoadConfigFile(path);
            }
            else
            {
                gDeviceConfig.IsEnabled = true;
                btnConfigTemp.IsEnabled = true;
            }
        }

        public void LoadConfigFile(string path)
        {
            if (File.Exists(path))
            {
                // IsWorker is set before deserialising, so it stays true even if reading the file
                // throws.
                IsWorker = true;
                using (StreamReader reader = new StreamReader(path))
                {
                    var deviceConfig = (Model.DeviceConfig)ConfigTempXmlConvert.Deserialize(reader);
                    reader.Close();

                    string id = txtID.Text;

                    // The template's ID and timestamp are overwritten with the current ID field
                    // and the current time before the controls are refreshed.
                    deviceConfig.ID = id;
                    deviceConfig.DeviceDateTime = DateTimeUtil.GetTimestamp(DateTime.Now);

                    // SetControls runs before ShowConfig so the controls match the template's
                    // device type before its values are shown.
                    SetControls(deviceConfig.DType, null);

                    ShowConfig(deviceConfig, true);
                }
            }
        }

        public void SaveConfigFile(string[] IdRange)
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory + "\\template.configx";
                // The template is whatever the controls currently hold; a null result shows a
                // warning and no file is written.
                var deviceConfig = GetConfig();

                if (deviceConfig == null)
                {
                    MessageBox.Show("请先读取设备信息！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                    return;
                }

                // The ID range from the template dialog is stored with the configuration.
                deviceConfig.IdRange = IdRange;

                // append is false, so an existing template is replaced.
                using (StreamWriter writer = new StreamWriter(path, false))
                {
                    ConfigTempXmlConvert.Serialize(writer, deviceConfig);
                    writer.Close();
                }
                MessageBox.Show("保存配置文件成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
            }
            catch (Exception)
            {
                MessageBox.Show("保存配置文件失败！", "提示", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
            }
        }

        #region 模板

        private void btnConfigTemp_Click(object sender, RoutedEventArgs e)
        {
            SaveConfigTempWindow win = new SaveConfigTempWindow();

            // Only a dialog result of true saves; the button is disabled for the duration of the
            // synchronous save.
            if (win.ShowDialog() == true)
            {
                btnConfigTemp.IsEnabled = false;

                SaveConfigFile(win.IdRange);

                btnConfigTemp.IsEnabled = true;
            }
        }

        #endregion

        #region Sim卡数据保存

        /// <summary>
        /// Appends one CSV row per change of IMEI/ICCID for a device, into a file per local
        /// calendar day. The cache keeps repeated reads of the same SIM from adding duplicate rows.
        /// </summary>
        void SaveLog(string deviceId, string iccid, string imei)
        {
            // Serialises calls, so two concurrent writers cannot interleave rows or both write the
            // header of a new day file.
            lock (this)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        return;
                    }

                    // Only IDs of exactly 15 decimal digits are logged; anything else is skipped
                    // silently.
                    if (!Regex.IsMatch(deviceId, @"^\d{15}$")) //排除无效的DeviceID
                    {
                        return;
                    }

                    // The cache stores {imei, iccid} in that order, the reverse of the parameter
                    // order, and a row is skipped only when both values match.
                    if (simKeyValuePairs.TryGetValue(deviceId, out var sim) && sim != null && sim.Length >= 2)
                    {
                        if (sim[0] == imei && sim[1] == iccid)
                        {
                            return;
                        }
                    }

                    if (!Directory.Exists(Directory.GetCurrentDirectory() + "\\SIM卡信息\\"))
                    {
                        Directory.CreateDirectory(Directory.GetCurrentDirectory() + "\\SIM卡信息\\");
                    }

                    // The folder sits under the current working directory; the file name is the
                    // local date in yyyy_MM_dd form.
                    var path = Directory.GetCurrentDirectory() + "\\SIM卡信息\\" + DateTime.Now.ToString("yyyy_MM_dd") + ".csv";

                    StringBuilder stringBuilder = new StringBuilder();
                    if (!File.Exists(path))
                    {
                        // The header is written only when the day's file does not exist yet.
                        stringBuilder.AppendLine("(*)Device ID,IMEI,ICCID"); //标题
                    }
                    // Each of the three values is prefixed with an apostrophe.
                    stringBuilder.AppendLine("'" + deviceId + ",'" + imei + ",'" + iccid); //数据

                    // Opens in append mode with UTF-8 encoding.
                    using (StreamWriter writer = new StreamWriter(path, true, Encoding.UTF8))
                    {
                        writer.Write(stringBuilder.ToString());
                    }

                    // The cache is updated only after the write succeeds, so a failed write is
                    // retried on the next call for that device; the cache lives only for this
                    // process.
                    simKeyValuePairs.AddOrUpdate(deviceId, new string[2] { imei, iccid }, (key, oldValue) => new string[2] { imei, iccid });
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        #endregion
    }
}
