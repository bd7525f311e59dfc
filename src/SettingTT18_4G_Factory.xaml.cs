/*
 * Reads and writes the settings of a USB-attached data logger from a WPF window, exchanging short
 * ASCII command frames through native SCSI.dll calls. A button click first identifies the device
 * with GetDeviceInfo, stores it in _Device and resets the form with SetControls. It then either
 * reads the settings (GetDeviceConfig, then ShowConfig) or validates the form (GetConfig) and
 * writes it (SetDeviceConfig). Device traffic runs on background tasks, and results come back to
 * the UI thread through Dispatcher.BeginInvoke callbacks. The IsReading and IsSaving flags are
 * checked before a read or save starts, and _DeviceConfig carries the last displayed settings into
 * the next save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Management;
using System.Timers;
using System.Reflection;
using System.Windows.Threading;

namespace UsbConfig
{
    /// <summary>
    /// SettingTT18_4G_Factory.xaml 的交互逻辑
    /// </summary>
    public partial class SettingTT18_4G_Factory : Window
    {

        /// <summary>
        /// Default vendor and product strings that the parameterless read and write helpers pass to
        /// FindDevice; every TM_ helper passes the version argument as null.
        /// </summary>
        public const string vendor = "Belrovel";
        public const string product = "DataLogger";

        #region ======  API  ======

        /// <summary>
        /// FindDevice's result is treated as a handle: the helpers use it only when its value is
        /// positive, make one transfer with it and pass it to CloseHandle. CharSet.Unicode marshals
        /// the strings as UTF-16.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr FindDevice(string ven, string product, string ver);
        /// <summary>
        /// Every write in this class uses command id 0xCE and every read uses 0xEC. nLength is
        /// always the array's own length, so the size of the array the caller allocates sets the
        /// transfer size.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern Boolean SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, Int32 nLength, Int32 nStartAddr);
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern Boolean SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, Int32 nLength, Int32 nStartAddr);
        /// <summary>
        /// Releases the handle right after its single transfer, so no handle is held between calls.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);
        [System.Runtime.InteropServices.DllImport("msvcrt.dll")]
        static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);

        #endregion



        #region ======  Param  ======

        /// <summary>
        /// Placed right after the leading '*' in each '*'-prefixed command frame built here, so
        /// such a frame reads '*', this value, a comma, a three-digit code, comma-separated fields
        /// and a closing '#'.
        /// </summary>
        public string Password = "000000";
        /// <summary>
        /// Format for the clock in the title bar and for the device time shown in
        /// txtDeviceDateTime.
        /// </summary>
        public string TimeFormat = "yyyy/MM/dd HH:mm:ss";
        /// <summary>
        /// Factory mode lets txtID be edited and shows the auto-increment checkbox. It also sends
        /// the ID frame (002) on save, marks the title, and makes initialization send '#DO' in
        /// place of the 990,099 command.
        /// </summary>
        public bool IsFactory = true;

        /// <summary>
        /// Set by the GetDeviceInfo callback in btnRead_Click and btnSave_Click. Its DType picks
        /// the interval limits in GetConfig and the write address for the raw-command buttons, and
        /// it is passed to every new DeviceConfig.
        /// </summary>
        public UsbConfig.Model.Device _Device;
        /// <summary>
        /// Last configuration passed to ShowConfig. GetConfig edits this same object when it
        /// exists, so values the form does not edit (Hardware, Extend, IsOpenACK,
        /// IsOpenCalibration) carry over from the last read into the next save.
        /// </summary>
        public UsbConfig.Model.DeviceConfig _DeviceConfig;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, which is why its handler
        /// goes through the Dispatcher before touching Title.
        /// </summary>
        public System.Timers.Timer _Timer;
        /// <summary>
        /// Checked at the start of btnRead_Click, btnSave_Click and every Get method. A Get method
        /// returns false without starting work while it is set.
        /// </summary>
        public bool IsReading;     // 正在读取
        /// <summary>
        /// Checked by both button handlers and by every Set method. The save task clears it on its
        /// failure path or in the callback of the re-read that follows a full write.
        /// </summary>
        public bool IsSaving;      // 正在保存

        #endregion


        #region ======  Initail  ======
        /// <summary>
        /// Builds the window, starts the one-second title clock and fills the form with defaults,
        /// so the window is usable before any device has been read.
        /// </summary>
        public SettingTT18_4G_Factory()
        {
            InitializeComponent();

            IsReading = false;
            IsSaving = false;

            // 实例化Timer类，设置间隔时间为1000毫秒(1000ms=1s); 
            _Timer = new System.Timers.Timer(1000);
            // 到达时间的时候执行事件；
            _Timer.Elapsed += new System.Timers.ElapsedEventHandler((object sender, ElapsedEventArgs e) =>
            {
                // Invoke blocks the timer thread until the UI thread has rewritten the title. Each
                // tick shows the version from GetVersion and the local time in TimeFormat.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Factory mode adds the l_098 resource text in brackets after the tool name.
                    if (IsFactory)
                    {
                        this.Title = "TT18-4G 配置工具[" + UsbConfig.Properties.Resources.l_098 + "] v" + GetVersion() + "  " + DateTime.Now.ToString(TimeFormat);
                    }
                    else
                    {
                        this.Title = "TT18-4G 配置工具 v" + GetVersion() + "  " + DateTime.Now.ToString(TimeFormat);
                    }
                }));
            });
            _Timer.Start(); // 启动定时器  

            // TT18 is passed so the TT18-only sections are visible from the start. A later read
            // calls SetControls again with the detected type.
            SetControls(Model.DeviceType.TT18);
        }
        #endregion


        #region ======  Method  ======

        /// <summary>
        /// Resets every input to a fixed default, then shows only the sections that apply to
        /// deviceType, so it must run before ShowConfig fills in device values. Unknown returns at
        /// once and leaves the form as it was. Any exception is swallowed, which can leave the form
        /// half reset.
        /// </summary>
        public void SetControls(UsbConfig.Model.DeviceType deviceType)
        {
            try
            {
                if (deviceType == Model.DeviceType.Unknown)
                {
                    return;
                }

                // Only factory mode lets the ID be typed and offers the auto-increment checkbox
                // used after a successful save.
                if (IsFactory == false)
                {
                    txtID.IsEnabled = false;
                    ccbAutoAdd.Visibility = Visibility.Collapsed;
                }
                else
                {
                    txtID.IsEnabled = true;
                    ccbAutoAdd.Visibility = Visibility.Visible;
                }

                // A 15-character default that passes the ID pattern GetConfig checks.
                txtID.Text = "180000000000000";
                txtDeviceDateTime.Text = "";
                // The device time is display-only; ShowConfig fills it after a read.
                txtDeviceDateTime.IsEnabled = false;

                txtIP.Text = "gateway.example";
                txtPort.Text = "54929";

                txtInterval.Text = "30";

                // ProtocolType is the selected index, so the item order matters: index 0 is UDP
                // and 1 is TCP. ShowConfig selects the index read from the device.
                cbbTCPUDP.ItemsSource = new string[] { "UDP", "TCP" };
                cbbTCPUDP.SelectedIndex = 1;

                txtHttpURL.Text = "gateway.example";
                txtHttpPort.Text = "54929";

                txtMqttIP.Text = "";
                txtMqttPort.Text = "";
                txtMqttPublishTopic.Text = "";
                txtMqttSubscribeTopic.Text = "";
                txtMqttUserName.Text = "";
                txtMqttPassword.Text = "";

                // The TCP/UDP group is the default. ShowConfig switches to the HTTP or MQTT group
                // based on the hardware text, and GetConfig validates and collects only the
                // visible group.
                gTcp.Visibility = Visibility.Visible;
                gHttp.Visibility = Visibility.Hidden;
                gMqtt.Visibility = Visibility.Hidden;

                // APNType and APNAuthType are stored as indexes into these lists, so the lists
                // must keep this order to match values read from the device.
                cbbAPNType.ItemsSource = new string[] { "IP", "IPV6", "IPV4V6", "Non-IP" };
                cbbAPNType.SelectedIndex = 0;

                cbbAuthType.ItemsSource = new string[] { "NONE", "PAP", "CHAP" };
                cbbAuthType.SelectedIndex = 0;

                txtAPN.Text = "";
                txtAPNName.Text = "";
                txtAPNPassword.Text = "";

                // These two stay disabled until an APN name or password is entered, the same rule
                // the TextChanged handlers and ShowConfig apply.
                cbbAPNType.IsEnabled = false;
                cbbAuthType.IsEnabled = false;

                ccbDNS.IsChecked = false;
                txtDNS1.Text = "";
                txtDNS2.Text = "";

                // The DNS boxes are editable only while ccbDNS is checked; ccbDNS_Click and
                // ShowConfig keep them in step.
                txtDNS1.IsEnabled = false;
                txtDNS2.IsEnabled = false;

                // Offsets default to 0. Because GetConfig reuses _DeviceConfig, a zero offset is
                // saved with calibration off unless the last read reported it on.
                txtTempCalibration.Text = "0";
                txtRHCalibration.Text = "0";

                ccbFlight.IsChecked = false;

                // The year list runs from 2018 to 2030 inclusive, 13 items, so a year's index is
                // the year minus 2018, as the SelectedIndex lines below assume. Month and day
                // lists start at 1, hence the minus 1.
                SetComboBoxYear(cbbInflight_y, 2018, 2030);
                SetComboBoxMonth(cbbInflight_mm);
                SetComboBoxDay(cbbInflight_d);
                SetComboBox(cbbInflight_h, 0, 23);
                SetComboBox(cbbInflight_m, 0, 59);

                // Both pickers start at the current local time to the minute. They stay disabled
                // until flight mode is ticked.
                cbbInflight_y.SelectedIndex = System.DateTime.Now.Year - 2018;
                cbbInflight_mm.SelectedIndex = System.DateTime.Now.Month - 1;
                cbbInflight_d.SelectedIndex = System.DateTime.Now.Day - 1;
                cbbInflight_h.SelectedIndex = System.DateTime.Now.Hour;
                cbbInflight_m.SelectedIndex = System.DateTime.Now.Minute;

                layoutInflight.IsEnabled = false;

                SetComboBoxYear(cbbOutflight_y, 2018, 2030);
                SetComboBoxMonth(cbbOutflight_mm);
                SetComboBoxDay(cbbOutflight_d);
                SetComboBox(cbbOutflight_h, 0, 23);
                SetComboBox(cbbOutflight_m, 0, 59);

                cbbOutflight_y.SelectedIndex = System.DateTime.Now.Year - 2018;
                cbbOutflight_mm.SelectedIndex = System.DateTime.Now.Month - 1;
                cbbOutflight_d.SelectedIndex = System.DateTime.Now.Day - 1;
                cbbOutflight_h.SelectedIndex = System.DateTime.Now.Hour;
                cbbOutflight_m.SelectedIndex = System.DateTime.Now.Minute;

                layoutOutflight.IsEnabled = false;

                // The first radio button is the default, and GetConfig maps it to
                // IsOpenButtonShutdown = true.
                rbtnButtonShutdown1.IsChecked = true;

                // The device-specific sections are hidden first and reopened only for matching
                // types, so switching from a TT18 type to another type hides them.
                layoutAPN.Visibility = System.Windows.Visibility.Collapsed;
                layoutWorkingMode.Visibility = System.Windows.Visibility.Collapsed;
                layoutFlight.Visibility = System.Windows.Visibility.Collapsed;
                layoutShutdown.Visibility = System.Windows.Visibility.Collapsed;
                layoutRHCalibration.Visibility = System.Windows.Visibility.Collapsed;

                // Only TT18 and TT18_2G_S show the APN, working mode, flight, shutdown and
                // humidity calibration sections. ShowConfig and GetConfig test these layouts'
                // Visibility to decide which fields they touch.
                if (deviceType == Model.DeviceType.TT18 || deviceType == Model.DeviceType.TT18_2G_S)
                {
                    layoutAPN.Visibility = System.Windows.Visibility.Visible;
                    layoutWorkingMode.Visibility = System.Windows.Visibility.Visible;
                    layoutFlight.Visibility = System.Windows.Visibility.Visible;
                    layoutShutdown.Visibility = System.Windows.Visibility.Visible;

                    // The allowed range is formatted into resource l_055: '1 ~ 60' by default and
                    // '1 ~ 15' for TT18_2G_S.
                    labInterval.Content = string.Format(Properties.Resources.l_055, "1 ~ 60");
                    if (deviceType == Model.DeviceType.TT18_2G_S)
                    {
                        labInterval.Content = string.Format(Properties.Resources.l_055, "1 ~ 15");
                    }

                    // WorkingMode is the selected index, 0 for 'Turn off' and 1 for 'Turn on'.
                    // cbbWorkingMode_SelectionChanged compares the 'Turn off' text, so renaming
                    // that item affects the handler too.
                    cbbWorkingMode.ItemsSource = new string[] { "Turn off", "Turn on" };
                    cbbWorkingMode.SelectedIndex = 0;

                    layoutRHCalibration.Visibility = System.Windows.Visibility.Visible;
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Copies a configuration read from the device into the form and keeps it in _DeviceConfig
        /// for the next GetConfig. It relies on SetControls having run for the same device type,
        /// because it fills the APN, flight and shutdown fields only when SetControls made their
        /// sections visible. Any exception is swallowed and stops the copy part-way.
        /// </summary>
        public void ShowConfig(Model.DeviceConfig config)
        {
            try
            {
                // Saving is allowed again once a configuration has been displayed.
                btnSave.IsEnabled = true;

                labHardware.Content = config.Hardware;
                // The CCID and IMEI rows appear only when a non-blank value arrived; GetDeviceInfo
                // reads these two only for the TT18 types.
                if (!string.IsNullOrWhiteSpace(config.CCID))
                {
                    layoutCCID.Visibility = Visibility.Visible;
                    labCCID.Content = config.CCID;
                }
                else
                {
                    layoutCCID.Visibility = Visibility.Collapsed;
                }
                if (!string.IsNullOrWhiteSpace(config.IMEI))
                {
                    layoutIMEI.Visibility = Visibility.Visible;
                    labIMEI.Content = config.IMEI;
                }
                else
                {
                    layoutIMEI.Visibility = Visibility.Collapsed;
                }
                
                txtID.Text = config.ID;
                // DateTimeUtil turns the stored timestamp back into a DateTime before it is
                // formatted with TimeFormat.
                txtDeviceDateTime.Text = DateTimeUtil.GetDateTime(config.DeviceDateTime).ToString(TimeFormat);
                txtInterval.Text = config.Interval.ToString();

                gTcp.Visibility = Visibility.Hidden;
                gHttp.Visibility = Visibility.Hidden;
                gMqtt.Visibility = Visibility.Hidden;

                // The hardware text picks the server group. 'HTTP' is tested before 'MQTT', both
                // case-insensitively, and any other text uses the TCP/UDP group with its protocol
                // index. The read and write paths test the text in the same order.
                if (config.Hardware.ToUpper().Contains("HTTP"))
                {
                    gHttp.Visibility = Visibility.Visible;
                    txtHttpURL.Text = config.HttpUrl;
                    txtHttpPort.Text = config.Port.ToString();
                }
                else if (config.Hardware.ToUpper().Contains("MQTT"))
                {
                    gMqtt.Visibility = Visibility.Visible;
                    txtMqttIP.Text = config.IP;
                    txtMqttPort.Text = config.Port.ToString();
                    txtMqttPublishTopic.Text = config.MqttPublishTopic;
                    txtMqttSubscribeTopic.Text = config.MqttSubscribeTopic;
                    txtMqttUserName.Text = config.MqttUserName;
                    txtMqttPassword.Text = config.MqttPassword;
                }
                else
                {
                    gTcp.Visibility = Visibility.Visible;
                    txtIP.Text = config.IP;
                    txtPort.Text = config.Port.ToString();
                    cbbTCPUDP.SelectedIndex = config.ProtocolType;
                }

                // APN values are filled only for device types whose APN section SetControls made
                // visible.
                if (layoutAPN.Visibility == Visibility.Visible)
                {
                    cbbAPNType.SelectedIndex = config.APNType;
                    cbbAuthType.SelectedIndex = config.APNAuthType;
                    txtAPN.Text = config.APN;
                    txtAPNName.Text = config.APNName;
                    txtAPNPassword.Text = config.APNPassword;
                    // The type and auth lists are editable only when a name or password is set. If
                    // APNName or APNPassword is null, Trim throws, and the empty catch ends
                    // ShowConfig before _DeviceConfig is assigned.
                    if (!string.IsNullOrEmpty(config.APNName.Trim()) || !string.IsNullOrEmpty(config.APNPassword.Trim()))
                    {
                        cbbAPNType.IsEnabled = true;
                        cbbAuthType.IsEnabled = true;
                    }
                    else
                    {
                        cbbAPNType.IsEnabled = false;
                        cbbAuthType.IsEnabled = false;
                    }
                }

                // The DNS texts are always copied, but the boxes are editable only when the device
                // has DNS enabled.
                ccbDNS.IsChecked = config.IsEnableDns;
                txtDNS1.Text = config.DNS1;
                txtDNS2.Text = config.DNS2;
                if (config.IsEnableDns)
                {
                    txtDNS1.IsEnabled = true;
                    txtDNS2.IsEnabled = true;
                }
                else
                {
                    txtDNS1.IsEnabled = false;
                    txtDNS2.IsEnabled = false;
                }

                // The offsets are shown with the current culture's number format, which is also
                // the culture GetConfig uses to parse them back.
                txtTempCalibration.Text = config.TemperatureCalibration.ToString();
                txtRHCalibration.Text = config.HumidityCalibration.ToString();

                // Flight values are applied only when the flight section is visible. With flight
                // off the pickers keep their SetControls values but are disabled.
                if (layoutFlight.Visibility == Visibility.Visible)
                {
                    ccbFlight.IsChecked = config.IsEnableFlight;
                    if (config.IsEnableFlight)
                    {
                        layoutInflight.IsEnabled = true;
                        layoutOutflight.IsEnabled = true;

                        // InFlight and OutFlight are minute counts: takeoff is now plus InFlight,
                        // and landing is now plus InFlight plus OutFlight. With 90 and 180,
                        // takeoff shows 90 minutes and landing 270 minutes after the moment of
                        // display. An InFlight of 0 leaves the takeoff picker at the current time
                        // SetControls set.
                        if (config.InFlight > 0)
                        {
                            DateTime date = DateTime.Now.AddMinutes(config.InFlight);

                            cbbInflight_y.SelectedIndex = date.Year - 2018;
                            cbbInflight_mm.SelectedIndex = date.Month - 1;
                            cbbInflight_d.SelectedIndex = date.Day - 1;
                            cbbInflight_h.SelectedIndex = date.Hour;
                            cbbInflight_m.SelectedIndex = date.Minute;
                        }
                        // An OutFlight of zero still sets the landing picker, to now plus
                        // InFlight.
                        if (config.OutFlight >= 0)
                        {
                            DateTime date = DateTime.Now.AddMinutes(config.InFlight + config.OutFlight);

                            cbbOutflight_y.SelectedIndex = date.Year - 2018;
                            cbbOutflight_mm.SelectedIndex = date.Month - 1;
                            cbbOutflight_d.SelectedIndex = date.Day - 1;
                            cbbOutflight_h.SelectedIndex = date.Hour;
                            cbbOutflight_m.SelectedIndex = date.Minute;
                        }
                    }
                    else
                    {
                        layoutInflight.IsEnabled = false;
                        layoutOutflight.IsEnabled = false;
                    }
                }

                cbbWorkingMode.SelectedIndex = config.WorkingMode;

                if (layoutShutdown.Visibility == Visibility.Visible)
                {
                    // The first radio button stands for button shutdown enabled and the second for
                    // disabled; GetConfig reads the first one back.
                    if (config.IsOpenButtonShutdown)
                    {
                        rbtnButtonShutdown1.IsChecked = true;
                    }
                    else
                    {
                        rbtnButtonShutdown2.IsChecked = true;
                    }
                }

                // Assigned last, so an exception above leaves the previous configuration in
                // _DeviceConfig.
                _DeviceConfig = config;
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Validates the form and returns a DeviceConfig holding the form values, or shows a
        /// warning and returns null. Checks run in order and stop at the first failure, and only
        /// visible groups are checked and collected. When a configuration has been shown, the
        /// returned object is _DeviceConfig itself, updated in place.
        /// </summary>
        public Model.DeviceConfig GetConfig()
        {
            try
            {
                #region === 校验数据 ===
                // The ID must be exactly 15 letters or digits after trimming. 14 or 16 characters,
                // or a space or dash inside, is rejected.
                if (!Regex.IsMatch(txtID.Text.Trim(), @"^[0-9A-Za-z]{15}$"))
                {
                    MessageBox.Show(string.Format(@"ID is error"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }
                if (layoutAPN.Visibility == Visibility.Visible)
                {
                    // Lengths of 28 or more are refused, so the APN, name and password each hold
                    // at most 27 characters after trimming.
                    if (txtAPN.Text.Trim().Length >= 28)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_061 + " {0}", 28), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                    if (txtAPNName.Text.Trim().Length >= 28)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_062 + " {0}", 28), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                    if (txtAPNPassword.Text.Trim().Length >= 28)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_063 + " {0}", 28), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }
                // The TCP checks cover the address length and the port; the protocol index needs
                // no check because it comes from a fixed list.
                if (gTcp.Visibility == Visibility.Visible)
                {
                    // Up to 38 characters are accepted for the server address.
                    if (txtIP.Text.Trim().Length >= 39)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_073 + " {0}", 39), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                    // The pattern admits up to six digits, and the range check then limits the
                    // value to 0-65535, so '70000' passes the pattern but is rejected. An empty
                    // port also matches the pattern; Convert.ToInt32 then throws, and the outer
                    // catch shows the exception message in place of l_074.
                    if (!Regex.IsMatch(txtPort.Text.Trim(), @"^\d{0,6}$") || Convert.ToInt32(txtPort.Text.Trim()) < 0 || Convert.ToInt32(txtPort.Text.Trim()) > 65535)
                    {
                        MessageBox.Show(Properties.Resources.l_074 + "[0-" + 65535 + "]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }
                if (gHttp.Visibility == Visibility.Visible)
                {
                    // HTTP checks only the port, with the same rule as the TCP port.
                    if (!Regex.IsMatch(txtHttpPort.Text.Trim(), @"^\d{0,6}$") || Convert.ToInt32(txtHttpPort.Text.Trim()) < 0 || Convert.ToInt32(txtHttpPort.Text.Trim()) > 65535)
                    {
                        MessageBox.Show(Properties.Resources.l_074 + "[0-" + 65535 + "]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }
                // MQTT uses the same address-length and port limits as TCP. Topics, user name and
                // password are not checked.
                if (gMqtt.Visibility == Visibility.Visible)
                {
                    if (txtMqttIP.Text.Trim().Length >= 39)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_073 + " {0}", 39), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                    if (!Regex.IsMatch(txtMqttPort.Text.Trim(), @"^\d{0,6}$") || Convert.ToInt32(txtMqttPort.Text.Trim()) < 0 || Convert.ToInt32(txtMqttPort.Text.Trim()) > 65535)
                    {
                        MessageBox.Show(Properties.Resources.l_074 + "[0-" + 65535 + "]", Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }

                // DNS entries are checked only while DNS is enabled. An empty entry is allowed; a
                // non-empty one must be four dot-separated numbers, each 0-255, so a part of 256
                // or a host name fails.
                if (ccbDNS.IsChecked == true)
                {
                    if (!string.IsNullOrEmpty(txtDNS1.Text.Trim()) &&
                        !(Regex.IsMatch(txtDNS1.Text.Trim(), @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$")))
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_075), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                    if (!string.IsNullOrEmpty(txtDNS2.Text.Trim()) &&
                        !(Regex.IsMatch(txtDNS2.Text.Trim(), @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$")))
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_076), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }

                try
                {
                    // A leading '+' is removed before parsing. The offsets may differ from zero by
                    // at most 5 for temperature and 10 for humidity. Text that does not parse
                    // shows l_078.
                    double temp = Convert.ToDouble(txtTempCalibration.Text.Trim().Replace("+", ""));
                    double rh = Convert.ToDouble(txtRHCalibration.Text.Trim().Replace("+", ""));
                    if (Math.Abs(temp) > 5 || Math.Abs(rh) > 10)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_077), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format(Properties.Resources.l_078), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }
                try
                {
                    // Interval limits depend on the detected type: TT18 5-1440, TT18_2G_S 1-15,
                    // the WF501/WF502 family 1-1440; other types get no range check. A non-numeric
                    // interval throws, the inner catch rethrows it, and the outer catch shows its
                    // message.
                    int interval = Convert.ToInt32(txtInterval.Text.Trim());
                    if (_Device.DType == Model.DeviceType.TT18)
                    {
                        if (interval < 5 || interval > 1440)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_079), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }
                    if (_Device.DType == Model.DeviceType.TT18_2G_S)
                    {
                        if (interval < 1 || interval > 15)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_099,"1-15"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }
                    if (_Device.DType == Model.DeviceType.WF501 || _Device.DType == Model.DeviceType.WF501B ||
                    _Device.DType == Model.DeviceType.WF502 || _Device.DType == Model.DeviceType.WF502B)
                    {
                        if (interval < 1 || interval > 1440)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_080), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }

                double inflightTM = 0;
                double outflightTM = 0;
                // Flight times are checked only when flight mode is ticked; otherwise both minute
                // counts stay 0 and are saved as 0.
                if (ccbFlight.IsChecked == true)
                {
                    try
                    {
                        // The picker texts are joined as 'yyyy/MM/dd HH:mm:00' and parsed with the
                        // current culture. A day the month does not have, such as 31 in a 30-day
                        // month, fails to parse and shows l_084.
                        DateTime inflight = Convert.ToDateTime(cbbInflight_y.Text.Trim() + @"/" + cbbInflight_mm.Text.Trim() + @"/" + cbbInflight_d.Text.Trim() + @" " + cbbInflight_h.Text.Trim() + @":" + cbbInflight_m.Text.Trim() + @":00");
                        DateTime outflight = Convert.ToDateTime(cbbOutflight_y.Text.Trim() + @"/" + cbbOutflight_mm.Text.Trim() + @"/" + cbbOutflight_d.Text.Trim() + @" " + cbbOutflight_h.Text.Trim() + @":" + cbbOutflight_m.Text.Trim() + @":00");

                        // Takeoff is minutes from now and landing minutes from takeoff, as
                        // ShowConfig reads them back. Both must be between 0 and 65535 minutes,
                        // which is about 45 days, and takeoff must not be after landing.
                        inflightTM = Convert.ToDouble((inflight - DateTime.Now).TotalMinutes);
                        // Takeoff picked 2 hours ahead with landing 3 hours after it gives
                        // inflightTM near 120 and outflightTM 180. inflightTM is fractional,
                        // because DateTime.Now carries seconds while the picked time ends in :00.
                        outflightTM = Convert.ToDouble((outflight - inflight).TotalMinutes);

                        // A takeoff already past, or a landing before takeoff, makes one count
                        // negative and is refused here with l_081.
                        if (inflightTM < 0 || outflightTM < 0)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_081), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                        if (inflight > outflight)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_082), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                        if (inflightTM > 65535 || outflightTM > 65535)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_083), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_084), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }
                #endregion


                // Reusing the last displayed configuration keeps device-reported values that the
                // form does not edit. Without a prior read, a fresh DeviceConfig is built from
                // _Device.
                Model.DeviceConfig deviceConfig = _DeviceConfig;
                if (deviceConfig == null)
                {
                    deviceConfig = new Model.DeviceConfig(_Device);
                }

                deviceConfig.ID = txtID.Text.Trim();
                // This stores the local time through DateTimeUtil; the Set methods send their own
                // UTC clock frame and do not read this field.
                deviceConfig.DeviceDateTime = DateTimeUtil.GetTimestamp(System.DateTime.Now);
                deviceConfig.Interval = Convert.ToInt32(txtInterval.Text.ToString());

                // Only the visible server group is copied. TCP and MQTT share IP and Port, while
                // HTTP writes HttpUrl and Port.
                if (gTcp.Visibility == Visibility.Visible)
                {
                    deviceConfig.IP = txtIP.Text.Trim();
                    deviceConfig.Port = Convert.ToInt32(txtPort.Text.Trim());
                }
                if (gHttp.Visibility == Visibility.Visible)
                {
                    deviceConfig.HttpUrl = txtHttpURL.Text.Trim();
                    deviceConfig.Port = Convert.ToInt32(txtHttpPort.Text.Trim());
                }

                if (gMqtt.Visibility == Visibility.Visible)
                {
                    deviceConfig.IP = txtMqttIP.Text.Trim();
                    deviceConfig.Port = Convert.ToInt32(txtMqttPort.Text.Trim());
                    deviceConfig.MqttPublishTopic = txtMqttPublishTopic.Text.Trim();
                    deviceConfig.MqttSubscribeTopic = txtMqttSubscribeTopic.Text.Trim();
                    deviceConfig.MqttUserName = txtMqttUserName.Text.Trim();
                    deviceConfig.MqttPassword = txtMqttPassword.Text.Trim();
                }

                // These are copied for every type even when their sections are hidden, so hidden
                // controls pass on the defaults SetControls gave them.
                deviceConfig.ProtocolType = cbbTCPUDP.SelectedIndex;
                deviceConfig.APNType = cbbAPNType.SelectedIndex;
                deviceConfig.APNAuthType = cbbAuthType.SelectedIndex;
                deviceConfig.APN = txtAPN.Text.Trim();
                deviceConfig.APNName = txtAPNName.Text.Trim();
                deviceConfig.APNPassword = txtAPNPassword.Text.Trim();
                deviceConfig.IsEnableDns = ccbDNS.IsChecked == true ? true : false;
                deviceConfig.DNS1 = txtDNS1.Text.Trim();
                deviceConfig.DNS2 = txtDNS2.Text.Trim();
                // The calibration texts are parsed again here with the current culture; the range
                // check above already passed for them.
                deviceConfig.TemperatureCalibration = Convert.ToDouble(txtTempCalibration.Text.Trim());
                deviceConfig.HumidityCalibration = Convert.ToDouble(txtRHCalibration.Text.Trim());
                deviceConfig.IsEnableFlight = ccbFlight.IsChecked == true ? true : false;
                // Convert.ToInt32 rounds the fractional minute counts to the nearest whole minute,
                // with halves going to the even number, so 119.6 becomes 120.
                deviceConfig.InFlight = Convert.ToInt32(inflightTM);
                deviceConfig.OutFlight = Convert.ToInt32(outflightTM);
                deviceConfig.WorkingMode = cbbWorkingMode.SelectedIndex;
                // The first radio button means shutdown by button is on.
                deviceConfig.IsOpenButtonShutdown = rbtnButtonShutdown1.IsChecked == true ? true : false;

                return deviceConfig;
            }
            catch (Exception ex)
            {
                // Any exception the checks above did not handle, such as a port or interval that
                // fails to parse, is shown as its raw message, and null is returned below.
                MessageBox.Show(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Opens the device by the vendor and product constants, asks SendHReadData to fill
        /// bytes.Length bytes at addr under command cmd, and closes the handle. Returns false when
        /// no positive handle comes back or the call throws; otherwise it returns the native
        /// result. The buffer contents matter only when that result is true.
        /// </summary>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr hPtr = FindDevice(vendor, product, null);
                // Only a positive handle value is used. Zero or a negative value falls through to
                // false, with nothing to close.
                if (hPtr.ToInt32() > 0)
                {
                    bool rz = SendHReadData(hPtr, cmd, bytes, bytes.Length, addr);
                    // Closed before returning, so every read looks the device up again.
                    CloseHandle(hPtr);
                    return rz;
                }
            }
            catch (Exception ex)
            {

            }
            return false;
        }

        /// <summary>
        /// Same as the other read overload, but for a device named by the given vendor and product
        /// strings.
        /// </summary>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr hPtr = FindDevice(deviceVendor, deviceProduct, null);
                if (hPtr.ToInt32() > 0)
                {
                    bool rz = SendHReadData(hPtr, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hPtr);
                    return rz;
                }
            }
            catch (Exception ex)
            {

            }
            return false;
        }

        /// <summary>
        /// Write counterpart of TM_ReadDeviceData. It sends the whole array to addr under command
        /// cmd on a freshly opened handle and returns the native result, or false when no handle is
        /// found or the call throws.
        /// </summary>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr hPtr = FindDevice(vendor, product, null);
                if (hPtr.ToInt32() > 0)
                {
                    bool rz = SendHWriteData(hPtr, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hPtr);
                    return rz;
                }
            }
            catch (Exception ex)
            {

            }
            return false;
        }

        /// <summary>
        /// Write overload for an explicitly named vendor and product.
        /// </summary>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr hPtr = FindDevice(deviceVendor, deviceProduct, null);
                if (hPtr.ToInt32() > 0)
                {
                    bool rz = SendHWriteData(hPtr, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hPtr);
                    return rz;
                }
            }
            catch (Exception ex)
            {

            }
            return false;
        }
        
        /// <summary>
        /// Extracts the fields of a reply framed as '*CMD,...#': the text between the first '*CMD,'
        /// and the first '#' is split on commas. For '*CMD,A,30#' followed by zero padding it
        /// returns ['A', '30'], so callers read values from index 1 on. Returns null when a marker
        /// is missing, when the first '#' comes before '*CMD,', or when an exception occurs.
        /// </summary>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                int start = cmd.IndexOf("*CMD,");
                int end = cmd.IndexOf("#");
                // IndexOf finds only the first '#', so a '#' anywhere before '*CMD,' makes the
                // frame count as bad.
                if (start == -1 || end == -1 || start > end)
                {
                    return null;
                }
                // Empty fields keep their place: '*CMD,A,,B#' gives ['A', '', 'B'], so field
                // positions stay fixed for the exact-count checks callers make.
                return cmd.Substring(start, end - start).Substring("*CMD,".Length).Split(',');
            }
            catch (Exception ex)
            {

            }
            return null;
        }


        /// <summary>
        /// Identifies the attached logger on a background task and passes a Device, or null, to
        /// onDeviceInfo on the UI thread. Returns false without starting when IsReading is set, and
        /// true once the task is started. The final ID read runs only for a type other than
        /// Unknown, and only its success produces a Device; every other outcome reports null.
        /// </summary>
        public bool GetDeviceInfo(Action<Model.Device> onDeviceInfo)
        {
            if (IsReading)
            {
                return false;
            }
            IsReading = true;

            new Task(new Action(() =>
            {
                try
                {
                    // A fresh Device is used for each identification; fields the reads below do
                    // not fill keep the Device defaults.
                    Model.Device device = new Model.Device();

                    byte[] bytes = null;
                    bool rz = false;


                    bytes = new byte[64];
                    // The first read's success alone marks the device as TT18. The second field of
                    // its 64-byte reply is the hardware text, and its uppercase part before the
                    // first underscore can refine the type: 'WF502_' plus any suffix sets DType to
                    // WF502.
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")), ref bytes);
                    if (rz)
                    {
                        device.DType = Model.DeviceType.TT18;

                        string[] items0 = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        if (items0 != null && items0.Length > 1)
                        {
                            device.Hardware = items0[1];
                            // The comparisons are independent, and at most one matches because the
                            // prefixes differ as whole strings. TT18E maps to TT18_2G_S, and any
                            // other prefix keeps TT18.
                            string[] items = items0[1].ToUpper().Split('_');
                            if (items.Length >= 1)
                            {
                                if (items[0] == "WF501".ToUpper())
                                {
                                    device.DType = Model.DeviceType.WF501;
                                }
                                if (items[0] == "WF501B".ToUpper())
                                {
                                    device.DType = Model.DeviceType.WF501B;
                                }
                                if (items[0] == "WF502".ToUpper())
                                {
                                    device.DType = Model.DeviceType.WF502;
                                }
                                if (items[0] == "WF502B".ToUpper())
                                {
                                    device.DType = Model.DeviceType.WF502B;
                                }
                                if (items[0] == "TT18E".ToUpper())
                                {
                                    device.DType = Model.DeviceType.TT18_2G_S;
                                }
                            }
                        }
                    }

                    // CCID and IMEI reads are tried only for the two TT18 types; a failed read
                    // just leaves that field unset.
                    if (device.DType == Model.DeviceType.TT18_2G_S || device.DType == Model.DeviceType.TT18)
                    {
                        bytes = new byte[64];
                        rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000031")), ref bytes);
                        if (rz)
                        {
                            string[] items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                            if (items != null && items.Length > 1)
                            {
                                device.CCID = items[1];
                            }
                        }
                    }
                    if (device.DType == Model.DeviceType.TT18_2G_S || device.DType == Model.DeviceType.TT18)
                    {
                        bytes = new byte[64];
                        rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000030")), ref bytes);
                        if (rz)
                        {
                            string[] items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                            if (items != null && items.Length > 1)
                            {
                                device.IMEI = items[1];
                            }
                        }
                    }

                    rz = false;
                    // The ID is read into a 25-byte buffer and taken from the reply's second
                    // field.
                    bytes = new byte[25];
                    if (device.DType != Model.DeviceType.Unknown)
                    {
                        rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000002")), ref bytes);
                    }
                    // Success depends on the read call alone: a reply with no valid frame still
                    // reports the device, just without an ID.
                    if (rz)
                    {
                        string[] items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        if (items != null && items.Length > 1)
                        {
                            device.ID = items[1];
                        }

                        // IsReading is cleared before the callback is posted, so the callback can
                        // start the next read, as btnRead_Click does with GetDeviceConfig.
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onDeviceInfo?.Invoke(device);
                        }));
                        return;
                    }
                }
                catch (Exception ex)
                {

                }

                // The failure and exception paths both end here and report null on the UI thread.
                IsReading = false;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    onDeviceInfo?.Invoke(null);
                }));
            })).Start();

            return true;
        }

        /// <summary>
        /// Reads the full configuration of the identified device. Returns false without starting
        /// when _Device is null or Unknown, and otherwise returns GetDeviceConfig_TT18D's result.
        /// </summary>
        public bool GetDeviceConfig(Action<Model.DeviceConfig> onGetDeviceConfig)
        {
            if (_Device == null || _Device.DType == Model.DeviceType.Unknown)
            {
                return false;
            }

            return GetDeviceConfig_TT18D(onGetDeviceConfig);
        }

        /// <summary>
        /// Writes config to the identified device behind the same guard, through
        /// SetDeviceConfig_TT18D.
        /// </summary>
        public bool SetDeviceConfig(Model.DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            if (_Device == null || _Device.DType == Model.DeviceType.Unknown)
            {
                return false;
            }

            return SetDeviceConfig_TT18D(config, onSetDeviceConfig);
        }


        /// <summary>
        /// Reads settings one command at a time on a background task and passes a clone of the
        /// filled DeviceConfig, or null, to onGetDeviceConfig on the UI thread. Each read uses
        /// command 0xEC at an address built from a hex text. A failed read jumps to END and reports
        /// null. A reply with an unexpected field count just leaves that setting at its
        /// DeviceConfig default. The server and MQTT topic reads are allowed to fail.
        /// </summary>
        public bool GetDeviceConfig_TT18D(Action<Model.DeviceConfig> onGetDeviceConfig)
        {
            if (IsReading)
            {
                return false;
            }
            IsReading = true;

            new Task(new Action(() =>
            {
                try
                {
                    // Built from _Device; the Hardware value tested below is read from this
                    // object.
                    Model.DeviceConfig deviceConfig = new Model.DeviceConfig(_Device);

                    byte[] bytes = null;
                    bool rz = false;
                    string[] items = null;

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    // The whole buffer is decoded as ASCII, trailing zero bytes included.
                    // GetCmdPackage stops at the first '#', so the padding is ignored.
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 2)
                    {
                        deviceConfig.WorkingMode = Convert.ToInt32(items[1]);
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Seven fields: a leading one, then year, month, day, hour, minute and second.
                    // Each goes through Convert.ToInt32 to drop leading zeros, is joined as 'y/M/d
                    // H:m:s', parsed with the current culture and stored as a UTC timestamp.
                    if (items != null && items.Length == 7)
                    {
                        deviceConfig.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime(Convert.ToInt32(items[1]).ToString() + @"/" + Convert.ToInt32(items[2]).ToString() + @"/" + Convert.ToInt32(items[3]).ToString() + @" " + Convert.ToInt32(items[4]).ToString() + @":" + Convert.ToInt32(items[5]).ToString() + @":" + Convert.ToInt32(items[6]).ToString()));
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Eight fields, where field 2 is the ACK flag and field 3 the button-shutdown
                    // flag ('1' means on). Fields 1-7 are concatenated into Extend so the save can
                    // rebuild the same state; with one-character fields Extend has 7 characters,
                    // such as '1010000'.
                    if (items != null && items.Length == 8)
                    {
                        deviceConfig.IsOpenACK = items[2] == "1" ? true : false;
                        deviceConfig.IsOpenButtonShutdown = items[3] == "1" ? true : false;
                        deviceConfig.Extend = items[1] + items[2] + items[3] + items[4] + items[5] + items[6] + items[7];
                    }

                    bytes = new byte[64];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Four fields: APN type index, auth type index and the APN text, the same
                    // order the save writes with code 012.
                    if (items != null && items.Length == 4)
                    {
                        deviceConfig.APNType = Convert.ToInt32(items[1]);
                        deviceConfig.APNAuthType = Convert.ToInt32(items[2]);
                        deviceConfig.APN = items[3];
                    }

                    bytes = new byte[64];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Three fields: APN user name and password. A comma inside either adds a field
                    // and fails this count check.
                    if (items != null && items.Length == 3)
                    {
                        deviceConfig.APNName = items[1];
                        deviceConfig.APNPassword = items[2];
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // DNS flag ('1' means enabled) and the two server texts, the order the save
                    // writes with code 014.
                    if (items != null && items.Length == 4)
                    {
                        deviceConfig.IsEnableDns = items[1] == "1" ? true : false;
                        deviceConfig.DNS1 = items[2];
                        deviceConfig.DNS2 = items[3];
                    }

                    // The server fields are blanked first because a failed or short server reply
                    // does not abort the read, so the form shows empty values rather than
                    // defaults.
                    deviceConfig.IP = "";
                    deviceConfig.Port = 0;
                    deviceConfig.MqttUserName = "";
                    deviceConfig.MqttPassword = "";
                    deviceConfig.MqttPublishTopic = "";
                    deviceConfig.MqttSubscribeTopic = "";
                    bytes = new byte[100];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref bytes);
                    if (rz)
                    {
                        items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        if (items != null)
                        {
                            // Field 1 is skipped, and fields 2 and 3 are host and port; MQTT adds
                            // user name and password in fields 4 and 5. A non-numeric port throws,
                            // and the outer catch reports null.
                            if (deviceConfig.Hardware.ToUpper().Contains("HTTP"))
                            {
                                if (items.Length >= 4)
                                {
                                    deviceConfig.HttpUrl = items[2];
                                    deviceConfig.Port = Convert.ToInt32(items[3]);
                                }
                            }
                            else if (deviceConfig.Hardware.ToUpper().Contains("MQTT"))
                            {
                                if (items.Length >= 6)
                                {
                                    deviceConfig.IP = items[2];
                                    deviceConfig.Port = Convert.ToInt32(items[3]);
                                    deviceConfig.MqttUserName = items[4];
                                    deviceConfig.MqttPassword = items[5];
                                }
                            }
                            else
                            {
                                if (items.Length >= 4)
                                {
                                    deviceConfig.IP = items[2];
                                    deviceConfig.Port = Convert.ToInt32(items[3]);
                                }
                            }

                        }
                    }

                    // Topics are read only for MQTT hardware; a failed read leaves them blank.
                    if (deviceConfig.Hardware.ToUpper().Contains("MQTT"))
                    {
                        bytes = new byte[64];
                        rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000016")), ref bytes);
                        if (rz)
                        {
                            items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                            if (items != null && items.Length >= 3)
                            {
                                deviceConfig.MqttPublishTopic = items[1];
                                deviceConfig.MqttSubscribeTopic = items[2];
                            }
                        }
                    }

                    // Interval reply: one number in field 1, the value the save writes with code
                    // 018.
                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 2)
                    {
                        deviceConfig.Interval = Convert.ToInt32(items[1]);
                    }

                    // The protocol index read here is the one GetConfig takes from cbbTCPUDP: 0
                    // for UDP, 1 for TCP.
                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 2)
                    {
                        deviceConfig.ProtocolType = Convert.ToInt32(items[1]);
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Calibration reply: an on/off flag, then signed temperature and humidity
                    // offsets. A parse error is logged with the raw reply, and the read continues
                    // with the default offsets.
                    if (items != null && items.Length == 4)
                    {
                        try
                        {
                            // Sets the worker thread's culture to en-US, which affects later
                            // conversions on this thread that pass no culture, such as the
                            // Convert.ToInt32 calls for the flight reply. The offsets themselves
                            // are parsed with the invariant culture.
                            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                            deviceConfig.IsOpenCalibration = items[1].Trim() == "1" ? true : false;
                            string temperature = items[2].Trim();
                            // Substring(1, Length - 2) drops the first character, taken as the
                            // sign, and also the last character, so only the characters between
                            // them are parsed; a leading '-' negates the value. An item shorter
                            // than two characters throws and lands in the catch below.
                            if (temperature.Substring(0, 1) == "-")
                            {
                                deviceConfig.TemperatureCalibration = Convert.ToDouble(temperature.Substring(1, temperature.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                deviceConfig.TemperatureCalibration = Convert.ToDouble(temperature.Substring(1, temperature.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            string humidity = items[3].Trim();
                            if (humidity.Substring(0, 1) == "-")
                            {
                                deviceConfig.HumidityCalibration = Convert.ToDouble(humidity.Substring(1, humidity.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                deviceConfig.HumidityCalibration = Convert.ToDouble(humidity.Substring(1, humidity.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }

                    // The flight read is required: if it fails, the whole configuration is
                    // reported as null.
                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Flight reply: the flag, then the InFlight and OutFlight minute counts, the
                    // order the save writes with code 060. A bad number is logged and the defaults
                    // stay.
                    if (items != null && items.Length == 4)
                    {
                        try
                        {
                            deviceConfig.IsEnableFlight = items[1] == "1" ? true : false;
                            deviceConfig.InFlight = Convert.ToInt32(items[2]);
                            deviceConfig.OutFlight = Convert.ToInt32(items[3]);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }

                
                    IsReading = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The caller receives the object Clone returns, not deviceConfig itself;
                        // ShowConfig keeps that object as _DeviceConfig.
                        onGetDeviceConfig?.Invoke((Model.DeviceConfig)deviceConfig.Clone());
                    }));
                    return;
                }
                catch (Exception ex)
                {
                    // Exceptions are logged with the method name and then fall through to END,
                    // which reports null.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT18D => " + ex.Message);
                }

            END:
                IsReading = false;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    onGetDeviceConfig?.Invoke(null);
                }));
            })).Start();


            IsReading = false;

            return true;
        }

        /// <summary>
        /// Writes config as a series of ASCII frames '*password,code,fields#' to address
        /// 0x30000000, then reads the configuration back before reporting. Frames go out in a fixed
        /// order, and the first failed write jumps to END. Frames already written stay applied on
        /// the device, and onSetDeviceConfig receives false. Returns false without starting when
        /// IsSaving is set.
        /// </summary>
        public bool SetDeviceConfig_TT18D(Model.DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            if (IsSaving)
            {
                return false;
            }
            IsSaving = true;

            new Task(new Action(() =>
            {
                try
                {
                    byte[] bytes = null;
                    bool rz = false;
                    // The ID frame (002) is sent only in factory mode; otherwise the device keeps
                    // its ID.
                    if (IsFactory)
                    {
                        bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "002" + "," + config.ID + "#");
                        rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                        if (!rz)
                        {
                            goto END;
                        }
                    }

                    // Working mode is sent as the cbbWorkingMode index: 0 for off, 1 for on.
                    bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "005" + "," + config.WorkingMode + "#");
                    rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // The device clock is set from the PC's UTC time as six two-digit fields:
                    // year, month, day, hour, minute and second.
                    DateTime now = DateTime.UtcNow;
                    bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "006" + "," + now.ToString("yy") + "," + now.ToString("MM") + "," + now.ToString("dd") + "," + now.ToString("HH") + "," + now.ToString("mm") + "," + now.ToString("ss") + "#");
                    rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // The state frame (008) is rebuilt from Extend as read: its first character,
                    // the ACK flag, the button-shutdown flag, then characters 3-6. With Extend
                    // '1010000', ACK on and shutdown off, '1100000' is sent. Without Extend the
                    // frame is skipped, and an Extend shorter than seven characters throws and
                    // fails the save.
                    if (!string.IsNullOrEmpty(config.Extend))
                    {
                        string state = config.Extend.Substring(0, 1) + (config.IsOpenACK ? "1" : "0") + (config.IsOpenButtonShutdown ? "1" : "0") + config.Extend.Substring(3, 4);
                        bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "008" + "," + state + "#");
                        rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                        if (!rz)
                        {
                            goto END;
                        }
                    }

                    // APN type and auth go out as list indexes, followed by the APN text; a comma
                    // in the text adds a field.
                    string s12 =
                    "*" + Password + "," + "012" + "," +
                    config.APNType + "," + config.APNAuthType + "," + config.APN +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s12);
                    rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // APN credentials as two comma-separated fields, matching the three-field
                    // reply the read expects.
                    string s13 =
                    "*" + Password + "," + "013" + "," +
                    config.APNName + "," + config.APNPassword +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s13);
                    rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // DNS flag as 1 or 0, followed by both server texts, empty ones included.
                    string s14 =
                    "*" + Password + "," + "014" + "," +
                    (config.IsEnableDns ? 1 : 0) + "," + config.DNS1 + "," + config.DNS2 +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s14);
                    rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // The server frame follows the hardware text as on the read side. HTTP sends
                    // the URL and port. MQTT adds user name and password and sends a separate
                    // topics frame (016). Any other hardware sends IP and port.
                    if (config.Hardware.ToUpper().Contains("HTTP"))
                    {
                        string s15 =
                        "*" + Password + "," + "015" + "," +
                        (Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1) + "," + config.HttpUrl + "," + config.Port +
                        "#";
                        bytes = Encoding.ASCII.GetBytes(s15);
                        rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                        if (!rz)
                        {
                            goto END;
                        }

                    }
                    else if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        string s15 =
                        "*" + Password + "," + "015" + "," +
                        (Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1) + "," + config.IP + "," + config.Port + "," + config.MqttUserName + "," + config.MqttPassword +
                        "#";
                        bytes = Encoding.ASCII.GetBytes(s15);
                        rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                        if (!rz)
                        {
                            goto END;
                        }

                        // Publish and subscribe topics in the order the MQTT topic read expects.
                        string s16 =
                        "*" + Password + "," + "016" + "," +
                        config.MqttPublishTopic + "," + config.MqttSubscribeTopic +
                        "#";
                        bytes = Encoding.ASCII.GetBytes(s16);
                        rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                        if (!rz)
                        {
                            goto END;
                        }
                    }
                    else
                    {
                        // The first field is 0 when IP is four dot-separated numbers, each 0-255,
                        // and 1 otherwise, as for a host name.
                        string s15 =
                        "*" + Password + "," + "015" + "," +
                        (Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1) + "," + config.IP + "," + config.Port +
                        "#";
                        bytes = Encoding.ASCII.GetBytes(s15);
                        rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                        if (!rz)
                        {
                            goto END;
                        }
                    }

                    // The interval is sent as a bare number; GetConfig range-checked it by device
                    // type.
                    string s18 =
                    "*" + Password + "," + "018" + "," +
                    config.Interval + "" +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s18);
                    rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // Protocol index as selected in cbbTCPUDP.
                    string s19 =
                    "*" + Password + "," + "019" + "," +
                    config.ProtocolType + "" +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s19);
                    rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // Any non-zero offset turns calibration on before the frame is built, and this
                    // also changes the config object the caller passed.
                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                    {
                        config.IsOpenCalibration = true;
                    }

                    // Non-negative values get an explicit '+', because the read path always drops
                    // the first character as the sign. For example, 1.5 is sent as "+1.5" and -0.3
                    // as "-0.3". The number is formatted with the invariant culture.
                    string temperature = config.TemperatureCalibration >= 0 ? "+" + config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string humidity = config.HumidityCalibration >= 0 ? "+" + config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Fields: calibration flag, temperature offset, humidity offset. The flag can
                    // also be 1 with both offsets zero when the last read reported calibration on.
                    string s50 =
                    "*" + Password + "," + "050" + "," +
                    (config.IsOpenCalibration ? 1 : 0) + "," + temperature + "," + humidity +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s50);
                    rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // Flight flag and both minute counts; with flight off, GetConfig has already
                    // set both counts to 0.
                    string s60 =
                    "*" + Password + "," + "060" + "," +
                    (config.IsEnableFlight ? 1 : 0) + "," + config.InFlight + "," + config.OutFlight +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s60);
                    rz = TM_WriteDeviceData(0xCE, 0x30000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }


                    // After every frame is written, the configuration is read back through
                    // GetDeviceConfig. Its callback runs on the UI thread, clears IsSaving and
                    // reports success. The re-read's result is not looked at, so success means
                    // every write returned true.
                    bool newrz = GetDeviceConfig(new Action<Model.DeviceConfig>((newconfig) =>
                    {
                        bool isSucceed = true;
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(isSucceed);
                        }));
                    }));
                    // If the re-read cannot start, the save is reported as failed even though all
                    // frames were written.
                    if (!newrz)
                    {
                        goto END;
                    }
                    return;
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT18D => " + ex.Message);
                }

            // Shared failure exit: it clears IsSaving and reports false on the UI thread.
            END:
                IsSaving = false;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    onSetDeviceConfig?.Invoke(false);
                }));
            })).Start();


            IsSaving = false;
            return true;
        }



        /// <summary>
        /// Reads settings in the WF501 layout: alarm limits, clock, state flags, server, interval,
        /// protocol, WiFi, BuzzeringTime and calibration. It follows the same null-on-failure and
        /// clone-on-success rules as GetDeviceConfig_TT18D.
        /// </summary>
        public bool GetDeviceConfig_WF501(Action<Model.DeviceConfig> onGetDeviceConfig)
        {
            if (IsReading)
            {
                return false;
            }
            IsReading = true;

            new Task(new Action(() =>
            {
                try
                {
                    Model.DeviceConfig deviceConfig = new Model.DeviceConfig(_Device);

                    byte[] bytes = null;
                    bool rz = false;
                    string[] items = null;

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000003")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Six fields: temperature high and low, humidity high and low, then the alarm
                    // interval. The high value comes first, so items[1] is H and items[2] is L.
                    // Each limit pair becomes the only entry of a new list.
                    if (items != null && items.Length == 6)
                    {
                        deviceConfig.TemperatureAlarmList0 = new List<Model.AlarmSetting>();
                        deviceConfig.TemperatureAlarmList0.Add(new Model.AlarmSetting() { L = Convert.ToDouble(items[2]), H = Convert.ToDouble(items[1]) });

                        deviceConfig.HumidityAlarmList0 = new List<Model.AlarmSetting>();
                        deviceConfig.HumidityAlarmList0.Add(new Model.AlarmSetting() { L = Convert.ToDouble(items[4]), H = Convert.ToDouble(items[3]) });

                        deviceConfig.AlarmInterval = Convert.ToInt32(items[5]);
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 7)
                    {
                        deviceConfig.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime(Convert.ToInt32(items[1]).ToString() + @"/" + Convert.ToInt32(items[2]).ToString() + @"/" + Convert.ToInt32(items[3]).ToString() + @" " + Convert.ToInt32(items[4]).ToString() + @":" + Convert.ToInt32(items[5]).ToString() + @":" + Convert.ToInt32(items[6]).ToString()));
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 8)
                    {
                        deviceConfig.IsOpenACK = items[2] == "1" ? true : false;
                        // In this layout the third state field is the temperature unit ('1' gives
                        // 1, anything else 0), not the shutdown flag.
                        deviceConfig.TemperatureUnit = items[3] == "1" ? 1 : 0;
                        deviceConfig.Extend = items[1] + items[2] + items[3] + items[4] + items[5] + items[6] + items[7];
                    }

                    bytes = new byte[64];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Here the server read is required, and the reply must have exactly four
                    // fields, with host and port in fields 2 and 3.
                    if (items != null && items.Length == 4)
                    {
                        deviceConfig.IP = items[2];
                        deviceConfig.Port = Convert.ToInt32(items[3]);
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 2)
                    {
                        deviceConfig.Interval = Convert.ToInt32(items[1]);
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 2)
                    {
                        deviceConfig.ProtocolType = Convert.ToInt32(items[1]);
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000020")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // WiFi name and password in fields 1 and 2.
                    if (items != null && items.Length == 3)
                    {
                        deviceConfig.WiFi = items[1];
                        deviceConfig.WiFiPassword = items[2];
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000036")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // One numeric field for BuzzeringTime.
                    if (items != null && items.Length == 2)
                    {
                        deviceConfig.BuzzeringTime = Convert.ToInt32(items[1]);
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 4)
                    {
                        try
                        {
                            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                            deviceConfig.IsOpenCalibration = items[1].Trim() == "1" ? true : false;
                            string temperature = items[2].Trim();
                            // Same sign handling as the TT18D read: the first and last characters
                            // are dropped before parsing, and a leading '-' negates the value.
                            if (temperature.Substring(0, 1) == "-")
                            {
                                deviceConfig.TemperatureCalibration = Convert.ToDouble(temperature.Substring(1, temperature.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                deviceConfig.TemperatureCalibration = Convert.ToDouble(temperature.Substring(1, temperature.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            string humidity = items[3].Trim();
                            if (humidity.Substring(0, 1) == "-")
                            {
                                deviceConfig.HumidityCalibration = Convert.ToDouble(humidity.Substring(1, humidity.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                deviceConfig.HumidityCalibration = Convert.ToDouble(humidity.Substring(1, humidity.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }


                    IsReading = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onGetDeviceConfig?.Invoke((Model.DeviceConfig)deviceConfig.Clone());
                    }));
                    return;
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_WF501 => " + ex.Message);
                }

            END:
                IsReading = false;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    onGetDeviceConfig?.Invoke(null);
                }));
            })).Start();


            IsReading = false;

            return true;
        }

        /// <summary>
        /// Writes the WF501 settings as '*password,code,fields#' frames to address 0x10000000. The
        /// order is 002 (factory only), 003, 006, 008, 015, 018, 019, 020, 036, 050, followed by a
        /// read-back. A failed write stops the sequence and reports false.
        /// </summary>
        public bool SetDeviceConfig_WF501(Model.DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            if (IsSaving)
            {
                return false;
            }
            IsSaving = true;

            new Task(new Action(() =>
            {
                try
                {
                    byte[] bytes = null;
                    bool rz = false;
                    if (IsFactory)
                    {
                        bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "002" + "," + config.ID + "#");
                        rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                        if (!rz)
                        {
                            goto END;
                        }
                    }

                    // Alarm frame in the order the read parses it: temperature high and low,
                    // humidity high and low, in the invariant culture so the decimal mark is a
                    // dot, then the alarm interval. Both lists need at least one entry, or
                    // indexing throws and the save fails.
                    string s3 =
                    "*" + Password + "," + "003" + "," +
                    config.TemperatureAlarmList0[0].H.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + config.TemperatureAlarmList0[0].L.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + config.HumidityAlarmList0[0].H.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + config.HumidityAlarmList0[0].L.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + config.AlarmInterval +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s3);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    DateTime now = DateTime.UtcNow;
                    bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "006" + "," + now.ToString("yy") + "," + now.ToString("MM") + "," + now.ToString("dd") + "," + now.ToString("HH") + "," + now.ToString("mm") + "," + now.ToString("ss") + "#");
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // Extend is used without a null check, so it must hold at least seven
                    // characters from a previous read. The third state character here is the
                    // temperature unit.
                    string state = config.Extend.Substring(0, 1) + (config.IsOpenACK ? "1" : "0") + (config.TemperatureUnit == 1 ? "1" : "0") + config.Extend.Substring(3, 4);
                    bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "008" + "," + state + "#");
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }


                    // The first field is 0 for a dotted four-number IP and 1 otherwise.
                    string s15 =
                    "*" + Password + "," + "015" + "," +
                    (Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1) + "," + config.IP + "," + config.Port +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s15);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    string s18 =
                    "*" + Password + "," + "018" + "," +
                    config.Interval + "" +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s18);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    string s19 =
                    "*" + Password + "," + "019" + "," +
                    config.ProtocolType + "" +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s19);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // WiFi name and password as two fields, in the order the read expects.
                    string s20 =
                    "*" + Password + "," + "020" + "," +
                    config.WiFi + "," + config.WiFiPassword +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s20);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // BuzzeringTime is sent as it stands on config; GetConfig does not set it.
                    string s36 =
                    "*" + Password + "," + "036" + "," +
                    config.BuzzeringTime + "" +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s36);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // Non-zero offsets switch calibration on, as in the TT18D save.
                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                    {
                        config.IsOpenCalibration = true;
                    }

                    string temperature = config.TemperatureCalibration >= 0 ? "+" + config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string humidity = config.HumidityCalibration >= 0 ? "+" + config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string s50 =
                    "*" + Password + "," + "050" + "," +
                    (config.IsOpenCalibration ? 1 : 0) + "," + temperature + "," + humidity +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s50);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }


                    bool newrz = GetDeviceConfig(new Action<Model.DeviceConfig>((newconfig) =>
                    {
                        bool isSucceed = true;
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(isSucceed);
                        }));
                    }));
                    if (!newrz)
                    {
                        goto END;
                    }
                    return;
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_WF501 => " + ex.Message);
                }

            END:
                IsSaving = false;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    onSetDeviceConfig?.Invoke(false);
                }));
            })).Start();


            IsSaving = false;
            return true;
        }


        /// <summary>
        /// Reads settings in the TT18E layout. It matches the TT18D read except that the APN reply
        /// carries only the APN text, the server read is required with a fixed four-field reply,
        /// and no MQTT topics are read.
        /// </summary>
        public bool GetDeviceConfig_TT18E(Action<Model.DeviceConfig> onGetDeviceConfig)
        {
            if (IsReading)
            {
                return false;
            }
            IsReading = true;

            new Task(new Action(() =>
            {
                try
                {
                    Model.DeviceConfig deviceConfig = new Model.DeviceConfig(_Device);

                    byte[] bytes = null;
                    bool rz = false;
                    string[] items = null;

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 2)
                    {
                        deviceConfig.WorkingMode = Convert.ToInt32(items[1]);
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 7)
                    {
                        deviceConfig.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime(Convert.ToInt32(items[1]).ToString() + @"/" + Convert.ToInt32(items[2]).ToString() + @"/" + Convert.ToInt32(items[3]).ToString() + @" " + Convert.ToInt32(items[4]).ToString() + @":" + Convert.ToInt32(items[5]).ToString() + @":" + Convert.ToInt32(items[6]).ToString()));
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 8)
                    {
                        deviceConfig.IsOpenACK = items[2] == "1" ? true : false;
                        deviceConfig.IsOpenButtonShutdown = items[3] == "1" ? true : false;
                        deviceConfig.Extend = items[1] + items[2] + items[3] + items[4] + items[5] + items[6] + items[7];
                    }


                    bytes = new byte[64];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Two fields: only the APN text; type and auth indexes are not part of this
                    // reply.
                    if (items != null && items.Length == 2)
                    {
                        deviceConfig.APN = items[1];
                    }
                    bytes = new byte[64];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 3)
                    {
                        deviceConfig.APNName = items[1];
                        deviceConfig.APNPassword = items[2];
                    }
                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 4)
                    {
                        deviceConfig.IsEnableDns = items[1] == "1" ? true : false;
                        deviceConfig.DNS1 = items[2];
                        deviceConfig.DNS2 = items[3];
                    }

                    bytes = new byte[64];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Fields 2 and 3 are host and port, as in the plain TCP branch of the TT18D
                    // read.
                    if (items != null && items.Length == 4)
                    {
                        deviceConfig.IP = items[2];
                        deviceConfig.Port = Convert.ToInt32(items[3]);
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 2)
                    {
                        deviceConfig.Interval = Convert.ToInt32(items[1]);
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 2)
                    {
                        deviceConfig.ProtocolType = Convert.ToInt32(items[1]);
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 4)
                    {
                        try
                        {
                            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                            deviceConfig.IsOpenCalibration = items[1].Trim() == "1" ? true : false;
                            string temperature = items[2].Trim();
                            if (temperature.Substring(0, 1) == "-")
                            {
                                deviceConfig.TemperatureCalibration = Convert.ToDouble(temperature.Substring(1, temperature.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                deviceConfig.TemperatureCalibration = Convert.ToDouble(temperature.Substring(1, temperature.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            string humidity = items[3].Trim();
                            if (humidity.Substring(0, 1) == "-")
                            {
                                deviceConfig.HumidityCalibration = Convert.ToDouble(humidity.Substring(1, humidity.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                deviceConfig.HumidityCalibration = Convert.ToDouble(humidity.Substring(1, humidity.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }

                    bytes = new byte[50];
                    rz = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref bytes);
                    if (!rz)
                    {
                        goto END;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (items != null && items.Length == 4)
                    {
                        try
                        {
                            deviceConfig.IsEnableFlight = items[1] == "1" ? true : false;
                            deviceConfig.InFlight = Convert.ToInt32(items[2]);
                            deviceConfig.OutFlight = Convert.ToInt32(items[3]);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }


                    IsReading = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onGetDeviceConfig?.Invoke((Model.DeviceConfig)deviceConfig.Clone());
                    }));
                    return;
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT18E => " + ex.Message);
                }

            END:
                IsReading = false;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    onGetDeviceConfig?.Invoke(null);
                }));

            })).Start();


            IsReading = false;

            return true;
        }

        /// <summary>
        /// Writes the TT18E settings to address 0x10000000. The order is 002 (factory only), 005,
        /// 006, 008, 012, 013, 014, 015, 018, 019, 050, 060, followed by a read-back. The APN frame
        /// carries only the APN text, and the server frame is always the plain IP-and-port form.
        /// </summary>
        public bool SetDeviceConfig_TT18E(Model.DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            if (IsSaving)
            {
                return false;
            }
            IsSaving = true;

            new Task(new Action(() =>
            {
                try
                {
                    byte[] bytes = null;
                    bool rz = false;
                    if (IsFactory)
                    {
                        bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "002" + "," + config.ID + "#");
                        rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                        if (!rz)
                        {
                            goto END;
                        }
                    }

                    bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "005" + "," + config.WorkingMode + "#");
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    DateTime now = DateTime.UtcNow;
                    bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "006" + "," + now.ToString("yy") + "," + now.ToString("MM") + "," + now.ToString("dd") + "," + now.ToString("HH") + "," + now.ToString("mm") + "," + now.ToString("ss") + "#");
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // Extend must hold at least seven characters here. A null or shorter value
                    // throws; the exception is logged and the save reports false.
                    string state = config.Extend.Substring(0, 1) + (config.IsOpenACK ? "1" : "0") + (config.IsOpenButtonShutdown ? "1" : "0") + config.Extend.Substring(3, 4);
                    bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "008" + "," + state + "#");
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    string s12 =
                    "*" + Password + "," + "012" + "," +
                    config.APN +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s12);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    string s13 =
                    "*" + Password + "," + "013" + "," +
                    config.APNName + "," + config.APNPassword +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s13);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    string s14 =
                    "*" + Password + "," + "014" + "," +
                    (config.IsEnableDns ? 1 : 0) + "," + config.DNS1 + "," + config.DNS2 +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s14);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // First field 0 for a dotted four-number IP, 1 for anything else.
                    string s15 =
                    "*" + Password + "," + "015" + "," +
                    (Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1) + "," + config.IP + "," + config.Port +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s15);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }


                    string s18 =
                    "*" + Password + "," + "018" + "," +
                    config.Interval + "" +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s18);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    string s19 =
                    "*" + Password + "," + "019" + "," +
                    config.ProtocolType + "" +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s19);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                    {
                        config.IsOpenCalibration = true;
                    }

                    string temperature = config.TemperatureCalibration >= 0 ? "+" + config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string humidity = config.HumidityCalibration >= 0 ? "+" + config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string s50 =
                    "*" + Password + "," + "050" + "," +
                    (config.IsOpenCalibration ? 1 : 0) + "," + temperature + "," + humidity +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s50);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }

                    // Flight minutes as GetConfig computed them: InFlight from now to takeoff,
                    // OutFlight from takeoff to landing.
                    string s60 =
                    "*" + Password + "," + "060" + "," +
                    (config.IsEnableFlight ? 1 : 0) + "," + config.InFlight + "," + config.OutFlight +
                    "#";
                    bytes = Encoding.ASCII.GetBytes(s60);
                    rz = TM_WriteDeviceData(0xCE, 0x10000000, bytes);
                    if (!rz)
                    {
                        goto END;
                    }


                    // Same completion as the other saves: the re-read's callback clears IsSaving
                    // and reports true.
                    bool newrz = GetDeviceConfig(new Action<Model.DeviceConfig>((newconfig) =>
                    {
                        bool isSucceed = true;
                        IsSaving = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onSetDeviceConfig?.Invoke(isSucceed);
                        }));
                    }));
                    if (!newrz)
                    {
                        goto END;
                    }
                    return;
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT18E => " + ex.Message);
                }

            END:
                IsSaving = false;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    onSetDeviceConfig?.Invoke(false);
                }));
            })).Start();


            IsSaving = false;
            return true;
        }
        #endregion


        #region ======  Event  ======

        /// <summary>
        /// Enables the type and auth lists while either the APN name or the password has non-blank
        /// text, and disables them otherwise; txtAPNPassword_TextChanged applies the same rule.
        /// </summary>
        private void txtAPNName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txtAPNName.Text.Trim()) || !string.IsNullOrEmpty(txtAPNPassword.Text.Trim()))
            {
                cbbAPNType.IsEnabled = true;
                cbbAuthType.IsEnabled = true;
            }
            else
            {
                cbbAPNType.IsEnabled = false;
                cbbAuthType.IsEnabled = false;
            }
        }

        /// <summary>
        /// Same rule as txtAPNName_TextChanged, so the lists follow whichever of the two fields
        /// changed.
        /// </summary>
        private void txtAPNPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txtAPNName.Text.Trim()) || !string.IsNullOrEmpty(txtAPNPassword.Text.Trim()))
            {
                cbbAPNType.IsEnabled = true;
                cbbAuthType.IsEnabled = true;
            }
            else
            {
                cbbAPNType.IsEnabled = false;
                cbbAuthType.IsEnabled = false;
            }
        }

        /// <summary>
        /// Click is raised only by user interaction, so ShowConfig and SetControls set this same
        /// enabled state themselves when they change IsChecked in code.
        /// </summary>
        private void ccbDNS_Click(object sender, RoutedEventArgs e)
        {
            if (ccbDNS.IsChecked == true)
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

        /// <summary>
        /// Flight mode can be ticked only while the working mode is not 'Turn off'. The test
        /// compares item text, so a null selection enables the checkbox.
        /// </summary>
        private void cbbWorkingMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbbWorkingMode.SelectedValue?.ToString() == "Turn off")
            {
                ccbFlight.IsEnabled = false;
            }
            else
            {
                ccbFlight.IsEnabled = true;
            }
        }

        /// <summary>
        /// Enables or disables both date pickers together with the checkbox; like ccbDNS_Click, it
        /// runs only on user clicks.
        /// </summary>
        private void ccbFlight_Click(object sender, RoutedEventArgs e)
        {
            if (ccbFlight.IsChecked == true)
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


        /// <summary>
        /// Reads in two stages. GetDeviceInfo identifies the device; then, in its UI-thread
        /// callback, SetControls resets the form for the detected type and GetDeviceConfig fetches
        /// the settings that ShowConfig displays. Both buttons stay disabled until a stage fails or
        /// the settings arrive.
        /// </summary>
        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            if (IsReading)
            {
                return;
            }
            if (IsSaving)
            {
                return;
            }

            btnRead.IsEnabled = false;
            btnSave.IsEnabled = false;

            // isOK first holds the result of starting GetDeviceInfo, and the callback later
            // overwrites it with GetDeviceConfig's result. The check after this call sees only the
            // first value, because the callback runs later on the UI thread.
            bool isOK = GetDeviceInfo((Model.Device device) =>
            {
                if (device == null || device.DType == Model.DeviceType.Unknown)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    MessageBox.Show(Properties.Resources.l_085, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }
                // Stored before the settings read, since GetDeviceConfig checks _Device and builds
                // its DeviceConfig from it.
                _Device = device;

                SetControls(device.DType);

                isOK = GetDeviceConfig((Model.DeviceConfig config) =>
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    if (config == null)
                    {
                        MessageBox.Show(Properties.Resources.l_086, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        return;
                    }

                    ShowConfig(config);
                });
                if (!isOK)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                }
            });
            if (!isOK)
            {
                btnRead.IsEnabled = true;
                btnSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Identifies the device again before saving, so _Device matches what is plugged in, then
        /// validates the form with GetConfig and writes it with SetDeviceConfig. A validation
        /// failure re-enables the buttons after GetConfig's own warning. The write outcome is
        /// reported in a message box.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (IsReading)
            {
                return;
            }
            if (IsSaving)
            {
                return;
            }

            btnRead.IsEnabled = false;
            btnSave.IsEnabled = false;

            bool isOK = GetDeviceInfo((Model.Device device) =>
            {
                if (device == null || device.DType == Model.DeviceType.Unknown)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    MessageBox.Show(Properties.Resources.l_085, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }
                _Device = device;

                // GetConfig reads _Device.DType for the interval limits, so it has to run after
                // _Device is set.
                Model.DeviceConfig deviceConfig = GetConfig();
                if (deviceConfig == null)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    return;
                }

                isOK = SetDeviceConfig(deviceConfig, (bool status) =>
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;

                    if (status)
                    {
                        // In factory mode with auto-add checked, the ID advances for the next
                        // unit: the first two characters stay, and the other 13 are read as a
                        // number, increased by one and zero-padded back to 13 digits.
                        // '180000000000000' becomes '180000000000001'. A non-digit in the last 13
                        // characters makes Convert.ToInt64 throw.
                        if (ccbAutoAdd.Visibility == Visibility.Visible)
                        {
                            if (ccbAutoAdd.IsChecked == true)
                            {
                                string id = txtID.Text.Trim();
                                txtID.Text = id.Substring(0, 2) + Convert.ToString(Convert.ToInt64(id.Substring(2)) + 1).PadLeft(13, '0');
                            }
                        }

                        MessageBox.Show(Properties.Resources.l_087, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.l_088, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                });
                if (!isOK)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                }
            });
            if (!isOK)
            {
                btnRead.IsEnabled = true;
                btnSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks for confirmation, then sends the 500 frame from a background task. The address is
        /// 0x30000000 unless _Device is one of WF501, WF501B, WF502, WF502B or TT18_2G_S, which use
        /// 0x10000000; with no identified device the default stays. The result box is shown from
        /// the worker thread with ServiceNotification.
        /// </summary>
        private void btnClearDataFlash_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.l_089, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                btnClearDataFlash.IsEnabled = false;

                new Task(new Action(() =>
                {
                    byte[] bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "500" + "#");

                    int addr = 0x30000000;
                    if (_Device != null)
                    {
                        if (_Device.DType == Model.DeviceType.WF501 || _Device.DType == Model.DeviceType.WF501B ||
                    _Device.DType == Model.DeviceType.WF502 || _Device.DType == Model.DeviceType.WF502B ||
                    _Device.DType == Model.DeviceType.TT18_2G_S)
                        {
                            addr = 0x10000000;
                        }
                    }

                    if (TM_WriteDeviceData(0xCE, addr, bytes))
                    {
                        MessageBox.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnClearDataFlash.IsEnabled = true;
                    }));
                })).Start();

            }
        }

        /// <summary>
        /// After confirmation, sends two frames in sequence to the type-dependent address. The
        /// first is the 990,099 command, or the raw '#DO' text in factory mode; the second is the
        /// 991 command. Each failed write shows l_091, and l_090 follows whatever the outcome. The
        /// button is re-enabled on the UI thread.
        /// </summary>
        private void btnInitialization_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.l_089, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                btnInitialization.IsEnabled = false;

                new Task(new Action(() =>
                {
                    byte[] bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "990,099" + "#");
                    if (IsFactory)
                    {
                        bytes = Encoding.ASCII.GetBytes("#DO");
                    }

                    int addr = 0x30000000;
                    if (_Device != null)
                    {
                        if (_Device.DType == Model.DeviceType.WF501 || _Device.DType == Model.DeviceType.WF501B ||
                    _Device.DType == Model.DeviceType.WF502 || _Device.DType == Model.DeviceType.WF502B ||
                    _Device.DType == Model.DeviceType.TT18_2G_S)
                        {
                            addr = 0x10000000;
                        }
                    }

                    if (!TM_WriteDeviceData(0xCE, addr, bytes))
                    {
                        MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }

                    bytes = Encoding.ASCII.GetBytes("*" + Password + "," + "991" + "#");
                    if (!TM_WriteDeviceData(0xCE, addr, bytes))
                    {
                        MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }

                    MessageBox.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnInitialization.IsEnabled = true;
                    }));

                })).Start();
            }


        }


        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
        }



        /// <summary>
        /// Sends the raw '#DQ' text to the type-dependent address on a background task and passes
        /// whether the write returned true to onDQ on the UI thread. If the task throws, the
        /// exception is swallowed and onDQ is not called.
        /// </summary>
        private void DQ(Action<bool> onDQ)
        {
            new Task(new Action(() =>
            {
                try
                {
                    byte[] bytes = Encoding.ASCII.GetBytes("#DQ");

                    int addr = 0x30000000;
                    if (_Device != null)
                    {
                        if (_Device.DType == Model.DeviceType.WF501 || _Device.DType == Model.DeviceType.WF501B ||
                    _Device.DType == Model.DeviceType.WF502 || _Device.DType == Model.DeviceType.WF502B ||
                    _Device.DType == Model.DeviceType.TT18_2G_S)
                        {
                            addr = 0x10000000;
                        }
                    }

                    bool isok = false;
                    if (TM_WriteDeviceData(0xCE, addr, bytes))
                    {
                        isok = true;
                    }

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onDQ?.Invoke(isok);
                    }));
                }
                catch (Exception ex)
                {

                }
            })).Start();
        }
        /// <summary>
        /// Sends the trimmed text of txtCMD as ASCII to the type-dependent address. The text passes
        /// through string.Format with no arguments, so '{{' and '}}' become single braces and a
        /// lone brace throws a FormatException inside the task.
        /// </summary>
        private void btnSendCMD_Click(object sender, RoutedEventArgs e)
        {
            string cmd = txtCMD.Text.Trim();

            btnSendCMD.IsEnabled = false;
            new Task(new Action(() =>
            {
                byte[] bytes = Encoding.ASCII.GetBytes(string.Format(cmd));

                int addr = 0x30000000;
                if (_Device != null)
                {
                    if (_Device.DType == Model.DeviceType.WF501 || _Device.DType == Model.DeviceType.WF501B ||
                _Device.DType == Model.DeviceType.WF502 || _Device.DType == Model.DeviceType.WF502B ||
                _Device.DType == Model.DeviceType.TT18_2G_S)
                    {
                        addr = 0x10000000;
                    }
                }

                if (TM_WriteDeviceData(0xCE, addr, bytes))
                {
                    MessageBox.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnSendCMD.IsEnabled = true;
                }));
            })).Start();
        }


        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            About about = new About();
            about.ShowDialog();
        }

        /// <summary>
        /// Ignores null, empty or whitespace text, so the clipboard keeps its content.
        /// Clipboard.SetText can throw, which the copy buttons catch.
        /// </summary>
        public static void CopyToClipboard(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            Clipboard.SetText(text);
        }
        private void btnCopyCCID_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Concatenating with "" turns a null Content into an empty string, which
                // CopyToClipboard then ignores.
                CopyToClipboard("" + labCCID.Content);
            }
            catch (Exception ex)
            {
            }
        }
        private void btnCopyIMEI_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CopyToClipboard("" + labIMEI.Content);
            }
            catch (Exception ex)
            {
            }
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// On Yes, Cancel stays false, so the window goes on closing while DQ sends its frame; when
        /// DQ reports back, whatever the result, the process ends with Environment.Exit(0). On No
        /// the close is cancelled.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            MessageBoxResult rs = MessageBox.Show(Properties.Resources.l_092, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (rs == MessageBoxResult.Yes)
            {
                DQ((bool status) =>
                {
                    e.Cancel = false;
                    Environment.Exit(0);
                });
            }
            else if (rs == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }
        #endregion


        #region ======  Tool  ======

        /// <summary>
        /// Fills cbb with the years from begin to end inclusive as four-digit text and selects the
        /// first. (2018, 2030) gives 13 items, so a year's index is the year minus begin.
        /// </summary>
        private void SetComboBoxYear(ComboBox cbb, int begin, int end)
        {
            string[] items = new string[(end - begin) + 1];
            for (int i = 0; i <= (end - begin); i++)
            {
                items[i] = (begin + i).ToString().PadLeft(4, '0');
            }

            cbb.ItemsSource = items;
            cbb.SelectedIndex = 0;
        }

        /// <summary>
        /// Month texts '01' to '12', so a month's index is the month minus 1.
        /// </summary>
        private void SetComboBoxMonth(ComboBox cbb)
        {
            string[] items = new string[12];
            for (int i = 0; i < 12; i++)
            {
                items[i] = (i + 1).ToString().PadLeft(2, '0');
            }

            cbb.ItemsSource = items;
            cbb.SelectedIndex = 0;
        }

        /// <summary>
        /// Always 31 day texts, '01' to '31', whatever the month, so Convert.ToDateTime in
        /// GetConfig rejects days a month lacks.
        /// </summary>
        private void SetComboBoxDay(ComboBox cbb)
        {
            string[] items = new string[31];
            for (int i = 0; i < 31; i++)
            {
                items[i] = (i + 1).ToString().PadLeft(2, '0');
            }

            cbb.ItemsSource = items;
            cbb.SelectedIndex = 0;
        }

        /// <summary>
        /// Two-digit texts from start to max inclusive. (0, 23) gives 24 items, '00' to '23', so
        /// with start 0 the index equals the value.
        /// </summary>
        private void SetComboBox(ComboBox cbb, int start, int max)
        {
            int num = max - start;
            string[] items = new string[num + 1];
            for (int i = 0; i <= num; i++)
            {
                items[i] = (start + i).ToString().PadLeft(2, '0');
            }

            cbb.ItemsSource = items;
            cbb.SelectedIndex = 0;
        }

        public string GetVersion()
        {
            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
            catch (Exception ex)
            {
                return "0.0.0.0";
            }
        }
        #endregion

    }
}
