/*
 * Runs a window that reads and writes the settings of a USB-attached logger through the native
 * SCSI.dll, opening the device by vendor and product strings for every single transfer and closing
 * the handle straight after. Reads use command byte 0xEC with a fixed address per setting and
 * return ASCII replies shaped like *CMD,nnn,value,...#, which GetCmdPackage splits into fields;
 * writes use command byte 0xCE and send ASCII frames whose first token is Password instead of CMD.
 * Read identifies the device with GetDeviceInfo, resets the form for its type with SetControls,
 * then fetches every setting on a worker task and shows it with ShowConfig. Save identifies the
 * device again, turns the form into a DeviceConfig with GetConfig and writes it frame by frame.
 * IsReading and IsSaving stop a second read or save from starting while one runs, and every result
 * returns to the UI thread through Dispatcher.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Runtime.InteropServices;
using UsbConfig.Model;
using Message = System.Windows.MessageBox;
using System.Timers;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using System.Reflection;
using MessageBox = System.Windows.MessageBox;

namespace UsbConfig
{
    /// <summary>
    /// SettingTT18_4G_Factory.xaml 的交互逻辑
    /// </summary>
    public partial class SettingTT18_4G_Factory : Window
    {
        #region 全局变量
        #region 引用dll方法
        /// <summary>
        /// 查找设备
        /// </summary>
        /// <param name="ven"></param>
        /// <param name="product"></param>
        /// <param name="ver"></param>
        /// <returns></returns>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, EntryPoint = "FindDevice", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr FindDevice(string ven, string product, string ver);
        /// <summary>
        /// 写数据
        /// </summary>
        /// <param name="hDrive"></param>
        /// <param name="cmd_id"></param>
        /// <param name="pData"></param>
        /// <param name="nLength"></param>
        /// <param name="nStartAddr"></param>
        /// <returns></returns>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, EntryPoint = "SendHWriteData", CallingConvention = CallingConvention.Cdecl)]
        static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);
        /// <summary>
        /// 读数据
        /// </summary>
        /// <param name="hDrive"></param>
        /// <param name="cmd_id"></param>
        /// <param name="pData"></param>
        /// <param name="nLength"></param>
        /// <param name="nStartAddr"></param>
        /// <returns></returns>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, EntryPoint = "SendHReadData", CallingConvention = CallingConvention.Cdecl)]
        static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);
        /// <summary>
        /// 关闭句柄
        /// </summary>
        /// <param name="hObject"></param>
        /// <returns></returns>
        [DllImport("kernel32", EntryPoint = "CloseHandle", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);
        /// <summary>
        /// 指针内容直接拷贝
        /// </summary>
        /// <param name="dest">目标指针</param>
        /// <param name="src">源指针</param>
        /// <param name="size">内存长度</param>
        /// <returns>目标指针</returns>
        [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
        static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);
        #endregion
        /// <summary>
        /// Vendor and product strings that the shorter overloads of TM_ReadDeviceData and
        /// TM_WriteDeviceData pass to FindDevice; the version argument is always null, so only
        /// these two strings are given for the match.
        /// </summary>
        public const string vendor = "Belrovel";
        public const string product = "DataLogger";


        /// <summary>
        /// 操作密码
        /// </summary>
        public string Password = "000000";

        /// <summary>
        /// 界面显示时间格式
        /// </summary>
        public string TimeFormat = "yyyy/MM/dd HH:mm:ss";

        /// <summary>
        /// Identity returned by the last successful GetDeviceInfo. Its DType sets the interval
        /// range in GetConfig and the write address in the clear, initialize, send and DQ handlers,
        /// and it is handed to every new DeviceConfig. It stays null until the first Read or Save
        /// finds a device.
        /// </summary>
        public Device _Device;
        /// <summary>
        /// Configuration last shown by ShowConfig. GetConfig edits this same object in place when
        /// it exists, so settings the form never shows, such as Extend and IsOpenACK, keep the
        /// values last read from the device and are sent back unchanged on Save.
        /// </summary>
        public DeviceConfig _DeviceConfig;

        /// <summary>
        /// Fires every 1000 ms on a thread-pool thread to refresh the clock in the title; it is
        /// started in the constructor and not stopped anywhere in this class.
        /// </summary>
        public System.Timers.Timer _Timer;//定时刷新标题时间

        /// <summary>
        /// Decides whether the ID box is editable, whether the +1 checkbox is visible, whether Save
        /// sends the 002 ID frame first, and which frame Initialize sends first.
        /// </summary>
        public bool IsFactory = true;
        /// <summary>
        /// Busy flags: they are set on the UI thread when a read or save starts and cleared on
        /// worker tasks when it ends. A read or save requested while the matching flag is set
        /// returns false without doing anything, and the Read and Save buttons refuse to start
        /// while either flag is set.
        /// </summary>
        public bool IsReading;
        public bool IsSaving;
        #endregion

        public SettingTT18_4G_Factory()
        {
            InitializeComponent();

            // Both flags start cleared so the first Read or Save is accepted.
            IsReading = false;
            IsSaving = false;

            // Elapsed runs off the UI thread, so the title is set through Dispatcher.Invoke. The
            // title shows the version from GetVersion and the local time in TimeFormat, and in
            // factory mode the l_098 resource sits in brackets after the tool name.
            _Timer = new System.Timers.Timer(1000);
            _Timer.Elapsed += (sender, e) =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (IsFactory)
                    {
                        Title = "TT18-4G 配置工具[" + Properties.Resources.l_098 + "] v" + GetVersion() + "  " + System.DateTime.Now.ToString(TimeFormat);
                    }
                    else
                    {
                        Title = "TT18-4G 配置工具 v" + GetVersion() + "  " + System.DateTime.Now.ToString(TimeFormat);
                    }
                }));
            };
            _Timer.Start();

            //进入设备配置窗口就显示为TT18的参数设置
            SetControls(DeviceType.TT18);
        }

        /// <summary>
        /// 根据配置参数调整配置界面
        /// </summary>
        /// <param name="deviceType"></param>
        public void SetControls(DeviceType deviceType)
        {
            try
            {
                // Unknown leaves the form untouched. Every other type first gets the same defaults
                // below, then has its type-specific rows switched on at the end, so the method can
                // be called again after each read to reset the form.
                if (deviceType == DeviceType.Unknown)
                {
                    return;
                }

                // In factory mode the ID can be edited and auto-incremented after each save;
                // otherwise the ID is shown read-only and the +1 box is hidden but keeps its
                // space.
                if (IsFactory)//出厂设置可以修改编号
                {
                    txtID.IsEnabled = true;
                    ccbAutoAdd.Visibility = Visibility.Visible;
                }
                else
                {
                    txtID.IsEnabled = false;
                    ccbAutoAdd.Visibility = Visibility.Hidden;
                }

                // These defaults overwrite whatever was typed before; after a read, ShowConfig
                // replaces them with device values. The default ID has 15 characters, so it
                // already passes the ID pattern in GetConfig.
                txtID.Text = "180000000000000";
                // The device clock is only displayed; Save always sets the clock from the PC, so
                // the box stays disabled.
                txtDeviceDateTime.Text = "";
                txtDeviceDateTime.IsEnabled = false;

                //TCP
                txtIP.Text = "gateway.example";
                txtPort.Text = "54929";
                //
                txtInterval.Text = "30";

                // List order defines the value saved as ProtocolType: index 0 is UDP and index 1
                // is TCP, and GetConfig stores SelectedIndex unchanged.
                cbbTCPUDP.ItemsSource = new string[] { "UDP", "TCP" };
                cbbTCPUDP.SelectedIndex = 1;

                //HTTP
                txtHttpURL.Text = "gateway.example";
                txtHttpPort.Text = "54929";
                //MQTT
                txtMqttIP.Text = "";
                txtMqttPort.Text = "";
                txtMqttPublishTopic.Text = "";
                txtMqttSubscribeTopic.Text = "";
                txtMqttUserName.Text = "";
                txtMqttPassword.Text = "";

                // Only the TCP/UDP group is shown by default; ShowConfig later picks the group
                // from the hardware string. GetConfig validates and copies only the group that is
                // Visible, so this visibility acts as the switch for which server fields are
                // saved.
                gTcp.Visibility = Visibility.Visible;
                gHttp.Visibility = Visibility.Collapsed;
                gMqtt.Visibility = Visibility.Collapsed;

                // APNType and APNAuthType are stored as indexes into these lists, so reordering
                // the items changes the numbers written in the 012 frame.
                cbbAPNType.ItemsSource = new string[] { "IP", "IPV6", "IPV4V6", "Non-IP" };
                cbbAPNType.SelectedIndex = 0;
                cbbAuthType.ItemsSource = new string[] { "NONE", "PAP", "CHAP" };
                cbbAuthType.SelectedIndex = 0;
                txtAPN.Text = "";
                txtAPNName.Text = "";
                txtAPNPassword.Text = "";

                // Type and auth lists stay disabled until an APN user or password is typed; the
                // two TextChanged handlers and ShowConfig keep the same rule.
                cbbAPNType.IsEnabled = false;
                cbbAuthType.IsEnabled = false;

                ccbDNS.IsChecked = false;
                txtDNS1.Text = "";
                txtDNS2.Text = "";

                // Address boxes stay disabled until the DNS checkbox is ticked; ccbDNS_Click and
                // ShowConfig keep them in step with it.
                txtDNS1.IsEnabled = false;
                txtDNS2.IsEnabled = false;

                //校准默认值
                txtTempCalibration.Text = "0";
                txtRHCalibration.Text = "0";

                //飞行模式
                ccbFlight.IsChecked = false;
                // Both pickers get years 2018 to 2030, months 01 to 12, days 01 to 31, hours 00 to
                // 23 and minutes 00 to 59. Each list starts at its lowest value, so the selected
                // index is the value minus that start: year 2025 gives index 7, month 3 index 2,
                // day 5 index 4, and hour and minute equal their index. A year after 2030 has no
                // item in the list.
                SetComboBoxYear(cbbInflight_y, 2018, 2030);
                SetComboBoxMonth(cbbInflight_mm);
                SetComboBoxDay(cbbInflight_d);
                SetComboBox(cbbInflight_h, 0, 23);
                SetComboBox(cbbInflight_m, 0, 59);
                cbbInflight_y.SelectedIndex = System.DateTime.Now.Year - 2018;
                cbbInflight_mm.SelectedIndex = System.DateTime.Now.Month - 1;
                cbbInflight_d.SelectedIndex = System.DateTime.Now.Day - 1;
                cbbInflight_h.SelectedIndex = System.DateTime.Now.Hour;
                cbbInflight_m.SelectedIndex = System.DateTime.Now.Minute;

                // Window pickers stay disabled until the Flight mode checkbox is ticked in
                // ccbFlight_Click or the device reports flight mode as enabled.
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

                // Button shutdown defaults to On; ShowConfig switches to Off only when the device
                // reports the flag as 0.
                rbtnButtonShutdown1.IsChecked = true;

                //参数显示控制
                layoutAPN.Visibility = Visibility.Hidden;
                layoutWorkingMode.Visibility = Visibility.Hidden;
                layoutFlight.Visibility = Visibility.Hidden;
                layoutShutdown.Visibility = Visibility.Hidden;
                layoutRHCalibration.Visibility = Visibility.Hidden;

                //根据不同设备显示不同的参数
                if (deviceType == DeviceType.TT18 || deviceType == DeviceType.TT18_2G_S)
                {
                    layoutAPN.Visibility = Visibility.Visible;
                    layoutWorkingMode.Visibility = Visibility.Visible;
                    layoutFlight.Visibility = Visibility.Visible;
                    layoutShutdown.Visibility = Visibility.Visible;

                    // l_055 is a format string whose {0} receives the range text; for TT18_2G_S
                    // the line below replaces the TT18 text.
                    labInterval.Content = string.Format(Properties.Resources.l_055, "1 ~ 60");
                    if (deviceType == DeviceType.TT18_2G_S)
                    {
                        labInterval.Content = string.Format(Properties.Resources.l_055, "1 ~ 15");
                    }

                    // Index 0 is Turn off and 1 is Turn on, and the index is written as
                    // WorkingMode in the 005 frame. cbbWorkingMode_SelectionChanged compares the
                    // item text, so these strings must stay in step with that handler.
                    cbbWorkingMode.ItemsSource = new string[] { "Turn off", "Turn on" };
                    cbbWorkingMode.SelectedIndex = 0;

                    // Humidity calibration is shown only for these two types, yet GetConfig reads
                    // and checks the humidity box for every type, so its default of 0 must stay a
                    // valid number.
                    layoutRHCalibration.Visibility = Visibility.Visible;
                }
            }
            catch (Exception) { }
        }

        #region 界面控制
        /// <summary>
        /// 显示设备配置
        /// </summary>
        /// <param name="config"></param>
        public void ShowConfig(DeviceConfig config)
        {
            try
            {
                // Save becomes usable once a configuration has been shown; the Read and Save
                // handlers also re-enable it after each exchange.
                btnSave.IsEnabled = true;

                //固件
                labHardware.Content = config.Hardware;

                //CCID
                if (!string.IsNullOrWhiteSpace(config.CCID))
                {
                    layoutCCID.Visibility = Visibility.Visible;
                    labCCID.Content = config.CCID;
                }
                else
                {
                    layoutCCID.Visibility = Visibility.Hidden;
                }

                //IMEI
                if (!string.IsNullOrWhiteSpace(config.IMEI))
                {
                    layoutIMEI.Visibility = Visibility.Visible;
                    labIMEI.Content = config.IMEI;
                }
                else
                {
                    layoutIMEI.Visibility = Visibility.Hidden;
                }

                //ID
                txtID.Text = config.ID;

                //设备时间
                txtDeviceDateTime.Text = DateTimeUtil.GetDateTime(config.DeviceDateTime).ToString(TimeFormat);

                //INTERVAL
                txtInterval.Text = config.Interval.ToString();

                //服务器参数 TCP  HTTP  MQTT
                gTcp.Visibility = Visibility.Collapsed;
                gHttp.Visibility = Visibility.Collapsed;
                gMqtt.Visibility = Visibility.Collapsed;
                // Group choice comes from the upper-cased hardware string: a name containing HTTP
                // shows the URL group, otherwise one containing MQTT shows the MQTT group, and
                // anything else falls back to TCP/UDP. HTTP wins when both words appear.
                // GetDeviceConfig_TT18D uses the same test to pick the reply layout and
                // SetDeviceConfig_TT18D to pick the frame layout, so the three places must agree.
                if (config.Hardware.ToUpper().Contains("HTTP"))
                {
                    gHttp.Visibility = Visibility.Visible;

                    txtHttpURL.Text = config.HttpUrl;
                    txtHttpPort.Text = config.Port.ToString();
                }
                else if (config.Hardware.ToUpper().Contains("MQTT"))
                {
                    gMqtt.Visibility = Visibility.Visible;
                    // MQTT shares the IP and Port fields with TCP/UDP; only the group that is
                    // visible decides which boxes receive them.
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
                    // ProtocolType from the device is used directly as the list index, 0 for UDP
                    // and 1 for TCP.
                    cbbTCPUDP.SelectedIndex = config.ProtocolType;
                }

                //APN
                if (layoutAPN.Visibility == Visibility.Visible)
                {
                    cbbAPNType.SelectedIndex = config.APNType;
                    cbbAuthType.SelectedIndex = config.APNAuthType;
                    txtAPN.Text = config.APN;
                    txtAPNName.Text = config.APNName;
                    txtAPNPassword.Text = config.APNPassword;

                    if ((string.IsNullOrEmpty(config.APNName.Trim()) == false) || (string.IsNullOrEmpty(config.APNPassword.Trim()) == false))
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

                //DNS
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

                //校准
                txtTempCalibration.Text = config.TemperatureCalibration.ToString();
                txtRHCalibration.Text = config.HumidityCalibration.ToString();



                //飞行模式
                if (layoutFlight.Visibility == Visibility.Visible)
                {
                    ccbFlight.IsChecked = config.IsEnableFlight;

                    if (config.IsEnableFlight)
                    {
                        layoutInflight.IsEnabled = true;
                        layoutOutflight.IsEnabled = true;

                        //飞行计数单位为：分钟，界面只有分钟设置
                        //进飞行模式时间
                        if (config.InFlight > 0)
                        {
                            // The device stores minutes rather than dates, so the pickers are
                            // rebuilt from the current time: the in-flight picker shows now plus
                            // InFlight minutes, and the out-flight picker shows now plus InFlight
                            // plus OutFlight. At 10:00 with InFlight 120 and OutFlight 240 the
                            // pickers show 12:00 and 16:00. An InFlight of 0 leaves the in-flight
                            // picker at the defaults from SetControls.
                            System.DateTime inFlightDateTime = System.DateTime.Now.AddMinutes(config.InFlight);
                            cbbInflight_y.SelectedIndex = inFlightDateTime.Year - 2018;
                            cbbInflight_mm.SelectedIndex = inFlightDateTime.Month - 1;
                            cbbInflight_d.SelectedIndex = inFlightDateTime.Day - 1;
                            cbbInflight_h.SelectedIndex = inFlightDateTime.Hour;
                            cbbInflight_m.SelectedIndex = inFlightDateTime.Minute;
                        }

                        //退飞行模式时间
                        if (config.OutFlight >= 0)
                        {
                            System.DateTime outFlightDateTime = System.DateTime.Now.AddMinutes(config.InFlight + config.OutFlight);
                            cbbOutflight_y.SelectedIndex = outFlightDateTime.Year - 2018;
                            cbbOutflight_mm.SelectedIndex = outFlightDateTime.Month - 1;
                            cbbOutflight_d.SelectedIndex = outFlightDateTime.Day - 1;
                            cbbOutflight_h.SelectedIndex = outFlightDateTime.Hour;
                            cbbOutflight_m.SelectedIndex = outFlightDateTime.Minute;
                        }
                    }
                    else
                    {
                        layoutInflight.IsEnabled = false;
                        layoutOutflight.IsEnabled = false;
                    }
                }

                //工作模式
                cbbWorkingMode.SelectedIndex = config.WorkingMode;

                //外置按键关机
                if (layoutShutdown.Visibility == Visibility.Visible)
                {
                    // Only the visible shutdown row is updated; the two radio buttons share a
                    // group, so checking one clears the other.
                    if (config.IsOpenButtonShutdown)
                    {
                        rbtnButtonShutdown1.IsChecked = true;
                    }
                    else
                    {
                        rbtnButtonShutdown2.IsChecked = true;
                    }
                }

                // The configuration is kept only if every step above finished; an exception
                // anywhere skips this line and leaves the previous _DeviceConfig in place.
                _DeviceConfig = config;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Validates the form and returns a DeviceConfig ready for SetDeviceConfig, or null. Each
        /// failed check shows a message titled with l_060 and returns at once, so only the first
        /// problem is reported. Any exception the inner blocks do not handle, such as an empty port
        /// box or a null _Device, is swallowed by the outer catch and also gives null, without a
        /// message.
        /// </summary>
        public DeviceConfig GetConfig()
        {
            try
            {
                #region 参数检查
                //检查设备ID
                if (!Regex.IsMatch(txtID.Text.Trim(), "^[0-9A-Za-z]{15}$"))
                {
                    Message.Show(string.Format("ID is error"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }

                //检查APN值【如果APN填写过长，可能会写入失败。】
                if (layoutAPN.Visibility == Visibility.Visible)
                {
                    //检查APN值【如果APN填写过长，可能会写入失败。】
                    if (txtAPN.Text.Trim().Length >= 28)
                    {
                        Message.Show(string.Format(Properties.Resources.l_061 + " {0}", 28), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }

                    //检查APNName值【如果APN填写过长，可能会写入失败。】
                    if (txtAPNName.Text.Trim().Length >= 28)
                    {
                        Message.Show(string.Format(Properties.Resources.l_062 + " {0}", 28), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }

                    //检查APNPassword值【如果APN填写过长，可能会写入失败。】
                    if (txtAPNPassword.Text.Trim().Length >= 28)
                    {
                        Message.Show(string.Format(Properties.Resources.l_063 + " {0}", 28), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }
                //检查IP值【如果IP填写过长，可能会写入失败。】
                if (gTcp.Visibility == Visibility.Visible)
                {
                    // Host or IP text must be shorter than 39 characters after trimming.
                    if (txtIP.Text.Trim().Length >= 39)
                    {
                        Message.Show(string.Format(Properties.Resources.l_073 + " {0}", 39), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }

                    //检查Port的值
                    if ((Regex.IsMatch(txtPort.Text.Trim(), "^\\d{1,6}$") == false) || (Convert.ToInt32(txtPort.Text.Trim()) < 0) || (Convert.ToInt32(txtPort.Text.Trim()) > 65535))
                    {
                        Message.Show(string.Format(Properties.Resources.l_074 + "[0-" + 65535.ToString() + "]"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }

                //检查Port的值
                if (gHttp.Visibility == Visibility.Visible)
                {
                    // Same port rule as the TCP group, applied to the HTTP port box.
                    if ((Regex.IsMatch(txtHttpPort.Text.Trim(), "^\\d{1,6}$") == false) || (Convert.ToInt32(txtHttpPort.Text.Trim()) < 0) || (Convert.ToInt32(txtHttpPort.Text.Trim()) > 65535))
                    {
                        Message.Show(string.Format(Properties.Resources.l_074 + "[0-" + 65535.ToString() + "]"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }

                // MQTT keeps the same 39-character host limit and port rule as TCP/UDP; topics,
                // user name and password have no length check.
                if (gMqtt.Visibility == Visibility.Visible)
                {
                    //检查IP值【如果IP填写过长，可能会写入失败。】
                    if (txtMqttIP.Text.Trim().Length >= 39)
                    {
                        Message.Show(string.Format(Properties.Resources.l_073 + " {0}", 39), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                    //检查Port的值
                    if ((Regex.IsMatch(txtMqttPort.Text.Trim(), "^\\d{1,6}$") == false) || (Convert.ToInt32(txtMqttPort.Text.Trim()) < 0) || (Convert.ToInt32(txtMqttPort.Text.Trim()) > 65535))
                    {
                        Message.Show(string.Format(Properties.Resources.l_074 + "[0-" + 65535.ToString() + "]"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }


                //检查DNS1和DNS2的值
                if (ccbDNS.IsChecked == true)
                {

                    if (string.IsNullOrEmpty(txtDNS1.Text.Trim()) == false)
                    {
                        if (Regex.IsMatch(txtDNS1.Text.Trim(), "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") == false)
                        {
                            Message.Show(string.Format(Properties.Resources.l_075), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }

                    if (string.IsNullOrEmpty(txtDNS2.Text.Trim()) == false)
                    {
                        if (Regex.IsMatch(txtDNS2.Text.Trim(), "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") == false)
                        {
                            Message.Show(string.Format(Properties.Resources.l_076), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }
                }

                //检验温湿度校准值
                try
                {
                    //-5℃ ~ +5℃ ，-10% ~ +10%
                    double tmpCalibration = Convert.ToDouble(txtTempCalibration.Text.Trim().Replace("+", ""));
                    double rhCalibration = Convert.ToDouble(txtRHCalibration.Text.Trim().Replace("+", ""));
                    if ((Math.Abs(tmpCalibration) > 5) || (Math.Abs(rhCalibration) > 10))
                    {
                        Message.Show(string.Format(Properties.Resources.l_077), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }
                catch (Exception)
                {
                    Message.Show(string.Format(Properties.Resources.l_078), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }

                //检查Interval的值
                try
                {
                    // Allowed interval depends on the identified type: TT18 5 to 1440, TT18_2G_S 1
                    // to 15, the WF501 and WF502 variants 1 to 1440, and other types are not
                    // range-checked. A non-numeric value makes Convert.ToInt32 throw; the catch
                    // rethrows it to the outer catch, so GetConfig returns null without a message.
                    int interval = Convert.ToInt32(txtInterval.Text.Trim());
                    if (_Device.DType == DeviceType.TT18)
                    {
                        if (interval < 5 || interval > 1440)
                        {
                            Message.Show(string.Format(Properties.Resources.l_079), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }
                    if (_Device.DType == DeviceType.TT18_2G_S)
                    {
                        if (interval < 1 || interval > 15)
                        {
                            Message.Show(string.Format(Properties.Resources.l_099, "1-15"), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }
                    if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B)
                    {
                        if (interval < 1 || interval > 1440)
                        {
                            Message.Show(string.Format(Properties.Resources.l_080), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                #endregion

                #region 飞行模式
                // Both offsets stay 0 when flight mode is off, and those zeros are what the 060
                // frame carries.
                double f1Minute = 0;
                double f2Minute = 0;
                if (ccbFlight.IsChecked == true)
                {
                    try
                    {
                        // Picker texts are joined into a string such as 2025/03/05 14:30:00 and
                        // parsed with the current culture. Every month offers 31 days, so an
                        // impossible date like 2025/02/30 fails to parse and shows l_084.
                        System.DateTime inFlightTime = System.Convert.ToDateTime(
                            cbbInflight_y.Text.Trim() + "/" + cbbInflight_mm.Text.Trim() + "/" + cbbInflight_d.Text.Trim() + " "
                            + cbbInflight_h.Text.Trim() + ":" + cbbInflight_m.Text.Trim() + ":00");

                        System.DateTime outFlightTime = System.Convert.ToDateTime(
                            cbbOutflight_y.Text.Trim() + "/" + cbbOutflight_mm.Text.Trim() + "/" + cbbOutflight_d.Text.Trim() + " "
                            + cbbOutflight_h.Text.Trim() + ":" + cbbOutflight_m.Text.Trim() + ":00");

                        // The first offset is minutes from the current moment to the start, the
                        // second minutes from the start to the end, as ShowConfig reads them back:
                        // at 10:00 a window from 12:00 to 14:00 gives 120 and 120. The current
                        // seconds are included, so the first value is fractional until
                        // Convert.ToInt32 rounds it to the nearest whole minute further down.
                        f1Minute = System.Convert.ToDouble((inFlightTime - System.DateTime.Now).TotalMinutes);
                        f2Minute = System.Convert.ToDouble((outFlightTime - inFlightTime).TotalMinutes);

                        // A picked time already in the past is refused, and so is a window whose
                        // end comes before its start.
                        if (f1Minute < 0 || f2Minute < 0)
                        {
                            Message.Show(string.Format(Properties.Resources.l_081), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }

                        if (inFlightTime > outFlightTime)
                        {
                            Message.Show(string.Format(Properties.Resources.l_082), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }

                        // Each offset must fit in 65535 minutes, which is a little over 45 days.
                        if (f1Minute > 65535 || f2Minute > 65535)
                        {
                            Message.Show(string.Format(Properties.Resources.l_083), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }
                    catch (Exception)
                    {
                        Message.Show(string.Format(Properties.Resources.l_084), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }
                #endregion

                // Reusing _DeviceConfig keeps fields the form never shows; a fresh DeviceConfig is
                // built from _Device only when nothing has been shown yet. All checks come before
                // this line, so a rejected form leaves _DeviceConfig untouched, while an accepted
                // one edits it in place.
                DeviceConfig config = _DeviceConfig ?? new DeviceConfig(_Device);
                //编号
                config.ID = txtID.Text.Trim();
                //设备时间
                config.DeviceDateTime = DateTimeUtil.GetTimestamp(System.DateTime.Now);
                //输出时间
                config.Interval = System.Convert.ToInt32(txtInterval.Text.ToString());

                // Server fields come only from the visible group. TCP and MQTT both fill IP and
                // Port, HTTP fills HttpUrl and Port, so fields of the hidden groups keep whatever
                // the config already held.
                if (gTcp.Visibility == Visibility.Visible)
                {
                    //远端IP地址
                    config.IP = txtIP.Text.Trim();
                    //远端端口
                    config.Port = System.Convert.ToInt32(txtPort.Text.Trim());
                }

                if (gHttp.Visibility == Visibility.Visible)
                {
                    //远端IP地址
                    config.HttpUrl = txtHttpURL.Text.Trim();
                    //远端端口
                    config.Port = System.Convert.ToInt32(txtHttpPort.Text.Trim());
                }

                if (gMqtt.Visibility == Visibility.Visible)
                {
                    //远端IP地址
                    config.IP = txtMqttIP.Text.Trim();
                    //远端端口
                    config.Port = System.Convert.ToInt32(txtMqttPort.Text.Trim());
                    config.MqttPublishTopic = txtMqttPublishTopic.Text.Trim();
                    config.MqttSubscribeTopic = txtMqttSubscribeTopic.Text.Trim();
                    config.MqttUserName = txtMqttUserName.Text.Trim();
                    config.MqttPassword = txtMqttPassword.Text.Trim();
                }


                //数据传输协议
                config.ProtocolType = cbbTCPUDP.SelectedIndex;

                //APN
                config.APNType = cbbAPNType.SelectedIndex;
                config.APNAuthType = cbbAuthType.SelectedIndex;
                config.APN = txtAPN.Text.Trim();
                config.APNName = txtAPNName.Text.Trim();
                config.APNPassword = txtAPNPassword.Text.Trim();

                //DNS
                config.IsEnableDns = (ccbDNS.IsChecked == true) ? true : false;
                config.DNS1 = txtDNS1.Text.Trim();
                config.DNS2 = txtDNS2.Text.Trim();

                //校准
                config.TemperatureCalibration = System.Convert.ToDouble(txtTempCalibration.Text.Trim());
                config.HumidityCalibration = System.Convert.ToDouble(txtRHCalibration.Text.Trim());

                //飞行模式
                config.IsEnableFlight = (ccbFlight.IsChecked == true) ? true : false;
                // With flight mode off these are the zeros set above; otherwise the minute offsets
                // are rounded to whole minutes here.
                config.InFlight = System.Convert.ToInt32(f1Minute);
                config.OutFlight = System.Convert.ToInt32(f2Minute);

                //工作模式
                config.WorkingMode = cbbWorkingMode.SelectedIndex;

                //外置按键关机
                config.IsOpenButtonShutdown = rbtnButtonShutdown1.IsChecked == true ? true : false;

                return config;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            // Reached only through the outer catch; every validation failure has already returned
            // null with its own message.
            return null;
        }
        #endregion
        #region 读写设备通用方法
        /// <summary>
        /// 读取设备数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                // Each call opens the device, performs one read and closes the handle, so nothing
                // is held between calls and every setting read costs one open and close. A handle
                // value of zero or below counts as not found and returns false. The native call
                // fills the caller's array in place and its length is taken from the array, so
                // callers size the buffer to the longest reply they expect.
                IntPtr hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool isOK = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return isOK;
                }
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// 读取设备数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {

                // Same read as the overload above, but with caller-chosen vendor and product
                // strings.
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool isOK = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return isOK;
                }
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// 写入设备数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                // Write counterpart: opens the device, sends the whole array to addr with
                // SendHWriteData and closes the handle. The byte count comes from the array
                // length, so a frame goes out exactly as encoded, ending with its own #.
                IntPtr hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool isOK = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return isOK;
                }
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// 写入设备数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                // Same write as the overload above, but with caller-chosen vendor and product
                // strings.
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool isOK = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return isOK;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// 获取命令包
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                // The reply is cut from the first *CMD, up to the first # in the text, the marker
                // is removed and the rest is split on commas. For example
                // *CMD,015,1,gateway.example,54929# gives 015, 1, gateway.example and 54929, so
                // index 0 is always the command number and values start at index 1. Anything after
                // the #, such as zero padding left in the read buffer, is ignored.
                int pos_s = cmd.IndexOf("*" + "CMD" + ",");
                int pos_e = cmd.IndexOf("#");
                // No marker, no #, or a # that comes before the marker gives null, which callers
                // treat as no usable reply. Empty values survive the split, so *CMD,014,0,,#
                // yields four fields, the last two empty.
                if (pos_s == -1 || pos_e == -1 || pos_s > pos_e)
                {
                    return null;
                }
                string package = cmd.Substring(pos_s, pos_e - pos_s);
                return package.Substring(("*" + "CMD" + ",").Length).Split(',');
            }
            catch (Exception) { }
            return null;
        }


        /// <summary>
        /// 获取设备固件信息
        /// </summary>
        /// <returns></returns>
        public bool GetDeviceInfo(Action<Device> onDeviceInfo)
        {
            // Refuses to start while another read is running. Otherwise it returns true at once
            // and the result arrives later through onDeviceInfo on the UI thread: a filled Device,
            // or null when identification fails.
            if (IsReading)
            {
                return false;
            }

            IsReading = true;

            Task t = new Task(() =>
            {
                try
                {
                    Device device = new Device();
                    byte[] bytes = null;
                    bool isOK = false;

                    //读取固件信息
                    bytes = new byte[64];
                    // The hardware string is read first. Any successful read makes the device a
                    // TT18 by default, and the first underscore-separated token of the upper-cased
                    // string can switch that to another type. The comparisons are exact, so a
                    // first token WF501B selects WF501B and never WF501, and TT18E maps to
                    // TT18_2G_S. If this read fails, DType keeps whatever the Device constructor
                    // set.
                    isOK = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")), ref bytes);
                    if (isOK == true)
                    {
                        device.DType = DeviceType.TT18;
                        string[] frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        if (!(frame == null || frame.Length <= 1))
                        {
                            device.Hardware = frame[1];

                            string[] hardwares = frame[1].ToUpper().Split('_');
                            if (!(hardwares == null || hardwares.Length <= 0))
                            {
                                if (hardwares[0] == "WF501".ToUpper())
                                {
                                    device.DType = DeviceType.WF501;
                                }
                                if (hardwares[0] == "WF501B".ToUpper())
                                {
                                    device.DType = DeviceType.WF501B;
                                }
                                if (hardwares[0] == "WF502".ToUpper())
                                {
                                    device.DType = DeviceType.WF502;
                                }
                                if (hardwares[0] == "WF502B".ToUpper())
                                {
                                    device.DType = DeviceType.WF502B;
                                }
                                if (hardwares[0] == "TT18E".ToUpper())
                                {
                                    device.DType = DeviceType.TT18_2G_S;
                                }
                            }
                        }
                    }

                    //读取CCID
                    if (device.DType == DeviceType.TT18_2G_S || device.DType == DeviceType.TT18)
                    {
                        bytes = new byte[64];
                        isOK = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000031")), ref bytes);
                        if (isOK == true)
                        {
                            string[] frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                            if (!(frame == null || frame.Length <= 1))
                            {
                                device.CCID = frame[1];
                            }
                        }
                    }

                    //读取IMEI
                    if (device.DType == DeviceType.TT18_2G_S || device.DType == DeviceType.TT18)
                    {
                        bytes = new byte[64];
                        isOK = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000030")), ref bytes);
                        if (isOK == true)
                        {
                            string[] frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                            if (!(frame == null || frame.Length <= 1))
                            {
                                device.IMEI = frame[1];
                            }
                        }
                    }

                    #region 识别公司设备工厂设备编号逻辑

                    //工厂设备编号
                    isOK = false;
                    // The ID read decides the outcome: the Device is delivered only when this read
                    // succeeds, even if the ID text could not be parsed; otherwise control falls
                    // through to report null. The buffer is 25 bytes, so a reply longer than that
                    // loses its #, GetCmdPackage returns null and device.ID stays unset.
                    bytes = new byte[25];
                    if (device.DType != DeviceType.Unknown)
                    {
                        isOK = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000002")), ref bytes);
                    }

                    if (isOK == true)
                    {
                        string[] frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        if (!(frame == null || frame.Length <= 1))
                        {
                            device.ID = frame[1];
                        }

                        // The flag is cleared before the callback is queued because the Read and
                        // Save handlers start GetDeviceConfig or SetDeviceConfig from inside this
                        // callback, and GetDeviceConfig refuses to run while IsReading is set.
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onDeviceInfo != null)
                            {
                                onDeviceInfo(device);
                            }
                        }));

                        return;

                    }

                    #endregion
                }
                catch (Exception)
                { }

                // Reached when the ID read fails or is skipped for an unknown type, or when any
                // step throws; the caller then receives null.
                IsReading = false;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (onDeviceInfo != null)
                    {
                        onDeviceInfo(null);
                    }
                }));
                return;
            });
            // The task is started explicitly, so all native transfers run on the thread pool while
            // the window stays responsive.
            t.Start();
            return true;
        }

        /// <summary>
        /// 读设备参数
        /// </summary>
        /// <returns></returns>
        public bool GetDeviceConfig(Action<DeviceConfig> onGetDeviceConfig)
        {
            // Needs a device identified by GetDeviceInfo; every identified type is then read with
            // GetDeviceConfig_TT18D.
            if (_Device == null || _Device.DType == DeviceType.Unknown)
            {
                return false;
            }

            return GetDeviceConfig_TT18D(onGetDeviceConfig);
        }

        /// <summary>
        /// 写设备参数
        /// </summary>
        /// <returns></returns>
        public bool SetDeviceConfig(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // Requires an identified device and otherwise returns false without writing anything;
            // the result is that of SetDeviceConfig_TT18D.
            if (_Device == null || _Device.DType == DeviceType.Unknown)
            {
                return false;
            }

            return SetDeviceConfig_TT18D(config, onSetDeviceConfig);

        }

        //*CMD,000,180033949355002#
        //*CMD,001,1#
        //*CMD,002,2_TT18_VS103#
        //*CMD,005,1#
        //*CMD,006,17,11,28,02,32,54#
        //*CMD,008,00000000#
        //*CMD,012,0,1,CMNET#
        //*CMD,013,1,PASSWORD#
        //*CMD,014,0,8.8.8.8,#
        //*CMD,015,1,gateway.example,54929#
        //*CMD,018,15#
        //*CMD,019,1#
        //*CMD,020,,,#
        //*CMD,036,0#
        //*CMD,050,0,-1.1,+2.2#
        //*CMD,060,0,120,5760#
        #endregion

        #region TT18D
        /// <summary>
        /// 读取设备参数
        /// </summary>
        /// <returns></returns>
        public bool GetDeviceConfig_TT18D(Action<DeviceConfig> onGetDeviceConfig)
        {
            // Reads the settings one command at a time in a fixed order into a fresh DeviceConfig
            // built from _Device. A failed transfer for any required command ends the read with a
            // null result, while a reply that arrives with the wrong number of fields just leaves
            // that setting at its default. Only the server (015) and MQTT topic (016) reads may
            // fail without stopping the sequence.
            if (IsReading)
            {
                return false;
            }

            IsReading = true;

            Task t = new Task(() =>
            {
                try
                {
                    // A new object is built for every read instead of reusing _DeviceConfig.
                    DeviceConfig config = new DeviceConfig(_Device);
                    byte[] bytes = null;

                    #region 工作模式
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    var frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Working mode reply must have exactly two fields, the command number and the
                    // value; any other shape leaves WorkingMode at its default.
                    if (frame != null && frame.Length == 2)
                    {
                        config.WorkingMode = System.Convert.ToInt32(frame[1]);
                    }
                    #endregion

                    #region 设备日期时间
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 7)
                    {
                        // The six fields are converted to integers and joined as year/month/day
                        // hour:minute:second, so 24,03,05,08,07,09 becomes 2024/3/5 8:7:9.
                        // Convert.ToDateTime parses that with the thread's current culture, and
                        // DateTimeUtil.GetUTCTimestamp turns it into the stored timestamp. A
                        // non-numeric field throws and ends the whole read through the outer
                        // catch.
                        config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(System.Convert.ToDateTime((2000 + System.Convert.ToInt32(frame[1])).ToString() + "/" +
                            System.Convert.ToInt32(frame[2]).ToString() + "/" +
                            System.Convert.ToInt32(frame[3]).ToString() + " " +
                            System.Convert.ToInt32(frame[4]).ToString() + ":" +
                            System.Convert.ToInt32(frame[5]).ToString() + ":" +
                            System.Convert.ToInt32(frame[6]).ToString()));
                    }
                    #endregion

                    #region 硬件参数
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // The 008 reply must have eight fields: frame[2] gives the ACK flag and
                    // frame[3] the button-shutdown flag, and fields 1 to 7 are concatenated into
                    // Extend so the save can rebuild the frame with only zero-based positions 1
                    // and 2 changed. Each field is assumed to be one character, e.g. 0,1,1,0,0,0,0
                    // gives Extend 0110000.
                    if (frame != null && frame.Length == 8)
                    {
                        config.IsOpenACK = frame[2] == "1" ? true : false;
                        config.IsOpenButtonShutdown = frame[3] == "1" ? true : false;
                        config.Extend = frame[1] + frame[2] + frame[3] + frame[4] + frame[5] + frame[6] + frame[7];
                    }
                    #endregion

                    #region 运营商设置
                    bytes = new byte[64];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // APN reply holds type index, auth index and APN name; a comma inside the APN
                    // name would change the field count and leave all three at their defaults.
                    if (frame != null && frame.Length == 4)
                    {
                        config.APNType = System.Convert.ToInt32(frame[1]);
                        config.APNAuthType = System.Convert.ToInt32(frame[2]);
                        config.APN = frame[3];
                    }

                    bytes = new byte[64];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // APN user and password; both stay unset unless the reply has exactly three
                    // fields.
                    if (frame != null && frame.Length == 3)
                    {
                        config.APNName = frame[1];
                        config.APNPassword = frame[2];
                    }

                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // DNS reply: enable flag, then the two addresses, which may be empty.
                    if (frame != null && frame.Length == 4)
                    {
                        config.IsEnableDns = frame[1] == "1" ? true : false;
                        config.DNS1 = frame[2];
                        config.DNS2 = frame[3];
                    }
                    #endregion

                    #region 服务器参数
                    // Server fields are cleared first so they hold empty strings and 0 rather than
                    // nothing when the 015 reply fails or is short; this read and the topic read
                    // are the two allowed to fail without ending the sequence.
                    config.IP = "";
                    config.Port = 0;
                    config.MqttUserName = "";
                    config.MqttPassword = "";
                    config.MqttPublishTopic = "";
                    config.MqttSubscribeTopic = "";
                    bytes = new byte[100];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref bytes))
                    {
                        frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        if (frame != null)
                        {
                            // config.Hardware is not assigned in this method; it holds whatever
                            // the DeviceConfig built from _Device provides, and the same HTTP/MQTT
                            // test as in ShowConfig picks the layout. Field 1, the address-type
                            // flag written by the save, is skipped: HTTP and TCP/UDP take host and
                            // port from fields 2 and 3, and MQTT also takes user name and password
                            // from fields 4 and 5.
                            if (config.Hardware.ToUpper().Contains("HTTP"))
                            {
                                if (frame.Length >= 4)
                                {
                                    config.HttpUrl = frame[2];
                                    config.Port = System.Convert.ToInt32(frame[3]);
                                }
                            }
                            else if (config.Hardware.ToUpper().Contains("MQTT"))
                            {
                                if (frame.Length >= 6)
                                {
                                    config.IP = frame[2];
                                    config.Port = System.Convert.ToInt32(frame[3]);
                                    config.MqttUserName = frame[4];
                                    config.MqttPassword = frame[5];
                                }
                            }
                            else
                            {
                                if (frame.Length >= 4)
                                {
                                    config.IP = frame[2];
                                    config.Port = System.Convert.ToInt32(frame[3]);
                                }
                            }
                        }
                    }

                    // Topics are read only for MQTT hardware; the reply holds the publish topic
                    // then the subscribe topic, and a failed read keeps both empty.
                    if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        bytes = new byte[64];
                        if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000016")), ref bytes))
                        {
                            frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                            if (frame != null && frame.Length >= 3)
                            {
                                config.MqttPublishTopic = frame[1];
                                config.MqttSubscribeTopic = frame[2];
                            }
                        }
                    }

                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Interval reply must have exactly two fields; the value is stored as
                    // received, without the range check GetConfig applies.
                    if (frame != null && frame.Length == 2)
                    {
                        config.Interval = System.Convert.ToInt32(frame[1]);
                    }

                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Protocol value is stored as received and later used directly as the TCP/UDP
                    // list index.
                    if (frame != null && frame.Length == 2)
                    {
                        config.ProtocolType = System.Convert.ToInt32(frame[1]);
                    }
                    #endregion

                    #region 校准参数
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 4)
                    {
                        try
                        {
                            //兼容不同系统默认小数点的区别设置
                            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                            config.IsOpenCalibration = frame[1].Trim() == "1" ? true : false;

                            string tempCalibration = frame[2].Trim();
                            if (tempCalibration.Substring(0, 1) == "-")
                            {
                                config.TemperatureCalibration = Convert.ToDouble(tempCalibration.Substring(1, tempCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                config.TemperatureCalibration = Convert.ToDouble(tempCalibration.Substring(1, tempCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }

                            string humidityCalibration = frame[3].Trim();
                            if (humidityCalibration.Substring(0, 1) == "-")
                            {
                                config.HumidityCalibration = Convert.ToDouble(humidityCalibration.Substring(1, humidityCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                config.HumidityCalibration = Convert.ToDouble(humidityCalibration.Substring(1, humidityCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        catch (Exception)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }
                    #endregion

                    #region 飞行模式
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 4)
                    {
                        try
                        {

                            // Flight reply: enable flag, then the in-flight and out-flight minute
                            // counts; a non-numeric count is logged with the raw reply and leaves
                            // the remaining values unset.
                            config.IsEnableFlight = frame[1] == "1" ? true : false;
                            config.InFlight = System.Convert.ToInt32(frame[2]);
                            config.OutFlight = System.Convert.ToInt32(frame[3]);
                        }
                        catch (Exception)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }
                    #endregion


                    // Success path: IsReading is cleared before the callback is queued so the
                    // callback may start another read, and the caller receives config.Clone()
                    // rather than the object built here.
                    IsReading = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            onGetDeviceConfig((DeviceConfig)config.Clone());
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Any exception the inner blocks do not catch, such as a bad integer or date,
                    // is logged with the method name and reported to the caller as null.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT18D => " + ex.Message);
                    IsReading = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            onGetDeviceConfig(null);
                        }
                    }));
                }
                return;
            });
            // The method returns true as soon as the task is queued; true means the read started,
            // not that it succeeded.
            t.Start();
            return true;
        }

        /// <summary>
        /// 写入设备参数
        /// </summary>
        /// <returns></returns>
        public bool SetDeviceConfig_TT18D(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // Writes the configuration as a fixed sequence of ASCII frames, each built from *, the
            // Password and a three-digit command number, and stops at the first frame the device
            // does not accept, reporting false. The ID frame goes first and only in factory mode;
            // all others are always sent. After the last frame the configuration is read back with
            // GetDeviceConfig, and the outcome is reported from that read's callback.
            if (IsSaving)
            {
                return false;
            }

            IsSaving = true;

            Task t = new Task(() =>
            {
                try
                {
                    byte[] bytes = null;

                    if (IsFactory)
                    {
                        //*CMD,002,2_TT18_VS103#
                        bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#", Password, config.ID));
                        // Every frame in this method goes to address 805306368 with command byte
                        // 0xCE. With ID 180000000000001 the frame is *, then the Password, then
                        // ,002,180000000000001#.
                        if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }));
                            return;
                        }
                    }

                    //*CMD,005,1#【0=Turn off，1=Turn on】
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},005,{1}#", Password, config.WorkingMode));
                    if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }


                    //*CMD,006,17,11,28,02,32,54#
                    System.DateTime dt = System.DateTime.UtcNow;
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#", Password, dt.ToString("yy"), dt.ToString("MM"), dt.ToString("dd"), dt.ToString("HH"), dt.ToString("mm"), dt.ToString("ss")));
                    if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,008,00000000#【0＝×,1=ACK,2=New,3=11,4=1.4,5=2.x,6=,7=】
                    //第2、3位由界面设置，其它位置保持不变（如无数据则参考发送数据格式）【0=Off，1=On】
                    if (!string.IsNullOrEmpty(config.Extend))
                    {
                        string newExtend = config.Extend.Substring(0, 1) + (config.IsOpenACK == true ? "1" : "0") + (config.IsOpenButtonShutdown == true ? "1" : "0") + config.Extend.Substring(3, 4);
                        bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},008,{1}#", Password, newExtend));
                        if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }));
                            return;
                        }
                    }

                    //*CMD,012,0,1,CMNET#【0=IP,1=IPV6,2=IPV4V6,3=IPV4&IPV6 Alternate,4=Non-IP,1=NONE,2=PAP,3=CHAP】
                    string strAPN = string.Format("*{0},012,{1},{2},{3}#", Password, config.APNType, config.APNAuthType, config.APN);
                    bytes = System.Text.Encoding.ASCII.GetBytes(strAPN);
                    if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,013,1,PASSWORD#
                    string strAPNName = string.Format("*{0},013,{1},{2}#", Password, config.APNName, config.APNPassword);
                    bytes = System.Text.Encoding.ASCII.GetBytes(strAPNName);
                    if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,014,0,8.8.8.8,#【0=Disable DNS,1=默认ISP数据】
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},014,{1},{2},{3}#", Password, config.IsEnableDns == true ? 1 : 0, config.DNS1, config.DNS2));
                    if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,015,1,gateway.example,54929#
                    if (config.Hardware.ToUpper().Contains("HTTP"))
                    {
                        string strServer = string.Format("*{0},015,{1},{2},{3}#", Password, Regex.IsMatch(config.HttpUrl, "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") == true ? 0 : 1, config.HttpUrl, config.Port);
                        bytes = System.Text.Encoding.ASCII.GetBytes(strServer);
                        if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }));
                            return;
                        }
                    }
                    else if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        string strServer = string.Format("*{0},015,{1},{2},{3},{4},{5}#", Password, Regex.IsMatch(config.IP, "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") == true ? 0 : 1, config.IP, config.Port, config.MqttUserName, config.MqttPassword);
                        bytes = System.Text.Encoding.ASCII.GetBytes(strServer);
                        if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }));
                            return;
                        }

                        // Topic frame sent only for MQTT hardware: publish topic first, then
                        // subscribe topic, matching the order the read expects.
                        string strMqttTopic = string.Format("*{0},016,{1},{2}#", Password, config.MqttPublishTopic, config.MqttSubscribeTopic);
                        bytes = System.Text.Encoding.ASCII.GetBytes(strMqttTopic);
                        if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }));
                            return;
                        }
                    }
                    else
                    {
                        string strServer = string.Format("*{0},015,{1},{2},{3}#", Password, Regex.IsMatch(config.IP, "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") == true ? 0 : 1, config.IP, config.Port);
                        bytes = System.Text.Encoding.ASCII.GetBytes(strServer);
                        if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }));
                            return;
                        }
                    }

                    //*CMD,018,15#
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},018,{1}#", Password, config.Interval));
                    if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,019,1,##【0=Auto,1=UDP,2=TCP】
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},019,{1}#", Password, config.ProtocolType));
                    if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    // Calibration is switched on whenever either offset is non-zero; with both at
                    // zero IsOpenCalibration keeps the value read from the device.
                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                    {
                        config.IsOpenCalibration = true;
                    }

                    //*CMD,050,0,-1.1,+2.2#
                    string temperatureCalibration = config.TemperatureCalibration < 0 ? config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : "+" + config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string humidityCalibration = config.HumidityCalibration < 0 ? config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : "+" + config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string strCalibration = string.Format("*{0},050,{1},{2},{3}#", Password, config.IsOpenCalibration == true ? 1 : 0, temperatureCalibration, humidityCalibration);
                    bytes = System.Text.Encoding.ASCII.GetBytes(strCalibration);
                    if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,060,0,0#
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},060,{1},{2},{3}#", Password, config.IsEnableFlight == true ? 1 : 0, config.InFlight, config.OutFlight));
                    if (!TM_WriteDeviceData(0xCE, 805306368, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //读取设备配置信息，用于检查设备是否保存成功！
                    if (!GetDeviceConfig(new Action<DeviceConfig>((newconfig) =>
                    {
                        bool isSucceed = newconfig != null;

                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(isSucceed);
                            }
                        }));
                    })))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions such as a short Extend or a null field are logged with the method
                    // name and reported as a failed save.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT18D => " + ex.Message);

                    IsSaving = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onSetDeviceConfig != null)
                        {
                            onSetDeviceConfig(false);
                        }
                    }));
                }
            });
            // Returns true once the task is queued; the real outcome arrives through
            // onSetDeviceConfig.
            t.Start();
            return true;
        }
        #endregion
        #region WF501
        /// <summary>
        /// 读取设备参数
        /// </summary>
        /// <returns></returns>
        public bool GetDeviceConfig_WF501(Action<DeviceConfig> onGetDeviceConfig)
        {
            // Reads the WF501-style settings: alarm limits, clock, extended flags, server,
            // interval, protocol, Wi-Fi credentials, buzzer time and calibration. As in the TT18D
            // read, a failed transfer ends the read with null while a reply of the wrong shape
            // leaves that setting at its default; here every read, the server read included, is
            // required.
            if (IsReading)
            {
                return false;
            }

            IsReading = true;

            Task t = new Task(() =>
            {
                try
                {
                    DeviceConfig config = new DeviceConfig(_Device);
                    byte[] bytes = null;

                    #region 报警参数
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000003")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    var frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // The 003 reply carries temperature high and low, humidity high and low, then
                    // the alarm interval, so *CMD,003,85,15,85,15,5# gives temperature 15 to 85,
                    // humidity 15 to 85 and interval 5. Each alarm list holds a single
                    // AlarmSetting, which the WF501 save reads back at index 0.
                    if (frame != null && frame.Length == 6)
                    {
                        config.TemperatureAlarmList0 = new List<AlarmSetting>();
                        config.TemperatureAlarmList0.Add(new AlarmSetting()
                        {
                            L = System.Convert.ToDouble(frame[2]),
                            H = System.Convert.ToDouble(frame[1])
                        });

                        config.HumidityAlarmList0 = new List<AlarmSetting>();
                        config.HumidityAlarmList0.Add(new AlarmSetting()
                        {
                            L = System.Convert.ToDouble(frame[4]),
                            H = System.Convert.ToDouble(frame[3])
                        });

                        config.AlarmInterval = System.Convert.ToInt32(frame[5]);
                    }
                    #endregion

                    #region 设备日期时间
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 7)
                    {
                        // Same date rebuilding as in the TT18D read: six integers joined and
                        // parsed with the thread's current culture, then turned into a timestamp.
                        config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(System.Convert.ToDateTime((2000 + System.Convert.ToInt32(frame[1])).ToString() + "/" +
                            System.Convert.ToInt32(frame[2]).ToString() + "/" +
                            System.Convert.ToInt32(frame[3]).ToString() + " " +
                            System.Convert.ToInt32(frame[4]).ToString() + ":" +
                            System.Convert.ToInt32(frame[5]).ToString() + ":" +
                            System.Convert.ToInt32(frame[6]).ToString()));
                    }
                    #endregion

                    #region 硬件参数
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 8)
                    {
                        // Same eight-field layout as the TT18D read, but frame[3] is taken as the
                        // temperature unit, 1 or 0, instead of the shutdown flag.
                        config.IsOpenACK = frame[2] == "1" ? true : false;
                        config.TemperatureUnit = frame[3] == "1" ? 1 : 0;
                        config.Extend = frame[1] + frame[2] + frame[3] + frame[4] + frame[5] + frame[6] + frame[7];
                    }
                    #endregion

                    #region 服务器参数
                    bytes = new byte[64];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Server reply must have exactly four fields; frame[1], the address-type flag,
                    // is skipped and host and port come from fields 2 and 3.
                    if (frame != null && frame.Length == 4)
                    {
                        config.IP = frame[2];
                        config.Port = System.Convert.ToInt32(frame[3]);
                    }

                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 2)
                    {
                        config.Interval = System.Convert.ToInt32(frame[1]);
                    }

                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 2)
                    {
                        config.ProtocolType = System.Convert.ToInt32(frame[1]);
                    }

                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000020")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Wi-Fi name and password from the 020 reply; a comma in either changes the
                    // field count and leaves both unset.
                    if (frame != null && frame.Length == 3)
                    {
                        config.WiFi = frame[1];
                        config.WiFiPassword = frame[2];
                    }

                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000036")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Buzzer time is stored as the integer received.
                    if (frame != null && frame.Length == 2)
                    {
                        config.BuzzeringTime = System.Convert.ToInt32(frame[1]);
                    }
                    #endregion

                    #region 校准参数
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 4)
                    {
                        try
                        {
                            //兼容不同系统默认小数点的区别设置
                            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                            config.IsOpenCalibration = frame[1].Trim() == "1" ? true : false;

                            string tempCalibration = frame[2].Trim();
                            if (tempCalibration.Substring(0, 1) == "-")
                            {
                                config.TemperatureCalibration = Convert.ToDouble(tempCalibration.Substring(1, tempCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                config.TemperatureCalibration = Convert.ToDouble(tempCalibration.Substring(1, tempCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }

                            string humidityCalibration = frame[3].Trim();
                            if (humidityCalibration.Substring(0, 1) == "-")
                            {
                                config.HumidityCalibration = Convert.ToDouble(humidityCalibration.Substring(1, humidityCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                config.HumidityCalibration = Convert.ToDouble(humidityCalibration.Substring(1, humidityCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        catch (Exception)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }
                    #endregion



                    // Success path: flag cleared first, then a clone of the collected
                    // configuration is handed to the caller on the UI thread.
                    IsReading = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            onGetDeviceConfig((DeviceConfig)config.Clone());
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Uncaught exceptions are logged with this method's name and reported as null.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_WF501 => " + ex.Message);
                    IsReading = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            onGetDeviceConfig(null);
                        }
                    }));
                }
                return;
            });
            // Returns true once the task is queued; the configuration arrives through
            // onGetDeviceConfig.
            t.Start();
            return true;
        }

        /// <summary>
        /// 写入设备参数
        /// </summary>
        /// <returns></returns>
        public bool SetDeviceConfig_WF501(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // Writes the WF501-style frames in order and stops with false at the first rejected
            // write, then confirms with a read-back as the TT18D save does. Every frame goes to
            // address (1024 * 4 * 1024 * 64) + 4096 * 0, which evaluates to 268435456.
            if (IsSaving)
            {
                return false;
            }

            IsSaving = true;

            Task t = new Task(() =>
            {
                try
                {
                    byte[] bytes = null;

                    //*CMD,002,2#
                    if (IsFactory)
                    {
                        // Factory mode sends the ID first, as in the TT18D save.
                        bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#", Password, config.ID));
                        if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }));
                            return;
                        }
                    }

                    //*CMD,003,85,15,85,15,5#
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture, "*{0},003,{1},{2},{3},{4},{5}#", Password, config.TemperatureAlarmList0[0].H, config.TemperatureAlarmList0[0].L, config.HumidityAlarmList0[0].H, config.HumidityAlarmList0[0].L, config.AlarmInterval));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,006,19,11,27,08,52,30#
                    System.DateTime dt = System.DateTime.UtcNow;
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#", Password, dt.ToString("yy"), dt.ToString("MM"), dt.ToString("dd"), dt.ToString("HH"), dt.ToString("mm"), dt.ToString("ss")));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,008,0110000#
                    string strExtend = config.Extend.Substring(0, 1) + (config.IsOpenACK == true ? "1" : "0") + (config.TemperatureUnit == 1 ? "1" : "0") + config.Extend.Substring(3, 4);
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},008,{1}#", Password, strExtend));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,015,1,gateway.example,54929#
                    string strServer = string.Format("*{0},015,{1},{2},{3}#", Password, Regex.IsMatch(config.IP, "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") == true ? 0 : 1, config.IP, config.Port);
                    bytes = System.Text.Encoding.ASCII.GetBytes(strServer);
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,018,5#
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},018,{1}#", Password, config.Interval));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,019,1,##【0=Auto,1=UDP,2=TCP】
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},019,{1}#", Password, config.ProtocolType));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,020,SSID,PASSWORD#
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},020,{1},{2}#", Password, config.WiFi, config.WiFiPassword));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,036,0#
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},036,{1}#", Password, config.BuzzeringTime));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    // Calibration is forced on when either offset is non-zero, and the offsets are
                    // sent with an explicit sign as in the TT18D save.
                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                    {
                        config.IsOpenCalibration = true;
                    }

                    //*CMD,050,0,-1.1,+2.2#
                    string temperatureCalibration = config.TemperatureCalibration < 0 ? config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : "+" + config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string humidityCalibration = config.HumidityCalibration < 0 ? config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : "+" + config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string strCalibration = string.Format("*{0},050,{1},{2},{3}#", Password, config.IsOpenCalibration == true ? 1 : 0, temperatureCalibration, humidityCalibration);
                    bytes = System.Text.Encoding.ASCII.GetBytes(strCalibration);
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //读取设备配置信息，用于检查设备是否保存成功！
                    if (!GetDeviceConfig(new Action<DeviceConfig>((newconfig) =>
                    {
                        bool isSucceed = newconfig != null;

                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(isSucceed);
                            }
                        }));
                    })))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Uncaught exceptions are logged with this method's name and reported as a
                    // failed save.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_WF501 => " + ex.Message);

                    IsSaving = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onSetDeviceConfig != null)
                        {
                            onSetDeviceConfig(false);
                        }
                    }));
                }
            });
            t.Start();
            return true;
        }
        #endregion


        #region TT18E
        /// <summary>
        /// 读取设备参数
        /// </summary>
        /// <returns></returns>
        public bool GetDeviceConfig_TT18E(Action<DeviceConfig> onGetDeviceConfig)
        {
            // Same sequence as GetDeviceConfig_TT18D with three differences: the 012 reply is
            // expected to hold only the APN, the server reply must have exactly four fields with
            // no HTTP or MQTT layout, and a failed server read ends the whole read with null.
            if (IsReading)
            {
                return false;
            }

            IsReading = true;

            Task t = new Task(() =>
            {
                try
                {
                    DeviceConfig config = new DeviceConfig(_Device);
                    byte[] bytes = null;

                    #region 工作模式
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    var frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 2)
                    {
                        // Working mode value, stored only when the reply has exactly two fields.
                        config.WorkingMode = System.Convert.ToInt32(frame[1]);
                    }
                    #endregion

                    #region 设备日期时间
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 7)
                    {
                        // Same date rebuilding as in the TT18D read.
                        config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(System.Convert.ToDateTime((2000 + System.Convert.ToInt32(frame[1])).ToString() + "/" +
                            System.Convert.ToInt32(frame[2]).ToString() + "/" +
                            System.Convert.ToInt32(frame[3]).ToString() + " " +
                            System.Convert.ToInt32(frame[4]).ToString() + ":" +
                            System.Convert.ToInt32(frame[5]).ToString() + ":" +
                            System.Convert.ToInt32(frame[6]).ToString()));
                    }
                    #endregion

                    #region 硬件参数
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 8)
                    {
                        // Same eight-field hardware reply as TT18D: ACK flag, button-shutdown flag
                        // and the seven-character Extend.
                        config.IsOpenACK = frame[2] == "1" ? true : false;
                        config.IsOpenButtonShutdown = frame[3] == "1" ? true : false;
                        config.Extend = frame[1] + frame[2] + frame[3] + frame[4] + frame[5] + frame[6] + frame[7];
                    }
                    #endregion

                    #region 运营商设置
                    bytes = new byte[64];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // The APN reply here has two fields, so only the APN text is stored; APN type
                    // and auth type keep their defaults.
                    if (frame != null && frame.Length == 2)
                    {
                        config.APN = frame[1];
                    }

                    bytes = new byte[64];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 3)
                    {
                        config.APNName = frame[1];
                        config.APNPassword = frame[2];
                    }

                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 4)
                    {
                        // DNS flag and two addresses, as in the TT18D read.
                        config.IsEnableDns = frame[1] == "1" ? true : false;
                        config.DNS1 = frame[2];
                        config.DNS2 = frame[3];
                    }
                    #endregion

                    #region 服务器参数
                    bytes = new byte[64];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Host and port from fields 2 and 3 of a four-field reply.
                    if (frame != null && frame.Length == 4)
                    {
                        config.IP = frame[2];
                        config.Port = System.Convert.ToInt32(frame[3]);
                    }

                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 2)
                    {
                        // Interval stored as received.
                        config.Interval = System.Convert.ToInt32(frame[1]);
                    }

                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 2)
                    {
                        // Protocol index stored as received.
                        config.ProtocolType = System.Convert.ToInt32(frame[1]);
                    }
                    #endregion

                    #region 校准参数
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 4)
                    {
                        try
                        {
                            //兼容不同系统默认小数点的区别设置
                            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                            // Calibration parsed with the same sign-and-trim rule as in the TT18D
                            // read.
                            config.IsOpenCalibration = frame[1].Trim() == "1" ? true : false;

                            string tempCalibration = frame[2].Trim();
                            if (tempCalibration.Substring(0, 1) == "-")
                            {
                                config.TemperatureCalibration = Convert.ToDouble(tempCalibration.Substring(1, tempCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                config.TemperatureCalibration = Convert.ToDouble(tempCalibration.Substring(1, tempCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }

                            string humidityCalibration = frame[3].Trim();
                            if (humidityCalibration.Substring(0, 1) == "-")
                            {
                                config.HumidityCalibration = Convert.ToDouble(humidityCalibration.Substring(1, humidityCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * -1;
                            }
                            else
                            {
                                config.HumidityCalibration = Convert.ToDouble(humidityCalibration.Substring(1, humidityCalibration.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        catch (Exception)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }
                    #endregion

                    #region 飞行模式
                    bytes = new byte[50];
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref bytes))
                    {
                        IsReading = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    frame = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (frame != null && frame.Length == 4)
                    {
                        try
                        {

                            // Flight enable flag and the two minute counts, logged with the raw
                            // reply if a count does not parse.
                            config.IsEnableFlight = frame[1] == "1" ? true : false;
                            config.InFlight = System.Convert.ToInt32(frame[2]);
                            config.OutFlight = System.Convert.ToInt32(frame[3]);
                        }
                        catch (Exception)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }
                    #endregion

                    IsReading = false;

                    // Success path: clone handed to the caller on the UI thread.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            onGetDeviceConfig((DeviceConfig)config.Clone());
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Uncaught exceptions are logged with this method's name and reported as null.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT18E => " + ex.Message);
                    IsReading = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            onGetDeviceConfig(null);
                        }
                    }));
                }
                return;
            });
            // Returns true once the task is queued.
            t.Start();
            return true;
        }

        /// <summary>
        /// 写入设备参数
        /// </summary>
        /// <returns></returns>
        public bool SetDeviceConfig_TT18E(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // Same frame order as SetDeviceConfig_TT18D, but written to address 268435456, with an
            // APN frame holding only the APN text and a single host-and-port server frame without
            // HTTP or MQTT variants.
            if (IsSaving)
            {
                return false;
            }

            IsSaving = true;

            Task t = new Task(() =>
            {
                try
                {
                    byte[] bytes = null;

                    if (IsFactory)
                    {
                        //*CMD,002,2_TT18_VS103#
                        bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#", Password, config.ID));
                        // Factory mode sends the ID first; a rejected write ends the save with
                        // false.
                        if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                        {
                            IsSaving = false;

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (onSetDeviceConfig != null)
                                {
                                    onSetDeviceConfig(false);
                                }
                            }));
                            return;
                        }
                    }

                    //*CMD,005,1#【0=Turn off，1=Turn on】
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},005,{1}#", Password, config.WorkingMode));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }


                    //*CMD,006,17,11,28,02,32,54#
                    System.DateTime dt = System.DateTime.UtcNow;
                    // Clock set from the PC's UTC time in two-digit fields.
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#", Password, dt.ToString("yy"), dt.ToString("MM"), dt.ToString("dd"), dt.ToString("HH"), dt.ToString("mm"), dt.ToString("ss")));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,008,00000000#【0＝×,1=ACK,2=New,3=11,4=1.4,5=2.x,6=,7=】
                    //第2、3位由界面设置，其它位置保持不变（如无数据则参考发送数据格式）【0=Off，1=On】
                    string strExtend = config.Extend.Substring(0, 1) + (config.IsOpenACK == true ? "1" : "0") + (config.IsOpenButtonShutdown == true ? "1" : "0") + config.Extend.Substring(3, 4);
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},008,{1}#", Password, strExtend));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,012,0,1,CMNET#【0=IP,1=IPV6,2=IPV4V6,3=IPV4&IPV6 Alternate,4=Non-IP,1=NONE,2=PAP,3=CHAP】
                    string strAPN = string.Format("*{0},012,{1}#", Password, config.APN);
                    bytes = System.Text.Encoding.ASCII.GetBytes(strAPN);
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,013,1,PASSWORD#
                    string strAPNName = string.Format("*{0},013,{1},{2}#", Password, config.APNName, config.APNPassword);
                    bytes = System.Text.Encoding.ASCII.GetBytes(strAPNName);
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,014,0,8.8.8.8,#【0=Disable DNS,1=默认ISP数据】
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},014,{1},{2},{3}#", Password, config.IsEnableDns == true ? 1 : 0, config.DNS1, config.DNS2));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,015,1,gateway.example,54929#
                    string strServer = string.Format("*{0},015,{1},{2},{3}#", Password, Regex.IsMatch(config.IP, "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") == true ? 0 : 1, config.IP, config.Port);
                    bytes = System.Text.Encoding.ASCII.GetBytes(strServer);
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,018,15#
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},018,{1}#", Password, config.Interval));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,019,1,##【0=Auto,1=UDP,2=TCP】
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},019,{1}#", Password, config.ProtocolType));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    // Calibration forced on when either offset is non-zero, then sent with an
                    // explicit sign.
                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                    {
                        config.IsOpenCalibration = true;
                    }

                    //*CMD,050,0,-1.1,+2.2#
                    string temperatureCalibration = config.TemperatureCalibration < 0 ? config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : "+" + config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string humidityCalibration = config.HumidityCalibration < 0 ? config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : "+" + config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string strCalibration = string.Format("*{0},050,{1},{2},{3}#", Password, config.IsOpenCalibration == true ? 1 : 0, temperatureCalibration, humidityCalibration);
                    bytes = System.Text.Encoding.ASCII.GetBytes(strCalibration);
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //*CMD,060,0,120,536#
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},060,{1},{2},{3}#", Password, config.IsEnableFlight == true ? 1 : 0, config.InFlight, config.OutFlight));
                    if (!TM_WriteDeviceData(0xCE, (1024 * 4 * 1024 * 64) + 4096 * 0, bytes))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                        return;
                    }

                    //读取设备配置信息，用于检查设备是否保存成功！
                    if (!GetDeviceConfig(new Action<DeviceConfig>((newconfig) =>
                    {
                        bool isSucceed = newconfig != null;

                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(isSucceed);
                            }
                        }));
                    })))
                    {
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Uncaught exceptions are logged with this method's name and reported as a
                    // failed save.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT18E => " + ex.Message);

                    IsSaving = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onSetDeviceConfig != null)
                        {
                            onSetDeviceConfig(false);
                        }
                    }));
                }
            });
            t.Start();
            return true;
        }
        #endregion

        #region 绑定事件
        #region APN
        /// <summary>
        /// Runs on every change in the APN user box, including changes made by SetControls and
        /// ShowConfig. The type and auth lists are usable only while the user or the password holds
        /// non-blank text, so clearing one box keeps them enabled while the other still has text.
        /// </summary>
        private void txtAPNName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((string.IsNullOrEmpty(txtAPNName.Text.Trim()) == false) || (string.IsNullOrEmpty(txtAPNPassword.Text.Trim()) == false))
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
        /// Mirror of the user handler; either box alone is enough to enable the lists.
        /// </summary>
        private void txtAPNPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((string.IsNullOrEmpty(txtAPNName.Text.Trim()) == false) || (string.IsNullOrEmpty(txtAPNPassword.Text.Trim()) == false))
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
        #endregion

        #region DNS
        /// <summary>
        /// Address boxes follow the checkbox. GetConfig validates them only while it is ticked,
        /// though their text is saved either way.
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
        #endregion

        #region 飞行模式
        /// <summary>
        /// Compares the displayed item text, so the literal here must match the first entry set in
        /// SetControls. Turning the mode off disables the Flight mode checkbox but keeps its ticked
        /// state and the pickers as they are, so a flight window ticked earlier is still validated
        /// and sent by GetConfig.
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
        /// Enables both picker rows together; GetConfig reads the checkbox, not the rows, to decide
        /// whether a window is sent.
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
        #endregion

        #region 按钮操作
        /// <summary>
        /// 读取设备参数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a read or save is running. Read and Save stay disabled for the whole
            // exchange and are re-enabled on every exit: failed identification, failed
            // configuration read, a refused request, or success.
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

            // Two-stage read: GetDeviceInfo identifies the device, and only inside its UI-thread
            // callback is the form reset for that type and the full configuration requested. isOK
            // is captured by that callback and overwritten there with the result of
            // GetDeviceConfig.
            bool isOK = GetDeviceInfo(new Action<Device>((device) =>
            {
                if (device == null || device.DType == DeviceType.Unknown)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;

                    Message.Show(Properties.Resources.l_085, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }

                // The identified device becomes current before the read, since GetDeviceConfig and
                // the DeviceConfig it builds depend on _Device.
                _Device = device;

                // SetControls resets every field first, so when the configuration read then fails
                // the form shows defaults rather than the previous device's values.
                SetControls(device.DType);

                //读取设备配置
                isOK = GetDeviceConfig(new Action<DeviceConfig>((config) =>
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;

                    // Null means one of the required reads failed or threw; the form keeps the
                    // defaults from SetControls.
                    if (config == null)
                    {
                        Message.Show(Properties.Resources.l_086, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        return;
                    }

                    ShowConfig(config);
                }));

                // False here means the configuration read was refused, so no callback will come
                // and the buttons are restored at once.
                if (isOK == false)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                }
            }));

            // False here means GetDeviceInfo refused to start because a read was already running,
            // so no callback will come.
            if (isOK == false)
            {
                btnRead.IsEnabled = true;
                btnSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// 写入设备参数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            #region 检查参数
            #region 写入参数
            // Save identifies the device again so _Device matches what is connected now, then
            // validates the form and writes it. A device swapped between Read and Save is picked
            // up here, and the interval range follows the new type.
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

            #region 写入工厂设备编号
            bool isOK = GetDeviceInfo(new Action<Device>((device) =>
            {
                if (device == null || device.DType == DeviceType.Unknown)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;

                    Message.Show(Properties.Resources.l_085, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }

                _Device = device;

                // GetConfig shows its own message when validation fails, so only the buttons are
                // restored here.
                DeviceConfig config = GetConfig();
                if (config == null)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    return;
                }

                // Written with the validated configuration; status is the value delivered by the
                // save's read-back, or false from any rejected frame.
                isOK = SetDeviceConfig(config, new Action<bool>((status) =>
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;

                    if (status == true)
                    {
                        #region 计算下一个ID
                        // With +1 ticked in factory mode, a successful save advances the ID for
                        // the next unit: the first two characters are kept and the remaining 13
                        // are read as a decimal number, incremented and left-padded with zeros, so
                        // 180000000000009 becomes 180000000000010. The last 13 characters must be
                        // digits; at 189999999999999 the number grows to 14 digits and the
                        // 16-character result fails the ID check on the next save.
                        if (ccbAutoAdd.Visibility == Visibility.Visible)
                        {
                            if (ccbAutoAdd.IsChecked == true)
                            {
                                string id = txtID.Text.Trim();
                                txtID.Text = id.Substring(0, 2) + System.Convert.ToString(System.Convert.ToInt64(id.Substring(2)) + 1).PadLeft(13, '0');
                            }
                        }
                        #endregion

                        Message.Show(Properties.Resources.l_087, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        return;
                    }

                    Message.Show(Properties.Resources.l_088, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }));

                // False here means the save was refused because another save was running, so no
                // callback will come.
                if (isOK == false)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                }
            }));

            // False here means GetDeviceInfo refused to start, so the buttons are restored at
            // once.
            if (isOK == false)
            {
                btnRead.IsEnabled = true;
                btnSave.IsEnabled = true;
            }
            #endregion
            #endregion
            #endregion
        }

        /// <summary>
        /// 清除所有记录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClearDataFlash_Click(object sender, RoutedEventArgs e)
        {
            // After confirmation the 500 command frame is sent on a worker task. Address 268435456
            // is used for the WF501, WF501B, WF502, WF502B and TT18_2G_S types and 805306368 for
            // all others, including when no device has been identified; the Initialize, DQ and
            // Send handlers make the same choice. The result message is shown from the worker
            // task, and the button is re-enabled on the UI thread afterwards.
            if (Message.Show(Properties.Resources.l_089, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                btnClearDataFlash.IsEnabled = false;

                Task t = new Task(() =>
                {
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},500#", Password));
                    int addr = 805306368;
                    if (_Device != null)
                    {
                        if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B || _Device.DType == DeviceType.TT18_2G_S)
                        {
                            addr = 268435456;
                        }
                    }

                    if (TM_WriteDeviceData(0xCE, addr, bytes))
                    {
                        Message.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                    else
                    {
                        Message.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnClearDataFlash.IsEnabled = true;
                    }));
                });
                t.Start();
            }
        }

        /// <summary>
        /// 初始化设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnInitialization_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same confirmation text as Clear records. In factory mode the first frame is
            // the raw text #DO instead of the password-prefixed 990 frame, and the 991 frame
            // follows in both modes. Each rejected write shows l_091, and l_090 is shown after
            // both writes whatever their outcome.
            if (Message.Show(Properties.Resources.l_089, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                btnInitialization.IsEnabled = false;

                Task t = new Task(() =>
                {
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},990,099#", Password));
                    if (IsFactory)
                    {
                        bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("#DO"));

                    }

                    // Same address choice by device type as Clear records.
                    int addr = 805306368;
                    if (_Device != null)
                    {
                        if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B || _Device.DType == DeviceType.TT18_2G_S)
                        {
                            addr = 268435456;
                        }
                    }

                    //*CMD,990,099#
                    if (!TM_WriteDeviceData(0xCE, addr, bytes))
                    {
                        Message.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                    //*CMD,991#
                    bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},991#", Password));
                    if (!TM_WriteDeviceData(0xCE, addr, bytes))
                    {
                        Message.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }

                    Message.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);

                    // Button re-enabled on the UI thread because this code runs on the worker
                    // task.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnInitialization.IsEnabled = true;
                    }));
                });
                t.Start();
            }
        }

        /// <summary>
        /// 复位
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// 关机
        /// </summary>
        /// <param name="onDQ"></param>

        private void DQ(Action<bool> onDQ)
        {
            // Sends the raw text #DQ, with no password or command number, to the address chosen by
            // device type, and hands whether the write was accepted to onDQ on the UI thread. If
            // anything inside the task throws, onDQ gets false.
            Task t = new Task(() =>
            {
                try
                {
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(string.Format("#DQ"));
                    int addr = 805306368;
                    if (_Device != null)
                    {
                        if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B || _Device.DType == DeviceType.TT18_2G_S)
                        {
                            addr = 268435456;
                        }
                    }


                    bool isOK = false;
                    if (TM_WriteDeviceData(0xCE, addr, bytes))
                    {
                        isOK = true;
                    }

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onDQ != null)
                        {
                            onDQ(isOK);
                        }

                    }));
                }
                catch (Exception)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onDQ != null)
                        {
                            onDQ(false);
                        }
                    }));
                }
            });
            t.Start();
        }

        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSendCMD_Click(object sender, RoutedEventArgs e)
        {
            // Sends the typed text as ASCII exactly as entered, with no password or framing added,
            // so the full frame must be typed, e.g. an asterisk, the password, ,018,15 and a
            // closing #.
            string strCMD = txtCMD.Text.Trim();

            btnSendCMD.IsEnabled = false;

            Task t = new Task(() =>
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(strCMD);
                // Same address choice by device type as Clear records; with no device identified
                // the default address is used.
                int addr = 805306368;
                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B || _Device.DType == DeviceType.TT18_2G_S)
                    {
                        addr = 268435456;
                    }
                }

                if (TM_WriteDeviceData(0xCE, addr, bytes))
                {
                    Message.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    Message.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                // Button re-enabled on the UI thread after the result message has been shown.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnSendCMD.IsEnabled = true;
                }));
            });
            t.Start();
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks this window until the About window closes.
            About about = new About();
            about.ShowDialog();
        }

        /// <summary>
        /// Blank or whitespace text is ignored instead of clearing the clipboard. Clipboard.SetText
        /// can throw when another process holds the clipboard, and the copy handlers catch and
        /// ignore that.
        /// </summary>
        public static void CopyToClipboard(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            Clipboard.SetText(text);
        }
        private void btnCopyCCID_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Before any read the label content is null, so ToString throws and the catch
                // makes the button do nothing.
                CopyToClipboard(labCCID.Content.ToString());
            }
            catch (Exception) { }
        }

        private void btnCopyIMEI_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CopyToClipboard(labIMEI.Content.ToString());
            }
            catch (Exception) { }
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Window_Closing, which asks for confirmation before anything is sent.
            this.Close();
        }

        /// <summary>
        /// Asks with l_092 before closing. No cancels the close; Yes holds it and starts DQ, whose
        /// callback ends the process with Environment.Exit(0) whatever the write result was.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MessageBoxResult dr = Message.Show(Properties.Resources.l_092, Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (dr == MessageBoxResult.Yes)
            {
                e.Cancel = true;
                DQ((isOK) =>
                {

                    e.Cancel = false;
                    Environment.Exit(0);
                });
            }

            if (dr == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }
        #endregion
        #endregion

        #region 公共函数
        /// <summary>
        /// 设置年列表
        /// </summary>
        /// <param name="cbb"></param>
        /// <param name="begin"></param>
        /// <param name="end"></param>
        private void SetComboBoxYear(ComboBox cbb, int begin, int end)
        {
            // Builds one string per year from begin to end inclusive, padded to four digits, so
            // 2018 to 2030 gives 13 items. Index 0 is selected, so callers set the real selection
            // afterwards.
            string[] temp = new string[end - begin + 1];
            for (int i = 0; i <= end - begin; i++)
            {
                temp[i] = (begin + i).ToString().PadLeft(4, '0');
            }
            cbb.ItemsSource = temp;
            cbb.SelectedIndex = 0;
        }

        /// <summary>
        /// 设置月列表
        /// </summary>
        /// <param name="cbb"></param>
        private void SetComboBoxMonth(ComboBox cbb)
        {
            // Twelve items 01 to 12, so the index is the month minus one.
            string[] temp = new string[12];
            for (int i = 0; i < 12; i++)
            {
                temp[i] = (i + 1).ToString().PadLeft(2, '0');
            }
            cbb.ItemsSource = temp;
            cbb.SelectedIndex = 0;
        }

        /// <summary>
        /// 设置日列表
        /// </summary>
        /// <param name="cbb"></param>
        private void SetComboBoxDay(ComboBox cbb)
        {
            // Always 31 items whatever the month; GetConfig relies on date parsing to reject days
            // a month does not have.
            string[] temp = new string[31];
            for (int i = 0; i < 31; i++)
            {
                temp[i] = (i + 1).ToString().PadLeft(2, '0');
            }
            cbb.ItemsSource = temp;
            cbb.SelectedIndex = 0;
        }

        /// <summary>
        /// 设置列表
        /// </summary>
        /// <param name="cbb"></param>
        /// <param name="start"></param>
        /// <param name="max"></param>
        private void SetComboBox(ComboBox cbb, int start, int max)
        {
            // Inclusive range padded to two digits, so 0 to 59 gives 00 to 59, 60 items, and the
            // index equals the value when start is 0.
            int sum = max - start;
            string[] temp = new string[sum + 1];
            for (int i = 0; i <= sum; i++)
            {
                temp[i] = (start + i).ToString().PadLeft(2, '0');
            }
            cbb.ItemsSource = temp;
            cbb.SelectedIndex = 0;
        }

        public string GetVersion()
        {
            try
            {
                // ToString(3) gives major.minor.build, e.g. 1.4.2; the fallback below has four
                // parts.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
            catch (Exception) { }
            return "0.0.0.0";
        }
        #endregion
    }
}
