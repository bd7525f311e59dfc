/*
 * Runs a factory check of one connected logger, started either by the button or by a USB insertion
 * event. Test first reads the operator's temperature, humidity and signal entries on the UI
 * thread, then runs eleven steps in order on a background task. Device steps go through Read,
 * which polls the unit through the native SCSI.dll read call and parses the ASCII reply with
 * GetCmdPackage; visual steps ask the operator with Yes/No dialogs. Each step sets its row icon to
 * Running, then Right or Error, through Dispatcher.BeginInvoke, and the first failure ends the run
 * via StopTest. The shared IsRunning flag stops a USB event from starting a second run, and
 * clearing it makes Read's polling loop exit.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Text;

namespace UsbConfig
{
    /// <summary>
    /// SamplingWF502.xaml 的交互逻辑
    /// </summary>
    public partial class SamplingWF502 : Window
    {
        /// <summary>
        /// USB ID信息
        /// </summary>
        public const string vendor = "Tzone";
        /// <summary>
        /// The parameterless TM_ReadDeviceData and TM_WriteDeviceData overloads pass vendor and
        /// product to FindDevice to locate the unit; the version argument is always null.
        /// </summary>
        public const string product = "DataLogger";
        /// <summary>
        /// USB设备插拔监控
        /// </summary>
        private USBWatcher usbWatcher = new USBWatcher();

        /// <summary>
        /// Set to true before Test is called (by the click handler or the USB handler) and cleared
        /// by StopTest or a click during a run. It is read and written from the WMI event thread,
        /// the UI thread and the test task. Read checks it on every pass, so clearing it ends
        /// polling early.
        /// </summary>
        public bool IsRunning;
        private readonly object runLock = new object();
        /// <summary>
        /// Starts five seconds in the past so the first insertion after launch is not dropped by
        /// the five-second debounce in USBEventHandler.
        /// </summary>
        private DateTime LastIn = DateTime.Now.AddSeconds(-5);

        /// <summary>
        /// Registers the watcher once per window; the matching removal happens in Window_Closing.
        /// </summary>
        public SamplingWF502()
        {
            InitializeComponent();
            this.Title = string.Format("WF502 生产检测工具 V{0}", GetVersion());

            // The same handler is passed for both insertion and removal; it tells the two apart by
            // the WMI event class name.
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));
        }

        /// <summary>
        /// USB设备插拔是的处理
        /// 插入：开始检测
        /// 拔出：显示拔出提示
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">参数</param>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            // Becomes true only for an accepted insertion while no test is running.
            bool start = false;
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")//USB插入
            {
                // Debounce: after an insertion is accepted at t=0 s, another at t=3 s returns here
                // (3 < 5), and one at t=6 s is accepted. Only accepted events move LastIn forward,
                // so the window is measured from the last accepted insertion.
                if((DateTime.Now - LastIn).TotalSeconds < 5)
                {
                    return;
                }

                // Updated even when a test is already running, so the five-second window restarts
                // on every accepted insertion.
                LastIn = DateTime.Now;

                // WMI events do not arrive on the UI thread, so every change to the window is
                // queued on the Dispatcher.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Title = "检测到新USB设备插入";
                }));
                // An insertion during a run only changes the title; it does not restart or queue a
                // test.
                lock (runLock)
                {
                    if (!IsRunning)
                    {
                        start = true;
                        IsRunning = true;
                    }
                }
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")//USB拔出
            {
                // A removal only changes the title. A run in progress keeps going, and its device
                // reads then fail until Read's retries run out.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Title = "检测到USB设备拔出";
                }));
            }

            if (start)
            {
                // Set here, before the queued lambda runs, so an insertion that arrives before
                // Test starts already sees a run in progress.
                IsRunning = true;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCheck.Content = "正在检测...";
                    btnCheck.IsEnabled = false;
                    // Test runs inside the UI-thread lambda because it reads the text boxes
                    // directly before it starts its own background task.
                    Test();
                }));
            }
        }

        #region CMD通讯

        //使用USB方式通讯，SCSI.dll
        //查找设备
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern IntPtr FindDevice(String ven, String product, String ver);
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength,int nStartAddr);
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);
        /// <summary>
        /// Each TM_ method closes the handle it got from FindDevice right after a single transfer,
        /// so every read or write finds and opens the device again.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);
        //hDrive 设备句柄，cmd_id 命令ID, pData 写入数据的缓冲区，nLength长度，nStartAddr目标地址偏移，一般默认为0
        [DllImport("msvcrt.dll")]
        static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);//内存拷贝函数,将结构体存入字节序列

        /// <summary>读取设备数据</summary>
        /// <param name="cmd">USB命令</param>
        /// <param name="addr">读取开始位置</param>
        /// <param name="bytes">返回数据</param>
        /// <returns>是否读取成功</returns>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            // Finds the device, does one read of bytes.Length bytes into the caller's array
            // starting at addr, and closes the handle. The caller must allocate the array, and its
            // length sets the read size. Any exception thrown inside the block, including a
            // failure to load the DLL, is swallowed and reported as false.
            try
            {
                //查找设备
                IntPtr pdevice = FindDevice(vendor, product, null);
                // A handle value of zero or less counts as "device not present" and skips the
                // transfer.
                if (pdevice.ToInt32() > 0)
                {
                    bool retVal = SendHReadData(pdevice, cmd, bytes, bytes.Length, addr);
                    CloseHandle(pdevice);
                    // The handle is closed before the transfer result is returned, whether the
                    // transfer succeeded or not.
                    return retVal;
                }
            }
            catch (Exception)
            {

            }
            // Reached when no device was found or an exception was thrown.
            return false;
        }

        /// <summary>读取设备数据</summary>
        /// <param name="cmd">USB命令</param>
        /// <param name="addr">读取开始位置</param>
        /// <param name="bytes">返回数据</param>
        /// <returns>是否读取成功</returns>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            // Same sequence as the other read overload, but locates the device by the vendor and
            // product strings given by the caller instead of the class constants.
            try
            {
                //查找设备
                IntPtr pdevice = FindDevice(deviceVendor, deviceProduct, null);
                if (pdevice.ToInt32() > 0)
                {
                    bool retVal = SendHReadData(pdevice, cmd, bytes, bytes.Length, addr);
                    CloseHandle(pdevice);
                    return retVal;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>写入设备数据</summary>
        /// <param name="cmd">USB命令</param>
        /// <param name="addr">写入开始位置</param>
        /// <param name="bytes">写入数据</param>
        /// <returns>是否写入成功</returns>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            // Finds the device, sends the whole array to it starting at addr, and closes the
            // handle. Returns false when no device is found or any exception occurs.
            try
            {
                //查找设备
                IntPtr pdevice = FindDevice(vendor, product, null);
                if (pdevice.ToInt32() > 0)
                {
                    bool retVal = SendHWriteData(pdevice, cmd, bytes, bytes.Length, addr);
                    CloseHandle(pdevice);
                    return retVal;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>写入设备数据</summary>
        /// <param name="cmd">USB命令</param>
        /// <param name="addr">写入开始位置</param>
        /// <param name="bytes">写入数据</param>
        /// <returns>是否写入成功</returns>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            // Same as the other write overload, but with vendor and product supplied by the
            // caller.
            try
            {
                //查找设备
                IntPtr pdevice = FindDevice(deviceVendor, deviceProduct, null);
                if (pdevice.ToInt32() > 0)
                {
                    bool retVal = SendHWriteData(pdevice, cmd, bytes, bytes.Length, addr);
                    CloseHandle(pdevice);
                    return retVal;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>解析报文内容</summary>
        /// <param name="cmd">命令</param>
        /// <returns>报文命令组数组</returns>
        public string[] GetCmdPackage(string cmd)
        {

            // Cuts out the text between the first "*CMD," and the first "#", drops the prefix, and
            // splits the rest on commas. For example, "*CMD,A,OK,1#" gives start=0, end=11,
            // par="*CMD,A,OK,1", and the result is ["A","OK","1"]. Trailing bytes after the "#",
            // such as the zero padding of a fixed-size read buffer, are ignored.
            try
            {
                int start = cmd.IndexOf("*CMD,");
                int end = cmd.IndexOf("#");
                // Returns null when either marker is missing, or when a "#" comes before the first
                // "*CMD,". For example, "#x*CMD,A,OK#" gives start=2 and end=0.
                if ((start == -1) || (end == -1) || (start > end))
                {
                    return null;
                }

                // par still starts with "*CMD,"; the "#" is excluded because the length is end -
                // start.
                string par = cmd.Substring(start, end - start);
                return par.Substring("*CMD,".Length).Split(',');
            }
            catch (Exception)
            {

            }
            // Reached only if an exception is thrown, for example when cmd is null.
            return null;
        }

        #endregion
        /// <summary>
        /// 读取设备(20次*1s)，并解析报文
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="cmdPackage"></param>
        /// <returns></returns>
        public bool Read(byte cmd, int addr, ref string[] cmdPackage)
        {
            // Counts failed or unrecognised attempts. After 20 of them, about one second apart,
            // Read gives up and returns false, roughly 20 seconds in the worst case.
            int retry = 0;
            bool result = false;

            // The loop also stops as soon as IsRunning is cleared, whether by StopTest or by a
            // click during a run.
            while (IsRunning)
            {
                if (retry >= 20)
                {
                    break;
                }


                // A new 50-byte buffer on each pass. The whole buffer is decoded as ASCII, and
                // GetCmdPackage finds the reply inside it by its markers.
                byte[] recv = new byte[50];
                if (TM_ReadDeviceData(cmd, addr, ref recv))
                {
                    string[] tmp = GetCmdPackage(Encoding.ASCII.GetString(recv, 0, recv.Length));

                    // Field 1 of the parsed reply holds the status word; a reply with fewer than
                    // two fields counts as an ordinary failed attempt.
                    if ((tmp != null) && (tmp.Length >= 2))
                    {

                        // The status is compared in upper case, so "ok" and "Ok" also pass. Only
                        // on OK is cmdPackage assigned, so after a false return it still holds
                        // whatever the previous successful Read left there.
                        if (tmp[1].ToUpper() == "OK")
                        {
                            result = true;
                            cmdPackage = tmp;
                            break;
                        }
                        else if (tmp[1].ToUpper() == "FAIL")
                        {
                            // FAIL ends polling at once with a false result, without using the
                            // remaining retries.
                            break;
                        }
                        else if (tmp[1].ToUpper() == "ING")
                        {
                            // ING means the unit is still working. The loop waits one second and
                            // continues without incrementing retry, so a unit that keeps answering
                            // ING is polled for as long as IsRunning stays true.
                            Thread.Sleep(1000);
                            continue;
                        }
                    }

                }

                // Reached after a failed read, an unparsable reply or an unknown status word. Each
                // of these uses up one of the 20 attempts.
                retry++;
                Thread.Sleep(1000);


            }

            return result;
        }

        /// <summary>
        /// Must be called on the UI thread with IsRunning already true: it reads the text boxes
        /// directly, and every early exit relies on StopTest to clear the flag and re-enable the
        /// button.
        /// </summary>
        public void Test()
        {
            // These starting values are always replaced by the parsed entry or followed by an
            // early return, so the checks never see them.
            double setting_t = 20;
            double setting_rh = 20;

            try
            {
                if (string.IsNullOrEmpty(txtTemp.Text.Trim()))
                {
                    StopTest(false, "请设置当前环境温度");
                    return;
                }
                setting_t = Convert.ToDouble(txtTemp.Text.Trim());
            }
            catch (Exception)
            {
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
            catch (Exception)
            {
                StopTest(false, "当前环境湿度设置有误！");
                return;
            }

            double setting_rssi = 40;
            try
            {
                if (string.IsNullOrEmpty(txtRssi.Text.Trim()))
                {
                    StopTest(false, "请设置WiFi信号值！");
                    return;
                }
                // Parsed as an integer, so an entry like "40.5" throws, is caught, and ends the
                // run with the signal-value message.
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "WiFi 信号值设置有误！");
                return;
            }

            // Clears any previous message before the steps start.
            ShowErrMsg(true, "");

            // The steps run on a separate task so Read's one-second sleeps do not block the UI
            // thread; every control update goes back through the Dispatcher.
            new Task(new Action(() =>
            {
                //初始化
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // All eleven icons are reset to Waiting, because a new run can follow a failed
                    // one that left some icons Right or Error.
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
                })).Wait();


                // Set to false by the first failing step, which then calls StopTest and returns,
                // so later steps do not run. recvPacket is shared by every Read call and is only
                // meaningful right after a successful one.
                bool result = true;
                string[] recvPacket = null;

                #region LED检验

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The operator's answer is the whole check: Yes passes, and No or closing the
                // dialog fails.
                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = bmi_ok;
                    }));
                }
                else
                {
                    result = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = bmi_fail;
                    }));
                }

                if (!result)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }

                #endregion

                #region 晶体检验

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // This device check passes on any OK reply from the unit; the reply's other fields
                // are not examined.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref recvPacket))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = bmi_ok;
                    }));
                }
                else
                {
                    result = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = bmi_fail;
                    }));
                }

                if (!result)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }

                #endregion

                #region Flash检验

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Same pattern as the previous device step: only the OK status matters.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref recvPacket))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = bmi_ok;
                    }));
                }
                else
                {
                    result = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = bmi_fail;
                    }));
                }

                if (!result)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }
                #endregion

                #region USB检验

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Same pattern: a successful Read marks this step Right.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref recvPacket))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = bmi_ok;
                    }));
                }
                else
                {
                    result = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = bmi_fail;
                    }));
                }

                if (!result)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }
                #endregion

                #region 传感器检验

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The temperature reply field has its "C" removed and must be within 5 of the
                // entered temperature. When a humidity field is present, it has its "%" removed
                // and must be within 10 of the entered humidity. For example, with 25 and 45
                // entered, a reply of "23.5C" and "52%" passes (1.5 ≤ 5 and 7 ≤ 10), while "31C"
                // fails (6 > 5).
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref recvPacket))
                {
                    try
                    {
                        // More than three fields means a humidity value is present at index 3;
                        // otherwise only temperature is compared.
                        if (recvPacket.Length > 3)
                        {
                            if ((Math.Abs(recvPacket[2].Replace("C", "").ToDouble() - setting_t) <= 5) && (Math.Abs(recvPacket[3].Replace("%", "").ToDouble() - setting_rh) <= 10))
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                    img_05.Source = bmi_ok;
                                }));
                            }
                            else
                            {
                                result = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                    img_05.Source = bmi_fail;
                                }));
                            }
                        }
                        else
                        {
                            // With exactly two fields, index 2 does not exist. The exception this
                            // throws is caught below, and the step fails.
                            if (Math.Abs(recvPacket[2].Replace("C", "").ToDouble() - setting_t) <= 5)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                    img_05.Source = bmi_ok;
                                }));
                            }
                            else
                            {
                                result = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                    img_05.Source = bmi_fail;
                                }));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any parse or index error in the reply fields marks the sensor step as
                        // failed rather than ending the task with an exception.
                        result = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_05.Source = bmi_fail;
                        }));
                    }
                }
                else
                {
                    result = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = bmi_fail;
                    }));
                }
                if (!result)
                {
                    StopTest(false, "传感器检测不合格！");
                    return;
                }
                #endregion

                #region LCD显示



                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Visual check answered by the operator, handled the same way as the LED step.
                if (MessageBox.Show("请确认LCD是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_06.Source = bmi_ok;
                    }));
                }
                else
                {
                    result = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_06.Source = bmi_fail;
                    }));
                }

                if (!result)
                {
                    StopTest(false, "LCD检测不合格！");
                    return;
                }

                #endregion

                #region 蜂鸣器

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Audible check answered by the operator; No fails the run.
                if (MessageBox.Show("请确认蜂鸣器是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = bmi_ok;
                    }));
                }
                else
                {
                    result = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_07.Source = bmi_fail;
                    }));
                }

                if (!result)
                {
                    StopTest(false, "蜂鸣器检测不合格！");
                    return;
                }

                #endregion

                #region 电压

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The voltage step passes on an OK reply; no value from the reply is compared.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref recvPacket))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = bmi_ok;
                    }));
                }
                else
                {
                    result = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = bmi_fail;
                    }));
                }

                if (!result)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }

                #endregion

                #region 按键

                // The operator is told to hold the button for three seconds, then answers. No
                // fails the step without querying the unit. The icon turns Running only after Yes,
                // when the device is polled for the result.
                if (MessageBox.Show("请按住按键3s后松开？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_09.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                    }));

                    // Polled after the operator confirms, so the unit has up to Read's retry
                    // window to report the press.
                    if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref recvPacket))
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                            img_09.Source = bmi_ok;
                        }));
                    }
                    else
                    {
                        result = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_09.Source = bmi_fail;
                        }));
                    }
                }
                else
                {
                    result = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = bmi_fail;
                    }));
                }


                if (!result)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }
                #endregion

                #region Wi-Fi

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Field 2 of the reply is parsed as a number (culture-dependent) and must be at
                // least the entered value. With 40 entered, 45 passes and 38 fails; a missing or
                // non-numeric field is caught and fails the step.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref recvPacket))
                {
                    try
                    {
                        if (recvPacket[2].ToDouble() >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_10.Source = bmi_ok;
                            }));
                        }
                        else
                        {
                            result = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_10.Source = bmi_fail;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        result = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_10.Source = bmi_fail;
                        }));
                    }

                }
                else
                {
                    result = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = bmi_fail;
                    }));
                }
                if (!result)
                {
                    StopTest(false, "WiFi检测不合格！");
                    return;
                }


                #endregion

                #region 功耗

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The last step is again the operator's Yes/No answer.
                if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_ok = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_11.Source = bmi_ok;
                    }));
                }
                else
                {
                    result = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bmi_fail = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = bmi_fail;
                    }));
                }

                if (!result)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }

                #endregion

                if (result)
                {
                    // Every step has passed at this point, so the message is shown in the success
                    // colour.
                    StopTest(true, "检测通过！");
                }
                else
                {
                    StopTest(false, "检测不合格！");
                }
            })).Start();
        }

        /// <summary>
        /// Can be called from the UI thread during input checks or from the test task. The message
        /// is shown only when it is not blank. IsRunning is cleared immediately on the calling
        /// thread, which also stops any Read loop still polling, while the button is restored
        /// through the Dispatcher.
        /// </summary>
        public void StopTest(bool status, string errMsg)
        {
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                ShowErrMsg(status, errMsg);
            }

            IsRunning = false;

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                btnCheck.Content = "开始检测";
                btnCheck.IsEnabled = true;
            }));
        }

        /// <summary>
        /// The label turns red for failures and GreenYellow when isOK is true; the text and colour
        /// are set together in one queued action.
        /// </summary>
        public void ShowErrMsg(bool isOK, string errMsg)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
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
        /// A click during a run clears IsRunning so Read stops at its next check, and puts the
        /// button text back without starting anything.
        /// </summary>
        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            lock (runLock)
            {
                if (IsRunning)
                {
                    IsRunning = false;
                    btnCheck.Content = "开始检测";
                    return;
                }

                // The flag and the disabled button are set before Test, and Test clears them through
                // StopTest on every exit path.
                IsRunning = true;
            }
            btnCheck.Content = "正在检测...";
            btnCheck.IsEnabled = false;
            Test();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Unregisters the WMI watcher so no insertion or removal events reach this window
            // after it closes.
            usbWatcher.RemoveUSBEventWatcher();
        }

        public string GetVersion()
        {
            return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }
    }
}
