/*
 * Handles the device-facing actions of the main window: sending fixed or typed ASCII commands to
 * the connected device, reading a numbered command back, starting upgrade tools, copying
 * identifiers to the clipboard, filling number combo boxes, and loading or saving a configuration
 * template. Each device command runs on a started Task. The task first calls SetCultureLanguage,
 * then picks a command code from _Device.DType and calls TM_WriteDeviceData or TM_ReadDeviceData.
 * Results are shown as message boxes from the worker, and button state is restored through
 * Dispatcher.BeginInvoke. The workers read the shared _Device, Password and IsFactory fields, and
 * SaveLog serializes its file writes with a lock on the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Configuration;
using UsbConfig.Model;
using System.Reflection;
using TZONE.USBLibrary.Model;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.Concurrent;

namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sends two password-based commands to the device on a worker thread. The first command is
        /// replaced by "#DO" when IsFactory is set, and the second always uses the password. A
        /// failed write shows the l_091 warning, and the l_090 notice is shown after both writes
        /// either way.
        /// </summary>
        private void Initialization()
        {
            Task task = new Task(() =>
            {
                // Sets the culture of the thread running this task, so resource strings looked up
                // inside it follow the configured language.
                SetCultureLanguage();

                // With a Password of 1234 this gives the ASCII bytes of "*1234,990,099#".
                byte[] dataBytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},990,099#", Password));
                if (IsFactory)
                {
                    dataBytes = System.Text.Encoding.ASCII.GetBytes("#DO");
                }
                // Default command code. It is replaced below for the listed WF50x and TT18_2G_S
                // types and kept when _Device is null.
                int cmd = 805306368;
                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B
                        || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B
                        || _Device.DType == DeviceType.TT18_2G_S
                        || _Device.DType == DeviceType.WF503L || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C)
                    {
                        cmd = 268435456;
                    }
                }
                // A false return shows the warning but does not stop the second write below.
                if (!TM_WriteDeviceData(206, cmd, dataBytes))
                {
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                // With Password 1234 this is "*1234,991#".
                dataBytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},991#", Password));
                if (!TM_WriteDeviceData(206, cmd, dataBytes))
                {
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                MessageBox.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
            });
            // Start returns at once, so the caller carries on before either write is made.
            task.Start();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Sends "#DQ" on a worker thread and reports the result back on the UI thread. The
        /// callback is queued with false if an exception is thrown before it is queued. Window_Closing
        /// relies on this callback to end the process.
        /// </summary>
        private void DQ(Action<bool> onDQ)
        {
            Task task = new Task(() =>
            {
                SetCultureLanguage();

                try
                {
                    byte[] dataBytes = System.Text.Encoding.ASCII.GetBytes(string.Format("#DQ"));
                    // Same device-type choice as the other senders. When _Device is null the
                    // default code is used.
                    int cmd = 805306368;
                    if (_Device != null)
                    {
                        if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B
                            || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B
                             || _Device.DType == DeviceType.TT18_2G_S
                             || _Device.DType == DeviceType.WF503L || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C)
                        {
                            cmd = 268435456;
                        }
                    }
                    bool success = false;
                    if (TM_WriteDeviceData(206, cmd, dataBytes))
                    {
                        success = true;
                    }

                    // The callback runs on the UI thread through BeginInvoke, so the caller may
                    // touch window state inside it.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onDQ?.Invoke(success);
                    }));
                }
                catch (Exception ef)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onDQ?.Invoke(false);
                    }));
                }
            });
            task.Start();
        }

        /// <summary>
        /// Disables the button while "#DP" is sent on a worker thread, so repeated clicks cannot
        /// start overlapping writes. MessageBox.Show blocks the worker until the box is closed, so
        /// the button comes back only after the user dismisses the result.
        /// </summary>
        private void btnPDF_Click(object sender, RoutedEventArgs e)
        {
            btnPDF.IsEnabled = false;
            Task task = new Task(() =>
            {
                SetCultureLanguage();

                byte[] dataBytes = System.Text.Encoding.ASCII.GetBytes(string.Format("#DP"));
                int cmd = 805306368;
                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B
                        || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B
                        || _Device.DType == DeviceType.TT18_2G_S
                        || _Device.DType == DeviceType.WF503L || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C)
                    {
                        cmd = 268435456;
                    }
                }

                if (TM_WriteDeviceData(206, cmd, dataBytes))
                {
                    MessageBox.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                // The button belongs to the UI thread, so it has to be re-enabled through the
                // Dispatcher and not directly from this pool thread.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnPDF.IsEnabled = true;
                }));
            });
            task.Start();
        }

        /// <summary>
        /// Sends the trimmed text of txtCMD to the device as ASCII bytes. Empty or whitespace-only
        /// input returns before the button is disabled.
        /// </summary>
        private void btnSendCMD_Click(object sender, RoutedEventArgs e)
        {
            // The text is read on the UI thread before the task starts, because WPF controls
            // cannot be read from the worker.
            string cmd = txtCMD.Text.Trim();
            if (string.IsNullOrWhiteSpace(cmd))
            {
                return;
            }
            btnSendCMD.IsEnabled = false;
            Task task = new Task(() =>
            {
                SetCultureLanguage();

                // The text is sent as typed, so braces in the command are kept literally.
                byte[] dataBytes = System.Text.Encoding.ASCII.GetBytes(cmd);
                int c = 805306368;
                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B
                        || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B
                        || _Device.DType == DeviceType.TT18_2G_S
                        || _Device.DType == DeviceType.WF503L || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C)
                    {
                        c = 268435456;
                    }
                }

                // Result reporting and re-enabling work the same way as in btnPDF_Click.
                if (TM_WriteDeviceData(206, c, dataBytes))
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
            task.Start();
        }

        /// <summary>
        /// Reads one numbered command from the device and shows it in a CommandWindow. The input
        /// must be exactly three digits, such as "015". Anything else shows l_129 and returns
        /// without disabling the button.
        /// </summary>
        private void btnReadCMD_Click(object sender, RoutedEventArgs e)
        {
            string cmdId = txtCMD.Text.Trim();
            if (string.IsNullOrEmpty(cmdId))
            {
                return;
            }
            if (!Regex.IsMatch(cmdId, "^\\d{3}$"))
            {
                MessageBox.Show(Properties.Resources.l_129, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                return;
            }
            // For input "015" the string is "03000015". BytesUtil parses it as hex and converts it
            // to the int code passed as the read's second argument.
            string cmd = "03000" + cmdId;

            btnReadCMD.IsEnabled = false;
            Task task = new Task(() =>
            {
                SetCultureLanguage();

                // The receive buffer is 64 bytes, or 100 for commands 015 and 016. It is passed by
                // ref, so TM_ReadDeviceData may replace it.
                byte[] dataBytes = new byte[64];
                if (cmdId == "015" || cmdId == "016")
                {
                    dataBytes = new byte[100];
                }
                try
                {
                    if (TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString(cmd)), ref dataBytes))
                    {
                        string result = "*CMD,";

                        // The whole buffer is decoded, trailing bytes included, and GetCmdPackage
                        // splits it into fields. A null array or null field throws here and ends
                        // in the catch below.
                        string[] fields = GetCmdPackage(System.Text.Encoding.ASCII.GetString(dataBytes, 0, dataBytes.Length));
                        // Fields are joined with commas between "*CMD," and "#", so fields "a" and
                        // "b" give "*CMD,a,b#". With no fields, TrimEnd removes the comma after
                        // CMD and the result is "*CMD#".
                        foreach (var f in fields)
                        {
                            result += f.ToString() + ",";
                        }
                        result = result.TrimEnd(',');
                        result += "#";

                        // The dialog is only queued, and the worker does not wait for it. The
                        // re-enable queued below can therefore run while the dialog is still open.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            CommandWindow w = new CommandWindow(result);
                            w.ShowDialog();
                        }));
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                }
                catch (Exception ef)
                {
                    // Failures in the read or the parsing are logged and shown as the same warning
                    // as a failed read. The button is still re-enabled afterwards.
                    LogHelper.WriteLog(LogFile.Error, ef.Message + ef.StackTrace);
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnReadCMD.IsEnabled = true;
                }));
            });
            task.Start();
        }

        /// <summary>
        /// Starts the upgrade tool that matches the device type. TT18_2G_S starts the TT18E tool
        /// straight away with no prompt. The listed TT18, WF50x and TT19 types ask first, send
        /// "#DR", then start the WF tool elevated. Other types, and a null _Device, do nothing.
        /// </summary>
        private void btnDFU_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_Device == null)
                {
                    return;
                }
                if (_Device.DType == DeviceType.TT18_2G_S)
                {
                    // This is a relative path, so it is resolved against the current directory.
                    Process.Start("Plug-in\\TT18E.Upgrade.exe");
                }
                else
                if (_Device.DType == DeviceType.TT18
                    || _Device.DType == DeviceType.TT18_4G_T
                    || _Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B
                    || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B
                    || _Device.DType == DeviceType.WF503L || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C
                    || _Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI || _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
                {
                    if (MessageBox.Show(Properties.Resources.l_103, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            byte[] dataBytes = System.Text.Encoding.ASCII.GetBytes(string.Format("#DR"));
                            // Here the code is not chosen by device type, and this branch always
                            // uses 268435456.
                            int c = 268435456;
                            // The return value and any exception are ignored, so the tool is
                            // started even if "#DR" fails.
                            TM_WriteDeviceData(206, c, dataBytes);
                        }
                        catch (Exception ef)
                        {
                        }

                        // This path is built from the current directory, which may differ from the
                        // executable folder that InitConfigFile uses.
                        string appPath = Path.Combine(Directory.GetCurrentDirectory(), "Plug-in\\WF.Upgrade.exe");
                        // Verb "runas" with UseShellExecute asks Windows to start the tool
                        // elevated, which can show a UAC prompt. The runas verb only takes effect
                        // through the shell.
                        ProcessStartInfo processInfo = new ProcessStartInfo
                        {
                            FileName = appPath,
                            Verb = "runas",
                            UseShellExecute = true,
                        };
                        try
                        {
                            // A missing file shows its full path and returns before Process.Start
                            // is tried.
                            if (!File.Exists(appPath))
                            {
                                MessageBox.Show("Application Not Found! " + appPath, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                                return;
                            }
                            Process.Start(processInfo);
                        }
                        catch (System.ComponentModel.Win32Exception wx)
                        {
                            if (wx.NativeErrorCode == 1223)//1223：The operation was canceled by the user.
                            {
                                MessageBox.Show("User Cancelled UAC Authorization", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                            }
                            else
                            {
                                MessageBox.Show("Insufficient runtime permissions to run the DFU tool：" + wx.Message, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                            }
                        }
                    }
                }
            }
            catch (Exception ef)
            {
                // Any other failure in the handler, including one from the TT18E Process.Start, is
                // logged and shown with its message.
                LogHelper.WriteLog(LogFile.Error, ef.Message + ef.StackTrace);
                MessageBox.Show(ef.Message, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
            }
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            About w = new About();
            w.ShowDialog();
        }

        /// <summary>
        /// Copies non-blank text to the clipboard and shows the l_126 toast near the given point.
        /// The coordinates are relative to the window, and when the window is not maximized its
        /// Left and Top are added to place the toast on the desktop. The NaN defaults stay NaN
        /// after the addition, so callers that pass no position hand NaN to ToastWin.
        /// </summary>
        public void CopyToClipboard(string text, double windowsLeft = double.NaN, double windowsTop = double.NaN)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            Clipboard.SetText(text);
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
                // This is the button's top-left corner in window coordinates. If labCCID.Content
                // is null, ToString throws, the exception is swallowed and nothing is copied.
                Point p = btnCopyCCID.TransformToAncestor(this).Transform(new Point(0, 0));
                CopyToClipboard(labCCID.Content.ToString(), p.X, p.Y);
            }
            catch (Exception ef)
            {
            }
        }

        private void btnCopyIMEI_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Point p = btnCopyIMEI.TransformToAncestor(this).Transform(new Point(0, 0));
                CopyToClipboard(labIMEI.Content.ToString(), p.X, p.Y);
            }
            catch (Exception ef)
            {
            }
        }

        /// <summary>
        /// The copy is deferred through BeginInvoke, so it runs after the mouse-down handling
        /// returns. The outer try only covers queuing, so errors in the queued action are caught by
        /// its own inner try.
        /// </summary>
        private void imgCopyID_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Point p = imgCopyID.TransformToAncestor(this).Transform(new Point(0, 0));
                        CopyToClipboard(txtID.Text.ToString(), p.X, p.Y);
                    }
                    catch (Exception ex)
                    {
                    }
                }));
            }
            catch (Exception ef)
            {
            }
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // On Yes, the close is cancelled while DQ runs in the background. Its callback then
            // ends the whole process whether or not the write succeeded.
            MessageBoxResult msgResult = MessageBox.Show(Properties.Resources.l_092, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (msgResult == MessageBoxResult.Yes)
            {
                e.Cancel = true;
                DQ(p =>
                {
                    e.Cancel = false;
                    Environment.Exit(0);
                });
            }

            // No also cancels the close and keeps the window open, so the application ends only
            // through the Yes path once DQ reports back.
            if (msgResult == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Fills the box with years from begin to end inclusive, padded to four digits, so begin
        /// 1999 and end 2001 give "1999", "2000" and "2001". An end one below begin gives an empty
        /// list, and any lower end throws when the array is created.
        /// </summary>
        private void SetComboBoxYear(ComboBox cbb, int begin, int end)
        {
            string[] dataSource = new string[end - begin + 1];
            for (int i = 0; i <= end - begin; i++)
            {
                dataSource[i] = (begin + i).ToString().PadLeft(4, '0');
            }
            cbb.ItemsSource = dataSource;
        }
        /// <summary>
        /// The list is always 01 to 12.
        /// </summary>
        private void SetComboBoxMonth(ComboBox cbb)
        {
            string[] dataSource = new string[12];
            for (int i = 0; i < 12; i++)
            {
                dataSource[i] = (i + 1).ToString().PadLeft(2, '0');
            }
            cbb.ItemsSource = dataSource;
        }

        /// <summary>
        /// The list is always 01 to 31 and does not depend on the chosen month.
        /// </summary>
        private void SetComboBoxDay(ComboBox cbb)
        {
            string[] dataSource = new string[31];
            for (int i = 0; i < 31; i++)
            {
                dataSource[i] = (i + 1).ToString().PadLeft(2, '0');
            }
            cbb.ItemsSource = dataSource;
        }

        /// <summary>
        /// Gives values from start to max inclusive, padded to at least two digits, so start 0 and
        /// max 59 give "00" to "59". Values of three or more digits are not cut.
        /// </summary>
        private void SetComboBox(ComboBox cbb, int start, int max)
        {
            int length = max - start;
            string[] dataSource = new string[length + 1];
            for (int i = 0; i <= length; i++)
            {
                dataSource[i] = (start + i).ToString().PadLeft(2, '0');
            }
            cbb.ItemsSource = dataSource;
        }

        public  string GetVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
            catch (Exception)
            {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Applies the Language app setting, or "en-US" when it is absent, to the calling thread's
        /// UI and formatting cultures. Each worker task calls it first, so resource strings resolve
        /// for that thread. An unknown culture name throws before either assignment, so the error
        /// is logged and the thread's cultures stay as they were.
        /// </summary>
        protected void SetCultureLanguage()
        {
            try
            {
                string cultureInfo = ConfigurationManager.AppSettings["Language"] ?? "en-US";
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(cultureInfo);
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(cultureInfo);
            }
            catch (Exception ef)
            {
                LogHelper.WriteLog(LogFile.Error, ef.Message + ef.StackTrace);
            }
        }

        /// <summary>
        /// When template.configx exists beside the executable, the config panel and the template
        /// button are disabled and the template is applied. Otherwise both are enabled.
        /// </summary>
        public void InitConfigFile()
        {
            string configPath = AppDomain.CurrentDomain.BaseDirectory + "\\template.configx";
            if (File.Exists(configPath))
            {
                gDeviceConfig.IsEnabled = false;
                btnConfigTemp.IsEnabled = false;
                LoadConfigFile(configPath);
            }
            else
            {
                gDeviceConfig.IsEnabled = true;
                btnConfigTemp.IsEnabled = true;
            }
        }

        public void LoadConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            IsWorker = true;
            using (StreamReader streamReader = new StreamReader(path))
            {
                // A file that fails to deserialize, or that yields another type, throws to the
                // caller because there is no catch in this method.
                DeviceConfig deviceConfig = (DeviceConfig)ConfigTempXmlConvert.Deserialize(streamReader);
                streamReader.Close();

                // The template's ID and DeviceDateTime are replaced by the current txtID text and
                // the current timestamp before display, so the saved values for these two are not
                // shown.
                string id = txtID.Text;
                deviceConfig.ID = id;
                deviceConfig.DeviceDateTime = DateTimeUtil.GetTimestamp(DateTime.Now);

                SetControls(deviceConfig.DType, null);
                ShowConfig(deviceConfig, true);
            }
        }

        /// <summary>
        /// Saves the current settings from GetConfig, together with the chosen ID range, as
        /// template.configx beside the executable, overwriting any earlier file. A null config
        /// shows a warning and writes nothing, and any exception shows an error box.
        /// </summary>
        public void SaveConfigFile(string[] IdRange)
        {
            try
            {
                string configPath = AppDomain.CurrentDomain.BaseDirectory + "\\template.configx";
                DeviceConfig config = GetConfig();
                if (config == null)
                {
                    MessageBox.Show("请先读取设备信息！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                    return;
                }
                config.IdRange = IdRange;

                using (StreamWriter streamWriter = new StreamWriter(configPath, false))
                {
                    ConfigTempXmlConvert.Serialize(streamWriter, config);
                    streamWriter.Close();
                }

                MessageBox.Show("保存配置文件成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
            }
            catch (Exception ef)
            {
                MessageBox.Show("保存配置文件失败！", "提示", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
            }
        }


        private void btnConfigTemp_Click(object sender, RoutedEventArgs e)
        {
            SaveConfigTempWindow w = new SaveConfigTempWindow();
            var r = w.ShowDialog();
            // IdRange is read from the dialog only when it returns true. The button is disabled
            // only for the length of the synchronous save.
            if (r == true)
            {
                btnConfigTemp.IsEnabled = false;
                SaveConfigFile(w.IdRange);
                btnConfigTemp.IsEnabled = true;
            }
        }


        /// <summary>
        /// Appends a device ID, IMEI and ICCID row to a CSV file for the current day. It skips IDs
        /// that are not exactly 15 digits, and IDs for which simKeyValuePairs already holds the
        /// same IMEI and ICCID. The lock on the window keeps two callers from writing the file at
        /// the same time.
        /// </summary>
        private void SaveLog(string deviceId, string iccid, string imei)
        {
            lock (this)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        return;
                    }
                    //必须是15位
                    if (!Regex.IsMatch(deviceId, @"^\d{15}$"))
                    {
                        return;
                    }
                    //尝试获取数据
                    if (simKeyValuePairs.TryGetValue(deviceId, out var simItem))
                    {
                        if (simItem != null && simItem.Length >= 2)
                        {
                            if (simItem[0] == imei && simItem[1] == iccid)
                            {
                                return;
                            }
                        }
                    }
                    if (!Directory.Exists(Directory.GetCurrentDirectory() + "\\SIM卡信息\\"))
                    {
                        Directory.CreateDirectory(Directory.GetCurrentDirectory() + "\\SIM卡信息\\");
                    }
                    // The file is in a subfolder of the current directory and is named by the
                    // local date in yyyy_MM_dd form.
                    string fileName = Directory.GetCurrentDirectory() + "\\SIM卡信息\\" + DateTime.Now.ToString("yyyy_MM_dd") + ".csv";
                    
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // The header is written only when the file is new, so each day's file has one
                    // header row.
                    if (!File.Exists(fileName))
                    {
                        sb.AppendLine($"(*)Device ID,IMEI,ICCID");
                    }
                    // Each value gets a leading apostrophe and no quoting, so a comma inside a
                    // value would split the row.
                    sb.AppendLine($"'{deviceId},'{imei},'{iccid}");

                    using (StreamWriter streamWriter = new StreamWriter(fileName, true, System.Text.Encoding.UTF8))
                    {
                        streamWriter.Write(sb.ToString());
                    }
                    // The cache is updated only after the write succeeds. A failed write goes to
                    // the catch, so the same values are tried again on the next call.
                    simKeyValuePairs.AddOrUpdate(deviceId, new string[] { imei, iccid }, (key, oldValue) =>
                    {
                        return new string[] { imei, iccid };
                    });
                }
                catch (Exception ef)
                {
                    
                }
            }
        }
    }
}
