/*
 * Reads and writes a USB data logger's memory and identifies which model is attached, for a WPF
 * window. Every read and write opens the device through the USBLibrary scanner first and, if that
 * fails, through FindDevice with vendor and product IDs, then closes the handle after each
 * transfer. GetDeviceInfo sends a series of 0xEC reads on a background task, parses each reply's
 * "*CMD,...#" frame with GetCmdPackage, and passes the built Device back on the UI thread.
 * GetDeviceConfig and SetDeviceConfig then pick a per-model handler from the _Device field. Only
 * one GetDeviceInfo can run at a time, guarded by the shared IsReading flag.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using UsbConfig.Model;
using System.Windows.Interop;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using USBLibrary = TZONE.USBLibrary;

namespace UsbConfig
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow
    {
        #region 设备操作

        #region 设备数据操作
        /// <summary>
        /// Converts a value from the device scale to the display scale. When rbtnTemperatureUnit1
        /// is checked it applies (t - 32) / 1.8 rounded to one decimal, e.g. 98.6 gives 66.6 / 1.8
        /// = 37.0; otherwise the value is returned unchanged.
        /// </summary>
        private double GetTemperature(double temperature)
        {
            if (rbtnTemperatureUnit1.IsChecked == true)
            {
                return Convert.ToDouble(Math.Round((temperature - 32) / 1.8, 1));
            }
            return temperature;
        }

        /// <summary>
        /// Inverse of GetTemperature. When rbtnTemperatureUnit1 is checked it applies t * 1.8 + 32
        /// rounded to one decimal, e.g. 37 gives 66.6 + 32 = 98.6; otherwise the value passes
        /// through. Because both directions round to one decimal, a round trip can differ from the
        /// input by up to 0.1.
        /// </summary>
        private double SetTemperature(double temperature)
        {
            if (rbtnTemperatureUnit1.IsChecked == true)
            {
                return Convert.ToDouble(Math.Round(temperature * 1.8 + 32, 1));
            }
            return temperature;
        }

        /// <summary>
        /// 读取设备数据
        /// </summary>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            // Tries the library scanner path first and uses the FindDevice path only when that
            // returns false. Either path reports failure as false rather than throwing, so callers
            // only ever see a bool.
            bool flag = TM_ReadDeviceData_1(cmd, addr, ref bytes);
            if (!flag)
            {
                flag = TM_ReadDeviceData_2(cmd, addr, ref bytes);
            }
            return flag;
        }
        /// <summary>
        /// Closes every valid handle that a scan returned, the one used for the transfer and the others.
        /// </summary>
        private static void CloseHandles(SafeFileHandle[] handles)
        {
            foreach (var item in handles)
            {
                if (item != null && !item.IsInvalid)
                    USBLibrary.USBManager.GetInstance().Close(item);
            }
        }

        /// <summary>
        /// 读取设备数据方法1
        /// </summary>
        public bool TM_ReadDeviceData_1(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                // Method 1 opens the device through the USBLibrary singleton. It returns false
                // when no handle is found, when none is valid, or when any step throws.
                Microsoft.Win32.SafeHandles.SafeFileHandle inst_Usb = null;
                SafeFileHandle[] hUsbs = USBLibrary.USBManager.GetInstance().Scanner("");
                if (hUsbs == null || hUsbs.Length == 0)
                {
                    return false;
                }
                // Only the first non-null, valid handle in scan order is used. With several
                // loggers attached, the others are not read.
                foreach (var item in hUsbs)
                {
                    if (item != null && !item.IsInvalid)
                    {
                        inst_Usb = item;
                        break;
                    }
                }
                if (inst_Usb != null && !inst_Usb.IsInvalid)
                {
					// The handle is closed right after the read, so every call opens and closes
					// the device again. Read fills the caller's array through ref.
					try
					{
						bool flag = USBLibrary.USBManager.GetInstance().Read(inst_Usb, cmd, addr, ref bytes);
						return flag;
					}
					finally
					{
						CloseHandles(hUsbs);
					}
                }
            }
            catch (Exception)
            {

            }
            // Reached when every scanned handle is null or invalid, or when an exception was
            // swallowed above.
            return false;
        }
        /// <summary>
        /// 读取设备数据方法2
        /// </summary>
        public bool TM_ReadDeviceData_2(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                // Method 2 tries each ID in the shared vendor list with the shared product ID and
                // stops at the first lookup that returns a handle above zero. Zero is treated as
                // "not found".
                IntPtr inst_Usb = IntPtr.Zero;
                foreach (string str in vendor)
                {
                    inst_Usb = FindDevice(str, product, null);
                    if (inst_Usb.ToInt32() > 0)
                    {
                        break;
                    }
                }
				if (inst_Usb.ToInt32() > 0)
				{
					// The transfer length is always bytes.Length, so the size of the caller's
					// buffer sets how many bytes are requested. GetDeviceInfo relies on this with
					// its 64- and 25-byte buffers.
					bool flag = SendHReadData(inst_Usb, cmd, bytes, bytes.Length, addr);
                    CloseHandle(inst_Usb);
                    return flag;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// 读取设备数据
        /// </summary>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            // Same fallback order as the parameterless overload, except that method 2 searches for
            // the given vendor and product instead of the shared lists.
            bool flag = TM_ReadDeviceData_1(deviceVendor, deviceProduct, cmd, addr, ref bytes);
            if (!flag)
            {
                flag = TM_ReadDeviceData_2(deviceVendor, deviceProduct, cmd, addr, ref bytes);
            }
            return flag;
        }
        /// <summary>
        /// 读取设备数据方法1
        /// </summary>
        public bool TM_ReadDeviceData_1(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                Microsoft.Win32.SafeHandles.SafeFileHandle inst_Usb = null;
                // The scan and the choice of handle here are the same as in the parameterless
                // method 1. The vendor and product arguments only affect method 2.
                SafeFileHandle[] hUsbs = USBLibrary.USBManager.GetInstance().Scanner("");
                if (hUsbs == null || hUsbs.Length == 0)
                {
                    return false;
                }
                foreach (var item in hUsbs)
                {
                    if (item != null && !item.IsInvalid)
                    {
                        inst_Usb = item;
                        break;
                    }
                }
                if (inst_Usb != null && !inst_Usb.IsInvalid)
                {
                    try
                    {
                        bool flag = USBLibrary.USBManager.GetInstance().Read(inst_Usb, cmd, addr, ref bytes);
                        return flag;
                    }
                    finally
                    {
                        CloseHandles(hUsbs);
                    }
                }
            }
            catch (Exception)
            {

            }
            return false;
        }
        /// <summary>
        /// 读取设备数据方法2
        /// </summary>
        public bool TM_ReadDeviceData_2(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                // Looks up one vendor/product pair with no third argument. As in the other
                // overload, a handle of zero or less is treated as not found, and the method
                // returns false.
                IntPtr inst_Usb = FindDevice(deviceVendor, deviceProduct, null);
                if (inst_Usb.ToInt32() > 0)
                {
                    bool flag = SendHReadData(inst_Usb, cmd, bytes, bytes.Length, addr);
                    CloseHandle(inst_Usb);
                    return flag;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// 写入数据到设备
        /// </summary>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            // Write counterpart of TM_ReadDeviceData. The FindDevice path runs only when the
            // scanner path returns false, so a device that rejects the write on both paths is
            // written to twice.
            bool flag = TM_WriteDeviceData_1(cmd, addr, bytes);
            if (!flag)
            {
                flag = TM_WriteDeviceData_2(cmd, addr, bytes);
            }
            return flag;
        }
        /// <summary>
        /// 写入数据到设备方法1
        /// </summary>
        public bool TM_WriteDeviceData_1(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                Microsoft.Win32.SafeHandles.SafeFileHandle inst_Usb = null;
                // Opens the device, writes through the library, and closes it, exactly as the read
                // in method 1 does. The write is sent only to the first valid handle.
                SafeFileHandle[] hUsbs = USBLibrary.USBManager.GetInstance().Scanner("");
                if (hUsbs == null || hUsbs.Length == 0)
                {
                    return false;
                }
                foreach (var item in hUsbs)
                {
                    if (item != null && !item.IsInvalid)
                    {
                        inst_Usb = item;
                        break;
                    }
                }
                if (inst_Usb != null && !inst_Usb.IsInvalid)
                {
                    // The result of Write is returned as it stands. Close runs before the return,
                    // so the next transfer must scan again.
                    try
                    {
                        bool flag = USBLibrary.USBManager.GetInstance().Write(inst_Usb, cmd, addr, bytes);
                        return flag;
                    }
                    finally
                    {
                        CloseHandles(hUsbs);
                    }
                }
            }
            catch (Exception)
            {

            }
            return false;
        }
        /// <summary>
        /// 写入数据到设备方法2
        /// </summary>
        public bool TM_WriteDeviceData_2(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr inst_Usb = IntPtr.Zero;
                // Searches the shared vendor list in order, the same way as read method 2, and
                // stops at the first handle above zero.
                foreach (string str in vendor)
                {
                    inst_Usb = FindDevice(str, product, null);
                    if (inst_Usb.ToInt32() > 0)
                    {
                        break;
                    }
                }
				if (inst_Usb.ToInt32() > 0)
				{
					// Sends the whole array. The length argument is bytes.Length, and addr sets
					// where the write starts.
					bool flag = SendHWriteData(inst_Usb, cmd, bytes, bytes.Length, addr);
                    CloseHandle(inst_Usb);
                    return flag;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// 写入数据到设备
        /// </summary>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            // Write fallback for an explicit vendor/product pair: the scanner path first, then
            // FindDevice with these IDs.
            bool flag = TM_WriteDeviceData_1(deviceVendor, deviceProduct, cmd, addr, bytes);
            if (!flag)
            {
                flag = TM_WriteDeviceData_2(deviceVendor, deviceProduct, cmd, addr, bytes);
            }
            return flag;
        }
        /// <summary>
        /// 写入数据到设备方法1
        /// </summary>
        public bool TM_WriteDeviceData_1(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                Microsoft.Win32.SafeHandles.SafeFileHandle inst_Usb = null;
                // Unlike the other scanner paths, this one passes a non-empty filter string to
                // Scanner, so it may return fewer handles than the empty-filter scans.
                SafeFileHandle[] hUsbs = USBLibrary.USBManager.GetInstance().Scanner("TZONE");
                if (hUsbs == null || hUsbs.Length == 0)
                {
                    return false;
                }
                foreach (var item in hUsbs)
                {
                    if (item != null && !item.IsInvalid)
                    {
                        inst_Usb = item;
                        break;
                    }
                }
                if (inst_Usb != null && !inst_Usb.IsInvalid)
                {
                    try
                    {
                        bool flag = USBLibrary.USBManager.GetInstance().Write(inst_Usb, cmd, addr, bytes);
                        return flag;
                    }
                    finally
                    {
                        CloseHandles(hUsbs);
                    }
                }
            }
            catch (Exception)
            {

            }
            return false;
        }
        /// <summary>
        /// 写入数据到设备方法2
        /// </summary>
        public bool TM_WriteDeviceData_2(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                // The handle comes from FindDevice with the given IDs and is closed right after
                // the write. Failures, including exceptions, return false.
                IntPtr inst_Usb = FindDevice(deviceVendor, deviceProduct, null);
                if (inst_Usb.ToInt32() > 0)
                {
                    bool flag = SendHWriteData(inst_Usb, cmd, bytes, bytes.Length, addr);
                    CloseHandle(inst_Usb);
                    return flag;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }
        #endregion

        #region 分析指令返回数据
        /// <summary>
        /// 分析命令
        /// </summary>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                // Pulls the comma-separated fields out of a reply frame that starts with "*CMD,"
                // and ends at the first '#'. It returns null when either marker is missing or the
                // first '#' comes before the start marker.
                int startIndex = cmd.IndexOf("*CMD,");
                int lastIndex = cmd.IndexOf("#");
                if (startIndex == -1 || lastIndex == -1 || startIndex > lastIndex)
                    return null;
                // Example: "*CMD,A1,TT19_X_Y_V2.0#" followed by zero padding is cut to
                // "*CMD,A1,TT19_X_Y_V2.0", so bytes after '#' are ignored.
                string data = cmd.Substring(startIndex, lastIndex - startIndex);

                // Removing the prefix leaves "A1,TT19_X_Y_V2.0". Splitting it gives ["A1",
                // "TT19_X_Y_V2.0"], so callers read the payload from index 1.
                data = data.Substring("*CMD,".Length);

                string[] strs = data.Split(',');
                return strs;
            }
            catch (Exception)
            {

            }
            return null;
        }
        #endregion

        #endregion

        #region 获取设备信息
        /// <summary>
        /// 获取设备信息
        /// </summary>
        public bool GetDeviceInfo(Action<Device> onDeviceInfo)
        {
            // Refuses a second start while a read is running and returns false at once. The flag
            // is cleared on every exit path of the task below.
            if (IsReading)
                return false;

            IsReading = true;

            // The reads run on a worker task. The result is always sent back through
            // Dispatcher.BeginInvoke, so onDeviceInfo runs on the UI thread with either a Device
            // or null.
            new Task(() =>
            {
                // Called first on the worker thread, before any device read.
                SetCultureLanguage();
                try
                {
                    Device device = new Device();
                    byte[] readBytes = null;
                    bool flag = false;
                    readBytes = new byte[64];
                    // First read: 64 bytes with command 0xEC at an address that BytesUtil builds
                    // from a hex string. Its reply holds the hardware string that decides the
                    // model.
                    flag = TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")), ref readBytes);

                    if (flag)
                    {
                        // Any successful reply starts as TT18 and is replaced only if the model
                        // prefix matches one of the names below. An unrecognised prefix therefore
                        // stays TT18.
                        device.DType = DeviceType.TT18;
                        string[] vs = GetCmdPackage(Encoding.ASCII.GetString(readBytes, 0, readBytes.Length));
                        if (vs != null && vs.Length > 1)
                        {
                            device.Hardware = vs[1];
                            // The hardware string is upper-cased and split on '_'. Hardware keeps
                            // the original case, while the prefix match and the firmware field use
                            // the upper-cased parts.
                            string[] subvs = vs[1].ToUpper().Split('_');
                            if (subvs.Length > 0)
                            {
                                if (subvs[0] == "WF501".ToUpper())
                                    device.DType = DeviceType.WF501;
                                if (subvs[0] == "WF501B".ToUpper())
                                    device.DType = DeviceType.WF501B;
                                if (subvs[0] == "WF502".ToUpper())
                                    device.DType = DeviceType.WF502;
                                if (subvs[0] == "WF502B".ToUpper())
                                    device.DType = DeviceType.WF502B;
                                if (subvs[0] == "WF503L".ToUpper())
                                    device.DType = DeviceType.WF503L;
                                if (subvs[0] == "WF503B".ToUpper())
                                    device.DType = DeviceType.WF503B;
                                if (subvs[0] == "WF503C".ToUpper())
                                    device.DType = DeviceType.WF503C;
                                if (subvs[0] == "TT18E".ToUpper())
                                    device.DType = DeviceType.TT18_2G_S;
                                if (subvs[0] == "TT18-4G-T".ToUpper())
                                    device.DType = DeviceType.TT18_4G_T;
                                if (subvs[0] == "TT19".ToUpper())
                                {
                                    device.DType = DeviceType.TT19;
                                    // A TT19 or TT19C string needs at least four parts. When the
                                    // fourth is "SINGLE" it picks the single variant, e.g.
                                    // "TT19_A_B_SINGLE_V2.0" becomes TT19SI. With fewer parts the
                                    // index throws, and the whole read reports null.
                                    if (subvs[3] == "Single".ToUpper())
                                    {
                                        device.DType = DeviceType.TT19SI;
                                    }
                                }
                                if (subvs[0] == "TT19C".ToUpper())
                                {
                                    device.DType = DeviceType.TT19EX;
                                    if (subvs[3] == "Single".ToUpper())
                                    {
                                        device.DType = DeviceType.TT19SE;
                                    }
                                }
                                if (subvs[0] == "TT20SI".ToUpper())
                                    device.DType = DeviceType.TT20SI;
                                if (subvs[0] == "TT20SE".ToUpper())
                                    device.DType = DeviceType.TT20SE;
                            }
                            // The last part, if it starts with 'V', is taken as the firmware
                            // version without the 'V', e.g. "V2.0" gives "2.0". Otherwise
                            // FirmwareVersion is left unset.
                            string sv = subvs[subvs.Length - 1];
                            if (sv.ToUpper().IndexOf("V") == 0)
                                device.FirmwareVersion = sv.Substring(1);
                        }
                    }

                    // Models outside the TT18/TT19/TT20 families do a second 64-byte read. Its
                    // payload is appended to Hardware after an underscore.
                    if (device.DType != DeviceType.TT18
                        && device.DType != DeviceType.TT19
                        && device.DType != DeviceType.TT19SI
                        && device.DType != DeviceType.TT19EX
                        && device.DType != DeviceType.TT19SE
                        && device.DType != DeviceType.TT18_4G_T
                        && device.DType != DeviceType.TT20
                        && device.DType != DeviceType.TT20SI
                        && device.DType != DeviceType.TT20SE
                        )
                    {
                        readBytes = new byte[64];
                        flag = TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000910")), ref readBytes);
                        if (flag)
                        {
                            string[] vs = GetCmdPackage(Encoding.ASCII.GetString(readBytes, 0, readBytes.Length));
                            if (vs != null && vs.Length > 1)
                            {
                                device.Hardware += "_" + vs[1];
                            }
                        }
                    }

                    // Only the TT18, TT19 and TT20 families read two more fields: CCID from one
                    // address, then IMEI from the next. Each field is left unset if its read fails
                    // or the frame is malformed.
                    if (device.DType == DeviceType.TT18_2G_S
                        || device.DType == DeviceType.TT18
                        || device.DType == DeviceType.TT19
                        || device.DType == DeviceType.TT19SI
                        || device.DType == DeviceType.TT19EX
                        || device.DType == DeviceType.TT19SE
                        || device.DType == DeviceType.TT18_4G_T
                        || device.DType == DeviceType.TT20
                        || device.DType == DeviceType.TT20SI
                        || device.DType == DeviceType.TT20SE
                        )
                    {
                        readBytes = new byte[64];
                        flag = TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000031")), ref readBytes);
                        if (flag)
                        {
                            string[] vs = GetCmdPackage(Encoding.ASCII.GetString(readBytes, 0, readBytes.Length));
                            if (vs != null && vs.Length > 1)
                            {
                                device.CCID = vs[1];
                            }
                        }

                        readBytes = new byte[64];
                        flag = TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000030")), ref readBytes);
                        if (flag)
                        {
                            string[] vs = GetCmdPackage(Encoding.ASCII.GetString(readBytes, 0, readBytes.Length));
                            if (vs != null && vs.Length > 1)
                            {
                                device.IMEI = vs[1];
                            }
                        }
                    }

                    // The ID read is what marks success. It uses a 25-byte buffer and is skipped
                    // when DType is Unknown. If it is skipped or fails, the callback receives null
                    // even when the fields above were filled.
                    flag = false;
                    readBytes = new byte[25];
                    if(device.DType != DeviceType.Unknown)
                        flag = TM_ReadDeviceData((byte)0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000002")), ref readBytes);
                    if (flag)
                    {
                        string[] vs = GetCmdPackage(Encoding.ASCII.GetString(readBytes, 0, readBytes.Length));
                        if (vs != null && vs.Length > 1)
                        {
                            device.ID = (vs[1]);
                        }

                        // On success the device is returned even when the ID frame could not be
                        // parsed, in which case ID stays unset. IsReading is cleared before the
                        // callback is queued, so a new read can start from inside it.
                        IsReading = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            onDeviceInfo?.Invoke(device);
                        }));
                        return;
                    }
                }
                catch (Exception)
                {

                }
                // Shared failure path for a missing or failed ID read and for any exception thrown
                // above.
                IsReading = false;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    onDeviceInfo?.Invoke(null);
                }));
            }).Start();
            // True only means the background read was started. The device or null arrives later
            // through onDeviceInfo.
            return true;
        }
        #endregion

        #region 获取设备配置
        /// <summary>
        /// Sends the configuration read to the handler for the model found in _Device. It returns
        /// false without calling back when no device is set, when the type is Unknown, or when the
        /// type is not handled; otherwise it returns whatever the chosen handler returns.
        /// </summary>
        public bool GetDeviceConfig(Action<DeviceConfig> onGetDeviceConfig)
        {
            if (_Device == null)
                return false;


            // Unknown is rejected before the model checks, so none of the handlers is called with an
            // unknown device.
            if (_Device.DType == DeviceType.Unknown)
            {
                return false;
            }
            if (_Device.DType == DeviceType.TT18)
            {
                return GetDeviceConfig_TT18(onGetDeviceConfig);
            }
            else if (
                _Device.DType == DeviceType.WF501
                || _Device.DType == DeviceType.WF501B
                || _Device.DType == DeviceType.WF502
                || _Device.DType == DeviceType.WF502B
                || _Device.DType == DeviceType.WF503L
                || _Device.DType == DeviceType.WF503B
                || _Device.DType == DeviceType.WF503C
                )
            {
                return GetDeviceConfig_WF(onGetDeviceConfig);
            }
            else if (_Device.DType == DeviceType.TT18_2G_S)
            {
                return GetDeviceConfig_TT18_2G_S(onGetDeviceConfig);
            }
            else if (
                _Device.DType == DeviceType.TT19
                || _Device.DType == DeviceType.TT19SI
                || _Device.DType == DeviceType.TT19EX
                || _Device.DType == DeviceType.TT19SE
                )
            {
                return GetDeviceConfig_TT19(onGetDeviceConfig);
            }
            else if (_Device.DType == DeviceType.TT18_4G_T)
            {
                return GetDeviceConfig_TT18_4G_T(onGetDeviceConfig);
            }
            else if (
                _Device.DType == DeviceType.TT20
                || _Device.DType == DeviceType.TT20SI
                || _Device.DType == DeviceType.TT20SE
                )
            {
                return GetDeviceConfig_TT20(onGetDeviceConfig);
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region 设置设备配置
        /// <summary>
        /// Write counterpart of GetDeviceConfig. It uses the same model groups, passes config and
        /// the callback to that model's handler, and returns false for a null device, type Unknown, or
        /// any other type.
        /// </summary>
        public bool SetDeviceConfig(DeviceConfig config, Action<bool> onSetDeviceConfig)
        {
            if (_Device == null)
                return false;

            if (_Device.DType == DeviceType.Unknown)
            {
                return false;
            }
            if (_Device.DType == DeviceType.TT18)
            {
                return SetDeviceConfig_TT18(config, onSetDeviceConfig);
            }
            else if (
                _Device.DType == DeviceType.WF501
                || _Device.DType == DeviceType.WF501B
                || _Device.DType == DeviceType.WF502
                || _Device.DType == DeviceType.WF502B
                || _Device.DType == DeviceType.WF503L
                || _Device.DType == DeviceType.WF503B
                || _Device.DType == DeviceType.WF503C
                )
            {
                return SetDeviceConfig_WF(config, onSetDeviceConfig);
            }
            else if (_Device.DType == DeviceType.TT18_2G_S)
            {
                return SetDeviceConfig_TT18_2G_S(config, onSetDeviceConfig);
            }
            else if (
                _Device.DType == DeviceType.TT19
                || _Device.DType == DeviceType.TT19SI
                || _Device.DType == DeviceType.TT19EX
                || _Device.DType == DeviceType.TT19SE
                )
            {
                return SetDeviceConfig_TT19(config, onSetDeviceConfig);
            }
            else if (_Device.DType == DeviceType.TT18_4G_T)
            {
                return SetDeviceConfig_TT18_4G_T(config, onSetDeviceConfig);
            }
            else if (
                _Device.DType == DeviceType.TT20
                || _Device.DType == DeviceType.TT20SI
                || _Device.DType == DeviceType.TT20SE
                )
            {
                return SetDeviceConfig_TT20(config, onSetDeviceConfig);
            }
            else
            {
                return false;
            }
        }
        #endregion
    }
}
