/*
 * Drives a production check of a USB device from a WPF window, started either by the operator's
 * button or by a USB insertion event. Test first checks the temperature and signal thresholds
 * typed into the window, then runs eleven steps in a fixed order on a background task. Three steps
 * ask the operator yes/no questions; the other eight call Read, which polls the device through the
 * native SCSI.dll functions and parses a "*CMD,...#" reply. Each step shows a running icon, then a
 * right or error icon, and the first failure ends the run through StopTest. The shared IsRunning
 * flag marks a run in progress, and Read keeps polling only while it is true.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;



namespace UsbConfig 
{
    public partial class SamplingTT18_4G_T : Window
    {
        #region 变量参数
        /// <summary>
        /// Set true before Test is called and cleared by StopTest. Read's polling loop also checks
        /// it, so clearing it makes any pending Read return false.
        /// </summary>
        public bool IsRunning = false;

        /// <summary>
        /// Registered in the constructor and removed in Window_Closing, so USB events stop reaching
        /// the handler once the window closes.
        /// </summary>
        private USBLibrary.USBWatcher usbWatcher = new USBLibrary.USBWatcher();

        public SamplingTT18_4G_T()
        {
            InitializeComponent();
            // GetVersion gives three version parts, so the title reads like "TT18-4G-T 生产检测工具
            // V1.2.3".
            this.Title = string.Format("TT18-4G-T 生产检测工具 V{0}", GetVersion());


            //创建USB监听
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));


        }

        /// <summary>
        /// Starts five seconds in the past, so the first insertion after launch passes the
        /// five-second check in USBEventHandler.
        /// </summary>
        DateTime LastIn = DateTime.Now.AddSeconds(-5);

        /// <summary>
        /// The same handler serves both insertion and removal, told apart by the WMI event class
        /// name. Window changes go through the Dispatcher rather than touching controls directly.
        /// </summary>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            bool check = false;
            // Example: insertions at t=0 s and t=3 s give only one run, because 3 < 5. A third
            // insertion at t=6 s is handled again.
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")//新USB设备插入
            {
                //限制5秒，防止重复开启
                if ((DateTime.Now - LastIn).TotalSeconds < 5)
                    return;

                // The timestamp is updated before the IsRunning check, so an insertion during a
                // run still pushes back the next accepted insertion.
                LastIn = DateTime.Now;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Title = "检测到新USB设备插入";
                }));

                // An insertion while a run is in progress only changes the title; it does not
                // start a second run.
                if (!IsRunning)
                {
                    check = true;
                }
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")//USB设备拔出
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Title = "检测到USB设备拔出";
                }));
            }

            if (check)
            {
                //业务处理
                IsRunning = true;
                // Test is called inside the dispatched action because it reads txtTemp and
                // txtRssi, which must be read on the UI thread.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCheck.Content = "正在检测...";
                    btnCheck.IsEnabled = false;
                    Test();
                }));
            }
        }
        #endregion

        #region 封装函数
        #region USB协议发送读取封装
        /// <summary>
        /// Used by the overloads of TM_ReadDeviceData and TM_WriteDeviceData that take no vendor or
        /// product arguments, and so by Read.
        /// </summary>
        public const string vendor = "Tzone";
        public const string product = "DataLogger";

        //2［4字节］:参数配置使用
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SendHWriteData")]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SendHReadData")]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);


        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FindDevice")]
        private static extern IntPtr FindDevice(string ven, string product, string ver);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("msvcrt.dll")]
        private static extern System.IntPtr memcpy(System.IntPtr dest, System.IntPtr src, long size);

        /// <summary>
        /// 2［4字节］:参数配置使用 获取参数
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                // Each call opens its own device handle and closes it after one transfer, so no
                // handle is kept between calls. The version argument is passed as null.
                IntPtr hDrive = FindDevice(vendor, product, null);
                // A handle value of zero or below counts as "device not found", and the method
                // returns false without calling CloseHandle.
                if (hDrive.ToInt32() > 0)
                {
                    // The buffer's length is passed as the transfer size. The byte array is pinned
                    // while the native call runs, so data written by SendHReadData is visible in
                    // bytes afterwards.
                    bool status = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return status;
                }
            }
            catch (Exception ex)
            {
            }
            // Reached when no device was found or an exception was caught, for example when
            // SCSI.dll cannot be loaded. Either way the caller only sees false.
            return false;
        }

        // 指定厂商和产品名
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                // Same flow as the other overload, but the vendor and product strings are chosen
                // by the caller instead of the constants.
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool status = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return status;
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// 2［4字节］:参数配置使用 设置参数
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                // Opens a fresh handle, sends the whole array starting at addr, closes the handle
                // and returns the native status. Any exception gives false.
                IntPtr hDrive = FindDevice(vendor, product, null);

                if (hDrive.ToInt32() > 0)
                {
                    bool status = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);

                    return status;
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// 2［4字节］:参数配置使用 设置参数
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                // Same as the overload above, but with a vendor and product chosen by the caller.
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);

                if (hDrive.ToInt32() > 0)
                {
                    bool status = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);

                    return status;
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// 解析指令
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                // Finds the first occurrence of each marker. A '#' that appears before "*CMD,"
                // makes start > end, so the reply is rejected.
                int start = cmd.IndexOf("*CMD,");
                int end = cmd.IndexOf("#");

                if (start == -1 || end == -1 || start > end)
                {
                    return null;
                }

                // Example: "*CMD,EC,OK,25C#" gives start 0 and end 14. The slice "*CMD,EC,OK,25C"
                // loses its prefix, and the split gives ["EC","OK","25C"]. Anything after '#',
                // such as zero padding, is dropped.
                string[] arr = cmd.Substring(start, end - start).Substring("*CMD,".Length).Split(',');
                return arr;
            }
            catch (Exception ex) { }
            // Also the result when cmd is null, because IndexOf then throws and the exception is
            // swallowed.
            return null;
        }

        #endregion

        #region 硬件交互
        /*读取*/
        public bool Read(byte cmd, int addr, ref string[] cmdPackage)
        {
            // Counts failed or unreadable polls. Replies of "ING" do not add to it.
            int errNum = 0;
            bool isOK = false;
            // If IsRunning is already false, the loop body never runs and the method returns false
            // straight away.
            while (IsRunning)
            {
                // With one-second sleeps, about 20 failed polls end the attempt after roughly 20
                // seconds.
                if (errNum >= 20)
                    break;
                // A new 50-byte buffer on each poll, so a reply is never mixed with bytes left
                // over from the previous poll.
                byte[] bytes = new byte[50];
                if (TM_ReadDeviceData(cmd, addr, ref bytes))
                {
                    // The whole 50-byte buffer is decoded as ASCII. GetCmdPackage then keeps only
                    // the part between "*CMD," and the first '#'.
                    string[] arrCmd = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                    // The second field is the status. Replies with fewer than two fields, or with
                    // any status other than OK, FAIL or ING, count as errors.
                    if (arrCmd != null && arrCmd.Length >= 2)
                    {
                        if (arrCmd[1].ToUpper() == "OK")
                        {
                            isOK = true;
                            cmdPackage = arrCmd;
                            // Only a reply with OK status is copied to cmdPackage. On a failed
                            // Read the caller's array keeps its earlier value.
                            break;
                        }
                        else if (arrCmd[1].ToUpper() == "FAIL")
                        {
                            break;
                        }
                        else if (arrCmd[1].ToUpper() == "ING")
                        {
                            Thread.Sleep(1000);
                            continue;
                        }
                    }
                }
                // Reached after a failed transfer, an unparsable reply or an unknown status.
                errNum++;
                Thread.Sleep(1000);
            }
            return isOK;
        }

        #endregion
        #endregion

        #region 控件事件
        /*检测*/
        public void Test()
        {
            // The default of 20 is always replaced by a parsed value or the method returns early,
            // so the value actually used comes from txtTemp.
            double setting_t = 20;
            try
            {
                if (string.IsNullOrEmpty(txtTemp.Text.Trim()))
                {
                    StopTest(false, "请设置当前环境温度");
                    return;
                }
                else
                {
                    setting_t = Convert.ToDouble(txtTemp.Text.Trim());
                }
            }
            catch (Exception)
            {
                StopTest(false, "当前环境温度设置有误！");
                return;
            }

            double setting_rssi = 40;
            try
            {
                if (string.IsNullOrEmpty(txtRssi.Text.Trim()))
                {
                    StopTest(false, "请设置4G信号值！");
                    return;
                }
                else
                {
                    // Parsed as an integer and then stored as a double. A value such as "40.5"
                    // therefore throws and is reported as an invalid signal setting.
                    setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
                }
            }
            catch (Exception)
            {
                StopTest(false, "4G 信号值设置有误！");
                return;
            }

            // Clears the message label; the true flag only chooses the green colour for the empty
            // text.
            ShowErrMsg(true, "");
            // Everything after the checks runs on a thread-pool task. The blocking message boxes
            // and the one-second sleeps in Read therefore do not freeze the window, and every
            // control update is dispatched.
            Task task = new Task(() =>
            {
                // Waiting on the dispatcher operation makes sure all eleven icons are reset before
                // any step sets its own running icon.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_02.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                })).Wait();

                // isSuccess only goes false at the step that fails, and the next check returns at
                // once, so later steps never run after a failure.
                bool isSuccess = true;
                string[] cmdPackage = null;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The message box is opened from the task's thread and blocks this worker until
                // the operator answers. Answering No fails the step.
                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = bitmapImage;
                    }));
                }
                else
                {
                    isSuccess = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = bitmapImage;
                    }));
                }
                // StopTest clears IsRunning and re-enables the button; the failure message names
                // the step that failed.
                if (!isSuccess)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (MessageBox.Show("请确认充电是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = bitmapImage;
                    }));
                }
                else
                {
                    isSuccess = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = bitmapImage;
                    }));
                }
                if (!isSuccess)
                {
                    StopTest(false, "充电检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The eight device steps all use command 0xEC and differ only in the address built
                // from the hex string through Tzone.BytesUtil. cmdPackage keeps the reply of the
                // last successful step.
                if (Read(0xEC, Tzone.BytesUtil.ToInt(Tzone.BytesUtil.FromHexString("03000810")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = bitmapImage;
                    }));
                }
                else
                {
                    isSuccess = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = bitmapImage;
                    }));
                }
                if (!isSuccess)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, Tzone.BytesUtil.ToInt(Tzone.BytesUtil.FromHexString("03000811")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = bitmapImage;
                    }));
                }
                else
                {
                    isSuccess = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = bitmapImage;
                    }));
                }
                if (!isSuccess)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, Tzone.BytesUtil.ToInt(Tzone.BytesUtil.FromHexString("03000812")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = bitmapImage;
                    }));
                }
                else
                {
                    isSuccess = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = bitmapImage;
                    }));
                }
                if (!isSuccess)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));
                // This step also checks the value in the reply, not just an OK status.
                if (Read(0xEC, Tzone.BytesUtil.ToInt(Tzone.BytesUtil.FromHexString("03000813")), ref cmdPackage))
                {
                    try
                    {
                        // cmdPackage[2] has the "C" removed and is compared with the temperature
                        // typed in. Example: "25C" with a setting of 20 gives |25−20| = 5, which
                        // passes; "26C" gives 6 and fails. A missing third field or unparsable
                        // text throws and fails the step.
                        if (Math.Abs(Convert.ToDouble(cmdPackage[2].Replace("C", "")) - setting_t) <= 5)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                img_06.Source = bitmapImage;
                            }));
                        }
                        else
                        {
                            isSuccess = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_06.Source = bitmapImage;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        isSuccess = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = bitmapImage;
                        }));
                    }
                }
                else
                {
                    isSuccess = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_06.Source = bitmapImage;
                    }));
                }
                if (!isSuccess)
                {
                    StopTest(false, "温湿度检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, Tzone.BytesUtil.ToInt(Tzone.BytesUtil.FromHexString("03000814")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = bitmapImage;
                    }));
                }
                else
                {
                    isSuccess = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_07.Source = bitmapImage;
                    }));
                }
                if (!isSuccess)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, Tzone.BytesUtil.ToInt(Tzone.BytesUtil.FromHexString("03000815")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = bitmapImage;
                    }));
                }
                else
                {
                    isSuccess = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = bitmapImage;
                    }));
                }
                if (!isSuccess)
                {
                    StopTest(false, "光感检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, Tzone.BytesUtil.ToInt(Tzone.BytesUtil.FromHexString("03000816")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_09.Source = bitmapImage;
                    }));
                }
                else
                {
                    isSuccess = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = bitmapImage;
                    }));
                }
                if (!isSuccess)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, Tzone.BytesUtil.ToInt(Tzone.BytesUtil.FromHexString("03000817")), ref cmdPackage))
                {
                    try
                    {
                        // Passes when the third reply field is at least the entered signal value.
                        // For example, 42 against a setting of 40 passes and 38 fails. A missing
                        // or non-numeric field throws and fails the step.
                        if (Convert.ToDouble(cmdPackage[2]) >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                img_10.Source = bitmapImage;
                            }));
                        }
                        else
                        {
                            isSuccess = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_10.Source = bitmapImage;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        isSuccess = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_10.Source = bitmapImage;
                        }));
                    }
                }
                else
                {
                    isSuccess = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = bitmapImage;
                    }));
                }
                if (!isSuccess)
                {
                    StopTest(false, "4G检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The last step is another operator confirmation, asked only after all eight
                // device reads have passed.
                if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_11.Source = bitmapImage;
                    }));
                }
                else
                {
                    isSuccess = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = bitmapImage;
                    }));
                }
                if (!isSuccess)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }


                // Every earlier failure has already returned, so reaching this point means all
                // eleven steps passed.
                if (isSuccess)
                {
                    StopTest(true, "检测通过！");
                }
                else
                {
                    StopTest(false, "检测不合格！");
                }
            });
            // Test returns as soon as the task starts. The button stays disabled until StopTest
            // runs at the end of the task.
            task.Start();
        }
        public void StopTest(bool status, string errMsg)
        {
            // A blank message leaves the label's current text and colour unchanged; only the
            // running state and the button are reset.
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                ShowErrMsg(status, errMsg);
            }
            // Clearing the flag here lets the next USB insertion or button press start a new run.
            IsRunning = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                btnCheck.Content = "开始检测";
                btnCheck.IsEnabled = true;
            }));
        }
        public void ShowErrMsg(bool isOK, string errMsg)
        {
            // The label is set to red first and switched to green-yellow only on success, so any
            // call with isOK false shows red text.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                labErrMsg.Foreground = new SolidColorBrush(Colors.Red);
                if (isOK)//true表示成功
                {
                    labErrMsg.Foreground = new SolidColorBrush(Colors.GreenYellow);
                }
                labErrMsg.Content = errMsg;
            }));
        }
        /* 开始检测 */
        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            // Clearing IsRunning makes a Read loop in progress return false, which fails the
            // current device step.
            if (IsRunning)//正在检测中
            {
                IsRunning = false;
                this.btnCheck.Content = "开始检测";
            }
            else
            {
                // Same start sequence as the insertion handler: set the flag, show the running
                // text, disable the button, then call Test on the UI thread.
                IsRunning = true;
                this.btnCheck.Content = "正在检测...";
                btnCheck.IsEnabled = false;
                Test();
            }
        }

        /* 关闭窗体 */
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            //移除监听
            usbWatcher.RemoveUSBEventWatcher();
        }
        #endregion

        /// <summary>
        /// 获取版本
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }
    }
}
