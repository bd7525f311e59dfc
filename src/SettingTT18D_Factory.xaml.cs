/*
 * Runs a WPF window that reads and writes the settings of a USB-attached logger through a native
 * SCSI library, using ASCII commands and replies framed as "*CMD,...#". Read first identifies the
 * device with one transfer and resets the form through SetControls. It then fetches each settings
 * group on a background task into a DeviceConfig, which ShowConfig puts into the controls. Save
 * identifies the device, validates the form with GetConfig, writes each group as a
 * password-prefixed command, and reads the whole config back to check it. IsReading and IsSaving
 * are checked before a read or save starts, and results reach the UI thread through
 * Dispatcher.BeginInvoke callbacks.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.ComponentModel;
using UsbConfig.Model;
using System.Windows.Controls;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UsbConfig
{
    public partial class SettingTT18D_Factory : Window
    {
        /// <summary>
        /// Vendor and product strings that the three- and four-argument TM_ReadDeviceData and
        /// TM_WriteDeviceData overloads hand to FindDevice. Every transfer started in this window
        /// goes through those two overloads, so changing these strings changes which drive each one
        /// opens.
        /// </summary>
        public const string vendor = "Belrovel";
        public const string product = "DataLogger";

        /// <summary>
        /// Prefix of each password-prefixed write command in SetDeviceConfig_TT18D and in the
        /// clear, initialization and reboot buttons. The six digits typed into txtPassword go only
        /// into config.Password and are not what those commands send.
        /// </summary>
        public string Password = "000000";
        /// <summary>
        /// Format used both for the clock in the window title and for the device time shown in
        /// txtDeviceDateTime, with four-digit year and 24-hour time.
        /// </summary>
        public string TimeFormat = "yyyy/MM/dd HH:mm:ss";
        /// <summary>
        /// Read by SetControls: true enables the ID box and shows the Reset button, false disables
        /// the box and hides the button. Nothing in this window changes it after construction.
        /// </summary>
        public bool IsFactory = true;
        /// <summary>
        /// Set by the Read and Save handlers once GetDeviceInfo returns a TT18 device.
        /// GetDeviceConfig and SetDeviceConfig refuse to start while it is null or Unknown, and
        /// each DeviceConfig built here is constructed from it.
        /// </summary>
        public Model.Device _Device;
        /// <summary>
        /// Timer that refreshes the window title once a second with the version and the local time.
        /// </summary>
        public System.Timers.Timer _Timer;
        /// <summary>
        /// Busy flag shared by GetDeviceInfo and GetDeviceConfig_TT18D. Each sets it before
        /// starting its task and clears it just before queuing its callback, so a request made
        /// while it is set returns false without reading. The clear must come before the callback
        /// because the Read handler's device callback starts GetDeviceConfig, which checks this
        /// same flag.
        /// </summary>
        public bool IsReading;
        /// <summary>
        /// Busy flag for SetDeviceConfig_TT18D. It stays set through the writes and the read-back
        /// check and is cleared on every exit path before the result callback is queued. The Read
        /// and Save handlers also test it, so neither button acts while a save is running.
        /// </summary>
        public bool IsSaving;

        /// <summary>
        /// Returns a handle to the drive matching the vendor and product strings; the version is
        /// always passed as null here. The TM_ methods treat a handle value of zero or less as no
        /// device found.
        /// </summary>
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern IntPtr FindDevice(string ven, string product, string ver);

        /// <summary>
        /// Sends nLength bytes from pData to the opened drive with the given command byte and start
        /// address, returning whether the transfer succeeded.
        /// </summary>
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern bool SendHWriteData(IntPtr hDrive, Byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// Read counterpart of SendHWriteData. It fills pData with up to nLength bytes of the reply
        /// for the given command byte and start address.
        /// </summary>
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern bool SendHReadData(IntPtr hDrive, Byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// Each TM_ method closes the handle right after its single transfer, so no handle stays
        /// open between calls and every transfer finds the device again.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
        private static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);

        public SettingTT18D_Factory()
        {
            InitializeComponent();

            IsReading = false;
            IsSaving = false;

            // Elapsed fires on a thread-pool thread every 1000 ms, so the title update is
            // marshalled to the UI thread with Dispatcher.Invoke. Setting Title directly from that
            // thread would throw.
            _Timer = new System.Timers.Timer(1000);
            _Timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.Title = "TT18D Configuration Tool v" + GetVersion() + "  " + DateTime.Now.ToString(TimeFormat);
                });
            };
            _Timer.Start();

            // Fills the combo boxes and defaults before any read. This way GetConfig finds a
            // selected item in every list even when Save is pressed without a prior Read.
            SetControls(DeviceType.TT18);
        }

        #region Other

        /// <summary>
        /// Resets every field to its default and rebuilds the item lists of the combo boxes. It is
        /// called again after a device is identified, so values typed before Read are wiped.
        /// DeviceType.Unknown leaves the form untouched.
        /// </summary>
        public void SetControls(DeviceType deviceType)
        {
            try
            {
                // Returns before touching any control, so the form keeps whatever it showed.
                if (deviceType == DeviceType.Unknown)
                {
                    return;
                }

                if (IsFactory == false)
                {
                    this.txtID.IsEnabled = false;
                    this.btnReset.Visibility = Visibility.Hidden;
                }
                else
                {
                    this.txtID.IsEnabled = true;
                    this.btnReset.Visibility = Visibility.Visible;
                }

                this.txtID.Text = "";

                this.txtDeviceDateTime.Text = "";
                this.txtDeviceDateTime.IsEnabled = false;

                this.txtPassword.Text = "";
                this.txtIP.Text = "";
                this.txtPort.Text = "";
                // Interval list holds "01" to "60" at indexes 1 to 60, and "01" starts selected.
                // ShowConfig and GetConfig go through the item text, not the index.
                this.SetComboBox(cbbInterval, 1, 60);

                // ProtocolType is written and read as this index, so the order matters: 0 is UDP,
                // 1 is TCP. TCP is the default.
                this.cbbTCPUDP.ItemsSource = new string[] { "UDP", "TCP" };
                this.cbbTCPUDP.SelectedIndex = 1;

                // Default for the report-ACK flag, which is written as the second character of the
                // seven-character flag field in the 008 command.
                this.ccbACK.IsChecked = true;

                // Defaults for the alarm bounds. GetConfig only requires each low value to be no
                // greater than its high value.
                this.txtLT.Text = "-40";
                this.txtHT.Text = "125";
                this.txtLH.Text = "0";
                this.txtHH.Text = "100";
                this.SetComboBox(cbbAlarmInterval, 1, 60);

                // Default low-voltage threshold. GetConfig converts this text with Convert.ToInt32
                // when building the config.
                this.txtLV.Text = "360";
                this.SetComboBox(cbbVoltageInterval, 1, 60);

                // APNType and APNAuthType are sent and read as indexes into these lists, so
                // reordering the entries changes the values written to the device.
                this.cbbAPNType.ItemsSource = new string[] { "IP", "IPV6", "IPV4V6", "Non-IP" };
                this.cbbAPNType.SelectedIndex = 0;
                this.cbbAuthType.ItemsSource = new string[] { "NONE", "PAP", "CHAP" };
                this.cbbAuthType.SelectedIndex = 0;
                // Default APN text. GetConfig accepts at most 28 characters after trimming.
                this.txtAPN.Text = "CMNET";
                this.txtAPNName.Text = "";
                this.txtAPNPassword.Text = "";
                this.ccbDNS.IsChecked = false;
                this.txtDNS1.Text = "";
                this.txtDNS2.Text = "";

                // Calibration offsets default to zero. On the device side they are read back with
                // a "+" sign and a unit suffix that GetDeviceConfig_TT18D strips.
                this.ccbCalibration.IsChecked = false;
                this.txtTempCalibration.Text = "0";
                this.txtRHCalibration.Text = "0";

                this.ccbFlight.IsChecked = false;
                this.txtInflight.Text = "0";
                this.txtOutflight.Text = "0";
                // WorkingMode is stored as the index 0 to 2 into this list and written as that
                // number in the 005 command.
                this.cbbWorkingMode.ItemsSource = new string[] { "Turn off", "Turn on", "Flight" };
                this.cbbWorkingMode.SelectedIndex = 0;
                this.ccbEnableButtonShutdown.IsChecked = true;

                // NetworkType is the index into this list. Index 6, the last entry, is the default
                // selection.
                this.cbbBand.ItemsSource = new string[] { "GSM", "CATM1", "NB", "CATM1+GSM", "CATM1+NB", "NB+GSM", "CATM1+NB+GSM" };
                this.cbbBand.SelectedIndex = 6;
                this.ccbGSMModuleSleepMode.IsChecked = false;     

                // Start 0 makes each index equal its value, so index 180 selects "180" and
                // GpsOpenTime can be stored and sent as the index itself.
                this.SetComboBox(cbbGpsCaptureTime, 0, 300);
                this.cbbGpsCaptureTime.SelectedIndex = 180;

                // Reboot list runs from "00" to "1440" with index equal to value. It starts on
                // index 0 because SetComboBox selects the start slot.
                this.SetComboBox(cbbRebootTime, 0, 1440);

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Copies a DeviceConfig into the controls. It runs on the UI thread from the Read
        /// handler's callback after SetControls has rebuilt every list, so the index-based
        /// selections below map onto those lists. A single outer catch shows the first exception's
        /// message; controls after the failing line keep what SetControls put there.
        /// </summary>
        public void ShowConfig(DeviceConfig config)
        {
            try
            {
                // ID
                this.txtID.Text = config.ID;

                // Device Datetime
                this.txtDeviceDateTime.Text = DateTimeUtil.GetDateTime(config.DeviceDateTime).ToString(TimeFormat);

                // Password
                this.txtPassword.Text = config.Password;

                // IP
                this.txtIP.Text = config.IP;

                // Port
                this.txtPort.Text = config.Port.ToString();

                // interal
                try
                {
                    // PadLeft matches the two-digit item text built by SetComboBox; for example,
                    // interval 5 becomes "05" and 30 stays "30". If setting it throws, the first
                    // slot is selected instead.
                    this.cbbInterval.SelectedValue = config.Interval.ToString().PadLeft(2, '0');
                }
                catch (Exception)
                {
                    this.cbbInterval.SelectedIndex = 0;
                }

                // TCP/UDP
                this.cbbTCPUDP.SelectedIndex = config.ProtocolType;

                // ACK
                this.ccbACK.IsChecked = config.IsOpenACK;

                // Temperature High alarm, Temperature Low alarm, Humidity High alarm, Humidity Low alarm
                if (config.TemperatureAlarmList0 != null)
                {
                    // Only the first entry of each alarm list is shown. A null list leaves the
                    // defaults from SetControls in the boxes.
                    this.txtLT.Text = config.TemperatureAlarmList0[0].L.ToString();
                    this.txtHT.Text = config.TemperatureAlarmList0[0].H.ToString();
                }
                if (config.HumidityAlarmList0 != null)
                {
                    this.txtLH.Text = config.HumidityAlarmList0[0].L.ToString();
                    this.txtHH.Text = config.HumidityAlarmList0[0].H.ToString();
                }
                try
                {
                    // Same two-digit matching as the interval, for example 10 becomes "10". A
                    // throw falls back to index 0.
                    this.cbbAlarmInterval.SelectedValue = config.AlarmInterval.ToString().PadLeft(2, '0');
                }
                catch (Exception)
                {
                    this.cbbAlarmInterval.SelectedIndex = 0;
                }

                // Low Voltage
                this.txtLV.Text = config.LowVoltage.ToString();
                try
                {
                    // Same two-digit matching for the low-voltage repeat interval, with the same
                    // index-0 fallback.
                    this.cbbVoltageInterval.SelectedValue = config.LowVoltageInterval.ToString().PadLeft(2, '0');
                }
                catch (Exception)
                {
                    this.cbbVoltageInterval.SelectedIndex = 0;
                }

                // APN Settings
                this.cbbAPNType.SelectedIndex = config.APNType;
                // The authentication type maps directly to an index in the list "NONE", "PAP",
                // "CHAP".
                this.cbbAuthType.SelectedIndex = config.APNAuthType;
                this.txtAPN.Text = config.APN;
                this.txtAPNName.Text = config.APNName;
                this.txtAPNPassword.Text = config.APNPassword;
                // DNS fields are filled whether or not DNS is enabled. GetConfig validates them
                // only while this box is checked.
                this.ccbDNS.IsChecked = config.IsEnableDns;
                this.txtDNS1.Text = config.DNS1;
                this.txtDNS2.Text = config.DNS2;

                // Calibration
                this.ccbCalibration.IsChecked = config.IsOpenCalibration;
                // Calibration values come from GetDeviceConfig_TT18D with the sign and unit
                // already stripped, so they display as plain numbers.
                this.txtTempCalibration.Text = config.TemperatureCalibration.ToString();
                this.txtRHCalibration.Text = config.HumidityCalibration.ToString();

                // Flight
                this.ccbFlight.IsChecked = config.IsEnableFlight;
                this.txtInflight.Text = config.InFlight.ToString();
                this.txtOutflight.Text = config.OutFlight.ToString();

                // WorkingMode must be 0 to 2 to match the three working-mode entries.
                this.cbbWorkingMode.SelectedIndex = config.WorkingMode;
                this.ccbEnableButtonShutdown.IsChecked = config.IsOpenButtonShutdown;

                try
                {
                    // A NetworkType outside the seven band entries falls back to the first entry
                    // only if setting the index throws.
                    this.cbbBand.SelectedIndex = config.NetworkType;
                }
                catch (Exception)
                {
                    this.cbbBand.SelectedIndex = 0;
                }
                this.ccbGSMModuleSleepMode.IsChecked = config.SleepMode;

                try
                {
                    // Since the GPS list starts at 0, the index shown equals the stored
                    // GpsOpenTime value.
                    this.cbbGpsCaptureTime.SelectedIndex = config.GpsOpenTime;
                }
                catch (Exception)
                {
                    this.cbbGpsCaptureTime.SelectedIndex = 0;
                }


                // RebootTime is used directly as the index into the 0 to 1440 list built by
                // SetControls.
                this.cbbRebootTime.SelectedIndex = config.RebootTime;

            }
            catch (Exception ex)
            {
                // Shows the message of whatever failed, for example a missing alarm entry, and
                // stops filling the remaining controls.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Validates the form and builds the config to write. Returns null after showing a message
        /// when a check fails, or showing the error when a later conversion throws, for example
        /// an empty port, a fractional low voltage, or a fractional flight time.
        /// </summary>
        public DeviceConfig GetConfig()
        {
            // The checks run in a fixed order and the first failure returns null. So with both a
            // bad ID and a bad port, only the ID message appears.
            try
            {
                //ID
                if (System.Text.RegularExpressions.Regex.IsMatch(txtID.Text.Trim(), "^[0-9A-Za-z]{15}$") == false)
                {
                    // Reached when the trimmed ID is not exactly 15 ASCII letters or digits. For
                    // example, a 14-character ID or one containing a dash fails.
                    System.Windows.MessageBox.Show(string.Format("ID is error"), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }

                // Password
                if (System.Text.RegularExpressions.Regex.IsMatch(txtPassword.Text.Trim(), "^\\d{6}$") == false)
                {
                    // Requires exactly six digits after trimming. The value is stored in
                    // config.Password only; the commands use the Password field.
                    System.Windows.MessageBox.Show(string.Format("Password is error"), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }

                // Port
                if (System.Text.RegularExpressions.Regex.IsMatch(txtPort.Text.Trim(), "^\\d{1,6}$") == false || Convert.ToInt32(txtPort.Text.Trim()) < 0 || Convert.ToInt32(txtPort.Text.Trim()) > 65535)
                {
                    // The regex allows one to six digits, and the range check then rejects values
                    // above 65535. Since || short-circuits, Convert.ToInt32 only runs on
                    // digit-only text: "70000" passes the regex but fails the range, while "" or
                    // "80a" fail the regex.
                    System.Windows.MessageBox.Show(string.Format("Port is error！[0-" + 65535 + "]"), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }

                // Temperature, Humidity High/Low alarm
                try
                {
                    // All four bounds are parsed in the current culture. Equal bounds are allowed.
                    // For example, LT 30 with HT 20 is rejected, while LT 20 with HT 20 passes.
                    Double LT = Convert.ToDouble(txtLT.Text.Trim());
                    Double HT = Convert.ToDouble(txtHT.Text.Trim());
                    Double LH = Convert.ToDouble(txtLH.Text.Trim());
                    Double HH = Convert.ToDouble(txtHH.Text.Trim());

                    if (LT > HT)
                    {
                        System.Windows.MessageBox.Show(string.Format("Low temperature cannot be greater than high temperature"), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                    if ((LH > HH))
                    {
                        System.Windows.MessageBox.Show(string.Format("Low humidity cannot be greater than high humidity"), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show(string.Format("Temperature or humidity alarm setting is error"), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }

                try
                {
                    // Parses only to reject non-numeric text; the result is discarded and the text
                    // is converted again in the initializer below.
                    Double LV = Convert.ToDouble(txtLV.Text.Trim());
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show(string.Format("Low power alarm setting is error"), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }

                // APN,APNName,APNPassword
                if (this.txtAPN.Text.Trim().Length > 28)
                {
                    // Lengths are checked after trimming, so 28 characters pass and 29 fail. The
                    // same limit applies to the APN name and password.
                    System.Windows.MessageBox.Show(string.Format("APN length needs to be less than {0}", 28), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }
                if (this.txtAPNName.Text.Trim().Length > 28)
                {
                    System.Windows.MessageBox.Show(string.Format("APN Name length needs to be less than {0}", 28), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }
                if (this.txtAPNPassword.Text.Trim().Length > 28)
                {
                    System.Windows.MessageBox.Show(string.Format("APN Password length needs to be less than {0}", 28), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }

                // DNS entries are validated only while DNS is enabled, and an empty entry is
                // skipped. Each of the four dot-separated parts must be 0 to 255, so a part of 256
                // or a fifth part fails.
                if (this.ccbDNS.IsChecked == true)
                {
                    if (!string.IsNullOrEmpty(this.txtDNS1.Text.Trim()))
                    {
                        if (System.Text.RegularExpressions.Regex.IsMatch(this.txtDNS1.Text.Trim(), "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") == false)
                        {
                            System.Windows.MessageBox.Show(string.Format(" DNS1 is error"), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }
                    if (!string.IsNullOrEmpty(this.txtDNS2.Text.Trim()))
                    {
                        if (System.Text.RegularExpressions.Regex.IsMatch(this.txtDNS2.Text.Trim(), "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") == false)
                        {
                            System.Windows.MessageBox.Show(string.Format(" DNS2 is error"), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return null;
                        }
                    }
                }

                //IsOpenCalibration,TempCalibration,RHCalibration
                try
                {
                    // Both calibration values only need to parse as numbers here. The initializer
                    // converts them again as doubles.
                    double tempCalibration = Convert.ToDouble(this.txtTempCalibration.Text.Trim());
                    double rhCalibration = Convert.ToDouble(this.txtRHCalibration.Text.Trim());
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show(string.Format("Temperature Humidity calibration setting is error"), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }

                //IsEnableFlight,InFlight,OutFlight
                try
                {
                    // Parsed as doubles here only to catch non-numeric text. The initializer
                    // converts the same text with Convert.ToInt32.
                    double inFlight = Convert.ToDouble(this.txtInflight.Text.Trim());
                    double outFlight = Convert.ToDouble(this.txtOutflight.Text.Trim());
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show(string.Format("In/Out flight mode time setting is error"), "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }

                // Any conversion that throws inside this initializer jumps to the catch below,
                // which shows the error and yields null.
                DeviceConfig config = new DeviceConfig(this._Device)
                {
                    // ID
                    ID = txtID.Text.Trim(),

                    // Password
                    Password = txtPassword.Text.Trim(),

                    // DeviceDateTime
                    DeviceDateTime = DateTimeUtil.GetTimestamp(DateTime.Now),

                    // IP
                    IP = txtIP.Text.Trim(),

                    // Port
                    Port = Convert.ToInt32(txtPort.Text.Trim()),

                    // Interval
                    Interval = Convert.ToInt32(cbbInterval.SelectedValue.ToString()),

                    // TCP UDP
                    ProtocolType = cbbTCPUDP.SelectedIndex,

                    // ACK
                    IsOpenACK = ccbACK.IsChecked == true,

                    // Temperature High alarm, Temperature Low alarm, Humidity High alarm, Humidity Low alarm
                    TemperatureAlarmList0 = new List<AlarmSetting>() { new AlarmSetting() { L = Convert.ToDouble(txtLT.Text.Trim()), H = Convert.ToDouble(txtHT.Text.Trim()) } },
                    HumidityAlarmList0 = new List<AlarmSetting>() { new AlarmSetting() { L = Convert.ToDouble(txtLH.Text.Trim()), H = Convert.ToDouble(txtHH.Text.Trim()) } },
                    AlarmInterval = Convert.ToInt32(cbbAlarmInterval.SelectedValue.ToString()),

                    // Low Power
                    LowVoltage = Convert.ToInt32(txtLV.Text.Trim()),
                    LowVoltageInterval = Convert.ToInt32(cbbVoltageInterval.SelectedValue.ToString()),

                    APNType = this.cbbAPNType.SelectedIndex,
                    APNAuthType = this.cbbAuthType.SelectedIndex,
                    APN = this.txtAPN.Text.Trim(),
                    APNName = this.txtAPNName.Text.Trim(),
                    APNPassword = this.txtAPNPassword.Text.Trim(),
                    IsEnableDns = this.ccbDNS.IsChecked == true,
                    DNS1 = this.txtDNS1.Text.Trim(),
                    DNS2 = this.txtDNS2.Text.Trim(),

                    IsOpenCalibration = this.ccbCalibration.IsChecked == true,
                    TemperatureCalibration = Convert.ToDouble(this.txtTempCalibration.Text.Trim()),
                    HumidityCalibration = Convert.ToDouble(this.txtRHCalibration.Text.Trim()),

                    IsEnableFlight = this.ccbFlight.IsChecked == true,
                    InFlight = Convert.ToInt32(this.txtInflight.Text.Trim()),
                    OutFlight = Convert.ToInt32(this.txtOutflight.Text.Trim()),

                    WorkingMode = this.cbbWorkingMode.SelectedIndex,
                    IsOpenButtonShutdown = this.ccbEnableButtonShutdown.IsChecked == true,


                    NetworkType = this.cbbBand.SelectedIndex,
                    SleepMode = this.ccbGSMModuleSleepMode.IsChecked == true,

                    GpsOpenTime = this.cbbGpsCaptureTime.SelectedIndex,

                    RebootTime = this.cbbRebootTime.SelectedIndex,
                };
                // Reached only when every check and every conversion in the initializer succeeded.
                return config;
            }
            catch (Exception ex)
            {
                // Shows the exception text, for example from an empty port or a fractional flight
                // time, and falls through to return null.
                MessageBox.Show(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Finds the drive by the vendor and product constants and reads bytes.Length bytes for
        /// command cmd at address addr into the caller's array. It then closes the handle and
        /// returns the native result. No device found or any exception gives false, and the caller
        /// reads the reply from the same array it passed in.
        /// </summary>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool bReadOK = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return bReadOK;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Same find, read and close sequence as the overload above, but it locates the drive by
        /// caller-supplied vendor and product strings.
        /// </summary>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool bReadOK = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return bReadOK;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Finds the drive by the vendor and product constants, sends the whole array for command
        /// cmd at address addr, then closes the handle. No device found or any exception returns
        /// false.
        /// </summary>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool bWriteOK = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return bWriteOK;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Same find, write and close sequence as the overload above, with caller-supplied vendor
        /// and product strings.
        /// </summary>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool bWriteOK = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return bWriteOK;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Pulls the comma-separated fields out of a reply by taking the text between "*CMD," and
        /// the first "#". For example, "*CMD,018,10#" followed by zero bytes gives ["018","10"]:
        /// msgs[0] is the code and values start at msgs[1]. Anything after the first "#" is
        /// ignored.
        /// </summary>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                int startIndex = cmd.IndexOf("*CMD,");
                int endIndex = cmd.IndexOf("#");
                // Null when either marker is missing, or when a "#" comes before "*CMD,", since
                // IndexOf finds the first "#" in the whole reply.
                if (startIndex == -1 || endIndex == -1 || startIndex > endIndex)
                {
                    return null;
                }
                cmd = cmd.Substring(startIndex, endIndex - startIndex);
                cmd = cmd.Substring("*CMD,".Length);
                return cmd.Split(',');
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// Identifies the device on a new task and reports it to onDeviceInfo on the UI thread. It
        /// returns false without reading while IsReading is set, and true once the task is started;
        /// true says nothing about the outcome. The callback gets a Device when the transfer
        /// succeeds, even if the reply does not parse, and null when it fails.
        /// </summary>
        public bool GetDeviceInfo(Action<Model.Device> onDeviceInfo)
        {
            if (IsReading)
            {
                return false;
            }
            IsReading = true;

            new Task(() =>
            {
                try
                {
                    Model.Device device = new Model.Device();
                    // The type is fixed to TT18 before any transfer, so the device handlers accept
                    // any device whose ID read succeeds.
                    device.DType = UsbConfig.Model.DeviceType.TT18;

                    byte[] bytes = null;
                    bool isOK = false;

                    // ID
                    bytes = new byte[25];
                    if (device.DType == UsbConfig.Model.DeviceType.TT18)
                    {
                        // Reads a 25-byte reply at the address made from the hex text. The buffer
                        // is zeroed, so bytes after the reply's "#" are ignored by GetCmdPackage.
                        isOK = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000002")), ref bytes);
                    }

                    if (isOK)
                    {
                        // msgs[1] is the first value after the reply's code. When the reply does
                        // not parse, ID stays unset but the device is still reported.
                        string[] msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        if (msgs != null && msgs.Length > 1)
                        {
                            device.ID = msgs[1];
                        }

                        // Cleared before the callback is queued, so the callback can start
                        // GetDeviceConfig, which refuses to run while IsReading is set.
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
                catch (Exception)
                {

                }

                // Reached when the transfer failed or threw. The callback gets null, and both
                // button handlers show "Unknown device!".
                IsReading = false;

                this.Dispatcher.BeginInvoke(new Action(() =>
                 {
                     if (onDeviceInfo != null)
                     {
                         onDeviceInfo(null);
                     }
                 }));
            }).Start();

            // True only means the task was started; the outcome arrives through onDeviceInfo.
            return true;
        }

        /// <summary>
        /// Hands the read to the TT18 routine. It returns false without calling back when no device
        /// is identified or its type is not TT18, so callers must restore their buttons themselves
        /// in that case.
        /// </summary>
        public bool GetDeviceConfig(Action<DeviceConfig> onGetDeviceConfig)
        {
            if (this._Device == null || this._Device.DType == DeviceType.Unknown)
            {
                return false;
            }

            if (this._Device.DType == DeviceType.TT18)
            {
                return GetDeviceConfig_TT18D(onGetDeviceConfig);
            }

            return false;
        }

        /// <summary>
        /// Hands the write to the TT18 routine, with the same false-without-callback cases as
        /// GetDeviceConfig.
        /// </summary>
        public bool SetDeviceConfig(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            if (this._Device == null || this._Device.DType == DeviceType.Unknown)
            {
                return false;
            }

            if (this._Device.DType == DeviceType.TT18)
            {
                return SetDeviceConfig_TT18D(config, onSetDeviceConfig);
            }

            return false;
        }

        #endregion

        #region TT18D

        /// <summary>
        /// Reads every settings group in a fixed order on a new task. Each group is one transfer
        /// with command byte 0xEC at its own address, into a fresh zeroed buffer. The first failed
        /// transfer ends the read and reports null. A reply with an unexpected field count leaves
        /// that group as the DeviceConfig constructor set it. A conversion that throws is logged
        /// and also reports null.
        /// </summary>
        public bool GetDeviceConfig_TT18D(Action<DeviceConfig> onGetDeviceConfig)
        {
            if (IsReading)
            {
                return false;
            }
            IsReading = true;

            new Task(() =>
            {
                try
                {
                    DeviceConfig config = new DeviceConfig(this._Device);

                    byte[] bytes = null;
                    // 50 bytes covers the numeric replies. The APN and IP groups below use
                    // 200-byte buffers because they carry text fields.
                    bytes = new byte[50];
                    // Temperature High alarm, Temperature Low alarm, Humidity High alarm, Humidity Low alarm
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000003")), ref bytes) == false)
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

                    string[] msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 6)
                    {
                        config.TemperatureAlarmList0 = new List<AlarmSetting>();
                        // The reply lists the high bound before the low one. For example, values
                        // 60,-20,90,10,5 give temperature H 60 and L -20, humidity H 90 and L 10,
                        // and an alarm interval of 5.
                        config.TemperatureAlarmList0.Add(new AlarmSetting() { H = Convert.ToDouble(msgs[1]), L = Convert.ToDouble(msgs[2]) });
                        config.HumidityAlarmList0 = new List<AlarmSetting>();
                        config.HumidityAlarmList0.Add(new AlarmSetting() { H = Convert.ToDouble(msgs[3]), L = Convert.ToDouble(msgs[4]) });
                        config.AlarmInterval = Convert.ToInt32(msgs[5]);
                    }




                    // Low Power
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000004")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 3)
                    {
                        // Threshold and repeat interval. The threshold is parsed as a double, so a
                        // fractional reply is accepted here.
                        config.LowVoltage = Convert.ToDouble(msgs[1]);
                        config.LowVoltageInterval = Convert.ToInt32(msgs[2]);
                    }


                    // Work mode
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 2)
                    {
                        // Working mode index, matching the "Turn off", "Turn on", "Flight" list
                        // order.
                        config.WorkingMode = Convert.ToInt32(msgs[1]);
                    }

                    // Device Datetime
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Reply holds year, month, day, hour, minute and second as separate fields.
                    // Each is run through Convert.ToInt32 to drop leading zeros, so
                    // "24","01","05","09","03","07" becomes "2024/1/5 9:3:7" before parsing. The
                    // four-digit year comes first in every culture's parse.
                    if (msgs != null && msgs.Length == 7)
                    {
                        config.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime((2000 + Convert.ToInt32(msgs[1])).ToString() + "/" +
                                                                                                 Convert.ToInt32(msgs[2]).ToString() + "/" +
                                                                                                 Convert.ToInt32(msgs[3]).ToString() + " " +
                                                                                                 Convert.ToInt32(msgs[4]).ToString() + ":" +
                                                                                                 Convert.ToInt32(msgs[5]).ToString() + ":" +
                                                                                                 Convert.ToInt32(msgs[6]).ToString()));
                    }
                    //REPORT_ACK,IS_OPEN_BUTTON_SHUTDOWN
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Only a seven-character flag field is accepted. Character 1 is the report ACK
                    // and character 2 is button shutdown, so "0110000" sets both and "0100000"
                    // sets only ACK.
                    if (msgs != null && msgs.Length == 2 && msgs[1].Length == 7)
                    {
                        
                        config.IsOpenACK = msgs[1].Substring(1, 1) == "1" ? true : false;
                        config.IsOpenButtonShutdown = msgs[1].Substring(2, 1) == "1" ? true : false;
                    }

                    //  Network Type
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000009")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 2)
                    {
                        // Index into the band list built by SetControls.
                        config.NetworkType = Convert.ToInt32(msgs[1]);
                    }

                    // APN Settings
                    bytes = new byte[200];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000011")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Six fields: type index, authentication index, then APN, name and password as
                    // raw strings, which may be empty.
                    if (msgs != null && msgs.Length == 6)
                    {
                        config.APNType = Convert.ToInt32(msgs[1]);
                        config.APNAuthType = Convert.ToInt32(msgs[2]);
                        config.APN = msgs[3];
                        config.APNName = msgs[4];
                        config.APNPassword = msgs[5];
                    }

                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 4)
                    {
                        // DNS is enabled only when the flag is exactly "1". Both server strings
                        // are kept even when it is off.
                        config.IsEnableDns = msgs[1] == "1" ? true : false;
                        config.DNS1 = msgs[2];
                        config.DNS2 = msgs[3];
                    }

                    // IP/Port
                    bytes = new byte[200];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 4)
                    {
                        // msgs[1] is skipped on read; on write it carries the IPv4-or-not flag
                        // computed in SetDeviceConfig_TT18D.
                        config.IP = msgs[2];
                        config.Port = Convert.ToInt32(msgs[3]);
                    }

                    // Interval
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 2)
                    {
                        // Report interval, selected later through its two-digit text in
                        // cbbInterval.
                        config.Interval = Convert.ToInt32(msgs[1]);
                    }

                    // TCP/UDP
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 2)
                    {
                        // Protocol index: 0 for UDP, 1 for TCP.
                        config.ProtocolType = Convert.ToInt32(msgs[1]);
                    }

                    // Calibration
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 4)
                    {
                        config.IsOpenCalibration = msgs[1] == "1" ? true : false;
                        // Units and plus signs are stripped before parsing, so "+1.5C" becomes 1.5
                        // and "-2%" becomes -2.
                        config.TemperatureCalibration = Convert.ToDouble(msgs[2].Replace("+", "").Replace("C", ""));
                        config.HumidityCalibration = Convert.ToDouble(msgs[3].Replace("+", "").Replace("%", ""));
                    }

                    // Flight
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 4)
                    {
                        // Flight enable flag, then in-flight and out-of-flight times as integers.
                        config.IsEnableFlight = msgs[1] == "1" ? true : false;
                        config.InFlight = Convert.ToInt32(msgs[2]);
                        config.OutFlight = Convert.ToInt32(msgs[3]);
                    }

                    // SleepMode
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000200")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 2)
                    {
                        // Sleep mode is on only when the reply value is exactly "1".
                        config.SleepMode = msgs[1] == "1" ? true : false;
                    }

                    // GpsOpenTime
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000201")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 2)
                    {
                        // GPS capture time, used directly as the cbbGpsCaptureTime index.
                        config.GpsOpenTime = Convert.ToInt32(msgs[1]);
                    }


                    // Reboot-time group, whose value becomes the cbbRebootTime index.
                    bytes = new byte[50];
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000600")), ref bytes) == false)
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

                    msgs = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (msgs != null && msgs.Length == 2)
                    {
                        config.RebootTime = Convert.ToInt32(msgs[1]);
                    }


                    // Cleared before the success callback is queued. Otherwise the read-back in
                    // SetDeviceConfig_TT18D, which runs inside this callback chain, could not
                    // start another read.
                    IsReading = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                     {
                         if (onGetDeviceConfig != null)
                         {
                             // Passes a clone rather than the instance built on this task.
                             onGetDeviceConfig((DeviceConfig)config.Clone());
                         }
                     }));
                }
                catch (Exception ex)
                {
                    // Logs the conversion or transfer error, clears the busy flag and reports
                    // null, so both the Read handler and the save check see a failed read.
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
            }).Start();
            // True only means the read task was started.
            return true;
        }

        /// <summary>
        /// Writes each group in a fixed order as an ASCII "*password,code,values#" command, using
        /// command byte 0xCE at one fixed address. The first failed write reports false and stops:
        /// earlier groups stay written on the device and later ones are not sent. After all writes
        /// succeed, the result comes from the read-back check at the end.
        /// </summary>
        public bool SetDeviceConfig_TT18D(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            if (IsSaving)
            {
                return false;
            }
            IsSaving = true;


            new Task(() =>
            {
                try
                {
                    byte[] bytes = null;

                    // ID
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},002,{1}#", this.Password, config.ID));
                    // Sends the ID command, for example "*<password>,002,<15-character ID>#".
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // Temperature High alarm, Temperature Low alarm, Humidity High alarm, Humidity Low alarm
                    bytes = Encoding.Default.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture, "*{0},003,{1},{2},{3},{4},{5}#", this.Password, config.TemperatureAlarmList0[0].H, config.TemperatureAlarmList0[0].L, config.HumidityAlarmList0[0].H, config.HumidityAlarmList0[0].L, config.AlarmInterval));
                    // High bound before low, matching the read order, with invariant culture so
                    // 12.5 is always written as "12.5" whatever the PC's decimal separator.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // Low Power
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},004,{1},{2}#", this.Password, config.LowVoltage, config.LowVoltageInterval));
                    // Low-voltage threshold and repeat interval in one command.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // Device work mode
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},005,{1}#", this.Password, config.WorkingMode));
                    // Working mode is written as its list index.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // Device datetime
                    DateTime dt = DateTime.UtcNow;
                    // The clock is set from the PC's UTC time at write time, not from
                    // config.DeviceDateTime. Two-digit fields are used, so 09:03:07 UTC is written
                    // as "09,03,07", and the read side adds 2000 to the year.
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},006,{1},{2},{3},{4},{5},{6}#", this.Password, dt.ToString("yy"), dt.ToString("MM"), dt.ToString("dd"), dt.ToString("HH"), dt.ToString("mm"), dt.ToString("ss")));
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // REPORT_ACK,IS_OPEN_BUTTON_SHUTDOWN
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},008,0{1}{2}0000#", this.Password, (config.IsOpenACK ? "1" : "0"), (config.IsOpenButtonShutdown ? "1" : "0")));
                    // Builds the seven-character flag field that the read side checks by length.
                    // With ACK on and button shutdown off it is "0100000".
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // Network Type
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},009,{1}#", this.Password, config.NetworkType));
                    // Network type is written as the band-list index.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // APN Settings
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},011,{1},{2},{3},{4},{5}#",
                                                                     this.Password,
                                                                     config.APNType,
                                                                     config.APNAuthType,
                                                                     config.APN,
                                                                     config.APNName,
                                                                     config.APNPassword));
                    // APN type and authentication indexes are followed by the three APN strings,
                    // each already limited to 28 characters by GetConfig.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    bytes = Encoding.Default.GetBytes(string.Format("*{0},014,{1},{2},{3}#",
                                                                    this.Password,
                                                                    config.IsEnableDns ? 1 : 0,
                                                                    config.DNS1,
                                                                    config.DNS2));
                    // DNS flag as 1 or 0, followed by both servers; empty servers give empty
                    // fields, for example "*<password>,014,0,,#".
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // Report IP
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},015,{1},{2},{3}#",
                                                                    this.Password,
                                                                    (System.Text.RegularExpressions.Regex.IsMatch(config.IP, "^((2[0-4]\\d|25[0-5]|[01]?\\d\\d?)\\.){3}(2[0-4]\\d|25[0-5]|[01]?\\d\\d?)$") == false ? 1 : 0),
                                                                    config.IP,
                                                                    config.Port));
                    // The packet above flags the IP as 0 when it matches a dotted IPv4 address and
                    // 1 otherwise, for example for a host name; the read side skips this flag.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // Interval
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},018,{1}#", this.Password, config.Interval));
                    // Report interval, as the number parsed from the selected two-digit item.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // TCP UDP
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},019,{1}#", this.Password, config.ProtocolType));
                    // Protocol index: 0 for UDP, 1 for TCP.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // Calibration
                    bytes = Encoding.Default.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture, "*{0},050,{1},{2},{3}#", this.Password, (config.IsOpenCalibration ? 1 : 0), config.TemperatureCalibration, config.HumidityCalibration));
                    // Offsets are written in invariant culture without the "+" sign or unit that
                    // the device's reply carries.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // In/Out Flight
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},060,{1},{2},{3}#", this.Password, (config.IsEnableFlight ? 1 : 0), config.InFlight, config.OutFlight));
                    // Flight enable as 1 or 0, then the in-flight and out-of-flight times.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // Sleep Mode
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},200,{1}#", this.Password, (config.SleepMode ? 1 : 0)));
                    // Sleep mode as 1 or 0.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // Gps OpenTime
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},201,{1}#", this.Password, (config.GpsOpenTime)));
                    // GPS capture time, which equals the list index.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    //Device reboot Configuration
                    bytes = Encoding.Default.GetBytes(string.Format("*{0},600,{1}#", this.Password, config.RebootTime));
                    // Reboot time, which equals the list index. This is the last write before the
                    // read-back.
                    if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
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

                    // Verification reads the whole config back. Only the first temperature alarm
                    // is compared; other groups are trusted once their write succeeds. A null
                    // read-back counts as failure.
                    if (GetDeviceConfig(new Action<DeviceConfig>((newconfig) =>
                    {
                        // Starts as success when a config came back; the alarm comparison below
                        // can only turn it into failure.
                        bool isSucceed = newconfig != null;
                        if (newconfig != null && newconfig.TemperatureAlarmList0 != null && newconfig.TemperatureAlarmList0.Count > 0)
                        {
                            AlarmSetting newAlarm = newconfig.TemperatureAlarmList0[0];
                            if (config.TemperatureAlarmList0 != null && config.TemperatureAlarmList0.Count > 0)
                            {
                                if (newAlarm.IsSame(config.TemperatureAlarmList0[0]) == false)
                                {
                                    isSucceed = false;
                                }
                            }
                        }

                        // This callback runs on the UI thread after GetDeviceConfig_TT18D has
                        // cleared IsReading. IsSaving stayed set through the whole read-back, so
                        // the Read and Save buttons could not act meanwhile.
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(isSucceed);
                            }
                        }));
                    })) == false)
                    {
                        // GetDeviceConfig refused to start, because IsReading was set or _Device
                        // was missing or unknown, so the save is reported as failed.
                        IsSaving = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(false);
                            }
                        }));
                    }

                    // Returns so that the failure report after the catch runs only when an
                    // exception occurred.
                    return;
                }
                catch (Exception ex)
                {
                    // Logs the exception, for example from an empty alarm list in the config, then
                    // reports failure below.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_TT18D => " + ex.Message);

                }

                IsSaving = false;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (onSetDeviceConfig != null)
                    {
                        onSetDeviceConfig(false);
                    }
                }));
            }).Start();
            // True only means the save task was started; the result arrives through
            // onSetDeviceConfig.
            return true;
        }
        #endregion

        #region Event

        /// <summary>
        /// Identifies the device, resets the form, then reads and shows its config, with both
        /// buttons disabled until the chain finishes. Every branch re-enables the buttons: a failed
        /// identification, a read that would not start, and the read callback itself.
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
            // Both buttons are disabled, so neither a read nor a save can be started from the form
            // while this chain runs.
            this.btnRead.IsEnabled = false;
            this.btnSave.IsEnabled = false;

            bool isOK = this.GetDeviceInfo((device) =>
            {
                if (device == null || device.DType != DeviceType.TT18)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;

                    System.Windows.MessageBox.Show("Unknown device!", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }

                this._Device = device;

                // Clears the form before the read. Values typed earlier are replaced by defaults,
                // then by whatever ShowConfig fills in.
                this.SetControls(this._Device.DType);

                bool isOK2 = this.GetDeviceConfig((config) =>
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;

                    if (config == null)
                    {
                        System.Windows.MessageBox.Show("Failed to read the device!", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        return;
                    }

                    this.ShowConfig(config);
                });
                // The read was not started, so no callback will come to re-enable the buttons.
                if (isOK2 == false)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                }
            });
            // GetDeviceInfo refused because a read was running, so the buttons are restored here.
            if (isOK == false)
            {
                this.btnRead.IsEnabled = true;
                this.btnSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Identifies the device first, then validates the form, then writes. With no device
        /// attached, "Unknown device!" appears before any field is checked. A successful save does
        /// not refresh the form from the read-back.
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
            this.btnRead.IsEnabled = false;
            this.btnSave.IsEnabled = false;

            bool isOK = this.GetDeviceInfo((device) =>
            {
                if (device == null || device.DType != DeviceType.TT18)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;

                    System.Windows.MessageBox.Show("Unknown device!", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }

                this._Device = device;

                // Runs on the UI thread inside the device callback, so GetConfig can read the
                // controls and show its messages directly.
                DeviceConfig config = this.GetConfig();
                if (config == null)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                    return;
                }

                // SetDeviceConfig reports through this callback only if it returns true; otherwise
                // the check below restores the buttons.
                bool isOK2 = this.SetDeviceConfig(config, (status) =>
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                    if (status == true)
                    {
                        System.Windows.MessageBox.Show("Successfully saved!", "Tips", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Save failed!", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                });
                if (isOK2 == false)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                }
            });
            if (isOK == false)
            {
                this.btnRead.IsEnabled = true;
                this.btnSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sends the password-prefixed 500 command on a new task, shows the result, then re-enables
        /// its button through the dispatcher. It does not check or set IsReading or IsSaving.
        /// </summary>
        private void btnClearDataFlash_Click(object sender, RoutedEventArgs e)
        {
            this.btnClearDataFlash.IsEnabled = false;
            new Task(() =>
            {
                byte[] bytes = Encoding.Default.GetBytes(string.Format("*{0},500#", this.Password));
                if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
                {
                    System.Windows.MessageBox.Show("Failed", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    System.Windows.MessageBox.Show("Successful", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnClearDataFlash.IsEnabled = true;
                }));
            }).Start();
        }

        /// <summary>
        /// Sends the password-prefixed command 990 with value 099 on a new task, shows the result,
        /// then re-enables its button.
        /// </summary>
        private void btnInitialization_Click(object sender, RoutedEventArgs e)
        {
            this.btnInitialization.IsEnabled = false;
            new Task(() =>
            {
                byte[] bytes = Encoding.Default.GetBytes(string.Format("*{0},990,099#", this.Password));
                if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
                {
                    System.Windows.MessageBox.Show("Failed", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    System.Windows.MessageBox.Show("Successful", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnInitialization.IsEnabled = true;
                }));
            }).Start();
        }

        /// <summary>
        /// Sends the password-prefixed 991 command on a new task, shows the result, then re-enables
        /// its button.
        /// </summary>
        private void btnReboot_Click(object sender, RoutedEventArgs e)
        {
            this.btnReboot.IsEnabled = false;
            new Task(() =>
            {
                byte[] bytes = Encoding.Default.GetBytes(string.Format("*{0},991#", this.Password));
                if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
                {
                    System.Windows.MessageBox.Show("Failed", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    System.Windows.MessageBox.Show("Successful", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnReboot.IsEnabled = true;
                }));
            }).Start();
        }

        /// <summary>
        /// Sends "#DO" without the password prefix or "*" framing used by the other commands. The
        /// button is visible only when IsFactory is true.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            this.btnReset.IsEnabled = false;
            new Task(() =>
            {
                byte[] bytes = Encoding.Default.GetBytes(string.Format("#DO"));
                if (TM_WriteDeviceData(0xCE, 0x30000000, bytes) == false)
                {
                    System.Windows.MessageBox.Show("Failed", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    System.Windows.MessageBox.Show("Successful", "Tips", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnReset.IsEnabled = true;
                }));
            }).Start();
        }

        /// <summary>
        /// Opens the About window modally, so this window waits until it is closed.
        /// </summary>
        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            About win = new About();
            win.ShowDialog();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Yes ends the whole process at once through Environment.Exit(0), without running other
        /// closing handlers; No cancels the close and keeps the window open.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            MessageBoxResult result = System.Windows.MessageBox.Show("Do you want to exit?", "Tips", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                e.Cancel = false;
                //exit the application
                Environment.Exit(0);
            }
            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Builds an array of max + 1 slots and fills slots start to max with two-digit text, so
        /// each item's index equals its value. For start 1 and max 60, slot 0 stays empty and "60"
        /// is at index 60. The first filled slot is selected.
        /// </summary>
        private void SetComboBox(ComboBox cbb, int start, int max)
        {
            string[] cbbStrings = new string[max + 1];
            for (int index = start; index <= max; index++)
            {
                cbbStrings[index] = index.ToString().PadLeft(2, '0');
            }
            cbb.ItemsSource = cbbStrings;
            cbb.SelectedIndex = start;
        }

        public string GetVersion()
        {
            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
            catch (Exception)
            {
            }

            return "0.0.0.0";
        }
        #endregion
    }
}
