/*
 * Checks a USB data logger step by step, started either by the operator's button or by a USB
 * insertion event; both paths set IsRunning, disable the button and call Test on the UI thread.
 * Test validates the room temperature, humidity and signal minimum typed by the operator, then
 * runs the steps in order on a background task, marking each step's image as running and then pass
 * or fail, and stopping at the first failure. Device steps go through Read, which polls the logger
 * with TM_ReadDeviceData and splits the reply text with GetCmdPackage, while manual steps ask the
 * operator in a Yes/No box. IsRunning is the shared flag: Read keeps polling only while it is set,
 * and StopTest clears it and re-enables the button.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text;	
using System.Management;
using System.ComponentModel;

namespace UsbConfig
{
    /// <summary>
    /// SamplingTT18D.xaml 的交互逻辑
    /// </summary>
    public partial class SamplingTT18D : Window
    {
        /// <summary>
        /// 设备品牌
        /// </summary>
        public const string vendor = "Tzone";

        /// <summary>
        /// 产品型号
        /// </summary>
        public const string product = "DataLogger";

        /// <summary>
        /// 是否工作中
        /// </summary>
        public bool IsRunning = false;

        /// <summary>
        /// 检测状态锁
        /// </summary>
        private readonly object runLock = new object();

        /// <summary>
        /// USB事件监控
        /// </summary>
        USBWatcher usbWatcher = new USBWatcher();

        /// <summary>
        /// 最后插入时间
        /// </summary>
        DateTime LastIn = DateTime.Now.AddSeconds(-5);

        /// <summary>
        /// Creates the window and starts listening for USB insertion and removal events for its
        /// whole lifetime; the watcher is removed again in Window_Closing.
        /// </summary>
        public SamplingTT18D()
        {
            // Runs before the watcher is registered, so the named controls that the event handler
            // and Test reach through the dispatcher already exist when the first event arrives.
            InitializeComponent();
            Title = string.Format("TT18D 生产检测工具 V{0}", GetVersion());

            //USB事件监控
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));
        }

        #region USB相关操作
        /// <summary>
        /// USB事件监控
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            // Set only for an accepted insertion while no check is running; the check is started
            // after both branches, so removal events never start one.
            bool test = false;

            // The event's class name tells insertion from removal; any other class leaves the
            // title and the check untouched.
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                // Insertions within five seconds of the last accepted one are dropped, and LastIn
                // starts five seconds in the past so the first insertion after start-up passes.
                // Example: insertions at t=0, t=3 and t=6 seconds; t=0 is accepted, t=3 gives 3 <
                // 5 and is dropped without moving LastIn, t=6 gives 6 ≥ 5 and is accepted.
                if ((DateTime.Now - LastIn).TotalSeconds < 5) return;
                // Updated only for accepted insertions, so a burst of events is timed from the
                // first accepted one, not from the latest.
                LastIn = DateTime.Now;
                // Title and button changes go through the dispatcher; BeginInvoke queues the
                // change and returns without waiting for it.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Title = "检测到新USB设备插入";
                }));

                // An insertion during a running check changes only the title; it neither restarts
                // nor queues a check.
                lock (runLock)
                {
                    if (IsRunning == false)
                    {
                        test = true;
                        IsRunning = true;
                    }
                }
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                // Removal is only reported; it neither aborts a running check nor resets LastIn.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Title = "检测到USB设备拔出";
                }));
            }
            if (test)
            {
                // Set here, before the queued start runs, so IsRunning is already true when Test
                // and Read read it, and a second accepted insertion in the meantime cannot start
                // another check.
                IsRunning = true;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCheck.Content = "正在检测...";
                    btnCheck.IsEnabled = false;
                    // Test is called inside the dispatched action because it reads the text boxes
                    // before starting its background task; this mirrors btnCheck_Click.
                    Test();
                }));
            }
        }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            // Each call opens the device by the class's vendor and product constants, performs one
            // read into the caller's buffer and closes the handle, so no handle is kept between
            // calls. The native call fills the existing array, and bytes.Length sets how many
            // bytes are requested; Read passes a 50-byte buffer.
            try
            {
                IntPtr hDrive = FindDevice(vendor, product, null);
                // A zero or negative handle value is taken as no device found, and the method
                // returns false without attempting the read.
                if (hDrive.ToInt32() > 0)
                {
                    bool ret = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    // Closed right after the transfer and before returning, whatever the transfer
                    // result.
                    CloseHandle(hDrive);

                    return ret;
                }
            }
            catch (Exception) { }
            // Any exception, for example a failure to load SCSI.dll, is swallowed, so callers see
            // only false and cannot tell a missing device from a failed transfer.
            return false;
        }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        /// <param name="deviceVendor"></param>
        /// <param name="deviceProduct"></param>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            // Same open, read, close sequence as the overload above, but with the vendor and
            // product given by the caller instead of the class constants.
            try
            {
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool ret = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return ret;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// 写入配置文件
        /// </summary>
        /// <param name="cmd">指令</param>
        /// <param name="addr">地址</param>
        /// <param name="bytes">字节数组</param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            // Write counterpart of TM_ReadDeviceData: opens the device, sends the buffer with the
            // given command and start address, closes the handle and returns the native result; a
            // missing device or any exception gives false.
            try
            {
                IntPtr hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    // The whole array is sent, so to write fewer bytes the caller must pass a
                    // shorter array.
                    bool ret = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);

                    return ret;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// 写入配置文件
        /// </summary>
        /// <param name="deviceVendor"></param>
        /// <param name="deviceProduct"></param>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            // Same as the overload above, with a caller-chosen vendor and product in place of the
            // class constants.
            try
            {
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool ret = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return ret;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// FindDevice
        /// </summary>
        /// <param name="ven"></param>
        /// <param name="product"></param>
        /// <param name="ver"></param>
        /// <returns></returns>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FindDevice(string ven, string product, string ver);
        /// <summary>
        /// SendHWriteData
        /// </summary>
        /// <param name="hDrive"></param>
        /// <param name="cmd_id"></param>
        /// <param name="pData"></param>
        /// <param name="nLength"></param>
        /// <param name="nStartAddr"></param>
        /// <returns></returns>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);
        /// <summary>
        /// SendHReadData
        /// </summary>
        /// <param name="hDrive"></param>
        /// <param name="cmd_id"></param>
        /// <param name="pData"></param>
        /// <param name="nLength"></param>
        /// <param name="nStartAddr"></param>
        /// <returns></returns>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// CloseHandle
        /// </summary>
        /// <param name="hObject"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean CloseHandle(IntPtr hObject);

        /// <summary>
        /// memcpy
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="src"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        [DllImport("msvcrt.dll")]
        private static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);
        #endregion

        /// <summary>
        /// 获取CMD包数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string[] GetCmdPackage(string cmd)
        {
            // Extracts the comma-separated fields of the first reply frame in a text. Example:
            // "xx*CMD,A,OK,25.1C,48%#" gives ["A", "OK", "25.1C", "48%"]; Read looks at index 1
            // for the status and Test at indexes 2 and 3 for measured values.
            try
            {
                // Both searches find the first occurrence, so only one frame is read, and text
                // after the first '#', such as the zero bytes padding a 50-byte read, is ignored.
                int count1 = cmd.IndexOf("*CMD,");
                int count2 = cmd.IndexOf("#");
                // A missing marker, a missing '#', or a '#' before the marker gives null. Example:
                // "#x*CMD,A,OK#" has its first '#' at 0 and the marker at 2, so it returns null
                // even though a whole frame follows.
                if (count1 == -1 || count2 == -1 || count1 > count2)
                {
                    return null;
                }

                // Takes the text from the marker up to but excluding '#', then drops the
                // five-character marker; a frame with nothing between the two yields a single
                // empty field, which Read treats as too short.
                return cmd.Substring(count1, count2 - count1).Substring("*CMD,".Length).Split(',');
            }
            catch (Exception) { }
            // A null input throws inside the try and also ends here as null.
            return null;
        }

        /// <summary>
        /// 读取指令数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="cmdPackage"></param>
        /// <returns></returns>
        public bool Read(byte cmd, int addr, ref string[] cmdPackage)
        {
            // Polls the device with one command and address until it reports a result. num counts
            // attempts that end in a failed transfer, an unparsable reply or an unknown status;
            // after 20 of them, about 20 seconds with the one-second pause, the method gives up.
            // The loop also ends as soon as IsRunning is cleared, which makes a pending device
            // step fail.
            int num = 0;
            bool isSuccess = false;
            // If IsRunning is already false on entry, no transfer is made and false is returned.
            while (IsRunning)
            {
                if (num >= 20) break;
                // A fresh buffer for each attempt, so bytes from an earlier reply never mix into
                // the next parse.
                byte[] infos = new byte[50];
                if (TM_ReadDeviceData(cmd, addr, ref infos))
                {
                    string[] cmds = GetCmdPackage(Encoding.ASCII.GetString(infos, 0, infos.Length));
                    // At least two fields are needed because the status is the second field.
                    if (cmds != null && cmds.Length >= 2)
                    {
                        // The status is compared case-insensitively; only OK sets the result and
                        // hands the fields back through cmdPackage, and on every other outcome
                        // cmdPackage keeps whatever the caller passed in.
                        if (cmds[1].ToUpper() == "OK")
                        {
                            isSuccess = true;
                            cmdPackage = cmds;
                            break;
                        }
                        else if (cmds[1].ToUpper() == "FAIL")
                        {
                            // FAIL ends polling at once with false, without using up the remaining
                            // attempts.
                            break;
                        }
                        else if (cmds[1].ToUpper() == "ING")
                        {
                            // ING waits a second and asks again without counting the attempt, so a
                            // run of ING replies is ended only by another status or by IsRunning
                            // being cleared.
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }
                    }
                }

                // Reached for a failed transfer, a reply with no frame or fewer than two fields,
                // or a status other than OK, FAIL and ING.
                num++;
                System.Threading.Thread.Sleep(1000);
            }

            return isSuccess;
        }

        /// <summary>
        /// 采购产品检测
        /// </summary>
        public void Test()
        {
            // Runs on the UI thread: first checks the three operator inputs, then starts a
            // background task that runs the eleven steps in the order shown on the window. The
            // first failing step calls StopTest with its own message and ends the task, so the
            // images of later steps stay at Waiting. These initial values are always replaced, or
            // the method returns before they are used.
            double setting_t = 20;
            double setting_rh = 20;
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
            try
            {
                if (string.IsNullOrEmpty(txtRH.Text.Trim()))
                {
                    StopTest(false, "请设置当前环境湿度");
                    return;
                }
                else
                {
                    setting_rh = Convert.ToDouble(txtRH.Text.Trim());
                }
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
                    StopTest(false, "请设置4G信号值！");
                    return;
                }
                else
                {
                    // Parsed as an integer, so a value such as 40.5 gets the invalid-value
                    // message, while temperature and humidity accept decimals.
                    setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
                }
            }
            catch (Exception)
            {
                StopTest(false, "4G 信号值设置有误！");
                return;
            }
            // Clears any earlier verdict; an empty message with isOK true leaves the label blank.
            ShowErrMsg(true, "");

            // Created unstarted and started at the end of the method, so the body runs on a
            // thread-pool thread while the window stays responsive; every control change inside
            // goes through the dispatcher.
            System.Threading.Tasks.Task taskTest = new System.Threading.Tasks.Task(new Action(() =>
            {
                // LED检测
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

                // The reset to Waiting above is waited on, so it is applied before any step's
                // Running image; the later BeginInvoke calls are not waited on but run in queue
                // order after it. cmds is shared by all steps and replaced by each successful
                // Read.
                bool ret = true;
                string[] cmds = null;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Manual step: the task blocks until the operator answers, and any answer other
                // than Yes fails the step.
                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }
                else
                {
                    ret = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }
                // Every step ends with this check, so the task stops at the first failure and
                // StopTest shows that step's message in red.
                if (ret == false)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }

                // 充电
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (MessageBox.Show("请确认充电是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }
                else
                {
                    ret = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }

                if (ret == false)
                {
                    StopTest(false, "充电检测不合格！");
                    return;
                }

                // 晶体
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Device step: Read polls with command 0xEC and an address that BytesUtil builds
                // from a hex string; the device steps differ only in the last byte of that string.
                // A pass means the device answered OK within Read's limits; the reply fields are
                // not examined here.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmds))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }
                else
                {
                    ret = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }
                if (ret == false)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }

                // flash
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Same device call as the crystal step with the next address; only an OK reply
                // passes.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmds))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }
                else
                {
                    ret = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }
                if (ret == false)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }

                // Usb
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Same device call with the next address; only an OK reply passes.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmds))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = bi;
                    }));
                }
                else
                {
                    ret = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = bi;
                    }));
                }
                if (ret == false)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }

                // 温湿度
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Besides an OK reply, this step also compares the returned values with the
                // operator's settings.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmds))
                {
                    try
                    {
                        // Field 2 without its C is the temperature and field 3 without its % is
                        // the humidity; the temperature must be within ±5 and the humidity within
                        // ±10 of the settings. Example: settings 25 and 50 with a reply of 27.5C
                        // and 58% give differences 2.5 and 8, a pass; 31C gives 6 > 5, a fail.
                        if (Math.Abs(cmds[2].Replace("C", "").ToDouble() - setting_t) <= 5 && Math.Abs(cmds[3].Replace("%", "").ToDouble() - setting_rh) <= 10)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_06.Source = bi;
                            }));
                        }
                        else
                        {
                            ret = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_06.Source = bi;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        // A reply with fewer than four fields, or a value that does not parse,
                        // throws and counts as a fail just like an out-of-range value.
                        ret = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = bi;
                        }));
                    }
                }
                else
                {
                    ret = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_06.Source = bi;
                    }));
                }
                if (ret == false)
                {
                    StopTest(false, "温湿度检测不合格！");
                    return;
                }

                // 电压
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Voltage step: pass on an OK reply alone, with no value checked.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref cmds))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = bi;
                    }));
                }
                else
                {
                    ret = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_07.Source = bi;
                    }));
                }
                if (ret == false)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }

                // 光感
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Light sensor step: pass on an OK reply alone.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref cmds))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }
                else
                {
                    ret = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }
                if (ret == false)
                {
                    StopTest(false, "光感检测不合格！");
                    return;
                }

                // 按键
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Key step: pass on an OK reply alone.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmds))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_09.Source = bi;
                    }));
                }
                else
                {
                    ret = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = bi;
                    }));
                }
                if (ret == false)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }

                // 4G
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmds))
                {
                    try
                    {
                        // Field 2 must be at least the operator's minimum. Example: with minimum
                        // 40, a reply of 45 passes and 38 fails; a missing or non-numeric field
                        // throws and fails in the catch below.
                        if (cmds[2].ToDouble() >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_10.Source = bi;
                            }));
                        }
                        else
                        {
                            ret = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_10.Source = bi;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        ret = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_10.Source = bi;
                        }));
                    }
                }
                else
                {
                    ret = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = bi;
                    }));
                }
                if (ret == false)
                {
                    StopTest(false, "4G检测不合格！");
                    return;
                }
                // 功耗
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The power step is confirmed by the operator, like the LED and charging steps.
                if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_11.Source = bi;
                    }));
                }
                else
                {
                    ret = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = bi;
                    }));
                }
                if (ret == false)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }

                // Every failure has already returned, so reaching this point means all eleven
                // steps passed and the verdict is shown in green.
                if (ret)
                {
                    StopTest(true, "检测通过！");
                }
                else
                {
                    StopTest(false, "检测不合格！");
                }
            }));
            taskTest.Start();
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void StopTest(bool status, string errMsg)
        {
            // A blank message leaves the label as it is; any other message is shown green when
            // status is true and red otherwise.
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                ShowErrMsg(status, errMsg);
            }
            // Cleared at once on the calling thread, the UI thread during input checks or the task
            // thread after a step, not through the dispatcher, so a USB insertion can start a new
            // check even before the button update below has run.
            IsRunning = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                btnCheck.Content = "开始检测";
                btnCheck.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Sets the message under the button from any thread by queueing the change on the
        /// dispatcher.
        /// </summary>
        public void ShowErrMsg(bool isOK, string errMsg)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Red is set first and replaced by green for an OK message, so each call sets the
                // colour afresh.
                labErrMsg.Foreground = new SolidColorBrush(Colors.Red);
                if (isOK)
                {
                    labErrMsg.Foreground = new SolidColorBrush(Colors.GreenYellow);
                }
                labErrMsg.Content = errMsg;
            }));
        }

        /// <summary>
        /// 开始检测
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            // Clearing IsRunning while a check runs makes the pending Read return false, so the
            // current device step fails with its own message; a manual step already waiting for
            // the operator still needs an answer.
            bool start = false;
            lock (runLock)
            {
                if (IsRunning)
                {
                    IsRunning = false;
                }
                else
                {
                    IsRunning = true;
                    start = true;
                }
            }
            if (!start)
            {
                btnCheck.Content = "开始检测";
            }
            else
            {
                // Same start sequence as an accepted USB insertion: flag first, then the disabled
                // button, then Test, which may stop at once if an input is invalid.
                btnCheck.Content = "正在检测...";
                btnCheck.IsEnabled = false;
                Test();
            }
        }

        /// <summary>
        /// 关闭
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Stops the USB event watching when the window closes, so no further events reach this
            // window's dispatcher.
            usbWatcher.RemoveUSBEventWatcher();
        }

        /// <summary>
        /// 获取软件版本
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }
    }
}
