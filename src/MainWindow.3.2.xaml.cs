/*
 * Talks to a USB-attached device by opening a fresh handle for every read or write, and turns the
 * device's ASCII replies into device descriptions and settings. Each reply holds a packet of the
 * form "*CMD,field,field,...#", which GetCmdPackage splits into fields. GetDeviceInfo works out
 * the model from a hardware string and fills in identifiers. GetDeviceConfig and SetDeviceConfig
 * then route on the detected _Device.DType to a per-model reader or writer, and
 * GetDeviceConfig_TT18 is one of those readers. The asynchronous readers share the IsReading flag:
 * each returns false while the flag is set, otherwise sets it, runs a Task, clears it, and posts
 * its result through the window Dispatcher to the UI thread, passing null when a required read
 * fails.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TZONE.USBLibrary;
using UsbConfig.Model;
namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 特殊方法...
        /// <summary>
        /// When the unit radio button is checked, treats the value as Fahrenheit and converts it to
        /// Celsius rounded to one decimal, for example (98.6 - 32) / 1.8 = 37.0. Otherwise it
        /// returns the value unchanged. It reads a WPF control, so it must run on the UI thread.
        /// </summary>
        private double GetTemperature(double temperature)
        {
            // IsChecked is a nullable bool, so comparing with true treats an indeterminate (null)
            // state the same as unchecked.
            if (this.rbtnTemperatureUnit1.IsChecked == true)
            {
                return Convert.ToDouble(Math.Round((temperature - 32) / 1.8, 1));
            }
            return temperature;
        }
        /// <summary>
        /// Inverse of GetTemperature: when the unit radio button is checked, converts Celsius to
        /// Fahrenheit rounded to one decimal, for example 37 * 1.8 + 32 = 98.6. A round trip can
        /// shift by the rounding step: 100 becomes 37.8, and 37.8 becomes 100.04, which rounds to
        /// 100.0.
        /// </summary>
        private double SetTemperature(double temperature)
        {
            if (this.rbtnTemperatureUnit1.IsChecked == true)
            {
                return Convert.ToDouble(Math.Round(temperature * 1.8 + 32, 1));
            }
            return temperature;
        }
        /// <summary>
        /// USB读取
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            // Scans, reads and closes within one call, so every field read by the async loaders
            // below reopens the device. Any exception, an empty scan or the absence of a usable
            // handle yields false, and the caller cannot tell these cases apart.
            try
            {
                SafeFileHandle safeFileHandle = null;
                // Scans with an empty filter string on every call; the scan result is not cached
                // between calls.
                var arr = USBManager.GetInstance().Scanner(""); //扫描
                if (arr == null || arr.Length == 0)
                {
                    return false;
                }
                // Takes the first handle in the scan that is non-null and valid. If several
                // devices are attached, only the first usable one is ever addressed.
                foreach (var sf in arr)
                {
                    if (sf != null && !sf.IsInvalid)
                    {
                        safeFileHandle = sf;
                        break;
                    }
                }
                if (safeFileHandle != null && !safeFileHandle.IsInvalid)
                {
                    // Read fills the caller's buffer through ref. The buffer length chosen by the
                    // caller (50, 64, 100 and so on) sets how many reply bytes are decoded later.
                    // The handle is closed before the result is returned.
                    var res = USBManager.GetInstance().Read(safeFileHandle, cmd, addr, ref bytes);
                    USBManager.GetInstance().Close(safeFileHandle);  //关闭
                    return res;
                }
            }
            catch (Exception)
            {
            }
            // Reached when the scan found no valid handle or when any step threw.
            return false;
        }
        /// <summary>
        /// Follows the same scan, pick, read and close sequence as the overload above, including
        /// the empty scan filter.
        /// </summary>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                SafeFileHandle safeFileHandle = null;
                var arr = USBManager.GetInstance().Scanner(""); //扫描
                if (arr == null || arr.Length == 0)
                {
                    return false;
                }
                foreach (var sf in arr)
                {
                    if (sf != null && !sf.IsInvalid)
                    {
                        safeFileHandle = sf;
                        break;
                    }
                }
                if (safeFileHandle != null && !safeFileHandle.IsInvalid)
                {
                    var res = USBManager.GetInstance().Read(safeFileHandle, cmd, addr, ref bytes);
                    USBManager.GetInstance().Close(safeFileHandle);  //关闭
                    return res;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// USB写入
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            // Write counterpart of TM_ReadDeviceData: it scans, uses the first valid handle,
            // writes the bytes at the given command and address, and closes the handle. It returns
            // false on an empty scan, on no usable handle or on any exception.
            try
            {
                SafeFileHandle safeFileHandle = null;
                var arr = USBManager.GetInstance().Scanner(""); //扫描
                if (arr == null || arr.Length == 0)
                {
                    return false;
                }
                foreach (var sf in arr)
                {
                    if (sf != null && !sf.IsInvalid)
                    {
                        safeFileHandle = sf;
                        break;
                    }
                }
                if (safeFileHandle != null && !safeFileHandle.IsInvalid)
                {
                    var res = USBManager.GetInstance().Write(safeFileHandle, cmd, addr, bytes);
                    USBManager.GetInstance().Close(safeFileHandle);  //关闭
                    return res;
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
                // Unlike the other three transfer methods, this overload passes a non-empty filter
                // string to the scan. Which handles come back therefore depends on how the USB
                // library applies that filter.
                var safeFileHandle = USBManager.GetInstance().Scanner("TZONE"); //扫描
                if (safeFileHandle == null || safeFileHandle.Length == 0)
                {
                    return false;
                }
                SafeFileHandle safeFile = null;
                foreach (var sf in safeFileHandle)
                {
                    if (sf != null && !sf.IsInvalid)
                    {
                        safeFile = sf;
                        break;
                    }
                }
                if (safeFile != null && !safeFile.IsInvalid)
                {
                    var res = USBManager.GetInstance().Write(safeFile, cmd, addr, bytes);
                    USBManager.GetInstance().Close(safeFile);  //关闭
                    return res;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Extracts the comma-separated fields between the first "*CMD," and the first "#".
        /// Anything after the "#", such as zero bytes left in the buffer, is ignored. Returns null
        /// when either marker is missing, when "#" comes before "*CMD,", or on any exception.
        /// </summary>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                int index_Start = cmd.IndexOf("*CMD,");
                int index_End = cmd.IndexOf("#");
                if (index_Start == -1 || index_End == -1 || index_Start > index_End)
                {
                    return null;
                }
                // Worked example: "xx*CMD,A,12#\0\0" gives start 2 and end 11; the substring is
                // "*CMD,A,12", stripping the prefix leaves "A,12", and the result is ["A","12"].
                // Callers treat field 0 as an echo and read values from index 1 onward. An empty
                // packet "*CMD,#" yields [""], with length 1.
                return cmd.Substring(index_Start, index_End - index_Start).Substring("*CMD,".Length).Split(',');
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// 读取设备基本信息
        /// </summary>
        /// <param name="onDeviceInfo"></param>
        /// <returns></returns>
        public bool GetDeviceInfo(Action<Model.Device> onDeviceInfo)
        {
            // IsReading is checked and set here on the calling thread and cleared only inside the
            // task, so a second call made while a read is running returns false without doing
            // anything.
            if (IsReading)
                return false;

            IsReading = true;

            // The task is created cold and started at the end. The method returns true as soon as
            // the work is queued, and the device info arrives later through onDeviceInfo.
            var thread = new Task(() =>
            {
                // Runs on the worker before any parsing, so later culture-sensitive conversions on
                // this thread use whatever culture it sets.
                this.SetCultureLanguage();
                try
                {
                    var ret_device = new Model.Device();
                    byte[] bytes = null;
                    bool res = false;

                    bytes = new byte[64];
                    // First read: the hardware string. Only a successful read sets DType to TT18
                    // as the baseline. If the read fails, DType keeps the value the Device
                    // constructor gives it.
                    res = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")), ref bytes);
                    if (res)
                    {
                        ret_device.DType = DeviceType.TT18;
                        var cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        if (cmd_array != null && cmd_array.Length > 1)
                        {
                            ret_device.Hardware = cmd_array[1];
                            // The hardware field is uppercased and split on "_", so model matching
                            // is case-insensitive and uses only the first segment. The literals
                            // are uppercased too, so both sides are compared in upper case.
                            var strs = cmd_array[1].ToUpper().Split('_');
                            if (strs.Length > 0)
                            {
                                // Each check is an exact match against a distinct string, so at
                                // most one branch fires. A first segment that matches none of them
                                // leaves DType at TT18.
                                if (strs[0] == "WF501".ToUpper())
                                {
                                    ret_device.DType = DeviceType.WF501;
                                }
                                if (strs[0] == "WF501B".ToUpper())
                                {
                                    ret_device.DType = DeviceType.WF501B;
                                }
                                if (strs[0] == "WF502".ToUpper())
                                {
                                    ret_device.DType = DeviceType.WF502;
                                }
                                if (strs[0] == "WF502B".ToUpper())
                                {
                                    ret_device.DType = DeviceType.WF502B;
                                }
                                if (strs[0] == "WF503L".ToUpper())
                                {
                                    ret_device.DType = DeviceType.WF503L;
                                }
                                if (strs[0] == "WF503B".ToUpper())
                                {
                                    ret_device.DType = DeviceType.WF503B;
                                }
                                if (strs[0] == "WF503C".ToUpper())
                                {
                                    ret_device.DType = DeviceType.WF503C;
                                }
                                if (strs[0] == "TT18E".ToUpper())
                                {
                                    ret_device.DType = DeviceType.TT18_2G_S;
                                }
                                if (strs[0] == "TT18-4G-T".ToUpper())
                                {
                                    ret_device.DType = DeviceType.TT18_4G_T;
                                }
                                if (strs[0] == "TT19".ToUpper())
                                {
                                    ret_device.DType = DeviceType.TT19;
                                    // The two TT19-family branches index segment 3 directly. A
                                    // hardware string with fewer than four segments throws here,
                                    // and the outer catch turns that into a null result.
                                    if (strs[3] == "Single".ToUpper())
                                    {
                                        ret_device.DType = DeviceType.TT19SI;
                                    }
                                }
                                if (strs[0] == "TT19C".ToUpper())
                                {
                                    ret_device.DType = DeviceType.TT19EX;
                                    if (strs[3] == "Single".ToUpper())
                                    {
                                        ret_device.DType = DeviceType.TT19SE;
                                    }
                                }
                            }
                            // The last segment is taken as the firmware version only if it starts
                            // with "V". For example, "ABC_DEF_V1.02" sets FirmwareVersion to
                            // "1.02" and leaves DType at TT18. If the last segment does not start
                            // with "V", FirmwareVersion is left unset.
                            var last_str = strs[strs.Length - 1];
                            if (last_str.ToUpper().IndexOf("V") == 0)
                            {
                                ret_device.FirmwareVersion = last_str.Substring(1);
                            }
                        }
                    }
                    // For every type outside the TT18, TT19-family and TT18_4G_T group, a second
                    // hardware part is read and appended as "_" plus its field 1. If this read
                    // fails, Hardware simply stays as it was.
                    if (ret_device.DType != DeviceType.TT18 && ret_device.DType != DeviceType.TT19 && ret_device.DType != DeviceType.TT19SI && ret_device.DType != DeviceType.TT19EX && ret_device.DType != DeviceType.TT19SE && ret_device.DType != DeviceType.TT18_4G_T)
                    {
                        bytes = new byte[64];
                        res = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000910")), ref bytes);
                        if (res)
                        {
                            var cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                            if (cmd_array != null && cmd_array.Length > 1)
                            {
                                ret_device.Hardware += "_" + cmd_array[1];
                            }
                        }
                    }
                    // This read (CCID) and the next one (IMEI) apply only to the TT18, TT18_2G_S,
                    // TT19-family and TT18_4G_T types. Failed reads leave those properties unset.
                    if (ret_device.DType == DeviceType.TT18_2G_S || ret_device.DType == DeviceType.TT18 || ret_device.DType == DeviceType.TT19 || ret_device.DType == DeviceType.TT19SI || ret_device.DType == DeviceType.TT19EX || ret_device.DType == DeviceType.TT19SE || ret_device.DType == DeviceType.TT18_4G_T)
                    {
                        bytes = new byte[64];
                        res = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000031")), ref bytes);
                        if (res)
                        {
                            var cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                            if (cmd_array != null && cmd_array.Length > 1)
                            {
                                ret_device.CCID = cmd_array[1];
                            }
                        }
                    }
                    if (ret_device.DType == DeviceType.TT18_2G_S || ret_device.DType == DeviceType.TT18 || ret_device.DType == DeviceType.TT19 || ret_device.DType == DeviceType.TT19SI || ret_device.DType == DeviceType.TT19EX || ret_device.DType == DeviceType.TT19SE || ret_device.DType == DeviceType.TT18_4G_T)
                    {
                        bytes = new byte[64];
                        res = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000030")), ref bytes);
                        if (res)
                        {
                            var cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                            if (cmd_array != null && cmd_array.Length > 1)
                            {
                                ret_device.IMEI = cmd_array[1];
                            }
                        }
                    }
                    // res is reset so the final decision depends only on the ID read below, not on
                    // any earlier read's outcome.
                    res = false;
                    bytes = new byte[25];
                    // The ID read is skipped when DType is NONE. Its success is the only way to
                    // reach the success callback, so earlier partial data is discarded whenever
                    // this read fails.
                    if (ret_device.DType != DeviceType.NONE)
                    {
                        res = TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000002")), ref bytes);
                    }
                    if (res)
                    {
                        var cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        if (cmd_array != null && cmd_array.Length > 1)
                        {
                            ret_device.ID = cmd_array[1];
                        }
                        // The flag is cleared before the callback is posted, so the callback,
                        // running on the UI thread, can immediately start another read.
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onDeviceInfo?.Invoke(ret_device);
                        }));
                        return;
                    }
                }
                catch (Exception)
                {
                }
                // Shared failure exit for both a failed ID read and any exception in the steps
                // above; the UI callback receives null.
                this.IsReading = false;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    onDeviceInfo?.Invoke(null);
                }));
            });
            thread.Start();

            return true;
        }
        /// <summary>
        /// 读取参数
        /// </summary>
        /// <param name="onGetDeviceConfig"></param>
        /// <returns></returns>
        public bool GetDeviceConfig(Action<DeviceConfig> onGetDeviceConfig)
        {
            // Selects the per-model reader from the type detected by GetDeviceInfo. It returns
            // false when no device has been detected, when the type is NONE, or when the type
            // matches no branch. Otherwise it returns whatever the chosen reader returns, which is
            // false if a read is already running.
            if (_Device == null || _Device.DType == DeviceType.NONE)
                return false;
            if (_Device.DType == DeviceType.TT18)
            {
                return GetDeviceConfig_TT18(onGetDeviceConfig);
            }
            if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B || _Device.DType == DeviceType.WF503L || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C)
            {
                return GetDeviceConfig_WF(onGetDeviceConfig);
            }
            if (_Device.DType == DeviceType.TT18_2G_S)
            {
                return GetDeviceConfig_TT18_2G_S(onGetDeviceConfig);
            }
            if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI || _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
            {
                return GetDeviceConfig_TT19(onGetDeviceConfig);
            }
            if (_Device.DType == DeviceType.TT18_4G_T)
            {
                return GetDeviceConfig_TT18_4G_T(onGetDeviceConfig);
            }
            return false;
        }
        /// <summary>
        /// 写入参数
        /// </summary>
        /// <param name="onSetDeviceConfig"></param>
        /// <returns></returns>
        public bool SetDeviceConfig(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            // Same routing as GetDeviceConfig, but to the per-model writers. config is passed
            // through unchanged, and onSetDeviceConfig receives the writer's success flag later.
            if (_Device == null || _Device.DType == DeviceType.NONE)
                return false;
            if (_Device.DType == DeviceType.TT18)
            {
                return SetDeviceConfig_TT18(config, onSetDeviceConfig);
            }
            if (_Device.DType == DeviceType.WF501 || _Device.DType == DeviceType.WF501B || _Device.DType == DeviceType.WF502 || _Device.DType == DeviceType.WF502B || _Device.DType == DeviceType.WF503L || _Device.DType == DeviceType.WF503B || _Device.DType == DeviceType.WF503C)
            {
                return SetDeviceConfig_WF(config, onSetDeviceConfig);
            }
            if (_Device.DType == DeviceType.TT18_2G_S)
            {
                return SetDeviceConfig_TT18_2G_S(config, onSetDeviceConfig);
            }
            if (_Device.DType == DeviceType.TT19 || _Device.DType == DeviceType.TT19SI || _Device.DType == DeviceType.TT19EX || _Device.DType == DeviceType.TT19SE)
            {
                return SetDeviceConfig_TT19(config, onSetDeviceConfig);
            }
            if (_Device.DType == DeviceType.TT18_4G_T)
            {
                return SetDeviceConfig_TT18_4G_T(config, onSetDeviceConfig);
            }
            return false;
        }
        /// <summary>
        /// 读取TT18网关参数
        /// </summary>
        /// <param name="onGetDeviceConfig"></param>
        /// <returns></returns>
        public bool GetDeviceConfig_TT18(Action<DeviceConfig> onGetDeviceConfig)
        {
            // Shares the IsReading guard with GetDeviceInfo, so device info and configuration
            // cannot be read at the same time. Returns true once the task is queued.
            if (IsReading)
                return false;

            IsReading = true;

            var thread = new Task(() =>
            {
                this.SetCultureLanguage();
                try
                {
                    // Each block below reads one address into a fresh buffer and decodes it as
                    // ASCII. Required reads that fail abort the whole load with a null callback. A
                    // packet whose field count differs from the expected value, or whose values
                    // fail to convert, only leaves those properties at their defaults.
                    var ret_deviceConfig = new DeviceConfig(_Device);
                    byte[] bytes = null;

                    bytes = new byte[50];//网关状态
                    // Failure pattern used by every required read: clear the flag, post null to
                    // the UI thread, and return from the task without running the remaining reads.
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000005")), ref bytes))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));
                        return;
                    }
                    var cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // Field counts are checked exactly, so a reply with extra fields is ignored as
                    // completely as a malformed one.
                    if (cmd_array != null && cmd_array.Length == 2)
                    {
                        try
                        {
                            ret_deviceConfig.WorkingMode = Convert.ToInt32(cmd_array[1]);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    bytes = new byte[50];//设备时间
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000006")), ref bytes))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));
                        return;
                    }
                    cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (cmd_array != null && cmd_array.Length == 7)
                    {
                        try
                        {
                            // Fields 1 to 6 are converted to integers and rebuilt as "y/M/d
                            // H:m:s", which strips leading zeros. The string is then parsed with
                            // the worker thread's current culture and stored as a UTC timestamp.
                            // For example, fields 2024,01,05,08,30,00 become "2024/1/5 8:30:0".
                            ret_deviceConfig.DeviceDateTime = DateTimeUtil.GetUTCTimestamp(Convert.ToDateTime(Convert.ToInt32(cmd_array[1]).ToString() + "/" + Convert.ToInt32(cmd_array[2]).ToString() + "/" + Convert.ToInt32(cmd_array[3]).ToString() + " " + Convert.ToInt32(cmd_array[4]).ToString() + ":" + Convert.ToInt32(cmd_array[5]).ToString() + ":" + Convert.ToInt32(cmd_array[6]).ToString()));
                        }
                        catch (Exception)
                        {
                        }
                    }
                    bytes = new byte[50];//系统设置
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000008")), ref bytes))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));
                        return;
                    }
                    cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (cmd_array != null && cmd_array.Length == 8)
                    {
                        try
                        {
                            // Only the exact text "1" counts as enabled; any other value,
                            // including " 1" with a space, gives false.
                            ret_deviceConfig.IsOpenACK = cmd_array[2] == "1" ? true : false;
                            ret_deviceConfig.IsOpenButtonShutdown = cmd_array[3] == "1" ? true : false;
                            // Extend keeps fields 1 to 7 concatenated with no separator, so a
                            // packet "*CMD,1,0,1,0,0,0,0#" yields "1010000".
                            ret_deviceConfig.Extend = cmd_array[1] + cmd_array[2] + cmd_array[3] + cmd_array[4] + cmd_array[5] + cmd_array[6] + cmd_array[7];
                        }
                        catch (Exception)
                        {
                        }
                    }
                    bytes = new byte[64];//APN设置
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000012")), ref bytes))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));
                        return;
                    }
                    cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (cmd_array != null && cmd_array.Length == 4)
                    {
                        try
                        {
                            // If APNType converts but APNAuthType does not, the exception stops
                            // the block after APNType is set, so the properties can be partly
                            // filled.
                            ret_deviceConfig.APNType = Convert.ToInt32(cmd_array[1]);
                            ret_deviceConfig.APNAuthType = Convert.ToInt32(cmd_array[2]);
                            ret_deviceConfig.APN = cmd_array[3];
                        }
                        catch (Exception)
                        {
                        }
                    }
                    bytes = new byte[100];//APN设置 - 账号密码
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000013")), ref bytes))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));
                        return;
                    }
                    cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (cmd_array != null && cmd_array.Length == 3)
                    {
                        try
                        {
                            // The account name and password come back as plain fields. A value
                            // that contains a comma would be split by GetCmdPackage and fail the
                            // exact length check.
                            ret_deviceConfig.APNName = cmd_array[1];
                            ret_deviceConfig.APNPassword = cmd_array[2];
                        }
                        catch (Exception)
                        {
                        }
                    }
                    bytes = new byte[50];//10.域名解析
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000014")), ref bytes))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));
                        return;
                    }
                    cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (cmd_array != null && cmd_array.Length == 4)
                    {
                        try
                        {
                            // DNS enable follows the same rule as the other flags: only "1" counts
                            // as enabled.
                            ret_deviceConfig.IsEnableDns = cmd_array[1] == "1" ? true : false;
                            ret_deviceConfig.DNS1 = cmd_array[2];
                            ret_deviceConfig.DNS2 = cmd_array[3];
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // These are reset before the optional server read, so a failed or mismatched
                    // reply leaves empty strings and port 0 rather than constructor defaults.
                    ret_deviceConfig.IP = "";
                    ret_deviceConfig.Port = 0;
                    ret_deviceConfig.MqttUserName = "";
                    ret_deviceConfig.MqttPassword = "";
                    ret_deviceConfig.MqttPublishTopic = "";
                    ret_deviceConfig.MqttSubscribeTopic = "";
                    bytes = new byte[100];//远程服务设置
                    // The remote server read and the topic read below are optional: when they
                    // fail, the load continues instead of aborting.
                    if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000015")), ref bytes))
                    {
                        cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        if (cmd_array != null)
                        {
                            try
                            {
                                // The reply layout is chosen from the hardware string, and "HTTP"
                                // is tested before "MQTT", so a hardware string containing both is
                                // parsed as HTTP. In every layout, field 2 is the address and
                                // field 3 the port; MQTT adds a user name and password in fields 4
                                // and 5.
                                if (ret_deviceConfig.Hardware.ToUpper().Contains("HTTP"))
                                {
                                    if (cmd_array.Length >= 4)
                                    {
                                        ret_deviceConfig.HttpUrl = cmd_array[2];
                                        ret_deviceConfig.Port = Convert.ToInt32(cmd_array[3]);
                                    }
                                }
                                else if (ret_deviceConfig.Hardware.ToUpper().Contains("MQTT"))
                                {
                                    if (cmd_array.Length >= 6)
                                    {
                                        ret_deviceConfig.IP = cmd_array[2];
                                        ret_deviceConfig.Port = Convert.ToInt32(cmd_array[3]);
                                        ret_deviceConfig.MqttUserName = cmd_array[4];
                                        ret_deviceConfig.MqttPassword = cmd_array[5];
                                    }
                                }
                                else
                                {
                                    if (cmd_array.Length >= 4)
                                    {
                                        ret_deviceConfig.IP = cmd_array[2];
                                        ret_deviceConfig.Port = Convert.ToInt32(cmd_array[3]);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // Topics are read only for hardware whose string contains "MQTT". Field 1 is
                    // the publish topic and field 2 the subscribe topic.
                    if (ret_deviceConfig.Hardware.ToUpper().Contains("MQTT"))
                    {
                        bytes = new byte[100];//MQTT的发布主题和订阅主题
                        if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000016")), ref bytes))
                        {
                            cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                            if (cmd_array != null && cmd_array.Length >= 3)
                            {
                                try
                                {
                                    ret_deviceConfig.MqttPublishTopic = cmd_array[1];
                                    ret_deviceConfig.MqttSubscribeTopic = cmd_array[2];
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                    bytes = new byte[50];//采集周期
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000018")), ref bytes))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));
                        return;
                    }
                    cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // The interval is taken as an integer from field 1; a non-numeric value leaves
                    // Interval at its default.
                    if (cmd_array != null && cmd_array.Length == 2)
                    {
                        try
                        {
                            ret_deviceConfig.Interval = Convert.ToInt32(cmd_array[1]);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    bytes = new byte[50];//协议类型
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000019")), ref bytes))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));
                        return;
                    }
                    cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (cmd_array != null && cmd_array.Length == 2)
                    {
                        try
                        {
                            ret_deviceConfig.ProtocolType = Convert.ToInt32(cmd_array[1]);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    bytes = new byte[50];//温度湿度校准
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000050")), ref bytes))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));
                        return;
                    }
                    cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (cmd_array != null && cmd_array.Length == 4)
                    {
                        try
                        {
                            // Field 1 is trimmed before being compared with "1". Fields 2 and 3
                            // are also trimmed, and both must be non-empty or Substring throws
                            // into the catch below.
                            ret_deviceConfig.IsOpenCalibration = cmd_array[1].Trim() == "1" ? true : false;
                            var temperature = cmd_array[2].Trim();
                            if (temperature.Substring(0, 1) == "-")
                            {
                                // Each calibration value drops its first and last characters
                                // before conversion. When the first character is "-", the number
                                // is negated: a field made of "-", then "2.5", then one trailing
                                // character gives -2.5. Any other first character gives a positive
                                // value.
                                ret_deviceConfig.TemperatureCalibration = temperature.Substring(1, temperature.Length - 2).ToDouble() * -1;

                            }
                            else
                            {
                                ret_deviceConfig.TemperatureCalibration = temperature.Substring(1, temperature.Length - 2).ToDouble();
                            }
                            var humidity = cmd_array[3].Trim();
                            if (humidity.Substring(0, 1) == "-")
                            {
                                ret_deviceConfig.HumidityCalibration = humidity.Substring(1, humidity.Length - 2).ToDouble() * -1;
                            }
                            else
                            {
                                ret_deviceConfig.HumidityCalibration = humidity.Substring(1, humidity.Length - 2).ToDouble();
                            }
                        }
                        catch (Exception)
                        {
                            // Parse failures here are logged with the raw decoded buffer, unlike
                            // most other fields, which fail silently.
                            LogHelper.WriteLog(LogFile.Error, "ERROR 050 =>" + System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }
                    bytes = new byte[50];//航班校准
                    if (!TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000060")), ref bytes))
                    {
                        this.IsReading = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onGetDeviceConfig?.Invoke(null);
                        }));
                        return;
                    }
                    cmd_array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (cmd_array != null && cmd_array.Length == 4)
                    {
                        try
                        {
                            // Flight settings: an enable flag followed by two integer values. A
                            // conversion failure is logged with the raw buffer.
                            ret_deviceConfig.IsEnableFlight = cmd_array[1] == "1" ? true : false;
                            ret_deviceConfig.InFlight = Convert.ToInt32(cmd_array[2]);
                            ret_deviceConfig.OutFlight = Convert.ToInt32(cmd_array[3]);
                        }
                        catch (Exception)
                        {
                            LogHelper.WriteLog(LogFile.Error, "ERROR 060 =>" + System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                        }
                    }

                    // Success path: reached only when every required read succeeded. Properties
                    // whose replies did not parse keep their earlier values. The callback receives
                    // the result of Clone, cast to DeviceConfig.
                    this.IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onGetDeviceConfig?.Invoke((DeviceConfig)ret_deviceConfig.Clone());
                    }));
                    return;
                }
                catch (Exception ex)
                {
                    // Any unexpected exception is logged with the class name and message, and the
                    // caller then gets the same null result as a failed required read.
                    LogHelper.WriteLog(LogFile.Error, this.GetType().ToString() + " GetDeviceConfig_TT18 => " + ex.Message);
                    this.IsReading = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        onGetDeviceConfig?.Invoke(null);
                    }));
                }
            });
            thread.Start();

            return true;
        }
        #endregion
    }
}
