/*
 * Runs a production check of a USB-attached logger. The operator enters the ambient temperature,
 * the humidity and a WiFi signal threshold, and a check starts either from the button or from a
 * USB insertion event. Test validates those inputs on the caller's thread, then runs eleven steps
 * in a fixed order on a background task. Some steps are answered by the operator through Yes/No
 * dialogs; others poll the device through Read, which opens the device through the native SCSI.dll
 * calls on every attempt and parses a "*CMD,...#" reply. The shared IsRunning flag gates starting
 * a check and lets StopTest or the button end a polling loop, and every control update is
 * marshalled through the Dispatcher.
 */
using System;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UsbConfig
{
    /// <summary>
    /// SamplingWF501.xaml 的交互逻辑
    /// </summary>
    public partial class SamplingWF501 : Window
    {
        /// <summary>
        /// The parameterless-vendor overloads of TM_ReadDeviceData and TM_WriteDeviceData use these
        /// two constants to locate the device through FindDevice.
        /// </summary>
        public const string vendor = "Tzone";
        public const string product = "DataLogger";

        /// <summary>
        /// USB监听器
        /// </summary>
        USBWatcher usbWatcher = new USBWatcher();

        /// <summary>
        /// 是否正在进行检测
        /// </summary>
        public bool IsRunning = false;

        /// <summary>
        /// Builds the window, puts the assembly version into the title, and registers for USB
        /// notifications so that plugging in a device can start a check without pressing the
        /// button.
        /// </summary>
        public SamplingWF501()
        {
            InitializeComponent();
            Title = string.Format("WF501 生产检测工具 V{0}", GetVersion());

            // USBEventHandler is passed as both callbacks, so the handler itself tells creation
            // from deletion by the event class name. The three-second span is handed to the
            // watcher as is.
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));
        }

        /// <summary>
        /// Holds the time of the last accepted insertion. It starts five seconds in the past so
        /// that the very first insertion passes the five-second debounce in USBEventHandler.
        /// </summary>
        private DateTime LastIn = DateTime.Now.AddSeconds(-5);

        /// <summary>
        /// 事件委托处理程序
        /// </summary>
        /// <param name="sender">USBWatcher对象引用</param>
        /// <param name="e">EventArrivedEventArgs对象引用</param>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            // This stays false for deletions, for debounced insertions and while a check is
            // already running, so only a fresh insertion on an idle window starts Test.
            var isStart = false;

            // WMI reports arrivals and removals as instance creation and deletion events, and the
            // class name of the delivered event selects the branch.
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                // A single plug-in can raise several creation events. For example, events at t=0s,
                // t=3s and t=6s give accepted, dropped, accepted, because only the gap since the
                // last accepted event counts.
                if ((DateTime.Now - LastIn).TotalSeconds < 5)
                {
                    return;
                }
                LastIn = DateTime.Now;

                // 触发为插入事件

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Title = "检测到新USB设备插入";
                }));

                // A check that is already in progress is not restarted; only the title changes.
                if (!IsRunning)
                {
                    isStart = true;
                }
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                // 触发为拔出事件

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Title = "检测到USB设备拔出";
                }));
            }

            // Removing a device only changes the title. It does not stop a running check; a Read
            // in progress keeps retrying until its own limits are reached.
            if (isStart)
            {
                // IsRunning is set here on the event thread, before the UI work is queued, so an
                // insertion arriving before the dispatched block runs already sees a running
                // check.
                IsRunning = true;
                // Test reads the text boxes and touches the button, so it is started through the
                // Dispatcher rather than on the watcher's thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCheck.Content = "正在检测...";
                    btnCheck.IsEnabled = false;
                    Test();
                }));
            }
        }

        #region 设备数据通信
        /// <summary>
        /// FindDevice returns a handle that each TM_ methods caller checks for a positive value and
        /// closes with CloseHandle after a single read or write.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FindDevice(string ven, string product, string ver);

        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
        static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);

        /// <summary>
        /// 从设备读取数据
        /// </summary>
        /// <param name="cmd">CMD</param>
        /// <param name="addr">地址</param>
        /// <param name="bytes">要读取的字节长度</param>
        /// <returns>返回设备中读取的数据</returns>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            // Each call finds, uses and closes the device on its own, so no handle is kept between
            // calls and a replug between calls is picked up.
            try
            {
                // 根据供应商和产品平台查找设备
                IntPtr hnd = FindDevice(vendor, product, null);
                // A non-positive handle means no matching device was found. That case falls
                // through to return false without calling CloseHandle.
                if (hnd.ToInt32() > 0)
                {
                    // bytes.Length is passed as the transfer length, so the caller sizes the
                    // request by the array it supplies; Read passes a 50-byte buffer and decodes
                    // whatever it holds afterwards.
                    bool ret = SendHReadData(hnd, cmd, bytes, bytes.Length, addr);
                    // The handle is closed before the result is returned, whether or not the read
                    // succeeded.
                    CloseHandle(hnd);
                    return ret;
                }
            }
            catch (Exception)
            {
            }
            // This is reached both when no device is found and when any exception, such as a
            // failed native load, is swallowed above, so callers only ever see false.
            return false;
        }

        /// <summary>
        /// 从设备读取数据
        /// </summary>
        /// <param name="deviceVendor">供应商名称</param>
        /// <param name="deviceProduct">产品名称</param>
        /// <param name="cmd">CMD</param>
        /// <param name="addr">地址</param>
        /// <param name="bytes">要读取的字节长度</param>
        /// <returns>返回设备中读取的数据</returns>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            // Same flow as the overload above, but the vendor and product are given by the caller
            // instead of the class constants.
            try
            {
                // 根据供应商和产品平台查找设备
                IntPtr hnd = FindDevice(deviceVendor, deviceProduct, null);
                if (hnd.ToInt32() > 0)
                {
                    bool ret = SendHReadData(hnd, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hnd);
                    return ret;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// 向设备写入数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            // Mirrors TM_ReadDeviceData, sending the whole array to the device at addr with a
            // single handle opened and closed for this call.
            try
            {
                // 查找设备
                IntPtr hnd = FindDevice(vendor, product, null);
                if (hnd.ToInt32() > 0)
                {
                    bool ret = SendHWriteData(hnd, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hnd);
                    return ret;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// 向设备写入数据
        /// </summary>
        /// <param name="deviceVendor">供应商名称</param>
        /// <param name="deviceProduct">产品名称</param>
        /// <param name="cmd">CMD</param>
        /// <param name="addr">地址</param>
        /// <param name="bytes">要写入设备的数据</param>
        /// <returns>成功返回true,失败返回false</returns>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            // Write variant with a caller-chosen vendor and product; it returns false on no device
            // or on any exception.
            try
            {
                // 查找设备
                IntPtr hnd = FindDevice(deviceVendor, deviceProduct, null);
                if (hnd.ToInt32() > 0)
                {
                    bool ret = SendHWriteData(hnd, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hnd);
                    return ret;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        #endregion

        /// <summary>
        /// 解析出自定义用户协议的数据
        /// </summary>
        /// <param name="cmd">自定义的数据包</param>
        /// <returns>去掉头和尾的数据包</returns>
        public string[] GetCmdPackage(string cmd)
        {
            // Example: "*CMD,EC,OK,25C,60%#" yields ["EC","OK","25C","60%"]. The marker and the
            // '#' are dropped, and Read looks at element 1 for the status.
            try
            {
                var start = cmd.IndexOf("*CMD,");
                // Only the first '#' counts, so any bytes after it, such as unused zero bytes at
                // the end of the read buffer, are ignored.
                var end = cmd.IndexOf("#");

                // A missing start marker, a missing '#', or a '#' that comes before the marker all
                // give null, which Read treats as a failed attempt.
                if (start == -1 || end == -1 || start > end)
                {
                    return null;
                }
                // The text between the marker and the '#' is split on every comma, so an empty
                // field yields an empty element rather than being skipped.
                return cmd.Substring(start, end - start).Substring("*CMD,".Length).Split(',');
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// 读数据
        /// </summary>
        /// <param name="cmd">指令</param>
        /// <param name="addr">地址</param>
        /// <param name="cmdPackage">指令包</param>
        /// <returns>成功：true/失败：false</returns>
        public bool Read(byte cmd, int addr, ref string[] cmdPackage)
        {
            // 循环进行状态检测
            int errCount = 0;
            // reVal only turns true on an "OK" reply, and cmdPackage is assigned only then, so on
            // failure the caller's array keeps its previous value.
            var reVal = false;
            // The loop also ends as soon as IsRunning is cleared, by StopTest or by the button,
            // and then returns false.
            while (IsRunning)
            {
                // This caps the number of unusable replies, not the total time: each miss costs
                // about one second, so a silent device fails after roughly 20 seconds.
                if (errCount >= 20)
                {
                    break;
                }

                // 读取port数据
                var b = new byte[50];
                // A fresh 50-byte buffer per attempt means leftover text from an earlier reply
                // cannot be parsed again.
                if (TM_ReadDeviceData(cmd, addr, ref b))
                {
                    string[] package = GetCmdPackage(Encoding.ASCII.GetString(b, 0, b.Length));
                    // At least two fields are needed because the status word is the second one.
                    if (package != null && package.Length >= 2)
                    {
                        // Status words are compared case-insensitively via ToUpper.
                        if (package[1].ToUpper() == "OK")
                        {
                            reVal = true;
                            cmdPackage = package;
                            break;
                        }
                        else if (package[1].ToUpper() == "FAIL")
                        {
                            break;
                        }
                        else if (package[1].ToUpper() == "ING")
                        {
                            // "ING" means still in progress. It waits and retries without raising
                            // errCount, so a device that keeps answering this holds the step open
                            // as long as IsRunning stays true.
                            Thread.Sleep(1000); // 进行中，稍等一会继续
                            continue;
                        }
                    }
                }

                // A failed read, an unparsable reply or an unknown status word each count as one
                // error.
                errCount++;
                Thread.Sleep(1000);
            }

            return reVal;
        }

        /// <summary>
        /// 进行检测
        /// </summary>
        public void Test()
        {
            // These starting values never reach the checks: each input is either parsed from its
            // text box or the method returns early.
            double setting_t = 20;
            double setting_rh = 20;
            // Each input is checked on the calling thread before any background work starts. Every
            // rejection goes through StopTest, which clears IsRunning and re-enables the button
            // that the caller disabled.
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
                // ToInt32 rejects fractional text, so an entry like "40.5" takes the catch branch
                // and shows the format error, although the threshold is stored as a double.
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "WiFi 信号值设置有误！");
                return;
            }

            // Clears any message left by the previous run; an empty text with status true leaves
            // the label blank.
            ShowErrMsg(true, "");

            // The steps block on dialogs and on one-second polling sleeps, so they run on a task
            // to keep the window responsive.
            new Task(() =>
            {
                // Wait blocks the task until every indicator has been reset. Without it, the reset
                // could be queued after a step's first status update and overwrite it.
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
                })).Wait();

                // 标志检测是否通过
                var ok = true;

                // This one array is shared by all device steps. Read replaces it only on an "OK"
                // reply, and the sensor and WiFi steps read their values from it right after such
                // a reply.
                string[] package = null;

                // 指示灯
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Manual steps block the task until the operator answers; Yes passes the step and
                // No fails it.
                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = img0;
                    }));
                }
                else
                {
                    ok = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = img0;
                    }));
                }
                // Every step follows the same pattern: on failure StopTest reports the step's own
                // message and the task returns, so later indicators stay on the waiting image.
                if (!ok)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }

                // 充电
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (MessageBox.Show("请确认充电是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = img0;
                    }));
                }
                else
                {
                    ok = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = img0;
                    }));
                }
                if (!ok)
                {
                    StopTest(false, "充电检测不合格！");
                    return;
                }

                // 晶体
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Device steps all send command 0xEC and differ only in the address built from the
                // hex text; each step passes as soon as Read returns true.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref package))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = img0;
                    }));
                }
                else
                {
                    ok = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = img0;
                    }));
                }
                if (!ok)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }


                // Flash
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref package))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = img0;
                    }));
                }
                else
                {
                    ok = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = img0;
                    }));
                }
                if (!ok)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }

                // 通信

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref package))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = img0;
                    }));
                }
                else
                {
                    ok = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = img0;
                    }));
                }
                if (!ok)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }


                // 传感器
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Besides an "OK" status, the sensor step also checks the reported values against
                // the operator's settings.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref package))
                {
                    try
                    {
                        // A reply of more than three fields carries humidity as well as
                        // temperature, so both are checked; otherwise only the temperature is.
                        if (package.Length > 3)// 带温湿度
                        {
                            // Temperature must be within 5 and humidity within 10 of the settings.
                            // Example: with 20 and 20 entered, "23.5C" passes (3.5), but "32%"
                            // fails (12).
                            if (Math.Abs(Convert.ToDouble(package[2].Replace("C", "")) - setting_t) <= 5 && Math.Abs(Convert.ToDouble(package[3].Replace("%", "")) - setting_rh) <= 10)
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                    img_06.Source = img0;
                                }));
                            }
                            else
                            {
                                ok = false;
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                    img_06.Source = img0;
                                }));
                            }
                        }
                        else
                        {
                            // Reached with three fields or fewer. If the reply has no third field,
                            // the index throws and the catch below marks the step failed.
                            if (Math.Abs(Convert.ToDouble(package[2].Replace("C", "")) - setting_t) <= 5)
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                    img_06.Source = img0;
                                }));
                            }
                            else
                            {
                                ok = false;
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                    img_06.Source = img0;
                                }));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any unparsable value or missing field fails the step instead of ending
                        // the task with an exception.
                        ok = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = img0;
                        }));
                    }
                }
                else
                {
                    ok = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_06.Source = img0;
                    }));
                }
                if (!ok)
                {
                    StopTest(false, "传感器检测不合格！");
                    return;
                }

                // 屏幕
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (MessageBox.Show("请确认LCD是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = img0;
                    }));
                }
                else
                {
                    ok = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_07.Source = img0;
                    }));
                }
                if (!ok)
                {
                    StopTest(false, "LCD检测不合格！");
                    return;
                }

                // 蜂鸣器
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (MessageBox.Show("请确认蜂鸣器是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = img0;
                    }));
                }
                else
                {
                    ok = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = img0;
                    }));
                }
                if (!ok)
                {
                    StopTest(false, "蜂鸣器检测不合格！");
                    return;
                }

                // 电池电压
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref package))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_09.Source = img0;
                    }));
                }
                else
                {
                    ok = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = img0;
                    }));
                }
                if (!ok)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }

                // 按键
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref package))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_10.Source = img0;
                    }));
                }
                else
                {
                    ok = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = img0;
                    }));
                }
                if (!ok)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }

                // WiFi
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The WiFi step passes only if the third field, read as a number, is at least the
                // threshold. Example: with 40 entered, 45 passes and 38 fails; a non-numeric field
                // falls into the catch.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref package))
                {
                    try
                    {
                        if (Convert.ToDouble(package[2]) >= setting_rssi)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var img0 = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_11.Source = img0;
                            }));
                        }
                        else
                        {
                            ok = false;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_11.Source = img0;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        ok = false;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_11.Source = img0;
                        }));
                    }
                }
                else
                {
                    ok = false;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var img0 = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = img0;
                    }));
                }
                if (!ok)
                {
                    StopTest(false, "WiFi检测不合格！");
                    return;
                }

                // Reports the overall result. A true status makes ShowErrMsg draw the text in
                // green-yellow instead of red.
                if (ok)
                {
                    StopTest(true, "检测通过！");
                }
                else
                {
                    StopTest(false, "检测不合格！");
                }
            }).Start();
        }

        /// <summary>
        /// 停止监测
        /// </summary>
        /// <param name="status">监测状态</param>
        /// <param name="errMsg">监测反馈信息</param>
        public void StopTest(bool status, string errMsg)
        {
            // A blank message leaves the label as it is, while the run state is still reset.
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                ShowErrMsg(status, errMsg);
            }

            // Clearing the flag directly, even from the task thread, makes any Read loop still
            // running exit on its next check and allows the next USB insertion to start a check.
            IsRunning = false;
            // The button is restored through the Dispatcher because StopTest is called from both
            // the UI thread and the background task.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                btnCheck.Content = "开始检测";
                btnCheck.IsEnabled = true;
            }));
        }

        /// <summary>
        /// 显示错误信息
        /// </summary>
        /// <param name="errMsg"></param>
        public void ShowErrMsg(bool isOK, string errMsg)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Red is set first and replaced only when isOK is true, so any failure message
                // shows in red.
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
            // The stop branch only clears the flag and the caption. A running Read notices the
            // flag, returns false, and the step fails through StopTest, which re-enables the
            // button.
            if (this.IsRunning)
            {
                this.IsRunning = false;
                this.btnCheck.Content = "开始检测";
            }
            else
            {
                // This mirrors the USB start path: the flag is set before Test so that an
                // insertion event in the meantime does not start a second check.
                this.IsRunning = true;
                this.btnCheck.Content = "正在检测...";
                this.btnCheck.IsEnabled = false;
                Test();
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Removes the USB subscription when the window closes, so no further callbacks reach
            // this window.
            usbWatcher.RemoveUSBEventWatcher();
        }

        // 获取版本号(注意：去掉后三位才是发布的真正版本号)
        public string GetVersion()
        {
            // Reads the version of the entry assembly, meaning the executable that started the
            // process, not necessarily the assembly that contains this class.
            var v = Assembly.GetEntryAssembly().GetName().Version;
            return v.ToString(3);
        }
    }
}
