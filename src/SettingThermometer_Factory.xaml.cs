/*
 * Reads and writes an eight-digit device ID over USB through native SCSI.dll calls, which each
 * open the device by vendor and product, do one transfer and close the handle. Reading runs
 * GetDeviceInfo on a background task to identify the device, then GetDeviceConfig to fetch the ID,
 * which ShowConfig puts in the form. Saving repeats the identification, validates the typed ID in
 * GetConfig, writes it as a text frame and reads the config back to report success. IsReading and
 * IsSaving keep operations from overlapping, and every background task posts its result to the UI
 * thread through Dispatcher.BeginInvoke. Closing sends a "#DQ" command before the process exits,
 * and a timer rewrites the title clock each second.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.XPath;
using UsbConfig.Model;

namespace UsbConfig
{
    public partial class SettingThermometer_Factory : Window
    {
        /// <summary>
        /// The parameterless read and write overloads pass these two names to FindDevice to locate
        /// the device.
        /// </summary>
        public const string vendor = "Belrovel";
        public const string product = "DataLogger";
        /// <summary>
        /// Sent as the first field of the save frame "*{Password},002,{ID}#".
        /// </summary>
        public string Password = "000000";
        public string TimeFormat = "yyyy/MM/dd HH:mm:ss";
        /// <summary>
        /// Set by the read and save handlers after a successful GetDeviceInfo. GetDeviceConfig and
        /// SetDeviceConfig refuse to start while it is null, and DQ picks its address by it.
        /// </summary>
        public Device _Device;
        /// <summary>
        /// Last config passed to ShowConfig. GetConfig edits this object instead of building a new
        /// one.
        /// </summary>
        public DeviceConfig _DeviceConfig;

        /// <summary>
        /// Chooses the title text, whether the ID box is editable and the auto-increment box
        /// visible, and whether a save writes the ID frame at all.
        /// </summary>
        public bool IsFactory = true;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a pool thread, so the handler goes through
        /// Dispatcher.Invoke to touch Title.
        /// </summary>
        public Timer _Timer;
        /// <summary>
        /// These flags are checked and set on the calling thread, and cleared on the background
        /// task just before its callback is posted.
        /// </summary>
        public bool IsReading;
        public bool IsSaving;

        /// <summary>
        /// Callers treat a handle above zero as a found device. Each handle is released with
        /// CloseHandle after a single transfer.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FindDevice")]
        private static extern IntPtr FindDevice(string ven, string product, string ver);

        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SendHWriteData")]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// A read fills pData in place for nLength bytes starting at nStartAddr, under command byte
        /// cmd_id.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SendHReadData")]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);


        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
        private static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);

        public SettingThermometer_Factory()
        {
            InitializeComponent();
            this.IsReading = false;
            this.IsSaving = false;

            // The title is rebuilt every second from the version and the current time, tagged with
            // a resource string in factory mode.
            this._Timer = new Timer(1000);
            this._Timer.Elapsed += (sender, e) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (this.IsFactory)
                    {
                        this.Title = "TC602/TC604/PTD602" + "[" + Properties.Resources.l_098 + "] v" + this.GetVersion() + "  " + DateTime.Now.ToString(TimeFormat);
                    }
                    else
                    {
                        this.Title = "TC602/TC604/PTD602" + " v" + this.GetVersion() + "  " + DateTime.Now.ToString(TimeFormat);
                    }
                });
            };
            this._Timer.Start();
            // Starts in the same state as after a device read: Save disabled and the ID box
            // cleared.
            this.SetControls(DeviceType.HD01);
        }

        /// <summary>
        /// Save stays disabled until ShowConfig runs. An Unknown type returns before touching the
        /// ID controls.
        /// </summary>
        public void SetControls(DeviceType deviceType)
        {
            try
            {
                this.btnSave.IsEnabled = false;
                if (deviceType == DeviceType.Unknown)
                {
                    return;
                }
                // Outside factory mode the ID can only be shown, not typed, and the auto-increment
                // option is hidden.
                if (this.IsFactory==false)
                {
                    this.txtID.IsEnabled = false;
                    this.ccbAutoAdd.Visibility = Visibility.Hidden;
                }
                else
                {
                    this.txtID.IsEnabled = true;
                    this.ccbAutoAdd.Visibility = Visibility.Visible;
                }

                // Clearing here means the box holds a value only after ShowConfig or typing.
                this.txtID.Text = "";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Re-enables Save, which SetControls turned off, and keeps the config for GetConfig to
        /// reuse.
        /// </summary>
        public void ShowConfig(DeviceConfig config)
        {
            try
            {
                this.btnSave.IsEnabled = true;
                this.txtID.Text = config.ID;

                this._DeviceConfig = config;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// The ID must be exactly eight ASCII digits. The last read config is reused with only its
        /// ID replaced. Returns null after a message on a bad ID or an exception.
        /// </summary>
        public DeviceConfig GetConfig()
        {
            try
            {
                // After trimming, "12345678" passes. "1234567", "123456789" and "1234567A" fail.
                if (Regex.IsMatch(this.txtID.Text.Trim(), @"^[0-9]{8}$") == false)
                {
                    MessageBox.Show(string.Format("ID is error", new object[0]), Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return null;
                }
                DeviceConfig config = this._DeviceConfig;
                if (config == null)
                {
                    // When no config was read yet, a new one is built from the current _Device.
                    config = new DeviceConfig(this._Device);
                }

                config.ID = this.txtID.Text.Trim();
                return config;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns false when the device isn't found, the transfer fails or an exception is thrown.
        /// Otherwise it returns the transfer's own result.
        /// </summary>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr hDrive = SettingThermometer_Factory.FindDevice(SettingThermometer_Factory.vendor, SettingThermometer_Factory.product, null);
                // A zero or negative handle, such as -1, skips the transfer and falls through to
                // false.
                if (hDrive.ToInt32() > 0)
                {
                    bool result =SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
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
        /// Same as the overload above, but with a caller-chosen vendor and product.
        /// </summary>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr hDrive = SettingThermometer_Factory.FindDevice(deviceVendor, deviceProduct, null);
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
        /// Write counterpart of TM_ReadDeviceData: one transfer of the whole array to addr under
        /// command cmd, then the handle is closed.
        /// </summary>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {

                IntPtr hDrive = SettingThermometer_Factory.FindDevice(SettingThermometer_Factory.vendor, SettingThermometer_Factory.product, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool result = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr hDrive = SettingThermometer_Factory.FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool result = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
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
        /// Takes the text between the first "*CMD," and the first "#" and splits it on commas. For
        /// example "*CMD,X,Y#" gives ["X","Y"], and zero bytes after the "#" are ignored.
        /// </summary>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                var start = cmd.IndexOf("*CMD,");
                var end = cmd.IndexOf("#");

                // A missing marker, or a "#" that comes before "*CMD,", gives null instead of a
                // field list.
                if (start == -1 || end == -1 || start > end)
                {
                    return null;
                }

                var packfiles = cmd.Substring(start, end - start).Substring("*CMD,".Length).Split(',');
                return packfiles;
            }
            catch (Exception)
            {
            }
            return null;
        }


        /// <summary>
        /// Returns false at once while a read is running. Otherwise it returns true and later calls
        /// onDeviceInfo on the UI thread with a Device, or with null on failure.
        /// </summary>
        public bool GetDeviceInfo(Action<Device> onDeviceInfo)
        {
            if (this.IsReading)
            {
                return false;
            }
            this.IsReading = true;

            new Task(() =>
            {
                this.SetCultureLanguage();
                try
                {
                    Device device = new Device();
                    byte[] bufferin = null;
                    bool bIsOK = false;


                    // The first read takes 64 bytes, and field 1 of the reply is stored as
                    // Hardware and used to pick the type.
                    bufferin = new byte[64];
                    bIsOK = this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")), ref bufferin);
                    if (bIsOK)
                    {
                        // HD01 is the default once this read succeeds. Only an exact,
                        // case-insensitive match of the text before the first underscore changes
                        // it, and "TT18E" maps to TT18_2G_S.
                        device.DType = DeviceType.HD01;
                        var packages = this.GetCmdPackage(Encoding.ASCII.GetString(bufferin, 0, bufferin.Length));
                        if (packages != null && packages.Length > 1)
                        {
                            device.Hardware = packages[1];
                            var buff = packages[1].ToUpper().Split('_');
                            if (buff.Length > 0)
                            {
                                if (buff[0] == DeviceType.WF501.ToString().ToUpper())
                                {
                                    device.DType = DeviceType.WF501;
                                }
                                if (buff[0] == DeviceType.WF501B.ToString().ToUpper())
                                {
                                    device.DType = DeviceType.WF501B;
                                }
                                if (buff[0] == DeviceType.WF502.ToString().ToUpper())
                                {
                                    device.DType = DeviceType.WF502;
                                }
                                if (buff[0] == DeviceType.WF502B.ToString().ToUpper())
                                {
                                    device.DType = DeviceType.WF502B;
                                }
                                if (buff[0] == "TT18E".ToUpper())
                                {
                                    device.DType = DeviceType.TT18_2G_S;
                                }
                                if (buff[0] == DeviceType.HD01.ToString().ToUpper())
                                {
                                    device.DType = DeviceType.HD01;
                                }
                            }
                        }
                    }

                    // The ID read runs only when DType isn't Unknown, which after a successful
                    // first read always holds.
                    bIsOK = false;
                    bufferin = new byte[25];
                    if (device.DType != DeviceType.Unknown)
                    {
                        bIsOK = this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000002")), ref bufferin);
                    }
                    // Success needs the ID read to succeed. A reply without two fields still
                    // counts, with ID left at the Device's own value.
                    if (bIsOK)
                    {
                        var packages = this.GetCmdPackage(Encoding.ASCII.GetString(bufferin, 0, bufferin.Length));
                        if (packages != null && packages.Length > 1)
                        {
                            device.ID = packages[1];
                        }

                        // IsReading is cleared before posting, because the read handler's callback
                        // starts GetDeviceConfig, which refuses while the flag is set.
                        this.IsReading = false;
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
                // Reached when either read fails or an exception is thrown. The callback then gets
                // null.
                this.IsReading = false;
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

        /// <summary>
        /// Returns false without reading until a device has been identified.
        /// </summary>
        public bool GetDeviceConfig(Action<DeviceConfig> onGetDeviceConfig)
        {
            if (this._Device == null)
            {
                return false;

            }
            return this.GetDeviceConfig_Thermometer(onGetDeviceConfig);
        }

        public bool SetDeviceConfig(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            if (this._Device == null)
            {
                return false;
            }
            return this.SetDeviceConfig_Thermometer(config, onSetDeviceConfig);
        }


        /// <summary>
        /// Reads the 25-byte ID reply and hands the callback a Clone of the new config, or null
        /// when the read fails or throws.
        /// </summary>
        public bool GetDeviceConfig_Thermometer(Action<DeviceConfig> onGetDeviceConfig)
        {
            if (this.IsReading)
            {
                return false;
            }
            this.IsReading = true;

            new Task(() =>
            {
                this.SetCultureLanguage();
                try
                {
                    DeviceConfig config = new DeviceConfig(this._Device);
                    byte[] bufferin = null;

                    bufferin = new byte[25];
                    if (this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000002")), ref bufferin) == false)
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onGetDeviceConfig != null)
                            {
                                onGetDeviceConfig(null);
                            }
                        }));
                        return;
                    }
                    // A reply with no frame, or with fewer than two fields, throws here. The catch
                    // then logs the error and reports null.
                    config.ID = this.GetCmdPackage(Encoding.ASCII.GetString(bufferin, 0, bufferin.Length))[1];

                    this.IsReading = false;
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
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_Thermometer => " + ex.Message);
                    this.IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onGetDeviceConfig != null)
                        {
                            onGetDeviceConfig(null);
                        }
                    }));
                }
            }).Start();
            return true;
        }

        /// <summary>
        /// Returns false while a save is running. IsSaving stays set through both the write and the
        /// read-back that follows.
        /// </summary>
        public bool SetDeviceConfig_Thermometer(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            if (this.IsSaving)
            {
                return false;
            }
            this.IsSaving = true;
            new Task(() =>
            {
                this.SetCultureLanguage();
                try
                {
                    byte[] bufferout = null;

                    // Outside factory mode nothing is written, and the save only reads the config
                    // back.
                    if (this.IsFactory)
                    {
                        // With the default password and ID "12345678", the frame is
                        // "*000000,002,12345678#", written under command 0xCE at 0x10000000.
                        bufferout = Encoding.ASCII.GetBytes(string.Format("*{0},002,{1}#", this.Password, config.ID));
                        if (this.TM_WriteDeviceData(0xCE, 0x10000000, bufferout) == false)
                        {
                            this.IsSaving = false;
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

                    // The result depends only on whether the read-back produced a config. The ID
                    // it read is not compared with the one written.
                    if (!this.GetDeviceConfig(newconfig =>
                    {
                        bool isSucceed = newconfig != null;

                        this.IsSaving = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (onSetDeviceConfig != null)
                            {
                                onSetDeviceConfig(isSucceed);
                            }
                        }));

                    }))
                    {
                        // GetDeviceConfig refused to start, because no device is set or a read is
                        // running, so the save reports failure.
                        this.IsSaving = false;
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
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " SetDeviceConfig_Thermometer => " + ex.Message);
                    this.IsSaving = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onSetDeviceConfig != null)
                        {
                            onSetDeviceConfig(false);
                        }
                    }));
                }
            }).Start();
            return true;
        }


        /// <summary>
        /// Identifies the device, then reads its config and shows it. Both buttons stay disabled
        /// until one of the failure paths or the config callback turns them back on.
        /// </summary>
        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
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

            bool flag = this.GetDeviceInfo(delegate (Device device)
            {
                if (device == null || device.DType == DeviceType.Unknown)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                    MessageBox.Show(Properties.Resources.l_085, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }

                this._Device = device;
                // Disables Save and clears the ID until the config callback fills it again.
                this.SetControls(device.DType);

                bool flag2 = this.GetDeviceConfig(delegate (DeviceConfig config)
                {
                    this.btnRead.IsEnabled = true;

                    this.btnSave.IsEnabled = true;

                    if (config == null)
                    {
                        MessageBox.Show(Properties.Resources.l_086, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                    else
                    {
                        this.ShowConfig(config);
                    }
                });
                // GetDeviceConfig refused to start, so no callback will come to re-enable the
                // buttons.
                if (!flag2)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                }
            });
            // GetDeviceInfo refused to start, for example because a read was already running.
            if (!flag)
            {
                this.btnRead.IsEnabled = true;
                this.btnSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Each save repeats GetDeviceInfo and stores the result in _Device. A missing or Unknown
        /// device stops before the typed ID is checked.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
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

            bool flag = this.GetDeviceInfo(delegate (Device device)
            {
                if (device == null || device.DType == DeviceType.Unknown)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                    MessageBox.Show(Properties.Resources.l_085, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    return;
                }

                this._Device = device;
                DeviceConfig config = this.GetConfig();
                // GetConfig already showed a message for a bad ID, so the handler only restores
                // the buttons.
                if (config == null)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                    return;
                }

                bool flag2 = this.SetDeviceConfig(config, delegate (bool status)
                {
                    this.btnRead.IsEnabled = true;

                    this.btnSave.IsEnabled = true;
                    if (status)
                    {
                        if (this.ccbAutoAdd.Visibility == Visibility.Visible)
                        {
                            if (this.ccbAutoAdd.IsChecked == true)
                            {
                                string text = this.txtID.Text.Trim();
                                // The first two digits are kept and the rest are incremented:
                                // "19011234" becomes "19" + "011235". If the last six digits are
                                // "999999", the result has nine characters, which GetConfig
                                // rejects on the next save.
                                this.txtID.Text = text.Substring(0, 2) + (Convert.ToInt64(text.Substring(2)) + 1L).ToString().PadLeft(6, '0');
                            }
                        }
                        MessageBox.Show(Properties.Resources.l_087, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        return;
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.l_088, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        return;
                    }
                });
                if (!flag2)
                {
                    this.btnRead.IsEnabled = true;
                    this.btnSave.IsEnabled = true;
                }
            });

            if (!flag)
            {
                this.btnRead.IsEnabled = true;
                this.btnSave.IsEnabled = true;
            }
        }


        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            About about = new About();
            about.ShowDialog();
        }

        /// <summary>
        /// Blank or whitespace-only text leaves the clipboard unchanged.
        /// </summary>
        public static void CopyToClipboard(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            Clipboard.SetText(text);
        }

        private void imgCopyID_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw when the clipboard is busy, and that exception is
                // swallowed here.
                SettingThermometer_Factory.CopyToClipboard(this.txtID.Text.ToString());
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Sends the command box text as raw ASCII bytes under write command 0xCE. Message boxes
        /// are shown from the background task, and only the button is re-enabled through the
        /// dispatcher.
        /// </summary>
        private void btnSendCMD_Click(object sender, RoutedEventArgs e)
        {
            string cmd = this.txtCMD.Text.Trim();
            this.btnSendCMD.IsEnabled = false;

            new Task(() =>
            {
                this.SetCultureLanguage();
                byte[] temp = Encoding.ASCII.GetBytes(cmd);

                // 268435456 equals 0x10000000, the same address the save frame is written to.
                int memaddr = 268435456;

                if (TM_WriteDeviceData(0xCE, memaddr, temp))
                {
                    MessageBox.Show(Properties.Resources.l_090, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnSendCMD.IsEnabled = true;
                }));
            }).Start();
        }


        /// <summary>
        /// The command box must hold hex text, which is turned into a read address like the fixed
        /// addresses above. Invalid hex throws, and the catch shows the failure message.
        /// </summary>
        private void btnReadCMD_Click(object sender, RoutedEventArgs e)
        {
            string cmd = this.txtCMD.Text.Trim();
            this.btnReadCMD.IsEnabled = false;

            new Task(() =>
            {
                this.SetCultureLanguage();
                byte[] bufferin = new byte[64];
                try
                {
                    if (this.TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString(cmd)), ref bufferin))
                    {
                        // The fields are joined back into frame form, so ["A","B"] becomes
                        // "*CMD,A,B#". Anything outside the first frame is dropped.
                        string readcmd = "*CMD,";
                        var packages = this.GetCmdPackage(Encoding.ASCII.GetString(bufferin, 0, bufferin.Length));
                        // A reply without a frame gives null and throws here. The catch shows the
                        // failure message, and the button is still re-enabled below.
                        foreach (var buff in packages)
                        {
                            readcmd += buff.ToString() + ",";
                        }
                        readcmd = readcmd.TrimEnd(',');
                        readcmd += "#";

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            CommandWindow command = new CommandWindow(readcmd);
                            command.ShowDialog();
                        }));
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogFile.Error, ex.Message + ex.StackTrace);
                    MessageBox.Show(Properties.Resources.l_091, Properties.Resources.l_060, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnReadCMD.IsEnabled = true;
                }));
            }).Start();
        }

        /// <summary>
        /// Close raises Window_Closing, so the exit button goes through the same confirmation.
        /// </summary>
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Yes cancels this close, sends the DQ command, and then ends the process with
        /// Environment.Exit(0) whatever the send returned. No cancels the close and keeps the
        /// window open.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show(
               UsbConfig.Properties.Resources.l_092,
               UsbConfig.Properties.Resources.l_060,
               MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                e.Cancel = true;
                DQ(status =>
                {
                    e.Cancel = false;
                    Environment.Exit(0);
                });
            }
            else if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// If the write throws, onDQ gets false, so Window_Closing still exits.
        /// </summary>
        private void DQ(Action<bool> onDQ)
        {
            new Task(() =>
            {
                this.SetCultureLanguage();
                try
                {
                    byte[] bufferout = Encoding.ASCII.GetBytes(string.Format("#DQ"));
                    // Uses 0x30000000 while no device has been identified, and 0x10000000 after
                    // one has.
                    int addr = (int)0x30000000;
                    if (this._Device != null)
                    {
                        addr = (int)0x10000000;
                    }
                    bool flag = false;
                    if (this.TM_WriteDeviceData(0xCE, addr, bufferout))
                    {
                        flag = true;
                    }

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (onDQ != null)
                        {
                            onDQ(flag);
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
            }).Start();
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

        /// <summary>
        /// Each background task calls this first, so the resource strings it reads follow the
        /// configured language. A missing setting falls back to "en-US". An unknown culture name is
        /// logged and leaves the thread's culture unchanged.
        /// </summary>
        protected void SetCultureLanguage()
        {
            try
            {
                string language = System.Configuration.ConfigurationManager.AppSettings["Language"] ?? "en-US";
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(language);
            }
            catch (Exception ex) { LogHelper.WriteLog(LogFile.Error, ex.Message + ex.StackTrace); }
        }
    }
}
