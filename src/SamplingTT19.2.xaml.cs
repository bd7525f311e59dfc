/*
 * Runs a sixteen-step production check of a TT19 data logger over USB from a WPF window, and
 * appends each device's result to a CSV file. A USB insertion event or the check button calls Test
 * on the UI thread. Test validates the threshold text boxes, then runs the steps on a background
 * task. Most steps poll the device through Read, which opens the drive through the SCSI.dll
 * imports, reads a 50-byte reply and parses its "*CMD," package; three steps ask the operator
 * instead. The shared IsRunning flag keeps a second run from starting and ends the polling loops
 * when cleared, and StopTest clears it, re-enables the button and logs the run once an IMEI is
 * known.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using TZONE.USBLibrary;

namespace UsbConfig {
    public partial class SamplingTT19 : Window {
         /// <summary>
         /// Passed to FindDevice by the read and write overloads that take no device names of their
         /// own.
         /// </summary>
         public const string vendor = "Tzone"; //初始设备名
         public const string product = "DataLogger";

        /// <summary>
        /// True from the moment a run is started until StopTest runs. It stops a USB insertion from
        /// starting a second run, and it is the loop condition of Read and ReadIMEI, so clearing it
        /// ends their polling. It is read and written from the UI thread, the USB event thread and
        /// the test task.
        /// </summary>
        public bool IsRunning = false;
        /// <summary>
        /// Stays empty until ReadIMEI finds a usable value during step 15. StopTest writes a log
        /// only when it is set, so a run that stops before step 15 leaves no CSV row.
        /// </summary>
        public string IMEI { get; set; } = string.Empty;
        /// <summary>
        /// Watches for USB arrival and removal; it is registered in the constructor and removed in
        /// Window_Closing.
        /// </summary>
        private USBWatcher usbWatcher = new USBWatcher();

        public SamplingTT19()
        {
            InitializeComponent();
            // The title shows the three-part entry assembly version from GetVersion, for example
            // "1.2.3".
            Title = string.Format("TT19 生产检测工具 V{0}", GetVersion());
            // The same handler is given for both events; it tells them apart by the WMI event
            // class name.
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Time of the last accepted insertion event. Starting it five seconds in the past lets the
        /// very first insertion pass the debounce check.
        /// </summary>
        private DateTime LastIn = DateTime.Now.AddSeconds(-5);
        /// <summary>
        /// Handles USB arrival and removal events, which arrive off the UI thread, so every UI
        /// change goes through Dispatcher.BeginInvoke. An insertion starts Test only when no run is
        /// active; a removal only updates the title and does not stop a running check.
        /// </summary>
        private void USBEventHandler(object sender, System.Management.EventArrivedEventArgs e)
        {
            bool isTest = false;
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                // Debounce: an insertion within five seconds of the last accepted one is ignored.
                // With an accepted event at t=0 s, one at t=3 s is dropped and one at t=6 s is
                // accepted, because LastIn moves only for accepted events.
                if ((DateTime.Now - LastIn).TotalSeconds < 5)
                {
                    return;
                }

                LastIn = DateTime.Now;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Title = "检测到新USB设备插入";
                }));
                if (!IsRunning)
                {
                    isTest = true;
                }
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Title = "检测到USB设备拔出";
                }));
            }
            // isTest is set only for an accepted insertion while no run is active.
            if (isTest)
            {
                // IsRunning is set here on the event thread, before the dispatcher gets to Test,
                // so an event that arrives in between finds it true and does not queue another
                // run.
                IsRunning = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCheck.Content = "正在检测...";
                    btnCheck.IsEnabled = false;
                    // Test has to run on the UI thread because it reads the threshold text boxes
                    // before it starts its background task.
                    Test();
                }));
            }
        }

        /// <summary>
        /// The read and write wrappers take a returned value above zero to mean the device was
        /// found, and close it with CloseHandle after a single transfer.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FindDevice(string ven, string product,string ver);

        /// <summary>
        /// Takes the handle, command id, buffer, length and start address; the wrappers always pass
        /// the full buffer length.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
        private static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);


        /// <summary>
        /// Reads from the default device into the caller's buffer, using command cmd at address
        /// addr. Each call finds the device again, does one read and closes the handle, so no
        /// handle is kept between calls. Returns false when no handle above zero comes back or any
        /// exception is thrown. Callers in this class pass a fresh 50-byte array each time.
        /// </summary>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr handle = FindDevice(vendor, product,null);
                // A zero or negative handle is taken as "device not found", and the method falls
                // through to return false.
                if (handle.ToInt32() > 0)
                {
                    // The whole buffer length is requested, so the size of the array decides how
                    // many bytes are read.
                    bool ret = SendHReadData(handle, cmd, bytes, bytes.Length, addr);
                    CloseHandle(handle);
                    return ret;
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Does the same single find, read and close as the other overload, but for a caller-given
        /// vendor and product.
        /// </summary>
        public bool TM_ReadDeviceData(string deviceVendor,string deviceProduct,byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr handle = FindDevice(deviceVendor, deviceProduct,null);
                if (handle.ToInt32() > 0)
                {
                    bool ret = SendHReadData(handle, cmd, bytes, bytes.Length, addr);
                    CloseHandle(handle);
                    return ret;
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Sends all of bytes to the default device at addr with command cmd, opening and closing
        /// the handle around the one transfer. Returns false when the device is not found or an
        /// exception is thrown.
        /// </summary>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr handle = FindDevice(vendor, product,null);
                if (handle.ToInt32() > 0)
                {
                    bool ret = SendHWriteData(handle, cmd, bytes, bytes.Length, addr);
                    CloseHandle(handle);
                    return ret;
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }
        /// <summary>
        /// Write overload for a caller-given vendor and product, with the same find, send and close
        /// pattern.
        /// </summary>
        public bool TM_WriteDeviceData(string deviceVendor,string deviceProduct,byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr handle = FindDevice(deviceVendor, deviceProduct,null);
                if (handle.ToInt32() > 0)
                {
                    bool ret = SendHWriteData(handle, cmd, bytes, bytes.Length, addr);
                    CloseHandle(handle);
                    return ret;
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }
        /// <summary>
        /// Extracts the comma-separated fields between the first "*CMD," and the first "#". For
        /// "xx*CMD,A,OK,25.1C,60%#", num is 2 and the substring is "*CMD,A,OK,25.1C,60%". Stripping
        /// the prefix leaves "A,OK,25.1C,60%", which splits into ["A","OK","25.1C","60%"]. Callers
        /// read the status from field 1 and measured values from field 2 onward. Any exception
        /// gives null.
        /// </summary>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                var num = cmd.IndexOf("*CMD,");
                var end = cmd.IndexOf("#");
                // Returns null when either marker is missing or the first "#" comes before
                // "*CMD,", as in a text starting "#...*CMD,".
                if (num == -1 || end == -1 || num > end)
                {
                    return null;
                }
                var str = cmd.Substring(num, end - num);
                // Removes the leading "*CMD,". The "#" is already excluded, because the substring
                // length is end - num.
                str = str.Substring("*CMD,".Length);
                string[] strArr = str.Split(',');
                return strArr;
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Polls one device test at addr and returns true only for an OK status. In that case the
        /// parsed fields are handed back through cmdPackage; otherwise cmdPackage is left as it
        /// was. A FAIL status returns false at once. An "ING" status waits a second without
        /// counting toward the 20-attempt limit, so a device that keeps answering ING is polled
        /// until IsRunning is cleared.
        /// </summary>
        public bool Read(byte cmd, int addr, ref string[] cmdPackage)
        {
            var retryNub = 0;
            var isOk = false;
            while (IsRunning)
            {
                // Twenty counted failures, one second apart, take roughly 20 seconds plus the time
                // spent in the reads.
                if (retryNub >= 20)
                {
                    break;
                }
                // A fresh zeroed buffer is used for each attempt. If the reply's "#" does not fall
                // within the 50 bytes, GetCmdPackage returns null and the attempt counts as a
                // retry.
                byte[] readBuff = new byte[50];
                if (TM_ReadDeviceData(cmd, addr, ref readBuff))
                {
                    // The whole buffer is decoded, trailing zero bytes included; only the text up
                    // to the first "#" is kept by GetCmdPackage.
                    var readCmdPack = GetCmdPackage(Encoding.ASCII.GetString(readBuff, 0, readBuff.Length));
                    if (readCmdPack != null && readCmdPack.Length >= 2)
                    {
                        // Status comparisons ignore case. A status other than OK, FAIL or ING
                        // falls through to the counted retry below.
                        if (readCmdPack[1].ToUpper() == "OK")
                        {
                            isOk = true;
                            cmdPackage = readCmdPack;
                            break;
                        }
                        else if (readCmdPack[1].ToUpper() == "FAIL")
                        {
                            break;
                        }
                        else if (readCmdPack[1].ToUpper() == "ING")
                        {
                            // Sleeps and continues without increasing retryNub, so ING replies
                            // never use up the retry limit.
                            Thread.Sleep(1000);
                            continue;
                        }
                    }
                }
                // Reached after a failed read, an unparsable reply, fewer than two fields, or an
                // unknown status.
                retryNub++;
                Thread.Sleep(1000);
            }
            return isOk;
        }

        /// <summary>
        /// Polls the device up to 60 times, one second apart, until field 1 of the reply is a
        /// non-blank value other than fifteen zeros. That value is stored upper-cased in IMEI. The
        /// method returns nothing: callers check IMEI, which stays empty after a timeout or when
        /// IsRunning is cleared.
        /// </summary>
        public void ReadIMEI()
        {
            var retryNub = 0;
            while (IsRunning)
            {
                if (retryNub >= 60)
                {
                    break;
                }
                byte[] readBuff = new byte[50];
                if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000030")), ref readBuff))
                {
                    var readCmdPack = GetCmdPackage(Encoding.ASCII.GetString(readBuff, 0, readBuff.Length));
                    if (readCmdPack != null && readCmdPack.Length >= 2)
                    {
                        // A value of fifteen zeros is treated as not yet available, and polling
                        // goes on.
                        if (!string.IsNullOrWhiteSpace(readCmdPack[1].ToUpper()) && readCmdPack[1].ToUpper() != "000000000000000")
                        {
                            IMEI = readCmdPack[1].ToUpper();
                        }
                    }
                }
                // Checked after every attempt, failed reads included. Test empties IMEI before
                // each run, so the loop ends early only after this loop has stored a value.
                if (!string.IsNullOrWhiteSpace(IMEI))
                {
                    break;
                }
                retryNub++;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Holds one entry per step, index 0 to 15 in test order. Plain steps store "True" or
        /// "False". Measured steps store "flag|expected|measured", for example
        /// "True|20°C,20%|21.5°C,31%". Steps that were never reached stay null, and so do steps 6
        /// and 7 when the device type skips them. SaveLog requires exactly 16 entries.
        /// </summary>
        public string[] IsPasses { get; set; }

        /// <summary>
        /// Runs one full check. On the UI thread it parses the seven threshold boxes; a blank or
        /// unparsable box stops the run with a message before any device access. A background task
        /// then runs the 16 steps in order and stops at the first failure through StopTest. It must
        /// be called with IsRunning already true, as both callers do, or Read and ReadIMEI exit at
        /// once.
        /// </summary>
        public void Test()
        {
            // These defaults are replaced by the parsed values; every path that fails to parse
            // returns before they are used.
            double setting_t = 20;
            double setting_rh = 20;
            double setting_t1 = 20;
            // Emptied before validation, so a validation failure's StopTest writes no log with
            // results left over from an earlier run.
            IMEI = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(txtTemp.Text.Trim()))
                {
                    StopTest(false, "请设置内置传感器温度");
                    return;
                }
                setting_t = Convert.ToDouble(txtTemp.Text.Trim());
            }
            catch (Exception e)
            {
                StopTest(false, "内置传感器温度设置有误！");return;
            }
            try
            {
                if (string.IsNullOrEmpty(txtRH.Text.Trim()))
                {
                    StopTest(false, "请设置内置传感器湿度");
                    return;
                }
                setting_rh = Convert.ToDouble(txtRH.Text.Trim());
            }
            catch (Exception e)
            {
                StopTest(false, "内置传感器湿度设置有误！");return;
            }
            try
            {
                if (string.IsNullOrEmpty(txtTemp1.Text.Trim()))
                {
                    StopTest(false, "请设置外置传感器温度");
                    return;
                }
                setting_t1 = Convert.ToDouble(txtTemp1.Text.Trim());
            }
            catch (Exception e)
            {
                StopTest(false, "外置传感器温度设置有误！");return;
            }

            try
            {
                if (string.IsNullOrEmpty(txtRH1.Text.Trim()))
                {
                    StopTest(false, "请设置外置传感器湿度");
                    return;
                }
                var setting_rh1 = Convert.ToDouble(txtRH1.Text.Trim());
            }
            catch (Exception e)
            {
                StopTest(false, "外置传感器湿度设置有误！");return;
            }

            double setting_rssi = 40;
            try
            {
                if (string.IsNullOrEmpty(txtRssi.Text.Trim()))
                {
                    StopTest(false, "请设置4G信号值！");
                    return;
                }
                // The signal, light and GPS thresholds are parsed with Convert.ToInt32, so a
                // decimal such as "40.5" throws and is reported as a bad setting, even though the
                // value is then held as a double.
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception e)
            {
                StopTest(false, "4G 信号值设置有误！");return;
            }

            double setting_light = 0;
            try
            {
                if (string.IsNullOrEmpty(txtLight.Text.Trim()))
                {
                    StopTest(false, "请设置光感值！");
                    return;
                }
                setting_light = Convert.ToInt32(txtLight.Text.Trim());
            }
            catch (Exception e)
            {
                StopTest(false, "光感值设置有误！");return;
            }


            double setting_gpstime = 0;
            try
            {
                if (string.IsNullOrEmpty(txtGps.Text.Trim()))
                {
                    StopTest(false, "请设置gps搜星时间！");
                    return;
                }
                setting_gpstime = Convert.ToInt32(txtGps.Text.Trim());
            }
            catch (Exception e)
            {
                StopTest(false, "gps搜星时间设置有误！");return;
            }

            // A fresh result array and an empty IMEI for each run keep a log row from mixing
            // values from an earlier device.
            IsPasses = new string[16];
            IMEI = string.Empty;
            // Clears the message label; the true argument only picks the green-yellow colour.
            ShowErrMsg(true, "");
            // The steps run off the UI thread. Every control change is marshalled with
            // Dispatcher.BeginInvoke, and the MessageBox prompts block the task until the operator
            // answers.
            Task t = new Task(() =>
            {
                //复位
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_02.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_03.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_04.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_05.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_06.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_07.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_08.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_09.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_10.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_11.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_12.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_13.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_14.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_15.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_16.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                })).Wait();
                // isPass is shared by all steps. Every failure returns, so it is still true when
                // each step begins.
                var isPass = true;
                string[] cmdPackage = null;
                // 判断设备类型
                var env_type = "";
                var num0000 = new byte[50];
                // Reads a device type string. A failed read or an unmatched string leaves env_type
                // empty, and then steps 6 and 7 are skipped and shown as passed.
                if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")), ref num0000))
                {
                    var dtype = Encoding.ASCII.GetString(num0000);
                    // "TT19C" is tested before "TT19" because every string containing "TT19C" also
                    // contains "TT19". For example, "TT19C-Mul" maps to TT19EX and "TT19-Single"
                    // maps to TT19SI.
                    if(dtype.Contains("TT19C"))
                    {
                        if (dtype.Contains("Mul"))
                        {
                            env_type = "TT19EX";
                        }
                        else if (dtype.Contains("Single"))
                        {
                            env_type = "TT19SE";
                        }
                    }
                    else if (dtype.Contains("TT19"))
                    {
                        if (dtype.Contains("Mul"))
                        {
                            env_type = "TT19";
                        }
                        else if (dtype.Contains("Single"))
                        {
                            env_type = "TT19SI";
                        }
                    }
                }
                //1. LED
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Operator-judged step: answering No fails it and ends the run.
                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = img;
                    }));
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = img;
                    }));
                }
                // The result is stored before the failure check, so the log shows the failing step
                // as "否".
                IsPasses[0] = isPass.ToString();
                if (isPass==false)
                {
                    // StopTest is called on the task thread, and the return ends the task.
                    StopTest(false, "LED检测不合格！");
                    return;
                }

                //2.LCD
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (MessageBox.Show("请确认LCD是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = img;
                    }));
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = img;
                    }));
                }
                IsPasses[1] =isPass.ToString() ;
                if (isPass==false)
                {
                    StopTest(false, "LCD检测不合格！");
                    return;
                }

                //3.晶体
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Device self-test steps like this one pass on an OK reply alone; the returned
                // fields are not inspected.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = img;
                    }));
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = img;
                    }));
                }
                IsPasses[2] = isPass.ToString();
                if (isPass==false)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }

                //4.Flash
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = img;
                    }));
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = img;
                    }));
                }
                IsPasses[3] = isPass.ToString();
                if (isPass==false)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }

                //5.USB
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = img;
                    }));
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = img;
                    }));
                }
                IsPasses[4] = isPass.ToString();
                if (isPass==false)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }

                //6.温湿度
                if (env_type == "TT19" || env_type == "TT19EX" || env_type == "TT19SI" || env_type == "TT19SE")
                {
                    // Step 6 runs for all four recognised device types.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                    }));
                    double getTester_t = double.NaN;
                    double getTester_rh = double.NaN;
                    // Expects field 2 in a form like "21.5C" and field 3 like "31%". Missing
                    // fields or non-numbers throw, and the catch fails the step.
                    if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmdPackage))
                    {
                        try
                        {
                            getTester_t = Convert.ToDouble(cmdPackage[2].Replace("C", ""));
                            getTester_rh = Convert.ToDouble(cmdPackage[3].Replace("%", ""));
                            // Pass window is within 2 degrees and 10 humidity points of the
                            // settings. With settings of 20 and 20, a reading of 21.5C and 31%
                            // fails on humidity, because 11 is more than 10.
                            if (Math.Abs(getTester_t - setting_t) <= 2 && Math.Abs(getTester_rh - setting_rh) <= 10)
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                    img_06.Source = img;
                                }));
                            }
                            else
                            {
                                isPass = false;
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                    img_06.Source = img;
                                }));
                            }
                        }
                        catch (Exception e)
                        {
                            isPass = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_06.Source = img;
                            }));
                        }
                    }
                    else
                    {
                        isPass = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = img;
                        }));
                    }
                    // A value left as NaN after a failed read is logged as "NaN".
                    IsPasses[5] = string.Format("{0}|{1}°C,{2}%|{3}°C,{4}%", isPass, setting_t, setting_rh, getTester_t, getTester_rh);
                    if (isPass == false)
                    {
                        StopTest(false, "内置温湿度检测不合格！");
                        return;
                    }
                }
                else
                {
                    // Types without this measurement are shown as passed, and IsPasses[5] stays
                    // null, which makes an empty CSV column.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_06.Source = img;
                    }));
                }
               
                //7. 外置温度
                if (env_type == "TT19EX" || env_type == "TT19SE")
                {
                    // External temperature is checked only for TT19EX and TT19SE.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_07.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                    }));
                    double getTester2_t = double.NaN;
                    if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref cmdPackage))
                    {
                        try
                        {
                            getTester2_t = Convert.ToDouble(cmdPackage[2].Replace("C", ""));
                            // Same 2-degree window as the built-in sensor: a setting of 20 and a
                            // reading of 18.4C pass, because the difference is 1.6.
                            if (Math.Abs(getTester2_t - setting_t1) <= 2  )
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                    img_07.Source = img;
                                }));
                            }
                            else
                            {
                                isPass = false;
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                    img_07.Source = img;
                                }));
                            }
                        }
                        catch (Exception e)
                        {
                            isPass = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_07.Source = img;
                            }));
                        }
                    }
                    else
                    {
                        isPass = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_07.Source = img;
                        }));
                    }
                    IsPasses[6] = string.Format("{0}|{1}°C|{2}°C", isPass, setting_t1, getTester2_t);
                    if (isPass == false)
                    {
                        StopTest(false, "外置温度检测不合格！");
                        return;
                    }
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = img;
                    }));
                }

                //8. 电压
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = img;
                    }));
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = img;
                    }));
                }
                IsPasses[7] = isPass.ToString();
                if (isPass==false)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }

                //9. 光感
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                var light = double.NaN;
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmdPackage))
                {
                    try
                    {
                        // The light reading is field 2 with any "C" removed.
                        light = Convert.ToDouble(cmdPackage[2].Replace("C", ""));
                        // Passes within 50 of the setting: with a setting of 300, a reading of 345
                        // passes and 351 fails.
                        if (Math.Abs(light - setting_light) <= 50)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_09.Source = img;
                            }));
                        }
                        else
                        {
                            isPass = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_09.Source = img;
                            }));
                        }
                    }
                    catch (Exception e)
                    {
                        isPass = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_09.Source = img;
                        }));
                    }
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = img;
                    }));
                }
                IsPasses[8] = string.Format("{0}|{1}lux|{2}lux",isPass,setting_light,light);
                if (isPass==false)
                {
                    StopTest(false, "光感检测不合格！");
                    return;
                }

                //10. 振动
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000818")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_10.Source = img;
                    }));
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = img;
                    }));
                }
                IsPasses[9] = isPass.ToString();
                if (isPass==false)
                {
                    StopTest(false, "震动检测不合格！");
                    return;
                }

                //11. 开机键
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000819")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_11.Source = img;
                    }));
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = img;
                    }));
                }
                IsPasses[10] = isPass.ToString();
                if (isPass==false)
                {
                    StopTest(false, "开机键检测不合格！");
                    return;
                }

                //12. 关机键
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_12.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000820")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_12.Source = img;
                    }));
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_12.Source = img;
                    }));
                }
                IsPasses[11] = isPass.ToString();
                if (isPass==false)
                {
                    StopTest(false, "关机键检测不合格！");
                    return;
                }

                //13 WIFI
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_13.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000821")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_13.Source = img;
                    }));
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_13.Source = img;
                    }));
                }
                IsPasses[12] = isPass.ToString();
                if (isPass==false)
                {
                    StopTest(false, "WIFI检测不合格！");
                    return;
                }

                // 14.gps
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_14.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                double gps_SearchTime = double.NaN;// gps搜星时间
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000822")), ref cmdPackage))
                {
                    try
                    {
                        // Field 2 must be a plain number with no unit suffix.
                        gps_SearchTime = Convert.ToDouble(cmdPackage[2]);// gps搜星时间
                        // Passes when the reported search time is at most the setting; for
                        // example, 45 against a setting of 60 passes.
                        if (gps_SearchTime <= setting_gpstime)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_14.Source = img;
                            }));
                        }
                        else
                        {
                            isPass = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_14.Source = img;
                            }));
                        }
                    }
                    catch (Exception e)
                    {
                        isPass = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_14.Source = img;
                        }));
                    }
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_14.Source = img;
                    }));
                }
                // isPass turns into "True" or "False" in the concatenation, giving for example
                // "True|60秒|45秒".
                IsPasses[13] = isPass + string.Format("|{0}秒|{1}秒", setting_gpstime, gps_SearchTime);
                if (isPass==false)
                {
                    StopTest(false, "GPS检测不合格！");
                    return;
                }

                //15. 4G
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_15.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The IMEI is read before the signal test. Without it the run stops here, and
                // because IMEI is empty, that StopTest writes no log.
                ReadIMEI();
                if (string.IsNullOrWhiteSpace(IMEI))
                {
                    StopTest(false, "无法获取设备IMEI!");
                    return;
                }
                double signal = double.NaN;
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000823")), ref cmdPackage))
                {
                    try
                    {
                        signal = Convert.ToDouble(cmdPackage[2]);
                        // Passes when the signal is at or above the setting: with a setting of 40,
                        // a reading of 38 fails.
                        if (signal >= setting_rssi)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_15.Source = img;
                            }));
                        }
                        else
                        {
                            isPass = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_15.Source = img;
                            }));
                        }
                    }
                    catch (Exception e)
                    {
                        isPass = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_15.Source = img;
                        }));
                    }
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_15.Source = img;
                    }));
                }
                IsPasses[14] = isPass + string.Format("|{0}|{1}", setting_rssi, signal);
                if (isPass==false)
                {
                    StopTest(false, "4G检测不合格！");
                    return;
                }

                //功耗测试
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_16.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Final operator-judged step. Answering No fails it like the LED and LCD prompts
                // do.
                if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_16.Source = img;
                    }));
                }
                else
                {
                    isPass = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_16.Source = img;
                    }));
                }
                IsPasses[15] = isPass.ToString();
                if (isPass==false)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }

                // A passing run ends here with a green message and a log row that holds all
                // sixteen results.
                if (isPass)
                {
                    StopTest(true, "检测通过！");
                }
                else
                {
                    StopTest(false, "检测不合格！");
                }
            });
            // Start returns at once, so Test finishes while the task is still running; the run
            // ends only when the task calls StopTest.
            t.Start();
        }

        /// <summary>
        /// Ends a run from either thread. It shows the message, appends the log row when an IMEI is
        /// known, clears IsRunning and restores the button. The label and button changes go through
        /// the dispatcher, while SaveLog runs on the calling thread.
        /// </summary>
        public void StopTest(bool status,string errMsg)
        {
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                ShowErrMsg(status, errMsg);
            }
            // Only runs that got an IMEI in step 15 are logged, because Test empties IMEI at the
            // start of each run.
            if (!string.IsNullOrWhiteSpace(IMEI))
            {
                SaveLog(IMEI, IsPasses, status, errMsg);
            }
            IsRunning = false;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                btnCheck.Content = "开始检测";
                btnCheck.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Text is red unless isOK selects green-yellow. Test calls this with an empty message at
        /// the start of a run to clear the label.
        /// </summary>
        public void ShowErrMsg(bool isOK,string errMsg)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                labErrMsg.Foreground = new SolidColorBrush(Colors.Red);
                if (isOK)
                {
                    labErrMsg.Foreground = new SolidColorBrush(Colors.GreenYellow);
                }
                labErrMsg.Content = errMsg;
            }));
        }

        /// <summary>
        /// When idle, this sets IsRunning before calling Test, as Test requires. When a run is
        /// active, clearing IsRunning makes Read and ReadIMEI stop polling at their next check, so
        /// the current device step fails and StopTest restores the button.
        /// </summary>
        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            if (IsRunning)
            {
                IsRunning = false;
                btnCheck.Content = "开始检测";
            }
            else
            {
                IsRunning = true;
                btnCheck.Content = "正在检测...";
                btnCheck.IsEnabled = false;
                Test();
            }
        }

        /// <summary>
        /// Unregisters the watcher so no USB events are handled after the window closes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            usbWatcher.RemoveUSBEventWatcher();
        }

        public string GetVersion()
        {
            // Version.ToString(3) keeps major, minor and build, for example "2.1.0".
            return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }

        /// <summary>
        /// Appends one CSV row for the run to a file named after the IMEI, in the 检测记录 folder under
        /// the current directory. A header is written first when the file is new. Returns without
        /// writing for a blank imei, or when isPasses does not have exactly 16 entries.
        /// </summary>
        public void SaveLog(string imei, string[] isPasses, bool isOK, string errMsg)
        {
            if (string.IsNullOrWhiteSpace(imei))
            {
                return;
            }
            // The 16-entry rule matches the array size Test allocates.
            if (isPasses == null || isPasses.Length != 16)
            {
                return;
            }
            // lock(this) stops two calls on this window from interleaving the header and row
            // writes.
            lock (this)
            {
                // The folder is created on first use, relative to the current directory rather
                // than the executable's folder.
                if (!Directory.Exists(Directory.GetCurrentDirectory() + "\\检测记录\\"))
                {
                    Directory.CreateDirectory(Directory.GetCurrentDirectory() + "\\检测记录\\");
                }
                // One file per IMEI, so repeated checks of the same device add rows to the same
                // file.
                var logPath = Directory.GetCurrentDirectory() + "\\检测记录\\" + imei + ".csv";
                if (!File.Exists(logPath))
                {
                    // Header columns: IMEI, the sixteen step results, machine name, time, pass
                    // flag and message, 21 in all, matching the fields built below.
                    string exBuilder = "IMEI,LED,LCD,晶体,Flash,USB,内置温湿度,外置温度,电压,光感,震动,开机键,关机键,WiFi,GPS,4G,功耗,操作电脑名,操作时间(电脑当前时间),是否通过,说明";
                    using (StreamWriter sw = new StreamWriter(logPath, true, Encoding.UTF8))
                    {
                        // Encoding.UTF8 carries a byte-order mark, which StreamWriter writes only
                        // at the start of a new file, so later appended rows add none.
                        sw.Write(exBuilder + "\n");
                    }
                }
                // Each result goes through GetIsPasses, which replaces commas so every step stays
                // in one column. The first column takes its value from the IMEI property and adds
                // an "IMEI:" prefix.
                var str = "IMEI:" + IMEI + ","
                     + GetIsPasses(isPasses[0]) + ","
                     + GetIsPasses(isPasses[1]) + ","
                     + GetIsPasses(isPasses[2]) + ","
                     + GetIsPasses(isPasses[3]) + ","
                     + GetIsPasses(isPasses[4]) + ","
                     + GetIsPasses(isPasses[5]) + ","
                     + GetIsPasses(isPasses[6]) + ","
                     + GetIsPasses(isPasses[7]) + ","
                     + GetIsPasses(isPasses[8]) + ","
                     + GetIsPasses(isPasses[9]) + ","
                     + GetIsPasses(isPasses[10]) + ","
                     + GetIsPasses(isPasses[11]) + ","
                     + GetIsPasses(isPasses[12]) + ","
                     + GetIsPasses(isPasses[13]) + ","
                     + GetIsPasses(isPasses[14]) + ","
                     + GetIsPasses(isPasses[15]) + ",";
                str += Environment.MachineName + ",";
                // The time text and zone name come from DateTimeUtil.
                str += DateTimeUtil.ToString(DateTime.Now) + " " + DateTimeUtil.GetTimeZone() + ",";
                str += (isOK ? "是" : "否") + ",";
                // errMsg is written unquoted, so it has to contain no comma to stay in the last
                // column.
                str += errMsg;
                using (StreamWriter sw = new StreamWriter(logPath, true, Encoding.UTF8))
                {
                    sw.Write(str + "\n");
                }
            }
        }

        /// <summary>
        /// Turns one IsPasses entry into log text: "是" or "否" for the pass flag, then the expected
        /// and measured values. For example, "True|20°C,20%|21.5°C,31%" becomes
        /// "是|环境数值:20°C;20%|测量数值:21.5°C;31%". Null or blank entries, such as unreached steps, give
        /// an empty column.
        /// </summary>
        private string GetIsPasses(string pass)
        {
            if (string.IsNullOrWhiteSpace(pass))
            {
                return "";
            }
            // Commas inside values become semicolons so the CSV row keeps its column count.
            pass = pass.Replace(",", ";");
            var passs = pass.Split('|');
            if (passs == null || passs.Length == 0)
            {
                return "";
            }
            var info = "";
            if (passs.Length >= 1)
            {
                // Convert.ToBoolean accepts the "True" and "False" text that bool.ToString
                // produced; any other first field throws.
                info += Convert.ToBoolean(passs[0]) ? "是" : "否";
            }
            if (passs.Length > 1)
            {
                info += "|环境数值:" + passs[1];
            }
            if (passs.Length > 2)
            {
                info += "|测量数值:" + passs[2];
            }
            return info;
        }
    }
}
