/*
 * Sends a device's configuration over USB as a sequence of ASCII commands and handles the main
 * window's configuration controls. Reading, saving, clearing records and initializing all start
 * from button handlers. These disable the buttons, call GetDeviceInfo and then GetDeviceConfig or
 * SetDeviceConfig with callbacks, and re-enable the buttons either in a callback or as soon as a
 * call returns false. The handlers check IsReading and IsSaving to keep reads and saves from
 * overlapping, and IsReadCompleted holds back temperature-unit conversion until a read has filled
 * the boxes. _Device holds the last device identified; it decides which protocol panel is shown
 * and which address record clearing writes to. Long device writes run on Tasks, and their results
 * come back through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Text.RegularExpressions;
using TZONE.USBLibrary;
using UsbConfig.Model;
using UsbConfig.Properties;

namespace UsbConfig
{
    public partial class MainWindow : Window
    {
        //保存设备配置数据
        public bool SetDeviceConfig_TT18_4G_T(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // Sends the whole configuration as a fixed sequence of commands on a worker task and
            // reports the outcome through onSetDeviceConfig; the returned bool only says whether
            // the save was started. A call made while IsSaving is set returns false at once,
            // without touching the device or calling the callback. Each command has the form
            // "*Password,code,arguments#", is ASCII-encoded and written with TM_WriteDeviceData to
            // the same 0xCE/0x30000000 target. The first failed write ends the save, and commands
            // already written are not undone.
            if (IsSaving)
            {
                return false;
            }

            // Set before the task starts, so a second call made while the worker runs is turned
            // away by the check above; every exit path of the task clears it again before the
            // callback is posted.
            IsSaving = true;

            //另启Task去保存，防止UI冻住
            Task tSave = new Task(delegate
            {
                // Runs first on the new worker thread, before any command text is built.
                SetCultureLanguage();

                //保存
                try
                {
                    #region 保存
                    // Reused for each command in turn; it holds only the most recent message.
                    byte[] bSave;
                    // In factory mode the device ID (code 002) is written ahead of every other
                    // setting; outside factory mode the ID is not sent at all.
                    if (IsFactory)
                    {
                        bSave = Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#",
                            Password,
                            config.ID));
                        //先让设备进入配置模式
                        if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                        {
                            // The same failure steps follow every write: clear IsSaving, post
                            // false to the UI thread with BeginInvoke so the worker does not wait
                            // for the callback, and return from the task so no later command is
                            // sent.
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                #region 回调函数
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                                #endregion
                            }));
                            return;
                        }
                    }

                    //设置工作模式
                    bSave = Encoding.ASCII.GetBytes(string.Format("*{0},005,{1}#",
                        Password,
                        config.WorkingMode));
                    // Working mode (code 005) is formatted from config.WorkingMode as given, with
                    // no range check here.
                    if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            #region 回调函数
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                            #endregion
                        }));
                        return;
                    }

                    //保存当前时间
                    DateTime dtTempNow = DateTime.UtcNow;
                    // The clock is set from DateTime.UtcNow, not local time, as six two-digit
                    // fields from year to second; "yy" drops the century, so the device receives
                    // only the last two digits of the year.
                    bSave = Encoding.ASCII.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#",
                        Password,
                        dtTempNow.ToString("yy"), dtTempNow.ToString("MM"), dtTempNow.ToString("dd"), dtTempNow.ToString("HH"), dtTempNow.ToString("mm"), dtTempNow.ToString("ss")));
                    if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            #region 回调函数
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                            #endregion
                        }));
                        return;
                    }

                    //设置扩展参数
                    string strExtend = config.Extend.Substring(0, 1) +
                                     (config.IsOpenACK ? "1" : "0") +
                                     (config.IsOpenButtonShutdown ? "1" : "0") +
                                     config.Extend.Substring(3, 4);
                    // The extended-parameter string is rebuilt from config.Extend. Character 0 is
                    // kept, characters 1 and 2 are replaced by the ACK and button-shutdown flags,
                    // and characters 3 to 6 are kept, so Extend needs at least 7 characters or
                    // Substring throws and the catch below reports failure. For example, Extend
                    // "1000000" with ACK on and button shutdown off gives "1100000"; anything past
                    // index 6 is dropped.
                    bSave = Encoding.ASCII.GetBytes(string.Format("*{0},008,{1}#", Password, strExtend));
                    if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            #region 回调函数
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                            #endregion
                        }));
                        return;
                    }

                    #region 设置APN
                    // APN settings take two commands: code 012 carries the type, the
                    // authentication type and the APN, and code 013 carries the account name and
                    // password.
                    string apnConfig = string.Format("*{0},012,{1},{2},{3}#", Password, config.APNType, config.APNAuthType, config.APN);
                    bSave = Encoding.ASCII.GetBytes(apnConfig);
                    if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            #region 回调函数
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                            #endregion
                        }));
                        return;
                    }

                    // Sent only after 012 has succeeded, so a failure here leaves the new APN type
                    // already written on the device.
                    string apnAccountConfig = string.Format("*{0},013,{1},{2}#", Password, config.APNName, config.APNPassword);
                    bSave = Encoding.ASCII.GetBytes(apnAccountConfig);
                    if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            #region 回调函数
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                            #endregion
                        }));
                        return;
                    }
                    #endregion

                    #region 设置DNS服务器
                    // DNS command 014 sends IsEnableDns as 1 or 0, followed by both addresses; the
                    // addresses are sent even when DNS is disabled.
                    bSave = Encoding.ASCII.GetBytes(
                        string.Format("*{0},014,{1},{2},{3}#",
                        Password,
                        config.IsEnableDns ? 1 : 0,
                        config.DNS1,
                        config.DNS2)
                        );
                    if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            #region 回调函数
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                            #endregion
                        }));
                        return;
                    }
                    #endregion

                    #region 设置IP/端口
                    // The server target is chosen by a case-insensitive substring match on
                    // config.Hardware. "HTTP" is tested first, so a hardware string containing
                    // both words takes the HTTP branch, and a null Hardware throws and ends in the
                    // catch. All three branches use code 015.
                    if (config.Hardware.ToUpper().Contains("HTTP"))
                    {
                        bSave = Encoding.ASCII.GetBytes(
                            string.Format("*{0},015,{1},{2},{3}#",
                            Password,
                            !System.Text.RegularExpressions.Regex.IsMatch(config.HttpUrl, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 1 : 0,
                            config.HttpUrl,
                            config.Port)
                            );
                        if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                        {
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                #region 回调函数
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                                #endregion
                            }));
                            return;
                        }
                    }
                    else if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        // The MQTT branch adds the user name and password to 015 and then sends
                        // the publish and subscribe topics as a separate 016 command, so it writes
                        // twice where the other branches write once.
                        bSave = Encoding.ASCII.GetBytes(
                            string.Format("*{0},015,{1},{2},{3},{4},{5}#",
                            Password,
                            !System.Text.RegularExpressions.Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 1 : 0,
                            config.IP,
                            config.Port,
                            config.MqttUserName,
                            config.MqttPassword)
                            );
                        if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                        {
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                #region 回调函数
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                                #endregion
                            }));
                            return;
                        }

                        bSave = Encoding.ASCII.GetBytes(
                            string.Format("*{0},016,{1},{2}#",
                            Password,
                            config.MqttPublishTopic,
                            config.MqttSubscribeTopic));
                        if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                        {
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                #region 回调函数
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                                #endregion
                            }));
                            return;
                        }
                    }
                    else
                    {
                        //*Password,015,0,ip地址,端口#
                        bSave = Encoding.ASCII.GetBytes(
                            string.Format("*{0},015,{1},{2},{3}#",
                            Password,
                            !System.Text.RegularExpressions.Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 1 : 0,
                            config.IP,
                            config.Port)
                            );
                        // Any other hardware string, including one naming neither protocol, sends
                        // config.IP and Port with the same IPv4 flag rule as the HTTP branch.
                        if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                        {
                            IsSaving = false;
                            this.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                #region 回调函数
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                                #endregion
                            }));
                            return;
                        }
                    }
                    #endregion


                    //保存记录间隔
                    bSave = Encoding.ASCII.GetBytes(string.Format("*{0},018,{1}#", Password, config.Interval));
                    // The record interval (018) and the protocol type (019) are written for every
                    // hardware type, after the server settings.
                    if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            #region 回调函数
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                            #endregion
                        }));
                        return;
                    }

                    //协议类型
                    bSave = Encoding.ASCII.GetBytes(string.Format("*{0},019,{1}#", Password, config.ProtocolType));
                    if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            #region 回调函数
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                            #endregion
                        }));
                        return;
                    }

                    #region 温度校准
                    // A nonzero offset forces IsOpenCalibration on, and the change is made on the
                    // caller's config object itself; a zero offset keeps whatever flag the caller
                    // set.
                    if (config.TemperatureCalibration != 0)
                    {
                        config.IsOpenCalibration = true;
                    }
                    // The offset always carries an explicit sign: 1.5 becomes "+1.5", 0 becomes
                    // "+0", and -2 stays "-2" because negative values already format with a minus.
                    // Unlike the other commands, this message has a comma before the closing '#'.
                    string ty = config.TemperatureCalibration >= 0 ? "+" + config.TemperatureCalibration : "" + config.TemperatureCalibration;
                    string s = string.Format("*{0},050,{1},{2},#", Password, config.IsOpenCalibration ? 1 : 0, ty);
                    bSave = Encoding.ASCII.GetBytes(s);
                    if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            #region 回调函数
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                            #endregion
                        }));
                        //写入失败直接返回
                        return;
                    }
                    #endregion

                    #region 光角传感器
                    // Command 060 carries IsEnableFlight as 1 or 0, plus InFlight and OutFlight;
                    // it is the last write before the read-back.
                    bSave = Encoding.ASCII.GetBytes(string.Format("*{0},060,{1},{2},{3}#",
                                                                Password,
                                                                config.IsEnableFlight ? 1 : 0,
                                                                config.InFlight,
                                                                config.OutFlight));
                    if (!TM_WriteDeviceData(0xCE, 0x30000000, bSave))
                    {
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            #region 回调函数
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                            #endregion
                        }));
                        return;
                    }
                    #endregion

                    //保存结束
                    if (!GetDeviceConfig(new Action<DeviceConfig>(delegate (DeviceConfig newconfig)
                    {
                        // Success is judged only by whether the read-back produced a config at
                        // all; the values read are not compared with what was written.
                        bool isSucceed = newconfig != null;
                        IsSaving = false;

                        #region 回调函数
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(isSucceed);
                            }
                        }));
                        #endregion
                    })))
                    {
                        // Reached when GetDeviceConfig returns false; the save is then reported as
                        // failed here.
                        IsSaving = false;

                        #region 回调函数
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        #endregion
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // Any exception during the sequence, such as a short Extend or a null
                    // Hardware, is written to the error log and turned into a false callback, so
                    // the caller still gets a result.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT18 => " + ex.Message);

                    IsSaving = false;

                    #region 回调函数
                    this.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        if (onSetDeviceConfig != null)
                        {
                            onSetDeviceConfig(false);
                        }
                    }));
                    #endregion
                }
            });
            // The task is started here and the method returns without waiting, so true only means
            // the sequence has begun.
            tSave.Start();

            return true;
        }

        #region 控件 事件处理
        //启用System DNS
        private void ccbDNS_Click(object sender, RoutedEventArgs e)
        {
            // GetValueOrDefault treats an indeterminate (null) check state as unchecked, which
            // disables both DNS boxes.
            if (ccbDNS.IsChecked.GetValueOrDefault())
            {
                txtDNS1.IsEnabled = true;
                txtDNS2.IsEnabled = true;
            }
            else
            {
                txtDNS1.IsEnabled = false;
                txtDNS2.IsEnabled = false;
            }
        }

        //工作模式
        private void cbbWorkingMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the exact, case-sensitive text "Turn off" disables ccbFlight; any other
            // selected text enables it.
            if (cbbWorkingMode.SelectedValue.ToString() == "Turn off")
            {
                ccbFlight.IsEnabled = false;
            }
            else
            {
                ccbFlight.IsEnabled = true;
            }
        }

        //记录间隔改变
        private void cbbRecordingInterval_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Convert.ToInt32 turns a null selection into 0; see SetReportingInterval for the zero
            // case.
            int v = Convert.ToInt32(cbbRecordingInterval.SelectedValue);
            SetReportingInterval(v);
        }

        /// <summary>
        /// Offers as reporting intervals only those of 5, 10, 15, 30 and 60 that are multiples of
        /// the record interval v, so every offered interval is a whole number of record intervals.
        /// For v = 10 the list is 10, 30, 60; for v = 15 it is 15, 30, 60; for v = 20 it is only
        /// 60. The first entry is selected. Nothing changes while the reporting layout is not
        /// visible, and v must not be 0 while it is, because n % 0 throws.
        /// </summary>
        private void SetReportingInterval(int v)
        {
            if (layoutReportingInterval.Visibility == Visibility.Visible)
            {
                int[] arr = { 5, 10, 15, 30, 60 };
                List<string> lst = new List<string>();
                for (int i = 0; i < arr.Length; i++)
                {
                    int n = arr[i];
                    if (n % v == 0)
                    {
                        lst.Add(n.ToString());
                    }
                }

                cbbReportingInterval.ItemsSource = lst;
                cbbReportingInterval.SelectedIndex = 0;
            }
        }

        //DHCP/IP地址类型
        private void cbbDHCPIPType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 is treated as the static-address choice; Hidden keeps the layout's space
            // reserved, unlike Collapsed.
            if (cbbDHCPIPType.SelectedIndex == 1)
            {
                layoutStaticIP.Visibility = Visibility.Visible;
            }
            else
            {
                layoutStaticIP.Visibility = Visibility.Hidden;
            }
        }

        //HTTP和MQTT界面切换
        private void cbbProtocolType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Does nothing until a device has been read and stored in _Device.
            if (_Device == null)
            {
                return;
            }
            // Only the three WF503 types switch panels; for other types the TCP, HTTP and MQTT
            // grids keep whatever visibility they already had. Index 2 shows the HTTP grid and any
            // other index shows TCP, and this handler hides the MQTT grid in both cases.
            if (_Device.DType == DeviceType.WF503L ||
                _Device.DType == DeviceType.WF503C ||
                _Device.DType == DeviceType.WF503B)
            {
                if (cbbProtocolType.SelectedIndex == 2)
                {
                    gTcp.Visibility = Visibility.Hidden;
                    gHttp.Visibility = Visibility.Visible;
                    gMqtt.Visibility = Visibility.Hidden;
                }
                else
                {
                    gTcp.Visibility = Visibility.Visible;
                    gHttp.Visibility = Visibility.Hidden;
                    gMqtt.Visibility = Visibility.Hidden;
                }
            }
        }

        //启用光敏感应
        private void ccbFlight_Click(object sender, RoutedEventArgs e)
        {
            // Both the in and out layouts are switched together; a null check state counts as
            // unchecked.
            if (ccbFlight.IsChecked.GetValueOrDefault())
            {
                layoutInflight.IsEnabled = true;
                layoutOutflight.IsEnabled = true;
            }
            else
            {
                layoutInflight.IsEnabled = false;
                layoutOutflight.IsEnabled = false;
            }
        }

        //启用GPS定位
        private void ccbGPSOpenTime_Checked(object sender, RoutedEventArgs e)
        {
            // Only enables the box; its current text is kept.
            this.txtGPSOpenTime.IsEnabled = true;
        }

        //禁用GPS定位
        private void ccbGPSOpenTime_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking also resets the value to "0", so the box shows 0 while it is disabled.
            this.txtGPSOpenTime.IsEnabled = false;
            this.txtGPSOpenTime.Text = "0";
        }
        #endregion

        #region 温度单位转换
        /// <summary>
        /// Converts every temperature box from Fahrenheit to Celsius with C = (F − 32) / 1.8,
        /// rounded to one decimal. For example, 212 becomes 100 and 33 becomes 0.6.
        /// </summary>
        private void rbtnTemperatureUnit0_Checked(object sender, RoutedEventArgs e)
        {
            //非读取完成时（尚未进行赋值操作，不执行）
            if (!IsReadCompleted)
            {
                // Keeps the boxes from being converted before a read has filled them; the read
                // callbacks set IsReadCompleted true after ShowConfig.
                return;
            }

            //实际温度上下限
            try
            {
                // Both values are parsed before either box is written, so if one does not parse,
                // the empty catch leaves both boxes and their unit labels unchanged. Each group
                // has its own try, so a bad group does not stop the others.
                double f = Convert.ToDouble(txtHT.Text);
                double l = Convert.ToDouble(txtLT.Text);

                txtHT.Text = Convert.ToDouble(Math.Round((f - 32) / 1.8, 1)).ToString();
                labHT.Content = "℃";
                txtLT.Text = Convert.ToDouble(Math.Round((l - 32) / 1.8, 1)).ToString();
                labLT.Content = "℃";
            }
            catch (Exception ex) { }

            //保温保冷上下限
            try
            {
                double f1 = Convert.ToDouble(txtHT1.Text);
                double l1 = Convert.ToDouble(txtLT1.Text);

                txtHT1.Text = Convert.ToDouble(Math.Round((f1 - 32) / 1.8, 1)).ToString();
                labHT1.Content = "℃";
                txtLT1.Text = Convert.ToDouble(Math.Round((l1 - 32) / 1.8, 1)).ToString();
                labLT1.Content = "℃";
            }
            catch (Exception ex) { }

            //温度校准
            try
            {
                // The calibration box uses the same formula as the limits, and the label ranges
                // match it, since 23 °F and 41 °F convert to -5 °C and 5 °C.
                double f = Convert.ToDouble(txtTempCalibration.Text);
                txtTempCalibration.Text = Convert.ToDouble(Math.Round((f - 32) / 1.8, 1)).ToString();
                labTempCalibration.Content = "℃      [-5 ~ 5]℃";
            }
            catch (Exception ex) { }

            //温度校准
            try
            {
                // The second calibration box is converted the same way, and a parse failure there
                // affects only this box.
                double f = Convert.ToDouble(txtTempCalibration1.Text);
                txtTempCalibration1.Text = Convert.ToDouble(Math.Round((f - 32) / 1.8, 1)).ToString();
                labTempCalibration1.Content = "℃      [-5 ~ 5]℃";
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Converts back to Fahrenheit with F = C × 1.8 + 32, rounded to one decimal. For example,
        /// 25 becomes 77 and -5 becomes 23. Switching units back and forth can shift values by the
        /// rounding: 33 °F gives 0.6 °C, which gives 33.1 °F.
        /// </summary>
        private void rbtnTemperatureUnit1_Checked(object sender, RoutedEventArgs e)
        {
            //非读取完成时（尚未进行赋值操作，不执行）
            if (!IsReadCompleted)
            {
                // Same guard as in the Celsius handler.
                return;
            }

            //实际温度上下限
            try
            {
                // As in the Celsius handler, both parses happen before any box changes.
                double c = Convert.ToDouble(txtHT.Text);
                double h = Convert.ToDouble(txtLT.Text);

                txtHT.Text = Convert.ToDouble(Math.Round(c * 1.8 + 32, 1)).ToString();
                labHT.Content = "℉";
                txtLT.Text = Convert.ToDouble(Math.Round(h * 1.8 + 32, 1)).ToString();
                labLT.Content = "℉";
            }
            catch (Exception ex) { }

            //保温保冷上下限
            try
            {
                double c = Convert.ToDouble(txtHT1.Text);
                double h = Convert.ToDouble(txtLT1.Text);

                txtHT1.Text = Convert.ToDouble(Math.Round(c * 1.8 + 32, 1)).ToString();
                labHT1.Content = "℉";
                txtLT1.Text = Convert.ToDouble(Math.Round(h * 1.8 + 32, 1)).ToString();
                labLT1.Content = "℉";
            }
            catch (Exception ex) { }

            //温度校准
            try
            {
                double c = Convert.ToDouble(txtTempCalibration.Text);
                txtTempCalibration.Text = Convert.ToDouble(Math.Round(c * 1.8 + 32, 1)).ToString();
                labTempCalibration.Content = "℉      [23 ~ 41]℉";
            }
            catch (Exception ex) { }

            //温度校准
            try
            {
                double c = Convert.ToDouble(txtTempCalibration1.Text);
                txtTempCalibration1.Text = Convert.ToDouble(Math.Round(c * 1.8 + 32, 1)).ToString();
                labTempCalibration1.Content = "℉      [23 ~ 41]℉";
            }
            catch (Exception ex) { }
        }
        #endregion

        #region 命令功能
        //读取设备配置
        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            // Read and Save check the same two flags, so neither starts while a read or save is
            // busy; the click is then ignored without a message.
            if (this.IsReading)
            {
                return;
            }
            if (this.IsSaving)
            {
                return;
            }

            // The buttons and the loading overlay are locked here and unlocked on each exit: in
            // the callbacks once a result arrives, or right after a call returns false.
            btnRead.IsEnabled = false;
            btnSave.IsEnabled = false;
            _loading.Visibility = System.Windows.Visibility.Visible;

            // The device identity is read first, and the configuration is read only when the
            // identity is known, so the two reads are chained through callbacks.
            bool isOK = GetDeviceInfo(new Action<Device>(delegate (Device d)
            {
                #region 获取成功后调用的回调函数
                // A null device or an UNKNOWN type ends the read here with the l_085 warning, and
                // the config read is not attempted.
                if (d == null || d.DType == DeviceType.UNKNOWN)
                {
                    //读取设备类型失败
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    _loading.Visibility = System.Windows.Visibility.Hidden;
                    System.Windows.MessageBox.Show(Properties.Resources.l_085, Properties.Resources.l_060,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    // _Device is replaced before the config read, so the protocol selector and
                    // record clearing use the new device even if the config read then fails.
                    _Device = d;

                    //设置设备均衡窗口界面文本
                    if (gDeviceConfig.IsEnabled)
                    {
                        // Controls are adapted to the device type and firmware only when the
                        // config group is enabled.
                        SetControls(d.DType, d.FirmwareVersion);
                    }

                    if (IsFactory)
                    {
                        // In factory mode the ID, CCID and IMEI are logged for each device read.
                        SaveLog(d.ID, d.CCID, d.IMEI);
                    }

                    bool isOK1 = GetDeviceConfig(new Action<DeviceConfig>(delegate (DeviceConfig c)
                    {
                        #region 获取成功后调用的回调函数
                        btnRead.IsEnabled = true;
                        btnSave.IsEnabled = true;
                        _loading.Visibility = System.Windows.Visibility.Hidden;
                        // On failure, the USB manager's latest error text is appended to the
                        // warning, or nothing if it is null.
                        if (c == null)
                        {
                            //读取设备配置失败
                            string strErrMsg = USBManager.GetInstance().LatestErrMsg;
                            System.Windows.MessageBox.Show(Properties.Resources.l_086 + (strErrMsg != null ? strErrMsg : ""), Properties.Resources.l_060,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning,
                                MessageBoxResult.OK,
                                MessageBoxOptions.ServiceNotification);
                        }
                        else
                        {
                            ShowConfig(c, false);
                        }
                        // Set in both outcomes, so temperature-unit conversion is enabled even
                        // after a failed config read.
                        IsReadCompleted = true;
                        #endregion
                    }));
                    // GetDeviceConfig returned false, so the controls are released here.
                    if (!isOK1)
                    {
                        //执行读取出错
                        btnRead.IsEnabled = true;
                        btnSave.IsEnabled = true;
                        _loading.Visibility = System.Windows.Visibility.Hidden;
                    }
                }
                #endregion
            }));
            // GetDeviceInfo returned false, so the controls are released here.
            if (!isOK)
            {
                //执行读取出错
                btnRead.IsEnabled = true;
                btnSave.IsEnabled = true;
                _loading.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        //保存设备配置
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Save uses the same guard as Read.
            if (this.IsReading)
            {
                return;
            }
            if (this.IsSaving)
            {
                return;
            }

            btnRead.IsEnabled = false;
            btnSave.IsEnabled = false;
            _loading.Visibility = System.Windows.Visibility.Visible;

            // Save re-reads the device identity before writing, so the check below compares
            // against the device actually attached.
            bool isOK = GetDeviceInfo(new Action<Device>(delegate (Device d)
            {
                #region 获取成功后调用的回调函数
                if (d == null || d.DType == DeviceType.UNKNOWN)
                {
                    //读取设备类型失败
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    _loading.Visibility = System.Windows.Visibility.Hidden;
                    System.Windows.MessageBox.Show(Properties.Resources.l_085, Properties.Resources.l_060,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.ServiceNotification);
                    return;
                }

                //非工厂模式下且ID与Config界面设备ID不一致时，不能保存
                if (!IsFactory && _Device != null && d.ID != _Device.ID)
                {
                    // Outside factory mode, a device whose ID differs from the one last read is
                    // refused with l_147, so settings shown for one device are not written to
                    // another; when no device has been read yet (_Device null), the check is
                    // skipped.
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    _loading.Visibility = System.Windows.Visibility.Hidden;
                    System.Windows.MessageBox.Show(Properties.Resources.l_147, Properties.Resources.l_060,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.ServiceNotification);
                    return;
                }

                // Stored only after both checks pass.
                _Device = d;

                // GetConfig builds the config from the form; a null result ends the save here with
                // the controls released and no message shown.
                DeviceConfig config = GetConfig();
                if (config == null)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    _loading.Visibility = System.Windows.Visibility.Hidden;
                    return;
                }

                // The save result comes back through this callback; the bool returned is stored in
                // the captured isOK, the same variable the outer method tests after GetDeviceInfo
                // returns.
                isOK = SetDeviceConfig(config, new Action<bool>(delegate (bool status)
                {
                    #region 保存成功后调用的回调函数
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    _loading.Visibility = System.Windows.Visibility.Hidden;
                    if (status)
                    {
                        #region 修改ID号
                        //自动ID递增
                        if (ccbAutoAdd.Visibility == Visibility.Visible && ccbAutoAdd.IsChecked.GetValueOrDefault())
                        {
                            // Runs only after a successful save with the auto-add box visible and
                            // checked. It keeps the first two characters and adds 1 to the numeric
                            // rest, padded back to its old width: "AB0099" becomes "AB0100", while
                            // "AB9999" becomes "AB10000" because PadLeft never truncates. The text
                            // needs at least two characters with digits after them, or Substring
                            // or ToInt64 throws. Only txtID changes; the device keeps the ID just
                            // saved.
                            string sId = txtID.Text.Trim();
                            txtID.Text = sId.Substring(0, 2) + Convert.ToString(Convert.ToInt64(sId.Substring(2)) + 1).PadLeft(sId.Length - 2, '0');
                        }
                        #endregion

                        System.Windows.MessageBox.Show(Properties.Resources.l_087, Properties.Resources.l_060,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information,
                                MessageBoxResult.OK,
                                MessageBoxOptions.ServiceNotification);
                    }
                    else
                    {
                        // As in the read path, the latest USB error text is appended when there is
                        // one.
                        string strErrMsg = USBManager.GetInstance().LatestErrMsg;
                        System.Windows.MessageBox.Show(Properties.Resources.l_088 + (strErrMsg != null ? strErrMsg : ""), Properties.Resources.l_060,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning,
                            MessageBoxResult.OK,
                            MessageBoxOptions.ServiceNotification);
                    }
                    #endregion
                }));
                if (!isOK)
                {
                    //执行保存出错
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    _loading.Visibility = System.Windows.Visibility.Hidden;
                }
                #endregion
            }));
            if (!isOK)
            {
                //执行读取出错
                btnRead.IsEnabled = true;
                btnSave.IsEnabled = true;
                _loading.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        //初始化记录
        private void btnClearDataFlash_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes leaves the device untouched.
            if (MessageBox.Show(Properties.Resources.l_089, Properties.Resources.l_060,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // Only this button is locked; Read and Save stay usable while records are cleared.
            btnClearDataFlash.IsEnabled = false;
            Task t = new Task(delegate
            {
                SetCultureLanguage();
                byte[] bClearRecord = Encoding.ASCII.GetBytes(string.Format("*{0},500#", Password));
                // Command 500 goes to 0x30000000 by default and to 0x10000000 for the listed
                // WF501, WF502, TT18_2G_S and WF503 types; with no device read yet, the default
                // address is used.
                int nAddr = 0x30000000;
                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 ||
                        _Device.DType == DeviceType.WF501B ||
                        _Device.DType == DeviceType.WF502 ||
                        _Device.DType == DeviceType.WF502B ||
                        _Device.DType == DeviceType.TT18_2G_S ||
                        _Device.DType == DeviceType.WF503L ||
                        _Device.DType == DeviceType.WF503C||
                        _Device.DType == DeviceType.WF503B)
                    {
                        nAddr = 0x10000000;
                    }
                }
                if (TM_WriteDeviceData(0xCE, nAddr, bClearRecord))
                {
                    // The result box is shown from the worker task, and MessageBox.Show blocks it
                    // until the box is dismissed, so the button is re-enabled only after the user
                    // closes the message.
                    MessageBox.Show(Properties.Resources.l_090, Properties.Resources.l_060,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    MessageBoxResult.OK,
                    MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.ServiceNotification);
                }
                // Control access goes through the Dispatcher because this code runs on the task's
                // thread.
                this.Dispatcher.BeginInvoke(new Action(delegate
                {
                    btnClearDataFlash.IsEnabled = true;
                }));
            });
            t.Start();

        }

        //初始化按钮
        private void btnInitialization_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation (the same text as for record clearing) comes before the busy
            // checks, so in factory mode a running read or save can still cancel the click after
            // the user has answered Yes.
            if (MessageBox.Show(Properties.Resources.l_089, Properties.Resources.l_060,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // In factory mode, initialization follows only after a fresh identity and
            // configuration read succeeds; outside factory mode, Initialization runs at once with
            // no read.
            if (IsFactory)
            {
                if (this.IsReading)
                {
                    return;
                }
                if (this.IsSaving)
                {
                    return;
                }

                // This path locks btnInitialize as well, but does not show the loading overlay.
                btnRead.IsEnabled = false;
                btnSave.IsEnabled = false;
                btnInitialize.IsEnabled = false;

                bool isOK = GetDeviceInfo(new Action<Device>(delegate (Device d)
                {
                    #region 获取成功后调用的回调函数
                    if (d == null || d.DType == DeviceType.UNKNOWN)
                    {
                        //读取设备类型失败
                        btnRead.IsEnabled = true;
                        btnSave.IsEnabled = true;
                        btnInitialize.IsEnabled = true;
                        System.Windows.MessageBox.Show(Properties.Resources.l_085, Properties.Resources.l_060,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning,
                            MessageBoxResult.OK,
                            MessageBoxOptions.ServiceNotification);
                    }
                    else
                    {
                        _Device = d;

                        //设置设备均衡窗口界面文本
                        if (gDeviceConfig.IsEnabled)
                        {
                            SetControls(d.DType, d.FirmwareVersion);
                        }

                        if (IsFactory)
                        {
                            SaveLog(d.ID, d.CCID, d.IMEI);
                        }

                        bool isOK1 = GetDeviceConfig(new Action<DeviceConfig>(delegate (DeviceConfig c)
                        {
                            #region 获取成功后调用的回调函数
                            btnRead.IsEnabled = true;
                            btnSave.IsEnabled = true;
                            btnInitialize.IsEnabled = true;
                            if (c == null)
                            {
                                // A failed config read still sets IsReadCompleted, and
                                // Initialization is skipped.
                                IsReadCompleted = true;
                                //读取设备配置失败
                                string strErrMsg = USBManager.GetInstance().LatestErrMsg;
                                System.Windows.MessageBox.Show(Properties.Resources.l_086 + (strErrMsg != null ? strErrMsg : ""), Properties.Resources.l_060,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning,
                                    MessageBoxResult.OK,
                                    MessageBoxOptions.ServiceNotification);
                            }
                            else
                            {
                                ShowConfig(c, false);
                                // Initialization is called only after the form has been refilled
                                // from the device.
                                IsReadCompleted = true;

                                //初始化记录
                                Initialization();
                            }
                            #endregion
                        }));
                        if (!isOK1)
                        {
                            //执行读取出错
                            btnRead.IsEnabled = true;
                            btnSave.IsEnabled = true;
                            btnInitialize.IsEnabled = true;
                        }
                    }
                    #endregion
                }));
                // The identity read did not start, so all three buttons are unlocked here.
                if (!isOK)
                {
                    //执行读取出错
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    btnInitialize.IsEnabled = true;
                    return;
                }
            }
            else
            {
                //初始化记录
                Initialization();
            }
        }
        #endregion
    }
}
