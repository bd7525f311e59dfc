/*
 * Runs one production test of a USB-attached logger and shows the result in the window. A run
 * starts from the button or from a USB insertion event. Both set IsRunning and call Test on the UI
 * thread. Test checks the four reference values the operator typed, then starts a worker task that
 * walks twelve checks in a fixed order and stops at the first failure. Automatic checks go through
 * Read, which polls the device until the reply parsed by GetCmdPackage says OK or FAIL; the other
 * checks ask the operator with a Yes/No box. StopTest ends every run by posting the message,
 * clearing IsRunning and re-enabling the button.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Contexts;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shell;

namespace UsbConfig
{
    /// <summary>
    /// SamplingWF503.xaml 的交互逻辑
    /// </summary>
    public partial class SamplingWF503 : Window
    {
        #region DLL引入
        /// <summary>
        /// Every transfer below first calls this and treats only a handle value greater than zero
        /// as a found device.
        /// </summary>
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern IntPtr FindDevice(string ven, string product, string ver);
        /// <summary>
        /// Sends the whole byte array to the device under a command byte and start address; the
        /// caller closes the handle afterwards.
        /// </summary>
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);
        /// <summary>
        /// Read counterpart: the reply is expected in the same array the caller passes in, up to
        /// its length.
        /// </summary>
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);
        /// <summary>
        /// Closes the handle after each single transfer, so no device handle is kept open between
        /// calls.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);
        [DllImport("msvcrt.dll")]
        static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);
        #endregion

        /// <summary>
        /// Default identification passed to FindDevice by the overloads that take no vendor or
        /// product arguments.
        /// </summary>
        public const string vendor = "Tzone";
        public const string product = "DataLogger";

        /// <summary>
        /// Shared run flag. It is read and written by the UI thread, the USB event handler and the
        /// worker task. While it is true, insertions start no new run, and Read keeps polling only
        /// as long as it stays true.
        /// </summary>
        public bool IsRunning = false;
        private readonly object runLock = new object();
        /// <summary>
        /// Created with the window and removed in Window_Closing, so insertion events stop once the
        /// window closes.
        /// </summary>
        private USBWatcher usbWatcher = new USBWatcher();

        public SamplingWF503()
        {
            InitializeComponent();

            // Shows the three-part version; USB plug and unplug events later replace this title
            // with a status text.
            Title = string.Format("WF503 生产检测工具 V{0}", GetVersion());

            //添加USB插拔事件监听
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));
        }

        //USB插拔事件
        DateTime LastIn = DateTime.Now.AddSeconds(-5);
        /// <summary>
        /// Handles both insertion and removal; both are registered with the same handler, which
        /// tells them apart by the WMI event class name. Title changes are posted through the
        /// Dispatcher rather than set directly.
        /// </summary>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            // Only an accepted insertion with no run in progress sets this, so a removal never
            // starts a test.
            bool isStart = false;
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                // Debounce: a creation event within 5 seconds of the last accepted one is ignored.
                // For example, an accepted insertion at t=0 makes one at t=2 return here, while
                // one at t=6 is accepted. LastIn starts 5 seconds in the past, so the first
                // insertion is always accepted.
                if ((DateTime.Now - LastIn).TotalSeconds < 5)
                    return;
                // Only accepted insertions move the window forward; ignored ones do not extend it.
                LastIn = DateTime.Now;
                this.Dispatcher.BeginInvoke(new Action(() => { this.Title = "检测到新USB设备插入"; }));
                // If a run is already going, the insertion still updates the title but no second
                // run starts.
                lock (runLock)
                {
                    if (!IsRunning)
                    {
                        isStart = true;
                        IsRunning = true;
                    }
                }
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                this.Dispatcher.BeginInvoke(new Action(() => { this.Title = "检测到USB设备拔出"; }));
            }

            // IsRunning is set here, before the dispatch, so a later insertion cannot start
            // another run before the posted Test has executed.
            if (isStart)
            {
                IsRunning = true;
                // Test reads the text boxes, so it is posted to the UI thread instead of being
                // called on the event's thread.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnCheck.Content = "正在检测...";
                    btnCheck.IsEnabled = false;
                    Test();
                }));
            }
        }

        #region 读取设备内容
        /// <summary>
        /// 读取设备数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            // Any exception from the native calls is swallowed and turns into a false return, the
            // same as "device not found".
            try
            {
                // A fresh handle is opened for every read, so a unit that was unplugged and
                // plugged back in is found again on the next call.
                IntPtr hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    // The buffer passed by ref is not reassigned; callers read the reply from the
                    // same array they passed in.
                    bool IsOK = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return IsOK;
                }
            }
            catch (Exception e)
            {
            }
            // Reached when no device was found or an exception was thrown; callers cannot tell
            // these apart.
            return false;
        }
        /// <summary>
        /// Same as the overload above, but with the vendor and product strings given by the caller.
        /// </summary>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool IsOK = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return IsOK;
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }

        #endregion

        #region 写入设备数据
        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            // Write counterpart of TM_ReadDeviceData: open, send the whole array, close, and
            // return false on a missing device or an exception.
            try
            {
                IntPtr hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool IsOK = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return IsOK;
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }
        /// <summary>
        /// Write overload that takes the device identification from the caller instead of the
        /// constants.
        /// </summary>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool IsOK = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return IsOK;
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }

        #endregion

        //获取指令包
        public string[] GetCmdPackage(string cmd)
        {
            // Extracts the fields between "*CMD," and the first '#'. For example, text
            // "..*CMD,X,OK,23.5C,45%#.." gives ["X","OK","23.5C","45%"]. Field 1 is the status
            // that Read looks at, and fields from 2 on carry values. A null argument throws inside
            // the try and also yields null.
            try
            { 
                var start = cmd.IndexOf("*CMD,");
                // This is the first '#' anywhere in the text. If a '#' comes before "*CMD,", start
                // is greater than end and the result is null.
                var end = cmd.IndexOf("#");
                if (start == -1 || end == -1 || start > end)
                    return null;
                // Bytes after the '#', such as unused zero bytes of the fixed-size buffer, are
                // dropped here.
                var value = cmd.Substring(start, end - start).Substring("*CMD,".Length);
                return value.Split(',');
            }
            catch (Exception e)
            { }
            return null;
        }
        //读取返回消息
        public bool Read(byte cmd, int addr, ref string[] cmdPackage)
        {
            var len = 0;
            var status = false;
            // Polls once a second. Up to 20 attempts that give no usable answer (read failed, no
            // package, fewer than two fields, or an unknown status) are counted, which is roughly
            // 20 seconds. The loop also ends at once when IsRunning goes false.
            while (IsRunning)
            {
                if (len >= 20)
                    break;
                // A new 50-byte buffer on each attempt means bytes from an earlier reply cannot be
                // parsed again. A reply whose '#' falls beyond 50 bytes parses as null and counts
                // as a failed attempt.
                var readData = new byte[50];
                if (TM_ReadDeviceData(cmd, addr, ref readData))
                {
                    var cmdIdentification = GetCmdPackage(Encoding.ASCII.GetString(readData, 0, readData.Length));
                    if (cmdIdentification != null && cmdIdentification.Length >= 2)
                    {
                        // Only an OK reply assigns cmdPackage. On FAIL or timeout the caller's
                        // variable keeps whatever an earlier check stored in it.
                        if (cmdIdentification[1].ToUpper() == "OK")
                        {
                            status = true;
                            cmdPackage = cmdIdentification;
                            break;
                        }
                        else if (cmdIdentification[1].ToUpper() == "FAIL")
                        {
                            // FAIL ends polling at once with false; no further attempts are made.
                            break;
                        }
                        else if (cmdIdentification[1].ToUpper() == "ING")
                        {
                            // ING means still in progress. It waits a second and retries without
                            // increasing the attempt count, so polling goes on as long as the
                            // device keeps answering ING and IsRunning stays true.
                            Thread.Sleep(1000);
                            continue;
                        }
                    }
                }
                len++;
                Thread.Sleep(1000);
            }
            // True only after an OK reply, and cmdPackage is then set.
            return status;
        }

        //开始检测
        public void Test()
        {
            // Defaults matching the window's initial text; each is overwritten by parsing, and any
            // parse error stops before the worker starts.
            double setting_t = 20.0;
            double setting_rh = 20.0;
            double setting_co2 = 0.1;
            try
            {
                // Runs on the UI thread. Each invalid field ends the run through StopTest, which
                // clears IsRunning and re-enables the button before any check has run.
                if (string.IsNullOrEmpty(txtTemp.Text.Trim()))
                {
                    StopTest(false, "请设置当前环境温度");
                    return;
                }
                setting_t = Convert.ToDouble(txtTemp.Text.Trim());
            }
            catch (Exception e)
            {
                // Non-numeric text lands here. StopTest shows the message in red because its
                // status is false.
                StopTest(false, "当前环境温度设置有误！");
                return;
            }
            try
            {
                if (string.IsNullOrEmpty(txtRH.Text.Trim()))
                {
                    StopTest(false, "请设置当前环境湿度");
                    return;
                }
                setting_rh = Convert.ToDouble(txtRH.Text.Trim());
            }
            catch (Exception e)
            {
                StopTest(false, "当前环境湿度设置有误！");
                return;
            }
            try
            {
                if (string.IsNullOrEmpty(txtCO2.Text.Trim()))
                {
                    StopTest(false, "请设置当前环境二氧化碳浓度");
                    return;
                }
                setting_co2 = Convert.ToDouble(txtCO2.Text.Trim());
            }
            catch (Exception e)
            {
                StopTest(false, "当前环境二氧化碳浓度设置有误！");
                return;
            }
            // The signal threshold is parsed as an integer. "40" works, but "40.5" throws and
            // gives the "setting wrong" message, even though the value is later compared as a
            // double.
            double setting_rssi = 40.0;
            try
            {
                if (string.IsNullOrEmpty(txtRssi.Text.Trim()))
                {
                    StopTest(false, "请设置WiFi信号值！");
                    return;
                }
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception e)
            {
                StopTest(false, "WiFi 信号值设置有误！");
                return;
            }

            //清除错误消息
            ShowErrMsg(true, "");
            //开始检测
            Task t = new Task(() =>
            {
                // The reset is posted and then waited on, so the worker does not begin the first
                // check until all twelve icons show Waiting again.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_02.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_03.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_04.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_06.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_07.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_08.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_09.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_10.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_11.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_12.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                })).Wait();

                // Shared by all steps. Every step sets it false on failure and returns right away
                // through StopTest, so later checks never run after a failure.
                bool status = true;
                // Shared by all Read calls. Only the sensor and WiFi steps read fields from it,
                // and only after their own Read returned true.
                string[] cmdPackage = null;
                #region LED检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The box is shown from the worker thread, and the task blocks until the operator
                // answers; any answer other than Yes fails the step.
                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_01.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_01.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }
                #endregion
                #region 晶体检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Automatic checks all use command byte 0xEC; their address strings differ only in
                // the last byte, from 10 to 17, in check order. Read blocks this worker for up to
                // about 20 counted seconds per check.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_02.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_02.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }
                #endregion
                #region Flash检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmdPackage))
                {

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_03.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_03.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }
                #endregion
                #region USB-C检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_04.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_04.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }
                #endregion
                #region 传感器检测
                string sensorValue = "";
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Compares device readings with the operator's values. Temperature must be within
                // 5, humidity within 10, and CO2 within 0.5. For example, with 20 entered, "23.5C"
                // passes (3.5) and "26C" fails (6).
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmdPackage))
                {
                    try
                    {
                        if (cmdPackage.Length > 4) // 温度，湿度，二氧化碳 cmdPackage[4]
                        {
                            // The text is built before the comparison, so it still appears in the
                            // failure message when a comparison or conversion fails afterwards.
                            sensorValue = "温度：" + cmdPackage[2] + " 湿度：" + cmdPackage[3] + " 二氧化碳浓度：" + cmdPackage[4];
                            // Suffix letters are removed before converting, so "45%" becomes 45.
                            // With humidity set to 20, that reading is 25 away and fails even when
                            // temperature and CO2 pass.
                            if (Math.Abs(cmdPackage[2].Replace("C", "").ToDouble() - setting_t) <= 5 && Math.Abs(cmdPackage[3].Replace("%", "").ToDouble() - setting_rh) <= 10 && Math.Abs(cmdPackage[4].Replace("%", "").ToDouble() - setting_co2) <= 0.5)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                }));
                            }
                            else
                            {
                                status = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                }));
                            }
                        }
                        else if (cmdPackage.Length > 3)
                        {
                            // Exactly four fields: the reply carries temperature and humidity
                            // only, so CO2 is not checked.
                            sensorValue = "温度：" + cmdPackage[2] + " 湿度：" + cmdPackage[3];
                            if (Math.Abs(cmdPackage[2].Replace("C", "").ToDouble() - setting_t) <= 5 && Math.Abs(cmdPackage[3].Replace("%", "").ToDouble() - setting_rh) <= 10)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                }));
                            }
                            else
                            {
                                status = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                }));
                            }
                        }
                        else
                        {
                            // Fewer than four fields: only temperature is checked. A package with
                            // just two fields throws here on the missing field and is caught as a
                            // failure.
                            sensorValue = "温度：" + cmdPackage[2];
                            if (Math.Abs(cmdPackage[2].Replace("C", "").ToDouble() - setting_t) <= 5)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                }));
                            }
                            else
                            {
                                status = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                }));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any conversion error, such as a reading with other suffix letters or
                        // non-numeric text, counts as a sensor failure.
                        status = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        }));
                    }
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    // The readings captured above are added to the failure text, so the operator
                    // can see which values were out of range.
                    StopTest(false, "传感器检测不合格！" + sensorValue);
                    return;
                }
                #endregion
                #region LCD检测
                // The LCD, buzzer and power steps are confirmed by the operator, like the LED
                // step, and fail on No.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (MessageBox.Show("请确认LCD是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_06.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_06.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    StopTest(false, "LCD检测不合格！");
                    return;
                }
                #endregion
                #region 蜂鸣器检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (MessageBox.Show("请确认蜂鸣器是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_07.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_07.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    StopTest(false, "蜂鸣器检测不合格！");
                    return;
                }
                #endregion
                #region 电压检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Voltage, NFC and button checks pass on an OK reply alone; no returned fields are
                // compared.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_08.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_08.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }
                #endregion
                #region NFC检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_09.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_09.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    StopTest(false, "NFC检测不合格！");
                    return;
                }
                #endregion
                #region 按键检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_10.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_10.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }
                #endregion
                #region WiFi检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmdPackage))
                {
                    // Field 2 of the reply must be at least the entered threshold. With 40
                    // entered, "45" passes and "38" fails. A missing or non-numeric field throws
                    // and is treated as a failure.
                    try
                    {
                        //检测返回是否正常
                        if (cmdPackage[2].ToDouble() >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                img_11.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                            }));
                        }
                        else
                        {
                            status = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                img_11.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            }));
                        }
                    }
                    catch (Exception e)
                    {
                        status = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            img_11.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        }));
                    }
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_11.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    StopTest(false, "WiFi检测不合格！");
                    return;
                }
                #endregion

                #region 功耗检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_12.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_12.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_12.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                    }));
                }
                if (!status)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }
                #endregion

                // Reaching this point means every step passed, because each failure already
                // returned through StopTest.
                if (status)
                    StopTest(true, "检测通过！");
                else
                    StopTest(false, "检测不合格！");
            });
            // Test returns right after starting the task. IsRunning stays true, and the button
            // stays disabled, until the task calls StopTest.
            t.Start();
        }

        //停止检测
        public void StopTest(bool status, string errMsg)
        {
            // A blank message leaves the label as it is; only the flag and the button are reset.
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                ShowErrMsg(status, errMsg);
            }
            // Clearing the flag lets the next USB insertion start a run. It also makes any Read
            // loop still polling return false.
            IsRunning = false;
            // The button reset is posted, so StopTest can be called from the UI thread during
            // validation or from the worker task.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.btnCheck.Content = "开始检测";
                btnCheck.IsEnabled = true;
            }));
        }

        //显示错误消息
        public void ShowErrMsg(bool isOK, string errMsg)
        {
            // Posted to the UI thread because the worker task and the UI thread both call it.
            // Passing true with an empty text, as Test does, clears the label.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Red is the default, and only isOK switches to GreenYellow. So only a passed run
                // is shown in green.
                labErrMsg.Foreground = new SolidColorBrush(Colors.Red);
                if (isOK)
                    labErrMsg.Foreground = new SolidColorBrush(Colors.GreenYellow);
                labErrMsg.Content = errMsg;
            }));
        }

        #region 检测按钮事件
        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the flag here makes a Read loop that is still polling stop at its next
            // check of IsRunning.
            lock (runLock)
            {
                if (IsRunning)
                {
                    IsRunning = false;
                    this.btnCheck.Content = "开始检测";
                }
                else
                {
                    // The same start sequence as an accepted USB insertion. It already runs on the UI
                    // thread, so Test is called directly.
                    IsRunning = true;
                    this.btnCheck.Content = "正在检测...";
                    btnCheck.IsEnabled = false;
                    Test();
                }
            }
        }
        #endregion


        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Unregisters the WMI watchers so insertion and removal events stop once the window is
            // closing.
            usbWatcher.RemoveUSBEventWatcher();
        }

        public string GetVersion()
        {
            var version = Assembly.GetEntryAssembly().GetName().Version.ToString(3);
            return version;
        }
    }
}
