/*
 * Tests plugged-in logger units: a USB insertion or the start button calls Test on the UI thread,
 * which reads the model string, picks one of five step sequences and runs them on a background
 * Task. Each step asks the operator a Yes/No question or sends command 0xEC with its own address
 * through SCSI.dll, frames the "*CMD,...#" reply and compares readings with the typed settings.
 * IsRunning is shared by the UI thread, the watcher callback and the worker; clearing it ends the
 * polling loops. StopTest ends every run, re-enabling the button and appending a CSV line when an
 * IMEI is known.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UsbConfig.Model;

namespace UsbConfig
{
  /// <summary>
  /// SamplingWindow.xaml 的交互逻辑
  /// </summary>
  public partial class SamplingWindow : Window
  {
    /// <summary>
    /// 供应商
    /// </summary>
    public const string vendor = "Tzone";
    /// <summary>
    /// 产品标识
    /// </summary>
    public const string product = "DataLogger";
    /// <summary>
    /// IMEI
    /// </summary>
    public string IMEI { get; set; } = string.Empty;

    /// <summary>
    /// Model picked by GetDeviceType from the first '_'-separated field of the hardware string;
    /// Test and the sensor steps of TestTT19 branch on it. It is reset to Unknown at the start of
    /// each query and set to the model once a reply has been framed, on the UI thread, just before
    /// Test reads it.
    /// </summary>
    private UsbConfig.Model.DeviceType _DeviceType;

    /// <summary>
    /// 通过检测标识
    /// </summary>
    public string[] IsPasses { get; set; }
    /// <summary>
    /// Created with the window; the constructor hands it USBEventHandler for both insertion and
    /// removal and Window_Closing removes the subscription, so device events reach this window only
    /// while it is open.
    /// </summary>
    USBWatcher usbWatcher = new USBWatcher();
    /// <summary>
    /// 是否检测正在进行
    /// </summary>
    public bool IsRunning;
    private readonly object runLock = new object();

    /// <summary>
    /// 上次进入时间
    /// </summary>
    private DateTime LastIn = DateTime.Now.AddSeconds(-5);

    /// <summary>
    /// Builds the window and starts listening for USB plug and unplug events at once, so a unit
    /// inserted after the window opens starts a run without any click.
    /// </summary>
    public SamplingWindow()
    {
      InitializeComponent();
      this.Title = string.Format("TT19/TT18/WF 生产检测工具 V{0}", GetVersion());
      // Registration comes after InitializeComponent because the first insertion event already
      // writes to labTip and btnCheck. The same handler serves both event kinds, and the
      // three-second TimeSpan is passed straight to USBWatcher.
      usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));
    }

    #region usb监听回调
    /// <summary>
    /// USB事件通知回调处理
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    void USBEventHandler(Object sender, EventArrivedEventArgs e)
    {
      // b records whether this event should start an automatic run. It becomes true only for an
      // insertion that survives the five-second filter while no run is active; removals and
      // filtered insertions leave it false.
      bool b = false;
      // WMI reports a new device as __InstanceCreationEvent and a removed one as
      // __InstanceDeletionEvent; the class name is the only thing read from the event, and any
      // other class does nothing here.
      if ("__InstanceCreationEvent" == e.NewEvent.ClassPath.ClassName)
      {
        //插入设备
        //避免重复监测
        if ((DateTime.Now - LastIn).TotalSeconds < 5)
        {
          // One plug-in can raise several creation events in quick succession, so insertions less
          // than five seconds after the last accepted one are dropped. Example: accepted at t=0 s,
          // another at t=3 s returns here, one at t=6 s is accepted. LastIn starts five seconds in
          // the past, so the first insertion after the window opens always passes.
          return;
        }
        // LastIn moves forward even when a run is already active, so a replug during a run also
        // restarts the five-second window.
        LastIn = DateTime.Now;

        // The callback comes from the watcher rather than the UI thread, so the label change is
        // queued through the Dispatcher; BeginInvoke does not wait and the handler carries on
        // immediately.
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          labTip.Content = "监控USB事件：设备插入";
        }));
        //自动检测
        lock (runLock)
        {
          if (!IsRunning)
          { 
            // An insertion during a run only updates the tip label; the run in progress continues
            // untouched.
            b = true; 
            IsRunning = true;
          }
        }
      }
      else if ("__InstanceDeletionEvent" == e.NewEvent.ClassPath.ClassName)
      {
        //拔出设备
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          // Removal only updates the tip label; it does not clear IsRunning or stop a run in
          // progress.
          labTip.Content = "监控USB事件：设备拔出";
        }));
      }
      if (b)
      {
        // IsRunning is set here on the watcher's thread before Test is even queued, so a further
        // insertion arriving before the UI thread reaches Test sees a run in progress and does not
        // queue a second one.
        IsRunning = true;
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          btnCheck.Content = "正在检测...";
          btnCheck.IsEnabled = false;
          // Test runs inside this queued action on the UI thread because it reads the text boxes
          // and the device type before starting its worker Task; the button stays disabled until
          // StopTest re-enables it.
          Test();
        }));
      }
    }
    #endregion

    #region 设备操作接口
    #region  读取设备数据
    /// <summary>
    /// 功能：读取设备数据
    /// </summary>
    /// <param name="cmd">命令码,在设备中定义命令码</param>
    /// <param name="addr">startaddr，存储数据的起始地址</param>
    /// <param name="bytes">读取数据的存放区，长度即读取长度</param>
    /// <returns>true成功，false失败</returns>
    public bool TM_ReadDeviceData(byte cmd, int addr, ref byte[] bytes)
    {
      // Each call opens the device matching the vendor and product constants, reads bytes.Length
      // bytes starting at addr into the caller's array, and closes the handle again, so no handle
      // survives between calls and a replugged unit is found afresh. An exception anywhere is
      // swallowed and reported as false, exactly like a device that is not found.
      try
      {
        //高速传输，直接USB
        IntPtr h = FindDevice(vendor, product, null);
        // A handle value of zero or below counts as no matching device; nothing is read and the
        // method falls through to false.
        if (h.ToInt32() > 0)
        {
          // The array is filled in place and its length is the read size: Read and ReadIMEI pass
          // 50 bytes, GetDeviceType 64. The ref is never reassigned, so the caller's array object
          // stays the same.
          bool res = SendHReadData(h, cmd, bytes, bytes.Length, addr);
          // The handle is closed right after the read, before the result is returned, whether the
          // read succeeded or not.
          CloseHandle(h);
          return res;
        }
      }
      catch (Exception ex)
      {
      }
      return false;
    }
    #endregion
    #region  读取指定设备数据
    /// <summary>
    /// 功能：读取指定设备的数据，注意指定读取长度是所需读出长度。
    /// </summary>
    /// <param name="deviceVendor">供应商</param>
    /// <param name="deviceProduct">产品标识</param>
    /// <param name="cmd"></param>
    /// <param name="addr"></param>
    /// <param name="bytes"></param>
    /// <returns></returns>
    public  bool TM_ReadDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, ref byte[] bytes)
    {
      // Same open, read, close sequence as the overload above, but the device is located by the
      // vendor and product strings the caller passes instead of the class constants; failure and
      // exception both return false.
      try
      {
        //高速传输，直接USB
        IntPtr h = FindDevice(deviceVendor, deviceProduct, null);
        if (h.ToInt32() > 0)
        {
          bool res = SendHReadData(h, cmd, bytes, bytes.Length, addr);
          CloseHandle(h);
          return res;
        }
      }
      catch (Exception ex)
      {
      }
      return false;
    }

    #endregion
    #region 写入设备数据
    /// <summary>
    /// 功能：写入设备数据
    /// </summary>
    /// <param name="cmd">命令码,在设备中定义命令码</param>
    /// <param name="addr">startaddr，存储数据的起始地址</param>
    /// <param name="bytes">要写入的数据</param>
    /// <returns>true成功，false失败</returns>
    public bool TM_WriteDeviceData(byte cmd, int addr, byte[] bytes)
    {
      // Writes the whole bytes array starting at addr under command cmd: the device is opened by
      // the vendor and product constants, written and closed again within the call. A missing
      // device or any exception gives false.
      try
      {
        //高速传输，直接USB
        IntPtr h = FindDevice(vendor, product, null);
        if (h.ToInt32() > 0)
        {
          // The length sent is bytes.Length, so the caller must size the array to exactly the data
          // it wants written.
          bool bRes = SendHWriteData(h, cmd, bytes, bytes.Length, addr);
          // Closed before returning, so each write is self-contained like each read.
          CloseHandle(h);
          return bRes;
        }       
      }
      catch (Exception ex)
      {
      }
      return false;
    }
    #endregion
    #region 写入指定设备数据
    /// <summary>
    /// 功能：写入指定设备的数据
    /// </summary>
    /// <param name="cmd"></param>
    /// <param name="addr"></param>
    /// <param name="bytes"></param>
    /// <returns></returns>
    public bool TM_WriteDeviceData(string deviceVendor, string deviceProduct, byte cmd, int addr, byte[] bytes)
    {
      // Write counterpart of the vendor-and-product overload of TM_ReadDeviceData: open by the
      // caller's strings, write bytes.Length bytes from addr, close, and return the native result
      // or false on any failure.
      try
      {
        //高速传输，直接USB
        IntPtr h = FindDevice(deviceVendor, deviceProduct, null);
        if (h.ToInt32() > 0)
        {
          bool bRes = SendHWriteData(h, cmd, bytes, bytes.Length, addr);
          CloseHandle(h);
          return bRes;
        }
      }
      catch (Exception ex)
      {
      }
      return false;
    }

    #endregion

    #region 命令传输
    #region 解析返回数据
    /// <summary>
    /// 命令回复数据格式
    /// 正常返回*CMD,0000,OK#
    /// 获取参数错误或未适配返回*CMD,0000,UNKNOWN#
    /// 失败返回*CMD,0000,FAIL#
    /// 正在处理返回*CMD,0000,ING#
    /// 寻找"*CMD,"开头，'#'为固定结束标识。
    /// 从*CMD,到结束标识'#'前为返回数据区，根据','进行分割，
    /// 得到的字符串子段为相应的参数或说明信息。
    /// </summary>
    public string[] GetCmdPackage(string cmd)
    {
      // Returns null for anything it cannot frame, and callers treat null as a failed reply; an
      // exception, such as from a null cmd, is caught and also gives null.
      try
      {
        //寻找起始字符
        int j = cmd.IndexOf("*CMD,");
        //寻找结束字符
        int k = cmd.IndexOf("#");
        //若不存在包头包尾 无法解析 返回null
        if (j == -1 || k == -1 || j > k)
        {
          // Null when either marker is missing or when the first '#' in the text comes before
          // "*CMD,", because k is the first '#' anywhere, not the first one after the header.
          return null;
        }
        //截取包头包尾中间的区间
        string respData = cmd.Substring(j, k - j);

        // The five-character header is dropped and the rest split on commas. Example:
        // "*CMD,0000,OK#" gives j=0, k=12, respData "*CMD,0000,OK" and fields {"0000","OK"}; a
        // reply "*CMD,0000,OK,25.3C,45%#" gives {"0000","OK","25.3C","45%"}. Anything after the
        // '#', such as the NUL characters of an unfilled buffer, never reaches the split.
        string[] strs = respData.Substring("*CMD,".Length).Split(',');
        // Index 1 is the field Read checks for OK, FAIL or ING and the field ReadIMEI and
        // GetDeviceType take as their value; the test steps read measured values from index 2 and
        // 3.
        return strs;
      }
      catch (System.Exception ex)
      {
      }
      return null;
    }
    #endregion
    #endregion
    #region 读取仪器数据
    /// <summary>
    /// 读取设备数据
    /// </summary>
    /// <param name="cmd">指令</param>
    /// <param name="addr">读取地址</param>
    /// <param name="cmdPackage">指令返回的数据包</param>
    /// <returns></returns>
    public bool Read(byte cmd, int addr, ref string[] cmdPackage)
    {
      // Polls one address until the reply's status field settles the matter: OK returns true and
      // hands back the fields, FAIL returns false at once, and anything else is retried. Only
      // counted failures use up the twenty attempts, spaced one second apart.
      int retryNum = 0;//重试次数
      bool r = false;
      // The loop checks IsRunning before every attempt; when StopTest or the button clears it from
      // another thread, polling stops and the method returns false, so the calling step fails.
      while (IsRunning)
      {
        // At twenty counted attempts the method gives up; with the one-second sleep after each, a
        // device that never answers costs about twenty seconds plus the time the reads take.
        if (retryNum >= 20)//重试20次就不等了
          break;
        
        // A new zeroed 50-byte buffer each pass keeps bytes of a previous reply out of this one;
        // the whole buffer is decoded as ASCII and GetCmdPackage ignores whatever follows the '#'.
        byte[] bytes = new byte[50];
        if (TM_ReadDeviceData(cmd, addr, ref bytes)) 
        {
          string[] cmds = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
          if (cmds != null && cmds.Length >= 2)
          {
            // Status words are compared upper-cased, so "ok" also counts. Only an OK reply copies
            // the fields into cmdPackage; on every other outcome the caller's array keeps whatever
            // it held before, so callers read fields only after a true result.
            if (cmds[1].ToUpper() == "OK")
            {
              r = true;
              cmdPackage = cmds;
              break;
            }
            else if (cmds[1].ToUpper() == "FAIL")
            {
              // FAIL ends the polling immediately with false, without spending the remaining
              // retries.
              break;
            }
            else if (cmds[1].ToUpper() == "ING") 
            {
              // ING means the device is still working on the request: wait a second and ask again
              // without incrementing retryNum, so ING replies never count toward the limit and
              // polling continues as long as the device keeps answering ING and IsRunning stays
              // true.
              Thread.Sleep(1000);
              continue;
            }
          }
        }
        // A failed read, an unframed reply, fewer than two fields or a status such as UNKNOWN each
        // use one attempt before the next one-second wait.
        retryNum++;
        Thread.Sleep(1000);
      }
      return r;
    }
    /// <summary>
    /// 读取设备IMEI
    /// </summary>
    public void ReadIMEI()
    {
      // Reads the IMEI into the IMEI property rather than returning it; callers check IMEI
      // afterwards. Unlike Read, field 1 of this reply is the value itself, not a status word. Up
      // to sixty attempts one second apart, ending early on success or when IsRunning is cleared.
      int retryNum = 0;//重试次数
      while (IsRunning)
      {
        // Sixty counted attempts, so a unit that has not yet reported an IMEI can hold the run
        // here for about a minute.
        if (retryNum >= 60)//重试60次就不等了
          break;
        byte[] bytes = new byte[50];
        if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000030")), ref bytes))
        {
          string[] cmds = GetCmdPackage(System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length));
          // A value is accepted only if it is not blank and not the fifteen-zero string; accepted
          // values are stored upper-cased.
          if (cmds != null && cmds.Length >= 2 && !string.IsNullOrWhiteSpace(cmds[1].ToUpper()) && cmds[1].ToUpper() != "000000000000000")
          {
            IMEI = cmds[1].ToUpper();
          }
        }
        // The exit test looks at the property, not at this pass's reply, so an IMEI already
        // present ends the loop before any retry; callers wanting a fresh value clear IMEI first,
        // as TestTT19 does.
        if (!string.IsNullOrWhiteSpace(IMEI))
          break;
        retryNum++;
        Thread.Sleep(1000);
      }
    }
    /// <summary>
    /// 读取设备类型
    /// </summary>
    public void GetDeviceType()
    {
      // One attempt only, with no retry loop: field 1 of the 64-byte reply is taken as the
      // hardware string, and its first '_'-separated field chooses the model shown in labHardware.
      UsbConfig.Model.DeviceType type = UsbConfig.Model.DeviceType.Unknown;
      _DeviceType = type;
      byte[] bytes = new byte[64];
      if (TM_ReadDeviceData(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000911")), ref bytes))
      {
        string[] cmds = GetCmdPackage(Encoding.ASCII.GetString(bytes, 0, bytes.Length));
        if (cmds == null || cmds.Length < 2)
        {
          // If the reply cannot be framed or has fewer than two fields, the method returns leaving
          // _DeviceType as Unknown and the hardware label untouched.
          return;
        }
        string hardware = cmds[1];
        // A framed reply whose first field matches none of the names below is treated as TT18.
        type = UsbConfig.Model.DeviceType.TT18;
        // Matching is on the whole upper-cased first field, so "TT18E" selects TT18_2G_S but a
        // field such as "TT18E2" stays TT18. Example: a string whose fields run "TT19C", two more
        // fields, then "SINGLE" first becomes TT19EX and then TT19SE through the check on index 3.
        string[] hardwares = cmds[1].ToUpper().Split('_');
        if (hardwares.Length > 0)
        {
          if (hardwares[0] == "WF501".ToUpper())
          {
            type = UsbConfig.Model.DeviceType.WF501;
          }
          if (hardwares[0] == "WF501B".ToUpper())
          {
            type = UsbConfig.Model.DeviceType.WF501B;
          }
          if (hardwares[0] == "WF502".ToUpper())
          {
            type = UsbConfig.Model.DeviceType.WF502;
          }
          if (hardwares[0] == "WF502B".ToUpper())
          {
            type = UsbConfig.Model.DeviceType.WF502B;
          }
          if (hardwares[0] == "TT18E".ToUpper())
          {
            type = UsbConfig.Model.DeviceType.TT18_2G_S;
          }
          if (hardwares[0] == "TT18-4G-T".ToUpper())
          {
            type = UsbConfig.Model.DeviceType.TT18_4G_T;
          }
          if (hardwares[0] == "TT19".ToUpper())
          {
            type = UsbConfig.Model.DeviceType.TT19;
            // For TT19 and TT19C the fourth field decides between the plain type and its Single
            // variant (TT19SI, TT19SE); the comparison uses the upper-cased field.
            if (hardwares[3] == "Single".ToUpper())
            {
              type = UsbConfig.Model.DeviceType.TT19SI;
            }
          }
          if (hardwares[0] == "TT19C".ToUpper())
          {
            type = UsbConfig.Model.DeviceType.TT19EX;
            if (hardwares[3] == "Single".ToUpper())
            {
              type = UsbConfig.Model.DeviceType.TT19SE;
            }
          }
        }
        // Stored on the UI thread just before Test reads it, so the choice is complete when Test
        // dispatches on it.
        _DeviceType = type;
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          // The enum name is shown with '_' turned into '-', so TT18_4G_T reads TT18-4G-T,
          // followed by the hardware string exactly as received, before upper-casing.
          labHardware.Content = "设备类型：" + type.ToString().Replace("_", "-") + "  硬件信息：" + hardware;
        }));
      }
      }
    #endregion

    #endregion

    #region 开始检测
    /// <summary>
    /// 开始检测
    /// </summary>
    public void Test()
    {
      // Sixteen slots, one per step, matching SaveLog's length check; slots of steps that are
      // never reached stay null and become empty CSV cells.
      IsPasses = new string[16];
      // IMEI is cleared at every run so that the TT19 4G step reads this unit's IMEI instead of
      // keeping the previous one; until that step succeeds StopTest has no IMEI and writes no
      // record, so a unit failing earlier, or of any other model, leaves no line in any CSV file.
      IMEI = string.Empty;
      // Entered on the UI thread with IsRunning already set by USBEventHandler or btnCheck_Click.
      // The device type is read synchronously first because the choice below depends on it; a type
      // no branch lists ends the run through StopTest with an empty message, which shows nothing
      // and re-enables the button.
      GetDeviceType();
      
      // The four TT19 variants share TestTT19; inside it, the external temperature step runs only
      // for TT19EX and TT19SE.
      if (this._DeviceType == UsbConfig.Model.DeviceType.TT19 || this._DeviceType == UsbConfig.Model.DeviceType.TT19EX || _DeviceType == UsbConfig.Model.DeviceType.TT19SI || _DeviceType == UsbConfig.Model.DeviceType.TT19SE)
      {
        TestTT19();
      }
      else if (this._DeviceType == UsbConfig.Model.DeviceType.TT18 || this._DeviceType == UsbConfig.Model.DeviceType.TT18_2G_S)
      {
        // TT18 and TT18_2G_S share the eleven-step sequence with temperature and humidity checks.
        TestTT18();
      }
      else if (this._DeviceType == UsbConfig.Model.DeviceType.TT18_4G_T)
      {
        // TT18_4G_T has its own sequence: the same eleven steps with a temperature-only sensor
        // check.
        TestTT18_4G_T();
      }
      else if (this._DeviceType == UsbConfig.Model.DeviceType.WF501 || _DeviceType == UsbConfig.Model.DeviceType.WF501B)
      {
        // WF501 and WF501B share a sequence with LCD and buzzer confirmations and a WiFi signal
        // check.
        TestWF501();
      }
      else if (this._DeviceType == UsbConfig.Model.DeviceType.WF502 || _DeviceType == UsbConfig.Model.DeviceType.WF502B)
      {
        // WF502 and WF502B run the WF sequence without the charging step and with an operator
        // prompt before the key check.
        TestWF502();
      }
      else
      {
        //如果没获取到设备类型，结束检测
        StopTest(false, "");
      }
    }
    #region TT19检测
    /// <summary>
    /// Checks a TT19-family unit in sixteen steps. The seven settings are parsed from the text
    /// boxes here on the UI thread; then a Task resets the status grid, runs the steps in order and
    /// stops at the first failure through StopTest. Each step writes "True" or "False", sometimes
    /// followed by "|setting|reading", into IsPasses at its position, and SaveLog turns those
    /// sixteen entries into the CSV columns of the same order.
    /// </summary>
    public void TestTT19()
    {
      //设定的内置传感器温度
      double setting_t = 20;
      //设定的内置传感器湿度
      double setting_rh = 20;

     //设定的外置传感器温度
      double setting_t1 = 20;
      //设定的外置传感器湿度
      double setting_rh1 = 20;

      //光感值（设定误差+-50LUX）
      double setting_light = 0;
      //gps搜星时间
      double setting_gpstime = 0;
      #region 读取设定值
      try
      {
        if (string.IsNullOrEmpty(this.txtTemp.Text.Trim()))
        {
          StopTest(false, "请设置内置传感器温度");
          return;
        }
        else
        {
          setting_t = Convert.ToDouble(this.txtTemp.Text.Trim());
        }
      }
      catch (Exception ex)
      {
        StopTest(false, "内置传感器温度设置有误！");
        return;
      }
      try
      {
        if (string.IsNullOrEmpty(this.txtRH.Text.Trim()))
        {
          StopTest(false, "请设置内置传感器湿度");
          return;
        }
        else
        {
          setting_rh = Convert.ToDouble(this.txtRH.Text.Trim());

        }
      }
      catch (Exception ex)
      {
        StopTest(false, "内置传感器湿度设置有误！");
        return;
      }

      try
      {
        if (string.IsNullOrEmpty(this.txtTemp1.Text.Trim()))
        {
          StopTest(false, "请设置外置传感器温度");
          return;
        }
        else
        {
          setting_t1 = Convert.ToDouble(this.txtTemp1.Text.Trim());
        }
      }
      catch (Exception ex)
      {
        StopTest(false, "外置传感器温度设置有误！");
        return;
      }
      try
      {
        if (string.IsNullOrEmpty(this.txtRH1.Text.Trim()))
        {
          StopTest(false, "请设置外置传感器湿度");
          return;
        }
        else
        {
          setting_rh1 = Convert.ToDouble(this.txtRH1.Text.Trim());

        }
      }
      catch (Exception ex)
      {
        StopTest(false, "外置传感器湿度设置有误！");
        return;
      }

      // The 40 is only an initial value: the box must hold a parsable number or the run stops, so
      // the default never reaches the comparison.
      double setting_rssi = 40;
      try
      {
        if (string.IsNullOrEmpty(this.txtRssi.Text.Trim()))
        {
          StopTest(false, "请设置4G信号值！");
          return;
        }
        else
        {
          // Parsed with Convert.ToInt32, so the signal threshold must be a whole number; text such
          // as "40.5" throws FormatException and gives the setting error. The light and GPS boxes
          // below follow the same rule.
          setting_rssi = Convert.ToInt32(this.txtRssi.Text.Trim());

        }
      }
      catch (Exception ex)
      {
        StopTest(false, "4G 信号值设置有误！");
        return;
      }
      try
      {
        if (string.IsNullOrEmpty(this.txtLight.Text.Trim()))
        {
          StopTest(false, "请设置光感值！");
          return;
        }
        else
        {
          setting_light = Convert.ToInt32(this.txtLight.Text.Trim());

        }
      }
      catch (Exception ex)
      {
        StopTest(false, "光感值设置有误！");
        return;
      }
      try
      {
        if (string.IsNullOrEmpty(this.txtGps.Text.Trim()))
        {
          StopTest(false, "请设置gps搜星时间！");
          return;
        }
        else
        {
          setting_gpstime = Convert.ToInt32(this.txtGps.Text.Trim());

        }
      }
      catch (Exception ex)
      {
        StopTest(false, "gps搜星时间设置有误！");
        return;
      }
      #endregion

      // Clears the large result label, in the pass colour, before the run.
      ShowErrMsg(true, "");

      
      // The Task is created unstarted and launched by task.Start at the end; its body runs on a
      // pool thread, so every label and icon change below goes through the Dispatcher, while the
      // setting values are captured in local variables.
      Task task = new Task(new Action(() =>
      {
        // Wait blocks the worker until the grid reset has run on the UI thread, so the step icons
        // set later cannot be overtaken by the Waiting images from this reset.
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          #region 步骤初始化
          // Step names are rewritten on every run because the five sequences use the same
          // twenty-four cells with different meanings.
          lab_01.Content = "1、LED";
          img_01.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_01.Visibility = Visibility.Visible;

          lab_02.Content = "2、LCD";
          img_02.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_02.Visibility = Visibility.Visible;
          lab_03.Content = "3、晶体";
          img_03.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_03.Visibility = Visibility.Visible;
          lab_04.Content = "4、Flash";
          img_04.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_04.Visibility = Visibility.Visible;
          lab_05.Content = "5、USB";
          img_05.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_05.Visibility = Visibility.Visible;
          lab_06.Content = "6、内置温湿度";
          img_06.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));;
          img_06.Visibility = Visibility.Visible;
          lab_07.Content = "7、外置温度";
          img_07.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); 
          img_07.Visibility = Visibility.Visible;
          lab_08.Content = "8、电压";
          img_08.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
          img_08.Visibility = Visibility.Visible;
          lab_09.Content = "9、光感";
          img_09.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_09.Visibility = Visibility.Visible;
          lab_10.Content = "10、震动";
          img_10.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_10.Visibility = Visibility.Visible;
          lab_11.Content = "11、开机键";
          img_11.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_11.Visibility = Visibility.Visible;
          lab_12.Content = "12、关机键";
          img_12.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_12.Visibility = Visibility.Visible;
          lab_13.Content = "13、WiFi";
          img_13.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));;
          img_13.Visibility = Visibility.Visible;
          lab_14.Content = "14、GPS";
          img_14.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); 
          img_14.Visibility = Visibility.Visible;

          lab_15.Content = "15、4G";
          img_15.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); 
          img_15.Visibility = Visibility.Visible;
          lab_16.Content = "16、功耗";
          img_16.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));;
          img_16.Visibility = Visibility.Visible;
          // This sequence uses sixteen cells; the remaining eight are blanked and hidden, their
          // icons reset so a later run that shows them starts from Waiting.
          lab_17.Content = "";
          img_17.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));;
          img_17.Visibility = Visibility.Hidden;
          lab_18.Content = "";
          img_18.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_18.Visibility = Visibility.Hidden;
          lab_19.Content = "";
          img_19.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));;
          img_19.Visibility = Visibility.Hidden;
          lab_20.Content = "";
          img_20.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_20.Visibility = Visibility.Hidden;
          lab_21.Content = "";
          img_21.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); 
          img_21.Visibility = Visibility.Hidden;
          lab_22.Content = "";
          img_22.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
          img_22.Visibility = Visibility.Hidden;
          lab_23.Content = "";
          img_23.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative));
          img_23.Visibility = Visibility.Hidden;
          lab_24.Content = "";
          img_24.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); 
          img_24.Visibility = Visibility.Hidden;
          #endregion
        })).Wait();

        // isOK starts true and only ever becomes false, and every step returns as soon as it does,
        // so reaching a step means all earlier steps passed.
        bool isOK = true;
        #region 开始检测
        #region LED
        // One array is shared by all Read calls; Read assigns it only on an OK reply, so each step
        // reads fields that came from its own request.
        string[] cmds = null;
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          // Running marks the step being worked on; it is queued without waiting, just before the
          // blocking prompt.
          img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
         
        }));
        // MessageBox.Show is called from the worker thread and blocks it until the operator
        // answers; Yes passes the step and No fails it. The box has no owner window.
        if (MessageBox.Show(string.Format("请确认LED是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_01.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_01.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        // Concatenating a bool with "" yields "True" or "False", the text GetIsPasses turns back
        // into 是 or 否.
        IsPasses[0] = isOK + "";
        if (!isOK)
        {
          StopTest(false, "LED检测不合格！");
          return;
        }
        #endregion
        #region LCD
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (MessageBox.Show(string.Format("请确认LCD是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_02.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_02.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        // LCD is confirmed by the operator in the same way as the LED step and stored in slot 1.
        IsPasses[1] = isOK + "";
        if (!isOK)
        {
          StopTest(false, "LCD检测不合格！");
          return;
        }
        #endregion
        #region 晶体检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_03.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Automatic step: passes only when Read gets an OK status for this address; FAIL, twenty
        // failed attempts or a cleared IsRunning all fail it. No field of the reply is examined.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_03.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_03.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        // Steps without a measured value store the bare bool text, so their CSV cells read 是 or 否
        // alone.
        IsPasses[2] = isOK + "";
        if (!isOK)
        {
          StopTest(false, "晶体检测不合格！");
          return;
        }
        #endregion
        #region flash检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Flash is judged the same way, on the status field alone.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_04.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_04.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        IsPasses[3] = isOK + "";
        if (!isOK)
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
        // USB check, also on the status field alone.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_05.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_05.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        IsPasses[4] = isOK + "";
        if (!isOK)
        {
          StopTest(false, "USB检测不合格！");
          return;
        }
        #endregion
        #region 内置温湿度检测
        if (_DeviceType == UsbConfig.Model.DeviceType.TT19 || _DeviceType == UsbConfig.Model.DeviceType.TT19EX || _DeviceType == UsbConfig.Model.DeviceType.TT19SI || _DeviceType == UsbConfig.Model.DeviceType.TT19SE)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

          }));
          // Readings start as NaN so the record shows NaN for any value that could not be parsed.
          double t = double.NaN;
          double rh = double.NaN;
          if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmds))
          {
            try
            {
              // Fields 2 and 3 hold temperature and humidity; "C" and "%" are stripped before
              // parsing. Example: settings 25 and 50 with fields "26.5C" and "55%" give 1.5 ≤ 2
              // and 5 ≤ 10, a pass; "27.5C" fails at 2.5.
              t = cmds[2].Replace("C", "").ToDouble();
              rh = cmds[3].Replace("%", "").ToDouble();
              if (Math.Abs(t - setting_t) <= 2 && Math.Abs(rh - setting_rh) <= 10)
              {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_06.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                }));
              }
              else
              {
                isOK = false;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                }));
              }
            }
            catch (Exception ex)
            {
              // A reply with too few fields, which throws on the index, or text that will not
              // parse lands here and fails the step like an out-of-range value.
              isOK = false;
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
              }));
            }
          }
          else
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
          // Example entry: "True|25°C,50%|26.5°C,55%", which GetIsPasses writes as
          // "是|环境数值:25°C;50%|测量数值:26.5°C;55%".
          IsPasses[5] = isOK + "|" + setting_t +
          "°C," + setting_rh +
          "%|" + t + "°C," + rh + "%";
          if (!isOK)
          {
            StopTest(false, "内置温湿度检测不合格！");
            return;
          }
        }
        else
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_06.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));

          }));
        }

        #endregion
        #region 外置温度检测
        // External temperature is measured only for TT19EX and TT19SE; other TT19 types get a
        // green icon without a reading, and IsPasses[6] stays null, an empty cell in the record.
        if (_DeviceType == UsbConfig.Model.DeviceType.TT19EX || _DeviceType == UsbConfig.Model.DeviceType.TT19SE)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_07.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

          }));
          double t1 = double.NaN;
          if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref cmds))
          {
            try
            {
              t1 = cmds[2].Replace("C", "").ToDouble();

              // Tolerance ±2 against the external setting; with 20 set, 21.8 passes and 22.5
              // fails. Only field 2 is read.
              if (Math.Abs(t1 - setting_t1) <= 2)
              {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_07.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                }));
              }
              else
              {
                isOK = false;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_07.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                }));
              }
            }
            catch (Exception ex)
            {
              isOK = false;
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_07.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
              }));
            }
          }
          else
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_07.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
          // Example entry: "False|20°C|22.5°C"; t1 stays NaN when the reply could not be parsed.
          IsPasses[6] = isOK + "|" + setting_t1 +
          "°C|" + t1 + "°C";
          if (!isOK)
          {
            StopTest(false, "外置温度检测不合格！");
            return;
          }
        }
        else
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_07.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));

          }));
        }
        #endregion
        #region 电压检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_08.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Voltage is judged on the status field alone; no value from the reply is compared.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_08.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_08.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        // Slot 7 gets only the bool text, so the voltage cell reads 是 or 否 with no values.
        IsPasses[7] = isOK + "";
        if (!isOK)
        {
          StopTest(false, "电压检测不合格！");
          return;
        }
        #endregion
        #region 光感检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_09.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        double l = double.NaN;
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmds))
        {
          try
          {
            // Field 2 is parsed as the light value after removing any "C". It passes within ±50 of
            // the setting: with 300 set, 340 passes and 360 fails.
            l = cmds[2].Replace("C", "").ToDouble();

            if (Math.Abs(l - setting_light) <= 50)
            {
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_09.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
              }));
            }
            else
            {
              isOK = false;
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_09.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
              }));
            }
          }
          catch (Exception ex)
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_09.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_09.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        // Example entry: "True|300lux|340lux".
        IsPasses[8] = isOK + "|" + setting_light +
          "lux|" + l + "lux";
        if (!isOK)
        {
          StopTest(false, "光感检测不合格！");
          return;
        }
        #endregion
        #region 震动检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_10.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Vibration is judged on the status field; Read keeps polling while the device replies
        // ING, so the step waits as long as the device reports it is still working.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000818")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_10.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_10.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        IsPasses[9] = isOK + "";
        if (!isOK)
        {
          StopTest(false, "震动检测不合格！");
          return;
        }
        #endregion
        #region 开机键检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_11.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Power-key check on the status field. Like every Read-based step, it can wait while the
        // device answers ING, which ends only on another status or when IsRunning is cleared.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000819")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_11.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_11.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        IsPasses[10] = isOK + "";
        if (!isOK)
        {
          StopTest(false, "开机键检测不合格！");
          return;
        }
        #endregion
        #region 关机键检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_12.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Shutdown-key check on the status field alone.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000820")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_12.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_12.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        IsPasses[11] = isOK + "";
        if (!isOK)
        {
          StopTest(false, "关机键检测不合格！");
          return;
        }
        #endregion
        #region WiFi检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_13.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // WiFi here is pass/fail on the status field; the signal threshold from txtRssi is used
        // only by the 4G step.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000821")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_13.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_13.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        IsPasses[12] = isOK + "";
        if (!isOK)
        {
          StopTest(false, "WIFI检测不合格！");
          return;
        }
        #endregion
        #region GPS检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_14.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        double gpsTime = double.NaN;
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000822")), ref cmds))
        {
          try
          {
            // Field 2 is the GPS search time and the setting is an upper limit with no lower
            // bound: with 60 set, 45 passes and 75 fails.
            gpsTime = cmds[2].ToDouble();
            if (gpsTime <= setting_gpstime)
            {
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_14.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
              }));
            }
            else
            {
              isOK = false;
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_14.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
              }));
            }
          }
          catch (Exception ex)
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_14.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_14.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        // Example entry: "True|60秒|45秒".
        IsPasses[13] = isOK + "|" + setting_gpstime + "秒|" + gpsTime + "秒";
        if (!isOK)
        {
          StopTest(false, "GPS检测不合格！");
          return;
        }
        #endregion
        #region 4G检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_15.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // The IMEI is read only now, at the start of the 4G step, so every result reaching
        // StopTest before this point finds IMEI empty and leaves no CSV record. ReadIMEI can take
        // up to about sixty seconds.
        ReadIMEI();
        if (string.IsNullOrWhiteSpace(IMEI))
        {
          // Without an IMEI the run stops here, before any signal reading; the 4G icon stays on
          // Running and IsPasses[14] stays null.
          StopTest(false, "无法获取设备IMEI!");
          return;
        }
        double rssi = double.NaN;
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000823")), ref cmds))
        {
          try
          {
            rssi = cmds[2].ToDouble();

            // RSSI is a lower limit: with 40 set, 38 fails and 45 passes. Field 2 must parse as a
            // number or the catch fails the step.
            if (rssi >= setting_rssi)
            {
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_15.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
              }));
            }
            else
            {
              isOK = false;
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_15.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
              }));
            }
          }
          catch (Exception ex)
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_15.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_15.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        // Example entry: "True|40|45", with no unit.
        IsPasses[14] = isOK + "|" + setting_rssi + "|" + rssi;
        if (!isOK)
        {
          StopTest(false, "4G检测不合格！");
          return;
        }
        #endregion
        #region 功耗检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_16.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
        }));
        // Power consumption is judged by the operator only; the device is not queried.
        if (MessageBox.Show(string.Format("请确认功耗是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_16.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_16.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        // Last slot, index 15, which fills the 功耗 column of the record.
        IsPasses[15] = isOK + "";
        if (!isOK)
        {
          StopTest(false, "功耗检测不合格！");
          return;
        }


        #endregion
        #endregion

        // Every step has passed when control gets here; StopTest(true) writes the record with 是 in
        // the pass column.
        if (isOK)
        {
          StopTest(true, "检测通过！");
        }
        else
        {
          StopTest(false, "检测不合格！");
        }
      }));
      // Start returns at once, so Test and the calling event handler finish while the steps run;
      // the end of a run is signalled only through StopTest.
      task.Start();
    }
    #endregion
    #region TT18检测
    /// <summary>
    /// Checks TT18 and TT18_2G_S units in eleven steps, using the same worker-Task pattern as
    /// TestTT19 but reading only the temperature, humidity and signal boxes. Its steps write
    /// nothing into IsPasses and it never calls ReadIMEI.
    /// </summary>
    public void TestTT18()
    {
      //设定的内置传感器温度
      double setting_t = 20;
      //设定的内置传感器湿度
      double setting_rh = 20;
      #region 读取设定值
      // Same parse-or-stop rule as TestTT19: a blank or unparsable box ends the run before any
      // device access.
      try
      {
        if (string.IsNullOrEmpty(this.txtTemp.Text.Trim()))
        {
          StopTest(false, "请设置当前环境温度");
          return;
        }
        else
        {
          setting_t = Convert.ToDouble(this.txtTemp.Text.Trim());
        }
      }
      catch (Exception ex)
      {
        StopTest(false, "当前环境温度设置有误！");
        return;
      }
      try
      {
        if (string.IsNullOrEmpty(this.txtRH.Text.Trim()))
        {
          StopTest(false, "请设置当前环境湿度");
          return;
        }
        else
        {
          setting_rh = Convert.ToDouble(this.txtRH.Text.Trim());

        }
      }
      catch (Exception ex)
      {
        StopTest(false, "当前环境湿度设置有误！");
        return;
      }

      double setting_rssi = 40;
      try
      {
        if (string.IsNullOrEmpty(this.txtRssi.Text.Trim()))
        {
          StopTest(false, "请设置4G信号值！");
          return;
        }
        else
        {
          // Whole numbers only, via Convert.ToInt32; a decimal value gives the setting error.
          setting_rssi = Convert.ToInt32(this.txtRssi.Text.Trim());

        }
      }
      catch (System.Exception ex)
      {
        StopTest(false, "4G 信号值设置有误！");
        return;
      }
      #endregion

      // Clears the result label before the run.
      ShowErrMsg(true, "");
      Task task = new Task(new Action(() =>
      {
        // The worker waits for this grid reset on the UI thread before the first step starts.
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          #region 步骤初始化
          lab_01.Content = "1、LED";
          img_01.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_01.Visibility = Visibility.Visible;

          lab_02.Content = "2、充电";
          img_02.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_02.Visibility = Visibility.Visible;
          lab_03.Content = "3、晶体";
          img_03.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_03.Visibility = Visibility.Visible;
          lab_04.Content = "4、Flash";
          img_04.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_04.Visibility = Visibility.Visible;
          lab_05.Content = "5、USB";
          img_05.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_05.Visibility = Visibility.Visible;
          lab_06.Content = "6、内置温湿度";
          img_06.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_06.Visibility = Visibility.Visible;
          lab_07.Content = "7、电压";
          img_07.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_07.Visibility = Visibility.Visible;
          lab_08.Content = "8、光感";
          img_08.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_08.Visibility = Visibility.Visible;
          lab_09.Content = "9、按键";
          img_09.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_09.Visibility = Visibility.Visible;
          lab_10.Content = "10、4G";
          img_10.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_10.Visibility = Visibility.Visible;
          lab_11.Content = "11、功耗";
          img_11.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_11.Visibility = Visibility.Visible;

          // Eleven cells are used; cells 12 to 24 are blanked and hidden.
          lab_12.Content = "";
          img_12.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_12.Visibility = Visibility.Hidden;
          lab_13.Content = "";
          img_13.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_13.Visibility = Visibility.Hidden;
          lab_14.Content = "";
          img_14.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_14.Visibility = Visibility.Hidden;
          lab_15.Content = "";
          img_15.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_15.Visibility = Visibility.Hidden;
          lab_16.Content = "";
          img_16.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_16.Visibility = Visibility.Hidden;
          lab_17.Content = "";
          img_17.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_17.Visibility = Visibility.Hidden;
          lab_18.Content = "";
          img_18.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_18.Visibility = Visibility.Hidden;
          lab_19.Content = "";
          img_19.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_19.Visibility = Visibility.Hidden;
          lab_20.Content = "";
          img_20.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_20.Visibility = Visibility.Hidden;
          lab_21.Content = "";
          img_21.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_21.Visibility = Visibility.Hidden;
          lab_22.Content = "";
          img_22.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_22.Visibility = Visibility.Hidden;
          lab_23.Content = "";
          img_23.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_23.Visibility = Visibility.Hidden;
          lab_24.Content = "";
          img_24.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_24.Visibility = Visibility.Hidden;
          #endregion
        })).Wait();

        bool isOK = true;
        #region 开始检测
        #region LED
        string[] cmds = null;
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
        }));
        // Operator step, blocking the worker until Yes or No.
        if (MessageBox.Show(string.Format("请确认LED是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_01.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_01.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "LED检测不合格！");
          return;
        }
        #endregion
        #region 充电
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Charging is confirmed by the operator; the device is not asked.
        if (MessageBox.Show(string.Format("请确认充电是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_02.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_02.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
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
        // Crystal, flash and USB are judged on the reply status alone, as in TestTT19.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_03.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_03.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "晶体检测不合格！");
          return;
        }
        #endregion
        #region flash检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_04.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_04.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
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
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_05.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_05.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "USB检测不合格！");
          return;
        }
        #endregion
        #region 内置温湿度检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmds))
        {
          try
          {
            // Tolerances are ±5 for temperature and ±10 for humidity, looser than TestTT19's ±2.
            // Example: settings 20 and 50 with fields "24.9C" and "58%" pass; "25.1C" fails. Parse
            // failures and missing fields go to the catch.
            if (Math.Abs(cmds[2].Replace("C", "").ToDouble() - setting_t) <= 5 && Math.Abs(cmds[3].Replace("%", "").ToDouble() - setting_rh) <= 10)
            {
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_06.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
              }));
            }
            else
            {
              isOK = false;
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
              }));
            }
          }
          catch (Exception ex)
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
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
        // Voltage, status field only.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_07.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_07.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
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
        // Light is judged on the status field only here; txtLight is not read by this sequence.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_08.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_08.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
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
        // A single key step, status field only.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_09.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_09.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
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
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmds))
        {
          try
          {
            // Field 2 is the signal value, compared as a lower limit against txtRssi: with 40 set,
            // 39 fails and 40 passes.
            if (cmds[2].ToDouble() >= setting_rssi)
            {
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_10.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
              }));
            }
            else
            {
              isOK = false;
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_10.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
              }));
            }
          }
          catch (Exception ex)
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_10.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_10.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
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
        // Power consumption confirmed by the operator.
        if (MessageBox.Show(string.Format("请确认功耗是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_11.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_11.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
        {
          StopTest(false, "功耗检测不合格！");
          return;
        }
        #endregion
        #endregion
        // All eleven steps passed; StopTest receives true.
        if (isOK)
        {
          StopTest(true, "检测通过！");
        }
        else
        {
          StopTest(false, "检测不合格！");
        }
      }));
      // Start returns at once; the run ends through StopTest.
      task.Start();
    }
    #endregion
    #region TT18-4G-T检测
    /// <summary>
    /// Checks TT18_4G_T units with the TT18 step layout but a temperature-only sensor step; only
    /// the temperature and signal boxes are read, so txtRH may be left empty.
    /// </summary>
    public void TestTT18_4G_T()
    {
      //设定的内置传感器温度
      double setting_t = 20;
      #region 读取设定值
      try
      {
        if (string.IsNullOrEmpty(this.txtTemp.Text.Trim()))
        {
          StopTest(false, "请设置当前环境温度");
          return;
        }
        else
        {
          setting_t = Convert.ToDouble(this.txtTemp.Text.Trim());
        }
      }
      catch (Exception ex)
      {
        StopTest(false, "当前环境温度设置有误！");
        return;
      }

      

      // Signal threshold: whole number from txtRssi, parsed with Convert.ToInt32.
      double setting_rssi = 40;
      try
      {
        if (string.IsNullOrEmpty(this.txtRssi.Text.Trim()))
        {
          StopTest(false, "请设置4G信号值！");
          return;
        }
        else
        {
          setting_rssi = Convert.ToInt32(this.txtRssi.Text.Trim());

        }
      }
      catch (System.Exception ex)
      {
        StopTest(false, "4G 信号值设置有误！");
        return;
      }
      #endregion

      ShowErrMsg(true, "");
      Task task = new Task(new Action(() =>
      {
        // Grid reset runs on the UI thread and the worker waits for it before the first step.
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          #region 步骤初始化
          lab_01.Content = "1、LED";
          img_01.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_01.Visibility = Visibility.Visible;

          lab_02.Content = "2、充电";
          img_02.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_02.Visibility = Visibility.Visible;
          lab_03.Content = "3、晶体";
          img_03.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_03.Visibility = Visibility.Visible;
          lab_04.Content = "4、Flash";
          img_04.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_04.Visibility = Visibility.Visible;
          lab_05.Content = "5、USB";
          img_05.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_05.Visibility = Visibility.Visible;
          // Cell 6 is named for temperature only, matching the check below.
          lab_06.Content = "6、内置温度";
          img_06.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_06.Visibility = Visibility.Visible;
          lab_07.Content = "7、电压";
          img_07.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_07.Visibility = Visibility.Visible;
          lab_08.Content = "8、光感";
          img_08.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_08.Visibility = Visibility.Visible;
          lab_09.Content = "9、按键";
          img_09.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_09.Visibility = Visibility.Visible;
          lab_10.Content = "10、4G";
          img_10.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_10.Visibility = Visibility.Visible;
          lab_11.Content = "11、功耗";
          img_11.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_11.Visibility = Visibility.Visible;

          lab_12.Content = "";
          img_12.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_12.Visibility = Visibility.Hidden;
          lab_13.Content = "";
          img_13.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_13.Visibility = Visibility.Hidden;
          lab_14.Content = "";
          img_14.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_14.Visibility = Visibility.Hidden;
          lab_15.Content = "";
          img_15.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_15.Visibility = Visibility.Hidden;
          lab_16.Content = "";
          img_16.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_16.Visibility = Visibility.Hidden;
          lab_17.Content = "";
          img_17.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_17.Visibility = Visibility.Hidden;
          lab_18.Content = "";
          img_18.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_18.Visibility = Visibility.Hidden;
          lab_19.Content = "";
          img_19.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_19.Visibility = Visibility.Hidden;
          lab_20.Content = "";
          img_20.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_20.Visibility = Visibility.Hidden;
          lab_21.Content = "";
          img_21.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_21.Visibility = Visibility.Hidden;
          lab_22.Content = "";
          img_22.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_22.Visibility = Visibility.Hidden;
          lab_23.Content = "";
          img_23.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_23.Visibility = Visibility.Hidden;
          lab_24.Content = "";
          img_24.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_24.Visibility = Visibility.Hidden;
          #endregion
        })).Wait();

        bool isOK = true;
        #region 开始检测
        #region LED
        string[] cmds = null;
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
        }));
        // Operator step blocking the worker.
        if (MessageBox.Show(string.Format("请确认LED是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_01.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_01.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "LED检测不合格！");
          return;
        }
        #endregion
        #region 充电
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Charging: operator confirmation only.
        if (MessageBox.Show(string.Format("请确认充电是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_02.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_02.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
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
        // Status-only checks for crystal, flash and USB follow.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_03.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_03.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "晶体检测不合格！");
          return;
        }
        #endregion
        #region flash检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_04.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_04.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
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
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_05.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_05.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "USB检测不合格！");
          return;
        }
        #endregion
        #region 内置温度检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmds))
        {
          try
          {
            // Only field 2 is used: temperature within ±5 of the setting, so 20 set and 23.4 read
            // passes. A humidity field, if present, is ignored.
            if (Math.Abs(cmds[2].Replace("C", "").ToDouble() - setting_t) <= 5)
            {
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_06.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
              }));
            }
            else
            {
              isOK = false;
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
              }));
            }
          }
          catch (Exception ex)
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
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
        // Voltage, status only.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_07.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_07.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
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
        // Light, status only; no value compared.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000815")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_08.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_08.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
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
        // Keys, status only.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_09.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_09.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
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
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmds))
        {
          try
          {
            // Signal lower limit against txtRssi, as in TestTT18.
            if (cmds[2].ToDouble() >= setting_rssi)
            {
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_10.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
              }));
            }
            else
            {
              isOK = false;
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_10.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
              }));
            }
          }
          catch (Exception ex)
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_10.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_10.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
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
        // Power: operator confirmation.
        if (MessageBox.Show(string.Format("请确认功耗是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_11.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_11.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
        {
          StopTest(false, "功耗检测不合格！");
          return;
        }
        #endregion
        #endregion
        // All steps passed.
        if (isOK)
        {
          StopTest(true, "检测通过！");
        }
        else
        {
          StopTest(false, "检测不合格！");
        }
      }));
      task.Start();
    }
    #endregion
    #region WF501检测
    /// <summary>
    /// Checks WF501 and WF501B units in eleven steps mixing operator confirmations for LED,
    /// charging, LCD and buzzer with status and value reads; the signal threshold here applies to
    /// WiFi. Like the TT18 sequences it records nothing in IsPasses and does not read the IMEI.
    /// </summary>
    public void TestWF501()
    {
      //设定的内置传感器温度
      double setting_t = 20;
      //设定的内置传感器湿度
      double setting_rh = 20;
      #region 读取设定值
      try
      {
        if (string.IsNullOrEmpty(this.txtTemp.Text.Trim()))
        {
          StopTest(false, "请设置当前环境温度");
          return;
        }
        else
        {
          setting_t = Convert.ToDouble(this.txtTemp.Text.Trim());
        }
      }
      catch (Exception ex)
      {
        StopTest(false, "当前环境温度设置有误！");
        return;
      }
      try
      {
        if (string.IsNullOrEmpty(this.txtRH.Text.Trim()))
        {
          StopTest(false, "请设置当前环境湿度");
          return;
        }
        else
        {
          setting_rh = Convert.ToDouble(this.txtRH.Text.Trim());

        }
      }
      catch (Exception ex)
      {
        StopTest(false, "当前环境湿度设置有误！");
        return;
      }

      // txtRssi is reused as the WiFi signal threshold; whole numbers only.
      double setting_rssi = 40;
      try
      {
        if (string.IsNullOrEmpty(this.txtRssi.Text.Trim()))
        {
          StopTest(false, "请设置WiFi信号值！");
          return;
        }
        else
        {
          setting_rssi = Convert.ToInt32(this.txtRssi.Text.Trim());

        }
      }
      catch (System.Exception ex)
      {
        StopTest(false, "WiFi 信号值设置有误！");
        return;
      }
      #endregion

      ShowErrMsg(true, "");
      Task task = new Task(new Action(() =>
      {
        // The worker waits for this reset before starting.
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          #region 步骤初始化
          lab_01.Content = "1、LED";
          img_01.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_01.Visibility = Visibility.Visible;

          lab_02.Content = "2、充电";
          img_02.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_02.Visibility = Visibility.Visible;
          lab_03.Content = "3、晶体";
          img_03.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_03.Visibility = Visibility.Visible;
          lab_04.Content = "4、Flash";
          img_04.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_04.Visibility = Visibility.Visible;
          lab_05.Content = "5、USB";
          img_05.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_05.Visibility = Visibility.Visible;
          lab_06.Content = "6、传感器";
          img_06.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_06.Visibility = Visibility.Visible;
          lab_07.Content = "7、LCD";
          img_07.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_07.Visibility = Visibility.Visible;
          lab_08.Content = "8、蜂鸣器";
          img_08.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_08.Visibility = Visibility.Visible;
          lab_09.Content = "9、电压";
          img_09.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_09.Visibility = Visibility.Visible;
          lab_10.Content = "10、按键";
          img_10.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_10.Visibility = Visibility.Visible;
          lab_11.Content = "11、WiFi";
          img_11.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_11.Visibility = Visibility.Visible;

          lab_12.Content = "";
          img_12.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_12.Visibility = Visibility.Hidden;
          lab_13.Content = "";
          img_13.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_13.Visibility = Visibility.Hidden;
          lab_14.Content = "";
          img_14.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_14.Visibility = Visibility.Hidden;
          lab_15.Content = "";
          img_15.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_15.Visibility = Visibility.Hidden;
          lab_16.Content = "";
          img_16.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_16.Visibility = Visibility.Hidden;
          lab_17.Content = "";
          img_17.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_17.Visibility = Visibility.Hidden;
          lab_18.Content = "";
          img_18.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_18.Visibility = Visibility.Hidden;
          lab_19.Content = "";
          img_19.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_19.Visibility = Visibility.Hidden;
          lab_20.Content = "";
          img_20.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_20.Visibility = Visibility.Hidden;
          lab_21.Content = "";
          img_21.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_21.Visibility = Visibility.Hidden;
          lab_22.Content = "";
          img_22.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_22.Visibility = Visibility.Hidden;
          lab_23.Content = "";
          img_23.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_23.Visibility = Visibility.Hidden;
          lab_24.Content = "";
          img_24.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_24.Visibility = Visibility.Hidden;
          #endregion
        })).Wait();

        bool isOK = true;
        #region 开始检测
        #region LED
        string[] cmds = null;
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
        }));
        // LED confirmed by the operator.
        if (MessageBox.Show(string.Format("请确认LED是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_01.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_01.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "LED检测不合格！");
          return;
        }
        #endregion
        #region 充电
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Charging confirmed by the operator.
        if (MessageBox.Show(string.Format("请确认充电是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_02.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_02.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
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
        // Crystal, flash and USB: status only.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_03.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_03.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "晶体检测不合格！");
          return;
        }
        #endregion
        #region flash检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_04.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_04.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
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
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_05.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_05.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "USB检测不合格！");
          return;
        }
        #endregion
        #region 内置温湿度检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmds))
        {
          try
          {
            // Replies with more than three fields are checked for both temperature (±5) and
            // humidity (±10); shorter replies only for temperature. Example: {"0000","OK","22C"}
            // has three fields, so with 20 set it passes on temperature alone.
            if (cmds.Length > 3)
            {
              if (Math.Abs(cmds[2].Replace("C", "").ToDouble() - setting_t) <= 5 && Math.Abs(cmds[3].Replace("%", "").ToDouble() - setting_rh) <= 10)
              {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_06.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                }));
              }
              else
              {
                isOK = false;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                }));
              }
            }
            else
            {
              // Temperature-only branch; a reply of just two fields makes cmds[2] throw and the
              // catch fails the step.
              if (Math.Abs(cmds[2].Replace("C", "").ToDouble() - setting_t) <= 5)
              {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_06.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                }));
              }
              else
              {
                isOK = false;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                }));
              }
            }
          }
          catch (Exception ex)
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
        {
          StopTest(false, "传感器检测不合格！");
          return;
        }
        #endregion
        #region LCD检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_07.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // LCD and buzzer are judged by the operator.
        if (MessageBox.Show(string.Format("请确认LCD是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_07.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_07.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "LCD检测不合格！");
          return;
        }
        #endregion
        #region 蜂鸣器检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_08.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (MessageBox.Show(string.Format("请确认蜂鸣器是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_08.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_08.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "蜂鸣器检测不合格！");
          return;
        }
        #endregion
        #region 电压检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_09.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Voltage, status only.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_09.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_09.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
        {
          StopTest(false, "电压检测不合格！");
          return;
        }
        #endregion
        #region 按键检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_10.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Key check, status only, with no prompt to the operator in this sequence.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_10.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_10.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
        {
          StopTest(false, "按键检测不合格！");
          return;
        }
        #endregion
        #region WiFi检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_11.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmds))
        {
          try
          {
            // Field 2 is the WiFi signal value, a lower limit: with 40 set, 42 passes.
            if (cmds[2].ToDouble() >= setting_rssi)
            {
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_11.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
              }));
            }
            else
            {
              isOK = false;
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_11.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
              }));
            }
          }
          catch (Exception ex)
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_11.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_11.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
        {
          StopTest(false, "WiFi检测不合格！");
          return;
        }
        #endregion
        #endregion
        // All eleven steps passed.
        if (isOK)
        {
          StopTest(true, "检测通过！");
        }
        else
        {
          StopTest(false, "检测不合格！");
        }
      }));
      task.Start();
    }
    #endregion
    #region WF502检测
    /// <summary>
    /// Checks WF502 and WF502B units: the WF501 steps without the charging confirmation, with an
    /// operator prompt before the key read and a final power confirmation. Settings and thresholds
    /// are as in TestWF501, and nothing goes into IsPasses.
    /// </summary>
    public void TestWF502()
    {
      //设定的内置传感器温度
      double setting_t = 20;
      //设定的内置传感器湿度
      double setting_rh = 20;
      #region 读取设定值
      try
      {
        if (string.IsNullOrEmpty(this.txtTemp.Text.Trim()))
        {
          StopTest(false, "请设置当前环境温度");
          return;
        }
        else
        {
          setting_t = Convert.ToDouble(this.txtTemp.Text.Trim());
        }
      }
      catch (Exception ex)
      {
        StopTest(false, "当前环境温度设置有误！");
        return;
      }
      try
      {
        if (string.IsNullOrEmpty(this.txtRH.Text.Trim()))
        {
          StopTest(false, "请设置当前环境湿度");
          return;
        }
        else
        {
          setting_rh = Convert.ToDouble(this.txtRH.Text.Trim());

        }
      }
      catch (Exception ex)
      {
        StopTest(false, "当前环境湿度设置有误！");
        return;
      }

      double setting_rssi = 40;
      try
      {
        if (string.IsNullOrEmpty(this.txtRssi.Text.Trim()))
        {
          StopTest(false, "请设置WiFi信号值！");
          return;
        }
        else
        {
          setting_rssi = Convert.ToInt32(this.txtRssi.Text.Trim());

        }
      }
      catch (System.Exception ex)
      {
        StopTest(false, "WiFi 信号值设置有误！");
        return;
      }
      #endregion

      ShowErrMsg(true, "");
      Task task = new Task(new Action(() =>
      {
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          #region 步骤初始化
          lab_01.Content = "1、LED";
          img_01.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_01.Visibility = Visibility.Visible;
          // Cells are renumbered because this sequence has no charging step; crystal moves to cell
          // 2.
          lab_02.Content = "2、晶体";
          img_02.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_02.Visibility = Visibility.Visible;
          lab_03.Content = "3、Flash";
          img_03.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_03.Visibility = Visibility.Visible;
          lab_04.Content = "4、USB";
          img_04.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_04.Visibility = Visibility.Visible;
          lab_05.Content = "5、传感器";
          img_05.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_05.Visibility = Visibility.Visible;
          lab_06.Content = "6、LCD";
          img_06.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_06.Visibility = Visibility.Visible;
          lab_07.Content = "7、蜂鸣器";
          img_07.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_07.Visibility = Visibility.Visible;
          lab_08.Content = "8、电压";
          img_08.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_08.Visibility = Visibility.Visible;
          lab_09.Content = "9、按键";
          img_09.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_09.Visibility = Visibility.Visible;
          lab_10.Content = "10、WiFi";
          img_10.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_10.Visibility = Visibility.Visible;
          lab_11.Content = "11、功耗";
          img_11.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_11.Visibility = Visibility.Visible;

          lab_12.Content = "";
          img_12.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_12.Visibility = Visibility.Hidden;
          lab_13.Content = "";
          img_13.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_13.Visibility = Visibility.Hidden;
          lab_14.Content = "";
          img_14.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_14.Visibility = Visibility.Hidden;
          lab_15.Content = "";
          img_15.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_15.Visibility = Visibility.Hidden;
          lab_16.Content = "";
          img_16.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_16.Visibility = Visibility.Hidden;
          lab_17.Content = "";
          img_17.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_17.Visibility = Visibility.Hidden;
          lab_18.Content = "";
          img_18.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_18.Visibility = Visibility.Hidden;
          lab_19.Content = "";
          img_19.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_19.Visibility = Visibility.Hidden;
          lab_20.Content = "";
          img_20.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_20.Visibility = Visibility.Hidden;
          lab_21.Content = "";
          img_21.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_21.Visibility = Visibility.Hidden;
          lab_22.Content = "";
          img_22.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_22.Visibility = Visibility.Hidden;
          lab_23.Content = "";
          img_23.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_23.Visibility = Visibility.Hidden;
          lab_24.Content = "";
          img_24.Source = new BitmapImage(new Uri("/Resources/Images/Waiting.png", UriKind.Relative)); ;
          img_24.Visibility = Visibility.Hidden;
          #endregion
        })).Wait();

        bool isOK = true;
        #region 开始检测
        #region LED
        string[] cmds = null;
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_01.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
        }));
        if (MessageBox.Show(string.Format("请确认LED是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_01.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_01.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "LED检测不合格！");
          return;
        }
        #endregion
        #region 晶体检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_02.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Status-only checks for crystal, flash and USB.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000810")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_02.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_02.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "晶体检测不合格！");
          return;
        }
        #endregion
        #region flash检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_03.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000811")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_03.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_03.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "Flash检测不合格！");
          return;
        }
        #endregion
        #region USB检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_04.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000812")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_04.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_04.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "USB检测不合格！");
          return;
        }
        #endregion
        #region 内置温湿度检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_05.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000813")), ref cmds))
        {
          try
          {
            // Same two-shape sensor check as TestWF501: both values when there are more than three
            // fields, otherwise temperature only, with ±5 and ±10 tolerances.
            if (cmds.Length > 3)
            {
              if (Math.Abs(cmds[2].Replace("C", "").ToDouble() - setting_t) <= 5 && Math.Abs(cmds[3].Replace("%", "").ToDouble() - setting_rh) <= 10)
              {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_05.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                }));
              }
              else
              {
                isOK = false;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_05.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                }));
              }
            }
            else
            {
              if (Math.Abs(cmds[2].Replace("C", "").ToDouble() - setting_t) <= 5)
              {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_05.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
                }));
              }
              else
              {
                isOK = false;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                  img_05.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
                }));
              }
            }
          }
          catch (Exception ex)
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_05.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_05.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
        {
          StopTest(false, "传感器检测不合格！");
          return;
        }
        #endregion
        #region LCD检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_06.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // LCD and buzzer confirmed by the operator.
        if (MessageBox.Show(string.Format("请确认LCD是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_06.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_06.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "LCD检测不合格！");
          return;
        }
        #endregion
        #region 蜂鸣器检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_07.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (MessageBox.Show(string.Format("请确认蜂鸣器是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_07.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_07.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative)); ;
          }));
        }
        if (!isOK)
        {
          StopTest(false, "蜂鸣器检测不合格！");
          return;
        }
        #endregion
        #region 电压检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_08.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        // Voltage, status only.
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000814")), ref cmds))
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_08.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_08.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
        {
          StopTest(false, "电压检测不合格！");
          return;
        }
        #endregion
        #region 按键检测
        // The operator is told to hold the key for three seconds and release it, then answer; Yes
        // starts the read, No fails the step without querying the device. The Running icon appears
        // only after Yes.
        if (MessageBox.Show(string.Format("请按住按键3s后松开？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_09.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

          }));
          // Read keeps polling while the device answers ING, so this step can wait as long as the
          // device reports it is still working.
          if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000816")), ref cmds))
          {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_09.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
            }));
          }
          else
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_09.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_09.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
        {
          StopTest(false, "按键检测不合格！");
          return;
        }
        #endregion
        #region WiFi检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_10.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));

        }));
        if (Read(0xEC, BytesUtil.ToInt(BytesUtil.FromHexString("03000817")), ref cmds))
        {
          try
          {
            // WiFi signal as a lower limit against txtRssi.
            if (cmds[2].ToDouble() >= setting_rssi)
            {
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_10.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
              }));
            }
            else
            {
              isOK = false;
              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                img_10.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
              }));
            }
          }
          catch (Exception ex)
          {
            isOK = false;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              img_10.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
            }));
          }
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_10.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
        {
          StopTest(false, "WiFi检测不合格！");
          return;
        }
        #endregion
        #region 功耗检测
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          img_11.Source = new BitmapImage(new Uri("/Resources/Images/Running.png", UriKind.Relative));
        }));
        // Power confirmation by the operator.
        if (MessageBox.Show(string.Format("请确认功耗是否正常？"), "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_11.Source = new BitmapImage(new Uri("/Resources/Images/Right.png", UriKind.Relative));
          }));
        }
        else
        {
          isOK = false;
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            img_11.Source = new BitmapImage(new Uri("/Resources/Images/Error.png", UriKind.Relative));
          }));
        }
        if (!isOK)
        {
          StopTest(false, "功耗检测不合格！");
          return;
        }
        #endregion
        #endregion
        // All steps passed.
        if (isOK)
        {
          StopTest(true, "检测通过！");
        }
        else
        {
          StopTest(false, "检测不合格！");
        }
      }));
      task.Start();
    }
    #endregion
    #endregion
    #region 停止检测
    /// <summary>
    /// 停止检测
    /// </summary>
    public void StopTest(bool status, string errMsg) 
    {
      // Ends a run from either thread: the setting checks call it on the UI thread, the step
      // sequences on the worker. A blank message leaves the result label unchanged.
      if (!string.IsNullOrWhiteSpace(errMsg))
      {
        // status chooses the colour: green-yellow for a pass, red otherwise.
        ShowErrMsg(status, errMsg);
      }
      if (!string.IsNullOrWhiteSpace(IMEI))
      {
        // A record is written only when an IMEI is known; SaveLog itself also requires IsPasses to
        // hold sixteen entries.
        try
        {
          SaveLog(IMEI, IsPasses, status, errMsg);
        }
        catch (Exception)
        {
        }
      }
      // Clearing IsRunning ends any Read or ReadIMEI loop still polling and lets the next
      // insertion or button press start a new run.
      IsRunning = false;
      // The button is reset through the Dispatcher because this method often runs on the worker
      // thread.
      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        btnCheck.Content = "开始检测";
        btnCheck.IsEnabled = true;
      }));
    }
    /// <summary>
    /// 错误信息提示
    /// </summary>
    /// <param name="isOK"></param>
    /// <param name="errMsg"></param>
    public void ShowErrMsg(Boolean isOK, String errMsg)
    {
      // Red is set first and replaced by green-yellow when isOK is true; an empty message with
      // isOK true clears the label, as the test methods do before a run. The change is queued, not
      // awaited.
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
    #endregion

    private void btnCheck_Click(object sender, RoutedEventArgs e)
    {
      // While a run is active, clearing IsRunning makes the next Read or ReadIMEI check return
      // failure, so the current automatic step fails and the sequence stops through StopTest; an
      // open operator prompt still waits for its answer.
      lock (runLock)
      {
        if (IsRunning)
        {
          IsRunning = false;
          btnCheck.Content = "开始检测";
        }
        else
        {
          // IsRunning is set before Test so a USB insertion during startup does not launch a second
          // run; StopTest clears it and re-enables the button.
          IsRunning = true;
          btnCheck.Content = "正在检测..."; 
          btnCheck.IsEnabled = false;
          Test();
        }
      }
    }

    #region 保存记录
    /// <summary>
    /// 保存日志
    /// </summary>
    /// <param name="imei"></param>
    public void SaveLog(string imei, string[] isPasses, bool isOK, string errMsg)
    {
      // Appends one line to a per-IMEI CSV file in the 检测记录 folder under the current working
      // directory, writing the header first when the file is new. It returns without writing when
      // the IMEI is blank or isPasses does not hold exactly sixteen entries.
      if (string.IsNullOrWhiteSpace(imei))
      {
        return;
      }
      if (isPasses == null || isPasses.Length != 16)
      {
        return;
      }
      // lock(this) serialises callers within this process, so the existence check, header write
      // and append of one call are not interleaved with another call's.
      lock (this)
      {
        // The folder is relative to the current working directory, which may differ from the
        // executable's folder; it is created on first use.
        if (!Directory.Exists(Directory.GetCurrentDirectory() + "\\检测记录\\"))
        {
          Directory.CreateDirectory(Directory.GetCurrentDirectory() + "\\检测记录\\");
        }
        // One file per IMEI, so repeated tests of the same unit accumulate lines in the same file.
        string file = Directory.GetCurrentDirectory() + "\\检测记录\\" + imei + ".csv";
        if (!File.Exists(file))
        {
          // Twenty-one columns: IMEI, the sixteen steps in IsPasses order, machine name, time,
          // pass flag and message. The data line below builds the same count: 1 + 16 + 4.
          string head = "IMEI,LED,LCD,晶体,Flash,USB,内置温湿度,外置温度,电压,光感,震动,开机键,关机键,WiFi,GPS,4G,功耗,操作电脑名,操作时间(电脑当前时间),是否通过,说明";
          using (StreamWriter sw = new StreamWriter(file, true,Encoding.UTF8))
          {
            sw.Write(head + "\n");
          }
        }
        // The first cell is "IMEI:" plus the IMEI property, while the file name uses the imei
        // parameter; StopTest passes the same property, so both agree there. Each step cell comes
        // from GetIsPasses, which replaces commas so the column count holds.
        string sLine = "IMEI:"+this.IMEI+","
          + "" + GetIsPasses(isPasses[0]) + ","
          + "" + GetIsPasses(isPasses[1]) + ","
          + "" + GetIsPasses(isPasses[2]) + ","
          + "" + GetIsPasses(isPasses[3]) + ","
          + "" + GetIsPasses(isPasses[4]) + ","
          + "" + GetIsPasses(isPasses[5]) + ","
          + "" + GetIsPasses(isPasses[6]) + ","
          + "" + GetIsPasses(isPasses[7]) + ","
          + "" + GetIsPasses(isPasses[8]) + ","
          + "" + GetIsPasses(isPasses[9]) + ","
          + "" + GetIsPasses(isPasses[10]) + ","
          + "" + GetIsPasses(isPasses[11]) + ","
          + "" + GetIsPasses(isPasses[12]) + ","
          + "" + GetIsPasses(isPasses[13]) + ","
          + "" + GetIsPasses(isPasses[14]) + ","
          + "" + GetIsPasses(isPasses[15]) + ",";
        // The machine name identifies which station wrote the line.
        sLine += Environment.MachineName + ",";
        // The time cell is DateTimeUtil's text for now, followed by a space and its time-zone
        // string.
        sLine += DateTimeUtil.ToString(DateTime.Now)+" "+DateTimeUtil.GetTimeZone()+",";
        // 是 for a pass, 否 for a failure.
        sLine += (isOK ? "是" : "否") + ",";
        // The message fills the last column as given; the messages the test methods pass contain
        // no ASCII comma.
        sLine += errMsg;
        // The file is reopened in append mode with UTF-8 for each line, and lines end in "\n".
        using (StreamWriter sw = new StreamWriter(file, true, Encoding.UTF8))
        {
          sw.Write(sLine + "\n");
        }
      }
    }

    /// <summary>
    /// Turns one IsPasses entry into a CSV cell. A null or blank entry, as for steps never reached,
    /// becomes an empty cell.
    /// </summary>
    private string GetIsPasses(string pass)
    {
      if (string.IsNullOrWhiteSpace(pass))
      {
        return "";
      }
      // Commas become semicolons first, because TT19 temperature-and-humidity entries contain a
      // comma that would otherwise split the cell.
      pass = pass.Replace(",", ";");
      string[] passes = pass.Split('|');
      if (passes == null || passes.Length == 0)
      {
        return "";
      }
      string s = "";
      if (passes.Length >= 1)
      {
        // Field 0 is the bool text written as isOK + ""; Convert.ToBoolean reads "True" or "False"
        // ignoring case and gives 是 or 否.
        s += Convert.ToBoolean(passes[0])?"是":"否";
      }
      if (passes.Length >= 2)
      {
        // Example: "True|25°C;50%|26.5°C;55%" becomes "是|环境数值:25°C;50%|测量数值:26.5°C;55%"; an entry
        // with only one field is just 是 or 否.
        s += "|环境数值:" + passes[1];
      }
      if (passes.Length >= 3)
      {
        s += "|测量数值:" + passes[2];
      }
      return s;
    }
    #endregion
    private void Window_Closing(object sender, CancelEventArgs e)
    {
      // Stops USB notifications once the window is closing; a run already on the worker thread is
      // not stopped by this.
      usbWatcher.RemoveUSBEventWatcher();
    }
    #region 获取软件版本号
    /// <summary>
    /// 获取版本号
    /// </summary>
    /// <returns></returns>
    public string GetVersion()
    {
      return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(3);
    }
    #endregion

    #region 读取指定设备
    /// <summary>
    /// 读取指定设备
    /// </summary>
    /// <returns></returns>
    [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl,
            EntryPoint = "FindDevice")]
    private static extern IntPtr FindDevice(String ven, String product, String ver);
    #endregion
    #region 写设备数据
    /// <summary>
    /// 写设备数据
    /// </summary>
    /// <param name="cmd_id">写命令</param>
    /// <param name="pData">要写入的数据</param>
    /// <param name="nLength">指定写入长度nLength字节大小</param>
    /// <param name="nStartAddr">数据设备存储的起始地址</param>
    /// <returns></returns>
    [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl,
            EntryPoint = "SendHWriteData")]
    private static extern Boolean SendHWriteData(IntPtr hDrive, Byte cmd_id, Byte[] pData, Int32 nLength,
                Int32 nStartAddr);
    #endregion
    #region 读设备数据
    /// <summary>
    /// 读设备数据
    /// </summary>
    /// <param name="cmd_id">读命令</param>
    /// <param name="pData">返回数据的存储区</param>
    /// <param name="nLength">读取长度</param>
    /// <param name="nStartAddr">数据存储在设备的起始地址</param>
    /// <returns></returns>
    [DllImport("SCSI.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl,
      EntryPoint = "SendHReadData")]
    private static extern Boolean SendHReadData(IntPtr hDrive, Byte cmd_id, Byte[] pData, Int32 nLength,
            Int32 nStartAddr);

    /// <summary>
    /// 关闭设备
    /// </summary>
    /// <param name="hObject"></param>
    /// <returns></returns>
    [DllImport("kernel32", SetLastError = true)]
    private static extern Boolean CloseHandle(IntPtr hObject);
    #endregion
    #region memcpy
    //内存拷贝
    [DllImport("msvcrt.dll")]
    private static extern IntPtr memcpy (IntPtr dest, IntPtr src, Int64 size);
    #endregion
  }
}
