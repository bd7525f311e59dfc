/*
 * Runs a production check on a USB-attached logger, started either by the operator's button or by
 * a USB insertion seen by the WMI watcher. Test checks the three ambient inputs on the UI thread,
 * then runs eleven steps in order on a background task. Some steps ask the operator Yes/No; the
 * others send a read command through the native SCSI.dll calls and parse the "*CMD,...#" reply
 * with Read and GetCmdPackage. Each step shows a running icon, then a pass or error icon, and the
 * first failing step ends the run through StopTest. The shared IsRunning flag stops a second run
 * from starting, and clearing it also ends Read's polling.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;

namespace UsbConfig
{
    /// <summary>
    /// SamplingWF501.xaml 的交互逻辑
    /// </summary>
    public partial class SamplingWF501 : Window
    {
        #region DLL声明
        /// <summary>
        /// Opens the device that matches the vendor and product strings and returns its handle; the
        /// wrappers below treat a value of zero or less as "not found".
        /// </summary>
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern IntPtr FindDevice(string ven, string product, string ver);

        /// <summary>
        /// Sends a write command with a data buffer and start address to the handle from
        /// FindDevice.
        /// </summary>
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// Fills pData in place with up to nLength bytes answering cmd_id at nStartAddr; the caller
        /// sizes the buffer before the call.
        /// </summary>
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// Releases the handle from FindDevice; every wrapper closes it right after a single
        /// transfer.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("msvcrt.dll")]
        private static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);
        #endregion
        /// <summary>
        /// Vendor and product strings that the two-argument read and write overloads pass to
        /// FindDevice.
        /// </summary>
        public const string vendor = "Tzone";
        public const string product = "DataLogger";
        /// <summary>
        /// Shared by the UI thread, the WMI event thread and the test task: it is set before a run
        /// starts, checked to refuse a second run, and cleared by StopTest. Read's loop also stops
        /// as soon as it turns false.
        /// </summary>
        public bool IsRunning = false;
        private readonly object runLock = new object();
        private USBWatcher usbWatcher = new USBWatcher();
        /// <summary>
        /// Time of the last insertion that was acted on. It starts five seconds in the past so that
        /// the very first insertion passes the debounce check in USBEventHandler.
        /// </summary>
        private DateTime LastIn = DateTime.Now.AddSeconds(-5);
        public SamplingWF501()
        {
            InitializeComponent();
            this.Title = string.Format("WF501 生产检测工具 V{0}", GetVersion());

            // The same handler is registered for both arguments, so USBEventHandler tells
            // insertion from removal by the event's class name.
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));
        }

        /// <summary>
        /// Runs on a WMI event thread, not the UI thread, so every window change is posted through
        /// the Dispatcher.
        /// </summary>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            bool isDetection = false;
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                // Debounce: insertions within five seconds of the last accepted one are dropped,
                // so one device that raises several creation events starts only one run.
                if ((DateTime.Now - LastIn).TotalSeconds < 5)
                {
                    return;
                }
                LastIn = DateTime.Now;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Title = "检测到新USB设备插入";
                }));
                // An insertion during a run only updates the title; a new run starts only when
                // none is in progress.
                lock (runLock)
                {
                    if (!IsRunning)
                    {
                        isDetection = true;
                        IsRunning = true;
                    }
                }
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Title = "检测到USB设备拔出";
                }));
            }

            if (isDetection)
            {
                // Set here, on the event thread, before the posted action runs, so a later event
                // sees the run as already started.
                IsRunning = true;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCheck.Content = "正在检测...";
                    btnCheck.IsEnabled = false;
                    // Test must run on the UI thread because it reads the text boxes directly,
                    // which is why it is called inside the posted action.
                    Test();
                }));
            }
        }

        /// <summary>
        /// 读设备数据
        /// </summary>
        /// <param name="cmd">命令</param>
        /// <param name="addr">参数</param>
        /// <param name="bytes">返回数据</param>
        /// <returns>是否成功</returns>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool isok = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return isok;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// 读设备数据
        /// </summary>
        /// <param name="deviceVendor"></param>
        /// <param name="deviceProduct"></param>
        /// <param name="cmd">命令</param>
        /// <param name="addr">参数</param>
        /// <param name="bytes">返回数据</param>
        /// <returns>是否成功</returns>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool isok = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return isok;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// 写设备信息
        /// </summary>
        /// <param name="cmd">命令</param>
        /// <param name="addr">参数</param>
        /// <param name="bytes">写入数据</param>
        /// <returns>是否成功</returns>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool isok = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return isok;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// 写设备信息
        /// </summary>
        /// <param name="deviceVendor"></param>
        /// <param name="deviceProduct"></param>
        /// <param name="cmd">命令</param>
        /// <param name="addr">参数</param>
        /// <param name="bytes">写入数据</param>
        /// <returns>是否成功</returns>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool isok = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return isok;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// 获取指定间的数据包
        /// </summary>
        /// <param name="cmd">命令</param>
        /// <returns>指令包</returns>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                int p_start = cmd.IndexOf("*CMD,");
                int p_end = cmd.IndexOf("#");
                if (p_start == -1 || p_end == -1 || p_start > p_end)
                {
                    return null;
                }
                return cmd.Substring(p_start, p_end - p_start).Substring("*CMD,".Length).Split(',');
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// 读操作
        /// </summary>
        /// <param name="cmd">命令</param>
        /// <param name="addr">参数</param>
        /// <param name="cmdPackage">指令包</param>
        /// <returns>是否成功</returns>
        public bool Read(byte cmd, int addr, ref string[] cmdPackage)
        {
            int tryIndex = 0;
            bool success = false;
            // The loop ends as soon as IsRunning turns false, for example after StopTest, and then
            // returns false.
            while (IsRunning)
            {
                // Only failed reads, unparsable replies and unknown statuses use up attempts.
                // Twenty of them, each followed by a one-second wait, give up after about twenty
                // seconds.
                if (tryIndex >= 20)
                {
                    break;
                }
                // A fresh 50-byte buffer for each attempt, so no bytes from an earlier reply are
                // left over. Any reply longer than this is cut off and then lacks its "#".
                byte[] bytes = new byte[50];
                if (TM_ReadDeviceData(cmd, addr, ref bytes))
                {
                    // Decoded as ASCII over the whole buffer; GetCmdPackage stops at the first
                    // "#", so any zero bytes after it do no harm.
                    var package = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    if (package != null && package.Length >= 2)
                    {
                        if (package[1].ToUpper() == "OK")
                        {
                            success = true;
                            cmdPackage = package;
                            break;
                        }
                        else if (package[1].ToUpper() == "FAIL")
                        {
                            break;
                        }
                        else if (package[1].ToUpper() == "ING")
                        {
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }
                    }
                }
                tryIndex += 1;
                System.Threading.Thread.Sleep(1000);
            }
            return success;
        }

        /// <summary>
        /// 检测
        /// </summary>
        public void Test()
        {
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
                // Parsed with ToInt32, so an input such as "40.5" fails with the WiFi error
                // message even though the value is stored as a double.
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "WiFi 信号值设置有误！");
                return;
            }


            // Clears any earlier result from the label before the new run; with isOK true the
            // label colour is set to green-yellow and the text to empty.
            ShowErrMsg(true, "");
            // Runs the steps on a thread-pool task so the window stays responsive during message
            // boxes and one-second polling waits. Every control change inside it is therefore
            // posted through the Dispatcher.
            new Task(new Action(() =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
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
                })).Wait();
                bool isOK = true;
                string[] cmdPackage = null;
                #region LED检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Manual steps show a Yes/No box from the task thread and block the run until the
                // operator answers; only Yes passes.
                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = bitmap;
                    }));
                }
                else
                {
                    isOK = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = bitmap;
                    }));
                }
                #endregion

                #region 充电检测
                // Each step begins by checking the result of the step before it, so the message it
                // stops with names the earlier step, not this one.
                if (!isOK)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (MessageBox.Show("请确认充电是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = bitmap;
                    }));
                }
                else
                {
                    isOK = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = bitmap;
                    }));
                }
                #endregion

                #region 晶体检测
                if (!isOK)
                {
                    StopTest(false, "充电检测不合格！");
                    return;
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The device steps all send command 0xEC and differ only in the address built from
                // the hex string. A step passes when Read gets an OK reply, and for these steps
                // the reply's other fields are not checked.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = bitmap;
                    }));
                }
                else
                {
                    isOK = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = bitmap;
                    }));
                }
                #endregion

                #region Flash检测
                if (!isOK)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = bitmap;
                    }));
                }
                else
                {
                    isOK = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = bitmap;
                    }));
                }
                #endregion

                #region USB检测
                if (!isOK)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = bitmap;
                    }));
                }
                else
                {
                    isOK = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = bitmap;
                    }));
                }
                #endregion

                #region 传感器检测
                if (!isOK)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The sensor reply is expected to carry temperature in field 2, such as "27.1C",
                // and optionally humidity in field 3, such as "58%".
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmdPackage))
                {
                    try
                    {
                        // With four or more fields, both readings must be close to the operator's
                        // values. For example, with 25 and 50 entered, "27.1C" and "58%" pass,
                        // since 2.1 ≤ 5 and 8 ≤ 10, but "31C" fails.
                        if (cmdPackage.Length > 3)
                        {
                            if (Math.Abs(cmdPackage[2].Replace("C", "").ToDouble() - setting_t) <= 5 &&
                                Math.Abs(cmdPackage[3].Replace("%", "").ToDouble() - setting_rh) <= 10)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                    img_06.Source = bitmap;
                                }));
                            }
                            else
                            {
                                isOK = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                    img_06.Source = bitmap;
                                }));
                            }
                        }
                        else
                        {
                            if (Math.Abs(cmdPackage[2].Replace("C", "").ToDouble() - setting_t) <= 5)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                    img_06.Source = bitmap;
                                }));
                            }
                            else
                            {
                                isOK = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                    img_06.Source = bitmap;
                                }));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        isOK = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = bitmap;
                        }));
                    }
                }
                else
                {
                    isOK = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_06.Source = bitmap;
                    }));
                }
                #endregion

                #region LCD检测
                if (!isOK)
                {
                    StopTest(false, "传感器检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // LCD and buzzer are judged by the operator in the same way as LED and charging.
                if (MessageBox.Show("请确认LCD是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = bitmap;
                    }));
                }
                else
                {
                    isOK = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_07.Source = bitmap;
                    }));
                }
                #endregion

                #region 蜂鸣器检测
                if (!isOK)
                {
                    StopTest(false, "LCD检测不合格！");
                    return;
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (MessageBox.Show("请确认蜂鸣器是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = bitmap;
                    }));
                }
                else
                {
                    isOK = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = bitmap;
                    }));
                }
                #endregion

                #region 电压检测
                if (!isOK)
                {
                    StopTest(false, "蜂鸣器检测不合格！");
                    return;
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_09.Source = bitmap;
                    }));
                }
                else
                {
                    isOK = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = bitmap;
                    }));
                }
                #endregion

                #region 按键检测
                if (!isOK)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_10.Source = bitmap;
                    }));
                }
                else
                {
                    isOK = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = bitmap;
                    }));
                }
                #endregion

                #region WiFi检测
                if (!isOK)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The WiFi step passes when field 2 of the reply is at least the entered signal
                // value. For example, with 40 entered, "45" passes and "38" fails.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmdPackage))
                {
                    try
                    {
                        if (cmdPackage[2].ToDouble() >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_11.Source = bitmap;
                            }));
                        }
                        else
                        {
                            isOK = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_11.Source = bitmap;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        isOK = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_11.Source = bitmap;
                        }));
                    }
                }
                else
                {
                    isOK = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = bitmap;
                    }));
                }

                // This check ends the run on a WiFi failure with the step's own message before the
                // final result is reported.
                if (!isOK)
                {
                    StopTest(false, "WiFi检测不合格！");
                    return;
                }
                #endregion

                if (isOK)
                {
                    StopTest(true, "检测通过！");
                }
                else
                {
                    StopTest(false, "检测不合格！");
                }
                return;

            })).Start();
        }

        /// <summary>
        /// 停止检测
        /// </summary>
        public void StopTest(bool status, string errMsg)
        {
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                ShowErrMsg(status, errMsg);
            }
            // Clearing the flag also ends any Read loop still polling and lets the next insertion
            // or button press start a run.
            IsRunning = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                btnCheck.Content = "开始检测";
                btnCheck.IsEnabled = true;
            }));
        }

        /// <summary>
        /// 输出信息
        /// </summary>
        /// <param name="isOK"></param>
        /// <param name="errMsg"></param>
        public void ShowErrMsg(bool isOK, string errMsg)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                labErrMsg.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                if (isOK)
                {
                    labErrMsg.Foreground = new SolidColorBrush(System.Windows.Media.Colors.GreenYellow);
                }
                labErrMsg.Content = errMsg;
            }));
        }

        /// <summary>
        /// A press while a run is in progress only clears IsRunning, which ends any polling in
        /// Read. Otherwise it starts a run in the same way as a USB insertion does.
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

                IsRunning = true;
            }
            btnCheck.Content = "正在检测...";
            btnCheck.IsEnabled = false;
            Test();
        }

        /// <summary>
        /// Unregisters the WMI watcher so that no more USB events post work to the window after it
        /// closes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            usbWatcher.RemoveUSBEventWatcher();
        }

        /// <summary>
        /// Returns the entry assembly's version with three components, for example "1.2.3" for
        /// version 1.2.3.4.
        /// </summary>
        public string GetVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }
    }
}
