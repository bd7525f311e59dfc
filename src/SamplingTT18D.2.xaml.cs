/*
 * Runs a production check of a USB data logger from a WPF window. A run starts from the button or
 * when WMI reports a newly inserted USB device. Test reads the temperature, humidity and signal
 * thresholds from the text boxes, then a background task walks eleven steps in a fixed order,
 * marking each step's image as running and then right or error, and stopping at the first failure.
 * Steps are either operator confirmations in message boxes or device queries: Read polls through
 * TM_ReadDeviceData, which opens the device with the native FindDevice, transfers one buffer and
 * closes the handle, and GetCmdPackage splits the text reply into fields. IsRunning is shared by
 * the button, the USB handler, the polling loop and StopTest, which ends each run and re-enables
 * the button.
 */
using System;
using System.CodeDom.Compiler;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using BELROVEL.Utils.HelperUtil;
using System.Reflection;
using System.Threading.Tasks;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UsbConfig
{
    /// <summary>
    /// SamplingTT18D.xaml 的交互逻辑
    /// </summary>
    public partial class SamplingTT18D : Window
    {

        /// <summary>
        /// Identity that the overloads of TM_ReadDeviceData and TM_WriteDeviceData without device
        /// strings pass to FindDevice.
        /// </summary>
        public const string vendor = "Belrovel";
        public const string product = "DataLogger";



        /// <summary>
        /// Native lookup of the device by vendor and product strings; callers pass null for the
        /// version and treat a returned value above zero as an open handle that they must close.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FindDevice(string ven, string product, string ver);


        /// <summary>
        /// Native write of nLength bytes from pData with command id cmd_id, starting at nStartAddr;
        /// TM_WriteDeviceData passes the bool result straight back.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);



        /// <summary>
        /// Native read counterpart that fills pData in place, which is why the managed wrappers
        /// take the buffer by ref and size the transfer from its length.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);




        /// <summary>
        /// Releases the handle returned by FindDevice after each single transfer.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);


        [DllImport("msvcrt.dll")]
        private static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);


        /// <summary>
        /// True from the moment a run is claimed until StopTest; Read polls it, so clearing it
        /// makes a pending device poll give up after its current pause.
        /// </summary>
        public bool IsRunning = false;

        /// <summary>
        /// Serialises the check-and-set of IsRunning between the button handler and the USB event
        /// handler, so only one of them claims a run when both fire at once.
        /// </summary>
        private readonly object runLock = new object();

        private USBWatcher usbWatcher = new USBWatcher();
        /// <summary>
        /// Time of the last accepted insertion event; starting five seconds in the past lets the
        /// very first insertion pass the five-second debounce in USBEventHandler.
        /// </summary>
        private DateTime LastIn = DateTime.Now.AddSeconds(-5);

        /// <summary>
        /// The same handler is registered for both insertion and removal and tells them apart by
        /// the WMI event class name; Window_Closing removes the watcher again.
        /// </summary>
        public SamplingTT18D()
        {
            InitializeComponent();

            // The title shows the three-part version from GetVersion, and the USB event messages
            // later overwrite it.
            Title = string.Format("TT18D 生产检测工具 V{0}", GetVersion());

            //监测USB插入
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));
        }


        /// <summary>
        /// Touches the UI only through Dispatcher.BeginInvoke, so it does not depend on being
        /// called on the UI thread.
        /// </summary>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {

            // Set only when this event claimed the run under runLock; the run itself is launched
            // after the lock is released.
            bool isStart = false;
            // Insertions less than five seconds after the last accepted one are dropped without
            // even updating the title: with LastIn at t, an event at t+3 s gives 3 < 5 and
            // returns, while one at t+6 s is accepted and becomes the new LastIn.
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                //设备插入
                if ((DateTime.Now - LastIn).TotalSeconds < 5)
                {
                    return;
                }
                LastIn = DateTime.Now;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Title = "检测到新USB设备插入";
                }));

                // If a run is already in progress, the insertion only changes the title and no
                // second run is started.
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
                //设备拔出

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A removal only updates the title; it neither clears IsRunning nor stops a
                    // run in progress.
                    Title = "检测到USB设备拔出";
                }));

            }

            if (isStart)
            {
                IsRunning = true;
                // Test is dispatched to the UI thread because it reads the text boxes directly;
                // the button is disabled first, so the operator cannot click it while the run is
                // active.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCheck.Content = "正在检测...";
                    btnCheck.IsEnabled = false;
                    Test();
                }));
            }

        }




        /// <summary>
        /// A fresh handle is opened and closed on every call, so nothing stays open between
        /// transfers; any exception, including one from the native call or a null buffer, is
        /// swallowed and reported as false, the same as a device that was not found or a failed
        /// read.
        /// </summary>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                IntPtr h = FindDevice(vendor, product, null);
                // A zero or negative value means no device matched, and the method returns false
                // without calling SendHReadData.
                if (h.ToInt32() > 0)
                {
                    bool result = SendHReadData(h, cmd, bytes, bytes.Length, addr);
                    CloseHandle(h);
                    return result;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// 按照设备信息查询相匹配的设备数据
        /// </summary>
        /// <param name="deviceVendor">设备标识码</param>
        /// <param name="deviceProduct">产品码</param>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            // Same as the overload above, but with caller-supplied vendor and product strings
            // instead of the class constants.
            try
            {
                IntPtr h = FindDevice(deviceVendor, deviceProduct, null);
                if (h.ToInt32() > 0)
                {
                    bool result = SendHReadData(h, cmd, bytes, bytes.Length, addr);
                    CloseHandle(h);
                    return result;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }



        /// <summary>
        /// Write counterpart of TM_ReadDeviceData: the whole array is sent starting at addr, and a
        /// missing device, a failed write or any exception all give false.
        /// </summary>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                IntPtr h = FindDevice(vendor, product, null);
                if (h.ToInt32() > 0)
                {
                    bool result = SendHWriteData(h, cmd, bytes, bytes.Length, addr);
                    CloseHandle(h);
                    return result;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// 按照设备信息向相匹配的设备写入数据
        /// </summary>
        /// <param name="deviceVendor">设备标识码</param>
        /// <param name="deviceProduct">产品码</param>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            // Caller-supplied vendor and product; otherwise identical to the write overload above.
            try
            {
                IntPtr h = FindDevice(deviceVendor, deviceProduct, null);
                if (h.ToInt32() > 0)
                {
                    bool result = SendHWriteData(h, cmd, bytes, bytes.Length, addr);
                    CloseHandle(h);
                    return result;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }



        /// <summary>
        /// Extracts the comma-separated fields of a reply framed as "*CMD,...#"; for example
        /// "*CMD,X,OK,25C,60%#" followed by zero padding gives ["X","OK","25C","60%"], and any
        /// exception, such as from a null input, yields null.
        /// </summary>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                int s = cmd.IndexOf("*CMD,");
                int e = cmd.IndexOf("#");

                // A missing marker, or a first "#" that comes before "*CMD,", yields null, which
                // Read treats like an unparseable reply.
                if (s == -1 || e == -1 || s > e)
                {
                    return null;
                }

                // The text is cut to the span between the markers before the prefix is dropped, so
                // the "#" and anything after it, such as the padding of the read buffer, never
                // reach Split; "*CMD,#" gives a single empty field.
                string tmp = cmd.Substring(s, e - s).Substring("*CMD,".Length);
                return tmp.Split(new char[] { ',' });
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// Polls the device until its reply reports OK or FAIL, IsRunning is cleared, or 20 counted
        /// attempts pass. Field 1 of the reply is the status and is compared case-insensitively.
        /// cmdPackage is assigned only on OK, so on false it keeps whatever the caller passed in.
        /// </summary>
        public bool Read(byte cmd, int addr, ref string[] cmdPackage)
        {
            int num = 0;
            bool result = false;
            while (IsRunning)
            {
                if (num >= 20)
                {
                    break;
                }

                // A new 50-byte buffer is used on each attempt; all 50 bytes are decoded as ASCII,
                // and GetCmdPackage discards everything outside the markers.
                byte[] bs = new byte[50];

                if (TM_ReadDeviceData(cmd, addr, ref bs))
                {
                    string[] ss = GetCmdPackage(Encoding.ASCII.GetString(bs, 0, bs.Length));
                    if (ss != null && ss.Length >= 2)
                    {
                        if (ss[1].ToUpper() == "OK")
                        {
                            result = true;
                            cmdPackage = ss;
                            break;
                        }
                        else if (ss[1].ToUpper() == "FAIL")
                        {
                            // FAIL stops polling at once with false, rather than waiting out the
                            // remaining attempts.
                            break;
                        }
                        else if (ss[1].ToUpper() == "ING")
                        {
                            // "ING" waits a second and retries without incrementing num, so a
                            // device that keeps answering ING is polled for as long as IsRunning
                            // stays true.
                            Thread.Sleep(1000);
                            continue;
                        }
                    }
                }

                // Reached after a failed transfer, an unparseable reply, fewer than two fields or
                // an unknown status; each of these costs one of the 20 attempts, so a run of such
                // failures gives up after about 20 seconds.
                num++;
                Thread.Sleep(1000);
            }
            return result;
        }


        /// <summary>
        /// Must be called on the UI thread because it reads txtTemp, txtRH and txtRssi directly.
        /// Callers set IsRunning and disable the button beforehand, and each return path, including
        /// validation failures, calls StopTest to undo that.
        /// </summary>
        public void Test()
        {

            // Parsing overwrites these defaults; blank input and parse failures both end the run
            // before the task starts.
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
                    StopTest(false, "请设置4G信号值！");
                    return;
                }
                // Parsed as an integer although stored as a double, so a value such as "40.5" is
                // rejected as a format error.
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "4G 信号值设置有误！");
                return;
            }






            // Clears the message label before the new run.
            ShowErrMsg(true, "");

            // The steps run on a pool thread so that the polling in Read, which pauses a second
            // per attempt, does not freeze the window; from here on, UI changes go through the
            // Dispatcher.
            new Task(() =>
            {

                // This call is waited on, so all eleven images are back to Waiting before the
                // first step sets its Running image; the later BeginInvoke calls are not waited on
                // and apply in the order they were queued.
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


                // A failing step sets isDone to false, and the check right after it ends the run
                // with that step's message, so later steps never run.
                bool isDone = true;
                string[] cmdPackage = null;


                #region LED检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Operator confirmation step: Yes passes, No fails.
                if (MessageBox.Show("请确认LED是否正常？","请确认",MessageBoxButton.YesNo,MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = bitmap;
                    }));
                }
                else
                {
                    isDone = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = bitmap;
                    }));
                }

                if (!isDone)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }
                #endregion


                #region 充电检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Same confirmation pattern as the LED step.
                if (MessageBox.Show("请确认充电是否正常？","请确认",MessageBoxButton.YesNo,MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = bitmap;
                    }));
                }
                else
                {
                    isDone = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = bitmap;
                    }));
                }

                if (!isDone)
                {
                    StopTest(false, "充电检测不合格！");
                    return;
                }
                #endregion





                #region 晶体检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Device step: passes when Read gets an OK reply for command 236 at the address
                // built from this hex string; each device step uses the same command with a
                // different address.
                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = bitmap;
                    }));
                }
                else
                {
                    isDone = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = bitmap;
                    }));
                }

                if (!isDone)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }
                #endregion


                #region Flash检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = bitmap;
                    }));
                }
                else
                {
                    isDone = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = bitmap;
                    }));
                }

                if (!isDone)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }
                #endregion




                #region USB检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = bitmap;
                    }));
                }
                else
                {
                    isDone = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = bitmap;
                    }));
                }

                if (!isDone)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }
                #endregion



                #region 温湿度检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Besides OK, the reply must carry a temperature in field 2 and a humidity in
                // field 3.
                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmdPackage))
                {
                    try
                    {
                        // Field 2 without its "C" must be within 5 of the entered temperature, and
                        // field 3 without its "%" within 10 of the entered humidity, both bounds
                        // inclusive; with 20 and 20 entered, "25C" passes (|25-20| = 5) but "60%"
                        // fails (|60-20| = 40).
                        if (Math.Abs(Convert.ToDouble(cmdPackage[2].Replace("C", "")) - setting_t) <= 5 && Math.Abs(Convert.ToDouble(cmdPackage[3].Replace("%", "")) - setting_rh) <= 10)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_06.Source = bitmap;
                            }));
                        }
                        else
                        {
                            isDone = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_06.Source = bitmap;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        // A reply with fewer than four fields or non-numeric values throws above
                        // and counts as a failure of this step.
                        isDone = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = bitmap;
                        }));
                    }

                }
                else
                {
                    isDone = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_06.Source = bitmap;
                    }));
                }

                if (!isDone)
                {
                    StopTest(false, "温湿度检测不合格！");
                    return;
                }
                #endregion



                #region 电压检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The voltage, light and key steps pass on an OK reply alone; the values in the
                // reply are not checked.
                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = bitmap;
                    }));
                }
                else
                {
                    isDone = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_07.Source = bitmap;
                    }));
                }

                if (!isDone)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }
                #endregion



                #region 光感检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = bitmap;
                    }));
                }
                else
                {
                    isDone = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = bitmap;
                    }));
                }

                if (!isDone)
                {
                    StopTest(false, "光感检测不合格！");
                    return;
                }
                #endregion



                #region 按键检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_09.Source = bitmap;
                    }));
                }
                else
                {
                    isDone = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = bitmap;
                    }));
                }

                if (!isDone)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }
                #endregion



                #region 4G检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmdPackage))
                {
                    try
                    {
                        // The value in field 2 must be at least the entered threshold, so with 40
                        // entered, 38 fails and 40 passes; a missing or non-numeric field fails
                        // through the catch.
                        if (Convert.ToDouble(cmdPackage[2]) >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_10.Source = bitmap;
                            }));
                        }
                        else
                        {
                            isDone = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_10.Source = bitmap;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        isDone = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_10.Source = bitmap;
                        }));
                    }
                }
                else
                {
                    isDone = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = bitmap;
                    }));
                }

                if (!isDone)
                {
                    StopTest(false, "4G检测不合格！");
                    return;
                }
                #endregion



                #region 功耗检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
               
                // The last step is again an operator confirmation.
                if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_11.Source = bitmap;
                    }));
                }
                else
                {
                    isDone = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = bitmap;
                    }));
                }

                if (!isDone)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }
                #endregion




                if (isDone)
                {
                    // The passing result is shown in the GreenYellow colour of ShowErrMsg.
                    StopTest(true, "检测通过！");
                }
                else
                {
                    StopTest(false, "检测不合格！");
                }

                return;


            }).Start();
        }

        /// <summary>
        /// Ends a run from either thread. A non-blank message is shown green when status is true
        /// and red otherwise, while a blank or whitespace message leaves the previous label text in
        /// place. IsRunning is cleared directly, and the button is reset through the Dispatcher.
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
        /// Always queued to the UI thread, so the test task can call it; red is set first and
        /// replaced by GreenYellow only when isOK is true.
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
        /// Under runLock it either claims a new run and calls Test on this UI thread, or, if a run
        /// is in progress, clears IsRunning so pending polls in Read stop; the lock covers only
        /// validation and the task start, not the run itself.
        /// </summary>
        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {

            lock (runLock)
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
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Removes the USB watcher that the constructor registered.
            usbWatcher.RemoveUSBEventWatcher();
        }


        public string GetVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }



    }
}
