/*
 * Runs a production test bench for USB-attached data loggers inside a WPF window. A USB insertion
 * or a button click starts Test, which reads a hardware string from the device, picks a routine
 * for that model and walks the routine's checks in a fixed order. Device checks go through Read,
 * which calls a native SCSI.dll read once a second and parses the ASCII reply with GetCmdPackage
 * until the status field says OK or FAIL or the attempts run out; other checks are yes/no prompts
 * to the operator. Each routine validates the settings text boxes on the UI thread, runs its steps
 * on a background Task, and updates the 24 label and image rows through the Dispatcher, stopping
 * at the first failed step. Routines end by calling StopTest, which shows the message, appends a
 * CSV row when an IMEI was read, clears IsRunning and re-enables the button. IsRunning,
 * _DeviceType, IMEI and IsPasses are shared by the USB callback, the UI thread and the test task.
 */
namespace UsbConfig
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    using System.Management;
    using BELROVEL.USBLibrary;

    using UsbConfig.Model;

    using System.Reflection;

    /// <summary>
    /// SamplingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SamplingWindow : Window
    {
        /// <summary>
        /// 供应商ID
        /// </summary>
        public const string vendor = "Belrovel";

        /// <summary>
        /// 产品ID
        /// </summary>
        public const string product = "DataLogger";

        /// <summary>
        /// 设备类型
        /// </summary>
        private DeviceType _DeviceType = DeviceType.Unknown;

        /// <summary>
        /// 当前检测是否正在执行
        /// </summary>
        public bool IsRunning = false;

        /// <summary>
        /// 各项检测结果
        /// </summary>
        public string[] IsPasses { get; set; }

        /// <summary>
        /// IMEI 
        /// </summary>
        public string IMEI { get; set; } = string.Empty;

        /// <summary>
        /// Set up in the constructor and removed in Window_Closing. Its callbacks feed
        /// USBEventHandler, so plugging in a device can start a test without the operator pressing
        /// the button.
        /// </summary>
        private USBWatcher usbWatcher = new USBWatcher();
        /// <summary>
        /// 最后触发的有效时间
        /// </summary>
        private DateTime LastIn = DateTime.Now.AddSeconds(-5);

        /// <summary>
        /// Builds the XAML controls, puts the entry assembly's version into the title, and
        /// registers USBEventHandler with the watcher. Registration comes after
        /// InitializeComponent, so a callback that arrives at once still finds labTip and btnCheck
        /// created.
        /// </summary>
        public SamplingWindow()
        {
            InitializeComponent();

            this.Title = string.Format("TT19/TT18/WF 生产检测工具 V{0}", GetVersion());

            // The same method is passed for both callback slots, and it tells insertion from
            // removal by the WMI event class name. The three-second TimeSpan is handed to
            // USBWatcher as it is.
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));
        }


        /// <summary>
        /// 根据USB设备《插入/拔出》事件执行相应操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            // Set only for an insertion that passes the five-second filter while no run is active.
            // The test is started once, after both branches, so the removal branch can never start
            // one.
            bool isTest = false;

            //USB设备插入
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                // LastIn starts five seconds in the past, so the first insertion always passes.
                // Later insertions closer than five seconds to the last accepted one are dropped
                // before any UI change: accepted at t=0 s, an event at t=3 s returns here, one at
                // t=6 s is accepted.
                if ((DateTime.Now - LastIn).TotalSeconds < 5)
                {
                    return;
                }
                // Only accepted insertions move LastIn. A dropped event does not extend the
                // window, so the filter measures from the last insertion that was handled and not
                // from the latest event.
                LastIn = DateTime.Now;
                // WPF controls belong to the window's thread, so the label text is queued through
                // the Dispatcher rather than set from this callback. BeginInvoke does not wait, so
                // the handler goes on at once.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    labTip.Content = "监控USB事件：设备插入";
                }));

                // An insertion during a run only updates the label. The run in progress keeps
                // going and no second test is queued.
                if (IsRunning == false)
                {
                    isTest = true;
                }
            }
            //USB设备拔出
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                // Removal only changes the label. A run in progress is not stopped here; its
                // device reads fail, and Read keeps counting attempts until its limit ends the
                // step.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    labTip.Content = "监控USB事件：设备拔出";
                }));
            }

            if (isTest)
            {
                // IsRunning is set on this callback's thread before Test is queued. An insertion
                // that arrives before the queued call runs is therefore already treated as busy.
                IsRunning = true;

                // Test reads the settings text boxes and GetDeviceType talks to the device
                // synchronously, so the whole start sequence runs on the window's thread through
                // one queued action. The button is disabled first, so it cannot be clicked to
                // start a second run while this one is active.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCheck.Content = "正在检测...";
                    btnCheck.IsEnabled = false;

                    Test();
                }));
            }
        }


        /// <summary>
        /// Looks up the device by vendor and product strings and returns a handle; callers pass a
        /// null version. CharSet.Unicode marshals the strings as UTF-16, and Cdecl matches the
        /// export's calling convention. Callers treat a handle that is not positive as no device
        /// found.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FindDevice(string ven, string product, string ver);

        /// <summary>
        /// Native export called by TM_WriteDeviceData with a command byte, the buffer, its length
        /// and a start address. The bool result is passed straight back to the caller.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// Native export called by both TM_ReadDeviceData overloads. A byte array is a blittable
        /// array, so it is passed pinned and whatever the native side writes into it is visible to
        /// the caller after the call. Read, ReadIMEI and GetDeviceType get their reply text this
        /// way.
        /// </summary>
        [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// Releases the handle returned by FindDevice. Each transfer helper calls it right after
        /// its one send or read, so no handle is held between calls.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("msvcrt.dll")]
        static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);

        /// <summary>
        /// 读取设备数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            // Opens the default device, reads bytes.Length bytes from addr with command cmd into
            // the caller's array, and closes the handle again. It returns false when no device is
            // found, when the native read fails or when any exception is raised. Read and ReadIMEI
            // call it once per polling attempt, so a one-second loop opens and closes the device
            // every second.
            try
            {
                IntPtr ptr = FindDevice(vendor, product, null);

                // A handle of zero or below is treated as no device, and the method falls through
                // to return false without reading.
                if (ptr.ToInt32() > 0)
                {
                    bool result = SendHReadData(ptr, cmd, bytes, bytes.Length, addr);
                    // The handle is closed before the result is returned, whatever the read
                    // reported. CloseHandle's own result is not checked.
                    CloseHandle(ptr);
                    return result;
                }
            }
            catch (Exception)
            {
            }
            // Reached when the handle was not positive or when the try block threw, for example
            // with a DllNotFoundException when SCSI.dll cannot be loaded. Callers see both cases
            // as a plain false.
            return false;
        }

        /// <summary>
        /// 读取设备数据
        /// </summary>
        /// <param name="deviceVendor"></param>
        /// <param name="deviceProduct"></param>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            // Same open, read and close sequence as the other overload, but the caller chooses the
            // vendor and product strings instead of the class constants.
            try
            {
                IntPtr ptr = FindDevice(deviceVendor, deviceProduct, null);

                if (ptr.ToInt32() > 0)
                {
                    bool result = SendHReadData(ptr, cmd, bytes, bytes.Length, addr);
                    CloseHandle(ptr);
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// 发送设备数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            // Write counterpart of TM_ReadDeviceData. It opens the default device, sends the whole
            // array to addr with command cmd, closes the handle, and turns every failure,
            // including an exception, into false.
            try
            {
                IntPtr ptr = FindDevice(vendor, product, null);

                if (ptr.ToInt32() > 0)
                {
                    // The length passed is always the full array, so callers size the array to
                    // exactly the bytes they want sent.
                    bool result = SendHWriteData(ptr, cmd, bytes, bytes.Length, addr);

                    CloseHandle(ptr);
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// 发送设备数据
        /// </summary>
        /// <param name="deviceVendor"></param>
        /// <param name="deviceProduct"></param>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            // Write with caller-chosen vendor and product strings. Otherwise it matches the
            // overload above, with the handle closed after the single send.
            try
            {
                IntPtr ptr = FindDevice(deviceVendor, deviceProduct, null);

                if (ptr.ToInt32() > 0)
                {
                    bool result = SendHWriteData(ptr, cmd, bytes, bytes.Length, addr);

                    CloseHandle(ptr);
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// 获得一条当前系统命令数组
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string[] GetCmdPackage(string cmd)
        {
            // Extracts the comma-separated fields of the first *CMD, frame in a reply, stopping
            // before the first '#'. For a reply of *CMD,X,OK,25.3C,45%# followed by zero bytes,
            // the result is X, OK, 25.3C and 45%. Callers read field 1 as a status or a value, and
            // fields 2 and 3 as measurements.
            try
            {
                // IndexOf returns the first occurrence of each marker. A '#' that comes before the
                // frame start makes minIndex greater than maxIndex, and the reply is rejected
                // instead of being cut in the wrong place.
                int minIndex = cmd.IndexOf("*CMD,");
                int maxIndex = cmd.IndexOf("#");
                // Returns null, not an empty array, when there is no usable frame. Every caller
                // checks for null before indexing.
                if (minIndex == -1 || maxIndex == -1 || minIndex > maxIndex)
                {
                    return null;
                }
                else
                {
                    // The first Substring keeps the text from the frame start up to but not
                    // including '#'. The second drops the five-character *CMD, prefix, and Split
                    // keeps empty fields, so *CMD,,OK# yields an empty string and OK.
                    return cmd.Substring(minIndex, maxIndex - minIndex).Substring("*CMD,".Length).Split(',');
                }
            }
            catch (Exception)
            {
            }
            // Exceptions, such as the NullReferenceException that a null cmd raises at IndexOf,
            // land here and also yield null.
            return null;
        }

        /// <summary>
        /// 通知硬件开始执行命令检测
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="cmdPackage"></param>
        public bool Read(byte cmd,int addr, ref string[] cmdPackage)
        {
            // Polls one device address until the reply status is OK, which returns true and copies
            // the fields to cmdPackage, or FAIL, which returns false. It also ends with false
            // after 20 counted attempts or when IsRunning is cleared. Each counted attempt is
            // followed by a one-second sleep, so a device that never answers keeps a step busy for
            // roughly 20 seconds plus transfer time.
            int i = 0;
            bool ret = false;
            // IsRunning is checked before every attempt. Clearing it from another thread makes the
            // next iteration exit, and the step fails with ret still false.
            while (IsRunning)
            {
                //处理超时
                if (i >= 20)
                {
                    // i counts attempts that failed to transfer, had no frame, had fewer than two
                    // fields or had an unknown status. ING replies are not counted.
                    break;
                }

                // A fresh 50-byte buffer for each attempt keeps the previous reply from leaking
                // into this one. A reply longer than 50 bytes is cut and, without its '#', parses
                // to null. The ASCII decode turns the zero padding into NUL characters, which
                // GetCmdPackage drops because they come after the '#'.
                byte[] data = new byte[50];
                //发送命令
                if (TM_ReadDeviceData(cmd,addr, ref data))
                {
                    //解析结果
                    string[] ps = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    // Field 1 carries the status. ToUpper makes the comparison ignore case, so ok,
                    // Ok and OK all count as success.
                    if (ps != null && ps.Length >= 2)
                    {
                        if (ps[1].ToUpper() == "OK")
                        {
                            ret = true;
                            // cmdPackage is assigned only on OK, so after a failed Read the
                            // caller's array still holds the fields of an earlier step. The steps
                            // that parse values do so only inside their success branch.
                            cmdPackage = ps;

                            break;
                        }
                        else if (ps[1].ToUpper() == "FAIL")
                        {
                            // FAIL ends polling at once with false, and the device is not asked
                            // again.
                            break;
                        }
                        else if (ps[1].ToUpper() == "ING")
                        {
                            // ING means the check is still in progress. The loop sleeps one second
                            // and retries without incrementing i, so the 20-attempt limit applies
                            // only to other replies, and polling lasts as long as ING keeps
                            // arriving and IsRunning stays true.
                            Thread.Sleep(1000);
                            continue;
                        }
                    }
                }

                // Reached for a failed transfer, a missing frame, fewer than two fields, or a
                // status other than OK, FAIL and ING. Each of these costs one attempt and one
                // second.
                i++;
                Thread.Sleep(1000);
            }

            // True only when an OK reply was seen; every other exit leaves it false.
            return ret;
        }


        /// <summary>
        /// Polls the IMEI address for up to 60 counted attempts, one second apart, and stores the
        /// first acceptable field 1 in IMEI. It returns nothing, so callers test IMEI afterwards.
        /// Like Read, it leaves as soon as IsRunning is cleared.
        /// </summary>
        public void ReadIMEI()
        {
            int i = 0;
            while (IsRunning)
            {
                //处理超时
                if (i >= 60)
                {
                    break;
                }

                byte[] data = new byte[50];
                // Field 1 of this reply is taken as the IMEI itself, not as a status word. Unlike
                // Read, no OK, FAIL or ING status is expected here.
                if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000030")), ref data))
                {
                    string[] ps = GetCmdPackage(Encoding.ASCII.GetString(data, 0, data.Length));
                    // A blank field 1, or one made of fifteen zero digits, is not accepted.
                    // Polling then continues until the device reports another value or the
                    // attempts run out.
                    if (ps != null && ps.Length >= 2 && !string.IsNullOrWhiteSpace(ps[1].ToUpper()) && ps[1].ToUpper() != "000000000000000")
                    {
                        IMEI = ps[1].ToUpper();
                    }
                }

                // The loop ends once IMEI holds any non-blank text. Test and TestTT19 both clear
                // IMEI before the run, so a previous device's value cannot end this loop early.
                if (!string.IsNullOrWhiteSpace(IMEI))
                {
                    break;
                }

                i++;
                // Unlike Read, every pass through the loop counts and sleeps, so the wait is
                // bounded by about 60 seconds plus transfer time.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// 获得传感器设备类型
        /// </summary>
        public void GetDeviceType()
        {
            // Classifies the device from the hardware string in field 1 of one read of the address
            // built from 03000911. It writes the result to _DeviceType and shows the type and the
            // raw string in labHardware. The read is tried once with no retries, so a device that
            // does not answer stays Unknown and Test ends the run.
            DeviceType type = DeviceType.Unknown;
            string hardware = "";

            // 64 bytes leaves room for a longer hardware string than the 50-byte replies used by
            // Read.
            byte[] bytes = new byte[64];
            // _DeviceType is reset here and only set to a model inside this branch. When the read
            // fails, it stays Unknown and Test stops the run.
            _DeviceType = DeviceType.Unknown;
            // One attempt only, on the calling thread. A failed transfer skips the whole block,
            // leaving labHardware unchanged from the previous device.
            if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")), ref bytes))
            {
                string[] package = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
                // A reply without a frame or without field 1 leaves the type Unknown. Field 1 is
                // used as the hardware description.
                if (package == null || package.Length < 2)
                {
                    return;
                }
                hardware = package[1];
                // TT18 is the result for any framed reply whose first segment matches none of the
                // prefixes below. For example, ABC_1 gives DeviceType.TT18.
                type = DeviceType.TT18;

                // The string is uppercased before splitting on '_', and each constant is
                // uppercased too, so the comparison ignores case. wf502b_x gives the segments
                // WF502B and X and selects WF502B.
                string[] split = package[1].ToUpper().Split('_');
                if(split.Length > 0)
                {
                    // The checks are separate ifs on the exact first segment, so WF501B does not
                    // also match WF501. At most one of them can be true for a given segment.
                    if(split[0] == "WF501".ToUpper())
                    {
                        type = DeviceType.WF501;
                    }
                    if(split[0] == "WF501B".ToUpper())
                    {
                        type = DeviceType.WF501B;
                    }
                    if(split[0] == "WF502".ToUpper())
                    {
                        type = DeviceType.WF502;
                    }
                    if (split[0] == "WF502B".ToUpper())
                    {
                        type = DeviceType.WF502B;
                    }
                    // Hyphens are not separators. TT18-4G-T_x keeps TT18-4G-T as its first segment
                    // and selects TT18_4G_T, while TT18E selects TT18_2G_S.
                    if (split[0] == "TT18E".ToUpper())
                    {
                        type = DeviceType.TT18_2G_S;
                    }
                    if (split[0] == "TT18-4G-T".ToUpper())
                    {
                        type = DeviceType.TT18_4G_T;
                    }
                    // For the TT19 prefix the fourth segment picks the variant. TT19_A_B_SINGLE
                    // becomes TT19SI, while any other fourth segment leaves TT19. This index is
                    // read only after the prefix has matched, so other models need no fourth
                    // segment.
                    if (split[0] == "TT19".ToUpper())
                    {
                        type = DeviceType.TT19;
                        if (split[3] == "Single".ToUpper())
                        {
                            type = DeviceType.TT19SI;
                        }
                    }
                    // TT19C maps to TT19EX, or to TT19SE when the fourth segment is SINGLE. These
                    // two are the types for which TestTT19 also reads an external temperature.
                    if (split[0] == "TT19C".ToUpper())
                    {
                        type = DeviceType.TT19EX;
                        if(split[3] == "Single".ToUpper()) {
                            type = DeviceType.TT19SE;
                        }
                    }
                }
                // Assigned only after the whole string has been classified, so Test never sees a
                // partly chosen value.
                _DeviceType = type;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Underscores in the enum name are shown as hyphens, so TT18_4G_T appears as
                    // TT18-4G-T, followed by the raw field 1 text.
                    labHardware.Content = "设备类型：" + type.ToString().Replace("_","-") + "  硬件信息：" + hardware;
                }));
            }
        }

        /// <summary>
        /// 开始检测
        /// </summary>
        public void Test()
        {
            // Clearing IMEI first means StopTest will not write a log row under the previous
            // device's IMEI if this run ends before a new one is read.
            IMEI = string.Empty;
            // Runs synchronously on the calling thread and leaves its result in _DeviceType, which
            // the branches below read.
            GetDeviceType();

            // The four TT19-family types share one routine, which reads the external temperature
            // only for TT19EX and TT19SE. Each branch returns, so the Unknown fallback below runs
            // only when no group matched.
            if(_DeviceType == DeviceType.TT19 || _DeviceType == DeviceType.TT19EX || _DeviceType == DeviceType.TT19SI || _DeviceType == DeviceType.TT19SE)
            {
                TestTT19();
                return;
            }
            else if (_DeviceType == DeviceType.TT18 || _DeviceType == DeviceType.TT18_2G_S)
            {
                TestTT18();
                return;
            }
            else if (_DeviceType == DeviceType.TT18_4G_T)
            {
                TestTT18_4G_T();
                return;
            }else if (_DeviceType == DeviceType.WF501 || _DeviceType == DeviceType.WF501B)
            {
                TestWF501();
                return;
            }
            else if (_DeviceType == DeviceType.WF502 || _DeviceType == DeviceType.WF502B)
            {
                TestWF502();
                return;
            }
            // Unknown type. The empty message leaves the result label unchanged, and the run is
            // not logged. The button is re-enabled.
            StopTest(false, "");
        }

        /// <summary>
        /// 开始检测
        /// </summary>
        public void TestTT19()
        {
            // Full test for the TT19 family. It validates seven settings from the text boxes on
            // the calling thread, then runs 16 steps on a background task, recording each result
            // in IsPasses and reading the IMEI before the 4G step so that the run can be logged.
            // The initial values are overwritten from the text boxes before the task starts,
            // because every invalid box returns early.
            double setting_t = 20;
            double setting_rh = 20;

            double setting_t1 = 20;
            double setting_rh1 = 20;

            double setting_rssi = 40;
            double setting_light = 0;

            double setting_gpstime = 0;

            //获得温湿度参数
            try
            {
                if (string.IsNullOrEmpty(txtTemp.Text.Trim()))
                {
                    StopTest(false, "请设置内置传感器温度");
                    return;
                }
                setting_t = Convert.ToDouble(txtTemp.Text.Trim());
            }
            catch (Exception)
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
                setting_rh = Convert.ToDouble(txtRH.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "内置传感器湿度设置有误！");
                return;
            }

            // The external-sensor settings are required for every TT19-family device, although
            // only TT19EX and TT19SE compare a reading against them; txtRH1 is never compared at
            // all.
            try
            {
                if (string.IsNullOrEmpty(txtTemp1.Text.Trim()))
                {
                    StopTest(false, "请设置外置传感器温度");
                    return;
                }
                setting_t1 = Convert.ToDouble(txtTemp1.Text.Trim());
            }
            catch (Exception)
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
                setting_rh1 = Convert.ToDouble(txtRH1.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "外置传感器湿度设置有误！");
                return;
            }

            //获得4G信号
            try
            {
                if (string.IsNullOrEmpty(txtRssi.Text.Trim()))
                {
                    StopTest(false, "请设置4G信号值！");
                    return;
                }
                // Convert.ToInt32 accepts only whole numbers. 40 passes, while 40.5 throws and
                // stops the run with the invalid-setting message; the value is then held as a
                // double for the comparison.
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "4G 信号值设置有误！");
                return;
            }

            //获得光感值
            try
            {
                if (string.IsNullOrEmpty(txtLight.Text.Trim()))
                {
                    StopTest(false, "请设置光感值！");
                    return;
                }
                // The light threshold is also parsed as a whole number. The later comparison
                // allows a difference of up to 50 either way.
                setting_light = Convert.ToInt32(txtLight.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "光感值设置有误！");
                return;
            }

            //获得gps搜星时间
            try
            {
                if (string.IsNullOrEmpty(txtGps.Text.Trim()))
                {
                    StopTest(false, "请设置gps搜星时间！");
                    return;
                }
                // A whole number, logged with a seconds suffix. The GPS step passes when the
                // reported time is at or below it.
                setting_gpstime = Convert.ToInt32(txtGps.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "gps搜星时间设置有误！");
                return;
            }

            // A new 16-slot array for each run, matching the 16 result columns that SaveLog
            // writes. Slots for steps not reached stay null and become empty cells.
            IsPasses = new string[16];
            // Cleared here as well as in Test, so only ReadIMEI inside this run can give StopTest
            // an IMEI to log.
            IMEI = string.Empty;

            //先清空之前的结果
            ShowErrMsg(true, "");

            // The steps run on a thread-pool task, so the window stays responsive while Read
            // sleeps and while prompts wait. The task is created here and started at the end of
            // the method.
            Task task = new Task(() =>
            {
                // Resets rows 1 to 16 to their labels and the waiting icon and hides rows 17 to
                // 24. Wait blocks the task until the dispatcher has applied the reset, so the
                // first prompt never appears over the previous run's icons.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lab_01.Content = "1、LED";
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_01.Visibility = Visibility.Visible;

                    lab_02.Content = "2、LCD";
                    img_02.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_02.Visibility = Visibility.Visible;

                    lab_03.Content = "3、晶体";
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_03.Visibility = Visibility.Visible;

                    lab_04.Content = "4、Flash";
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_04.Visibility = Visibility.Visible;

                    lab_05.Content = "5、USB";
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_05.Visibility = Visibility.Visible;

                    lab_06.Content = "6、内置温湿度";
                    img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_06.Visibility = Visibility.Visible;

                    lab_07.Content = "7、外置温度";
                    img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_07.Visibility = Visibility.Visible;

                    lab_08.Content = "8、电压";
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_08.Visibility = Visibility.Visible;

                    lab_09.Content = "9、光感";
                    img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_09.Visibility = Visibility.Visible;

                    lab_10.Content = "10、震动";
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_10.Visibility = Visibility.Visible;

                    lab_11.Content = "11、开机键";
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_11.Visibility = Visibility.Visible;

                    lab_12.Content = "12、关机键";
                    img_12.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_12.Visibility = Visibility.Visible;

                    lab_13.Content = "13、WiFi";
                    img_13.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_13.Visibility = Visibility.Visible;

                    lab_14.Content = "14、GPS";
                    img_14.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_14.Visibility = Visibility.Visible;

                    lab_15.Content = "15、4G";
                    img_15.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_15.Visibility = Visibility.Visible;

                    lab_16.Content = "16、功耗";
                    img_16.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_16.Visibility = Visibility.Visible;

                    lab_17.Content = "";
                    img_17.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_17.Visibility = Visibility.Hidden;

                    lab_18.Content = "";
                    img_18.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_18.Visibility = Visibility.Hidden;

                    lab_19.Content = "";
                    img_19.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_19.Visibility = Visibility.Hidden;

                    lab_20.Content = "";
                    img_20.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_20.Visibility = Visibility.Hidden;

                    lab_21.Content = "";
                    img_21.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_21.Visibility = Visibility.Hidden;

                    lab_22.Content = "";
                    img_22.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_22.Visibility = Visibility.Hidden;

                    lab_23.Content = "";
                    img_23.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_23.Visibility = Visibility.Hidden;

                    lab_24.Content = "";
                    img_24.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_24.Visibility = Visibility.Hidden;
                })).Wait();

                // result1 turns false at the first failed step, and each step stops the run right
                // after recording it. ps receives the fields of the latest successful Read.
                bool result1 = true;
                string[] ps = null;


                // The running icon marks the step in progress. It is queued without waiting, while
                // the step itself goes on in the task.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // MessageBox.Show is called from the task's thread without an owner window, and it
                // blocks the task until the operator answers. Yes passes the step and any other
                // answer fails it.
                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }

                // Manual steps store only True or False, which GetIsPasses turns into a yes or no
                // cell.
                IsPasses[0] = result1.ToString() ?? "" ;

                // Stopping at the first failure leaves later rows on the waiting icon and their
                // IsPasses slots null.
                if (result1 == false)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (MessageBox.Show("请确认LCD是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }

                IsPasses[1] = result1.ToString() ?? "";

                if (result1 == false)
                {
                    StopTest(false, "LCD检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Status-only device check: Read must see OK within its attempt limit, and the
                // fields in ps are not examined.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }

                IsPasses[2] = result1.ToString() ?? "";

                if (result1 == false)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Another status-only check at the next address. FAIL from the device and a
                // timeout both fail the step with the flash message.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }

                IsPasses[3] = result1.ToString() ?? "";

                if (result1 == false)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // USB check, status only. Any false from Read is reported with the USB failure
                // message.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = bi;
                    }));
                }

                IsPasses[4] = result1.ToString() ?? "";

                if (result1 == false)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }

                //三合一温湿度
                if (_DeviceType == DeviceType.TT19 || _DeviceType == DeviceType.TT19EX || _DeviceType == DeviceType.TT19SI || _DeviceType == DeviceType.TT19SE)
                {
                    // Internal temperature and humidity, compared with the settings taken from
                    // txtTemp and txtRH.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                    }));
                    
                    // NaN marks a value that was never read or parsed. It is written into IsPasses
                    // unchanged, so the log shows the measured fields as missing.
                    double t = double.NaN;
                    double rh = double.NaN;

                    // The reading comes from the address built from 03000813, the same address the
                    // other routines use for their sensor rows.
                    if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref ps))
                    {
                        try
                        {
                            // Field 2 is a temperature with its C removed and field 3 a humidity
                            // with its % removed. With settings 25 and 50, a reply of 26.5C and
                            // 55% passes with differences of 1.5 and 5, while 28C fails because 3
                            // exceeds the temperature limit.
                            t = Convert.ToDouble(ps[2].Replace("C", ""));
                            rh = Convert.ToDouble(ps[3].Replace("%", ""));

                            //设置的偏差值+-2 ， 符合则通过
                            if (Math.Abs(t - setting_t) <= 2 && Math.Abs(rh - setting_rh) <= 10)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                    img_06.Source = bi;
                                }));
                            }
                            else
                            {
                                result1 = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                    img_06.Source = bi;
                                }));
                            }
                        }
                        catch (Exception)
                        {
                            // A reply with fewer than four fields throws IndexOutOfRangeException,
                            // and non-numeric text throws FormatException. Both count as a failed
                            // step, and t keeps its value if only the humidity parse failed.
                            result1 = false;

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_06.Source = bi;
                            }));
                        }
                    }
                    else
                    {
                        result1 = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = bi;
                        }));
                    }

                    // Records result, settings and readings separated by '|', for example
                    // True|25°C,50%|26.5°C,55%. GetIsPasses later swaps the commas for semicolons
                    // and labels the second and third parts.
                    IsPasses[5] = string.Format("{0}|{1}°C,{2}%|{3}°C,{4}%", result1, setting_t, setting_rh, t, rh);

                    if (result1 == false)
                    {
                        StopTest(false, "内置温湿度检测不合格！");
                        return;
                    }
                }
                else
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_06.Source = bi;
                    }));
                }


                // Only TT19EX and TT19SE have an external temperature check. For TT19 and TT19SI
                // the row is marked passed without a read, and IsPasses[6] stays null, which gives
                // an empty cell in the log.
                if (_DeviceType == DeviceType.TT19EX || _DeviceType == DeviceType.TT19SE)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                    }));

                    double t = double.NaN;

                    // The external temperature comes from the address built from 03000815. The
                    // same address string is read for the light row in TestTT18 and TestTT18_4G_T.
                    if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref ps))
                    {
                        try
                        {
                            // With setting 20, a reading of 21.8C passes with a difference of 1.8,
                            // and 22.5C fails. Only field 2 is parsed here.
                            t = Convert.ToDouble(ps[2].Replace("C", ""));

                            if (Math.Abs(t - setting_t1) <= 2)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                    img_07.Source = bi;
                                }));
                            }
                            else
                            {
                                result1 = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                    img_07.Source = bi;
                                }));
                            }
                        }
                        catch (Exception)
                        {
                            result1 = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_07.Source = bi;
                            }));
                        }
                    }
                    else
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_07.Source = bi;
                        }));
                    }

                    // Same result, setting and reading layout as the internal row, without
                    // humidity, for example True|20°C|21.8°C.
                    IsPasses[6] = string.Format("{0}|{1}°C|{2}°C", result1, setting_t1, t);

                    if (result1 == false)
                    {
                        StopTest(false, "外置温度检测不合格！");
                        return;
                    }
                }
                else
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = bi;
                    }));
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Voltage is a status-only check. No measured value is kept, so IsPasses[7] holds
                // only True or False.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }

                IsPasses[7] = result1.ToString() ?? "";

                if (result1 == false)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // l stays NaN unless field 2 parses, and it is logged as the lux reading either
                // way.
                double l = double.NaN;
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref ps))
                {
                    try
                    {
                        l = Convert.ToDouble(ps[2].Replace("C", ""));

                        // The light reading must lie within 50 of the setting. With 300, readings
                        // from 250 to 350 pass, so 340 passes and 360 fails. Any C in field 2 is
                        // stripped before parsing, as for temperatures.
                        if (Math.Abs(l - setting_light) <= 50)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                img_09.Source = bi;
                            }));
                        }
                        else
                        {
                            result1 = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_09.Source = bi;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        result1 = false;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_09.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = bi;
                    }));
                }

                // Logged as result, setting and reading with lux suffixes, for example
                // True|300lux|340lux.
                IsPasses[8] = string.Format("{0}|{1}lux|{2}lux", result1, setting_light, l);

                if (result1 == false)
                {
                    StopTest(false, "光感检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Vibration, like the two key rows after it, is status-only. The row passes on OK
                // and fails on FAIL or when Read's 20 counted attempts run out.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000818")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_10.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = bi;
                    }));
                }

                IsPasses[9] = result1.ToString() ?? "";

                if (result1 == false)
                {
                    StopTest(false, "震动检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Power-key row, recorded in IsPasses[10]. Its failure message names that key.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000819")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_11.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = bi;
                    }));
                }

                IsPasses[10] = result1.ToString() ?? "";

                if (result1 == false)
                {
                    StopTest(false, "开机键检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_12.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Power-off-key row, recorded in IsPasses[11], with the same status-only rule.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000820")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_12.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_12.Source = bi;
                    }));
                }

                IsPasses[11] = result1.ToString() ?? "";

                if (result1 == false)
                {
                    StopTest(false, "关机键检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_13.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // WiFi in this routine is status-only, and no signal value from the reply is
                // compared.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000821")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_13.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_13.Source = bi;
                    }));
                }

                IsPasses[12] = result1.ToString() ?? "";

                if (result1 == false)
                {
                    StopTest(false, "WIFI检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_14.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                double gpsTime = double.NaN;

                // GPS reports a time in field 2, which is parsed without stripping any unit.
                // gpsTime stays NaN if the read or the parse fails.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000822")), ref ps))
                {
                    try
                    {
                        gpsTime = Convert.ToDouble(ps[2]);
                        // A shorter time is better. With a setting of 60, a report of 45 passes
                        // and 75 fails, and a report equal to the setting passes.
                        if (gpsTime <= setting_gpstime)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                img_14.Source = bi;
                            }));
                        }
                        else
                        {
                            result1 = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_14.Source = bi;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_14.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_14.Source = bi;
                    }));
                }

                // Layout is result, setting and reading with seconds suffixes, for example
                // True|60秒|45秒.
                IsPasses[13] = result1.ToString() + string.Format("|{0}秒|{1}秒", setting_gpstime, gpsTime);

                if (result1 == false)
                {
                    StopTest(false, "GPS检测不合格！");
                    return;
                }

                // Row 15 shows the running icon while the IMEI is fetched as well, so the wait of
                // up to about 60 seconds in ReadIMEI appears under the 4G row.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_15.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                //IMEI
                ReadIMEI();
                // Without an IMEI the run stops here. Because IMEI is blank, StopTest writes no
                // row even though IsPasses is filled up to GPS.
                if (string.IsNullOrWhiteSpace(IMEI))
                {
                    StopTest(false, "无法获取设备IMEI!");
                    return;
                }

                double rssi = double.NaN;
                // RSSI is read only after the IMEI is known, so from this step on every stop is
                // logged under that IMEI.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000823")), ref ps))
                {
                    try
                    {
                        rssi = Convert.ToDouble(ps[2]);

                        // Higher is better. With a setting of 40, readings of 42 and 40 pass and
                        // 35 fails.
                        if (rssi >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                img_15.Source = bi;
                            }));
                        }
                        else
                        {
                            result1 = false;

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_15.Source = bi;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_15.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_15.Source = bi;
                    }));
                }

                // Logged as result, setting and reading with no unit, for example True|40|42.
                IsPasses[14] = result1.ToString() + string.Format("|{0}|{1}", setting_rssi , rssi);

                if (result1 == false)
                {
                    StopTest(false, "4G检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_16.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The power check is manual. As the last step, a No here is the only failure
                // logged with all fifteen earlier slots already filled.
                if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_16.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_16.Source = bi;
                    }));
                }

                // Slot 15 fills the power column of the log row.
                IsPasses[15] = result1.ToString() ?? "";

                if (result1 == false)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }

                // Reaching this point means every step passed. The run ends with the success
                // message and, because the IMEI is set, a logged row marked yes.
                if (result1)
                {
                    StopTest(true, "检测通过！");
                }
                else
                {
                    StopTest(false, "检测不合格！");
                }
            });

            // Started only after all settings were validated, so a bad setting never shows the
            // reset rows.
            task.Start();
        }
        /// <summary>
        /// TT18 and TT18_2G_S run: eleven steps with manual charge and power checks. Unlike
        /// TestTT19, it does not allocate IsPasses or read an IMEI, so no log row is written for
        /// it.
        /// </summary>
        public void TestTT18()
        {
            // Only temperature, humidity and the 4G threshold are needed here. The external, light
            // and GPS boxes are not read.
            double setting_t = 20;
            double setting_rh = 20;

            double setting_rssi = 40;

            //获得温湿度参数
            try
            {
                // Validation mirrors TestTT19 for the boxes this routine uses. Each failure calls
                // StopTest on the calling thread and returns before the task is created, so the
                // rows keep the previous run's icons.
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

            //获得4G信号
            try
            {
                if (string.IsNullOrEmpty(txtRssi.Text.Trim()))
                {
                    StopTest(false, "请设置4G信号值！");
                    return;
                }
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "4G 信号值设置有误！");
                return;
            }

            //先清空之前的结果
            ShowErrMsg(true, "");

            // Same task structure as TestTT19 with eleven visible rows. Rows 12 to 24 are hidden,
            // and step results are shown only by the icons, not kept in IsPasses.
            Task task = new Task(() =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lab_01.Content = "1、LED";
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_01.Visibility = Visibility.Visible;

                    // Row 2 is a manual charge check, where the TT19 family has its LCD prompt.
                    lab_02.Content = "2、充电";
                    img_02.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_02.Visibility = Visibility.Visible;

                    lab_03.Content = "3、晶体";
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_03.Visibility = Visibility.Visible;

                    lab_04.Content = "4、Flash";
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_04.Visibility = Visibility.Visible;

                    lab_05.Content = "5、USB";
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_05.Visibility = Visibility.Visible;

                    lab_06.Content = "6、内置温湿度";
                    img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_06.Visibility = Visibility.Visible;

                    lab_07.Content = "7、电压";
                    img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_07.Visibility = Visibility.Visible;

                    lab_08.Content = "8、光感";
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_08.Visibility = Visibility.Visible;

                    lab_09.Content = "9、按键";
                    img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_09.Visibility = Visibility.Visible;

                    lab_10.Content = "10、4G";
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_10.Visibility = Visibility.Visible;

                    lab_11.Content = "11、功耗";
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_11.Visibility = Visibility.Visible;

                    lab_12.Content = "";
                    img_12.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_12.Visibility = Visibility.Hidden;

                    lab_13.Content = "";
                    img_13.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_13.Visibility = Visibility.Hidden;

                    lab_14.Content = "";
                    img_14.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_14.Visibility = Visibility.Hidden;

                    lab_15.Content = "";
                    img_15.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_15.Visibility = Visibility.Hidden;

                    lab_16.Content = "";
                    img_16.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_16.Visibility = Visibility.Hidden;

                    lab_17.Content = "";
                    img_17.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_17.Visibility = Visibility.Hidden;

                    lab_18.Content = "";
                    img_18.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_18.Visibility = Visibility.Hidden;

                    lab_19.Content = "";
                    img_19.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_19.Visibility = Visibility.Hidden;

                    lab_20.Content = "";
                    img_20.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_20.Visibility = Visibility.Hidden;

                    lab_21.Content = "";
                    img_21.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_21.Visibility = Visibility.Hidden;

                    lab_22.Content = "";
                    img_22.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_22.Visibility = Visibility.Hidden;

                    lab_23.Content = "";
                    img_23.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_23.Visibility = Visibility.Hidden;

                    lab_24.Content = "";
                    img_24.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_24.Visibility = Visibility.Hidden;
                })).Wait();

                bool result1 = true;
                string[] ps = null;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }

                // Steps in this routine have no IsPasses slot; result1 alone decides whether to
                // stop.
                if (result1 == false)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Charging is confirmed by the operator, and No stops the run with the charge
                // failure message.
                if (MessageBox.Show("请确认充电是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "充电检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Crystal, flash and USB read the same three addresses as in TestTT19, status
                // only.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }

                //单温湿度
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Single temperature and humidity sensor, read from the same address as the TT19
                // internal sensor.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref ps))
                {
                    try
                    {
                        // The temperature limit is wider than for the TT19 family: 5 degrees, with
                        // 10 percent for humidity. With settings 25 and 50, a reply of 29C and 58%
                        // passes, while 31C fails. Fields 2 and 3 are both required, and fewer
                        // fields throw into the catch and fail the step.
                        if (Math.Abs(Convert.ToDouble(ps[2].Replace("C", "")) - setting_t) <= 5 && Math.Abs(Convert.ToDouble(ps[3].Replace("%", "")) - setting_rh) <= 10)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                img_06.Source = bi;
                            }));
                        }
                        else
                        {
                            result1 = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_06.Source = bi;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_06.Source = bi;
                    }));
                }

                // The failure message for this row names both temperature and humidity.
                if (result1 == false)
                {
                    StopTest(false, "温湿度检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Voltage here comes from the address built from 03000814, while TestTT19 reads
                // voltage from 03000816. The address string for a given check depends on the
                // routine.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_07.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Light is status-only in this routine, with no tolerance test against a setting.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "光感检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // One key row takes the place of the separate power and power-off key rows of the
                // TT19 family.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_09.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // 4G strength is field 2 compared with the txtRssi setting. With 40 set, 45 passes
                // and 38 fails, and a missing or non-numeric field fails through the catch.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref ps))
                {
                    try
                    {
                        if (Convert.ToDouble(ps[2]) >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                img_10.Source = bi;
                            }));
                        }
                        else
                        {
                            result1 = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_10.Source = bi;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_10.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "4G检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Manual power check, the last of the eleven steps.
                if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_11.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }

                if (result1)
                {
                    StopTest(true, "检测通过！");
                }
                else
                {
                    StopTest(false, "检测不合格！");
                }
            });

            // Started only after the temperature, humidity and 4G settings passed validation.
            task.Start();
        }

        /// <summary>
        /// Routine for TT18_4G_T: the TestTT18 sequence with the humidity setting and the humidity
        /// comparison removed, so only txtTemp and txtRssi must hold valid values. As with
        /// TestTT18, IsPasses is not allocated and no IMEI is read, so StopTest writes no log row.
        /// </summary>
        public void TestTT18_4G_T()
        {
            double setting_t = 20;

            double setting_rssi = 40;

            //获得温湿度参数
            try
            {
                // Only txtTemp and txtRssi are validated. The humidity box is not read, so a blank
                // txtRH does not stop this routine.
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

            //获得4G信号
            try
            {
                if (string.IsNullOrEmpty(txtRssi.Text.Trim()))
                {
                    StopTest(false, "请设置4G信号值！");
                    return;
                }
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "4G 信号值设置有误！");
                return;
            }

            //先清空之前的结果
            ShowErrMsg(true, "");

            // Row 6 is labelled as temperature only; the other labels match TestTT18.
            Task task = new Task(() =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lab_01.Content = "1、LED";
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_01.Visibility = Visibility.Visible;

                    lab_02.Content = "2、充电";
                    img_02.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_02.Visibility = Visibility.Visible;

                    lab_03.Content = "3、晶体";
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_03.Visibility = Visibility.Visible;

                    lab_04.Content = "4、Flash";
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_04.Visibility = Visibility.Visible;

                    lab_05.Content = "5、USB";
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_05.Visibility = Visibility.Visible;

                    lab_06.Content = "6、内置温度";
                    img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_06.Visibility = Visibility.Visible;

                    lab_07.Content = "7、电压";
                    img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_07.Visibility = Visibility.Visible;

                    lab_08.Content = "8、光感";
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_08.Visibility = Visibility.Visible;

                    lab_09.Content = "9、按键";
                    img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_09.Visibility = Visibility.Visible;

                    lab_10.Content = "10、4G";
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_10.Visibility = Visibility.Visible;

                    lab_11.Content = "11、功耗";
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_11.Visibility = Visibility.Visible;

                    lab_12.Content = "";
                    img_12.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_12.Visibility = Visibility.Hidden;

                    lab_13.Content = "";
                    img_13.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_13.Visibility = Visibility.Hidden;

                    lab_14.Content = "";
                    img_14.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_14.Visibility = Visibility.Hidden;

                    lab_15.Content = "";
                    img_15.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_15.Visibility = Visibility.Hidden;

                    lab_16.Content = "";
                    img_16.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_16.Visibility = Visibility.Hidden;

                    lab_17.Content = "";
                    img_17.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_17.Visibility = Visibility.Hidden;

                    lab_18.Content = "";
                    img_18.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_18.Visibility = Visibility.Hidden;

                    lab_19.Content = "";
                    img_19.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_19.Visibility = Visibility.Hidden;

                    lab_20.Content = "";
                    img_20.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_20.Visibility = Visibility.Hidden;

                    lab_21.Content = "";
                    img_21.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_21.Visibility = Visibility.Hidden;

                    lab_22.Content = "";
                    img_22.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_22.Visibility = Visibility.Hidden;

                    lab_23.Content = "";
                    img_23.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_23.Visibility = Visibility.Hidden;

                    lab_24.Content = "";
                    img_24.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_24.Visibility = Visibility.Hidden;
                })).Wait();

                // result1 and ps work as in the other routines, and the steps match TestTT18 up to
                // the temperature row.
                bool result1 = true;
                string[] ps = null;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }

                if (result1 == false)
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
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "充电检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }

                //单温度
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref ps))
                {
                    try
                    {
                        // Only field 2 is needed. With setting 25, 29.5C passes because 4.5 is
                        // within 5, and 30.5C fails; humidity in field 3, if present, is ignored.
                        if (Math.Abs(Convert.ToDouble(ps[2].Replace("C", "")) - setting_t) <= 5)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                img_06.Source = bi;
                            }));
                        }
                        else
                        {
                            result1 = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_06.Source = bi;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_06.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "温湿度检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Voltage, light and key use the same addresses as in TestTT18, each status only.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_07.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "光感检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_09.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Same 4G rule as TestTT18: field 2 must be at or above the setting.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref ps))
                {
                    try
                    {
                        if (Convert.ToDouble(ps[2]) >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                img_10.Source = bi;
                            }));
                        }
                        else
                        {
                            result1 = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_10.Source = bi;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_10.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "4G检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The operator confirms power as the final step.
                if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_11.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }

                if (result1)
                {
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
        /// 开始检测
        /// </summary>
        public void TestWF501()
        {
            // Routine for WF501 and WF501B: eleven steps mixing device reads with LED, charge, LCD
            // and buzzer prompts, ending on a WiFi signal check. As in the other routines outside
            // the TT19 family, no IMEI is read, so nothing is logged.
            double setting_t = 20;
            double setting_rh = 20;

            double setting_rssi = 40;

            //获得温湿度参数
            try
            {
                // Temperature and humidity settings are both required here, even though the sensor
                // row may end up comparing temperature alone.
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

            //获得WiFi信号
            try
            {
                // The txtRssi box also serves as the WiFi threshold; only the messages name WiFi.
                if (string.IsNullOrEmpty(txtRssi.Text.Trim()))
                {
                    StopTest(false, "请设置WiFi信号值！");
                    return;
                }
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "WiFi 信号值设置有误！");
                return;
            }

            //先清空之前的结果
            ShowErrMsg(true, "");

            // Row order differs from the TT18 routines: sensor, LCD and buzzer come before
            // voltage, key and WiFi.
            Task task = new Task(() =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lab_01.Content = "1、LED";
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_01.Visibility = Visibility.Visible;

                    lab_02.Content = "2、充电";
                    img_02.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_02.Visibility = Visibility.Visible;

                    lab_03.Content = "3、晶体";
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_03.Visibility = Visibility.Visible;

                    lab_04.Content = "4、Flash";
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_04.Visibility = Visibility.Visible;

                    lab_05.Content = "5、USB";
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_05.Visibility = Visibility.Visible;

                    lab_06.Content = "6、传感器";
                    img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_06.Visibility = Visibility.Visible;

                    lab_07.Content = "7、LCD";
                    img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_07.Visibility = Visibility.Visible;

                    lab_08.Content = "8、蜂鸣器";
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_08.Visibility = Visibility.Visible;

                    lab_09.Content = "9、电压";
                    img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_09.Visibility = Visibility.Visible;

                    lab_10.Content = "10、按键";
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_10.Visibility = Visibility.Visible;

                    lab_11.Content = "11、WiFi";
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_11.Visibility = Visibility.Visible;

                    lab_12.Content = "";
                    img_12.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_12.Visibility = Visibility.Hidden;

                    lab_13.Content = "";
                    img_13.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_13.Visibility = Visibility.Hidden;

                    lab_14.Content = "";
                    img_14.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_14.Visibility = Visibility.Hidden;

                    lab_15.Content = "";
                    img_15.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_15.Visibility = Visibility.Hidden;

                    lab_16.Content = "";
                    img_16.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_16.Visibility = Visibility.Hidden;

                    lab_17.Content = "";
                    img_17.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_17.Visibility = Visibility.Hidden;

                    lab_18.Content = "";
                    img_18.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_18.Visibility = Visibility.Hidden;

                    lab_19.Content = "";
                    img_19.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_19.Visibility = Visibility.Hidden;

                    lab_20.Content = "";
                    img_20.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_20.Visibility = Visibility.Hidden;

                    lab_21.Content = "";
                    img_21.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_21.Visibility = Visibility.Hidden;

                    lab_22.Content = "";
                    img_22.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_22.Visibility = Visibility.Hidden;

                    lab_23.Content = "";
                    img_23.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_23.Visibility = Visibility.Hidden;

                    lab_24.Content = "";
                    img_24.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_24.Visibility = Visibility.Hidden;
                })).Wait();

                bool result1 = true;
                string[] ps = null;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }

                if (result1 == false)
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
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "充电检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Crystal, flash and USB use the same three addresses and the same status-only
                // rule as in the other routines.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_05.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The sensor row reads the same address as the temperature and humidity rows of
                // the other routines, but accepts replies with or without humidity.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref ps))
                {
                    try
                    {
                        // More than three fields means humidity is present. Fields X, OK, 24C, 40%
                        // are checked against both limits of 5 degrees and 10 percent, while X,
                        // OK, 24C checks temperature only. A reply with just two fields throws at
                        // ps[2] and fails the row.
                        if (ps.Length > 3)
                        {
                            if (Math.Abs(Convert.ToDouble(ps[2].Replace("C", "")) - setting_t) <= 5 && Math.Abs(Convert.ToDouble(ps[3].Replace("%", "")) - setting_rh) <= 10)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                    img_06.Source = bi;
                                }));
                            }
                            else
                            {
                                result1 = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                    img_06.Source = bi;
                                }));
                            }
                        }
                        else
                        {
                            // Temperature-only branch, reached for replies with exactly three
                            // fields; setting_rh plays no part for such a reply.
                            if (Math.Abs(Convert.ToDouble(ps[2].Replace("C", "")) - setting_t) <= 5)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                    img_06.Source = bi;
                                }));
                            }
                            else
                            {
                                result1 = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                    img_06.Source = bi;
                                }));
                            }
                        }

                    }
                    catch (Exception)
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_06.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_06.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "传感器检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // LCD and buzzer are operator prompts placed between the sensor read and the
                // voltage read.
                if (MessageBox.Show("请确认LCD是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_07.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "LCD检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (MessageBox.Show("请确认蜂鸣器是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "蜂鸣器检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Voltage from the same address as in the TT18 routines, status only.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref ps))
                {

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_09.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // The key row uses the address that TestTT19 uses for voltage, status only.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_10.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Row 11 shows the WiFi result. No separate power check is made
                // in this routine.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref ps))
                {
                    try
                    {
                        if (Convert.ToDouble(ps[2]) >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                img_11.Source = bi;
                            }));
                        }
                        else
                        {
                            result1 = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_11.Source = bi;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_11.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "WiFi检测不合格！");
                    return;
                }

                if (result1)
                {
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
        /// 开始检测
        /// </summary>
        public void TestWF502()
        {
            // Routine for WF502 and WF502B: like TestWF501 without the charge prompt, with a
            // prompt before the key read and a manual power check at the end, which again gives
            // eleven rows. No IMEI is read, so StopTest writes no log row.
            double setting_t = 20;
            double setting_rh = 20;

            double setting_rssi = 40;

            //获得温湿度参数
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

            //获得WiFi信号
            try
            {
                if (string.IsNullOrEmpty(txtRssi.Text.Trim()))
                {
                    StopTest(false, "请设置WiFi信号值！");
                    return;
                }
                setting_rssi = Convert.ToInt32(txtRssi.Text.Trim());
            }
            catch (Exception)
            {
                StopTest(false, "WiFi 信号值设置有误！");
                return;
            }

            //先清空之前的结果
            ShowErrMsg(true, "");

            Task task = new Task(() =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lab_01.Content = "1、LED";
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_01.Visibility = Visibility.Visible;

                    // With no charge row, crystal, flash, USB and the sensor sit one row higher
                    // than in TestWF501.
                    lab_02.Content = "2、晶体";
                    img_02.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_02.Visibility = Visibility.Visible;

                    lab_03.Content = "3、Flash";
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_03.Visibility = Visibility.Visible;

                    lab_04.Content = "4、USB";
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_04.Visibility = Visibility.Visible;

                    lab_05.Content = "5、传感器";
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_05.Visibility = Visibility.Visible;

                    lab_06.Content = "6、LCD";
                    img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_06.Visibility = Visibility.Visible;

                    lab_07.Content = "7、蜂鸣器";
                    img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_07.Visibility = Visibility.Visible;

                    lab_08.Content = "8、电压";
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_08.Visibility = Visibility.Visible;

                    lab_09.Content = "9、按键";
                    img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_09.Visibility = Visibility.Visible;

                    lab_10.Content = "10、WiFi";
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_10.Visibility = Visibility.Visible;

                    lab_11.Content = "11、功耗";
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_11.Visibility = Visibility.Visible;

                    lab_12.Content = "";
                    img_12.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_12.Visibility = Visibility.Hidden;

                    lab_13.Content = "";
                    img_13.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_13.Visibility = Visibility.Hidden;

                    lab_14.Content = "";
                    img_14.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_14.Visibility = Visibility.Hidden;

                    lab_15.Content = "";
                    img_15.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_15.Visibility = Visibility.Hidden;

                    lab_16.Content = "";
                    img_16.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_16.Visibility = Visibility.Hidden;

                    lab_17.Content = "";
                    img_17.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_17.Visibility = Visibility.Hidden;

                    lab_18.Content = "";
                    img_18.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_18.Visibility = Visibility.Hidden;

                    lab_19.Content = "";
                    img_19.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_19.Visibility = Visibility.Hidden;

                    lab_20.Content = "";
                    img_20.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_20.Visibility = Visibility.Hidden;

                    lab_21.Content = "";
                    img_21.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_21.Visibility = Visibility.Hidden;

                    lab_22.Content = "";
                    img_22.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_22.Visibility = Visibility.Hidden;

                    lab_23.Content = "";
                    img_23.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_23.Visibility = Visibility.Hidden;

                    lab_24.Content = "";
                    img_24.Source = new BitmapImage(new Uri(@"/Resources/Images/Waiting.png", UriKind.Relative));
                    img_24.Visibility = Visibility.Hidden;
                })).Wait();

                bool result1 = true;
                string[] ps = null;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_01.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_01.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_02.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Row 2 here is the crystal read that is row 3 in TestWF501.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_02.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_03.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_03.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_04.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_04.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_05.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Sensor row 5 uses the same rule as TestWF501: humidity is compared only when a
                // fourth field exists.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref ps))
                {
                    try
                    {
                        if (ps.Length > 3)
                        {
                            if (Math.Abs(Convert.ToDouble(ps[2].Replace("C", "")) - setting_t) <= 5 && Math.Abs(Convert.ToDouble(ps[3].Replace("%", "")) - setting_rh) <= 10)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                    img_05.Source = bi;
                                }));
                            }
                            else
                            {
                                result1 = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                    img_05.Source = bi;
                                }));
                            }
                        }
                        else
                        {
                            if (Math.Abs(Convert.ToDouble(ps[2].Replace("C", "")) - setting_t) <= 5)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                    img_05.Source = bi;
                                }));
                            }
                            else
                            {
                                result1 = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                    img_05.Source = bi;
                                }));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_05.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_05.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "传感器检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_06.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (MessageBox.Show("请确认LCD是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_06.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_06.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "LCD检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_07.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                if (MessageBox.Show("请确认蜂鸣器是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_07.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_07.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "蜂鸣器检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_08.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // Voltage read at the same address as in TestWF501, status only.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref ps))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_08.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }

                // The operator is told to hold the key for three seconds before the read starts.
                // Answering No fails the row without contacting the device, and the running icon
                // appears only after Yes.
                if (MessageBox.Show("请按住按键3s后松开？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_09.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                    }));

                    // After Yes, the read polls as usual, so Read's attempt limit bounds how long
                    // the row waits for OK.
                    if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref ps))
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                            img_09.Source = bi;
                        }));
                    }
                    else
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_09.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_09.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_10.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // WiFi threshold check: field 2 must be at or above the txtRssi setting, so 55
                // passes against 50.
                if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref ps))
                {
                    try
                    {
                        if (Convert.ToDouble(ps[2]) >= setting_rssi)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                                img_10.Source = bi;
                            }));
                        }
                        else
                        {
                            result1 = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                                img_10.Source = bi;
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        result1 = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                            img_10.Source = bi;
                        }));
                    }
                }
                else
                {
                    result1 = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_10.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "WiFi检测不合格！");
                    return;
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_11.Source = new BitmapImage(new Uri(@"/Resources/Images/Running.png", UriKind.Relative));
                }));

                // A manual power check closes the sequence; TestWF501 has no such step.
                if (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Right.png", UriKind.Relative));
                        img_11.Source = bi;
                    }));
                }
                else
                {
                    result1 = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bi = new BitmapImage(new Uri(@"/Resources/Images/Error.png", UriKind.Relative));
                        img_11.Source = bi;
                    }));
                }

                if (result1 == false)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }

                if (result1)
                {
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
        /// Ends a run from either thread: it shows the message, logs the run when an IMEI is known,
        /// clears IsRunning and restores the button through the Dispatcher. Validation failures
        /// call it on the UI thread, and step results call it from the test task.
        /// </summary>
        public void StopTest(bool status, string errMsg)
        {
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                ShowErrMsg(status, errMsg);
            }

            // An IMEI is only obtained by the step before the 4G check, so runs that stop earlier,
            // and runs on models that never read an IMEI, write no row, since Test clears IMEI
            // first.
            if (!string.IsNullOrWhiteSpace(IMEI))
            {
                // SaveLog runs on the caller's thread, which for step results is the test task.
                // Its lock keeps concurrent calls from interleaving rows.
                SaveLog(IMEI, IsPasses,status, errMsg);
            }

            // Clearing IsRunning lets the next USB insertion start a test, and it ends any polling
            // loop still checking the flag.
            IsRunning = false;

            // The button is restored on the window's thread, because StopTest is often called from
            // the task.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                btnCheck.Content = "开始检测";
                btnCheck.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Queues a label update: red text for failures, green-yellow when isOK is true. Calling it
        /// with true and an empty message, as the routines do before starting, clears the previous
        /// result.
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
        /// Click handler, running on the UI thread. When a run is active it only clears IsRunning
        /// and resets the caption; otherwise it starts a run the same way an accepted USB insertion
        /// does.
        /// </summary>
        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            if (IsRunning)
            {
                // Clearing the flag makes Read and ReadIMEI leave at their next check. The current
                // step then fails, and the task ends through StopTest with that step's failure
                // message.
                IsRunning = false;

                btnCheck.Content = "开始检测";

                return;
            }

            // IsRunning is set before Test, so the USB handler treats an insertion during this run
            // as busy.
            IsRunning = true;

            btnCheck.Content = "正在检测...";
            btnCheck.IsEnabled = false;

            Test();
        }
        /// <summary>
        /// Appends one row for a run to a CSV file named after the IMEI under the working
        /// directory, creating the folder and the header on first use. It needs a non-blank imei
        /// and exactly 16 result slots, so only runs that went through TestTT19 and reached
        /// ReadIMEI are logged.
        /// </summary>
        public void SaveLog(string imei, string[] isPasses,bool isOK,string errMsg)
        {
            if (string.IsNullOrWhiteSpace(imei))
            {
                return;
            }

            // An array of any other length is skipped instead of indexed, which keeps the row
            // aligned with the 21-column header.
            if (isPasses == null || isPasses.Length != 16)
            {
                return;
            }

            // lock(this) serialises appends from different calls, so two runs ending together
            // cannot interleave their lines.
            lock (this)
            {
                // The folder is resolved against the process's current working directory, which
                // depends on how the tool was launched rather than on where the executable lives.
                if (!Directory.Exists(Directory.GetCurrentDirectory() + @"\检测记录\"))
                {
                    Directory.CreateDirectory(Directory.GetCurrentDirectory() + @"\检测记录\");
                }

                // There is one file per IMEI, so retesting a device appends another row to the
                // same file.
                string filePath = Directory.GetCurrentDirectory() + @"\检测记录\" + imei + ".csv";

                // The header is written only when the file does not exist yet. StreamWriter with
                // Encoding.UTF8 writes a byte-order mark when it starts an empty file and not when
                // it appends to a non-empty one, so the mark appears once, ahead of the header.
                if (!File.Exists(filePath))
                {
                    string header = "IMEI,LED,LCD,晶体,Flash,USB,内置温湿度,外置温度,电压,光感,震动,开机键,关机键,WiFi,GPS,4G,功耗,操作电脑名,操作时间(电脑当前时间),是否通过,说明";

                    using (StreamWriter sw = new StreamWriter(filePath, true, Encoding.UTF8))
                    {
                        sw.Write(header + "\n");
                    }
                }

                // The first cell puts a label before the IMEI text. It is taken from the IMEI
                // property, which StopTest also passes as imei, so both hold the same value here.
                string csv = "IMEI:" + IMEI + ",";
                // The 16 result cells follow the header's column order, from slot 0 for LED to
                // slot 15 for power. A null slot becomes an empty cell.
                csv += GetIsPasses(isPasses[0]) + ","; //LED
                csv += GetIsPasses(isPasses[1]) + ","; //LCD
                csv += GetIsPasses(isPasses[2]) + ","; //晶体
                       
                csv += GetIsPasses(isPasses[3]) + ","; //Flash
                csv += GetIsPasses(isPasses[4]) + ","; //USB
                csv += GetIsPasses(isPasses[5]) + ","; //内置温湿度
                       
                csv += GetIsPasses(isPasses[6]) + ","; //外置温度
                csv += GetIsPasses(isPasses[7]) + ","; //电压
                csv += GetIsPasses(isPasses[8]) + ","; //光感
                       
                csv += GetIsPasses(isPasses[9]) + ","; //震动
                csv += GetIsPasses(isPasses[10]) + ","; //开机键
                csv += GetIsPasses(isPasses[11]) + ","; //关机键
                       
                       
                csv += GetIsPasses(isPasses[12]) + ","; //WiFi
                csv += GetIsPasses(isPasses[13]) + ","; //GPS
                       
                csv += GetIsPasses(isPasses[14]) + ","; //4G
                
                csv += GetIsPasses(isPasses[15]) + ",";//功耗

                // Environment.MachineName fills the computer-name column.
                csv += Environment.MachineName + ","; //操作电脑名

                // The time cell joins DateTimeUtil's text for the current local time and its
                // time-zone text with a space.
                csv += DateTimeUtil.ToString(DateTime.Now) + " " + DateTimeUtil.GetTimeZone() + ",";


                // Pass column: yes for a successful run, no otherwise.
                csv += (isOK ? "是" : "否") + ",";
                // errMsg goes in last without quoting. The step messages in this class contain no
                // ASCII commas, so the row keeps 21 columns.
                csv += errMsg;


                // Each row ends with a bare newline, matching the header line.
                using (StreamWriter sw = new StreamWriter(filePath, true, Encoding.UTF8))
                {
                    sw.Write(csv + "\n");
                }
            }
        }
        /// <summary>
        /// Turns one IsPasses slot into a CSV cell. True|25°C,50%|26.5°C,55% becomes the yes
        /// marker, then the environment value 25°C;50% and the measured value 26.5°C;55%, each
        /// after its own label. A null or blank slot gives an empty cell.
        /// </summary>
        private string GetIsPasses(string pass)
        {
            if (string.IsNullOrWhiteSpace(pass))
            {
                return "";
            }
            // Commas inside the recorded values become semicolons, so the cell does not split into
            // extra CSV columns.
            pass = pass.Replace(",", ";");
            string[] pass_group = pass.Split('|');
            if(pass_group == null || pass_group.Length == 0)
            {
                return "";
            }
            string ret = "";
            if (pass_group.Length >= 1)
            {
                // Convert.ToBoolean accepts True and False in any letter case, which covers the
                // text bool.ToString produced in TestTT19.
                ret += Convert.ToBoolean(pass_group[0]) ? "是" : "否";
            }
            if (pass_group.Length >= 2)
            {
                // Parts after the third are dropped; TestTT19 writes at most three.
                ret += "|环境数值:" + pass_group[1]; 
            }
            if (pass_group.Length >= 3)
            {
                ret += "|测量数值:" + pass_group[2];
            }

            return ret;
        }
        /// <summary>
        /// Unregisters the watcher set up in the constructor when the window closes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            usbWatcher.RemoveUSBEventWatcher();
        }


        /// <summary>
        /// 获取当前版本号
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }
    }
}
