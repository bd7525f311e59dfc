/*
 * Provides a WPF window that reads a USB data logger's settings into a form, checks the user's
 * edits and writes them back to the device. Every device exchange goes through TM_ReadDeviceData
 * or TM_WriteDeviceData, which open a fresh native handle, make one transfer and close it again.
 * Replies are ASCII text that GetCmdPackage splits into fields. Writes are
 * "*password,code,values#" frames. Reads and saves run on background tasks guarded by the shared
 * IsReading and IsSaving flags, and their results come back to the UI thread through Dispatcher
 * callbacks. A save finishes by re-reading the whole configuration, and the save is reported as
 * successful only if that read-back succeeds.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Threading;
using UsbConfig.Model;
using System.Timers;

namespace UsbConfig
{
    /// <summary>
    /// Interaction logic for SettingTT18D.xaml
    /// </summary>
    public partial class SettingTT18D : Window
    {
        /// <summary>
        /// Passed to FindDevice by the read and write helpers that take no vendor or product
        /// arguments, so these constants decide which attached device every button in this window
        /// talks to.
        /// </summary>
        public const string vendor = "Belrovel";

        public const string product = "DataLogger";

        /// <summary>
        /// Returns a native handle for the matching device. The helpers below treat any value above
        /// zero as found and release it with CloseHandle after a single transfer.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FindDevice(string ven, string product, string ver = null);

        /// <summary>
        /// Sends nLength bytes from pData to the device with a command byte and start address. The
        /// helpers always pass the whole array length, so the frame must be exactly the array's
        /// bytes.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// Fills the caller's pData array in place with up to nLength bytes. The reply text is
        /// later parsed out of that array, including any unused trailing bytes.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle([In] IntPtr hObject);

        [DllImport("msvcrt.dll")]
        private static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);

        /// <summary>
        /// Set by btnRead_Click and btnSave_Click only after GetDeviceInfo returns a device.
        /// GetDeviceConfig and SetDeviceConfig refuse to run while it is null or Unknown.
        /// </summary>
        public Model.Device _Device = null;

        /// <summary>
        /// Holds the last configuration passed to ShowConfig. GetConfig updates this same object
        /// instead of a new one, so fields with no control on the form, such as Extend, IsOpenACK
        /// and IsOpenCalibration, keep the values last read from the device when they are saved.
        /// </summary>
        public DeviceConfig _DeviceConfig = null;

        /// <summary>
        /// Inserted as the first field of every command frame this window builds, including the
        /// clear, initialise and reboot commands.
        /// </summary>
        public string Password = "000000";

        /// <summary>
        /// Shared by the title clock and the device-time text box, so both show times in the same
        /// layout.
        /// </summary>
        public string TimeFormat = "yyyy/MM/dd HH:mm:ss";

        public System.Timers.Timer _Timer = null;

        /// <summary>
        /// Set before a read task starts and cleared on every exit path of that task. GetDeviceInfo
        /// and GetDeviceConfig_TT18D share it, so only one of them can be talking to the device at
        /// a time, and a second call returns false instead of queuing.
        /// </summary>
        public bool IsReading = false;

        /// <summary>
        /// True from the start of SetDeviceConfig_TT18D until its read-back callback, or an earlier
        /// failure, clears it. Both button handlers ignore clicks while it is set.
        /// </summary>
        public bool IsSaving = false;

        /// <summary>
        /// Read only by SetControls, where it decides whether the ID box is editable.
        /// </summary>
        public bool IsFactory = false;

        /// <summary>
        /// Builds the window, starts the once-a-second title clock and puts the form into its
        /// default, not-yet-read state.
        /// </summary>
        public SettingTT18D()
        {
            InitializeComponent();

            IsReading = false;
            IsSaving = false;

            // System.Timers.Timer raises Elapsed on a thread-pool thread. The handler therefore
            // cannot set Title directly and goes through the Dispatcher instead.
            this._Timer = new System.Timers.Timer(1000);
            this._Timer.Elapsed += (sender, e) => {
                // Invoke blocks the timer thread until the UI thread has updated the title, so
                // title updates run one at a time on the UI thread.
                this.Dispatcher.Invoke(new Action(() => {
                    this.Title = "Real-time Data Logger Configure Software v" + this.GetVersion() + "  " + DateTime.Now.ToString(this.TimeFormat);
                }));
            };
            this._Timer.Start();

            // Fills every combo box and default value up front, so the form is usable before any
            // device has been read.
            SetControls(DeviceType.TT18D);
        }

        /// <summary>
        /// 重新设置设备模式变化后相应UI同步控件
        /// </summary>
        public void SetControls(DeviceType deviceType)
        {
            // Any exception while resetting controls is swallowed, which can leave the form partly
            // reset without a message.
            try
            {
                // Save stays disabled until ShowConfig has shown a configuration read from a
                // device. For Unknown, the method stops right after this, leaving the other
                // controls as they were.
                this.btnSave.IsEnabled = false;
                if (deviceType == DeviceType.Unknown)
                {
                    return;
                }
     
                // The ID is shown read-only unless IsFactory is set. GetConfig still validates and
                // sends whatever text the box holds.
                if (!this.IsFactory)
                {
                    this.txtID.IsEnabled = false;
                }
                else 
                {
                    this.txtID.IsEnabled = true;
                }
                
                this.txtID.Text = "";
                this.txtDeviceDateTime.Text = "";
                this.txtDeviceDateTime.IsEnabled = false;
               
                this.txtIP.Text = "";
                this.txtPort.Text = "";  
                // The default of 5 is the lowest interval GetConfig accepts, so a form saved
                // without editing passes that check.
                this.txtInterval.Text = "5";  
                
                // The selected index itself is stored in config.TcpUdp and sent to the device, so
                // UDP must stay at index 0 and TCP at index 1 to match the numbers the device
                // reports back.
                this.cbbTCPUDP.ItemsSource = new string[] { "UDP", "TCP" };
                this.cbbTCPUDP.SelectedIndex = 1;

                // As with the protocol list, the APN type and authentication type are read and
                // written as list indexes. Reordering these arrays would change which number is
                // sent for each choice.
                this.cbbAPNType.ItemsSource = new string[] { "IP", "IPV6", "IPV4V6", "Non-IP" };
                this.cbbAPNType.SelectedIndex = 0;
                this.cbbAuthType.ItemsSource = new string[] { "NONE", "PAP", "CHAP" };
                this.cbbAuthType.SelectedIndex = 0;

                this.txtAPN.Text = "CMNET";
                this.txtAPNName.Text = "";
                this.txtAPNPassword.Text = "";
                // Both combos stay disabled until an APN name or password is entered. The same
                // rule is applied in ShowConfig and in the two TextChanged handlers.
                this.cbbAPNType.IsEnabled = false;
                this.cbbAuthType.IsEnabled = false;

                this.ccbDNS.IsChecked = false;
                this.txtDNS1.Text = "";
                this.txtDNS2.Text = "";
                this.txtDNS1.IsEnabled = false;
                this.txtDNS2.IsEnabled = false;

                this.txtTempCalibration.Text = "0";
                this.txtRHCalibration.Text = "0";
               
                this.ccbFlight.IsChecked = false;

                // Builds the in-flight date and time pickers: years 2018 to 2030, months 01 to 12,
                // days 01 to 31, hours 00 to 23 and minutes 00 to 59.
                this.SetComboBoxYear(this.cbbInflight_y, 2018, 2030);
                this.SetComboBoxMonth(this.cbbInflight_mm);
                this.SetComboBoxDay(this.cbbInflight_d);
                this.SetComboBox(this.cbbInflight_h, 0, 23);
                this.SetComboBox(this.cbbInflight_m, 0, 59);

                // Each picker is set to the current time by index. The year index is the year
                // minus 2018, so 2018 maps to 0 and 2030 to 12. Month and day subtract 1 because
                // their lists start at "01". Hour and minute need no offset because their lists
                // start at "00".
                this.cbbInflight_y.SelectedIndex = DateTime.Now.Year - 2018;
                this.cbbInflight_mm.SelectedIndex = DateTime.Now.Month - 1;
                this.cbbInflight_d.SelectedIndex = DateTime.Now.Day - 1;
                this.cbbInflight_h.SelectedIndex = DateTime.Now.Hour;
                this.cbbInflight_m.SelectedIndex = DateTime.Now.Minute;
                this.layoutInflight.IsEnabled = false;


                // The out-flight pickers are built and defaulted the same way as the in-flight
                // ones, then disabled along with their layout until flight mode is ticked.
                this.SetComboBoxYear(this.cbbOutflight_y, 2018, 2030);
                this.SetComboBoxMonth(this.cbbOutflight_mm);
                this.SetComboBoxDay(this.cbbOutflight_d);
                this.SetComboBox(this.cbbOutflight_h, 0, 23);
                this.SetComboBox(this.cbbOutflight_m, 0, 59);

                this.cbbOutflight_y.SelectedIndex = DateTime.Now.Year - 2018;
                this.cbbOutflight_mm.SelectedIndex = DateTime.Now.Month - 1;
                this.cbbOutflight_d.SelectedIndex = DateTime.Now.Day - 1;
                this.cbbOutflight_h.SelectedIndex = DateTime.Now.Hour;
                this.cbbOutflight_m.SelectedIndex = DateTime.Now.Minute;
                this.layoutOutflight.IsEnabled = false;

                // Index 0, "Turn off", is the default. The selected index is what GetConfig stores
                // as WorkingMode, and the selection-changed handler compares the text "Turn off"
                // to decide whether the flight checkbox is enabled.
                this.cbbWorkingMode.ItemsSource = new string[] { "Turn off", "Turn on" };
                this.cbbWorkingMode.SelectedIndex = 0;     

                // The first radio button stands for IsOpenButtonShutdown being true. GetConfig
                // derives the flag from this button alone.
                this.rbtnButtonShutdown1.IsChecked = true;            

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 重新设置显示
        /// </summary>
        public void ShowConfig(DeviceConfig config)
        {
            // Copies a configuration read from the device into the form. An exception shows its
            // message, and because _DeviceConfig is assigned last, a failed display leaves the
            // previous configuration in place for GetConfig to reuse.
            try
            {
                this.btnSave.IsEnabled = true;

                this.txtID.Text = config.ID;
                // The device time arrives as a timestamp and is converted back to a DateTime for
                // display only. The box is disabled, and GetConfig replaces this value with the PC
                // clock on save.
                this.txtDeviceDateTime.Text = DateTimeUtil.GetDateTime(config.DeviceDateTime).ToString(TimeFormat);
              
                this.txtIP.Text = config.IP;
                this.txtPort.Text = config.Port.ToString();
                this.txtInterval.Text = config.Interval.ToString();

                // Numeric device fields are used directly as list indexes, so the list order built
                // in SetControls must match the device's numbering.
                this.cbbTCPUDP.SelectedIndex = config.TcpUdp;

                this.cbbAPNType.SelectedIndex = config.APNType;
                this.cbbAuthType.SelectedIndex = config.APNAuthType;

                this.txtAPN.Text = config.APN;
                this.txtAPNName.Text = config.APNName;
                this.txtAPNPassword.Text = config.APNPassword;

                // This applies the same enable rule as the TextChanged handlers, so the combos'
                // state matches the loaded name and password even before any typing.
                if (!string.IsNullOrEmpty(config.APNName.Trim()) || !string.IsNullOrEmpty(config.APNPassword.Trim()))
                {
                    this.cbbAPNType.IsEnabled = true;
                    this.cbbAuthType.IsEnabled = true;
                }
                else
                {
                    this.cbbAPNType.IsEnabled = false;
                    this.cbbAuthType.IsEnabled = false;
                }

                this.ccbDNS.IsChecked = config.IsEnableDns;
                this.txtDNS1.Text = config.DNS1;
                this.txtDNS2.Text = config.DNS2;
                if (config.IsEnableDns)
                {
                    this.txtDNS1.IsEnabled = true;
                    this.txtDNS2.IsEnabled = true;
                }
                else
                {
                    this.txtDNS1.IsEnabled = false;
                    this.txtDNS2.IsEnabled = false;
                }

                this.txtTempCalibration.Text = config.TemperatureCalibration.ToString();
                this.txtRHCalibration.Text = config.HumidityCalibration.ToString();

                this.ccbFlight.IsChecked = config.IsEnableFlight;
                if (config.IsEnableFlight)
                { 
                    this.layoutInflight.IsEnabled = true;
                    this.layoutOutflight.IsEnabled = true;

                    // The device keeps flight times as minutes counted from now. They are turned
                    // back into a clock time by adding them to the current PC time; for example,
                    // InFlight 90 read at 10:00 shows 11:30. A value of 0 leaves the pickers at
                    // the defaults set by SetControls.
                    if (config.InFlight> 0)
                    {
                        DateTime inFlight = DateTime.Now.AddMinutes(config.InFlight);
                        this.cbbInflight_y.SelectedIndex = inFlight.Year - 2018;
                        this.cbbInflight_mm.SelectedIndex = inFlight.Month - 1;
                        this.cbbInflight_d.SelectedIndex = inFlight.Day - 1;
                        this.cbbInflight_h.SelectedIndex = inFlight.Hour;
                        this.cbbInflight_m.SelectedIndex = inFlight.Minute;
                    }

                    if (config.OutFlight > 0)
                    {
                        DateTime outFlight = DateTime.Now.AddMinutes(config.OutFlight);
                        this.cbbOutflight_y.SelectedIndex = outFlight.Year - 2018;
                        this.cbbOutflight_mm.SelectedIndex = outFlight.Month - 1;
                        this.cbbOutflight_d.SelectedIndex = outFlight.Day - 1;
                        this.cbbOutflight_h.SelectedIndex = outFlight.Hour;
                        this.cbbOutflight_m.SelectedIndex = outFlight.Minute;         
                    }
                }
                else
                {
                    this.layoutInflight.IsEnabled = false;
                    this.layoutOutflight.IsEnabled = false;    
                }

                // Setting the index raises cbbWorkingMode_SelectionChanged, which enables or
                // disables the flight checkbox to match the loaded mode.
                this.cbbWorkingMode.SelectedIndex = config.WorkingMode;

                // Exactly one of the two radio buttons is checked, so the grouped pair always
                // shows one of the two shutdown states.
                if (config.IsOpenButtonShutdown)
                {
                    this.rbtnButtonShutdown1.IsChecked = true;
                }
                else
                {
                    this.rbtnButtonShutdown2.IsChecked = true;
                }

                // Stored only after everything has been shown, so GetConfig edits the object that
                // matches what is on screen.
                this._DeviceConfig = config;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 从界面获取配置信息
        /// </summary>
        public DeviceConfig GetConfig()
        {
            // Validates the form in order and stops at the first failing check, showing a warning
            // and returning null. Unexpected exceptions reach the outer catch, which shows the
            // exception text and also returns null. Only a fully valid form produces a config.
            try
            {
                // The ID must be exactly 15 ASCII letters or digits after trimming. Fourteen
                // characters, or any space or punctuation inside, is rejected.
                if (!Regex.IsMatch(txtID.Text.Trim(), @"^[0-9A-Za-z]{15}$"))
                {
                    MessageBox.Show(string.Format("ID is error", null), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }

                // The regex allows up to six digits, so "70000" passes it but fails the range test
                // against 65535. The regex runs first so that Convert.ToInt32 only ever sees
                // digits.
                if (!Regex.IsMatch(txtPort.Text.Trim(), @"^\d{1,6}$") || Convert.ToInt32(this.txtPort.Text.Trim()) < 0 || Convert.ToInt32(this.txtPort.Text.Trim()) > 65535)
                {
                    MessageBox.Show(string.Format("Port is error！[0-" + ushort.MaxValue + "]", null), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }

                // Each APN text must be at most 27 characters after trimming. A 28-character value
                // is rejected, because the test is "greater than or equal to 28".
                if (this.txtAPN.Text.Trim().Length >= 28)
                {
                    MessageBox.Show(string.Format("APN length needs to be less than {0}", 28), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }

                if (this.txtAPNName.Text.Trim().Length >= 28)
                {
                    MessageBox.Show(string.Format("APN Name length needs to be less than {0}", 28), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }

                if (this.txtAPNPassword.Text.Trim().Length >= 28)
                {
                    MessageBox.Show(string.Format("APN Password length needs to be less than {0}", 28), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }

                // The IP or domain text may be at most 38 characters. It is not checked for format
                // here, because SetDeviceConfig_TT18D later decides from its format whether it is
                // an address or a name.
                if (this.txtIP.Text.Trim().Length >= 39)
                {
                    MessageBox.Show(string.Format("IP/Domain length needs to be less than {0}", 39), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }

                if (ccbDNS.IsChecked == true)
                {
                    if (!string.IsNullOrEmpty(txtDNS1.Text.Trim()) && !Regex.IsMatch(txtDNS1.Text.Trim(), @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$"))
                    {
                        MessageBox.Show(string.Format(" DNS1 is error", null), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (!string.IsNullOrEmpty(txtDNS2.Text.Trim()) && !Regex.IsMatch(txtDNS2.Text.Trim(), @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$"))
                    {
                        MessageBox.Show(string.Format(" DNS2 is error", null), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                try
                {
                    // A leading "+" is stripped before parsing, so "+3" and "3" both give 3.
                    // Temperature may be from -5 to 5 and humidity from -10 to 10, with the bounds
                    // themselves accepted. Text that does not parse lands in the catch and shows
                    // the calibration message.
                    double tempCalibration = Convert.ToDouble(this.txtTempCalibration.Text.Trim().Replace("+", ""));
                    double humidityCalibration = Convert.ToDouble(this.txtRHCalibration.Text.Trim().Replace("+", ""));

                    if (Math.Abs(tempCalibration) > 5 || Math.Abs(humidityCalibration) > 10)
                    {
                        MessageBox.Show(string.Format(" Calibration Settings is error! Temperature:-5 ~ 5℃ Humidity: -10 ~ 10%", null), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(string.Format("Temperature Humidity calibration setting is error", null), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }

                try
                {
                    // The interval must be a whole number of minutes from 5 to 1440. A non-numeric
                    // value is rethrown, so it is reported by the outer catch with the parse
                    // exception's own text instead of the range message.
                    int interval = Convert.ToInt32(this.txtInterval.Text.Trim());
                    if (interval < 5 || interval > 1440)
                    {
                        MessageBox.Show(string.Format("Data Upload/Storage Interval setting range is [5-1440] minutes", null), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                // Both offsets stay 0 when flight mode is unticked, which is the value written to
                // the device in that case.
                double inFlight = 0;
                double outFlight = 0;
                // 飞行模式设置
                if (ccbFlight.IsChecked == true)
                {
                    try
                    {
                        // The date text is rebuilt from the picker texts and parsed with the
                        // current culture. Because every month offers 31 days, a choice such as
                        // month 02, day 31 fails to parse and is reported by the catch below.
                        DateTime dt1 = Convert.ToDateTime(this.cbbInflight_y.Text.Trim() + "/" + this.cbbInflight_mm.Text.Trim()  + "/" + this.cbbInflight_d.Text.Trim() + " " + this.cbbInflight_h.Text.Trim() + ":" + this.cbbInflight_m.Text.Trim() + ":00");
                        DateTime dt2 = Convert.ToDateTime(this.cbbOutflight_y.Text.Trim() + "/" + this.cbbOutflight_mm.Text.Trim() + "/" + this.cbbOutflight_d.Text.Trim() + " " + this.cbbOutflight_h.Text.Trim() + ":" + this.cbbOutflight_m.Text.Trim() + ":00");

                        // Each offset is the number of minutes from now to the chosen time. For
                        // example, 12:30 chosen at 10:00:30 gives 149.5 minutes, because the
                        // chosen time has zero seconds and now does not.
                        TimeSpan ts1 = dt1 - DateTime.Now;
                        inFlight = Convert.ToDouble(ts1.TotalMinutes);

                        TimeSpan ts2 = dt2 - DateTime.Now;
                        outFlight = Convert.ToDouble(ts2.TotalMinutes);

                        // Both times must be in the future. A time chosen in the minute that is
                        // already under way gives a small negative value and is rejected.
                        if (inFlight < 0 || outFlight < 0)
                        {
                            MessageBox.Show(string.Format("In/Out flight mode setting time needs to be greater than the current computer time !", null), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }

                        // The entry time must not be later than the exit time. Equal times are
                        // allowed.
                        if (dt1 > dt2)
                        {
                            MessageBox.Show(string.Format("Exit airplane mode must be less than the time to enter airplane mode!", null), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }

                        // Each offset must fit in 16 bits: at most 65535 minutes, or about 45.5
                        // days ahead.
                        if (inFlight > ushort.MaxValue || outFlight > ushort.MaxValue)
                        {
                            MessageBox.Show(string.Format("In/Out flight mode setting time exceeds the maximum!", null), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(string.Format("In/Out flight mode time setting is error", null), "Tips", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                }

                // The last configuration read is reused when there is one, so fields with no
                // control on the form keep their device values. Only when nothing has been read
                // yet is a new config built for _Device.
                var config = _DeviceConfig;
                if (config == null)
                {
                    config = new DeviceConfig(_Device);
                }

                config.ID = txtID.Text.Trim();
                // DeviceDateTime is taken from the PC clock at the moment of saving.
                // SetDeviceConfig_TT18D builds its own time frame from the current UTC time and
                // does not use this field.
                config.DeviceDateTime = DateTimeUtil.GetTimestamp(DateTime.Now);
                
                config.IP = txtIP.Text.Trim();
                config.Port = Convert.ToInt32(txtPort.Text.Trim());
                config.Interval = Convert.ToInt32(txtInterval.Text.ToString());
                config.TcpUdp = this.cbbTCPUDP.SelectedIndex;
                config.APNType = this.cbbAPNType.SelectedIndex;
                config.APNAuthType = this.cbbAuthType.SelectedIndex;
                config.APN = txtAPN.Text.Trim();
                config.APNName = txtAPNName.Text.Trim();
                config.APNPassword = txtAPNPassword.Text.Trim();
                // IsChecked is a nullable bool, so the cast turns an unchecked box into false and
                // a checked one into true.
                config.IsEnableDns = (bool)ccbDNS.IsChecked;
                config.DNS1 = txtDNS1.Text.Trim();
                config.DNS2 = txtDNS2.Text.Trim();

                config.TemperatureCalibration = Convert.ToDouble(txtTempCalibration.Text.Trim());
                config.HumidityCalibration = Convert.ToDouble(txtRHCalibration.Text.Trim());
               
                config.IsEnableFlight = (bool)ccbFlight.IsChecked;
                // Convert.ToInt32 rounds to the nearest whole number, with ties going to the even
                // number, so 149.5 becomes 150 and 150.5 also becomes 150.
                config.InFlight = Convert.ToInt32(inFlight);
                config.OutFlight = Convert.ToInt32(outFlight);

                config.WorkingMode = this.cbbWorkingMode.SelectedIndex;
                // Only the first radio button is consulted, so any state other than it being
                // checked is saved as false.
                config.IsOpenButtonShutdown = rbtnButtonShutdown1.IsChecked == true ? true : false;

                return config;
            }
            catch (Exception ex)
            { MessageBox.Show(ex.Message); }

            return null;
        }

        /// <summary>
        /// Checks that a device answers by reading its ID on a background task. Returns false at
        /// once if another read is running. Otherwise it returns true and later calls onDeviceInfo
        /// on the UI thread, with a device on success or null on failure. The device type is set to
        /// TT18D before any transfer, so a non-null device always carries that type.
        /// </summary>
        public bool GetDeviceInfo(Action<Model.Device> onDeviceInfo)
        {
            if (this.IsReading)
            {
                return false;
            }

            this.IsReading = true;
            new Task(() =>
            {
                try
                {
                    var device = new Model.Device();
                    device.DType = DeviceType.TT18D;

                    byte[] readbuff = null;
                    bool flag = false;
                    // A 25-byte buffer receives the reply. The ID is the first field after the
                    // command code, and a reply without that field still yields a device, just
                    // with no ID.
                    readbuff = new byte[25];
                    if (device.DType == DeviceType.TT18D)
                    {
                        // The address is built from a fixed hex string by BytesUtil and sent with
                        // the read command byte that every read in this window uses.
                        flag = TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000002")), ref readbuff);
                    }

                    if (flag)
                    {
                        // The whole buffer is decoded, including unused trailing bytes, and
                        // GetCmdPackage keeps only the framed part between "*CMD," and "#".
                        string[] items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                        if (items != null && items.Length > 1)
                        {
                            device.ID = items[1];
                        }

                        // The flag is cleared before the callback is queued. btnRead_Click starts
                        // GetDeviceConfig from inside that callback, and it would return false if
                        // IsReading were still set.
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onDeviceInfo != null)
                            { onDeviceInfo(device); }
                        }));
                        // Returning here stops the failure callback below from also running after
                        // a successful read.
                        return;
                    }

                }
                catch (Exception)
                {
                }

                // Reached when the transfer fails or anything throws, so the caller always gets
                // exactly one callback, and on this path it is null.
                this.IsReading = false;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (onDeviceInfo != null)
                    { onDeviceInfo(null); }
                }));
            }).Start();

            return true;
        }

   

        /// <summary>
        /// 读取设备配置
        /// </summary>
        public bool GetDeviceConfig(Action<DeviceConfig> onGetDeviceConfig)
        {
            // Routes the read to the TT18D routine when that is the current device type. It
            // returns false, with no callback, when there is no device or the type is Unknown or
            // anything else.
            if (_Device == null || _Device.DType == DeviceType.Unknown)
            {
                return false;
            }

            if (_Device.DType == DeviceType.TT18D)
            {
                return GetDeviceConfig_TT18D(onGetDeviceConfig);
            }

            return false;
        }

        /// <summary>
        /// 保存设备配置
        /// </summary>
        public bool SetDeviceConfig(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // Routes the save in the same way as GetDeviceConfig. A false return means no callback
            // will follow, so callers must re-enable their own controls.
            if (_Device == null || _Device.DType == DeviceType.Unknown)
            {
                return false;
            }

            if (_Device.DType == DeviceType.TT18D)
            {
                return SetDeviceConfig_TT18D(config, onSetDeviceConfig);
            }

            return false;
        }

        /// <summary>
        ///  TT18D 读取设备配置
        /// </summary>
        public bool GetDeviceConfig_TT18D(Action<DeviceConfig> onGetDeviceConfig)
        {
            // Reads the configuration as a fixed series of commands on a background task. A failed
            // transfer at any step ends the whole read with a null callback. A reply with an
            // unexpected number of fields only leaves that part of the config at its default.
            if (this.IsReading)
            {
                return false;
            }

            this.IsReading = true;
            new Task(() =>
            {
                try
                {
                    var config = new DeviceConfig(_Device);
                    byte[] readbuff = null;
                    string[] items = null;

                    // 工作模式
                    readbuff = new byte[50];
                    // Every step follows the same pattern: a fresh buffer of 50 or 200 bytes, one
                    // read, then parsing. The buffer is re-created at each step so that old reply
                    // text cannot be parsed again.
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref readbuff))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    // A two-field reply is the command code followed by a single value.
                    items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                    if (items != null && items.Length == 2)
                    {
                        config.WorkingMode = Convert.ToInt32(items[1]);
                    }


                    // 设备时间
                    readbuff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref readbuff))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            { onGetDeviceConfig(null); }
                        }));
                        return;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                    // The time reply carries the code plus six numbers: year within the century,
                    // month, day, hour, minute and second. The year is offset by 2000 before being
                    // parsed into a DateTime, and the result is stored as a UTC timestamp.
                    if (items != null && items.Length == 7)
                    {
                        config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime((2000 + Convert.ToInt32(items[1])) + "/" + Convert.ToInt32(items[2]) + "/" + Convert.ToInt32(items[3]) + " " + Convert.ToInt32(items[4]) + ":" + Convert.ToInt32(items[5]) + ":" + Convert.ToInt32(items[6])));
                    }


                    //读取配置状态
                    readbuff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref readbuff))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            { onGetDeviceConfig(null); }
                        }));
                        return;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                    // The status reply has the code plus seven fields. Fields two and three become
                    // the ACK and button-shutdown flags. All seven fields are joined into Extend
                    // so that SetDeviceConfig_TT18D can write the untouched ones back unchanged.
                    if (items != null && items.Length == 8)
                    {
                        config.IsOpenACK = items[2] == "1" ? true : false;
                        config.IsOpenButtonShutdown = items[3] == "1" ? true : false;
                        config.Extend = items[1] + items[2] + items[3] + items[4] + items[5] + items[6] + items[7];

                    }

                    // 通讯网络信息
                    readbuff = new byte[200];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref readbuff))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            { onGetDeviceConfig(null); }
                        }));
                        return;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                    // The network reply gives APN type, authentication type and APN text, with the
                    // two numeric values matching the combo box indexes.
                    if (items != null && items.Length == 4)
                    {
                        config.APNType = Convert.ToInt32(items[1]);
                        config.APNAuthType = Convert.ToInt32(items[2]);
                        config.APN = items[3];

                    }


                    //APN_NAME、APN_Password
                    readbuff = new byte[200];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref readbuff))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            { onGetDeviceConfig(null); }
                        }));
                        return;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                    // Name and password arrive as two separate fields. A comma inside either value
                    // would change the field count, and this step would then be skipped.
                    if (items != null && items.Length == 3)
                    {
                        config.APNName = items[1];
                        config.APNPassword = items[2];
                    }

                    //开启DNS、DNS1、DNS2
                    readbuff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref readbuff))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            { onGetDeviceConfig(null); }
                        }));
                        return;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                    // The DNS flag is "1" for enabled. Any other text counts as disabled.
                    if (items != null && items.Length == 4)
                    {
                        config.IsEnableDns = items[1] == "1" ? true : false;
                        config.DNS1 = items[2];
                        config.DNS2 = items[3];
                    }

                    //IP、port
                    readbuff = new byte[200];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref readbuff))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            { onGetDeviceConfig(null); }
                        }));
                        return;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                    // The field before the IP is not read here. The save path writes it as a flag
                    // that tells an address from a host name.
                    if (items != null && items.Length == 4)
                    {
                        config.IP = items[2];
                        config.Port = Convert.ToInt32(items[3]);
                    }

                    //读取间隔(分钟).
                    readbuff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref readbuff))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            { onGetDeviceConfig(null); }
                        }));
                        return;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                    if (items != null && items.Length == 2)
                    {
                        config.Interval = Convert.ToInt32(items[1]);
                    }

                    //TCP or UDP.
                    readbuff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref readbuff))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            { onGetDeviceConfig(null); }
                        }));
                        return;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                    if (items != null && items.Length == 2)
                    {
                        config.TcpUdp = Convert.ToInt32(items[1]);
                    }

                    // 温湿度校准参数  read.
                    readbuff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref readbuff))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            { onGetDeviceConfig(null); }
                        }));
                        return;
                    }

                    items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                    // Unit marks ("C", "%") and a leading "+" are stripped before parsing. A value
                    // that still does not parse is logged together with the raw reply and the read
                    // goes on, leaving the calibration at its default.
                    if (items != null && items.Length == 4)
                    {
                        try
                        {
                            config.IsOpenCalibration = items[1] == "1" ? true : false;
                            config.TemperatureCalibration = Convert.ToDouble(items[2].Replace("+", "").Replace("C", ""));
                            config.HumidityCalibration = Convert.ToDouble(items[3].Replace("+", "").Replace("%", ""));
                        }
                        catch (Exception)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                        }
                    }


                    // 飞行模式  read.
                    readbuff = new byte[50];
                    if (!TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref readbuff))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            { onGetDeviceConfig(null); }
                        }));
                        return;
                    }
                    items = GetCmdPackage(Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                    // Flight offsets are minutes counted from now, the same form GetConfig
                    // produces. A parse failure is logged and the read goes on without stopping.
                    if (items != null && items.Length == 4)
                    {
                       
                        try
                        {
                            config.IsEnableFlight = items[1] == "1" ? true : false;
                            config.InFlight = Convert.ToInt32(items[2]);
                            config.OutFlight = Convert.ToInt32(items[3]);
                        }
                        catch (Exception)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + Encoding.ASCII.GetString(readbuff, 0, readbuff.Length));
                        }
                    }

                    // All steps done: the flag is cleared first, then the caller receives the
                    // result of config.Clone() on the UI thread.
                    this.IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        { onGetDeviceConfig((DeviceConfig)config.Clone()); }
                    }));
                    return;
                }
                catch (Exception ex)
                {
                    // Any other exception, such as a non-numeric working mode or port, is logged
                    // and reported as a null configuration.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT18D => " + ex.Message);

                    this.IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        { onGetDeviceConfig(null); }
                    }));
                }
            }).Start();

            return true;
        }

        /// <summary>
        /// TT18D保存设备配置
        /// </summary>
        public bool SetDeviceConfig_TT18D(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // Writes the configuration as a fixed series of command frames on a background task.
            // It returns false only if a save is already running. The result arrives later through
            // onSetDeviceConfig on the UI thread.
            if (this.IsSaving)
            {
                return false;
            }
            this.IsSaving = true;

            new Task(() =>
            {
                try
                {
                    byte[] readbuff = null;

                    // mode
                    readbuff = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},{1},{2}#", Password, "005", config.WorkingMode));
                    // Every frame uses the same write command byte and address, with the frame's
                    // code telling the commands apart. A failed write stops the sequence and
                    // reports false, and frames already written stay applied on the device.
                    if (!TM_WriteDeviceData(206, 0x30000000, readbuff))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

                    //设备时间
                    DateTime dt = System.DateTime.UtcNow;
                    // The device clock is set from the PC's current UTC time, with each part
                    // written as two digits, so the year is sent as its last two digits.
                    readbuff = System.Text.Encoding.ASCII.GetBytes(string.Format(@"*{0},{1},{2},{3},{4},{5},{6},{7}#", Password, "006", dt.ToString("yy"), dt.ToString("MM"), dt.ToString("dd"), dt.ToString("HH"), dt.ToString("mm"), dt.ToString("ss")));
                    if (!TM_WriteDeviceData(206, 0x30000000, readbuff))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

                    //设备状态
                    string strStatus = config.Extend.Substring(0, 1) + (config.IsOpenACK ? "1" : "0") + (config.IsOpenButtonShutdown ? "1" : "0") + config.Extend.Substring(3, 4);
                    // Extend keeps the seven status characters from the last read. Characters 0
                    // and 3 to 6 are written back unchanged, and characters 1 and 2 are replaced
                    // by the ACK and shutdown flags. For example, "1010000" with ACK on and
                    // shutdown off becomes "1100000". If Extend is shorter than seven characters
                    // or missing, Substring throws and the catch below reports false.
                    readbuff = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},{1},{2}#", Password, "008", strStatus));
                    if (!TM_WriteDeviceData(206, 0x30000000, readbuff))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

                    //Network settings
                    string cmd = string.Format("*{0},012,{1},{2},{3}#", Password, config.APNType, config.APNAuthType, config.APN);
                    // The APN type and authentication type are sent as their numeric index,
                    // followed by the APN text as entered.
                    readbuff = System.Text.Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData(206, 0x30000000, readbuff))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

                    //APN_NAME、APN_Password
                    cmd = string.Format("*{0},013,{1},{2}#", Password, config.APNName, config.APNPassword);
                    readbuff = System.Text.Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData(206, 0x30000000, readbuff))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

                    //开启DNS、DNS1、DNS2
                    cmd = string.Format("*{0},014,{1},{2},{3}#", Password, config.IsEnableDns ? 1 : 0, config.DNS1, config.DNS2);
                    // The DNS flag is sent as 1 or 0, followed by both server entries, which may
                    // be empty.
                    readbuff = System.Text.Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData(206, 0x30000000, readbuff))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

                    //IP、port
                    cmd = string.Format("*{0},015,{1},{2},{3}#", Password, Regex.IsMatch(config.IP, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$") ? 0 : 1, config.IP, config.Port);
                    // The first value tells the device what the server text is: 0 when it is a
                    // dotted IPv4 address, 1 for anything else, such as a host name.
                    readbuff = System.Text.Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData(206, 0x30000000, readbuff))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

                    //间隔(分钟).
                    cmd = string.Format("*{0},018,{1}#", Password, config.Interval);
                    // The interval is sent as a plain number of minutes, already limited to the
                    // range 5 to 1440 by GetConfig.
                    readbuff = System.Text.Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData(206, 0x30000000, readbuff))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

                    //TCP or UDP.
                    cmd = string.Format("*{0},019,{1}#", Password, config.TcpUdp);
                    // The protocol is sent as the combo box index, so 0 means UDP and 1 means TCP.
                    readbuff = System.Text.Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData(206, 0x30000000, readbuff))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

                    // 温湿度校准参数.
                    if (config.TemperatureCalibration != 0 || config.HumidityCalibration != 0)
                    {
                        // Any non-zero offset switches calibration on. A zero pair leaves
                        // IsOpenCalibration as it was last read.
                        config.IsOpenCalibration = true;
                    }
                    // Positive values get an explicit "+" and all values use the invariant
                    // culture, so the decimal mark is always a dot. For example, 1.5 gives "+1.5",
                    // -2 gives "-2" and 0 gives "0", which is the form the read step strips back.
                    string Temperature = config.TemperatureCalibration > 0 ? "+" + config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : config.TemperatureCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string Humidity = config.HumidityCalibration > 0 ? "+" + config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture) : config.HumidityCalibration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    cmd = string.Format("*{0},050,{1},{2},{3}#", Password, config.IsOpenCalibration ? 1 : 0, Temperature, Humidity);
                    readbuff = System.Text.Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData(206, 0x30000000, readbuff))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                        return;
                    }



                    // 飞行模式.
                    cmd = string.Format("*{0},060,{1},{2},{3}#", Password, config.IsEnableFlight ? 1 : 0, config.InFlight, config.OutFlight);
                    // The flight flag is sent as 1 or 0 with the two offsets in minutes. Both
                    // offsets are 0 when flight mode is off.
                    readbuff = System.Text.Encoding.ASCII.GetBytes(cmd);
                    if (!TM_WriteDeviceData(206, 0x30000000, readbuff))
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                        return;
                    }

       

                    // The read-back ends the save. It reports true once the re-read returns a
                    // configuration, and false for null.
                    Action<DeviceConfig> action = (DeviceConfig newconfig) =>
                    {
                        // The save counts as successful only if the read-back returned a
                        // configuration. IsSaving is cleared here, so it stays set for the whole
                        // write-then-read cycle.
                        bool isSucceed = newconfig != null;
                        this.IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(isSucceed); }
                        }));
                    };

                    // 重新读取保存的数据
                    bool flag = GetDeviceConfig(action);
                    // GetDeviceConfig returns false when a read is already running or no device is
                    // set. In that case the action never runs, so the failure has to be reported
                    // here.
                    if (!flag)
                    {
                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            { onSetDeviceConfig(false); }
                        }));
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // Exceptions from building frames or from the read-back start are logged and
                    // reported as a failed save.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT18D => " + ex.Message);

                    // 保存报错情况
                    this.IsSaving = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onSetDeviceConfig != null)
                        { onSetDeviceConfig(false); }
                    }));
                }

            }).Start();

            return true;
        }

        /// <summary>
        /// Opens the device by the class's vendor and product, reads into the caller's array and
        /// closes the handle again. Lookup failures, transfer failures and exceptions all return
        /// false, so callers cannot tell them apart.
        /// </summary>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(vendor, product, null);
                // Only a handle value above zero counts as a device. Zero or a negative value
                // skips the transfer and returns false.
                if (hDrive.ToInt32() > 0)
                {
                    bool result = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);

                    return result;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Same as the read above, but the vendor and product to look for are chosen by the caller.
        /// </summary>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool result = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);

                    return result;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Opens the device, sends every byte of the frame and closes the handle. The result is the
        /// native call's success flag, or false when no device is found or an exception occurs.
        /// </summary>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool result = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);

                    return result;
                }
            }
            catch (Exception)
            { }

            return false;
        }

        /// <summary>
        /// Same as the write above, with the vendor and product supplied by the caller.
        /// </summary>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool result = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);

                    return result;
                }
            }
            catch (Exception)
            { }

            return false;
        }

        /// <summary>
        /// Cuts the text between the first "*CMD," and the first "#" and splits it on commas. For
        /// example, "*CMD,005,1#" followed by zero bytes gives head 0 and foot 10, then "005,1",
        /// then ["005","1"], so index 0 is always the echoed command code. Returns null when either
        /// marker is missing.
        /// </summary>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                int head = cmd.IndexOf("*CMD,");
                int foot = cmd.IndexOf("#");
                // A "#" that comes before the "*CMD," marker also gives null, because the first
                // "#" found would end the frame before it starts.
                if (head == -1 || foot == -1 || head > foot)
                {
                    return null;
                }

                string text = cmd.Substring(head, foot - head).Substring("*CMD,".Length);
                return text.Split(',');
            }
            catch (Exception)
            { }

            return null;
        }

        /// <summary>
        /// ComboBox年份
        /// </summary>
        private void SetComboBoxYear(ComboBox cbb, int begin, int end)
        {
            // Builds end - begin + 1 year strings padded to four digits. 2018 to 2030 gives 13
            // entries, which the Year - 2018 index mapping relies on.
            var items = new string[end - begin + 1];
            for (var i = 0; i <= (end - begin); i++)
            {
                items[i] = ((begin + i).ToString()).PadLeft(4, '0');  
            }

            cbb.ItemsSource = items;
            cbb.SelectedIndex = 0;
        }

        /// <summary>
        /// ComboBox月份
        /// </summary>
        private void SetComboBoxMonth(ComboBox cbb)
        {
            // Month strings "01" to "12" match the Month - 1 index used when setting the pickers.
            var items = new string[12];
            for (var i = 0; i < 12; i++)
            {               
                items[i] = ( (i + 1).ToString()).PadLeft(2, '0'); 
            }

            cbb.ItemsSource = items;
            cbb.SelectedIndex = 0;
        }

        /// <summary>
        /// ComboBox 天
        /// </summary>
        private void SetComboBoxDay(ComboBox cbb)
        {
            // Every month gets 31 days. Impossible dates are not blocked here and are only caught
            // when GetConfig parses the chosen date.
            var items = new string[31];
            for (var i = 0; i < 31; i++)
            {
                items[i] = ((i+1).ToString()).PadLeft(2, '0');             
            }

            cbb.ItemsSource = items;
            cbb.SelectedIndex = 0;
        }

        /// <summary>
        /// ComboBox 时/分
        /// </summary>
        private void SetComboBox(ComboBox cbb, int start, int max)
        {
            // Builds max - start + 1 two-digit strings, so 0 to 23 gives "00" to "23" and 0 to 59
            // gives "00" to "59".
            int count = max - start;
            var items = new string[count + 1];
            for (var i = 0; i <= count; i++)
            {
                items[i] = ((start + i).ToString()).PadLeft(2, '0');
            }

            cbb.ItemsSource = items;
            cbb.SelectedIndex = 0;
        }

        /// <summary>
        /// 获取应用程序的版本
        /// </summary>
        public string GetVersion()
        {
            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
            catch (Exception)
            {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Both TextChanged handlers apply the same rule: the APN type and authentication combos
        /// are usable only while the name or the password has non-blank text.
        /// </summary>
        private void txtAPNName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(this.txtAPNName.Text.Trim()) || !string.IsNullOrEmpty(this.txtAPNPassword.Text.Trim()))
            {
                this.cbbAPNType.IsEnabled = true;
                this.cbbAuthType.IsEnabled = true;
            }
            else
            {
                this.cbbAPNType.IsEnabled = false;
                this.cbbAuthType.IsEnabled = false;
            }
        }

        private void txtAPNPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(this.txtAPNName.Text.Trim()) || !string.IsNullOrEmpty(this.txtAPNPassword.Text.Trim()))
            {
                this.cbbAPNType.IsEnabled = true;
                this.cbbAuthType.IsEnabled = true;
            }
            else
            {
                this.cbbAPNType.IsEnabled = false;
                this.cbbAuthType.IsEnabled = false;
            }
        }

        /// <summary>
        /// DNS
        /// </summary>
        private void ccbDNS_Click(object sender, RoutedEventArgs e)
        {
            // The DNS server boxes follow the checkbox. Their text is kept while they are
            // disabled, and GetConfig still sends it.
            if (this.ccbDNS.IsChecked == true)
            {
                this.txtDNS1.IsEnabled = true;
                this.txtDNS2.IsEnabled = true;
            }
            else
            {
                this.txtDNS1.IsEnabled = false;
                this.txtDNS2.IsEnabled = false;
            }
        }

        private void cbbWorkingMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The flight checkbox can be changed only when the working mode text is not "Turn
            // off". Its checked state and the pickers are left as they are.
            if (this.cbbWorkingMode.SelectedValue.ToString() == "Turn off")
            {
                this.ccbFlight.IsEnabled = false;
            }
            else 
            {
                this.ccbFlight.IsEnabled = true;
            }
        }
        
        /// <summary>
        /// 飞行模式
        /// </summary>
        private void ccbFlight_Click(object sender, RoutedEventArgs e)
        {
            // Enables both date and time picker groups together, so entry and exit times are
            // always edited as a pair.
            if (this.ccbFlight.IsChecked == true)
            {
                this.layoutInflight.IsEnabled = true;
                this.layoutOutflight.IsEnabled = true;          
            }
            else
            {
                this.layoutInflight.IsEnabled = false;
                this.layoutOutflight.IsEnabled = false;   
            }
        }

        /// <summary>
        /// 读取设备配置
        /// </summary>
        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while any read or save is running, because both would share the
            // same device and flags.
            if (this.IsReading)
            {
                return;
            }
            if (this.IsSaving)
            {
                return;
            }

            // Both buttons are disabled for the whole read, and every exit path below enables them
            // again: unknown device, failed or refused config read, or a completed read.
            this.btnRead.IsEnabled = false;
            this.btnSave.IsEnabled = false;

            // 读取设备，检测设备类型
            bool isOK = GetDeviceInfo((device) =>
            {
                // 检查错误
                if (device == null || device.DType != DeviceType.TT18D)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                    MessageBox.Show("Unknown device!", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }

                // The device is stored before SetControls resets the form and GetDeviceConfig is
                // started. GetDeviceConfig checks _Device, so the order matters. This callback
                // runs after GetDeviceInfo has cleared IsReading, which lets the second read
                // begin.
                _Device = device;

                // 重新设置设备模式变化后相应UI同步控件
                this.SetControls(device.DType);

                //读取设备配置
                bool flag = this.GetDeviceConfig((config) =>
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                    if (config == null)
                    {
                        MessageBox.Show("Failed to read the device!", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        return;
                    }

                    // 重新设置显示
                    this.ShowConfig(config);
                });
                // A refused start means the config callback will never run, so the buttons are
                // enabled again here.
                if (!flag)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                }
            });
            // GetDeviceInfo refused to start, so no callback will ever enable the buttons again.
            if (!isOK)
            {
                this.btnRead.IsEnabled = true;
                this.btnSave.IsEnabled = true;
            }

        }

        /// <summary>
        /// 保存设备配置
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // A save first checks that a device answers, then validates the form, then writes. Any
            // step that fails enables both buttons again.
            if (this.IsReading)
            {
                return;
            }
            if (this.IsSaving)
            {
                return;
            }

            this.btnRead.IsEnabled = false;
            this.btnSave.IsEnabled = false;

            // 读取设备，检测设备类型
            bool isOK = GetDeviceInfo((device) =>
            {
                // 检查错误
                if (device == null || device.DType != DeviceType.TT18D)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                    MessageBox.Show("Unknown device!", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }

                _Device = device;

                // 检查配置
                Model.DeviceConfig config = this.GetConfig();
                // GetConfig runs inside the device callback on the UI thread, where it can read
                // the controls and show its own warnings. A null result means a warning was
                // already shown.
                if (config == null)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                    return;
                }

                //保存设备配置
                bool flag = SetDeviceConfig(config, (status) =>
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                    if (status)
                    {
                        MessageBox.Show("Successfully saved!", "Tips", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        return;
                    }
                    MessageBox.Show("Save failed!", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                });

                // The save could not start, for example because a read was still running, so no
                // status callback will follow.
                if (!flag)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                }
            });
            if (!isOK)
            {
                this.btnRead.IsEnabled = true;
                this.btnSave.IsEnabled = true;
            }

        }

        /// <summary>
        /// 清空数据
        /// </summary>
        private void btnClearDataFlash_Click(object sender, RoutedEventArgs e)
        {
            // Sends the command frame with code 500 on a background task. The result message box
            // is shown from that task, and the button is enabled again through the Dispatcher
            // because controls can only be changed on the UI thread.
            this.btnClearDataFlash.IsEnabled = false;

            new Task(() =>
            {
                byte[] readbuff = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},500#", Password));
                if (TM_WriteDeviceData(206, 0x30000000, readbuff))
                {
                    MessageBox.Show("Successful", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show("Failed", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnClearDataFlash.IsEnabled = true;
                }));
            }).Start();

        }

        /// <summary>
        /// 初始化设备
        /// </summary>
        private void btnInitialization_Click(object sender, RoutedEventArgs e)
        {
            // Sends the frame with code 990 and argument 099, following the same pattern: button
            // disabled, background write, message, button enabled again.
            this.btnInitialization.IsEnabled = false;

            new Task(() =>
            {
                byte[] readbuff = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},990,099#", Password));
                if (TM_WriteDeviceData(206, 0x30000000, readbuff))
                {
                    MessageBox.Show("Successful", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show("Failed", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnInitialization.IsEnabled = true;
                }));
            }).Start();
        }

        /// <summary>
        /// 重启设备
        /// </summary>
        private void btnReboot_Click(object sender, RoutedEventArgs e)
        {
            // Sends the frame with code 991 in the same way. Unlike the save path, these commands
            // do not check or set IsReading or IsSaving.
            this.btnReboot.IsEnabled = false;

            new Task(() =>
            {
                byte[] readbuff = System.Text.Encoding.ASCII.GetBytes(string.Format("*{0},991#", Password));
                if (TM_WriteDeviceData(206, 0x30000000, readbuff))
                {
                    MessageBox.Show("Successful", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show("Failed", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnReboot.IsEnabled = true;
                }));
            }).Start();
        }
     

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Sends the typed text exactly as entered, with no password or framing added, so the user
        /// must type the full "*...#" frame. An empty box sends zero bytes.
        /// </summary>
        private void btnSendCMD_Click(object sender, RoutedEventArgs e)
        {
            // The text is read on the UI thread before the task starts, because WPF controls
            // cannot be read from a worker thread.
            var cmd = txtCMD.Text.Trim();
            btnSendCMD.IsEnabled = false;

            new Task(() =>
            {
                byte[] readbuff = System.Text.Encoding.ASCII.GetBytes(cmd);
                if (TM_WriteDeviceData(206, 0x30000000, readbuff))
                {
                    MessageBox.Show("Successful", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show("Failed", "Tips", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnSendCMD.IsEnabled = true;
                }));
            }).Start();
        }

        /// <summary>
        /// 版本信息
        /// </summary>
        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog keeps this window blocked until the About window closes.
            var about = new About();
            about.ShowDialog();
        }

        /// <summary>
        /// Exit
        /// </summary>
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // Closing goes through Window_Closing, so the exit button gets the same confirmation
            // as the title-bar close button.
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Yes ends the whole process through Environment.Exit, which also stops the title
            // timer and any running device task. No cancels the close and keeps the window open.
            MessageBoxResult dr = MessageBox.Show("Do you want to exit?", "Tips", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (dr == MessageBoxResult.Yes)
            {
                e.Cancel = false;
                System.Environment.Exit(0);
            }
            else if (dr == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }
    }
}
