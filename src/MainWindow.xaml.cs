/*
 * Main window of the logger setup tool. On construction it loads its controls, starts a one-second
 * timer that rewrites the title with the version and the current time, and recolours the window
 * and toolbar in factory mode. It then sets the controls up for the default device type and
 * initializes the configuration file. Native exports from SCSI.dll find a device handle and read
 * or write data by command id, length and start address, and kernel32 CloseHandle releases that
 * handle. Device, configuration and progress flags are public fields shared with the rest of the
 * window.
 */
namespace UsbConfig
{
    #region Using Directives

    using System;
    using System.Collections.Concurrent;
    using System.Management;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Xml.Serialization;
    using UsbConfig.Model;
    using UsbConfig.WpfControls;

    #endregion

    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        public Device _Device;
        public DeviceConfig _DeviceConfig;
        public System.Timers.Timer _Timer;
        public bool IsReading;
        public bool IsSaving;
        public bool IsReadCompleted;
        public bool IsFactory;
        public const string product = "DataLogger";
        public bool IsWorker;
        public string Password = "000000";
        /// <summary>
        /// Used for the title clock: four-digit year, then a 24-hour time with seconds.
        /// </summary>
        public string TimeFormat = "yyyy/MM/dd HH:mm:ss";
        public string[] vendor = { "Belrovel", "" };

        /// <summary>
        /// Built once and kept, so DeviceConfig values can be turned to and from XML without
        /// constructing a new serializer each time.
        /// </summary>
        public XmlSerializer ConfigTempXmlConvert = new XmlSerializer(typeof(DeviceConfig));

        #region DLL

        //取得設備控制代碼
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern IntPtr FindDevice(string ven, string product, string ver);

        //寫入數據
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        //讀取數據
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        /// <summary>
        /// 關閉設備控制代碼
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool
        CloseHandle(IntPtr hObject);

        /// <param name="dest">目的記憶體起始位址指標</param>
        /// <param name="src">複製的資料來源記憶體起始位址指標</param>
        /// <param name="size">複製資料大小</param>
        [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
        private static extern IntPtr memcpy(IntPtr dest, IntPtr src, long size);

        #endregion DLL

        public MainWindow()
        {
            // Must run first, because the steps below use tbarMenu and the toolbar buttons, which
            // exist only after the XAML has loaded.
            InitializeComponent();

            this.IsReading = false;
            this.IsSaving = false;

            _Timer = new System.Timers.Timer(1000);
            _Timer.Elapsed += (sender, e) =>
                {
                    // Elapsed is raised on a thread-pool thread, so the Title change is sent
                    // through the Dispatcher, which owns the window.
                    this.Dispatcher.Invoke(() =>
                    {
                        // IsFactory is read again on every tick, so a later change shows in the
                        // title within about a second.
                        if (this.IsFactory)
                        {
                            this.Title = UsbConfig.Properties.Resources.l_001 + "[" + UsbConfig.Properties.Resources.l_098 + "] v" + this.GetVersion() + "  " + DateTime.Now.ToString($"{this.TimeFormat}");
                        }
                        else
                        {
                            this.Title = UsbConfig.Properties.Resources.l_001 + " v" + this.GetVersion() + "  " + DateTime.Now.ToString($"{this.TimeFormat}");
                        }
                    });
                };
            _Timer.Start();

            this.Loaded += (sender, e) =>
            {
                if (this.IsFactory)
                {
                    // One brush is shared by the window, the toolbar and every toolbar button, so they
                    // all get the same background.
                    var color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, (byte)(199), (byte)(237), (byte)(204)));
                    this.Background = color;
                    this.tbarMenu.Background = color;
                    this.btnRead.Background = color;
                    this.btnSave.Background = color;
                    this.btnInitialize.Background = color;
                    this.btnDFU.Background = color;
                    this.btnInfo.Background = color;
                    this.btnExit.Background = color;
                }
            };

            // 預設設定為TT19EX
            this.SetControls(DeviceType.TT19EX, null);

            InitConfigFile();
        }

        private ConcurrentDictionary<string, string[]> simKeyValuePairs = new ConcurrentDictionary<string, string[]>();
    }
}
