/*
 * Runs a production check on a USB-attached logger, started either by a device arrival or by the
 * button. A WMI watcher callback filters out repeated arrivals and queues Test on the UI thread.
 * Test reads the room temperature and the signal threshold from the text boxes, then hands eleven
 * ordered steps to a background task. Operator steps ask through message boxes, while device steps
 * poll the unit through SCSI.dll with Read, which parses the ASCII reply with GetCmdPackage. The
 * shared IsRunning flag keeps runs from overlapping and ends polling, and every run ends through
 * StopTest, which clears it and re-enables the button.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UsbConfig
{
    /// <summary>
    /// SamplingTT18-4G-T.xaml 的交互逻辑
    /// </summary>
    public partial class SamplingTT18_4G_T : Window
    {
        /// <summary>
        /// Opens a handle to the device whose vendor and product strings match; the wrappers treat
        /// a handle value above zero as found and close it after a single transfer.
        /// </summary>
        [DllImport(@"SCSI.dll", EntryPoint = "FindDevice", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern IntPtr FindDevice(string ven, string product, string ver);

        /// <summary>
        /// Sends pData to the device under a command id and start address; the returned bool is the
        /// only success signal the wrappers pass on.
        /// </summary>
        [DllImport(@"SCSI.dll", EntryPoint = "SendHWriteData", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// Fills pData in place with nLength bytes read for the command id and start address; the
        /// byte array is blittable, so the native side writes straight into the managed buffer.
        /// </summary>
        [DllImport(@"SCSI.dll", EntryPoint = "SendHReadData", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
        private static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);

        /// <summary>
        /// Identity strings that the shorter read and write overloads pass to FindDevice, so every
        /// device step in Test looks for this vendor and product pair.
        /// </summary>
        public const string vendor = "Tzone";
        public const string product = "DataLogger";

        /// <summary>
        /// Registered in the constructor and removed in Window_Closing, so arrival events stop once
        /// the window closes.
        /// </summary>
        USBWatcher usbWatcher = new USBWatcher();

        /// <summary>
        /// Time of the last accepted arrival; it starts five seconds in the past so that the very
        /// first plug-in is not dropped by the five-second filter in USBEventHandler.
        /// </summary>
        DateTime LastIn = DateTime.Now.AddSeconds(-5);

        /// <summary>
        /// 运行标志
        /// </summary>
        public bool IsRunning;
        private readonly object runLock = new object();

        /// <summary>
        /// Both arrival and removal events go to the same handler, which tells them apart by the
        /// WMI event class name.
        /// </summary>
        public SamplingTT18_4G_T()
        {
            InitializeComponent();
            this.Title = string.Format("TT18-4G-T 生产检测工具 V{0}", GetVersion());


            //插入或拔出时触发
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));
        }

        /// <summary>
        /// 检测USB设备插入或者拔出
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            // Set only for an accepted arrival while no run is active, so one event can start at
            // most one run.
            bool IsStart = false;
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")//插入
            {
                // Arrivals less than five seconds after the last accepted one are dropped without
                // even updating the title, e.g. arrivals at 10 s and 13 s give one run, and a
                // third at 16 s starts another only if no run is active.
                if ((DateTime.Now - LastIn).TotalSeconds < 5)
                {
                    return;
                }
                LastIn = DateTime.Now;
                // The WMI callback runs off the UI thread, so every window update in this handler
                // is marshalled through the Dispatcher.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Title = string.Format("检测到新USB设备插入");
                }));

                //进行检测
                lock (runLock)
                {
                    if (IsRunning == false)
                    {
                        IsStart = true;
                        IsRunning = true;
                    }
                }
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")//拔出
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Title = string.Format("检测到USB设备拔出");
                }));
            }

            // IsRunning is set here, on the event thread, before the UI work is queued, so a
            // second arrival that slips past the time filter still sees a run in progress.
            if (IsStart)
            {
                //进行检测
                IsRunning = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCheck.Content = "正在检测...";
                    btnCheck.IsEnabled = false;

                    // Test runs on the UI thread because it reads txtTemp and txtRssi before
                    // starting its background task.
                    Test();
                }));
            }
        }

        /// <summary>
        /// Windos系统读取生产写入信息
        /// </summary>
        /// <param name="cmd">命令</param>
        /// <param name="addr">数据地址</param>
        /// <param name="bytes">读取的数据</param>
        /// <returns></returns>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                // Each call finds and opens the device afresh and closes the handle after one
                // transfer, so no handle is kept between steps or across unplugging.
                IntPtr ptrHandle = FindDevice(vendor, product, null);

                // A handle of zero or below counts as no device and ends in false without calling
                // CloseHandle.
                if (ptrHandle.ToInt32() > 0)
                {
                    bool result = SendHReadData(ptrHandle, cmd, bytes, bytes.Length, addr);
                    CloseHandle(ptrHandle);
                    return result;
                }
            }
            catch (Exception)
            {
            }
            // Reached when no device is found or when any exception is raised, such as a missing
            // SCSI.dll, so callers only ever see false.
            return false;
        }

        /// <summary>
        /// Windos系统读取生产写入信息
        /// </summary>
        /// <param name="deviceVendor">所属公司</param>
        /// <param name="deviceProduct">所属产品</param>
        /// <param name="cmd">命令</param>
        /// <param name="addr">数据地址</param>
        /// <param name="bytes">读取的数据</param>
        /// <returns></returns>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                // Same flow as the shorter overload, but the caller chooses which vendor and
                // product string pair FindDevice matches.
                IntPtr ptrHandle = FindDevice(deviceVendor, deviceProduct, null);

                if (ptrHandle.ToInt32() > 0)
                {
                    bool result = SendHReadData(ptrHandle, cmd, bytes, bytes.Length, addr);
                    CloseHandle(ptrHandle);
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        ///  写入设备数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                // Write counterpart of TM_ReadDeviceData: opens, sends the whole array starting at
                // addr, closes, and turns any exception into false.
                IntPtr ptrHandle = FindDevice(vendor, product, null);

                if (ptrHandle.ToInt32() > 0)
                {
                    bool result = SendHWriteData(ptrHandle, cmd, bytes, bytes.Length, addr);
                    CloseHandle(ptrHandle);
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        ///  写入设备数据
        /// </summary>
        /// <param name="deviceVendor"></param>
        /// <param name="deviceProduct"></param>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                // Same as the shorter write overload with a caller-chosen device identity; the
                // array length sets how many bytes are sent.
                IntPtr ptrHandle = FindDevice(deviceVendor, deviceProduct, null);

                if (ptrHandle.ToInt32() > 0)
                {
                    bool result = SendHWriteData(ptrHandle, cmd, bytes, bytes.Length, addr);
                    CloseHandle(ptrHandle);
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// 获取命令的数组
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                // The reply must contain the marker and a later hash sign; e.g. "*CMD,A,OK,25.3C#"
                // gives i1 = 0 and i2 = 15, anything after the hash, such as zero padding, is
                // ignored.
                int i1 = cmd.IndexOf("*CMD,");

                int i2 = cmd.IndexOf("#");

                // A missing marker, a missing hash, or a hash before the marker gives null, which
                // Read treats as an unusable reply.
                if (i1 == -1 || i2 == -1 || (i1 > i2))
                {
                    return null;
                }

                // Keeps the text between the marker and the hash with the marker removed, so the
                // example above becomes "A,OK,25.3C" and splits into three fields; the status is
                // always the second field.
                string str = cmd.Substring(i1, i2 - i1).Substring("*CMD,".Length);
                return str.Split(new char[] { ',' });
            }
            catch (Exception)
            {
            }
            // Reached only if an exception is raised, for example when cmd is null, so callers get
            // null rather than an exception.
            return null;
        }


        /// <summary>
        /// 读取设备
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="cmdPackage"></param>
        /// <returns></returns>
        public bool Read(byte cmd, int addr, ref string[] cmdPackage)
        {
            // Counts attempts that end in no reply, a parse failure or an unknown status; at one
            // second each, a device that never answers ends the step after about twenty seconds.
            int tryCount = 0;
            bool success = false;
            // Clearing IsRunning from any thread ends the polling at the next pass and makes Read
            // return false.
            while (this.IsRunning)
            {
                if (tryCount >= 20)
                {
                    break;
                }
                // A fresh 50-byte buffer each time, so bytes from an earlier reply cannot be
                // parsed again; the unused tail stays zero and lies after the hash.
                byte[] buf = new byte[50];
                if (TM_ReadDeviceData(cmd, addr, ref buf))
                {
                    string rdStr = System.Text.Encoding.ASCII.GetString(buf, 0, buf.Length);

                    string[] pkg = GetCmdPackage(rdStr);

                    if (pkg != null && pkg.Length >= 2)
                    {
                        // The status field is compared without regard to case; only OK stores the
                        // fields in cmdPackage, so on any other result the caller keeps whatever
                        // an earlier step left there.
                        if (pkg[1].ToUpper() == "OK")
                        {
                            success = true;
                            cmdPackage = pkg;
                            break;
                        }
                        else if (pkg[1].ToUpper() == "FAIL")
                        {
                            // FAIL ends polling at once with false, with no further retries.
                            break;
                        }
                        else if (pkg[1].ToUpper() == "ING")
                        {
                            // ING means the device is still working: Read waits a second and polls
                            // again without counting an attempt, so it keeps polling while the
                            // device answers ING and IsRunning stays true.
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }
                    }
                }
                // Reached for a failed transfer, a null or short package, or an unknown status
                // word.
                tryCount++;
                System.Threading.Thread.Sleep(1000);
            }
            return success;
        }

        /// <summary>
        /// 检测
        /// </summary>
        public void Test()
        {
            //固定温度为20摄氏度
            double setting_t = 20;
            //设置的温度
            try
            {
                // Both settings are checked before any step starts, and each early return goes
                // through StopTest, which resets the button and IsRunning that the caller set
                // before calling Test.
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

            //默认4G信号值为40
            double setting_rssi = 40;
            //设置的4G信号值
            try
            {
                if (string.IsNullOrEmpty(txtRssi.Text.Trim()))
                {
                    StopTest(false, "请设置4G信号值！");
                    return;
                }
                // Parsed as an integer before being widened to double, so "40" is accepted but
                // "40.5" throws and shows the input error.
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "4G 信号值设置有误！");
                return;
            }


            //隐藏错误消息
            ShowErrMsg(true, "");
            //新起线程执行获取
            Task task = new Task(() =>
            {
                //重置所有状态为未开始
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The Wait makes the task hold until all eleven icons are back to Waiting, so
                    // the reset finishes before any step icon is set.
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
                })).Wait();

                // Every step sets isOK and returns at once on failure, so steps after the first
                // failure keep their Waiting icon and the message names the failing step.
                bool isOK = true;

                string[] cmdPackage = null;
                //LED检测
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The message box is shown from the task thread and blocks only that thread until
                // the operator answers; any answer but Yes fails the step.
                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)//LED成功
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = bitmapImage;
                    }));
                }
                else
                {
                    isOK = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = bitmapImage;
                    }));
                }
                if (!isOK)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }

                //充电检测
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (MessageBox.Show("请确认充电是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)//充电成功
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = bitmapImage;
                    }));
                }
                else
                {
                    isOK = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = bitmapImage;
                    }));
                }
                if (!isOK)
                {
                    StopTest(false, "充电检测不合格！");
                    return;
                }

                #region 晶体检测
                //晶体检测
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Each device step uses the same command byte with its own address built by
                // BytesUtil from a hex string; the strings run in order from the crystal step to
                // the 4G step.
                if (Read(0xec, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = bitmapImage;
                    }));
                }
                else
                {
                    isOK = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = bitmapImage;
                    }));
                }
                if (!isOK)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }
                #endregion

                #region Flash检测
                //Flash检测
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xec, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = bitmapImage;
                    }));
                }
                else
                {
                    isOK = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = bitmapImage;
                    }));
                }
                if (!isOK)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }
                #endregion

                #region USB检测
                //USB检测
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xec, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = bitmapImage;
                    }));
                }
                else
                {
                    isOK = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = bitmapImage;
                    }));
                }
                if (!isOK)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }
                #endregion

                #region 温湿度检测
                //温湿度检测
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xec, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmdPackage))
                {
                    try
                    {
                        // Passes when the third reply field, with any C characters removed, lies
                        // within 5 degrees of the room value either way; with 20 entered, "23.5C"
                        // passes (3.5) and "26C" fails (6).
                        if (Math.Abs(cmdPackage[2].Replace("C", "").ToDouble() - setting_t) <= 5)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_06.Source = bitmapImage;
                            }));
                        }
                        else
                        {
                            isOK = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_06.Source = bitmapImage;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        isOK = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = bitmapImage;
                        }));
                    }
                }
                else
                {
                    isOK = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_06.Source = bitmapImage;
                    }));
                }
                if (!isOK)
                {
                    StopTest(false, "温湿度检测不合格！");
                    return;
                }
                #endregion

                #region 电压检测
                //电压检测
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xec, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = bitmapImage;
                    }));
                }
                else
                {
                    isOK = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_07.Source = bitmapImage;
                    }));
                }
                if (!isOK)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }
                #endregion

                #region 光感检测
                //光感检测
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xec, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = bitmapImage;
                    }));
                }
                else
                {
                    isOK = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = bitmapImage;
                    }));
                }
                if (!isOK)
                {
                    StopTest(false, "光感检测不合格！");
                    return;
                }
                #endregion

                #region 按键检测
                //按键检测
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xec, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmdPackage))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_09.Source = bitmapImage;
                    }));
                }
                else
                {
                    isOK = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = bitmapImage;
                    }));
                }
                if (!isOK)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }
                #endregion

                #region 信号检测
                //4G检测
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xec, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmdPackage))
                {
                    try
                    {
                        // Passes when the third reply field is at least the entered threshold;
                        // with 40 entered, 45 passes, 40 passes and 38 fails.
                        if (cmdPackage[2].ToDouble() >= setting_rssi)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_10.Source = bitmapImage;
                            }));
                        }
                        else
                        {
                            isOK = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_10.Source = bitmapImage;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        isOK = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_10.Source = bitmapImage;
                        }));
                    }
                }
                else
                {
                    isOK = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = bitmapImage;
                    }));
                }
                if (!isOK)
                {
                    StopTest(false, "4G检测不合格！");
                    return;
                }
                #endregion

                #region 功耗
                //功耗
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Power draw is judged by the operator like the LED and charging steps, not read
                // from the device.
                if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)//功耗成功
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_11.Source = bitmapImage;
                    }));
                }
                else
                {
                    isOK = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = bitmapImage;
                    }));
                }
                if (!isOK)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }
                #endregion

                if (isOK)
                {
                    // Reaching this point means all eleven steps passed, since each failure
                    // returned through StopTest.
                    StopTest(true, "检测通过！");
                }
                else
                {
                    StopTest(false, "检测不合格！");
                }
            });
            task.Start();
        }



        /// <summary>
        /// 停止检测
        /// </summary>
        public void StopTest(bool status, string errMsg)
        {
            // A blank message leaves the label as it was, so only the button and IsRunning are
            // reset.
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                ShowErrMsg(status, errMsg);
            }

            // Clearing the flag also ends any Read loop still polling and lets the next USB
            // arrival start a run.
            IsRunning = false;
            // StopTest is called from both the UI thread and the test task, so the button update
            // always goes through the Dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                btnCheck.Content = "开始检测";
                btnCheck.IsEnabled = true;
            }));
        }

        public void ShowErrMsg(bool isOK, string errMsg)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Red is the default and GreenYellow is used for a pass; Test calls this with true
                // and an empty string to clear the label before a run.
                labErrMsg.Foreground = new SolidColorBrush(Colors.Red);
                if (isOK)
                {
                    labErrMsg.Foreground = new SolidColorBrush(Colors.GreenYellow);
                }
                labErrMsg.Content = errMsg;
            }));
        }


        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the flag here ends any Read polling at its next pass, and the running task
            // then stops at the next failed device step.
            lock (runLock)
            {
                if (IsRunning)
                {
                    IsRunning = false;
                    btnCheck.Content = "开始检测";
                    return;
                }
                // Same start sequence as the USB handler: the flag is set and the button disabled
                // before Test, and StopTest undoes both at the end of the run.
                IsRunning = true;
            }
            btnCheck.Content = "正在检测...";
            btnCheck.IsEnabled = false;
            Test();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Removes the WMI watcher registered in the constructor so no arrival callbacks reach
            // a closed window.
            usbWatcher.RemoveUSBEventWatcher();
        }

        public string GetVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }
    }
}
