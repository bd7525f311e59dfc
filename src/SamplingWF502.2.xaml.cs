/*
 * Runs a WPF production-test window for a USB-attached logger. A button click or a debounced USB
 * insertion first checks the temperature, humidity and WiFi-signal inputs, then runs eleven check
 * steps in order on a background task. Each step either asks the operator a Yes/No question or
 * polls the device through the native read call. Every poll looks up the device by vendor and
 * product, moves one 50-byte buffer and closes the handle, and the reply is parsed as
 * comma-separated fields between "*CMD," and "#". The shared IsRunning flag blocks new runs and
 * keeps polling alive; StopTest clears it and restores the button, and all UI changes from the
 * task or the watcher go through the Dispatcher.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Reflection;
using System.Management;
using System.Globalization;

namespace UsbConfig
{
    /// <summary>
    /// SamplingWF502.xaml 的交互逻辑
    /// </summary>
    public partial class SamplingWF502 : Window
    {
        #region Api
        /// <summary>
        /// Looks up the device by vendor and product; the third argument is null at every call
        /// here. Callers treat a positive handle value as a found device and release it with
        /// CloseHandle after one transfer.
        /// </summary>
        [DllImport("SCSI.dll", EntryPoint = "FindDevice", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static IntPtr FindDevice(string ven, string product, string ver);
        /// <summary>
        /// Sends nLength bytes of pData under command id cmd_id at start address nStartAddr; only
        /// the TM_WriteDeviceData overloads call it.
        /// </summary>
        [DllImport("SCSI.dll", EntryPoint = "SendHWriteData", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength,int nStartAddr);
        /// <summary>
        /// Read counterpart of the call above. The TM_ReadDeviceData overloads pass the caller's
        /// array and its length, and Read then decodes that same array, so the reply is taken from
        /// the buffer supplied.
        /// </summary>
        [DllImport("SCSI.dll", EntryPoint = "SendHReadData", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);
        /// <summary>
        /// Releases each handle from FindDevice once its single read or write has finished.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);
        [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
        static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);
        #endregion
        /// <summary>
        /// Device identity used by the overloads that take no vendor and product parameters, which
        /// are the ones every Read call in the test sequence goes through.
        /// </summary>
        public const string vendor = "Belrovel";
        public const string product= "DataLogger";

        //USB监视
        USBWatcher usbWatcher = new USBWatcher();

        /// <summary>
        /// Time of the last accepted insertion. Starting five seconds in the past lets the very
        /// first insertion pass the debounce check in USBEventHandler.
        /// </summary>
        private DateTime LastIn = DateTime.Now.AddSeconds(-5); //USB接入时间
        /// <summary>
        /// Set true when a run starts (button click or accepted insertion) and cleared by StopTest.
        /// While it is true, insertions do not start another run, and Read keeps polling only as
        /// long as it stays true.
        /// </summary>
        public bool IsRunning = false;// 是否执行业务

        /// <summary>
        /// USB 事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            // Tells arrival from removal by the event's class name; the constructor passes this
            // one handler for both watcher arguments. Window changes are queued with
            // Dispatcher.BeginInvoke rather than made on the calling thread.
            bool startTest = false;

            //新增USB
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                //如果5秒内重复插入，不处理
                if ((DateTime.Now - this.LastIn).TotalSeconds < 5)
                    return;

                // Only accepted insertions move LastIn, so events within five seconds of the last
                // accepted one are dropped entirely, including the title change. Example: events
                // at 0 s, 3 s and 6 s: the 3 s event is dropped and the 6 s event is accepted.
                this.LastIn = DateTime.Now;// 记录本次插入时间
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Title = "检测到新USB设备插入";
                }));
                // An insertion during a run only updates the title; it neither restarts nor queues
                // a test.
                if (!IsRunning)// 未执行时才执行
                    startTest = true;
            }
            //移除USB
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                // Removal only changes the title; it does not stop a running test or reset LastIn.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Title = "检测到USB设备拔出";
                }));
            }

            //开始测试
            if (startTest)
            {
                // IsRunning is set immediately rather than inside the queued action, so an
                // insertion accepted before the dispatcher runs the lambda already sees a run in
                // progress.
                IsRunning = true;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.btnCheck.Content = "正在检测...";
                    this.btnCheck.IsEnabled = false;
                    // Test runs on the dispatcher thread here, which is where it reads the text
                    // boxes before handing the sequence to a background task.
                    this.Test();
                }));
            }
        }

        /// <summary>
        /// 读取设备数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
        {
            // Each call looks up the device afresh, performs one transfer and closes the handle,
            // so no handle is kept between calls. Any exception is swallowed and turned into
            // false.
            try
            {
                //查找设备-vendor=Belrovel product=DataLogger
                IntPtr hDrive = FindDevice(vendor, product, null);
                // A handle at or below zero means no matching device; the method falls through to
                // return false with nothing to close.
                if (hDrive.ToInt32() > 0)
                {
                    //交互设备数据
                    bool bResult = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    // Returns the native call's result; Read decodes the caller's array after this
                    // returns.
                    return bResult;
                }
            }
            catch(Exception ex)
            {
            }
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
        public bool TM_ReadDeviceData(string deviceVendor,string deviceProduct, byte cmd, int addr, ref byte[] bytes)
        {
            // Same sequence as the overload above, but with the device identity supplied by the
            // caller instead of the class constants.
            try
            {
                //查找设备
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                // A non-positive handle again means no device, and the method returns false.
                if (hDrive.ToInt32() > 0)
                {
                    //交互设备数据
                    bool bResult = SendHReadData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return bResult;
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }
        /// <summary>
        /// 写设备数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
        {
            // Write counterpart using the class's device identity: look up the device, send the
            // whole array at addr in one SendHWriteData transfer, then close. It returns false
            // when no device is found or on any exception.
            try
            {
                //查找设备-vendor=Belrovel product=DataLogger
                IntPtr hDrive = FindDevice(vendor, product, null);
                // The handle is closed only after a found device has completed its transfer.
                if (hDrive.ToInt32() > 0)
                {
                    //交互设备数据
                    bool bResult = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return bResult;
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }
        /// <summary>
        /// 写设备数据
        /// </summary>
        /// <param name="deviceVendor"></param>
        /// <param name="deviceProduct"></param>
        /// <param name="cmd"></param>
        /// <param name="addr"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool TM_WriteDeviceData(string deviceVendor,string deviceProduct, byte cmd, int addr, byte[] bytes)
        {
            // Same as the write overload above, with a caller-supplied vendor and product.
            try
            {
                //查找设备
                IntPtr hDrive = FindDevice(deviceVendor, deviceProduct, null);
                if (hDrive.ToInt32() > 0)
                {
                    //交互设备数据
                    bool bResult = SendHWriteData(hDrive, cmd, bytes, bytes.Length, addr);
                    CloseHandle(hDrive);
                    return bResult;
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }


        /// <summary>
        /// Takes the text from the first "*CMD," up to but not including the first "#", drops the
        /// prefix and splits the rest on commas. Example: "*CMD,13,OK,25.3C,60%#" followed by NUL
        /// padding gives ["13","OK","25.3C","60%"]. It returns null when either marker is missing,
        /// when the first "#" comes before "*CMD,", or on any exception, including a null input.
        /// </summary>
        public string[] GetCmdPackage(string cmd)
        {
            try
            {
                int beginIndex = cmd.IndexOf("*CMD,");
                int endIndex = cmd.IndexOf("#");
                // The two markers are found independently, so a "#" earlier in the text than
                // "*CMD," makes the whole frame invalid.
                if (beginIndex == -1 || endIndex == -1 || beginIndex > endIndex)
                    return null;
                return cmd.Substring(beginIndex, endIndex - beginIndex).Substring("*CMD,".Length).Split(',');
            }
            catch (Exception ex)
            {
            }
            return null;
        }
        /// <summary>
        /// Polls the device until it reports a final status. It returns true, and fills cmdPackage,
        /// only when field 1 of the reply is OK.
        /// </summary>
        public bool Read(byte cmd, int addr,ref string[] cmdPackage)
        {
            // Counted failures are capped at 20. An attempt counts as failed when the transfer
            // fails, the frame is invalid or has fewer than two fields, or the status is anything
            // other than OK, FAIL or ING.
            int errorCount = 0;
            bool bResult = false;
            // Polling ends as soon as IsRunning goes false, which StopTest and the button click
            // both do. If the flag is already false, the method returns false without touching the
            // device.
            while (this.IsRunning)
            {
                // 超过最大次数，不再尝试
                if (errorCount >= 20)
                    break;

                //读取设备状态
                byte[] readBytes = new byte[50];
                // A new 50-byte buffer on each attempt means the whole frame, including its
                // closing "#", must fit in 50 ASCII bytes to be parsed.
                if (this.TM_ReadDeviceData(cmd, addr, ref readBytes))
                {
                    //获取CmdPackage
                    string[] _cmdPackage = GetCmdPackage(Encoding.ASCII.GetString(readBytes,0, readBytes.Length));
                    if (_cmdPackage != null && _cmdPackage.Length >= 2)
                    {
                        // Field 1 is uppercased before comparison, so "ok", "Ok" and "OK" all
                        // count as success.
                        if(_cmdPackage[1].ToUpper() == "OK")
                        {
                            bResult = true;
                            cmdPackage = _cmdPackage;
                            // cmdPackage is assigned only here, so after a failure the caller's
                            // previous package is left as it was.
                            break;
                        }
                        else if(_cmdPackage[1].ToUpper() == "FAIL")
                        {
                            // FAIL ends polling at once with false, without using up the remaining
                            // attempts.
                            break;
                        }
                        else if (_cmdPackage[1].ToUpper() == "ING")
                        {
                            // ING means the device is still working. The loop waits one second and
                            // polls again without counting an error, so a device that keeps
                            // answering ING is polled for as long as IsRunning stays true.
                            Thread.Sleep(1000);
                            continue;
                        }
                    }
                }
                // With the one-second pause after each counted failure, a device that never gives
                // a usable answer gets about 20 seconds plus transfer time before Read gives up.
                errorCount++;
                Thread.Sleep(1000);
            }

            return bResult;
        }




        /// <summary>
        /// 测试处理
        /// </summary>
        public void Test()
        {
            // Validates the three operator inputs on the calling thread, then runs the check
            // sequence on a new task. Both callers set IsRunning and disable the button before
            // calling, and every exit, including a validation failure, goes through StopTest to
            // undo that.
            double setting_t = 20;
            double setting_rh = 20;

            #region 获取温度
            try
            {
                if (String.IsNullOrEmpty(this.txtTemp.Text.Trim()))
                {
                    this.StopTest(false, "请设置当前环境温度");
                    return;
                }
                setting_t = Convert.ToDouble(this.txtTemp.Text.Trim());
            }
            catch (Exception ex)
            {
                this.StopTest(false, "当前环境温度设置有误！");
                return;
            }
            #endregion

            #region 获取湿度
            try
            {
                // Same two-stage check for humidity: empty text and unparsable text get separate
                // messages.
                if (String.IsNullOrEmpty(this.txtRH.Text.Trim()))
                {
                    this.StopTest(false, "请设置当前环境湿度");
                    return;
                }
                setting_rh = Convert.ToDouble(this.txtRH.Text.Trim());
            }
            catch (Exception ex)
            {
                this.StopTest(false, "当前环境湿度设置有误！");
                return;
            }
            #endregion

            //信号值设置
            double setting_rssi = 40;
            try
            {
                if (String.IsNullOrEmpty(this.txtRssi.Text.Trim()))
                {
                    this.StopTest(false, "请设置WiFi信号值！");
                    return;
                }
                // The signal threshold goes through Convert.ToInt32, so a decimal such as "40.5"
                // is rejected even though it is stored as a double and compared as one in the WiFi
                // step.
                setting_rssi = Convert.ToInt32(this.txtRssi.Text.Trim());
            }
            catch (Exception ex)
            {
                this.StopTest(false, "WiFi 信号值设置有误！");
                return;
            }

            // Passing isOK true with an empty message clears any earlier result text before the
            // new run starts.
            this.ShowErrMsg(true, "");
            // The sequence runs off the UI thread so Read's one-second sleeps and retries do not
            // freeze the window. Each step sets its icon to Running and then to Right or Error,
            // and the first failing step calls StopTest with its own message and returns.
            Task startTestTask = new Task(() =>
            {


                //初始化
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // This reset is the only dispatcher call that is waited on, so all eleven
                    // icons show Waiting before any step's Running update is queued. Later updates
                    // use BeginInvoke alone and are applied in the order they were queued.
                    this.img_01.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    this.img_02.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    this.img_03.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    this.img_04.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    this.img_05.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    this.img_06.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    this.img_07.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    this.img_08.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    this.img_09.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    this.img_10.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                    this.img_11.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
                })).Wait();
                // bResult only ever changes from true to false, and each step returns right after
                // setting it false, so reaching the end means every step passed.
                Boolean bResult = true;



                // Shared by every Read call. The sensor and WiFi steps read their measured values
                // from it, and because Read assigns it only on OK, it holds the latest successful
                // reply.
                string[] readCmdPackage = null;




                #region LED检测
                //LED检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    //检测 LED
                    this.img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Operator-judged steps block this task on a Yes/No box: Yes passes the step and
                // No fails it.
                bool bLedResult = (MessageBox.Show("请确认LED是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
                if (bLedResult)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        this.img_01.Source = bitmap;
                    }));
                }
                else
                {
                    bResult = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        this.img_01.Source = bitmap;
                    }));
                }

                if (!bResult)
                {
                    StopTest(false, "LED检测不合格！");
                    return;
                }
                #endregion



                #region 检测晶体
                //检测晶体
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Device-checked steps send command 0xEC with an address that BytesUtil builds
                // from a fixed hex string. The strings differ from step to step only in their last
                // byte, and the step passes when Read gets an OK.
                if (this.Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref readCmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        this.img_02.Source = bitmap;
                    }));
                }
                else
                {
                    bResult = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        this.img_02.Source = bitmap;
                    }));
                }

                if (!bResult)
                {
                    StopTest(false, "晶体检测不合格！");
                    return;
                }
                #endregion



                #region FLASH检测
                //flash检测                
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.img_03.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Same device-check pattern with the next address string; only the OK status
                // decides the result.
                if (this.Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref readCmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        this.img_03.Source = bitmap;
                    }));
                }
                else
                {
                    bResult = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        this.img_03.Source = bitmap;
                    }));
                }

                if (!bResult)
                {
                    StopTest(false, "Flash检测不合格！");
                    return;
                }
                #endregion



                #region USB 检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (this.Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref readCmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        this.img_04.Source = bitmap;
                    }));
                }
                else
                {
                    bResult = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        this.img_04.Source = bitmap;
                    }));
                }

                if (!bResult)
                {
                    StopTest(false, "USB检测不合格！");
                    return;
                }
                #endregion



                #region 传感器
                //传感器检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.img_05.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Besides needing OK, this step compares the reported readings with the operator's
                // settings. Field 2, with any "C" removed, must be within 5 of the temperature,
                // and field 3, with any "%" removed, within 10 of the humidity; both are parsed
                // with the invariant culture.
                if (this.Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref readCmdPackage))
                {
                    try 
                    { 
                        // With more than three fields, temperature and humidity are both checked;
                        // with exactly three, only temperature is. Example with both settings at
                        // 20: "23.5C" and "27%" pass (gaps 3.5 and 7), while "26C" fails on its
                        // 6-degree gap.
                        if(readCmdPackage.Length > 3)
                        {
                            if(Math.Abs(Convert.ToDouble(readCmdPackage[2].Replace("C", ""), CultureInfo.InvariantCulture) - setting_t) <= 5
                                && Math.Abs(Convert.ToDouble(readCmdPackage[3].Replace("%", ""), CultureInfo.InvariantCulture) - setting_rh) <= 10)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                    this.img_05.Source = bitmap;
                                }));
                            }
                            else
                            {
                                bResult = false;
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                    this.img_05.Source = bitmap;
                                }));
                            }
                        }
                        else if(Math.Abs(Convert.ToDouble(readCmdPackage[2].Replace("C", ""), CultureInfo.InvariantCulture) - setting_t) <= 5)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                this.img_05.Source = bitmap;
                            }));
                        }
                        else
                        {
                            bResult = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                this.img_05.Source = bitmap;
                            }));
                        }
                    }
                    catch(Exception ex)
                    {
                        // Reached when a needed field is missing, for example an OK reply with
                        // only two fields, or when a value does not parse as a number; either way
                        // the step fails.
                        bResult = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            this.img_05.Source = bitmap;
                        }));
                    }
                }
                else
                {
                    bResult = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        this.img_05.Source = bitmap;
                    }));
                }
                if (!bResult)
                {
                    StopTest(false, "传感器检测不合格！");
                    return;
                }
                #endregion



                #region LCD检测
                //LCD检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Same operator confirmation pattern as the LED step, applied to the display.
                bool bLCDResult = (MessageBox.Show("请确认LCD是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
                if (bLCDResult)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        this.img_06.Source = bitmap;
                    }));
                }
                else
                {
                    bResult = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        this.img_06.Source = bitmap;
                    }));
                }

                if (!bResult)
                {
                    StopTest(false, "LCD检测不合格！");
                    return;
                }
                #endregion


                #region 蜂鸣器检测
                //蜂鸣器检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.img_07.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The buzzer is also judged only by the operator's answer; no device read is made.
                bool bBuzzerResult = (MessageBox.Show("请确认蜂鸣器是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
                if (bBuzzerResult)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        this.img_07.Source = bitmap;
                    }));
                }
                else
                {
                    bResult = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        this.img_07.Source = bitmap;
                    }));
                }

                if (!bResult)
                {
                    StopTest(false, "蜂鸣器检测不合格！");
                    return;
                }
                #endregion


                #region 读取电压值
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.img_08.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // Only the OK status is checked here; the reply's other fields are not examined.
                if (this.Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref readCmdPackage))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        this.img_08.Source = bitmap;
                    }));
                }
                else
                {
                    bResult = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        this.img_08.Source = bitmap;
                    }));
                }

                if (!bResult)
                {
                    StopTest(false, "电压检测不合格！");
                    return;
                }
                #endregion

                #region 用户按键
                // The prompt comes first so the operator presses and releases the key before the
                // device is polled. Answering No fails the step without any read, and the Running
                // icon appears only after Yes.
                bool bButtonResult = (MessageBox.Show("请按住按键3s后松开？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
                if (bButtonResult)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.img_09.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                    }));
                    //获取检测结果
                    if (this.Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref readCmdPackage))
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                            this.img_09.Source = bitmap;
                        }));
                    }
                    else
                    {
                        bResult = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            this.img_09.Source = bitmap;
                        }));
                    }
                }
                else
                {
                    bResult = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        this.img_09.Source = bitmap;
                    }));
                }

                if (!bResult)
                {
                    StopTest(false, "按键检测不合格！");
                    return;
                }
                #endregion 


                #region WiFi检测
                //WiFi检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.img_10.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                if (this.Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref readCmdPackage))
                {
                    try 
                    { 
                        // Field 2 is parsed with the invariant culture and must be at least the
                        // configured threshold. With a threshold of 40, "45" passes and "38"
                        // fails, and a missing or non-numeric field is caught below and fails the
                        // step.
                        if(Convert.ToDouble(readCmdPackage[2], CultureInfo.InvariantCulture) >= setting_rssi)// 信号值符合要求
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                                this.img_10.Source = bitmap;
                            }));
                        }
                        else
                        {
                            bResult = false;
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                                this.img_10.Source = bitmap;
                            }));
                        }
                    }
                    catch(Exception ex)
                    {
                        bResult = false;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                            this.img_10.Source = bitmap;
                        }));
                    }
                }
                else
                {
                    bResult = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        this.img_10.Source = bitmap;
                    }));
                }
                if (!bResult)
                {
                    StopTest(false, "WiFi检测不合格！");
                    return;
                }
                #endregion



                #region 功耗检测
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.img_11.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
                }));
                // The last step is again operator-judged; its answer alone decides whether the run
                // passes.
                bool bPowerResult = (MessageBox.Show("请确认功耗是否正常？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
                if (bPowerResult)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                        this.img_11.Source = bitmap;
                    }));
                }
                else
                {
                    bResult = false;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BitmapImage bitmap = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                        this.img_11.Source = bitmap;
                    }));
                }

                if (!bResult)
                {
                    StopTest(false, "功耗检测不合格！");
                    return;
                }
                #endregion






                // Every failing step has already returned, so this point is reached only with
                // bResult true and reports a pass.
                if (bResult)
                    StopTest(true, "检测通过！");
                else
                    StopTest(false, "检测不合格！");
            });
            // Start returns immediately; the button is restored later by StopTest, called from
            // inside the task.
            startTestTask.Start();
        }
        /// <summary>
        /// 停止测试
        /// </summary>
        public void StopTest(bool status, string errMsg)
        {
            // Called from both the UI thread and the background task. IsRunning is set directly,
            // which also ends any Read loop still polling, while the button and message updates
            // are queued to the dispatcher. A null, empty or whitespace message leaves the current
            // text in place.
            if (!String.IsNullOrWhiteSpace(errMsg))
                this.ShowErrMsg(status, errMsg);

            this.IsRunning = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.btnCheck.Content = "开始检测";
                this.btnCheck.IsEnabled = true;
            }));
        }
        /// <summary>
        /// 显示错误码信息
        /// </summary>
        /// <param name="isOK"></param>
        /// <param name="errMsg"></param>
        public void ShowErrMsg(bool isOK, string errMsg)
        {
            // Queued to the dispatcher so either thread can call it. The brush is set to red first
            // and replaced with green-yellow only when isOK is true, so any failure text shows in
            // red.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.labErrMsg.Foreground = new SolidColorBrush(Colors.Red);
                if (isOK)
                    this.labErrMsg.Foreground = new SolidColorBrush(Colors.GreenYellow);
                this.labErrMsg.Content = errMsg;
            }));
        }

        #region 控件事件

        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            // While a run is active, a click clears IsRunning so Read stops polling. Otherwise the
            // click starts a run the same way an accepted USB insertion does.
            if (this.IsRunning)
            {
                this.IsRunning = false;
                this.btnCheck.Content = "开始检测";
            }
            else
            {
                this.IsRunning = true;
                this.btnCheck.Content = "正在检测...";
                this.btnCheck.IsEnabled = false;
                // Test reads the text boxes here on the UI thread before starting its task.
                this.Test();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Ends the USB event subscription so the handler no longer fires after the window
            // closes.
            this.usbWatcher.RemoveUSBEventWatcher();
        }

        #endregion

        #region 构造
        /// <summary>
        /// 构造
        /// </summary>
        public SamplingWF502()
        {
            InitializeComponent();
            // The title shows the entry assembly version from GetVersion; USB events later replace
            // it with insertion or removal messages.
            this.Title = String.Format("WF502 生产检测工具 {0}", this.GetVersion());

            // The same handler is passed for both event kinds and tells them apart by event class
            // name; the three-second TimeSpan is passed to USBWatcher unchanged.
            this.usbWatcher.AddUSBEventWatcher(this.USBEventHandler, this.USBEventHandler, new TimeSpan(0, 0, 3));
        }

        /// <summary>
        /// 获取程序版本
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }

        #endregion
    }
}
