/*
 * Runs a fixed production test sequence on a tracker connected over USB and records the outcome
 * per device IMEI. A WMI USB watcher, or the start button, sets IsRunning and calls Test on the UI
 * thread. Test checks the limits typed by the operator, then runs sixteen steps in order on a
 * background task. Most steps talk to the unit through the SCSI.dll read call: Read polls until
 * the unit answers OK or FAIL, GetCmdPackage splits the reply into fields, and ReadIMEI polls for
 * the identifier. StopTest ends every run, both early exits and full passes; it shows the message,
 * appends a CSV row through SaveLog when an IMEI is known, and re-enables the button.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UsbConfig
{
    public partial class SamplingTT19 : Window
    {
        /// <summary>
        /// 设备vendor
        /// </summary>
        public const string vendor = "Tzone";
        /// <summary>
        /// 设备product
        /// </summary>
        public const string product = "DataLogger";

        /// <summary>
        /// FindDevice looks up the unit by vendor and product strings and returns a handle that the
        /// callers treat as valid only when it is positive. Every call in this class passes null
        /// for the version string.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern System.IntPtr FindDevice(string ven, string product, string ver);

        /// <summary>
        /// Sends the bytes in pData to the unit for command cmd_id at start address nStartAddr;
        /// nLength is always the full buffer length.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool SendHWriteData(System.IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// Fills pData in place with up to nLength bytes read for command cmd_id at nStartAddr, and
        /// returns whether the transfer succeeded.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool SendHReadData(System.IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// Releases the handle from FindDevice; each TM_ call closes its own handle right after one
        /// transfer.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(System.IntPtr hObject);

        [DllImport("msvcrt.dll")]
        private static extern System.IntPtr memcpy(System.IntPtr dest, System.IntPtr src, long size);

        /// <summary>
        /// 当前是否正在执行测试
        /// </summary>
        public bool IsRunning = false;
        private readonly object runLock = new object();

        /// <summary>
        /// 检测项目状态
        /// </summary>
        public string[] IsPasses { get; set; }

        /// <summary>
        /// 监听实例
        /// </summary>
        private USBWatcher usbWatcher = null;

        /// <summary>
        /// 设备IMEI
        /// </summary>
        public string IMEI
        {
            get;
            set;
        } = string.Empty;

        /// <summary>
        /// Builds the window and starts watching USB events, so that plugging in a unit can start a
        /// test without a click.
        /// </summary>
        public SamplingTT19()
        {
            InitializeComponent();

            // The title keeps this fixed text until the first USB event replaces it.
            Title = string.Format("TT19 生产检测工具 V{0}", GetVersion());

            usbWatcher = new USBWatcher();

            // The same handler is registered for both callbacks, with a three-second TimeSpan.
            // USBEventHandler tells insertion from removal by the event class name.
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0,0, 3));
        }

        /// <summary>
        /// Starts five seconds in the past so that the very first insertion passes the five-second
        /// debounce in USBEventHandler.
        /// </summary>
        private DateTime LastIn = DateTime.Now.AddSeconds(-5);

        /// <summary>
        /// Runs on a WMI event thread, so every change to the UI goes through the Dispatcher. An
        /// insertion event that comes more than five seconds after the last one starts Test, unless
        /// a run is already going. A removal event only changes the title and never stops a run.
        /// </summary>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
                bool BeginTest = false;
                if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
                {
                    if((DateTime.Now - LastIn).TotalSeconds < 5)
                    {
                        return;//5秒内只响应一次
                    }

                    // The timestamp is updated even when a test is already running, so every
                    // insertion restarts the five-second window.
                    LastIn = DateTime.Now;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        Title = "检测到新USB设备插入";
                    }));

                    lock (runLock)
                    {
                        if (IsRunning == false)
                        {
                            BeginTest = true;
                            IsRunning = true;
                        }
                    }
                }
                else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        Title = "检测到USB设备拔出";
                    }));
                }

                // IsRunning is set here, on the event thread, before the dispatched work runs, so
                // a second event that arrives before Test starts also sees a run in progress.
                if (BeginTest)
                {
                    IsRunning = true;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        btnCheck.Content = "正在检测...";
                        btnCheck.IsEnabled = false;
                        // Test has to start on the UI thread because it reads the parameter
                        // TextBoxes directly before it hands work off to a task.
                        Test();
                    }));
                }
        }

        /// <summary>
        /// Reads from the default Tzone/DataLogger unit. Each call opens a handle, does one
        /// transfer and closes the handle, so no handle is held between test steps. Any exception,
        /// or a handle that is not positive, gives false. The caller's array is filled in place,
        /// and its length sets how many bytes are asked for.
        /// </summary>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                System.IntPtr hDrive = System.IntPtr.Zero;
                hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool b = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return b;
                }
                return false;
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Works like the overload above, but finds the unit by the vendor and product strings the
        /// caller passes instead of the class constants.
        /// </summary>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            try
            {
                System.IntPtr hDrive = System.IntPtr.Zero;
                hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool b = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return b;
                }
                return false;
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Writes the whole of bytes to the default unit with the same open, transfer and close
        /// pattern as TM_ReadDeviceData; it returns false on a missing handle or an exception.
        /// </summary>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            try
            {
                System.IntPtr hDrive = System.IntPtr.Zero;
                hDrive = FindDevice(vendor, product, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool b = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return b;
                }
                return false;
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Works like the write overload above, but finds the unit by the vendor and product
        /// strings the caller passes.
        /// </summary>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            try
            {
                System.IntPtr hDrive = System.IntPtr.Zero;
                hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    bool b = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return b;
                }
                return false;
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Takes the text between the first "*CMD," and the first "#" and splits it on commas. For
        /// example, "*CMD,A,OK,25.3C,61%#" followed by zero bytes becomes ["A","OK","25.3C","61%"].
        /// Cutting at "#" also drops the padding left over from the fixed 50-byte read buffer. It
        /// returns null when either marker is missing, when "#" comes first, or when an exception
        /// occurs.
        /// </summary>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                int indexOfStart = cmd.IndexOf("*CMD,");
                int indexOfEnd = cmd.IndexOf("#");
                if (indexOfStart == -1 || indexOfEnd == -1 || indexOfStart > indexOfEnd)
                {
                    return null;//格式不对
                }

                // Cutting off the "*CMD," prefix means field 1 of the result holds the status word
                // that Read and ReadIMEI check.
                string body = cmd.Substring(indexOfStart, indexOfEnd - indexOfStart);
                body = body.Substring("*CMD,".Length);
                return body.Split(new char[] { ',' });
            }
            catch (System.Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Polls one test command once per second and returns true only when the reply status is
        /// OK. On true, cmdPackage holds the split fields, and fields 2 and beyond hold the
        /// measured values. A FAIL reply returns false at once. Failed reads, unparsable replies
        /// and unknown status words use up one of 20 counted attempts, about 20 seconds in all. An
        /// ING reply waits a second without counting, so polling goes on while the unit keeps
        /// answering ING and IsRunning stays true.
        /// </summary>
        public bool Read(byte cmd, int addr, ref string[] cmdPackage)
        {
            int len = 0;
            bool status = false;
            while (IsRunning == true)
            {
                if (len >= 20)
                {
                    break;
                }

                // A new 50-byte buffer is made on every pass so that no bytes from a longer
                // earlier reply are left over.
                byte[] read = new byte[50];
                if (TM_ReadDeviceData(cmd, addr, ref read))
                {
                    string[] array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(read, 0, read.Length));
                    if (array != null && array.Length >= 2)
                    {
                        // Status words are compared in upper case, so "ok", "Ok" and "OK" all
                        // count as success.
                        if (array[1].ToUpper() == "OK")
                        {
                            status = true;
                            cmdPackage = array;
                            break;
                        }
                        else if (array[1].ToUpper() == "FAIL")
                        {
                            break;
                        }
                        else if (array[1].ToUpper() == "ING")
                        {
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }
                    }
                }

                len++;
                System.Threading.Thread.Sleep(1000);
            }

            return status;
        }

        /// <summary>
        /// Polls once per second, for at most 60 tries, until the unit reports a usable IMEI in
        /// field 1. It stores the value in the IMEI property rather than returning it, and leaves
        /// IMEI empty if all tries fail or IsRunning is cleared.
        /// </summary>
        public void ReadIMEI()
        {
            int len = 0;
            while (IsRunning == true)
            {
                if (len >= 60)
                {
                    break;
                }

                byte[] read = new byte[50];
                if (TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000030")), ref read))
                {
                    string[] array = GetCmdPackage(System.Text.Encoding.ASCII.GetString(read, 0, read.Length));
                    if (array != null && array.Length >= 2)
                    {
                        // A blank value or fifteen zeros is not taken, so polling goes on until
                        // the unit reports a real identifier.
                        if (!string.IsNullOrWhiteSpace(array[1].ToUpper()) && array[1].ToUpper() != "000000000000000")
                        {
                            IMEI = array[1].ToUpper();
                        }
                    }
                }

                // The loop stops as soon as IMEI holds a value; this also ends it at once if IMEI
                // was set before the loop began.
                if (!string.IsNullOrWhiteSpace(IMEI))
                {
                    break;
                }

                len++;
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Called on the UI thread. It first checks that each parameter box holds a number,
        /// stopping with a message at the first box that does not. It then resets the per-run state
        /// and starts a task that runs the steps in a fixed order. Every step sets its icon to
        /// Running and then to Right or Error, and fills its IsPasses slot. The first failing step
        /// calls StopTest and ends the run, so later icons stay at Waiting.
        /// </summary>
        public void Test()
        {
            // A fresh 16-slot array means that slots for skipped steps stay null, which
            // GetIsPasses writes out as empty CSV cells.
            IsPasses = new string[16];
            IMEI = string.Empty;
            // These starting values are always replaced before use, because every branch that
            // fails to parse returns early.
            double setting_t = 20;
            double setting_rh = 20;
            double setting_t1 = 20;
            try
            {
                if (string.IsNullOrEmpty(txtTemp.Text.Trim()))
                {
                    StopTest(false, "请设置内置传感器温度");
                    return;
                }
                setting_t = System.Convert.ToDouble(txtTemp.Text.Trim());
            }
            catch (Exception ex)
            {
                StopTest(false, "内置传感器温度设置有误！");
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(txtRH.Text.Trim()))
                {
                    StopTest(false, "请设置内置传感器湿度");
                    return;
                }
                setting_rh = System.Convert.ToDouble(txtRH.Text.Trim());
            }
            catch (Exception ex)
            {
                StopTest(false, "内置传感器湿度设置有误！");
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(txtTemp1.Text.Trim()))
                {
                    StopTest(false, "请设置外置传感器温度");
                    return;
                }
                setting_t1 = System.Convert.ToDouble(txtTemp1.Text.Trim());
            }
            catch (Exception ex)
            {
                StopTest(false, "外置传感器温度设置有误！");
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(txtRH1.Text.Trim()))
                {
                    StopTest(false, "请设置外置传感器湿度");
                    return;
                }
                // The outer humidity value is only checked for being a number; it is not compared
                // with any reading.
                double setting_rh1 = System.Convert.ToDouble(txtRH1.Text.Trim());
            }
            catch (Exception ex)
            {
                StopTest(false, "外置传感器湿度设置有误！");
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
                // The 4G threshold has to be a whole number, because ToInt32 rejects "40.5" and
                // the catch then reports a bad setting. The light and GPS settings follow the same
                // rule.
                setting_rssi = System.Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception ex)
            {
                StopTest(false, "4G 信号值设置有误！");
                return;
            }

            double setting_light = 0;
            try
            {
                if (string.IsNullOrEmpty(txtLight.Text.Trim()))
                {
                    StopTest(false, "请设置光感值！");
                    return;
                }
                setting_light = System.Convert.ToInt32(txtLight.Text.Trim());
            }
            catch (Exception ex)
            {
                StopTest(false, "光感值设置有误！");
                return;
            }

            double setting_gpstime = 0;
            try
            {
                if (string.IsNullOrEmpty(txtGps.Text.Trim()))
                {
                    StopTest(false, "请设置gps搜星时间！");
                    return;
                }
                setting_gpstime = System.Convert.ToInt32(txtGps.Text.Trim());
            }
            catch (Exception ex)
            {
                StopTest(false, "gps搜星时间设置有误！");
                return;
            }

            // Clears the message left by the previous run.
            ShowErrMsg(true, "");

            // The task is only built here and is started at the end of Test, after all settings
            // have been read on the UI thread.
            Task task = new Task(new Action(() => {
                // Wait blocks the task until the UI thread has reset all sixteen icons, so the
                // reset cannot overwrite a Running icon set by a later step.
                this.Dispatcher.BeginInvoke(new Action(() => {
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
                    img_13.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_14.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_15.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    img_16.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                }
                )).Wait();

                bool status = true;
                string[] cmdPackage = null;
                
                string TestType = "";

                //读取出设备的类型
                byte[] read = new byte[50];
                // The reply is read once as raw ASCII text. TestType picks the model variant, and
                // that decides which temperature steps run. If the read fails or no pattern
                // matches, TestType stays empty and both temperature steps are skipped and shown
                // as passed.
                if (TM_ReadDeviceData(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")), ref read))
                {
                    string text = System.Text.Encoding.ASCII.GetString(read);
                    // "TT19C" has to be tested before "TT19", because every text that contains
                    // "TT19C" also contains "TT19". For example, "TT19C...Mul" gives TT19EX and
                    // "TT19...Single" gives TT19SI.
                    if (text.Contains("TT19C"))
                    {
                        if (text.Contains("Mul"))
                        {
                            TestType = "TT19EX";
                        }
                        else if (text.Contains("Single"))
                        {
                            TestType = "TT19SE";
                        }
                    }
                    else if (text.Contains("TT19"))
                    {
                        if (text.Contains("Mul"))
                        {
                            TestType = "TT19";
                        }
                        else if (text.Contains("Single"))
                        {
                            TestType = "TT19SI";
                        }
                    }
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_01.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The LED step has no device read. The operator looks at the unit and answers Yes
                // or No, and No fails the step.
                if (System.Windows.MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = image;
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = image;
                    }));
                }

                // status is shared by all steps and is only ever set to false, so every step that
                // is reached starts with it true.
                IsPasses[0] = status.ToString();

                if (status == false)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_02.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // LCD is also judged by the operator through a Yes/No prompt, like LED.
                if (System.Windows.MessageBox.Show("请确认LCD是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = image;
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = image;
                    }));
                }

                IsPasses[1] = status.ToString();

                if (status == false)
                {
                    StopTest(false, "LCD检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_03.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The crystal, Flash, USB, voltage, vibration, key and WiFi steps pass on an OK
                // reply alone; no measured value is compared.
                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmdPackage))//晶体
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = image;
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = image;
                    }));
                }

                IsPasses[2] = status.ToString();

                if (status == false)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_04.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmdPackage))//FLASH
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = image;
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = image;
                    }));
                }

                IsPasses[3] = status.ToString();

                if (status == false)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_05.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmdPackage))//USB
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = image;
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = image;
                    }));
                }

                IsPasses[4] = status.ToString();

                if (status == false)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }

                //检测内置温度
                if (TestType == "TT19" || TestType == "TT19EX" || TestType == "TT19SI" || TestType == "TT19SE")
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        img_06.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                    }));

                    double temp = double.NaN;
                    double tempE = double.NaN;
                    if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmdPackage))//温湿度
                    {
                        try
                        {
                            // Field 2 carries the temperature with a "C" suffix and field 3 the
                            // humidity with a "%" suffix. For "25.3C" and "61%" this gives 25.3
                            // and 61. A missing field or bad number ends up in the catch and fails
                            // the step.
                            temp = cmdPackage[2].Replace("C", "").ToDouble();
                            tempE = cmdPackage[3].Replace("%", "").ToDouble();
                            // Temperature passes within ±2 °C of the setting and humidity within
                            // ±10 points. With settings 25 and 55, the readings 25.3 and 61 pass
                            // because 0.3 ≤ 2 and 6 ≤ 10, while 27.5 would fail.
                            if (Math.Abs(temp - setting_t) <= 2 && Math.Abs(tempE - setting_rh) <= 10)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() => {
                                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                    img_06.Source = image;
                                }));
                            }
                            else
                            {
                                status = false;
                                this.Dispatcher.BeginInvoke(new Action(() => {
                                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                    img_06.Source = image;
                                }));
                            }
                        }
                        catch (Exception ex)
                        {
                            status = false;
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_06.Source = image;
                            }));
                        }
                    }
                    else
                    {
                        status = false;
                        this.Dispatcher.BeginInvoke(new Action(() => {
                            System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = image;
                        }));
                    }

                    // The record holds pass, setting and measured value, for example
                    // "True|25°C,55%|25.3°C,61%". A failed read leaves the measured part as the
                    // NaN text, because temp and tempE keep their starting values.
                    IsPasses[5] = string.Format("{0}|{1}°C,{2}%|{3}°C,{4}%", status, setting_t, setting_rh, temp, tempE);
                    if (status == false)
                    {
                        StopTest(false, "内置温湿度检测不合格！");
                        return;
                    }
                }
                else
                {
                    // When the step is skipped, the icon is shown as passed but IsPasses[5] stays
                    // null, so the CSV cell is empty.
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_06.Source = image;
                    }));
                }

                //检测外置温度
                if (TestType == "TT19EX" || TestType == "TT19SE")
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        img_07.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                    }));

                    double temp = double.NaN;
                    if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref cmdPackage))//外置温度
                    {
                        try
                        {
                            temp = cmdPackage[2].Replace("C", "").ToDouble();
                            // Only temperature is compared, within ±2 °C of the outer setting. For
                            // example, setting 20 and reading 21.5 passes, while 22.1 fails.
                            if (Math.Abs(temp - setting_t1) <= 2)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() => {
                                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                    img_07.Source = image;
                                }));
                            }
                            else
                            {
                                status = false;
                                this.Dispatcher.BeginInvoke(new Action(() => {
                                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                    img_07.Source = image;
                                }));
                            }
                        }
                        catch (Exception ex)
                        {
                            status = false;
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_07.Source = image;
                            }));
                        }
                    }
                    else
                    {
                        status = false;
                        this.Dispatcher.BeginInvoke(new Action(() => {
                            System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_07.Source = image;
                        }));
                    }

                    IsPasses[6] = string.Format("{0}|{1}°C|{2}°C", status, setting_t1, temp);
                    if (status == false)
                    {
                        StopTest(false, "外置温度检测不合格！");
                        return;
                    }
                }
                else
                {
                    // Variants without an external probe are shown as passed, and IsPasses[6]
                    // stays null.
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = image;
                    }));
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_08.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The voltage step passes on an OK reply alone; the reading fields are not
                // checked.
                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmdPackage))//电压
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = image;
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = image;
                    }));
                }

                IsPasses[7] = status.ToString();

                if (status == false)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_09.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                double light = double.NaN;
                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmdPackage))//光感
                {
                    try
                    {
                        // The same "C" stripping as the temperature steps is applied to the light
                        // reading before it is parsed.
                        light = cmdPackage[2].Replace("C", "").ToDouble();
                        // Two rules must both hold: at least 50 lux in absolute terms, and within
                        // 100 lux of the setting. With a setting of 300, a reading of 250 passes,
                        // 180 fails the ±100 band, and with a setting of 20 a reading of 40 still
                        // fails the 50-lux floor.
                        if (light >= 50 && Math.Abs(light - setting_light) <= 100)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_09.Source = image;
                            }));
                        }
                        else
                        {
                            status = false;
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_09.Source = image;
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        status = false;
                        this.Dispatcher.BeginInvoke(new Action(() => {
                            System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_09.Source = image;
                        }));
                    }
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = image;
                    }));
                }

                // The record holds the setting and the measured lux, for example
                // "True|300lux|250lux".
                IsPasses[8] = string.Format("{0}|{1}lux|{2}lux", status, setting_light, light);

                if (status == false)
                {
                    StopTest(false, "光感检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_10.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000818")), ref cmdPackage))//震动
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_10.Source = image;
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = image;
                    }));
                }

                IsPasses[9] = status.ToString();

                if (status == false)
                {
                    StopTest(false, "震动检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_11.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The power-key and the following power-off-key steps both wait in Read, so the
                // ING replies let the unit wait for the operator to press the key.
                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000819")), ref cmdPackage))//开机按键
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_11.Source = image;
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = image;
                    }));
                }

                IsPasses[10] = status.ToString();

                if (status == false)
                {
                    StopTest(false, "开机键检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_12.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000820")), ref cmdPackage))//关机键
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_12.Source = image;
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_12.Source = image;
                    }));
                }

                IsPasses[11] = status.ToString();

                if (status == false)
                {
                    StopTest(false, "关机键检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_13.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000821")), ref cmdPackage))//WIFI
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_13.Source = image;
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_13.Source = image;
                    }));
                }

                IsPasses[12] = status.ToString();

                if (status == false)
                {
                    StopTest(false, "WIFI检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_14.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                double GpsTime = double.NaN;
                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000822")), ref cmdPackage))//GPS
                {
                    try
                    {
                        // Field 2 is the fix time in seconds, with no suffix to strip.
                        GpsTime = cmdPackage[2].ToDouble();
                        // The GPS step passes when the fix time is at most the setting. With a
                        // setting of 60, a fix after 32 s passes, after 60 s still passes, and
                        // after 61 s fails.
                        if (GpsTime <= setting_gpstime)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_14.Source = image;
                            }));
                        }
                        else
                        {
                            status = false;
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_14.Source = image;
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        status = false;
                        this.Dispatcher.BeginInvoke(new Action(() => {
                            System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_14.Source = image;
                        }));
                    }
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_14.Source = image;
                    }));
                }

                // Built as "status|setting秒|measured秒", for example "True|60秒|32秒", which
                // GetIsPasses turns into the setting and measured CSV parts.
                IsPasses[13] = status.ToString() + string.Format("|{0}秒|{1}秒", setting_gpstime, GpsTime);
                
                if (status == false)
                {
                    StopTest(false, "GPS检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_15.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The IMEI is read here, after the GPS step, so only runs that reach the 4G step
                // can be logged. Failing to get it stops the run without a CSV row, because
                // StopTest needs a non-blank IMEI.
                ReadIMEI();
                if (string.IsNullOrWhiteSpace(IMEI))
                {
                    StopTest(false, "无法获取设备IMEI!");
                    return;
                }

                double rssi = double.NaN;
                if (Read(236, BytesUtil.ToInt(BytesUtil.FromHexString("03000823")), ref cmdPackage))//RSSI
                {
                    try
                    {
                        // Field 2 is the 4G signal value. A higher number is better here, and the
                        // step passes at or above the setting.
                        rssi = cmdPackage[2].ToDouble();
                        // For example, with setting 40, readings of 40 and 52 pass and 39 fails. A
                        // bad or missing field goes to the catch and fails the step.
                        if (rssi >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                img_15.Source = image;
                            }));
                        }
                        else
                        {
                            status = false;
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                img_15.Source = image;
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        status = false;
                        this.Dispatcher.BeginInvoke(new Action(() => {
                            System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            img_15.Source = image;
                        }));
                    }
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_15.Source = image;
                    }));
                }

                IsPasses[14] = status.ToString() + string.Format("|{0}|{1}", setting_rssi, rssi);

                if (status == false)
                {
                    StopTest(false, "4G检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() => {
                    img_16.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Power draw is judged by the operator through a Yes/No prompt, like LED and LCD.
                if (System.Windows.MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        img_16.Source = image;
                    }));
                }
                else
                {
                    status = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        img_16.Source = image;
                    }));
                }

                IsPasses[15] = status.ToString();

                if (status == false)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }

                // Every earlier failure returns through StopTest, so only a run that passed all
                // steps gets here.
                if (status)
                {
                    StopTest(true, "检测通过！");
                }
                else
                {
                    StopTest(false, "检测不合格！");
                }
            }));

            // Starting here means the task runs only after all settings have been read and the
            // per-run state has been reset.
            task.Start();
        }

        /// <summary>
        /// Ends a run from any thread. A non-blank message is shown, in green for a pass and red
        /// otherwise. When an IMEI is known, a CSV row is appended. IsRunning is cleared at once
        /// and the button is re-enabled through the Dispatcher. Because IMEI is only filled at the
        /// 4G step, runs that stop during setting checks or earlier steps show their message but
        /// write no row.
        /// </summary>
        public void StopTest(bool status, string errMsg)
        {
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                ShowErrMsg(status, errMsg);
            }
            if (!string.IsNullOrWhiteSpace(IMEI))
            {
                try
                {
                    SaveLog(IMEI, IsPasses, status, errMsg);
                }
                catch (Exception)
                {
                }
            }

            IsRunning = false;

            this.Dispatcher.BeginInvoke(new Action(()=> {
                btnCheck.Content = "开始检测";
                btnCheck.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Safe to call from any thread, because the label is only changed inside a Dispatcher
        /// callback. The brush is set to red first and only replaced with GreenYellow when isOK, so
        /// every failure message is red.
        /// </summary>
        public void ShowErrMsg(bool isOK, string errMsg)
        {
            this.Dispatcher.BeginInvoke(new Action(()=> {
                labErrMsg.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                if (isOK)
                {
                    labErrMsg.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.GreenYellow);
                }
                labErrMsg.Content = errMsg;
            }));
        }

        /// <summary>
        /// When idle, this starts a run the same way a USB insertion does. When a run is active,
        /// clearing IsRunning makes the polling in Read and ReadIMEI stop at its next check.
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

        /// <summary>
        /// Appends one UTF-8 row to a per-IMEI CSV file in the 检测记录 folder under the current
        /// working directory, and writes the header first when the file is new. Nothing is written
        /// when imei is blank or isPasses does not have exactly 16 slots. The lock on this makes
        /// sure a header and row written from two threads cannot interleave within this window. The
        /// row has 21 columns to match the header: IMEI, the 16 steps, machine name, local time
        /// with time zone, pass flag and message.
        /// </summary>
        public void SaveLog(string imei, string[] isPasses, bool isOK, string errMsg)
        {
            if (string.IsNullOrWhiteSpace(imei))
            {
                return;
            }
            if (isPasses == null || isPasses.Length != 16)
            {
                return;
            }

            lock (this)//加锁
            {
                // The folder path depends on the working directory at the time of the call, not on
                // where the executable is stored.
                if (!System.IO.Directory.Exists(System.IO.Directory.GetCurrentDirectory() + "\\检测记录\\"))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Directory.GetCurrentDirectory() + "\\检测记录\\");
                }

                string csvPath = System.IO.Directory.GetCurrentDirectory() + "\\检测记录\\" + imei + ".csv";
                if (!System.IO.File.Exists(csvPath))
                {
                    // The header is written only when the file does not yet exist, so repeated
                    // tests of the same unit add rows under one header.
                    string line = "IMEI,LED,LCD,晶体,Flash,USB,内置温湿度,外置温度,电压,光感,震动,开机键,关机键,WiFi,GPS,4G,功耗,操作电脑名,操作时间(电脑当前时间),是否通过,说明";
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(csvPath, true, System.Text.Encoding.UTF8))
                    {
                        writer.Write(line + "\n");
                    }
                }

                // Each step cell goes through GetIsPasses, which replaces commas with semicolons
                // so that a value such as "25°C,55%" cannot split into extra columns.
                string text = "IMEI:" + IMEI + ","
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
                text += Environment.MachineName + ",";
                // The time column contains a space but no comma, so it stays in one column.
                text += DateTimeUtil.ToString(DateTime.Now) + " " + DateTimeUtil.GetTimeZone() + ",";
                text += (isOK ? "是" : "否") + ",";

                // The message goes in unchanged as the last column.
                text += errMsg;

                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(csvPath, true, System.Text.Encoding.UTF8))
                {
                    writer.Write(text + "\n");
                }
            }
        }

        /// <summary>
        /// Turns one IsPasses entry into CSV text: the pass flag becomes 是 or 否, followed by
        /// "|环境数值:" and the setting and "|测量数值:" and the measurement when they are present. For
        /// example, "True|25°C,55%|25.3°C,61%" becomes "是|环境数值:25°C;55%|测量数值:25.3°C;61%". Null or
        /// blank entries, which come from skipped steps, give an empty cell.
        /// </summary>
        private string GetIsPasses(string pass)
        {
            if (string.IsNullOrWhiteSpace(pass))
            {
                return "";
            }
            pass = pass.Replace(",", ";");
            string[] array = pass.Split(new char[] { '|' });
            if (array == null || array.Length == 0)
            {
                return "";
            }
            string text = "";
            if (array.Length >= 1)
            {
                // Convert.ToBoolean accepts the "True" and "False" text produced by bool.ToString,
                // which is what every IsPasses entry starts with.
                text += System.Convert.ToBoolean(array[0]) ? "是" : "否";
            }
            if (array.Length > 1)
            {
                text += "|环境数值:" + array[1];
            }
            if (array.Length > 2)
            {
                text += "|测量数值:" + array[2];
            }
            return text;
        }

        /// <summary>
        /// Removing the watcher on close stops USB events from calling Test on a window that is
        /// going away.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            usbWatcher.RemoveUSBEventWatcher();
        }

        public string GetVersion()
        {
            return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }
    }
}
