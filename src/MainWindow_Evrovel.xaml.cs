/*
 * Configures USB-attached loggers from a WPF window. It identifies the connected device, shows
 * only the settings that device type supports, reads the current settings, validates edits and
 * writes them back as text commands. A read runs btnRead_Click → GetDeviceInfo → SetControls →
 * GetDeviceConfig_TT19 → ShowConfig. A save runs btnSave_Click → GetDeviceInfo → GetConfig →
 * SetDeviceConfig_TT19, which re-reads the device when it finishes. Device I/O runs on background
 * tasks; each one scans for, uses and closes its own USB handles and reports back through the
 * Dispatcher, while IsReading and IsSaving let at most one read and one save run at a time.
 * _Device and _DeviceConfig carry the identified device and the last shown settings between these
 * steps, and a template file in the program directory, when present, is loaded at start-up and
 * locks the settings panel.
 */
using System;
using System.Windows;
using System.Configuration;
using System.IO;
using System.Management;
using System.Globalization;
using System.Text;
using System.Timers;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Windows.Media;
using UsbConfig.Model;
using UsbConfig.Properties;
using TZONE.USBLibrary;
using Microsoft.Win32.SafeHandles;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using UsbConfig.WpfControls;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq;

namespace UsbConfig
{
    public partial class MainWindow_Evrovel : Window
    {
        /// <summary>
        /// The device found by the last successful GetDeviceInfo, stored by the read and save
        /// button callbacks; it is null until then. Its DType decides the temperature and interval
        /// limits in GetConfig, the USB address for raw commands, and whether GetDeviceConfig and
        /// SetDeviceConfig do anything at all.
        /// </summary>
        public Device _Device;
        /// <summary>
        /// The settings object last passed to ShowConfig. GetConfig writes the form into this same
        /// instance when it is non-null, so values the form never touches, such as Extend,
        /// AlarmInterval and Hardware, carry over from the last read into the next save.
        /// </summary>
        public DeviceConfig _DeviceConfig;
        /// <summary>
        /// A System.Timers.Timer, so its Elapsed handler runs on a thread-pool thread and has to
        /// marshal to the UI thread before it touches Title.
        /// </summary>
        public Timer _Timer;

        /// <summary>
        /// Set while GetDeviceInfo or GetDeviceConfig_TT19 is running; both return false instead of
        /// starting when it is already set. It is cleared before the result callback is queued, so
        /// a callback may start the next read.
        /// </summary>
        public bool IsReading;
        /// <summary>
        /// Set for the whole of SetDeviceConfig_TT19, including the verification read it triggers,
        /// so a second save cannot start while the first is still writing or re-reading.
        /// </summary>
        public bool IsSaving;
        /// <summary>
        /// True only after the read started by btnRead_Click has delivered its result. The unit
        /// radio handlers convert the shown temperatures only when it is true, so the radio changes
        /// made by ShowConfig itself leave freshly loaded values unconverted.
        /// </summary>
        public bool IsReadCompleted;
        /// <summary>
        /// In factory mode SetControls unlocks the ID box, auto-increment and the template button
        /// and offers an extra port. SetDeviceConfig_TT19 also writes the ID, and the initialize
        /// button sends a different command.
        /// </summary>
        public bool IsFactory = false;  //是否进入工厂模式
        /// <summary>
        /// Set to true by LoadConfigFile once a template file has been read.
        /// </summary>
        public bool IsWorker = false;   //是否为模板配置文件

        /// <summary>
        /// Prefixed to every settings and control command as "*{Password},NNN,...#", so it must
        /// match what the device accepts.
        /// </summary>
        public string Password = "000000";
        /// <summary>
        /// Used for the title-bar clock and for the device time box.
        /// </summary>
        public string TimeFormat = "yyyy/MM/dd HH:mm:ss";
        /// <summary>
        /// Reads and writes DeviceConfig as XML for the template file handled by LoadConfigFile and
        /// SaveConfigFile.
        /// </summary>
        public XmlSerializer ConfigTempXmlConvert = new XmlSerializer(typeof(DeviceConfig));
        
        /// <summary>
        /// Sets up the window in a fixed order: title clock, factory colouring on Loaded, a default
        /// layout for TT19EX, then the optional template. The template calls SetControls again with
        /// its own device type, so it overrides the default layout.
        /// </summary>
        public MainWindow_Evrovel()
        {
            InitializeComponent();

            IsReading = false;
            IsSaving = false;

            // One-second period, so the clock in the title ticks once per second.
            _Timer = new Timer(1000);
            _Timer.Elapsed += delegate {

                // Invoke blocks the timer thread until the title is set, because Title belongs to
                // the UI thread and cannot be written from the timer thread.
                this.Dispatcher.Invoke(new Action(() =>
                 {
                     // Factory mode adds a bracketed resource text after the program name. Both
                     // forms append the assembly version, a fixed customer tag and the local time.
                     if (IsFactory)
                         this.Title = Properties.Resources.l_001 + "[" + Properties.Resources.l_098 + "]" + " v" + GetVersion() + "  [Morgan的客户:Evrovel]  " + DateTime.Now.ToString(TimeFormat);
                     else
                         this.Title = Properties.Resources.l_001 + " v" + GetVersion() + "  [Morgan的客户:Evrovel]  " + DateTime.Now.ToString(TimeFormat);
                 }));

            };
            _Timer.Start();

            // The factory colours are applied on Loaded, so IsFactory is read when the window
            // appears rather than during construction.
            this.Loaded += (sender, e) =>
            {
                if (IsFactory)
                {
                    // One brush is shared by the window, the toolbar and six buttons, so factory
                    // mode is obvious at a glance.
                    SolidColorBrush stb = new SolidColorBrush(Color.FromArgb(255, 199, 237, 204));
                    this.Background = stb;
                    tbarMenu.Background = stb;

                    btnRead.Background = stb;
                    btnSave.Background = stb;
                    btnInitialize.Background = stb;
                    btnDFU.Background = stb;
                    btnInfo.Background = stb;
                    btnExit.Background = stb;
                }
            };

            // Gives the form a complete layout before any device is read, so the fields can be
            // used to build a template without a device.
            SetControls(DeviceType.TT19EX);
            // Must follow SetControls: a template, if found, redraws the layout for its own type
            // and fills it.
            InitConfigFile();
        }

        #region 功能设置

        /// <summary>
        /// Resets every input to its default and then shows only the panels the given device type
        /// supports. ShowConfig and GetConfig both test visibility, so they then read and write
        /// just those settings. It runs at start-up, after each device identification (unless a
        /// template is loaded) and when a template is loaded. firmwareVersion decides which
        /// recording-interval editor the TT19 family gets. Any exception is swallowed, which can
        /// leave the layout partly reset.
        /// </summary>
        public void SetControls(DeviceType deviceType,string firmwareVersion =null)
        {
            try
            {
                // Falls back to 1.0 whenever the text is missing or is not a version: new
                // Version(null) throws and the catch keeps the default. 1.0 is below 1.7, so such
                // devices get the older editor with a free-text interval and a package count.
                // "1.7" or "1.8.2" gets the combo editors instead.
                Version FirmwareVersion = new Version("1.0");
                try
                {
                    FirmwareVersion = new Version(firmwareVersion);
                }
                catch (Exception e)
                {

                }

                // Save stays disabled until ShowConfig has filled the form. For an Unknown type
                // nothing else changes, so the previous layout stays on screen.
                btnSave.IsEnabled = false;
                if (deviceType == DeviceType.Unknown)
                {
                    return;
                }

                // Only factory mode may edit the ID or save templates; otherwise the ID shown is
                // the one read from the device.
                if (!IsFactory)
                {
                    txtID.IsEnabled = false;
                    ccbAutoAdd.Visibility = Visibility.Hidden;
                    btnConfigTemp.Visibility = Visibility.Hidden;
                }
                else
                {
                    txtID.IsEnabled = true;
                    ccbAutoAdd.Visibility = Visibility.Visible;
                    btnConfigTemp.Visibility = Visibility.Visible;
                }
                // The ID and device time are cleared so nothing from a previous device stays
                // visible until ShowConfig fills them again.
                txtID.Text = "";
                txtDeviceDateTime.Text = "";
                txtDeviceDateTime.IsEnabled = false;

                txtIP.Text = "";
                txtPort.Text = "";

                // Recording interval options in minutes. The TT19 family gets five fixed choices;
                // every other type gets 1 to 60.
                switch (deviceType)
                {
                    case DeviceType.TT19:
                    case DeviceType.TT19SI:
                    case DeviceType.TT19EX:
                    case DeviceType.TT19SE:
                        {
                            // SelectedIndex 1 selects "10". txtRecordingInterval gets "5" for the
                            // older-firmware editor, which is shown or hidden below.
                            string[] pItems = new string[] { "5", "10", "15", "30", "60" };
                            cbbRecordingInterval.ItemsSource = pItems;
                            cbbRecordingInterval.SelectedIndex = 1;

                            txtRecordingInterval.Text = "5";
                        }
                        break;
                    default:
                        {
                            // Builds "1" through "60"; SelectedIndex 1 therefore selects "2", not
                            // "10".
                            List<string> pItems = new List<string>();
                            for (int i = 0; i < 60; i++)
                            {
                                pItems.Add((i + 1).ToString());
                            }
                            string[] ps_s = pItems.ToArray();

                            cbbRecordingInterval.ItemsSource = ps_s;
                            cbbRecordingInterval.SelectedIndex = 1;

                            txtRecordingInterval.Text = "5";
                        }
                        break;
                }

                // Starts with all five values. SetReportingInterval later keeps only the multiples
                // of the chosen recording interval.
                string[] intervals = new string[] { "5", "10", "15", "30", "60" };
                cbbReportingInterval.ItemsSource = intervals;
                cbbReportingInterval.SelectedIndex = 1;

                // Order matters: the selected index is stored as ProtocolType, so 0 means UDP and
                // 1 means TCP, which is also the default here.
                cbbTCPUDP.ItemsSource = new string[] { "UDP", "TCP" };
                cbbTCPUDP.SelectedIndex = 1;

                txtHttpURL.Text = "";
                txtHttpPort.Text = "";

                txtMqttIP.Text = "";
                txtMqttPort.Text = "";
                txtMqttPublishTopic.Text = "";
                txtMqttSubscribeTopic.Text = "";
                txtMqttUserName.Text = "";
                txtMqttPassword.Text = "";

                // All three server groups start collapsed; ShowConfig reveals exactly one of them
                // from the Hardware string.
                gTcp.Visibility = Visibility.Collapsed;
                gHttp.Visibility = Visibility.Collapsed;
                gMqtt.Visibility = Visibility.Collapsed;

                // The list order is the stored code. ShowConfig and GetConfig use SelectedIndex as
                // APNType and APNAuthType, so reordering entries changes what is sent to the
                // device.
                cbbAPNType.ItemsSource = new string[] { "IP", "IPV6", "IPV4V6", "Non-IP" };
                cbbAuthType.ItemsSource = new string[] { "NONE", "PAP", "CHAP" };
                txtAPN.Text = "";
                txtAPNName.Text = "";
                txtAPNPassword.Text = "";
                // DNS starts switched off with both address boxes disabled. ccbDNS_Click and
                // ShowConfig keep the boxes' enabled state in step with the check box.
                ccbDNS.IsChecked = false;
                txtDNS1.Text = "";
                txtDNS2.Text = "";
                txtDNS1.IsEnabled = false;
                txtDNS2.IsEnabled = false;

                txtTempCalibration.Text = "0";
                txtRHCalibration.Text = "0";

                //飞行模式
                ccbFlight.IsChecked = false;

                // The flight start pickers cover the years 2018 to 2030 and select the current
                // date and time by position. Each list starts at its lowest value, so the index is
                // Year - 2018, Month - 1 and Day - 1, while Hour and Minute are used directly.
                SetComboBoxYear(cbbInflight_y, 2018, 2030);
                SetComboBoxMonth(cbbInflight_mm);
                SetComboBoxDay(cbbInflight_d);
                SetComboBox(cbbInflight_h, 0, 23);
                SetComboBox(cbbInflight_m, 0, 59);
                cbbInflight_y.SelectedIndex = (int)DateTime.Now.Year - 2018;
                cbbInflight_mm.SelectedIndex = (int)DateTime.Now.Month - 1;
                cbbInflight_d.SelectedIndex = (int)DateTime.Now.Day - 1;
                cbbInflight_h.SelectedIndex = (int)DateTime.Now.Hour;
                cbbInflight_m.SelectedIndex = (int)DateTime.Now.Minute;
                // Both pickers stay disabled until ccbFlight is checked.
                layoutInflight.IsEnabled = false;

                // The end pickers are built and preset the same way, so the start and the end both
                // show the current minute.
                SetComboBoxYear(cbbOutflight_y, 2018, 2030);
                SetComboBoxMonth(cbbOutflight_mm);
                SetComboBoxDay(cbbOutflight_d);
                SetComboBox(cbbOutflight_h, 0, 23);
                SetComboBox(cbbOutflight_m, 0, 59);
                cbbOutflight_y.SelectedIndex = (int)DateTime.Now.Year - 2018;
                cbbOutflight_mm.SelectedIndex = (int)DateTime.Now.Month - 1;
                cbbOutflight_d.SelectedIndex = (int)DateTime.Now.Day - 1;
                cbbOutflight_h.SelectedIndex = (int)DateTime.Now.Hour;
                cbbOutflight_m.SelectedIndex = (int)DateTime.Now.Minute;
                layoutOutflight.IsEnabled = false;

                // Defaults the shutdown choice to the first option; ShowConfig overrides it when
                // the shutdown panel is visible.
                rbtnButtonShutdown1.IsChecked = true;

                // Port suggestions only. GetConfig reads txtPort.Text, not the selection, so a
                // typed port is still accepted.
                if (IsFactory)
                    txtPort.ItemsSource = new string[] { "6666", "18801" };
                else
                    txtPort.ItemsSource = new string[] { "18801" };
                txtPort.SelectedIndex = 0;

                //设置默认值或不可动态改变部分
                layoutWiFi.Visibility = Visibility.Hidden;
                // Every optional panel is hidden here and each device branch below reveals its
                // own, so a panel missing from a branch stays hidden. No branch in this method
                // reveals WiFi or flight.
                layoutAPN.Visibility = Visibility.Hidden;
                layoutWorkingMode.Visibility = Visibility.Hidden;
                layoutFlight.Visibility = Visibility.Hidden;
                layoutShutdown.Visibility = Visibility.Hidden;

                // Both interval editors start hidden. The firmware check below shows exactly one
                // of them for the TT19 family and neither for other types.
                txtRecordingInterval.Visibility = Visibility.Hidden;
                cbbRecordingInterval.Visibility = Visibility.Hidden;
                layoutReportingInterval.Visibility = Visibility.Hidden;
                layoutMultiplePackagesCount.Visibility = Visibility.Hidden;

                // The temperature groups are collapsed and their headers reset to generic texts,
                // so a previous device's channel labels do not remain.
                gbTemperatureUnit.Visibility = Visibility.Collapsed;
                gbTempRh.Visibility = Visibility.Collapsed;
                gbTempRh.Header = Properties.Resources.l_027;
                layoutRH.Visibility = Visibility.Hidden;

                gbTempRh1.Visibility = Visibility.Collapsed;
                gbLight.Visibility = Visibility.Collapsed;
                gbVibration.Visibility = Visibility.Collapsed;
                layoutRH1.Visibility = Visibility.Hidden;
                gbTempCalibration.Visibility = Visibility.Collapsed;
                gbTempCalibration.Header = Properties.Resources.l_045;
                layoutRHCalibration.Visibility = Visibility.Hidden;
                gbTempCalibration1.Visibility = Visibility.Collapsed;
                layoutRHCalibration1.Visibility = Visibility.Hidden;
                // These two buttons stay hidden for every type handled in this method.
                btnPDF.Visibility = Visibility.Hidden;
                gbGps.Visibility = Visibility.Collapsed;
                labGPSOpen.Content = Properties.Resources.l_119;
                btnClearDataFlash.Visibility = Visibility.Hidden;

                // TT19 and TT19SI have one temperature/humidity channel plus light and vibration
                // alarms, APN, working mode and button shutdown; only TT19 also gets the GPS
                // group.
                if (deviceType == DeviceType.TT19 || deviceType == DeviceType.TT19SI)
                {
                    layoutAPN.Visibility = Visibility.Visible;

                    gbTemperatureUnit.Visibility = Visibility.Visible;
                    gbTempRh.Visibility = Visibility.Visible;
                    gbTempRh.Header = Properties.Resources.l_109;
                    layoutRH.Visibility = Visibility.Visible;
                    layoutWorkingMode.Visibility = Visibility.Visible;
                    layoutShutdown.Visibility = Visibility.Visible;

                    cbbWorkingMode.ItemsSource = new string[] { "Turn off", "Turn on" };

                    // TT19 shows the GPS switch but hides the open-time box, so GetConfig skips
                    // the 60–300 check and stores a fixed time instead.
                    if (deviceType == DeviceType.TT19)
                    {
                        gbGps.Visibility = Visibility.Visible;
                        labGPSOpen.Content = Properties.Resources.l_128;
                        txtGPSOpenTime.Visibility = Visibility.Hidden;
                        labGPSOpenTime.Visibility = Visibility.Hidden;
                    }

                    gbLight.Visibility = Visibility.Visible;
                    gbVibration.Visibility = Visibility.Visible;
                    gbTempCalibration.Visibility = Visibility.Visible;
                    gbTempCalibration.Header = Properties.Resources.l_111;
                    layoutRHCalibration.Visibility = Visibility.Visible;

                    // From firmware 1.7 on, working mode is read-only and the interval is chosen
                    // from combos, with the reporting interval combo standing in for the package
                    // count. Older firmware gets an editable working mode, a free-text interval
                    // and a free-text package count.
                    if (FirmwareVersion.CompareTo(new Version("1.7")) >= 0)
                    {
                        cbbWorkingMode.IsEnabled = false;
                        cbbRecordingInterval.Visibility = Visibility.Visible;
                        layoutReportingInterval.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        cbbWorkingMode.IsEnabled = true;
                        txtRecordingInterval.Visibility = Visibility.Visible;
                        layoutMultiplePackagesCount.Visibility = Visibility.Visible;
                    }
                }
                else if (deviceType == DeviceType.TT19EX || deviceType == DeviceType.TT19SE)
                {
                    // TT19EX and TT19SE add a second channel with its own calibration and
                    // otherwise match the branch above. The second channel is temperature only,
                    // because layoutRH1 stays hidden, and only TT19EX gets GPS.
                    layoutAPN.Visibility = Visibility.Visible;

                    gbTemperatureUnit.Visibility = Visibility.Visible;
                    gbTempRh.Visibility = Visibility.Visible;
                    gbTempRh.Header = Properties.Resources.l_109;
                    layoutRH.Visibility = Visibility.Visible;
                    gbTempRh1.Visibility = Visibility.Visible;
                    gbTempRh1.Header = Properties.Resources.l_127;

                    layoutWorkingMode.Visibility = Visibility.Visible;
                    layoutShutdown.Visibility = Visibility.Visible;

                    cbbWorkingMode.ItemsSource = new string[] { "Turn off", "Turn on" };

                    if (deviceType == DeviceType.TT19EX)
                    {
                        gbGps.Visibility = Visibility.Visible;
                        labGPSOpen.Content = Properties.Resources.l_128;
                        txtGPSOpenTime.Visibility = Visibility.Hidden;
                        labGPSOpenTime.Visibility = Visibility.Hidden;
                    }

                    gbLight.Visibility = Visibility.Visible;
                    gbVibration.Visibility = Visibility.Visible;
                    gbTempCalibration.Visibility = Visibility.Visible;
                    gbTempCalibration.Header = Properties.Resources.l_111;
                    layoutRHCalibration.Visibility = Visibility.Visible;
                    // The second calibration shows temperature only; layoutRHCalibration1 stays
                    // hidden, so its humidity offset is neither checked nor stored.
                    gbTempCalibration1.Visibility = Visibility.Visible;
                    gbTempCalibration1.Header = Properties.Resources.l_112;

                    // Same firmware split as for TT19 and TT19SI.
                    if (FirmwareVersion.CompareTo(new Version("1.7")) >= 0)
                    {
                        cbbWorkingMode.IsEnabled = false;
                        cbbRecordingInterval.Visibility = Visibility.Visible;
                        layoutReportingInterval.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        cbbWorkingMode.IsEnabled = true;
                        txtRecordingInterval.Visibility = Visibility.Visible;
                        layoutMultiplePackagesCount.Visibility = Visibility.Visible;
                    }
                }
            }
            catch(Exception e)
            {

            }
        }

        /// <summary>
        /// Copies a settings object into the controls SetControls has shown, so SetControls must
        /// already have run for the same device type. With isLoadingTemplate only the template's ID
        /// is taken and the device identity fields are skipped. Otherwise the identity fields are
        /// filled and, if a template has locked gDeviceConfig, the method stops there so the
        /// template's settings stay on screen. A full pass keeps the object in _DeviceConfig at the
        /// end, and any exception is shown in a message box.
        /// </summary>
        public void ShowConfig(DeviceConfig config, bool isLoadingTemplate = false)
        {
            try
            {
                // Enables saving as soon as any settings are shown, even if a later step throws.
                btnSave.IsEnabled = true;

                if (isLoadingTemplate)
                {
                    // The template's two IdRange parts are joined into one ID and auto-increment
                    // is ticked, so successive saves number devices from that ID. GetConfig still
                    // requires the joined text to be ten characters of 0-9 or A-Z.
                    txtID.Text = config.IdRange[0] + config.IdRange[1];
                    ccbAutoAdd.IsChecked = true;
                }
                else
                {
                    //Device
                    labHardware.Text = config.Hardware;
                    // The CCID and IMEI rows are shown only when the device reported a value.
                    if (!string.IsNullOrWhiteSpace(config.CCID))
                    {
                        this.layoutCCID.Visibility = Visibility.Visible;
                        labCCID.Content = config.CCID;
                    }
                    else
                    {
                        this.layoutCCID.Visibility = Visibility.Hidden;
                    }

                    if (!string.IsNullOrWhiteSpace(config.IMEI))
                    {
                        this.layoutIMEI.Visibility = Visibility.Visible;
                        this.labIMEI.Content = config.IMEI;
                    }
                    else
                    {
                        this.layoutIMEI.Visibility = Visibility.Hidden;
                    }


                    txtID.Text = config.ID;
                    // The device clock arrives as a timestamp and is shown in TimeFormat through
                    // DateTimeUtil.
                    txtDeviceDateTime.Text = DateTimeUtil.GetDateTime(config.DeviceDateTime).ToString(TimeFormat);
                    // With a template loaded only the identity fields refresh. _DeviceConfig keeps
                    // the template object from LoadConfigFile, and GetConfig later writes into
                    // that object.
                    if (!gDeviceConfig.IsEnabled)
                        return;
                }

                //温度单位
                rbtnTemperatureUnit0.IsChecked = true;
                // Celsius is selected first, and Fahrenheit only when the unit group is visible
                // and TemperatureUnit is 1. The radios' Checked handlers run here too, but they do
                // nothing while IsReadCompleted is false.
                if (gbTemperatureUnit.Visibility == Visibility.Visible)
                {
                    if (config.TemperatureUnit == 1)
                    {
                        rbtnTemperatureUnit1.IsChecked = true;
                    }
                }

                //RecordingInterval
                string[] pItems;
                // pSelectIndex holds an interval in minutes, not a list position. The loop takes
                // the first option not below Interval, rounding up: Interval 12 gives 15 and
                // Interval 10 gives 10. If Interval exceeds every option, for example 90 with the
                // five-value list, the initial 5 remains.
                int pSelectIndex=5;
                // The same option lists SetControls builds, needed here for the rounding.
                if (config.DType == DeviceType.TT19 || config.DType == DeviceType.TT19EX || config.DType == DeviceType.TT19SI || config.DType == DeviceType.TT19SE)
                {
                    pItems = new string[] { "5", "10", "15", "30", "60" };
                    
                }
                else
                {
                    List<string> psItems = new List<string>();
                    for (int i = 0; i < 60; i++)
                    {
                        psItems.Add((i + 1).ToString());
                    }
                    pItems = psItems.ToArray();
                }

                for (int i = 0; i < pItems.Length; i++)
                {
                    if (config.Interval <= Convert.ToInt32(pItems[i]))
                    {
                        pSelectIndex = Convert.ToInt32(pItems[i]);
                        break;
                    }
                }

                // The free-text editor shows the exact stored interval. The combo gets the rounded
                // value, and the reporting list is narrowed to its multiples. Setting
                // SelectedValue also raises SelectionChanged, which narrows the list as well.
                if (cbbRecordingInterval.Visibility != Visibility.Visible)
                {
                    txtRecordingInterval.Text = config.Interval.ToString();
                }
                else
                {
                    cbbRecordingInterval.SelectedValue = pSelectIndex.ToString();
                    SetReportingInterval(pSelectIndex);
                }

                //Server
                gTcp.Visibility = Visibility.Collapsed;
                gHttp.Visibility = Visibility.Collapsed;
                gMqtt.Visibility = Visibility.Collapsed;

                // The server group follows the Hardware string, tested case-insensitively: HTTP
                // first, then MQTT, otherwise plain TCP/UDP. GetDeviceConfig_TT19 and
                // SetDeviceConfig_TT19 use the same test, so the three must stay in step.
                if (config.Hardware.ToUpper().Contains("HTTP"))
                {
                    gHttp.Visibility = Visibility.Visible;

                    txtHttpURL.Text = config.HttpUrl;
                    // HTTP and MQTT share config.Port with the plain server, because the device
                    // holds a single server entry that is read and written through command 015.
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
                    // The protocol index comes straight from the device: 0 selects UDP and 1
                    // selects TCP.
                    cbbTCPUDP.SelectedIndex = config.ProtocolType;
                }

                //WiFi
                if (layoutWiFi.Visibility == Visibility.Visible)
                {
                    // Applied only when the WiFi row is visible, which no branch of SetControls
                    // makes it.
                    txtWiFiName.Text = config.WiFi;
                    txtWiFiPassword.Text = config.WiFiPassword;
                }

                //APN
                if (layoutAPN.Visibility == Visibility.Visible)
                {
                    // The stored codes are used directly as list positions.
                    cbbAPNType.SelectedIndex = (int)config.APNType;
                    cbbAuthType.SelectedIndex = (int)config.APNAuthType;
                    txtAPN.Text = config.APN;
                    txtAPNName.Text = config.APNName;
                    txtAPNPassword.Text = config.APNPassword;
                }

                // DNS values are shown whatever the visibility, and the address boxes are enabled
                // only when DNS is on, matching ccbDNS_Click.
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

                //温度校准
                if (gbTempCalibration.Visibility == Visibility.Visible)
                {
                    // Offsets are stored in °C and shown through SetTemperature, which uses the
                    // formula for absolute temperatures: a stored 2 shows as 35.6 when Fahrenheit
                    // is selected. Humidity offsets are shown unchanged.
                    txtTempCalibration.Text = SetTemperature(config.TemperatureCalibration).ToString();
                    txtRHCalibration.Text = config.HumidityCalibration.ToString();
                }
                if (gbTempCalibration1.Visibility == Visibility.Visible)
                {
                    txtTempCalibration1.Text = SetTemperature(config.TemperatureCalibration1).ToString();
                    txtRHCalibration1.Text = config.HumidityCalibration1.ToString();
                }

                //飞行模式

                if (layoutFlight.Visibility == Visibility.Visible)
                {
                    // Only reached when the flight panel is visible, which no branch of
                    // SetControls makes it.
                    ccbFlight.IsChecked = config.IsEnableFlight;

                    if (config.IsEnableFlight)
                    {
                        layoutInflight.IsEnabled = true;
                        layoutOutflight.IsEnabled = true;

                        // The times are relative to now: InFlight is the number of minutes until
                        // the start, and OutFlight the number of minutes from the start to the
                        // end. With InFlight 90 and OutFlight 30 at 10:00, the pickers show 11:30
                        // and 12:00.
                        if (config.InFlight > 0)
                        {
                            DateTime fi = DateTime.Now.AddMinutes(config.InFlight);
                            cbbInflight_y.SelectedIndex = fi.Year - 2018;
                            cbbInflight_mm.SelectedIndex = fi.Month - 1;
                            cbbInflight_d.SelectedIndex = fi.Day - 1;
                            cbbInflight_h.SelectedIndex = fi.Hour;
                            cbbInflight_m.SelectedIndex = fi.Minute;
                        }
                        // Applied for zero as well, which gives an end equal to the start.
                        if (config.OutFlight >= 0)
                        {
                            //有些特殊要求出飞时间为0
                            DateTime fo = DateTime.Now.AddMinutes(config.InFlight + config.OutFlight);
                            cbbOutflight_y.SelectedIndex = fo.Year - 2018;
                            cbbOutflight_mm.SelectedIndex = fo.Month - 1;
                            cbbOutflight_d.SelectedIndex = fo.Day - 1;
                            cbbOutflight_h.SelectedIndex = fo.Hour;
                            cbbOutflight_m.SelectedIndex = fo.Minute;
                        }
                    }
                    else
                    {
                        layoutInflight.IsEnabled = false;
                        layoutOutflight.IsEnabled = false;
                    }
                }

                //WorkingMode、EnableFlight
                cbbWorkingMode.SelectedIndex = (int)config.WorkingMode;

                // rbtnButtonShutdown1 stands for IsOpenButtonShutdown true and rbtnButtonShutdown2
                // for false; GetConfig reads only the first radio.
                if (layoutShutdown.Visibility == Visibility.Visible)
                {
                    if (config.IsOpenButtonShutdown)
                        rbtnButtonShutdown1.IsChecked = true;
                    else
                        rbtnButtonShutdown2.IsChecked = true;
                }

                //ReportingInterval
                if (layoutReportingInterval.Visibility == Visibility.Visible)
                {
                    // The reporting interval is rebuilt as package count × recording interval and
                    // rounded up to a listed value: 3 packages at 10 minutes gives 30. The value
                    // is selected only if it is among the multiples SetReportingInterval left,
                    // here 10, 30 and 60.
                    int reportingInterval = config.MultiplePackagesCount * pSelectIndex;

                    for (int i = 0; i < pItems.Length; i++)
                    {
                        if (reportingInterval <= Convert.ToInt32(pItems[i]))
                        {
                            reportingInterval = Convert.ToInt32(pItems[i]);
                            break;
                        }
                    }

                    cbbReportingInterval.SelectedValue = reportingInterval.ToString();
                }

                //MPC
                if (layoutMultiplePackagesCount.Visibility == Visibility.Visible)
                {
                    // The older editor shows the stored package count directly.
                    txtMultiplePackagesCount.Text = config.MultiplePackagesCount.ToString();
                }

                //alarm control   告警条件
                if (gbTempRh.Visibility == Visibility.Visible)
                {
                    //温度
                    if (config.TemperatureAlarmList0 != null && config.TemperatureAlarmList0.Count() > 0)
                    {
                        // Only the first entry of each alarm list is used. Temperature limits pass
                        // through SetTemperature for the chosen unit, and humidity limits are
                        // shown as stored. The enable box's Checked and Unchecked handlers turn
                        // the limit boxes on or off.
                        AlarmSetting value = config.TemperatureAlarmList0[0];
                        if (value.IsEnable)
                        {
                            ccbT.IsChecked = true;
                        }
                        else
                        {
                            ccbT.IsChecked = false;
                        }
                        txtHT.Text = SetTemperature(value.H).ToString();
                        txtLT.Text = SetTemperature(value.L).ToString();
                    }
                    //湿度
                    if (config.HumidityAlarmList0 != null && config.HumidityAlarmList0.Count() > 0)
                    {
                        AlarmSetting value = config.HumidityAlarmList0[0];
                        if (value.IsEnable)
                        {
                            ccbRH.IsChecked = true;
                        }
                        else
                        {
                            ccbRH.IsChecked = false;
                        }
                        txtHH.Text = value.H.ToString();
                        txtLH.Text = value.L.ToString();
                    }
                }

                // The second channel follows the same rules as the first, reading
                // TemperatureAlarmList1 and HumidityAlarmList1.
                if (gbTempRh1.Visibility == Visibility.Visible)
                {
                    //温度
                    if (config.TemperatureAlarmList1 != null && config.TemperatureAlarmList1.Count() > 0)
                    {
                        AlarmSetting value = config.TemperatureAlarmList1[0];
                        if (value.IsEnable)
                        {
                            ccbT1.IsChecked = true;
                        }
                        else
                        {
                            ccbT1.IsChecked = false;
                        }
                        txtHT1.Text = SetTemperature(value.H).ToString();
                        txtLT1.Text = SetTemperature(value.L).ToString();
                    }
                    //湿度
                    if (config.HumidityAlarmList1 != null && config.HumidityAlarmList1.Count() > 0)
                    {
                        AlarmSetting value = config.HumidityAlarmList1[0];
                        if (value.IsEnable)
                        {
                            ccbRH1.IsChecked = true;
                        }
                        else
                        {
                            ccbRH1.IsChecked = false;
                        }
                        txtHH1.Text = value.H.ToString();
                        txtLH1.Text = value.L.ToString();
                    }
                }

                //光感控制
                if (gbLight.Visibility == Visibility.Visible)
                {
                    // Light limits are shown unconverted; both high and low are used.
                    if (config.LightAlarmList != null && config.LightAlarmList.Count() > 0)
                    {
                        //光照
                        AlarmSetting value = config.LightAlarmList[0];
                        if (value.IsEnable)
                        {
                            ccbLight.IsChecked = true;
                        }
                        else
                        {
                            ccbLight.IsChecked = false;
                        }
                        txtHighLight.Text = value.H.ToString();
                        txtlowLight.Text = value.L.ToString();
                    }
                }

                //震动控制
                if (gbVibration.Visibility == Visibility.Visible)
                {
                    // Vibration has a high limit only; the low value of its AlarmSetting is not
                    // shown.
                    if (config.VibrationAlarmlist != null && config.VibrationAlarmlist.Count() > 0)
                    {
                        //震动
                        AlarmSetting value = config.VibrationAlarmlist[0];
                        if (value.IsEnable)
                        {
                            ccbVibration.IsChecked = true;
                        }
                        else
                        {
                            ccbVibration.IsChecked = false;
                        }
                        txtHighVibration.Text = value.H.ToString();
                    }
                }

                // The unit labels and calibration range texts are reset to Celsius first and
                // switched only for Fahrenheit. The two ranges match GetConfig's calibration
                // bounds: -5 × 1.8 + 32 = 23 and 5 × 1.8 + 32 = 41.
                labHT.Content = "℃";
                labLT.Content = "℃";

                labHT1.Content = "℃";
                labLT1.Content = "℃";

                labTempCalibration.Content = "℃      [-5 ~ 5]℃";
                labTempCalibration1.Content = "℃      [-5 ~ 5]℃";

                if (gbTemperatureUnit.Visibility == Visibility.Visible)
                {
                    if (config.TemperatureUnit == 1)
                    {
                        labHT.Content = "℉";
                        labLT.Content = "℉";

                        labHT1.Content = "℉";
                        labLT1.Content = "℉";

                        labTempCalibration.Content = "℉      [23 ~ 41]℉";
                        labTempCalibration1.Content = "℉      [23 ~ 41]℉";
                    }
                }

                if (gbGps.Visibility == Visibility.Visible)
                {
                    // A positive GpsOpenTime ticks the GPS box, and only then is the time box
                    // filled; unticking the box through ccbGPSOpenTime_Unchecked resets the text
                    // to 0.
                    if (config.GpsOpenTime > 0)
                    {
                        ccbGPSOpenTime.IsChecked = true;
                        txtGPSOpenTime.Text = config.GpsOpenTime.ToString();
                    }
                    else
                    {
                        ccbGPSOpenTime.IsChecked = false;
                    }
                }

                // Stored last, so a failure earlier in this method leaves _DeviceConfig at its
                // previous value.
                this._DeviceConfig = config;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
        
        /// <summary>
        /// Validates the form and turns it into a DeviceConfig, returning null after a warning at
        /// the first failed check. The checks follow the panels SetControls made visible, so hidden
        /// settings are neither validated nor, in most cases, updated. Temperatures typed in
        /// Fahrenheit are converted back to °C through GetTemperature. The values are written into
        /// _DeviceConfig when it exists, so the returned object is that same instance. Called from
        /// btnSave_Click after _Device has been refreshed, and from SaveConfigFile.
        /// </summary>
        public DeviceConfig GetConfig()
        {
            try
            {
                //设备ID必须为10位的字母或数字
                if (!Regex.IsMatch(txtID.Text.Trim(), @"^[0-9A-Z]{10}$"))
                {
                    // The trimmed ID must be exactly ten characters of digits or upper-case
                    // letters: "A1B2C3D4E5" passes, while "a1b2c3d4e5" and a nine-character ID
                    // fail.
                    MessageBox.Show(string.Format("ID is error"),
                        Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }

                // Each APN field may hold at most 27 characters after trimming; 28 or more is
                // rejected.
                if (layoutAPN.Visibility == Visibility.Visible)
                {
                    if (txtAPN.Text.Trim().Length >= 28)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_061 + " {0}", 28),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtAPNName.Text.Trim().Length >= 28)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_062 + " {0}", 28),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtAPNPassword.Text.Trim().Length >= 28)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_063 + " {0}", 28),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                if (layoutWiFi.Visibility == Visibility.Visible)
                {
                    //WiFiName 
                    //0 ~ 63 char
                    if (txtWiFiName.Text.Trim().Length < 0 ||
                        txtWiFiName.Text.Trim().Length > 63 ||
                        txtWiFiName.Text.Trim().Contains("#")
                        )
                    {
                        // Names longer than 63 characters or containing '#' are rejected. '#' ends
                        // every command sent to the device, and GetCmdPackage cuts replies at the
                        // first '#', so it cannot travel inside a field.
                        MessageBox.Show(Properties.Resources.l_064,
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }

                    //WiFi Password
                    //0 ~ 63 char
                    if (txtWiFiPassword.Text.Trim().Length < 0 ||
                        txtWiFiPassword.Text.Trim().Length > 63 ||
                        txtWiFiPassword.Text.Trim().Contains("#")
                        )
                    {
                        // The WiFi password follows the same rules as the name.
                        MessageBox.Show(Properties.Resources.l_065,
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                }

                //告警条件相关 ###############################################################
                double minTemperature = -40;
                // The default limits are -40 to 125 °C, and the TT19 family widens them to -200 to
                // 1400 °C. While no device has been identified, the default limits apply.
                double maxTemperature = 125;

                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19EX ||
                        _Device.DType == DeviceType.TT19SI || _Device.DType == DeviceType.TT19SE)
                    {
                        minTemperature = -200;
                        maxTemperature = 1400;
                    }
                }

                //温度告警阀值 单位°C，单位选择
                //-40 ~ 125
                if (rbtnTemperatureUnit1.IsChecked.GetValueOrDefault())
                {
                    // The limits are converted when Fahrenheit is selected: -40 stays -40, 125
                    // becomes 257, and the TT19 range becomes -328 to 2552.
                    minTemperature = Convert.ToDouble(Math.Round((minTemperature * 1.8) + 32, 1));
                    maxTemperature = Convert.ToDouble(Math.Round((maxTemperature * 1.8) + 32, 1));
                }

                if (gbTempRh.Visibility == Visibility.Visible)
                {
                    // High and low must each lie within the limits, and high must be strictly
                    // greater than low, so equal values are rejected. Any exception from parsing
                    // ends in the outer catch, which shows its message.
                    if (txtHT.Text.Trim().ToDouble() < minTemperature || txtHT.Text.Trim().ToDouble() > maxTemperature)
                    {
                        MessageBox.Show(Properties.Resources.l_066 + " [" + minTemperature.ToString() + "-" + maxTemperature.ToString() + "]",
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    if (txtLT.Text.Trim().ToDouble() < minTemperature || txtLT.Text.Trim().ToDouble() > maxTemperature)
                    {
                        MessageBox.Show(Properties.Resources.l_067 + " [" + minTemperature.ToString() + "-" + maxTemperature.ToString() + "]",
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    //温度高值必须大于温度低值
                    if (txtHT.Text.Trim().ToDouble() <= txtLT.Text.Trim().ToDouble())
                    {
                        MessageBox.Show(Properties.Resources.l_068,
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }

                    //湿度告警阀值
                    //0~100 % RH。
                    if (layoutRH.Visibility == Visibility.Visible)
                    {
                        // Humidity limits must lie within 0 to 100, and high must be greater than
                        // low.
                        if (txtHH.Text.Trim().ToDouble() < 0D || txtHH.Text.Trim().ToDouble() > 100D)
                        {
                            MessageBox.Show(Properties.Resources.l_069 + " [0-100]",
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                                MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        if (txtLH.Text.Trim().ToDouble() < 0D || txtLH.Text.Trim().ToDouble() > 100D)
                        {
                            MessageBox.Show(Properties.Resources.l_070 + " [0-100]",
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                                MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        //湿度高值必须大于湿度低值
                        if (txtHH.Text.Trim().ToDouble() <= txtLH.Text.Trim().ToDouble())
                        {
                            MessageBox.Show(Properties.Resources.l_071,
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                                MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                    }
                }

                if (gbTempRh1.Visibility == Visibility.Visible)
                {
                    // The second channel reuses the same limits and messages, and its humidity
                    // checks run only when layoutRH1 is visible.
                    if (txtHT1.Text.Trim().ToDouble() < minTemperature || txtHT1.Text.Trim().ToDouble() > maxTemperature)
                    {
                        MessageBox.Show(Properties.Resources.l_066 + " [" + minTemperature.ToString() + "-" + maxTemperature.ToString() + "]",
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    if (txtLT1.Text.Trim().ToDouble() < minTemperature || txtLT1.Text.Trim().ToDouble() > maxTemperature)
                    {
                        MessageBox.Show(Properties.Resources.l_067 + " [" + minTemperature.ToString() + "-" + maxTemperature.ToString() + "]",
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }
                    //温度高值必须大于温度低值
                    if (txtHT1.Text.Trim().ToDouble() <= txtLT1.Text.Trim().ToDouble())
                    {
                        MessageBox.Show(Properties.Resources.l_068,
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                        return null;
                    }

                    //湿度告警阀值
                    //0~100 % RH。
                    if (layoutRH1.Visibility == Visibility.Visible)
                    {
                        if (txtHH1.Text.Trim().ToDouble() < 0D || txtHH1.Text.Trim().ToDouble() > 100D)
                        {
                            MessageBox.Show(Properties.Resources.l_069 + " [0-100]",
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                                MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        if (txtLH1.Text.Trim().ToDouble() < 0D || txtLH1.Text.Trim().ToDouble() > 100D)
                        {
                            MessageBox.Show(Properties.Resources.l_070 + " [0-100]",
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                                MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                        //湿度高值必须大于湿度低值
                        if (txtHH1.Text.Trim().ToDouble() <= txtLH1.Text.Trim().ToDouble())
                        {
                            MessageBox.Show(Properties.Resources.l_071,
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                                MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                            return null;
                        }
                    }
                }

                //Server

                int lcdLength = 70;
                // Server names and URLs must be shorter than 70 characters, or shorter than 39 for
                // the WF501 and WF502 types.
                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B ||
                        _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B)
                    {
                        lcdLength = 39;
                    }
                }

                // For the plain server the port text must be one to six digits, which keeps
                // Convert.ToInt32 from overflowing, and must then lie within 1 to 65535, so "0"
                // and "70000" are rejected. The host length is checked against the limit above.
                if (gTcp.Visibility == Visibility.Visible)
                {
                    if (txtIP.Text.Trim().Length >= lcdLength)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_073 + " {0}", lcdLength),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }


                    //1-65535
                    if (!Regex.IsMatch(txtPort.Text.Trim(), @"^\d{1,6}$") ||
                        Convert.ToInt32(txtPort.Text.Trim()) < 1 ||
                        Convert.ToInt32(txtPort.Text.Trim()) > 65535)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_074 + "[1-" + 65535.ToString() + "]"),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    
                }

                // HTTP uses the same length limit for the URL and the same port rules.
                if (gHttp.Visibility == Visibility.Visible)
                {
                    if (txtHttpURL.Text.Trim().Length >= lcdLength)
                    {
                        MessageBox.Show(string.Format("Http url length needs to be less than {0}", lcdLength),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }

                    //1-65535
                    if (!Regex.IsMatch(txtHttpPort.Text.Trim(), @"^\d{1,6}$") ||
                        Convert.ToInt32(txtHttpPort.Text.Trim()) < 1 ||
                        Convert.ToInt32(txtHttpPort.Text.Trim()) > 65535)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_074 + "[1-" + 65535.ToString() + "]"),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                // MQTT uses the same limit for the broker address and the same port rules; topics,
                // user name and password are not checked.
                if (gMqtt.Visibility == Visibility.Visible)
                {
                    if (txtMqttIP.Text.Trim().Length >= lcdLength)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_073 + " {0}", lcdLength),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }


                    //1-65535
                    if (!Regex.IsMatch(txtMqttPort.Text.Trim(), @"^\d{1,6}$") ||
                        Convert.ToInt32(txtMqttPort.Text.Trim()) < 1 ||
                        Convert.ToInt32(txtMqttPort.Text.Trim()) > 65535)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_074 + "[1-" + 65535.ToString() + "]"),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                if (ccbDNS.IsChecked.GetValueOrDefault())
                {
                    if (!string.IsNullOrEmpty(txtDNS1.Text.Trim()))
                    {
                        if (!Regex.IsMatch(txtDNS1.Text.Trim(), @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$"))
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_075),
                               Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    if (!string.IsNullOrEmpty(txtDNS2.Text.Trim()))
                    {
                        if (!Regex.IsMatch(txtDNS2.Text.Trim(), @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$"))
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_076),
                               Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    if (txtDNS1.Text.Trim() == "0.0.0.0")
                    {
                        MessageBox.Show(Properties.Resources.l_075,
                           Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (txtDNS2.Text.Trim() == "0.0.0.0")
                    {
                        MessageBox.Show(Properties.Resources.l_076,
                           Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                //温度校准范围
                double minCalibration = -5;
                // Offsets may lie within -5 to 5 °C, or 23 to 41 when Fahrenheit is selected,
                // using the same conversion as the alarm limits.
                double maxCalibration = 5;
                if (rbtnTemperatureUnit1.IsChecked.GetValueOrDefault())
                {
                    minCalibration = Convert.ToDouble(Math.Round((minCalibration * 1.8) + 32, 1));
                    maxCalibration = Convert.ToDouble(Math.Round((maxCalibration * 1.8) + 32, 1));
                }


                //温度校准
                if (gbTempCalibration.Visibility == Visibility.Visible)
                {
                    try
                    {
                        // Any '+' is removed before parsing, so "+2.5" is accepted like "2.5".
                        double d = txtTempCalibration.Text.Trim().Replace("+", "").ToDouble();
                        if (d < minCalibration || d > maxCalibration)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_077),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }

                        // The humidity offset must lie within -10 to 10 and shares the temperature
                        // offset's message. A parse failure in either field shows the separate
                        // format message instead.
                        if (layoutRHCalibration.Visibility == Visibility.Visible && Math.Abs(txtRHCalibration.Text.Trim().Replace("+", "").ToDouble()) > 10)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_077),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_078),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                if (gbTempCalibration1.Visibility == Visibility.Visible)
                {
                    try
                    {
                        // The same checks for the second channel.
                        double d = txtTempCalibration1.Text.Trim().Replace("+", "").ToDouble();
                        if (d < minCalibration || d > maxCalibration)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_077),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }

                        if (layoutRHCalibration1.Visibility == Visibility.Visible && Math.Abs(txtRHCalibration1.Text.Trim().Replace("+", "").ToDouble()) > 10)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_077),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_078),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                //RecordingInterval
                try
                {
                    // The TT19 family allows 5 to 1440 minutes and other types 1 to 60. A parse
                    // failure here is swallowed; the same conversion throws again when the config
                    // is built, and the outer catch handles it.
                    int recordingInterval=0;
                    if (cbbRecordingInterval.Visibility == Visibility.Visible)
                        recordingInterval = Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                    else
                        recordingInterval = Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());

                    if (_Device != null && (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI ||
                        _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE))
                    {
                        //5-1440分钟
                        if (recordingInterval < 5 || recordingInterval > 1440)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_099, "5-1440"),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    else
                    {
                        //1~60分钟
                        if (recordingInterval < 1 || recordingInterval > 60)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_099, "1-60"),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                }
                catch (Exception e)
                {
                }
                
                // The package count is derived as reporting ÷ recording in whole numbers: 60 ÷ 15
                // = 4. SetReportingInterval offers only multiples, so the division is exact, and
                // the result must lie within 1 to 1440.
                if (layoutReportingInterval.Visibility == Visibility.Visible)
                {
                    int reportingInterval;
                    if (cbbRecordingInterval.Visibility == Visibility.Visible)
                        reportingInterval = Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim())
                            / Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                    else
                        reportingInterval = Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim())
                            / Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());

                    if (reportingInterval < 1 || reportingInterval > 1440)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_108, "1-1440"),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                if (layoutMultiplePackagesCount.Visibility == Visibility.Visible)
                {
                    // The older editor takes the count directly, and it must lie within 1 to 1440.
                    int mpc = Convert.ToInt32(txtMultiplePackagesCount.Text.Trim());
                    if (mpc < 1 || mpc > 1440)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_108, "1-1440"),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                //飞行模式时长
                double inFlight = 0, outFlight = 0;

                // Flight times are converted to minutes only when the box is ticked; otherwise
                // both stay 0.
                if (ccbFlight.IsChecked.GetValueOrDefault())
                {
                    //检查时间格式
                    try
                    {
                        // The picker values are joined into "yyyy/MM/dd HH:mm:00" and parsed. An
                        // impossible date, such as day 31 of a 30-day month, throws and shows the
                        // date-format message.
                        DateTime i_start = Convert.ToDateTime(cbbInflight_y.Text.Trim() + "/" +
                            cbbInflight_mm.Text.Trim() + "/" +
                            cbbInflight_d.Text.Trim() + " " +
                            cbbInflight_h.Text.Trim() + ":" +
                            cbbInflight_m.Text.Trim() + ":00");
                        DateTime i_end = Convert.ToDateTime(cbbOutflight_y.Text.Trim() + "/" +
                            cbbOutflight_mm.Text.Trim() + "/" +
                            cbbOutflight_d.Text.Trim() + " " +
                            cbbOutflight_h.Text.Trim() + ":" +
                            cbbOutflight_m.Text.Trim() + ":00");

                        // inFlight counts the minutes from now to the start, and outFlight those
                        // from the start to the end. At 10:00, a start of 11:30 and an end of
                        // 12:00 give 90 and 30. Neither may be negative or exceed 65535 minutes,
                        // about 45 days.
                        inFlight = (i_start - DateTime.Now).TotalMinutes.ToDouble();
                        outFlight = (i_end - i_start).TotalMinutes.ToDouble();
                        if (inFlight < 0 || outFlight < 0)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_081),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        if (i_start > i_end)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_082),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        if (inFlight > 65535 || outFlight > 65535)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_083),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_084),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                #region TT19EX TT19SE
                //光感控制
                if (gbLight.Visibility == Visibility.Visible)
                {
                    // Light limits are whole numbers from 0 to 64000; low may equal high but not
                    // exceed it.
                    try
                    {
                        int l = Convert.ToInt32(txtlowLight.Text.Trim());
                        int h = Convert.ToInt32(txtHighLight.Text.Trim());

                        if (l < 0 || l > 64000 || h < 0 || h > 64000)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_121, "0-64000"),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        if (l > h)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_123),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_121, "0-64000"),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                //震动控制
                if (gbVibration.Visibility == Visibility.Visible)
                {
                    try
                    {
                        // The vibration limit is a number from 0 to 16.
                        double h = Convert.ToDouble(txtHighVibration.Text.Trim());
                        if (h < 0D || h > 16D)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.l_122, "0-16"),
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_122, "0-16"),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                //GPSOpen
                if (txtGPSOpenTime.Visibility == Visibility.Visible)
                {
                    // Checked only while the open-time box's own Visibility is Visible, and
                    // SetControls hides it for TT19 and TT19EX. A ticked box then needs 60 to 300.
                    try
                    {
                        if (ccbGPSOpenTime.IsChecked.GetValueOrDefault())
                        {
                            if (Convert.ToInt32(txtGPSOpenTime.Text.Trim()) < 60 ||
                                Convert.ToInt32(txtGPSOpenTime.Text.Trim()) > 300)
                            {
                                MessageBox.Show(string.Format(Properties.Resources.l_120, "60-300"),
                                    Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return null;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.l_120, "60-300"),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                #endregion




                //create new device config
                DeviceConfig config = _DeviceConfig;
                // Reusing _DeviceConfig keeps the settings the form does not edit. A fresh
                // DeviceConfig is built from _Device only when nothing has been shown yet.
                if (config == null)
                    config = new DeviceConfig(_Device);

                config.ID = txtID.Text.Trim();
                // Set to the current local time, though SetDeviceConfig_TT19 sends its own UTC
                // time rather than this value.
                config.DeviceDateTime = DateTimeUtil.GetTimestamp(DateTime.Now);
                if (cbbRecordingInterval.Visibility == Visibility.Visible)
                    config.Interval = Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                else
                    config.Interval = Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());

                // Only the visible server group is copied, so the fields of the hidden groups keep
                // their read values; each of the three writes Port.
                if (gTcp.Visibility == Visibility.Visible)
                {
                    config.IP = txtIP.Text.Trim();
                    config.Port = Convert.ToInt32(txtPort.Text.Trim());
                }
                if (gHttp.Visibility == Visibility.Visible)
                {
                    config.HttpUrl = txtHttpURL.Text.Trim();
                    config.Port= Convert.ToInt32(txtHttpPort.Text.Trim());
                }
                if (gMqtt.Visibility == Visibility.Visible)
                {
                    config.IP = txtMqttIP.Text.Trim();
                    config.Port = Convert.ToInt32(txtMqttPort.Text.Trim());

                    config.MqttPublishTopic = txtMqttPublishTopic.Text.Trim();
                    config.MqttSubscribeTopic = txtMqttSubscribeTopic.Text.Trim();
                    config.MqttUserName = txtMqttUserName.Text.Trim();
                    config.MqttPassword = txtMqttPassword.Text.Trim();
                }
                // Always copied from the combo, whichever server group is shown.
                config.ProtocolType = cbbTCPUDP.SelectedIndex;




                if (gbTempRh.Visibility == Visibility.Visible)
                {
                    // Each alarm list is replaced with a single entry. Temperature limits go
                    // through GetTemperature, so 77 typed in Fahrenheit is stored as 25.
                    config.TemperatureAlarmList0 = new List<AlarmSetting>();
                    config.TemperatureAlarmList0.Add(new AlarmSetting()
                    {
                        IsEnable = ccbT.IsChecked.GetValueOrDefault() ? true : false,
                        L = GetTemperature(txtLT.Text.Trim().ToDouble()),
                        H = GetTemperature(txtHT.Text.Trim().ToDouble())
                    });
                    config.HumidityAlarmList0 = new List<AlarmSetting>();
                    config.HumidityAlarmList0.Add(new AlarmSetting()
                    {
                        IsEnable = ccbRH.IsChecked.GetValueOrDefault() ? true : false,
                        L = txtLH.Text.Trim().ToDouble(),
                        H = txtHH.Text.Trim().ToDouble()
                    });
                }
                if (gbTempRh1.Visibility == Visibility.Visible)
                {
                    // The second channel's humidity entry is built from txtHH1 and txtLH1 even
                    // when their row is hidden.
                    config.TemperatureAlarmList1 = new List<AlarmSetting>();
                    config.TemperatureAlarmList1.Add(new AlarmSetting()
                    {
                        IsEnable = ccbT1.IsChecked.GetValueOrDefault() ? true : false,
                        L = GetTemperature(txtLT1.Text.Trim().ToDouble()),
                        H = GetTemperature(txtHT1.Text.Trim().ToDouble())
                    });
                    config.HumidityAlarmList1 = new List<AlarmSetting>();
                    config.HumidityAlarmList1.Add(new AlarmSetting()
                    {
                        IsEnable = ccbRH1.IsChecked.GetValueOrDefault() ? true : false,
                        L = txtLH1.Text.Trim().ToDouble(),
                        H = txtHH1.Text.Trim().ToDouble()
                    });
                }

                // APN, WiFi and DNS fields are copied whatever their visibility.
                config.APNType = cbbAPNType.SelectedIndex;
                config.APNAuthType = cbbAuthType.SelectedIndex;
                config.APN = txtAPN.Text.Trim();
                config.APNName = txtAPNName.Text.Trim();
                config.APNPassword = txtAPNPassword.Text.Trim();
                config.WiFi = txtWiFiName.Text.Trim();
                config.WiFiPassword = txtWiFiPassword.Text.Trim();

                config.IsEnableDns = ccbDNS.IsChecked.GetValueOrDefault() ? true : false;
                config.DNS1 = txtDNS1.Text.Trim();
                config.DNS2 = txtDNS2.Text.Trim();
                if (gbTempCalibration.Visibility == Visibility.Visible)
                {
                    // Offsets are converted like absolute temperatures, so 35.6 in Fahrenheit is
                    // stored as 2.
                    config.TemperatureCalibration = GetTemperature(txtTempCalibration.Text.Trim().ToDouble());
                    if (layoutRHCalibration.Visibility == Visibility.Visible)
                    {
                        config.HumidityCalibration = txtRHCalibration.Text.Trim().ToDouble();
                    }
                }
                if (gbTempCalibration1.Visibility == Visibility.Visible)
                {
                    config.TemperatureCalibration1 = GetTemperature(txtTempCalibration1.Text.Trim().ToDouble());
                    if (layoutRHCalibration1.Visibility == Visibility.Visible)
                    {
                        config.HumidityCalibration1 = txtRHCalibration1.Text.Trim().ToDouble();
                    }
                }
                if (gbLight.Visibility == Visibility.Visible)
                {
                    // Light limits are stored as typed; they have already been checked to be whole
                    // numbers.
                    config.LightAlarmList = new List<AlarmSetting>();
                    config.LightAlarmList.Add(new AlarmSetting()
                    {
                        IsEnable = ccbLight.IsChecked.GetValueOrDefault() ? true : false,
                        L = txtlowLight.Text.Trim().ToDouble(),
                        H = txtHighLight.Text.Trim().ToDouble()
                    });
                }
                if (gbVibration.Visibility == Visibility.Visible)
                {
                    config.VibrationAlarmlist = new List<AlarmSetting>();
                    // The vibration entry sets only H, leaving L at AlarmSetting's default.
                    config.VibrationAlarmlist.Add(new AlarmSetting()
                    {
                        IsEnable = ccbVibration.IsChecked.GetValueOrDefault() ? true : false,
                        H = txtHighVibration.Text.Trim().ToDouble()
                    });
                }

                // When flight is unticked, InFlight and OutFlight are stored as 0. Convert.ToInt32
                // rounds fractional minutes to the nearest whole minute, with .5 going to the even
                // neighbour, so 89.6 becomes 90.
                config.IsEnableFlight = ccbFlight.IsChecked.GetValueOrDefault() ? true : false;
                config.InFlight = Convert.ToInt32(inFlight);
                config.OutFlight = Convert.ToInt32(outFlight);
                
                // The working mode index is stored even when the combo is read-only.
                config.WorkingMode= cbbWorkingMode.SelectedIndex;
                config.IsOpenButtonShutdown = rbtnButtonShutdown1.IsChecked.GetValueOrDefault() ? true : false;

                // The TT19 family stores 90 when the GPS box is ticked and 0 otherwise; other
                // types take the typed open time.
                if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI ||
                    _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
                {
                    config.GpsOpenTime = ccbGPSOpenTime.IsChecked.GetValueOrDefault() ? 90 : 0;
                }
                else
                {
                    config.GpsOpenTime = ccbGPSOpenTime.IsChecked.GetValueOrDefault() ? Convert.ToInt32(txtGPSOpenTime.Text.Trim()) : 0;
                }

                //新增配置
                config.TemperatureUnit = rbtnTemperatureUnit1.IsChecked.GetValueOrDefault() ? 1 : 0;
                
                if (layoutMultiplePackagesCount.Visibility == Visibility.Visible)
                {
                    // Older editor: the typed count is stored as entered.
                    config.MultiplePackagesCount = Convert.ToInt32(txtMultiplePackagesCount.Text.Trim());
                }
                if (layoutReportingInterval.Visibility == Visibility.Visible)
                {
                    // Combo editor: the count is reporting ÷ recording, for example 30 ÷ 10 = 3.
                    // When neither editor is visible, as for non-TT19 types, the previous count is
                    // kept.
                    if (cbbRecordingInterval.Visibility == Visibility.Visible)
                        config.MultiplePackagesCount= Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim())
                            / Convert.ToInt32(cbbRecordingInterval.SelectedValue.ToString().Trim());
                    else
                        config.MultiplePackagesCount= Convert.ToInt32(cbbReportingInterval.SelectedValue.ToString().Trim())
                            / Convert.ToInt32(txtRecordingInterval.Text.ToString().Trim());
                }

                return config;
            }
            catch (Exception e)
            {
                // Any exception, usually a number that failed to parse, is shown with its raw
                // message, and null is returned.
                MessageBox.Show(e.Message);
            }

            return null;
        }

        //========温度单位切换处理
        private double GetTemperature(double temperature)
        {
            // Converts a typed value to °C when Fahrenheit is selected, rounded to one decimal:
            // 100 becomes 37.8. With Celsius the value passes through unchanged.
            if (rbtnTemperatureUnit1.IsChecked.GetValueOrDefault())
            {
                return Convert.ToDouble(Math.Round((temperature - 32) / 1.8, 1));
            }
            return temperature;
        }
        private double SetTemperature(double temperature)
        {
            // The reverse of GetTemperature: 37.8 becomes 100.0 (100.04 rounded).
            if (rbtnTemperatureUnit1.IsChecked.GetValueOrDefault())
            {
                return Convert.ToDouble(Math.Round(temperature * 1.8 + 32, 1));
            }
            return temperature;
        }
        #endregion

        #region USB通讯接口

        /// <summary>
        /// Closes every valid handle that a scan returned, the one used for the transfer and the others.
        /// </summary>
        private static void CloseHandles(SafeFileHandle[] handles)
        {
            foreach (var item in handles)
            {
                // Skips entries the scan left null or invalid, which cannot be closed.
                if (item != null && !item.IsInvalid)
                    USBManager.GetInstance().Close(item);
            }
        }

        /// <summary>
        /// Reads one reply from the first valid USB handle returned by a fresh scan with the filter
        /// shown. Every call scans, reads and then closes all scanned handles, so each of the many
        /// reads in GetDeviceConfig_TT19 reopens the device. bytes is passed by reference so the
        /// library can fill or replace the buffer. Returns false when no device is found, no handle
        /// is valid, the read fails or anything throws.
        /// </summary>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                SafeFileHandle handle = null;

                SafeFileHandle[]  usbHandles = USBManager.GetInstance().Scanner("TZONE");
                if (usbHandles == null || usbHandles.Length == 0)
                    return false;
                // With several devices attached, the first valid handle in scan order is used.
                for (int iposition = 0; iposition < usbHandles.Length; ++iposition)
                {
                    if (usbHandles[iposition] == null || usbHandles[iposition].IsInvalid)
                        continue;
                    handle = usbHandles[iposition];
                    break;
                }


                // If every entry was null or invalid there is nothing to close, and the method
                // returns false.
                if (handle != null && !handle.IsInvalid)
                {
                    try
                    {
                        // The finally block closes all scanned handles after the read, including
                        // when the read throws.
                        bool result = USBManager.GetInstance().Read(handle, cmd, addr, ref bytes);

                        return result;
                    }
                    finally
                    {
                        CloseHandles(usbHandles);
                    }
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }
        /// <summary>
        /// Same as the other read overload, except that the scan uses an empty filter.
        /// </summary>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                SafeFileHandle handle = null;

                SafeFileHandle[] usbHandles = USBManager.GetInstance().Scanner("");
                if (usbHandles == null || usbHandles.Length == 0)
                    return false;
                for (int iposition = 0; iposition < usbHandles.Length; ++iposition)
                {
                    if (usbHandles[iposition] == null || usbHandles[iposition].IsInvalid)
                        continue;
                    handle = usbHandles[iposition];
                    break;
                }

                if (handle != null && !handle.IsInvalid)
                {
                    try
                    {
                        bool result = USBManager.GetInstance().Read(handle, cmd, addr, ref bytes);

                        return result;
                    }
                    finally
                    {
                        CloseHandles(usbHandles);
                    }
                }
            }
            catch (Exception e)
            {
            }
            return false;
            
        }
        /// <summary>
        /// Writes one command to the first valid handle of an empty-filter scan, then closes all
        /// scanned handles. Returns false when nothing is found, the write fails or anything
        /// throws.
        /// </summary>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                SafeFileHandle handle = null;
                SafeFileHandle[]  usbHandles = USBManager.GetInstance().Scanner("");
                if (usbHandles == null || usbHandles.Length == 0)
                    return false;
                for (int iposition = 0; iposition < usbHandles.Length; ++iposition)
                {
                    if (usbHandles[iposition] == null || usbHandles[iposition].IsInvalid)
                        continue;
                    handle = usbHandles[iposition];
                    break;
                }
                if (handle != null && !handle.IsInvalid)
                {
                    try
                    {
                        bool result = USBManager.GetInstance().Write(handle, cmd, addr, bytes);

                        return result;
                    }
                    finally
                    {
                        CloseHandles(usbHandles);
                    }
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }

        /// <summary>
        /// Same as the other write overload, except for the scanner filter.
        /// </summary>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                SafeFileHandle handle = null;

                SafeFileHandle[] usbHandles = USBManager.GetInstance().Scanner("TZONE");
                if (usbHandles == null || usbHandles.Length == 0)
                    return false;
                for (int iposition = 0; iposition < usbHandles.Length; ++iposition)
                {
                    if (usbHandles[iposition] == null || usbHandles[iposition].IsInvalid)
                        continue;
                    handle = usbHandles[iposition];
                    break;
                }
                if (handle != null && !handle.IsInvalid)
                {
                    try
                    {
                        bool result = USBManager.GetInstance().Write(handle, cmd, addr, bytes);

                        return result;
                    }
                    finally
                    {
                        CloseHandles(usbHandles);
                    }
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }
        #endregion




        #region Other Function

        /// <summary>
        /// Extracts the comma-separated fields between the first "*CMD," and the first '#'. A reply
        /// "*CMD,018,10#" followed by zero bytes gives ["018", "10"]; the callers here read values
        /// from index 1. Returns null when either marker is missing, or when the first '#' comes
        /// before "*CMD," even if a later frame exists. An empty last field survives: "*CMD,018,#"
        /// gives ["018", ""].
        /// </summary>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                int start_index = cmd.IndexOf("*CMD,");
                int end_index = cmd.IndexOf("#");

                if (start_index == -1 || end_index == -1 || start_index > end_index)
                    return null;

                return cmd.Substring(start_index, end_index - start_index)
                    .Substring("*CMD,".Length)
                    .Split(new char[] { ',' });
            }
            catch (Exception e)
            {
            }

            return null;
        }

        #endregion

        #region 获取设备信息

        /// <summary>
        /// Identifies the attached device on a background task and passes the resulting Device, or
        /// null, to onDeviceInfo on the UI thread. Returns false without starting when a read is
        /// already running, and true once the task has started, which does not mean success. A
        /// device counts as found only when the final ID read succeeds.
        /// </summary>
        public bool GetDeviceInfo(Action<Device> onDeviceInfo)
        {
            if (IsReading)
                return false;

            IsReading = true;

            // An unstarted Task followed by Start, so the work runs on the thread pool.
            new Task(() =>
            {
                // Sets this worker thread's cultures so that reply parsing and number formatting
                // do not depend on the user's regional settings.
                SetCultureLanguage();

                try
                {
                    //设备驱动型号
                    Device device = new Device();

                    byte[] buffer = null;
                    bool result = false;

                    //读取硬件型号
                    //UDP TCP通讯模块
                    //GEO060
                    //4 byte length + 3 byte cmd + 2 byte id  + 2 byte 3 byte 2 byte data  + 1 checksum(有符号数) 
                    //04000200 + 09 + 11 + '{' 'W' 'F' '5' '0' '_' 'G' 'M' '2' 'N' '}' + 
                    //*CMD,WF501_GM2N_Ver_v1.0.0_2019081201#
                    buffer = new byte[64];
                    // Any reply to this first read marks the device as at least TT18, and the
                    // hardware string then refines the type. If the read fails, DType keeps the
                    // value a new Device starts with.
                    result = TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")), ref buffer);
                    if (result)
                    {
                        device.DType = DeviceType.TT18;

                        // The reply is decoded as ASCII and framed by GetCmdPackage, and field 1
                        // holds the hardware string.
                        string[] cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                        if (cmds != null && cmds.Length > 1)
                        {
                            //*CMD,TT19_EX_Single_GM2_Ver_v1.0.0_2019081201#
                            device.Hardware = cmds[1];
                            // The hardware string is upper-cased and split on '_'. The first part
                            // names the model, and for TT19 and TT19C a fourth part of "SINGLE"
                            // selects the single variant. The example above,
                            // "TT19_EX_Single_GM2_...", gives TT19 and then TT19SI. A TT19 or
                            // TT19C string with fewer than four parts throws, and the outer catch
                            // reports null.
                            string[] hws = cmds[1].ToUpper().Split(new char[] { '_' });
                            if (hws.Length > 0)
                            {
                                if (hws[0] == "WF501".ToUpper())
                                    device.DType = DeviceType.WF501;
                                if (hws[0] == "WF501B".ToUpper())
                                    device.DType = DeviceType.WF501B;
                                if (hws[0] == "WF502".ToUpper())
                                    device.DType = DeviceType.WF502;
                                if (hws[0] == "WF502B".ToUpper())
                                    device.DType = DeviceType.WF502B;
                                if (hws[0] == "TT18E".ToUpper())
                                    device.DType = DeviceType.TT18_2G_S;
                                if (hws[0] == "TT18-4G-T".ToUpper())
                                    device.DType = DeviceType.TT18_4G_T;

                                if (hws[0] == "TT19".ToUpper())
                                {
                                    device.DType = DeviceType.TT19;
                                    if (hws[3] == "Single".ToUpper())
                                        device.DType = DeviceType.TT19SI;
                                }
                                if (hws[0] == "TT19C".ToUpper())
                                {
                                    device.DType = DeviceType.TT19EX;
                                    if (hws[3] == "Single".ToUpper())
                                        device.DType = DeviceType.TT19SE;
                                }
                            }
                            // The last part is taken as the firmware version only when it starts
                            // with 'V', so a last part of "V1.8" gives "1.8". Otherwise
                            // FirmwareVersion stays unset and SetControls falls back to 1.0.
                            string version = hws[hws.Length - 1];
                            if (version.ToUpper().IndexOf("V") == 0)
                            {
                                device.FirmwareVersion = version.Substring(1);
                            }
                        }
                    }

                    //读取型号
                    //全公司没统一
                    //NBGSM
                    if (device.DType != DeviceType.TT18 && device.DType != DeviceType.TT19 && device.DType != DeviceType.TT19SI &&
                        device.DType != DeviceType.TT19EX && device.DType != DeviceType.TT19SE && device.DType != DeviceType.TT18_4G_T)
                    {
                        // Types outside TT18, the TT19 family and TT18_4G_T get a second read,
                        // whose field is appended to Hardware after '_'.
                        buffer = new byte[64];
                        result = TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000910")), ref buffer);
                        if (result)
                        {
                            string[] cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                            if (cmds != null && cmds.Length > 1)
                            {
                                device.Hardware = device.Hardware + "_" + cmds[1];
                            }
                        }
                    }
                    //读取CCID
                    //TT19、TT18
                    //GEO068
                    //4 byte length + 3 byte cmd + 2 byte id  + 25 byte CCID + 1 checksum(有符号数) 
                    //*CMD,A12345678901234567890#
                    if (device.DType == DeviceType.TT18_2G_S || device.DType == DeviceType.TT18 ||
                        device.DType == DeviceType.TT19 || device.DType == DeviceType.TT19SI ||
                        device.DType == DeviceType.TT19EX || device.DType == DeviceType.TT19SE ||
                        device.DType == DeviceType.TT18_4G_T)
                    {
                        // CCID and IMEI are read only for the TT18 and TT19 families. A failed
                        // read leaves the field unset, and ShowConfig then hides its row.
                        buffer = new byte[64];
                        result = TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000031")), ref buffer);
                        if (result)
                        {
                            string[] cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                            if (cmds != null && cmds.Length > 1)
                            {
                                device.CCID = cmds[1];
                            }
                        }
                    }
                    //读取IMEI
                    //TT18 TT19 
                    //GEO067 GEO068
                    //4 byte length + 3 byte cmd + 2 byte id  + 15 byte IMEI + 1 checksum(有符号数) 
                    //*CMD,867543035180823#
                    if (device.DType == DeviceType.TT18_2G_S || device.DType == DeviceType.TT18 ||
                        device.DType == DeviceType.TT19 || device.DType == DeviceType.TT19SI ||
                        device.DType == DeviceType.TT19EX || device.DType == DeviceType.TT19SE ||
                        device.DType == DeviceType.TT18_4G_T)
                    {
                        buffer = new byte[64];
                        result = TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000030")), ref buffer);
                        if (result)
                        {
                            string[] cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                            if (cmds != null && cmds.Length > 1)
                            {
                                device.IMEI = cmds[1];
                            }
                        }
                    }

                    //读取ID 第二个读取的地址,设备已经处于通讯模式
                    result = false;
                    // This last read decides success: without a known type it is not attempted,
                    // and the callback gets null. The reply field loses its first five characters,
                    // so an ID written by SetDeviceConfig_TT19 as "00000A1B2C3D4E5" reads back as
                    // "A1B2C3D4E5".
                    buffer = new byte[25];

                    if (device.DType != DeviceType.Unknown)
                        result = TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000002")), ref buffer);

                    if (result)
                    {
                        string[] cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                        if (cmds != null && cmds.Length > 1)
                        {
                            device.ID = cmds[1].Substring(5);
                        }

                        // IsReading is cleared before the callback is queued, because
                        // btnRead_Click's callback starts GetDeviceConfig, which refuses to run
                        // while the flag is set.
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
                }
                catch (Exception e)
                {
                }

                // Reached after any failure or exception; the callback then receives null.
                IsReading = false;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (onDeviceInfo != null)
                    {
                        onDeviceInfo(null);
                    }
                }));
            }).Start();

            return true;
        }
        #endregion

        #region 获取设备配置
        public bool GetDeviceConfig(Action<DeviceConfig> onGetDeviceConfig)
        {
            // Only the TT19 family has a settings reader. For other types this returns false, and
            // the button handlers simply re-enable themselves.
            if (_Device == null || _Device.DType == DeviceType.Unknown)
                return false;

            if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI ||
                _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
            {
                return GetDeviceConfig_TT19(onGetDeviceConfig);
            }

            return false;
        }

        /// <summary>
        /// Reads every setting on a background task through a fixed sequence of request codes, then
        /// passes a copy to onGetDeviceConfig on the UI thread, or null on failure. Each request
        /// reads address "03000" plus a three-digit code, the same code the matching write uses. A
        /// failed USB read aborts the whole read, except for the server and MQTT topic reads, which
        /// are optional. A reply with an unexpected field count or a bad number mostly leaves that
        /// setting at its default.
        /// </summary>
        public bool GetDeviceConfig_TT19(Action<DeviceConfig> onGetDeviceConfig)
        {
            if (IsReading)
                return false;

            IsReading = true;

            new Task(() =>
            {
                SetCultureLanguage();

                // Shared exit for failures: it clears IsReading and posts null.
                Action onFailed = () =>
                {
                    IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                            onGetDeviceConfig(null);
                    }));
                };

                try
                {
                    // Starts from a config built from _Device; each reply overwrites only the
                    // settings it carries.
                    DeviceConfig config = new DeviceConfig(_Device);

                    byte[] buffer = null;
                    string[] cmds = null;

                    //温湿度告警阀值
                    if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI ||
                        _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
                    {
                        // The reply to 003 has six fields: [1] temperature high, [2] temperature
                        // low, [3] humidity high, [4] humidity low and [5] alarm interval. High
                        // comes before low, matching the write.
                        buffer = new byte[50];
                        if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000003")), ref buffer))
                        {
                            onFailed();
                            return;
                        }
                        cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                        if (cmds != null && cmds.Length == 6)
                        {
                            config.TemperatureAlarmList0 = new List<AlarmSetting>();
                            config.TemperatureAlarmList0.Add(new AlarmSetting() { L = cmds[2].ToDouble(), H = cmds[1].ToDouble() });
                            config.HumidityAlarmList0 = new List<AlarmSetting>();
                            config.HumidityAlarmList0.Add(new AlarmSetting() { L = cmds[4].ToDouble(), H = cmds[3].ToDouble() });
                            config.AlarmInterval = Convert.ToInt32(cmds[5]);
                        }
                    }

                    //工作模式
                    buffer = new byte[50];
                    // Working mode: two fields, with the value at [1].
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 2)
                    {
                        try
                        {
                            config.WorkingMode = Convert.ToInt32(cmds[1]);
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //设备时间
                    buffer = new byte[50];
                    // Device time: seven fields, a two-digit year followed by month, day, hour,
                    // minute and second, and the year becomes 2000 + yy. The text is parsed under
                    // the invariant culture set above and stored through
                    // DateTimeUtil.GetUTCTimestamp.
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 7)
                    {
                        try
                        {
                            config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime(
                                (2000 + Convert.ToInt32(cmds[1])) + "/" +
                                Convert.ToInt32(cmds[2]) + "/" +
                                Convert.ToInt32(cmds[3]) + " " +
                                Convert.ToInt32(cmds[4]) + ":" +
                                Convert.ToInt32(cmds[5]) + ":" +
                                Convert.ToInt32(cmds[6])));
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //扩展设置
                    buffer = new byte[50];
                    // Extended settings: eight fields. [2] is the ACK switch, [3] button shutdown
                    // and [5] the temperature unit, and [1] to [7] are joined without separators
                    // into Extend. SetDeviceConfig_TT19 rebuilds the command from Extend by
                    // position: a reply 1,0,1,0,1,0,0 becomes "1010100", with ACK at position 1,
                    // shutdown at 2 and the unit at 4.
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 8)
                    {
                        try
                        {
                            config.IsOpenACK = cmds[2] == "1" ? true : false;
                            config.IsOpenButtonShutdown = cmds[3] == "1" ? true : false;
                            config.TemperatureUnit = cmds[5] == "1" ? 1 : 0;
                            config.Extend = cmds[1] + cmds[2] + cmds[3] + cmds[4] + cmds[5] + cmds[6] + cmds[7];
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //APN
                    buffer = new byte[64];
                    // APN type, authentication type and APN name are in [1] to [3]. An APN
                    // containing ',' splits into extra fields and fails the count check, which
                    // leaves the APN unset.
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 4)
                    {
                        try
                        {
                            config.APNType = Convert.ToInt32(cmds[1]);
                            config.APNAuthType = Convert.ToInt32(cmds[2]);
                            config.APN = cmds[3];
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    // User name and password are in [1] and [2], read into a 100-byte buffer.
                    buffer = new byte[100];
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 3)
                    {
                        try
                        {
                            config.APNName = cmds[1];
                            config.APNPassword = cmds[2];
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //DNS
                    buffer = new byte[50];
                    // DNS on or off in [1] ('1' means on), and the two addresses in [2] and [3].
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 4)
                    {
                        try
                        {
                            config.IsEnableDns = cmds[1] == "1" ? true : false;
                            config.DNS1 = cmds[2];
                            config.DNS2 = cmds[3];
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //Server
                    config.IP = "";
                    // The server fields are cleared first, so a failed or short 015 reply leaves
                    // them empty. Unlike the other reads, a failure here does not abort.
                    config.Port = 0;
                    config.MqttUserName = "";
                    config.MqttPassword = "";
                    config.MqttPublishTopic = "";
                    config.MqttSubscribeTopic = "";

                    buffer = new byte[100];
                    // [1] is the IP/host flag written by SetDeviceConfig_TT19 and is not read
                    // back. HTTP hardware takes the URL and port from [2] and [3]. MQTT takes
                    // host, port, user and password from [2] to [5], and other hardware takes host
                    // and port from [2] and [3].
                    if (TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref buffer))
                    {
                        cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                        if (cmds != null)
                        {
                            try
                            {
                                if (config.Hardware.ToUpper().Contains("HTTP"))
                                {
                                    if (cmds.Length >= 4)
                                    {
                                        config.HttpUrl = cmds[2];
                                        config.Port = Convert.ToInt32(cmds[3]);
                                    }
                                }
                                else if (config.Hardware.ToUpper().Contains("MQTT"))
                                {
                                    if (cmds.Length >= 6)
                                    {
                                        config.IP = cmds[2];
                                        config.Port = Convert.ToInt32(cmds[3]);
                                        config.MqttUserName = cmds[4];
                                        config.MqttPassword = cmds[5];
                                    }
                                }
                                else if (cmds.Length >= 4)
                                {
                                    config.IP = cmds[2];
                                    config.Port = Convert.ToInt32(cmds[3]);
                                }
                            }
                            catch (Exception e)
                            {
                            }
                        }
                    }

                    // MQTT topics come from 016, publish in [1] and subscribe in [2]; a failed
                    // read keeps them empty.
                    if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        buffer = new byte[64];
                        if (TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000016")), ref buffer))
                        {
                            cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                            if (cmds != null && cmds.Length >= 3)
                            {
                                try
                                {
                                    config.MqttPublishTopic = cmds[1];
                                    config.MqttSubscribeTopic = cmds[2];
                                }
                                catch (Exception e)
                                {
                                }
                            }
                        }
                    }

                    //记录间隔
                    buffer = new byte[50];
                    // Recording interval in minutes, at [1].
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 2)
                    {
                        try
                        {
                            config.Interval = Convert.ToInt32(cmds[1]);
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //TCP UDP
                    buffer = new byte[50];
                    // Protocol index at [1]: 0 for UDP, 1 for TCP.
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 2)
                    {
                        try
                        {
                            config.ProtocolType = Convert.ToInt32(cmds[1]);
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //光感
                    buffer = new byte[50];
                    // Light limits, high at [1] and low at [2]. They are parsed without their own
                    // try block, so a bad number ends in the outer catch.
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000022")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 3)
                    {
                        config.LightAlarmList = new List<AlarmSetting>();
                        config.LightAlarmList.Add(new AlarmSetting() { L = cmds[2].ToDouble(), H = cmds[1].ToDouble() });
                    }

                    //震动
                    buffer = new byte[50];
                    // Vibration limit, high at [1] only.
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000023")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 2)
                    {
                        config.VibrationAlarmlist = new List<AlarmSetting>();
                        config.VibrationAlarmlist.Add(new AlarmSetting() { H = cmds[1].ToDouble() });
                    }

                    //温湿度校准
                    buffer = new byte[50];
                    // Calibration: [1] on or off, [2] temperature offset, [3] humidity offset. For
                    // each offset the first character is read as the sign and the last character
                    // is dropped, so the n - 2 characters between them are parsed and negated when
                    // the first was '-'. A failure is logged with the raw reply, and the offsets
                    // keep their defaults.
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 4)
                    {
                        try
                        {
                            config.IsOpenCalibration = cmds[1].Trim() == "1" ? true : false;

                            string temperature = cmds[2].Trim();
                            if (temperature.Substring(0, 1) == "-")
                                config.TemperatureCalibration = temperature.Substring(1, temperature.Length - 2).ToDouble() * -1;
                            else
                                config.TemperatureCalibration = temperature.Substring(1, temperature.Length - 2).ToDouble();

                            string humidity = cmds[3].Trim();
                            if (humidity.Substring(0, 1) == "-")
                                config.HumidityCalibration = humidity.Substring(1, humidity.Length - 2).ToDouble() * -1;
                            else
                                config.HumidityCalibration = humidity.Substring(1, humidity.Length - 2).ToDouble();
                        }
                        catch (Exception e)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                        }
                    }

                    // TT19EX and TT19SE also have a second channel. 052 carries its calibration
                    // flag and temperature offset, parsed the same way, and 054 carries its high
                    // and low limits and alarm interval.
                    if (_Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
                    {
                        //第二路温度校准
                        buffer = new byte[50];
                        if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000052")), ref buffer))
                        {
                            onFailed();
                            return;
                        }
                        cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                        if (cmds != null && cmds.Length == 3)
                        {
                            try
                            {
                                config.IsOpenCalibration1 = cmds[1].Trim() == "1" ? true : false;

                                string temperature = cmds[2].Trim();
                                if (temperature.Substring(0, 1) == "-")
                                    config.TemperatureCalibration1 = temperature.Substring(1, temperature.Length - 2).ToDouble() * -1;
                                else
                                    config.TemperatureCalibration1 = temperature.Substring(1, temperature.Length - 2).ToDouble();
                            }
                            catch (Exception e)
                            {
                                LogHelper.WriteLog(LogFile.Error, "ERROR 052 =>" + Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                            }
                        }

                        //第二路温度告警阀值
                        buffer = new byte[50];
                        if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000054")), ref buffer))
                        {
                            onFailed();
                            return;
                        }
                        cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                        if (cmds != null && cmds.Length == 4)
                        {
                            config.TemperatureAlarmList1 = new List<AlarmSetting>();
                            config.TemperatureAlarmList1.Add(new AlarmSetting() { L = cmds[2].ToDouble(), H = cmds[1].ToDouble() });
                            config.AlarmInterval1 = Convert.ToInt32(cmds[3]);
                        }
                    }

                    //飞行模式
                    buffer = new byte[50];
                    // Flight mode: [1] on or off, [2] minutes until the start, [3] minutes from
                    // the start to the end.
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 4)
                    {
                        try
                        {
                            config.IsEnableFlight = cmds[1] == "1" ? true : false;
                            config.InFlight = Convert.ToInt32(cmds[2]);
                            config.OutFlight = Convert.ToInt32(cmds[3]);
                        }
                        catch (Exception e)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                        }
                    }

                    //温度告警开关
                    buffer = new byte[50];
                    // Alarm switches 065 to 068 set IsEnable on the first entry of the lists
                    // created above, so they must follow those reads. If a limits read produced no
                    // list, its switch is dropped.
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000065")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 2)
                    {
                        try
                        {
                            if (config.TemperatureAlarmList0 != null && config.TemperatureAlarmList0.Count > 0)
                                config.TemperatureAlarmList0[0].IsEnable = cmds[1] == "1" ? true : false;
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //湿度告警开关
                    buffer = new byte[50];
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000066")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 2)
                    {
                        try
                        {
                            if (config.HumidityAlarmList0 != null && config.HumidityAlarmList0.Count > 0)
                                config.HumidityAlarmList0[0].IsEnable = cmds[1] == "1" ? true : false;
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //光感告警开关
                    buffer = new byte[50];
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000067")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 2)
                    {
                        try
                        {
                            if (config.LightAlarmList != null && config.LightAlarmList.Count > 0)
                                config.LightAlarmList[0].IsEnable = cmds[1] == "1" ? true : false;
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //震动告警开关
                    buffer = new byte[50];
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000068")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 2)
                    {
                        try
                        {
                            if (config.VibrationAlarmlist != null && config.VibrationAlarmlist.Count > 0)
                                config.VibrationAlarmlist[0].IsEnable = cmds[1] == "1" ? true : false;
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //打包条数
                    buffer = new byte[50];
                    // Package count at [1].
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000070")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 2)
                    {
                        try
                        {
                            config.MultiplePackagesCount = Convert.ToInt32(cmds[1]);
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    //GPS
                    buffer = new byte[50];
                    // GPS open time at [1]. Its conversion is not guarded, so a bad value aborts
                    // the whole read through the outer catch.
                    if (!TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000201")), ref buffer))
                    {
                        onFailed();
                        return;
                    }
                    cmds = GetCmdPackage(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
                    if (cmds != null && cmds.Length == 2)
                    {
                        config.GpsOpenTime = Convert.ToInt32(cmds[1]);
                    }

                    // The callback receives config.Clone(), not the object built on this thread.
                    IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                            onGetDeviceConfig((DeviceConfig)config.Clone());
                    }));
                }
                catch (Exception ex)
                {
                    // Any exception is logged with the method name and reported as a failed read.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT19 => " + ex.Message);
                    onFailed();
                }
            }).Start();

            return true;
        }

        #endregion

        #region 向设备写入配置

        public bool SetDeviceConfig(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // As in GetDeviceConfig, only the TT19 family can be written, and other types return
            // false.
            if (_Device == null || _Device.DType == DeviceType.Unknown)
                return false;

            if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI ||
                _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
            {
                return SetDeviceConfig_TT19(config, onSetDeviceConfig);
            }

            return false;
        }

        /// <summary>
        /// Writes a settings object on a background task as a fixed sequence of ASCII commands
        /// "*{Password},NNN,fields#", using write code 0xCE at address 0x30000000. The first failed
        /// write aborts and reports false, leaving the earlier writes in place on the device. After
        /// the last write the settings are read back through GetDeviceConfig, and success is
        /// reported only if that read returns a config; IsSaving stays set until then. Values are
        /// formatted under the invariant culture set by SetCultureLanguage.
        /// </summary>
        public bool SetDeviceConfig_TT19(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            if (IsSaving)
                return false;

            IsSaving = true;

            new Task(() =>
            {
                SetCultureLanguage();

                Action onFailed = () =>
                {
                    IsSaving = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onSetDeviceConfig != null)
                            onSetDeviceConfig(false);
                    }));
                };

                try
                {
                    int addr = 0x30000000;
                    byte[] bytes = null;

                    //设备ID
                    if (IsFactory)
                    {
                        // The ID is written only in factory mode, padded to 15 characters with
                        // zeros, so "A1B2C3D4E5" is sent as "00000A1B2C3D4E5".
                        bytes = Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#", Password, config.ID.PadLeft(15, '0')));
                        if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                        {
                            onFailed();
                            return;
                        }
                    }

                    //温湿度告警阀值
                    if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI ||
                        _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
                    {
                        // Limits go high before low, as the 003 read expects: high 30.5, low -10,
                        // humidity 80 and 20 and interval 5 give
                        // "*{Password},003,30.5,-10,80,20,5#". The first entry of each list must
                        // exist.
                        bytes = Encoding.ASCII.GetBytes(string.Format("*{0},003,{1},{2},{3},{4},{5}#", Password,
                            config.TemperatureAlarmList0[0].H, config.TemperatureAlarmList0[0].L,
                            config.HumidityAlarmList0[0].H, config.HumidityAlarmList0[0].L,
                            config.AlarmInterval));
                        if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                        {
                            onFailed();
                            return;
                        }
                    }

                    //工作模式
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},005,{1}#", Password, config.WorkingMode));
                    // Working mode, sent as its index.
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //设备时间 UTC
                    DateTime now = DateTime.UtcNow;
                    // The clock is set from the PC's UTC time at the moment of writing, with every
                    // part two digits and the year as its last two digits; config.DeviceDateTime
                    // is not used.
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#", Password,
                        now.ToString("yy"), now.ToString("MM"), now.ToString("dd"),
                        now.ToString("HH"), now.ToString("mm"), now.ToString("ss")));
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //扩展设置
                    string extend = config.Extend.Substring(0, 1) +
                        (config.IsOpenACK ? "1" : "0") +
                        (config.IsOpenButtonShutdown ? "1" : "0") +
                        config.Extend.Substring(3, 1) +
                        (config.TemperatureUnit == 1 ? "1" : "0") +
                        config.Extend.Substring(5, 2);
                    // Positions 0, 3, 5 and 6 of Extend are kept from the last read, and positions
                    // 1, 2 and 4 are replaced by ACK, button shutdown and unit. From "1010100"
                    // with shutdown off the result is "1000100". Extend must hold at least seven
                    // characters, otherwise Substring throws and the save fails.
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},008,{1}#", Password, extend));
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //APN
                    string apn = string.Format("*{0},012,{1},{2},{3}#", Password, config.APNType, config.APNAuthType, config.APN);
                    // Type, authentication type and APN, in the order the 012 read expects.
                    bytes = Encoding.ASCII.GetBytes(apn);
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    string apnUser = string.Format("*{0},013,{1},{2}#", Password, config.APNName, config.APNPassword);
                    // User name and password for the APN, in the order the 013 read expects.
                    bytes = Encoding.ASCII.GetBytes(apnUser);
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //DNS
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},014,{1},{2},{3}#", Password, config.IsEnableDns ? 1 : 0, config.DNS1, config.DNS2));
                    // The DNS flag 1 or 0 is followed by both addresses. Empty addresses give
                    // empty fields, for example "*{Password},014,0,,#".
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //Server 0:IP 1:域名
                    int isDomain = Regex.IsMatch(config.Hardware.ToUpper().Contains("HTTP") ? config.HttpUrl : config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1;
                    // isDomain is 0 when the target is a dotted-quad IPv4 address and 1 for
                    // anything else, such as a host name. HTTP hardware tests the URL; every other
                    // type tests the IP field.
                    if (config.Hardware.ToUpper().Contains("HTTP"))
                    {
                        string server = string.Format("*{0},015,{1},{2},{3}#", Password, isDomain, config.HttpUrl, config.Port);
                        bytes = Encoding.ASCII.GetBytes(server);
                        if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                        {
                            onFailed();
                            return;
                        }
                    }
                    else if (config.Hardware.ToUpper().Contains("MQTT"))
                    {
                        // MQTT sends host, port, user and password in the order the 015 read
                        // expects, then the two topics as 016.
                        string server = string.Format("*{0},015,{1},{2},{3},{4},{5}#", Password, isDomain, config.IP, config.Port, config.MqttUserName, config.MqttPassword);
                        bytes = Encoding.ASCII.GetBytes(server);
                        if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                        {
                            onFailed();
                            return;
                        }

                        string topic = string.Format("*{0},016,{1},{2}#", Password, config.MqttPublishTopic, config.MqttSubscribeTopic);
                        bytes = Encoding.ASCII.GetBytes(topic);
                        if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                        {
                            onFailed();
                            return;
                        }
                    }
                    else
                    {
                        string server = string.Format("*{0},015,{1},{2},{3}#", Password, isDomain, config.IP, config.Port);
                        bytes = Encoding.ASCII.GetBytes(server);
                        if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                        {
                            onFailed();
                            return;
                        }
                    }

                    //记录间隔
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},018,{1}#", Password, config.Interval));
                    // Recording interval in minutes.
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //TCP UDP
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},019,{1}#", Password, config.ProtocolType));
                    // Protocol index, 0 for UDP and 1 for TCP.
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //光感
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},022,{1},{2}#", Password, config.LightAlarmList[0].H, config.LightAlarmList[0].L));
                    // Light high before low; the first entry of LightAlarmList must exist.
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //震动
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},023,{1}#", Password, config.VibrationAlarmlist[0].H));
                    // Vibration high limit only.
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //温湿度校准
                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                        config.IsOpenCalibration = true;

                    // A non-zero offset switches calibration on, while zero offsets keep the flag
                    // as read. Non-negative values get a '+': 2.5 is sent as "+2.5", 0 as "+0" and
                    // -1 as "-1".
                    string temperatureCalibration = config.TemperatureCalibration >= 0
                        ? "+" + config.TemperatureCalibration.ToString()
                        : config.TemperatureCalibration.ToString();
                    string humidityCalibration = config.HumidityCalibration >= 0
                        ? "+" + config.HumidityCalibration.ToString()
                        : config.HumidityCalibration.ToString();
                    string calibration = string.Format("*{0},050,{1},{2},{3}#", Password, config.IsOpenCalibration ? 1 : 0, temperatureCalibration, humidityCalibration);
                    bytes = Encoding.ASCII.GetBytes(calibration);
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    // The second channel for TT19EX and TT19SE: its calibration, switched on by a
                    // non-zero offset, followed by its limits and alarm interval.
                    if (_Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
                    {
                        //第二路温度校准
                        if (config.TemperatureCalibration1 != 0)
                            config.IsOpenCalibration1 = true;

                        string temperatureCalibration1 = config.TemperatureCalibration1 >= 0
                            ? "+" + config.TemperatureCalibration1.ToString()
                            : config.TemperatureCalibration1.ToString();
                        string calibration1 = string.Format("*{0},052,{1},{2}#", Password, config.IsOpenCalibration1 ? 1 : 0, temperatureCalibration1);
                        bytes = Encoding.ASCII.GetBytes(calibration1);
                        if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                        {
                            onFailed();
                            return;
                        }

                        //第二路温度告警阀值
                        bytes = Encoding.ASCII.GetBytes(string.Format("*{0},054,{1},{2},{3}#", Password,
                            config.TemperatureAlarmList1[0].H, config.TemperatureAlarmList1[0].L, config.AlarmInterval1));
                        if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                        {
                            onFailed();
                            return;
                        }
                    }

                    //飞行模式
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},060,{1},{2},{3}#", Password, config.IsEnableFlight ? 1 : 0, config.InFlight, config.OutFlight));
                    // Flight flag and the two minute counts computed by GetConfig.
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //告警开关
                    bool isEnable = false;
                    // Each alarm switch is sent as 0 when its list is missing or empty.
                    if (config.TemperatureAlarmList0 != null && config.TemperatureAlarmList0.Count > 0)
                        isEnable = config.TemperatureAlarmList0[0].IsEnable;
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},065,{1}#", Password, isEnable ? 1 : 0));
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    isEnable = false;
                    if (config.HumidityAlarmList0 != null && config.HumidityAlarmList0.Count > 0)
                        isEnable = config.HumidityAlarmList0[0].IsEnable;
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},066,{1}#", Password, isEnable ? 1 : 0));
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    isEnable = false;
                    if (config.LightAlarmList != null && config.LightAlarmList.Count > 0)
                        isEnable = config.LightAlarmList[0].IsEnable;
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},067,{1}#", Password, isEnable ? 1 : 0));
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    isEnable = false;
                    if (config.VibrationAlarmlist != null && config.VibrationAlarmlist.Count > 0)
                        isEnable = config.VibrationAlarmlist[0].IsEnable;
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},068,{1}#", Password, isEnable ? 1 : 0));
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //打包条数
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},070,{1}#", Password, config.MultiplePackagesCount));
                    // Package count, either typed or derived as reporting ÷ recording.
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //GPS
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},201,{1}#", Password, config.GpsOpenTime));
                    // GPS open time as stored by GetConfig.
                    if (!TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        onFailed();
                        return;
                    }

                    //写入完成后重新读取配置
                    if (!GetDeviceConfig(delegate (DeviceConfig newconfig)
                    {
                        // Runs on the UI thread, since GetDeviceConfig posts its callback there.
                        // IsSaving is cleared only now, so the verification read is part of the
                        // save, and a successful write followed by a failed read still reports
                        // false.
                        IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                                onSetDeviceConfig(newconfig != null);
                        }));
                    }))
                    {
                        // The read-back could not start, for example while another read holds
                        // IsReading, so the save is reported as failed.
                        onFailed();
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT19 => " + ex.Message);
                    // Any exception, including a missing alarm entry or a short Extend, is logged
                    // and reported as a failed save.
                    onFailed();
                }
            }).Start();

            return true;
        }
        #endregion


        #region 控件事件
        //Dns
        private void ccbDNS_Click(object sender, RoutedEventArgs e)
        {
            // Enables the two address boxes only while DNS is ticked; ShowConfig applies the same
            // rule on load.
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

        //WorkingMode
        private void cbbWorkingMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is null while the item list is being replaced, and then counts as
            // not "Turn off".
            if (cbbWorkingMode.SelectedValue?.ToString() == "Turn off")
            {
                // "Turn off" disables the flight box without unticking it, so a ticked box still
                // puts flight mode into the saved settings.
                ccbFlight.IsEnabled = false;
            }
            else
            {
                ccbFlight.IsEnabled = true;
            }
        }



        //RecordingInterval
        private void cbbRecordingInterval_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is null while ItemsSource is being replaced. Convert.ToInt32 turns
            // null into 0, which is skipped, as SetReportingInterval would divide by it.
            int index = Convert.ToInt32(cbbRecordingInterval.SelectedValue);

            if (index > 0)
                SetReportingInterval(index);
        }

        /// <summary>
        /// Rebuilds the reporting list from the entries of 5, 10, 15, 30 and 60 that are multiples
        /// of v, and selects the first. v = 15 gives 15, 30 and 60; v = 10 gives 10, 30 and 60; v =
        /// 60 gives only 60. This keeps reporting ÷ recording whole in GetConfig. Does nothing
        /// while the reporting panel is hidden.
        /// </summary>
        private void SetReportingInterval(int v)
        {
            //ReportingInterval
            if (layoutReportingInterval.Visibility == Visibility.Visible)
            {
                //值必须是倍数关系
                int[] items = new int[] { 5, 10, 15, 30, 60 };
                List<string> newItems = new List<string>();
                for (int i = 0; i < items.Length; i++)
                {
                    int index = items[i];
                    if ((index % v) == 0)
                        newItems.Add(index.ToString());
                }
                cbbReportingInterval.ItemsSource = newItems;
                cbbReportingInterval.SelectedIndex = 0;
            }
        }

        //Flight
        private void ccbFlight_Click(object sender, RoutedEventArgs e)
        {
            // Ticking flight mode enables both time pickers. Unticking disables them, and
            // GetConfig then stores zero minutes.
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
        #endregion

        #region 界面事件

        /// <summary>
        /// Runs a full read in two steps: identify the device and redraw the layout for it, then
        /// read and show its settings. Both buttons stay disabled until a step fails or the
        /// settings arrive, and every exit path re-enables them. The isOK variable is captured by
        /// the callback and reused for the result of the second step.
        /// </summary>
        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            if (IsReading)
                return;
            if (IsSaving)
                return;
            
            btnRead.IsEnabled = false;
            btnSave.IsEnabled = false;
            // Cleared so that the unit radios changed by ShowConfig do not convert the values it
            // loads.
            IsReadCompleted = false;

            bool isOK = GetDeviceInfo(delegate (Device device)
            {
                // Nothing was identified: warn the user and restore the buttons.
                if (device == null || device.DType == DeviceType.Unknown)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;

                    MessageBox.Show(Properties.Resources.l_085,
                        Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                        MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }

                _Device = device;
                // With a template loaded, the layout stays as the template drew it.
                if (gDeviceConfig.IsEnabled)
                {
                    SetControls(device.DType, device.FirmwareVersion);
                }

                isOK = GetDeviceConfig(delegate (DeviceConfig config)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;

                    if (config == null)
                    {
                        // The USB library's last error, if any, is appended to the failure
                        // message.
                        string error = USBManager.GetInstance().LatestErrMsg;
                        MessageBox.Show(Properties.Resources.l_086 + (error != null ? error : ""),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                    else
                    {
                        ShowConfig(config);
                    }

                    // Set even after a failed read, which turns on live unit conversion of
                    // whatever is on screen.
                    IsReadCompleted = true;
                });
                // GetDeviceConfig refused to start, for example for a non-TT19 type, so the
                // buttons come back without a message.
                if (!isOK)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                }
            });
            // GetDeviceInfo refused to start because a read is already running.
            if (!isOK)
            {
                btnRead.IsEnabled = true;
                btnSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Saves in three steps: identify the device again, validate the form with GetConfig on the
        /// UI thread, then write through SetDeviceConfig. Identifying first makes _Device match the
        /// device attached now, which sets the limits GetConfig applies and the type
        /// SetDeviceConfig accepts. Every exit path re-enables the buttons.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (IsReading)
                return;
            if (IsSaving)
                return;
            btnRead.IsEnabled = false;
            btnSave.IsEnabled = false;

            bool isOK = GetDeviceInfo(delegate (Device device)
            {
                if (device == null || device.DType == DeviceType.Unknown)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;

                    MessageBox.Show(Properties.Resources.l_085,
                        Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                        MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }

                _Device = device;
                // GetConfig has already shown its own warning when it returns null.
                DeviceConfig config = GetConfig();
                if (config == null)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;
                    return;
                }

                isOK = SetDeviceConfig(config, delegate (bool status)
                {
                    btnRead.IsEnabled = true;
                    btnSave.IsEnabled = true;

                    // After a successful save with auto-increment visible and ticked, the ID is
                    // read as hexadecimal, increased by one and written back as at least ten
                    // upper-case hex digits, so "00000000FF" becomes "0000000100". An ID with
                    // letters after F does not parse and stays unchanged, and "FFFFFFFFFF" becomes
                    // eleven digits, which GetConfig then rejects.
                    if (status)
                    {
                        //Success and auto add next id
                        if (ccbAutoAdd.Visibility == Visibility.Visible && ccbAutoAdd.IsChecked.GetValueOrDefault())
                        {
                            ulong newid;
                            if (ulong.TryParse(txtID.Text.Trim(), NumberStyles.HexNumber, null, out newid))
                            {
                                ulong nnewid = newid + 1;
                                txtID.Text = nnewid.ToString("X10");
                            }
                        }

                        MessageBox.Show(Properties.Resources.l_087,
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information,
                            MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        

                    }
                    else
                    {
                        // The USB library's last error is appended to the failure message.
                        string error = USBManager.GetInstance().LatestErrMsg;
                        MessageBox.Show(Properties.Resources.l_088 + (error != null ? error : ""),
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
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
        /// After confirmation, sends command 500 on a background task. The WF501/WF502 types and
        /// TT18_2G_S use address 0x10000000 and all others 0x30000000, the same rule the other raw
        /// commands use. The button stays disabled until the write finishes.
        /// </summary>
        private void btnClearDataFlash_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.l_089,
                Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                btnClearDataFlash.IsEnabled = false;

                new Task(() =>
                {
                    SetCultureLanguage();

                    byte[] bytes = Encoding.ASCII.GetBytes(string.Format("*{0},500#", Password));
                    int addr = 0x30000000;
                    if (_Device != null)
                    {
                        if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B ||
                            _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B ||
                            _Device.DType == DeviceType.TT18_2G_S)
                        {
                            addr = 0x10000000;
                        }
                    }
                    bool result = TM_WriteDeviceData((byte)0xCE, addr, bytes);
                    if (result)
                    {
                        MessageBox.Show(Properties.Resources.l_090,
                                    Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information,
                                    MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.l_091,
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                                MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }

                    // Re-enabled on the UI thread after the write, whatever its result.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnClearDataFlash.IsEnabled = true;
                    }));
                }).Start();
            }
        }

        /// <summary>
        /// After confirmation, sends two commands in turn on a background task; in factory mode the
        /// first is replaced by "#DO". Both writes are attempted even if the first fails, and the
        /// final completion message appears in every case, after any failure warnings.
        /// </summary>
        private void btnInitialization_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.l_089,
                Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                new Task(() =>
                {
                    SetCultureLanguage();

                    //cancel ack first
                    byte[] bytes = Encoding.ASCII.GetBytes(string.Format("*{0},990,099#", Password));

                    if (IsFactory)
                        bytes = Encoding.ASCII.GetBytes("#DO");


                    int addr = 0x30000000;
                    if (_Device != null)
                    {
                        if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B ||
                            _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B ||
                            _Device.DType == DeviceType.TT18_2G_S)
                        {
                            addr = 0x10000000;
                        }
                    }
                    bool result = TM_WriteDeviceData((byte)0xCE, addr, bytes);
                    if (!result)
                    {
                        MessageBox.Show(Properties.Resources.l_091,
                                        Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                                        MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);

                    }
                    //cancel ota
                    bytes = Encoding.ASCII.GetBytes(string.Format("*{0},991#", Password));
                    result = TM_WriteDeviceData((byte)0xCE, addr, bytes);
                    if (!result)
                    {
                        MessageBox.Show(Properties.Resources.l_091,
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }

                    MessageBox.Show(Properties.Resources.l_090,
                        Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information,
                        MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }).Start();
            }
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Sends "#DQ" to the address chosen by device type and passes the write result to onDQ on
        /// the UI thread, or false when anything throws. Window_Closing waits for it before
        /// exiting.
        /// </summary>
        private void DQ(Action<bool> onDQ)
        {
            new Task(() =>
            {
                SetCultureLanguage();

                try
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(string.Format("#DQ", Password));
                    int addr = 0x30000000;
                    if (_Device != null)
                    {
                        if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B ||
                            _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B ||
                            _Device.DType == DeviceType.TT18_2G_S)
                        {
                            addr = 0x10000000;
                        }
                    }

                    bool result = false;

                    if (TM_WriteDeviceData((byte)0xCE, addr, bytes))
                    {
                        result = true;
                    }

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onDQ != null)
                            onDQ(result);
                    }));
                }
                catch (Exception e)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onDQ != null)
                            onDQ(false);
                    }));
                }
            }).Start();
        }

        /// <summary>
        /// Sends "#DP" on a background task, choosing the address by device type as the other raw
        /// commands do, and shows the outcome. SetControls keeps the button hidden.
        /// </summary>
        private void btnPDF_Click(object sender, RoutedEventArgs e)
        {
            btnPDF.IsEnabled = false;

            new Task(() =>
            {
                SetCultureLanguage();

                byte[] bytes = Encoding.ASCII.GetBytes(string.Format("#DP", Password));
                int addr = 0x30000000;
                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B ||
                        _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B ||
                        _Device.DType == DeviceType.TT18_2G_S)
                    {
                        addr = 0x10000000;
                    }
                }
                bool result = TM_WriteDeviceData((byte)0xCE, addr, bytes);
                if (result)
                {
                    MessageBox.Show(Properties.Resources.l_090,
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information,
                                MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.l_091,
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnPDF.IsEnabled = true;
                }));
            }).Start();
        }

        /// <summary>
        /// Sends the typed text unchanged as ASCII, with no password or framing added, so it must
        /// already be a complete command.
        /// </summary>
        private void btnSendCMD_Click(object sender, RoutedEventArgs e)
        {
            string cmd = txtCMD.Text.Trim();

            if (string.IsNullOrWhiteSpace(cmd))
                return;

            btnSendCMD.IsEnabled = false;

            new Task(() =>
            {
                SetCultureLanguage();

                byte[] bytes = Encoding.ASCII.GetBytes(cmd);
                int addr = 0x30000000;
                if (_Device != null)
                {
                    if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B ||
                        _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B ||
                        _Device.DType == DeviceType.TT18_2G_S)
                    {
                        addr = 0x10000000;
                    }
                }
                bool result = TM_WriteDeviceData((byte)0xCE, addr, bytes);
                if (result)
                {
                    MessageBox.Show(Properties.Resources.l_090,
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Information,
                                MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.l_091,
                            Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                            MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnSendCMD.IsEnabled = true;
                }));
            }).Start();
        }

        private void btnReadCMD_Click(object sender, RoutedEventArgs e)
        {
            string cmdId = txtCMD.Text.Trim();

            if (string.IsNullOrEmpty(cmdId))
                return;
            // Only a three-digit code is accepted. It forms the read address "03000" + code, so
            // "018" reads the recording interval just as GetDeviceConfig_TT19 does.
            if (!Regex.IsMatch(cmdId, @"^\d{3}$"))
            {
                MessageBox.Show(Properties.Resources.l_129,
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                                MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                return;
            }

            string cmd = "03000" + cmdId;
            btnReadCMD.IsEnabled = false;

            new Task(() =>
            {
                SetCultureLanguage();

                byte[] bytes = new byte[64];
                // Replies to 015 and 016 get a 100-byte buffer; all others get 64 bytes.
                if (cmdId == "015" || cmdId == "016")
                    bytes = new byte[100];

                try
                {
                    if (TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString(cmd)), ref bytes))
                    {
                        // The reply fields are joined back into "*CMD,...#" for display.
                        string str = "*CMD,";
                        string[] cmds = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        // GetCmdPackage returns null for a reply without both markers. The foreach
                        // then throws, and the catch shows the failure message.
                        foreach (string c in cmds)
                        {
                            str += c.ToString() + ",";
                        }
                        // TrimEnd removes every trailing comma, so empty last fields disappear:
                        // the fields "018" and "" give "*CMD,018#".
                        str = str.TrimEnd(new char[] { ',' });
                        str = str + "#";

                        // The result window has to be created on the UI thread.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            new CommandWindow(str).ShowDialog();
                        }));

                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.l_091,
                                Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning,
                                MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogFile.Error, ex.Message + ex.StackTrace);
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                // Re-enabled on the UI thread in every case, including after a failure.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnReadCMD.IsEnabled = true;
                }));

            }).Start();
        }

        /// <summary>
        /// DFU升级
        /// 先把设备状态变更为升级模式，再运行升级程序
        /// </summary>
        private void btnDFU_Click(object sender, RoutedEventArgs e)
        {
            // TT18_2G_S starts its own upgrader without asking. The other listed types ask for
            // confirmation, send "#DR" to address 0x10000000 whatever their type, and start the
            // upgrader even if that write failed. Both programs are started by a relative path,
            // and a start failure is logged and shown.
            try
            {
                // Nothing happens until a device has been identified.
                if (_Device == null)
                    return;

                if (_Device.DType == DeviceType.TT18_2G_S)
                {
                    Process.Start(@"Plug-in\" + "TT18E.Upgrade.exe");
                    return;
                }
                if (_Device.DType == DeviceType.TT18 || _Device.DType == DeviceType.TT18_4G_T ||
                    _Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B ||
                    _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B || _Device.DType == DeviceType.TT19 ||
                    _Device.DType == DeviceType.TT19SI || _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
                {
                    if (MessageBox.Show(Properties.Resources.l_103,
                        Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            byte[] bytes = Encoding.ASCII.GetBytes(string.Format("#DR", Password));
                            int addr = 0x10000000;
                            TM_WriteDeviceData((byte)0xCE, addr, bytes);
                        }
                        catch (Exception ex)
                        {

                        }

                        Process.Start(@"Plug-in\" + "WF.Upgrade.exe");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Error, ex.Message + ex.StackTrace);
                MessageBox.Show(ex.Message, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
            }
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            About about = new About();
            about.ShowDialog();
        }
        #endregion

        #region 剪切板
        /// <summary>
        /// Copies non-blank text and shows a short notice at the given point. When the window is
        /// not maximized its Left and Top are added, turning the window-relative point into a
        /// screen position; a maximized window uses the point unchanged.
        /// </summary>
        public void CopyToClipboard(string text, double windowsLeft = double.NaN, double windowsTop = double.NaN)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            System.Windows.Clipboard.SetText(text);
            if (Window.GetWindow(this).WindowState != WindowState.Maximized)
            {
                windowsLeft += Window.GetWindow(this).Left;
                windowsTop += Window.GetWindow(this).Top;
            }
            ToastWin.Show(Properties.Resources.l_126, 50, 20, windowsLeft, windowsTop);
        }
        private void btnCopyCCID_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's top-left corner relative to the window places the notice next to
                // the button. Any failure, such as an empty label, is ignored.
                Point p = btnCopyCCID.TransformToAncestor(this).Transform(new Point(0, 0));
                CopyToClipboard(labCCID.Content.ToString(), p.X, p.Y);
            }
            catch (Exception es)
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
            catch (Exception es)
            {
            }
        }

        private void imgCopyID_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {

                // The copy is queued to run after this mouse handler returns, and failures are
                // ignored.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Point p = imgCopyID.TransformToAncestor(this).Transform(new Point(0, 0));
                        CopyToClipboard(txtID.Text.ToString(), p.X, p.Y);
                    }
                    catch (Exception)
                    {
                    }
                }));
            }
            catch (Exception es)
            {
            }
        }

        #endregion

        #region
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Window_Closing, which asks for confirmation.
            this.Close();
        }

        //Closing
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MessageBoxResult ret = MessageBox.Show(Properties.Resources.l_092,
                Properties.Resources.l_060, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ret == MessageBoxResult.Yes)
            {
                // The window closes only after the DQ write has been attempted, whatever its
                // result. The close is held here, and Environment.Exit ends the process when the
                // callback runs.
                e.Cancel = true;
                DQ(delegate (bool isOK) {
                    
                    e.Cancel = false;
                    Environment.Exit(0);
                });
            }
            else if (ret == MessageBoxResult.No)
            {
                // No keeps the window open.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Fills begin..end inclusive with four-digit strings: 2018 to 2030 gives 13 entries, and
        /// the position is year - begin.
        /// </summary>
        private void SetComboBoxYear(ComboBox cbb, int begin, int end)
        {
            string[] items = new string[end - begin + 1];
            for (int i = 0; i <= (end - begin); i++)
            {
                items[i] = (begin + i).ToString().PadLeft(4, '0');
            }

            cbb.ItemsSource = items;
        }
        /// <summary>
        /// Months "01" to "12", so the position is month - 1.
        /// </summary>
        private void SetComboBoxMonth(ComboBox cbb)
        {
            string[] items = new string[12];
            for (int i = 0; i < 12; i++)
            {
                items[i] = (i + 1).ToString().PadLeft(2, '0');
            }

            cbb.ItemsSource = items;
        }
        /// <summary>
        /// Days "01" to "31" for every month; impossible dates are caught when GetConfig parses the
        /// flight times.
        /// </summary>
        private void SetComboBoxDay(ComboBox cbb)
        {
            string[] items = new string[31];
            for (int i = 0; i < 31; i++)
            {
                items[i] = (i + 1).ToString().PadLeft(2, '0');
            }

            cbb.ItemsSource = items;
        }
        /// <summary>
        /// Fills start..max inclusive with two-digit strings, so with start 0 the position equals
        /// the value.
        /// </summary>
        private void SetComboBox(ComboBox cbb, int start, int max)
        {
            int v = max - start;

            string[] items = new string[v + 1];
            for (int i = 0; i <= v; i++)
            {
                items[i] = (start + i).ToString().PadLeft(2, '0');
            }

            cbb.ItemsSource = items;
        }

        /// <summary>
        /// Returns the assembly version as major.minor.build for the title; the fallback text has
        /// four parts.
        /// </summary>
        public string GetVersion()
        {
            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
            catch (Exception e)
            {
                return "0.0.0.0";
            }
        }

        protected void SetCultureLanguage()
        {
            try
            {
                // Each worker thread sets its UI culture from AppSettings, falling back to en-US,
                // and formats numbers with the invariant culture, so they are written the same
                // way in the device commands whatever the language.
                string language = ConfigurationManager.AppSettings["Language"] ?? "en-US";
                // An unknown language name throws here, so the invariant culture below is not set,
                // and numbers then use the thread's default culture.
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(LogFile.Error, e.Message + e.StackTrace);
            }
        }
        #endregion

        private void ccbGPSOpenTime_Checked(object sender, RoutedEventArgs e)
        {
            txtGPSOpenTime.IsEnabled = true;
        }

        private void ccbGPSOpenTime_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unticking also resets the open time to 0.
            txtGPSOpenTime.IsEnabled = false;
            txtGPSOpenTime.Text = "0";
        }

        /// <summary>
        /// When the user switches unit after a read, converts the displayed temperatures from
        /// Fahrenheit to Celsius in place, so 77 becomes 25. Calibration offsets use the same
        /// formula, so 35.6 becomes 2. Each group converts on its own, so an empty or invalid box
        /// leaves only its own group unchanged.
        /// </summary>
        private void rbtnTemperatureUnit0_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsReadCompleted)
                return;

            try
            {
                double f = Convert.ToDouble(txtHT.Text);
                double f1 = Convert.ToDouble(txtLT.Text);

                txtHT.Text = Convert.ToDouble(Math.Round((f - 32) / 1.8, 1)).ToString();
                labHT.Content = "℃";
                txtLT.Text = Convert.ToDouble(Math.Round((f1 - 32) / 1.8, 1)).ToString();
                labLT.Content = "℃";
            }
            catch (Exception es) { }
            
            try
            {
                double f = Convert.ToDouble(txtHT1.Text);
                double f1 = Convert.ToDouble(txtLT1.Text);

                txtHT1.Text = Convert.ToDouble(Math.Round((f - 32) / 1.8, 1)).ToString();
                labHT1.Content = "℃";
                txtLT1.Text = Convert.ToDouble(Math.Round((f1 - 32) / 1.8, 1)).ToString();
                labLT1.Content = "℃";
            }
            catch (Exception es) { }
            
            try
            {
                double c = Convert.ToDouble(txtTempCalibration.Text);

                txtTempCalibration.Text = Convert.ToDouble(Math.Round((c - 32) / 1.8, 1)).ToString();
                labTempCalibration.Content = "℃      [-5 ~ 5]℃";
            }
            catch (Exception es) { }

            try
            {
                double c = Convert.ToDouble(txtTempCalibration1.Text);

                txtTempCalibration1.Text = Convert.ToDouble(Math.Round((c - 32) / 1.8, 1)).ToString();
                labTempCalibration1.Content = "℃      [-5 ~ 5]℃";
            }
            catch (Exception es) { }
        }

        /// <summary>
        /// The reverse conversion: 25 becomes 77 and a 2-degree offset becomes 35.6. Each
        /// conversion rounds to one decimal: 25.3 becomes 77.5 (77.54 rounded) and converts back to
        /// 25.3.
        /// </summary>
        private void rbtnTemperatureUnit1_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsReadCompleted)
                return;

            try
            {
                double f = Convert.ToDouble(txtHT.Text);
                double f1 = Convert.ToDouble(txtLT.Text);

                txtHT.Text = Convert.ToDouble(Math.Round(f * 1.8 + 32, 1)).ToString();
                labHT.Content = "℉";
                txtLT.Text = Convert.ToDouble(Math.Round(f1 * 1.8 + 32, 1)).ToString();
                labLT.Content = "℉";
            }
            catch (Exception es) { }

            try
            {
                double f = Convert.ToDouble(txtHT1.Text);
                double f1 = Convert.ToDouble(txtLT1.Text);

                txtHT1.Text = Convert.ToDouble(Math.Round(f * 1.8 + 32, 1)).ToString();
                labHT1.Content = "℉";
                txtLT1.Text = Convert.ToDouble(Math.Round(f1 * 1.8 + 32, 1)).ToString();
                labLT1.Content = "℉";
            }
            catch (Exception es) { }

            try
            {
                double c = Convert.ToDouble(txtTempCalibration.Text );

                txtTempCalibration.Text = Convert.ToDouble(Math.Round(c * 1.8 + 32, 1)).ToString();
                labTempCalibration.Content = "℉      [23 ~ 41]℉";
            }
            catch (Exception es) { }

            try
            {
                double c = Convert.ToDouble(txtTempCalibration1.Text);

                txtTempCalibration1.Text = Convert.ToDouble(Math.Round(c * 1.8 + 32, 1)).ToString();
                labTempCalibration1.Content = "℉      [23 ~ 41]℉";
            }
            catch (Exception es) { }
        }


        /// <summary>
        /// Looks for template.configx in the program's base directory. When it exists, the settings
        /// panel and template button are disabled and the template is loaded, so every device then
        /// gets the template's settings and only its identity is read. Without the file, both are
        /// enabled.
        /// </summary>
        public void InitConfigFile()
        {
            string file = AppDomain.CurrentDomain.BaseDirectory + "\\template.configx";
            if (File.Exists(file))
            {
                gDeviceConfig.IsEnabled = false;
                btnConfigTemp.IsEnabled = false;

                LoadConfigFile(file);
            }
            else
            {
                gDeviceConfig.IsEnabled = true;
                btnConfigTemp.IsEnabled = true;
            }
        }

        /// <summary>
        /// Loads a template saved by SaveConfigFile and shows it. The current ID text is copied
        /// before SetControls clears it. The layout is drawn for the template's type without a
        /// firmware version, so the TT19 family gets the older editors, and ShowConfig then shows
        /// the ID from the template's IdRange.
        /// </summary>
        public void LoadConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            IsWorker = true;
            using (StreamReader sr = new StreamReader(path))
            {
                // Deserialization errors are not caught here, so a malformed file throws to the
                // caller, which at start-up is the constructor.
                DeviceConfig c = (DeviceConfig)ConfigTempXmlConvert.Deserialize(sr);
                sr.Close();

                string ID = txtID.Text;
                c.ID = ID;
                // The timestamp is refreshed to the current time.
                c.DeviceDateTime = DateTimeUtil.GetTimestamp(DateTime.Now);
                SetControls(c.DType);
                ShowConfig(c, true);
            }
        }

        /// <summary>
        /// Validates the form with GetConfig, adds the ID range from the dialog and overwrites
        /// template.configx, which InitConfigFile loads at the next start. A null from GetConfig
        /// shows an extra prompt after GetConfig's own warning.
        /// </summary>
        public void SaveConfigFile(string[] IdRange)
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory + "\\template.configx";

                DeviceConfig newconfig = GetConfig();
                if (newconfig == null)
                {
                    MessageBox.Show("请先读取设备信息！",
                        "提示", MessageBoxButton.OK, MessageBoxImage.Warning,
                        MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
                    return;
                }
                newconfig.IdRange = IdRange;

                // append is false, so any existing template is replaced completely.
                using (StreamWriter sw = new StreamWriter(path, false))
                {
                    ConfigTempXmlConvert.Serialize(sw, newconfig);
                    sw.Close();
                }
                MessageBox.Show("保存配置文件成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information,
                        MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
            }
            catch (Exception e)
            {
                MessageBox.Show("保存配置文件失败！",
                        "提示", MessageBoxButton.OK, MessageBoxImage.Error,MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
            }
        }

        /// <summary>
        /// The dialog supplies the ID range, and nothing is saved when it is cancelled.
        /// </summary>
        private void btnConfigTemp_Click(object sender, RoutedEventArgs e)
        {
            SaveConfigTempWindow config = new SaveConfigTempWindow();
            if (config.ShowDialog().GetValueOrDefault())
            {
                btnConfigTemp.IsEnabled = false;
                SaveConfigFile(config.IdRange);

                btnConfigTemp.IsEnabled = true;
            }
        }

        //Alarm
        private void ccbT_Checked(object sender, RoutedEventArgs e)
        {
            // Ticking the temperature alarm enables its high and low boxes; the alarm handlers
            // below follow the same pattern.
            txtHT.IsEnabled = true;
            txtLT.IsEnabled = true;
        }

        /// <summary>
        /// Unticking only disables the limit boxes. GetConfig still validates their values and
        /// saves them with IsEnable false.
        /// </summary>
        private void ccbT_Unchecked(object sender, RoutedEventArgs e)
        {
            txtHT.IsEnabled = false;
            txtLT.IsEnabled = false;
        }

        private void ccbRH_Checked(object sender, RoutedEventArgs e)
        {
            txtHH.IsEnabled = true;
            txtLH.IsEnabled = true;
        }

        private void ccbRH_Unchecked(object sender, RoutedEventArgs e)
        {
            txtHH.IsEnabled = false;
            txtLH.IsEnabled = false;
        }

        private void ccbT1_Checked(object sender, RoutedEventArgs e)
        {
            txtHT1.IsEnabled = true;
            txtLT1.IsEnabled = true;
        }

        private void ccbT1_Unchecked(object sender, RoutedEventArgs e)
        {
            txtHT1.IsEnabled = false;
            txtLT1.IsEnabled = false;
        }

        private void ccbRH1_Checked(object sender, RoutedEventArgs e)
        {
            txtHH1.IsEnabled = true;
            txtLH1.IsEnabled = true;
        }

        private void ccbRH1_Unchecked(object sender, RoutedEventArgs e)
        {
            txtHH1.IsEnabled = false;
            txtLH1.IsEnabled = false;
        }

        private void ccbLight_Checked(object sender, RoutedEventArgs e)
        {
            txtlowLight.IsEnabled  = true;
            txtHighLight.IsEnabled = true;
        }

        private void ccbLight_Unchecked(object sender, RoutedEventArgs e)
        {
            txtlowLight.IsEnabled = false;
            txtHighLight.IsEnabled = false;
        }

        private void ccbVibration_Checked(object sender, RoutedEventArgs e)
        {
            txtHighVibration.IsEnabled = true;
        }

        private void ccbVibration_Unchecked(object sender, RoutedEventArgs e)
        {
            // The vibration alarm has a single limit box, the high value.
            txtHighVibration.IsEnabled = false;
        }
    }
}
